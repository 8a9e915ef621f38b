using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCadStandIn;
using CadTools;
using Licensing;
using Xunit;

namespace RenraVia.Tests
{
    /// <summary>Every gated command, run from the stand-in's command line with no licence, stops at the refusal.</summary>
    [Collection("AppData")]
    public class GatedCommandTests
    {
        [Theory]
        [InlineData("XN_COLOR")] [InlineData("XN_COPYINC")] [InlineData("XN_DRAWFRONT")] [InlineData("XN_DRAWBACK")]
        [InlineData("XN_LINECOPY")] [InlineData("XN_LAYMATCH")] [InlineData("XN_Z0")] [InlineData("XN_TXTEXPORT")]
        [InlineData("XN_XREFMGR")] [InlineData("XN")] [InlineData("XNTOOL")] [InlineData("XNGUI")]
        [InlineData("XN_PANELSETTINGS")] [InlineData("XN_HKTEST")] [InlineData("XN_BATCHPLOT")] [InlineData("XN_BATCHPLOT_ENV")]
        [InlineData("XN_BATCHPLOT_SCAN")] [InlineData("XN_BATCHPLOT_ADD")] [InlineData("XN_BATCHPLOT_PICK")] [InlineData("XN_BATCHPLOT_RUN")]
        public void GatedCommand_WithoutLicence_RefusesAndLeavesDrawingAlone(string command)
        {
            string appData = LicensingTests.UseTempAppData(null);
            string dwg = Path.Combine(appData, "plan.dwg");
            File.WriteAllText(dwg, "{\"layers\":[{\"name\":\"A\"},{\"name\":\"B\"}],\"xrefs\":[{\"name\":\"base\",\"path\":\"base.dwg\"}],\"model\":["
                + "{\"type\":\"text\",\"text\":\"A-01\",\"at\":[0,0,5],\"layer\":\"A\",\"color\":1},"
                + "{\"type\":\"polyline\",\"points\":[[0,0],[10,0],[10,10]],\"elevation\":3,\"layer\":\"B\"},"
                + "{\"type\":\"circle\",\"center\":[20,20,2],\"radius\":5}]}");
            var output = new StringWriter();
            // SELECT ALL makes a pick-first set, so a command that got past its gate would act at once.
            var host = new Host(new StringReader("ALL\n\n"), output);
            host.LoadPlugin(typeof(CadCommands).Assembly.Location);
            var doc = host.OpenDrawing(dwg);
            string before = Snapshot(doc.Database);
            host.Execute("SELECT");
            host.Execute(command);

            string text = output.ToString();
            Assert.Contains("Empty", text);
            Assert.Contains(AppInfo.MachineCode, text);
            Assert.DoesNotContain("Unhandled exception", text);
            // The refusal is the last thing printed: no prompt or message from behind the gate follows it.
            Assert.DoesNotContain("\n", text.Substring(text.LastIndexOf(AppInfo.MachineCode)).TrimEnd());
            Assert.Equal(before, Snapshot(doc.Database));
            // Nothing behind the gate wrote a file: only the refusal's log line is there.
            Assert.Equal(new[] { "panel.log" }, Directory.GetFiles(appData, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Where(f => f != "plan.dwg"));
            Assert.Contains("Empty", File.ReadAllText(WindowLauncher.GetLogPath()));
        }

        /// <summary>Blocks (with xref state) and their entities in draw order, with layer, colour and extents.</summary>
        private static string Snapshot(Database db)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return string.Join("\n", bt.Cast<ObjectId>().Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead)).Select(b =>
                b.Name + "|" + b.PathName + "|" + b.XrefStatus + ": " + string.Join(" ", b.Cast<ObjectId>().Select(e => (Entity)tr.GetObject(e, OpenMode.ForRead))
                    .Select(e => e.ObjectId + e.GetType().Name + e.Layer + e.ColorIndex + e.GeometricExtents.MinPoint + e.GeometricExtents.MaxPoint))));
        }
    }
}
