/*
 * Round-trips the panel configuration file. XN_PANELCFG writes the default file and prints its
 * path, and Reload reads it back into groups, toolbar and symbols that match QuoteCatalog. An
 * edited file is taken as written. An unparsable one sets Error, clears LoadedFrom and falls back
 * to the catalog.
 */
using System.IO;
using System.Linq;
using CadTools;
using Xunit;

namespace RenraVia.Tests
{
    [Collection("AppData")]
    public class PanelConfigTests
    {
        public PanelConfigTests() => TestAppData.Use();

        [Fact]
        public void Export_ThenReload_LoadsFile_AndBadFileFallsBack()
        {
            // XN_PANELCFG from the stand-in's command line, where there is no UI: the default path.
            var path = PanelConfig.FilePath;
            // Deleting first makes the command write a fresh default rather than keep an older
            // file.
            File.Delete(path);
            var output = new StringWriter();
            var host = new AutoCadStandIn.Host(TextReader.Null, output);
            host.LoadPlugin(typeof(PanelConfig).Assembly.Location);
            host.Execute("XN_PANELCFG");
            Assert.Contains(path, output.ToString());

            PanelConfig.Reload();
            Assert.Null(PanelConfig.Error);
            Assert.Equal(path, PanelConfig.LoadedFrom);
            Assert.Equal(QuoteCatalog.Groups.Length, PanelConfig.Groups.Length);
            Assert.Equal(QuoteCatalog.Groups[0].Tools.Select(t => t.Cmd), PanelConfig.Groups[0].Tools.Select(t => t.Cmd));
            Assert.Equal(QuoteCatalog.Toolbar.Select(t => t.Item3), PanelConfig.Toolbar.Select(t => t.Cmd));
            Assert.Equal(QuoteCatalog.SymbolButtons.Select(s => s.Item2), PanelConfig.Symbols.Select(s => s.Name));

            // An edited file is what Reload takes.
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            // Keeps only the second group, so Reload must return a single group with that title.
            json["Groups"] = new Newtonsoft.Json.Linq.JArray(json["Groups"][1]);
            File.WriteAllText(path, json.ToString());
            PanelConfig.Reload();
            Assert.Equal(QuoteCatalog.Groups[1].Title, Assert.Single(PanelConfig.Groups).Title);

            File.WriteAllText(path, "{\"Groups\": [ {\"Title\": ");
            PanelConfig.Reload();
            Assert.NotNull(PanelConfig.Error);
            Assert.Null(PanelConfig.LoadedFrom);
            Assert.Equal(QuoteCatalog.Groups.Length, PanelConfig.Groups.Length);
            // Removed so later tests in the collection do not load this broken file.
            File.Delete(path);
        }
    }
}
