/*
 * Keeps the command panel's UI preferences in one static settings object and persists it as UTF-8
 * JSON without a BOM in roaming AppData. Load, Apply and Reset replace the whole object, and Apply
 * and Reset also save and raise Changed so listeners can refresh. Remember, ClearRecent and
 * ToggleCollapsed edit the lists in place and save without raising Changed. Normalize brings
 * loaded or applied settings back into range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CadTools;

namespace RenraVia
{
    /// <summary>Persisted command-panel UI state. Kept in the app's settings folder.</summary>
    public static class PanelUi
    {
        /// <summary>
        /// These defaults are what Reset restores: 18 px icons, every option on and empty lists.
        /// </summary>
        public sealed class PanelSettings
        {
            public double IconSize { get; set; } = 18;
            public bool ShowStatusBar { get; set; } = true;
            public bool ShowSymbolStrip { get; set; } = true;
            public bool ShowFooter { get; set; } = true;
            public bool AutoHideOnRun { get; set; } = true;
            public bool ShowRecent { get; set; } = true;
            public List<string> Recent { get; set; } = new List<string>();
            public List<string> CollapsedGroups { get; set; } = new List<string>();
        }

        private static PanelSettings _current = new PanelSettings();
        public static PanelSettings Current => _current;

        public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenraVia", "panel_ui.json");

        public static event Action Changed;

        public static void Load()
        {
            try
            {
                // A missing file, a null result or any read or parse error leaves the current
                // settings as they were; errors are only logged.
                if (!File.Exists(FilePath)) return;
                var loaded = JsonHelper.Deserialize<PanelSettings>(File.ReadAllText(FilePath, Encoding.UTF8));
                if (loaded != null) _current = Normalize(loaded);
            }
            catch (Exception ex) { WindowLauncher.WriteLog("PanelUi 读取失败: " + ex.Message); }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonHelper.Serialize(_current), new UTF8Encoding(false));
            }
            catch (Exception ex) { WindowLauncher.WriteLog("PanelUi 保存失败: " + ex.Message); }
        }

        public static void Apply(PanelSettings s)
        {
            // Normalize edits the passed object, and that same object becomes current, so later
            // changes the caller makes to it also change the current settings.
            _current = Normalize(s);
            Save();
            Changed?.Invoke();
        }

        public static void Reset()
        {
            _current = new PanelSettings();
            Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Blank input is ignored. Entries equal to the trimmed command ignoring case, or with the
        /// same NormalizeLabel result, are removed before it goes first. The list is then cut to 8,
        /// so with 8 entries a new command drops the oldest.
        /// </summary>
        public static void Remember(string cmd)
        {
            var key = (cmd ?? "").Trim();
            if (key.Length == 0) return;
            var name = QuoteCatalog.NormalizeLabel(key);
            var list = _current.Recent;
            list.RemoveAll(c => string.Equals(c.Trim(), key, StringComparison.OrdinalIgnoreCase) || string.Equals(QuoteCatalog.NormalizeLabel(c), name, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, key);
            if (list.Count > 8) list.RemoveRange(8, list.Count - 8);
            Save();
        }

        public static void ClearRecent()
        {
            _current.Recent.Clear();
            Save();
        }

        public static void ToggleCollapsed(string title)
        {
            if (string.IsNullOrWhiteSpace(title)) return;
            var list = _current.CollapsedGroups;
            // Matching is case-sensitive, and RemoveAll drops any duplicate copies of the title as
            // well.
            if (list.Contains(title)) list.RemoveAll(c => c == title);
            else list.Add(title);
            Save();
        }

        private static PanelSettings Normalize(PanelSettings s)
        {
            // A NaN or out-of-range size, such as 30, becomes 18, while 14 and 24 are kept. Recent
            // keeps the first case-insensitive copy of each trimmed entry, at most 8. Group names
            // are deduplicated case-sensitively and are not trimmed.
            if (double.IsNaN(s.IconSize) || s.IconSize < 14 || s.IconSize > 24) s.IconSize = 18;
            s.Recent = (s.Recent ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            s.CollapsedGroups = (s.CollapsedGroups ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
            return s;
        }
    }
}
