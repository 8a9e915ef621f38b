/*
 * Checks PanelUi's saved state: the recent-command list, the collapsed groups, and how Load
 * normalises a file written by hand. Current is shared between tests, so the in-memory tests call
 * Reset before starting.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RenraVia.Tests
{
    [Collection("AppData")]
    public class PanelUiTests
    {
        public PanelUiTests() => TestAppData.Use();

        [Fact]
        public void Remember_KeepsNewestFirstOnceAndAtMostEight()
        {
            PanelUi.Reset();
            // After nine commands the oldest, CMD1, falls off. The repeated cmd5 is trimmed,
            // replaces CMD5 without regard to case and moves to the front, and the blank entry is
            // ignored. That keeps eight entries.
            for (int i = 1; i <= 9; i++) PanelUi.Remember("CMD" + i);
            PanelUi.Remember(" cmd5 ");
            PanelUi.Remember("  ");
            var recent = PanelUi.Current.Recent;
            Assert.Equal(new[] { "cmd5", "CMD9", "CMD8", "CMD7", "CMD6", "CMD4", "CMD3", "CMD2" }, recent);
            Assert.Contains("cmd5", File.ReadAllText(PanelUi.FilePath));
        }

        [Fact]
        public void ToggleCollapsed_AddsThenRemovesEveryCopy()
        {
            PanelUi.Reset();
            PanelUi.ToggleCollapsed("G1");
            Assert.Equal(new[] { "G1" }, PanelUi.Current.CollapsedGroups);
            // A second copy is added directly. One toggle must remove both copies, and a blank
            // group name changes nothing.
            PanelUi.Current.CollapsedGroups.Add("G1");
            PanelUi.ToggleCollapsed("G1");
            PanelUi.ToggleCollapsed(" ");
            Assert.Empty(PanelUi.Current.CollapsedGroups);
        }

        [Fact]
        public void Load_NormalizesSizeRecentAndGroups()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PanelUi.FilePath));
            var recent = string.Join(",", Enumerable.Range(1, 10).Select(i => "\" C" + i + " \"").Concat(new[] { "\"c1\"", "\"\"" }));
            File.WriteAllText(PanelUi.FilePath, "{\"IconSize\": 30, \"Recent\": [" + recent + "], \"CollapsedGroups\": [\"A\", \"A\", \"a\", \" \"]}");
            PanelUi.Load();
            // An IconSize of 30 is not kept and loads as 18.
            Assert.Equal(18, PanelUi.Current.IconSize);
            // Entries are trimmed and only the first eight are kept, so the later duplicate c1 and
            // the empty string never count.
            Assert.Equal(Enumerable.Range(1, 8).Select(i => "C" + i), PanelUi.Current.Recent);
            // Exact duplicates and blanks are dropped, but names differing only in case are both
            // kept.
            Assert.Equal(new[] { "A", "a" }, PanelUi.Current.CollapsedGroups);

            // Null lists load as empty ones rather than staying null.
            File.WriteAllText(PanelUi.FilePath, "{\"IconSize\": 24, \"Recent\": null, \"CollapsedGroups\": null}");
            PanelUi.Load();
            Assert.Equal(24, PanelUi.Current.IconSize);
            Assert.Empty(PanelUi.Current.Recent);
            Assert.Empty(PanelUi.Current.CollapsedGroups);
        }
    }
}
