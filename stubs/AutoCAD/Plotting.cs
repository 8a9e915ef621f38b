// Stand-in for plot settings (Autodesk.AutoCAD.DatabaseServices.PlotSettings, PlotSettingsValidator)
// and Autodesk.AutoCAD.PlottingServices (PlotInfo, PlotInfoValidator, PlotFactory, PlotEngine).
// The stand-in's own plot devices: "DWG To PDF.pc3", which writes one PDF page of the sheet's paper
// size per plotted sheet (through iTextSharp), and "None". Media names carry their size in mm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// AutoCAD's PlotPaperUnit also has Pixels (2), which this stub leaves out.
    /// </summary>
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1 }
    /// <summary>
    /// AutoCAD's PlotType also has Display, Limits, View and Window (0, 2, 3 and 4); this stub
    /// defines only Extents and Layout.
    /// </summary>
    public enum PlotType { Extents = 1, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    /// <summary>Standard scales as paper units to drawing units (StdScaleAToB is A:B).</summary>
    public enum StdScaleType
    {
        /// <summary>
        /// AutoCAD's StdScaleType has more members, such as the architectural scales numbered 1 to
        /// 15; this stub lists only these.
        /// </summary>
        ScaleToFit = 0, StdScale1To1 = 16, StdScale1To2, StdScale1To4, StdScale1To5, StdScale1To8, StdScale1To10, StdScale1To16,
        StdScale1To20, StdScale1To30, StdScale1To40, StdScale1To50, StdScale1To100, StdScale2To1, StdScale4To1, StdScale8To1,
        StdScale10To1, StdScale100To1,
    }

    /// <summary>Numerator paper units to Denominator drawing units.</summary>
    public sealed class CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    /// <summary>How a layout is plotted. Paper size is kept in mm and shown in PlotPaperUnits.</summary>
    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; PlotType = modelType ? PlotType.Extents : PlotType.Layout; }

        internal Point2d PaperMm;
        public bool ModelType { get; internal set; }
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public Point2d PlotPaperSize => PlotPaperUnits == PlotPaperUnit.Inches ? new Point2d(PaperMm.X / 25.4, PaperMm.Y / 25.4) : PaperMm;
        public PlotType PlotType { get; internal set; }
        public Extents2d PlotWindowArea { get; internal set; }
        public PlotRotation PlotRotation { get; internal set; }
        public bool PlotCentered { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }
        public bool UseStandardScale { get; internal set; } = true;
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool ScaleLineweights { get; set; }

        /// <summary>Copies every plot setting (not the layout's own name or block).</summary>
        public void CopyFrom(DBObject other)
        {
            foreach (var f in typeof(PlotSettings).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(this, f.GetValue(other));
        }
    }

    /// <summary>Changes plot settings only to values the chosen device supports.</summary>
    public sealed class PlotSettingsValidator
    {
        private PlotSettingsValidator() { }
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public List<string> GetPlotDeviceList() => PlotDevices.Names.ToList();
        public List<string> GetPlotStyleSheetList() => PlotDevices.StyleSheets.ToList();
        public List<string> GetCanonicalMediaNameList(PlotSettings ps) => PlotDevices.Media(ps.PlotConfigurationName).ToList();

        public string GetLocaleMediaName(PlotSettings ps, int index) => GetCanonicalMediaNameList(ps)[index].Replace('_', ' ');

        /// <summary>The device's lists are fixed, so there is nothing to reload.</summary>
        public void RefreshLists(PlotSettings ps) { }

        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            string device = PlotDevices.Names.FirstOrDefault(n => n.Equals(plotDeviceName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("eInvalidInput: no plot device " + plotDeviceName);
            ps.PlotConfigurationName = device;
            var media = PlotDevices.Media(device);
            string keep = mediaName ?? ps.CanonicalMediaName;
            SetMedia(ps, media.Contains(keep) ? keep : media.FirstOrDefault() ?? "");
        }

        public void SetCanonicalMediaName(PlotSettings ps, string mediaName)
        {
            if (!PlotDevices.Media(ps.PlotConfigurationName).Contains(mediaName)) throw new ArgumentException("eInvalidInput: no media " + mediaName);
            SetMedia(ps, mediaName);
        }

        private static void SetMedia(PlotSettings ps, string media)
        {
            ps.CanonicalMediaName = media;
            if (PlotDevices.SizeMm(media) is Point2d size) ps.PaperMm = size;
        }

        public void SetCurrentStyleSheet(PlotSettings ps, string styleSheet) =>
            ps.CurrentStyleSheet = PlotDevices.StyleSheets.FirstOrDefault(s => s.Equals(styleSheet, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("eInvalidInput: no plot style table " + styleSheet);

        public void SetPlotType(PlotSettings ps, PlotType plotType)
        {
            if (plotType == PlotType.Layout && ps.ModelType) throw new ArgumentException("eInvalidInput: model space has no layout area");
            ps.PlotType = plotType;
        }

        public void SetUseStandardScale(PlotSettings ps, bool useStandard) => ps.UseStandardScale = useStandard;
        public void SetStdScaleType(PlotSettings ps, StdScaleType scaleType) => ps.StdScaleType = scaleType;

        public void SetCustomPrintScale(PlotSettings ps, CustomScale scale)
        {
            if (!(scale.Numerator > 0 && scale.Denominator > 0)) throw new ArgumentException("eInvalidInput: scale");
            ps.CustomPrintScale = scale;
        }

        public void SetPlotCentered(PlotSettings ps, bool centered) => ps.PlotCentered = centered;
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) => ps.PlotPaperUnits = units;
        public void SetPlotRotation(PlotSettings ps, PlotRotation rotation) => ps.PlotRotation = rotation;
    }

    /// <summary>The stand-in's plot devices, media and plot style tables.</summary>
    internal static class PlotDevices
    {
        public const string Pdf = "DWG To PDF.pc3";
        public static readonly string[] Names = { "None", Pdf };
        public static readonly string[] StyleSheets = { "acad.ctb", "monochrome.ctb", "Grayscale.ctb" };

        private static readonly string[] PdfMedia = new[] { ("A4", 297, 210), ("A3", 420, 297), ("A2", 594, 420), ("A1", 841, 594), ("A0", 1189, 841) }
            .SelectMany(p => new[] { (p.Item1, p.Item2, p.Item3), (p.Item1, p.Item3, p.Item2) })
            .Select(p => string.Format(CultureInfo.InvariantCulture, "ISO_full_bleed_{0}_({1:0.00}_x_{2:0.00}_MM)", p.Item1, p.Item2, p.Item3))
            .ToArray();

        public static string[] Media(string device) => device == Pdf ? PdfMedia : new string[0];

        /// <summary>Width and height in mm read from a media name such as ISO_full_bleed_A3_(420.00_x_297.00_MM).</summary>
        public static Point2d? SizeMm(string media)
        {
            var m = Regex.Match(media ?? "", @"\(([\d.]+)_x_([\d.]+)_(MM|Inches)\)");
            if (!m.Success) return null;
            double k = m.Groups[3].Value == "MM" ? 1 : 25.4;
            return new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * k, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * k);
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    using Autodesk.AutoCAD.DatabaseServices;

    public enum MatchingPolicy { MatchDisabled = 0, MatchEnabled = 1 }

    /// <summary>What to plot: a layout and, optionally, settings that replace its own.</summary>
    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        internal PlotSettings ValidatedSettings { get; set; }
        internal bool IsValidated => ValidatedSettings != null;
    }

    public sealed class PlotPageInfo { }

    /// <summary>Checks a PlotInfo against its device; with matching on, an unknown media becomes the nearest one.</summary>
    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        public void Validate(PlotInfo info)
        {
            if (info.Layout.IsNull || !(info.Layout.Db.Find(info.Layout.Handle) is Layout layout)) throw new ArgumentException("eInvalidInput: no layout");
            var ps = new PlotSettings(layout.ModelType);
            ps.CopyFrom(info.OverrideSettings ?? layout);
            if (ps.PlotConfigurationName == "None") throw new InvalidOperationException("eNoPlotDevice: None");
            var media = PlotDevices.Media(ps.PlotConfigurationName);
            if (!PlotDevices.Names.Contains(ps.PlotConfigurationName) || media.Length == 0) throw new InvalidOperationException("eInvalidPlotInfo: device " + ps.PlotConfigurationName);
            if (!media.Contains(ps.CanonicalMediaName))
            {
                if (MediaMatchingPolicy == MatchingPolicy.MatchDisabled) throw new InvalidOperationException("eInvalidPlotInfo: media " + ps.CanonicalMediaName);
                var want = ps.PaperMm;
                string near = media.OrderBy(m => { var s = PlotDevices.SizeMm(m).Value; return Math.Abs(s.X - want.X) + Math.Abs(s.Y - want.Y); }).First();
                PlotSettingsValidator.Current.SetCanonicalMediaName(ps, near);
            }
            info.ValidatedSettings = ps;
        }
    }

    public static class PlotFactory
    {
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }
}
