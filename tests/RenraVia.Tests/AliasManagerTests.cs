/*
 * Exercises AliasManager in four ways: how it strips command prefixes, the collect, save and load
 * round trip of HotkeyEntry aliases, and its two writers of aliases. One writer merges a marked
 * block into the acad.lsp found on the ACAD search path; the other writes a separate alias Lisp
 * file. Each test first points application data at a temp folder through TestAppData.Use.
 */
using System;
using System.IO;
using System.Linq;
using CadTools;
using Xunit;

namespace RenraVia.Tests
{
    [Collection("AppData")]
    public class AliasManagerTests
    {
        /// <summary>
        /// Runs before every test. The temp folder is static for the whole run, so files saved by
        /// one test can still be there for the next.
        /// </summary>
        public AliasManagerTests() => TestAppData.Use();

        /// <summary>
        /// The cases trim first and then remove only one leading '@' or '_', so ' _-LINE ' keeps
        /// its '-'. A bare prefix and null both give an empty string.
        /// </summary>
        [Theory]
        [InlineData("@LINE", "LINE")]
        [InlineData("@", "")]
        [InlineData(" _-LINE ", "-LINE")]
        [InlineData(null, "")]
        public void NormalizeCommand_CutsOnePrefix(string raw, string want)
        {
            Assert.Equal(want, AliasManager.NormalizeCommand(raw));
        }

        [Fact]
        public void Collect_ThenLoad_TakesSavedAliases()
        {
            // CollectEntries is expected to put a fixed command first and to hold no command twice
            // when case is ignored. At least one entry must carry the first catalog group's title.
            var all = AliasManager.CollectEntries();
            Assert.Equal("透明命令", all[0].Command);
            Assert.Equal(all.Count, all.Select(e => e.Command).Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Contains(all, e => e.Group == QuoteCatalog.Groups[0].Title);

            var pick = all[1];
            // The count check below shows that the alias saved for the unknown command GONE does
            // not add an entry on load. Only the alias for a collected command comes back.
            AliasManager.SaveEntries(new[] { new HotkeyEntry { Command = pick.Command, Alias = "QQ" }, new HotkeyEntry { Command = "GONE", Alias = "ZZ" } });
            var loaded = AliasManager.LoadEntries();
            Assert.Equal(all.Count, loaded.Count);
            Assert.Equal("QQ", loaded.Single(e => e.Command == pick.Command).Alias);
        }

        [Fact]
        public void MergeIntoAcadFile_ReplacesBlockAndSkipsTakenOrBadAliases()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renravia-acad-" + Guid.NewGuid().ToString("N"))).FullName;
            var lsp = Path.Combine(dir, "acad.lsp");
            File.WriteAllText(lsp, "(defun c:ZZ () (command \"LINE\"))\r\n(princ)\r\n");
            // ACAD holds the folder in quotes, then a path that does not exist. The search must
            // strip the quotes to find acad.lsp in the first entry.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("ACAD", "\"" + dir + "\";" + dir + "missing");
            var items = new[]
            {
                new HotkeyEntry { Command = "C1", Name = "N1", Alias = "A1" },
                new HotkeyEntry { Command = "C2", Name = "N2", Alias = "zz" },
                new HotkeyEntry { Command = "C3", Name = "N3", Alias = "1X" },
                new HotkeyEntry { Command = "C4", Name = "N4", Alias = "a1" },
                new HotkeyEntry { Command = "C5", Name = "N5", Alias = "" },
            };
            // Merging twice checks that the second run replaces the block written by the first.
            // Only the second call's result is asserted.
            AliasManager.MergeIntoAcadFile(items);
            var (added, skipped, path) = AliasManager.MergeIntoAcadFile(items);
            Assert.Equal(lsp, path);
            // Five items give one added and three skipped, so one item is neither written nor
            // reported. A1 is the one written; zz matches the existing c:ZZ, a1 repeats A1, 1X
            // starts with a digit and the last alias is empty.
            Assert.Equal(1, added);
            Assert.Equal(3, skipped.Count);
            var lines = File.ReadAllText(lsp).Split("\r\n");
            Assert.Equal(1, lines.Count(l => l == Resources.Strings.BT()));
            int begin = Array.IndexOf(lines, Resources.Strings.BT()), end = Array.IndexOf(lines, Resources.Strings.By());
            // begin > 1 means the user's two original lines stay above the marked block. The defun
            // on the first line is left as written.
            Assert.True(begin > 1 && end > begin);
            Assert.Equal("(defun c:ZZ () (command \"LINE\"))", lines[0]);
            Assert.Contains(lines.Skip(begin).Take(end - begin), l => l.StartsWith("A1") && l.EndsWith("C1"));
        }

        [Fact]
        public void WriteAliasLisp_WritesValidAliasesOnly()
        {
            // Only L1 is counted. The literal _LINE is absent from the file, so the underscore is
            // dropped before writing; the digit-leading 1C and the entry with an empty command are
            // left out.
            var (count, path) = AliasManager.WriteAliasLisp(new[]
            {
                new HotkeyEntry { Command = "_LINE", Name = "N1", Alias = "L1" },
                new HotkeyEntry { Command = "CIRCLE", Name = "N2", Alias = "1C" },
                new HotkeyEntry { Command = "", Name = "N3", Alias = "E3" },
            });
            Assert.Equal(1, count);
            Assert.Equal(AliasManager.AliasLispPath, path);
            var text = File.ReadAllText(path);
            Assert.Contains("L1", text);
            Assert.DoesNotContain("_LINE", text);
            Assert.DoesNotContain("1C", text);
        }
    }
}
