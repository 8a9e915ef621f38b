using System;
using System.IO;
using System.Linq;
using System.Text;
using CadTools;

namespace RenraVia
{
    /// <summary>
    /// The panel's configuration: the built-in catalog in QuoteCatalog, unless an exported config
    /// file is present beside panel_ui.json.
    /// </summary>
    public static class PanelConfig
    {
        /// <summary>A toolbar button; an item with no glyph, tip or command is a separator.</summary>
        public sealed class ToolbarItem
        {
            public string Glyph { get; set; }
            public string Tip { get; set; }
            public string Cmd { get; set; }
            [Newtonsoft.Json.JsonIgnore]
            public bool IsSep => string.IsNullOrEmpty(Glyph) && string.IsNullOrEmpty(Tip) && string.IsNullOrEmpty(Cmd);
        }

        public sealed class SymbolItem
        {
            public string Glyph { get; set; }
            public string Name { get; set; }
            public string Cmd { get; set; }
        }

        /// <summary>The file's form, written by ExportInteractive and read by Reload.</summary>
        public sealed class ConfigFile
        {
            public ToolGroup[] Groups { get; set; }
            public ToolbarItem[] Toolbar { get; set; }
            public SymbolItem[] Symbols { get; set; }
        }

        public static ToolGroup[] Groups { get; private set; }
        public static ToolbarItem[] Toolbar { get; private set; }
        public static SymbolItem[] Symbols { get; private set; }

        /// <summary>Why the file last failed to load, or null.</summary>
        public static string Error { get; private set; }

        /// <summary>The file the current configuration came from; null for the built-in catalog.</summary>
        public static string LoadedFrom { get; private set; }

        public static string FilePath => Path.Combine(Path.GetDirectoryName(PanelUi.FilePath), "panel_config.json");

        static PanelConfig() { Reload(); }

        /// <summary>
        /// Loads the config file if present. A bad file sets Error and the built-in catalog is used.
        /// </summary>
        public static void Reload()
        {
            Error = null;
            LoadedFrom = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    var cfg = JsonHelper.Deserialize<ConfigFile>(File.ReadAllText(FilePath, Encoding.UTF8));
                    if (cfg?.Groups == null) throw new InvalidDataException("缺少 Groups");
                    Groups = cfg.Groups;
                    Toolbar = cfg.Toolbar ?? new ToolbarItem[0];
                    Symbols = cfg.Symbols ?? new SymbolItem[0];
                    LoadedFrom = FilePath;
                    return;
                }
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                WindowLauncher.WriteLog("面板配置加载失败: " + ex.Message);
            }
            Groups = QuoteCatalog.Groups.ToArray();
            Toolbar = QuoteCatalog.Toolbar.Select(t => new ToolbarItem { Glyph = t.Item1, Tip = t.Item2, Cmd = t.Item3 }).ToArray();
            Symbols = QuoteCatalog.SymbolButtons.Select(s => new SymbolItem { Glyph = s.Item1, Name = s.Item2, Cmd = s.Item3 }).ToArray();
        }

        /// <summary>
        /// Writes the current configuration in the form Reload reads. With a UI the path is asked
        /// with a save dialog, owned by owner; without one it goes to FilePath.
        /// </summary>
        public static string ExportInteractive(System.Windows.Window owner)
        {
            var path = WindowLauncher.HasUi ? AskPath(owner) : FilePath;
            // An empty path means the dialog was cancelled.
            if (string.IsNullOrEmpty(path)) return null;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonHelper.Serialize(new ConfigFile { Groups = Groups, Toolbar = Toolbar, Symbols = Symbols }), new UTF8Encoding(false));
            WindowLauncher.WriteLog("面板配置已导出: " + path);
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage("\n面板配置已导出：" + path + "\n");
            return path;
        }

        private static string AskPath(System.Windows.Window owner)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "面板配置 (*.json)|*.json",
                FileName = Path.GetFileName(FilePath),
                InitialDirectory = Path.GetDirectoryName(FilePath),
                Title = "导出面板配置"
            };
            var ok = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            return ok == true ? dlg.FileName : null;
        }
    }
}
