/*
 * Drives batch plotting end to end. The constructor writes two drawing files in the JSON form the
 * test Host reads, one of them in a subfolder. The tests scan them into SheetEntry rows with
 * PlotService, read layouts through LayoutExtractor and plot PDFs in each output mode. They also
 * run the diagnostic command and round-trip settings and jobs through JobStorage. Each test
 * instance has its own temp root, removed in Dispose, with ApplicationData redirected beneath it
 * so JobStorage's files land there too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoCadStandIn;
using CadTools;
using Licensing;
using Xunit;
using S = Resources.Strings;

namespace RenraVia.Tests
{
    /// <summary>
    /// Batch plot jobs through PlotService and LayoutExtractor as the commands call them, on drawings
    /// written in the stand-in's format. ApplicationData (XDG_CONFIG_HOME) points at a temp folder.
    /// </summary>
    [Collection("AppData")]
    public class BatchPlotTests : IDisposable
    {
        /// <summary>
        /// Both the layouts and the job settings name this device, so sheets and settings point at
        /// the same plotter.
        /// </summary>
        const string Pdf = "DWG To PDF.pc3";
        readonly string _root = Path.Combine(Path.GetTempPath(), "bp-tests-" + Guid.NewGuid().ToString("N"));
        readonly string _d1, _d2;

        public BatchPlotTests()
        {
            // Set before any JobStorage path is read, so the settings, job and env files of this
            // instance stay under _root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_root, "appdata")).FullName);
            Directory.CreateDirectory(Path.Combine(_root, "src", "sub"));
            // d1 has three layouts. S1 carries its drawing number as a block attribute and S2 as
            // plain text; the layout named Empty has no entities, and the scan leaves it out.
            _d1 = Dwg("d1.dwg", Sheet("S1", "A3", 420, 297, "A-01/1", true), Sheet("S2", "A3", 420, 297, "A-01/2", false),
                "{\"name\":\"Empty\"}");
            // The sub folder must exist before Dwg writes into it. P1's only text is not read as a
            // drawing number.
            _d2 = Dwg(Path.Combine("sub", "d2.dwg"), Sheet("P1", "A4", 210, 297, "Notes for this sheet", false));
        }

        public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

        /// <summary>
        /// FRAME is inserted scaled by w / 420, so A3 gives 1 and A4 gives 0.5. The number sits 20
        /// units in from the right edge, either as an attribute of the insert or as a separate text
        /// entity.
        /// </summary>
        static string Sheet(string name, string paper, int w, int h, string no, bool attribute) =>
            $"{{\"name\":\"{name}\",\"device\":\"{Pdf}\",\"media\":\"ISO_full_bleed_{paper}_({w}.00_x_{h}.00_MM)\",\"entities\":[" +
            $"{{\"type\":\"insert\",\"block\":\"FRAME\",\"at\":[0,0],\"scale\":{w / 420.0}" +
            (attribute ? $",\"attributes\":[{{\"tag\":\"NO\",\"text\":\"{no}\",\"at\":[{w - 20},10]}}]}}]}}" : $"}},{{\"type\":\"text\",\"text\":\"{no}\",\"at\":[{w - 20},10]}}]}}");

        /// <summary>
        /// Writes under src a drawing with a FRAME block, a closed 420 by 297 outline, followed by
        /// the given layouts.
        /// </summary>
        string Dwg(string rel, params string[] layouts)
        {
            string path = Path.Combine(_root, "src", rel);
            File.WriteAllText(path, "{\"blocks\":[{\"name\":\"FRAME\",\"entities\":[{\"type\":\"polyline\",\"closed\":true," +
                "\"points\":[[0,0],[420,0],[420,297],[0,297]]}]}],\"layouts\":[" + string.Join(",", layouts) + "]}");
            return path;
        }

        PlotSettings2 Settings(bool sub = true) => new PlotSettings2
        {
            SourceFolder = Path.Combine(_root, "src"), IncludeSubfolders = sub,
            OutputFolder = Path.Combine(_root, "out"), DeviceName = Pdf
        };

        [Fact]
        public void Env_CatalogListsDevicesStyleSheetsAndMedia()
        {
            // The catalog is saved and reloaded through the env file, so the checks see what
            // survives JSON rather than the built object.
            JobStorage.SaveJson(JobStorage.EnvPath, PlotService.BuildCatalog());
            var env = JobStorage.LoadJson<DeviceCatalog>(JobStorage.EnvPath);
            Assert.Contains(Pdf, env.Devices);
            Assert.Contains("monochrome.ctb", env.StyleSheets);
            Assert.Contains(env.MediaByDevice[Pdf], m => m.Canonical == "ISO_full_bleed_A3_(420.00_x_297.00_MM)" && m.Display.Contains("A3 "));
            Assert.Empty(env.Error);
        }

        [Fact]
        public void Scan_ReadsLayoutsPaperAndDrawingNumbers_WithAndWithoutSubfolders()
        {
            // Without subfolders only d1's two plotted layouts are found.
            Assert.Equal(2, PlotService.ScanDrawings(Settings(sub: false)).Count);
            var sheets = PlotService.ScanDrawings(Settings());
            // P1 gets an empty drawing number. Its A4 media of 210 by 297 reads as 297x210, so the
            // larger side comes first.
            Assert.Equal(new[] { "S1|A-01/1|420x297", "S2|A-01/2|420x297", "P1||297x210" },
                sheets.Select(x => $"{x.Layout}|{x.DrawingNo}|{x.PaperW}x{x.PaperH}"));
            Assert.Equal(S.SourceLayoutName, sheets[2].Source);
            // Reading S1 directly finds FRAME at full 420 by 297 size, and its only text is the
            // attribute.
            var s1 = LayoutExtractor.ReadLayouts(_d1).Single(l => l.Name == "S1");
            Assert.Equal(("FRAME", 420.0, 297.0), (s1.Frame.Name, s1.Frame.Width, s1.Frame.Height));
            Assert.True(s1.Texts.Single().IsAttribute);

            // An inch layout keeps its own size in mm; only a millimetre media name overrides it.
            string mixed = Directory.CreateDirectory(Path.Combine(_root, "mixed")).FullName, text = ",\"entities\":[{\"type\":\"text\",\"text\":\"X\",\"at\":[1,1]}]}";
            // The inch layout is 11 by 8.5 in, which is 279.4 by 215.9 mm. The ISO media of 297 by
            // 420 mm comes out as 420x297, again with the larger side first.
            File.WriteAllText(Path.Combine(mixed, "m.dwg"), $"{{\"layouts\":[{{\"name\":\"ANSI\",\"media\":\"ANSI_A_(11.00_x_8.50_Inches)\",\"paperUnits\":\"Inches\"{text}," +
                $"{{\"name\":\"ISO\",\"media\":\"ISO_full_bleed_A3_(297.00_x_420.00_MM)\"{text}]}}");
            var both = PlotService.ScanDrawings(new PlotSettings2 { SourceFolder = mixed, OutputFolder = Path.Combine(_root, "out"), DeviceName = Pdf });
            Assert.Equal(new[] { "279.4x215.9", "420x297" }, both.Select(x => $"{Math.Round(x.PaperW, 1)}x{Math.Round(x.PaperH, 1)}"));
        }

        [Fact]
        public void Add_CollectsDroppedDrawingsOnce()
        {
            // Quotes and spaces are trimmed, the empty entry and the path that does not exist are
            // ignored, and the repeated d1 counts once. d1's two sheets come before d2's even
            // though d2 was given first.
            var sheets = PlotService.CollectSheets(Settings(), new[] { _d2, " \"" + _d1 + "\" ", _d1, "", _root + "/none.dwg" });
            Assert.Equal(new[] { _d1, _d1, _d2 }, sheets.Select(x => x.DwgPath));
        }

        /// <summary>
        /// single writes one PDF per sheet, giving three files of one page. perDwg writes one per
        /// drawing, and the first sorted file, d1's, has two pages. mergeAll gives one file of
        /// three pages.
        /// </summary>
        [Theory]
        [InlineData("single", 3, 1)]
        [InlineData("perDwg", 2, 2)]
        [InlineData("mergeAll", 1, 3)]
        public void Run_PlotsPdfsInEachOutputMode(string mode, int files, int pagesInFirst)
        {
            new Host(TextReader.Null, TextWriter.Null);
            var s = Settings();
            s.OutputMode = mode;
            s.MergeFileName = "all";
            var job = new PlotJob { Settings = s, Sheets = PlotService.ScanDrawings(s) };
            JobStorage.SaveJob(job);
            // The job is saved and loaded back first, so the plot runs on what JobStorage
            // restores.
            var r = PlotService.ExecutePlot(JobStorage.LoadJob());
            Assert.Empty(r.Errors);
            Assert.Equal((3, files), (r.SheetCount, r.Ok));
            // The produced list must match the output folder exactly, with no stray or unlisted
            // files.
            Assert.Equal(r.ProducedFiles.OrderBy(f => f), Directory.GetFiles(s.OutputFolder).OrderBy(f => f));
            using var pdf = new iTextSharp.text.pdf.PdfReader(r.ProducedFiles.OrderBy(f => f).First());
            Assert.Equal(pagesInFirst, pdf.NumberOfPages);
            // Page width in points divided by 72 and multiplied by 25.4 gives millimetres, which
            // must round to 420, so the first page is A3 landscape.
            Assert.Equal(420, pdf.GetPageSize(1).Width / 72 * 25.4, 0);
            // Only Drawing1.dwg may remain open, so every drawing the plot opened has been closed
            // again.
            Assert.Equal(0, Host.Current.Documents.Count(d => d.Name != "Drawing1.dwg"));
        }

        [Fact]
        public void Run_SingleModeKeepsSheetsThatShareADrawingNumber()
        {
            new Host(TextReader.Null, TextWriter.Null);
            Directory.CreateDirectory(Path.Combine(_root, "src", "dup"));
            // Both sheets share A-01/1, so single mode must not let one file overwrite the other.
            Dwg(Path.Combine("dup", "x.dwg"), Sheet("S1", "A3", 420, 297, "A-01/1", true), Sheet("S2", "A3", 420, 297, "A-01/1", false));
            var s = Settings();
            s.SourceFolder = Path.Combine(_root, "src", "dup");
            var r = PlotService.ExecutePlot(new PlotJob { Settings = s, Sheets = PlotService.ScanDrawings(s) });
            Assert.Equal(2, r.Ok);
            // The slash becomes '-', and the second sheet gets a _2 suffix. Under ordinal sort '.'
            // comes before '_', which fixes the order compared.
            Assert.Equal(new[] { "A-01-1.pdf", "A-01-1_2.pdf" }, Directory.GetFiles(s.OutputFolder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void Diag_WritesReportForActiveDrawing()
        {
            var host = new Host(TextReader.Null, TextWriter.Null);
            // Loading the plug-in assembly registers its commands so Execute can find
            // XN_BATCHPLOT_DIAG. The report is taken for the drawing opened next.
            host.LoadPlugin(typeof(PlotService).Assembly.Location);
            host.OpenDrawing(_d1);
            // A 1:50 custom scale and portrait orientation reach the layout's plot settings as 1:50 and 90 degrees.
            JobStorage.SaveSettings(new PlotSettings2 { DeviceName = Pdf, FitToPaper = false, ScaleMode = S.su(), ScaleMm = 1, ScaleUnits = 50, Orientation = JobStorage.OrientPortrait });
            string path = Path.Combine(Path.GetTempPath(), S.DiagTxt());
            // The old report is deleted first so that a leftover file cannot satisfy the checks.
            File.Delete(path);
            host.Execute("XN_BATCHPLOT_DIAG");
            string report = File.ReadAllText(path);
            Assert.Contains(S.LogDocStart + _d1, report);
            Assert.Contains(S.LogDotLayout + "S2", report);
            Assert.Contains("ISO_full_bleed_A3_(420.00_x_297.00_MM)", report);
            // The 1 and 50 from ScaleMm and ScaleUnits appear as one custom scale, and portrait
            // appears as Degrees090.
            Assert.Contains(S.PsCustomPrintScale + S.EnvKeyValueSep + "1" + S.CustomScaleSep + "50", report);
            Assert.Contains(S.PsPlotRotation + S.EnvKeyValueSep + "Degrees090", report);
            // The command ran with no window shown.
            Assert.False(WindowLauncher.HasUi);
        }

        [Fact]
        public void JobStorage_SettingsAndJob_KeepModeAndMergeFlagInStep()
        {
            Directory.CreateDirectory(JobStorage.ConfigDir);
            // No OutputMode: the mode comes from the flag. With a mode, the flag follows the mode.
            File.WriteAllText(JobStorage.SettingsPath, "{\"OutputMode\":null,\"MergeToOnePdf\":true}");
            // A null OutputMode with MergeToOnePdf true loads as the merge mode.
            Assert.Equal(JobStorage.OutputMerge, JobStorage.LoadSettings().Mode);
            File.WriteAllText(JobStorage.SettingsPath, "{\"OutputMode\":\"" + JobStorage.OutputPerDwg + "\",\"MergeToOnePdf\":true}");
            // With perDwg stored, the stored true flag is overridden to false.
            Assert.False(JobStorage.LoadSettings().MergeToOnePdf);

            var s = new PlotSettings2 { OutputMode = JobStorage.OutputMerge, ScaleMm = 2.5 };
            JobStorage.SaveSettings(s);
            var back = JobStorage.LoadSettings();
            Assert.True(back.MergeToOnePdf);
            Assert.Equal(2.5, back.ScaleMm);
            // HasPick stays false after a plain save and load.
            Assert.False(back.HasPick);

            s.OutputMode = "bogus";
            JobStorage.SaveJob(new PlotJob { Settings = s, Sheets = { new SheetEntry { DwgPath = "a.dwg", Layout = "L", Band = 1 } } });
            var job = JobStorage.LoadJob();
            // An unknown mode loads as single with the flag cleared. The sheet's Band is not
            // restored: the saved 1 comes back as 0.
            Assert.Equal(JobStorage.OutputSingle, job.Settings.Mode);
            Assert.False(job.Settings.MergeToOnePdf);
            Assert.Equal(("a.dwg", 0), (job.Sheets.Single().DwgPath, job.Sheets[0].Band));
        }
    }
}
