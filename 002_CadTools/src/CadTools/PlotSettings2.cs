/*
 * Holds the plot options for a batch run and the helpers that convert each option between its
 * stored code, the text shown in dropdowns, and values the plotting code can use. PlotSettings2
 * stores raw strings and numbers. OutputModes, PaperHelpers and LineweightOptions normalize those
 * strings so that blank, null or unrecognized values fall back to a default code instead of
 * passing through. PlotJob pairs one settings object with its list of sheets. DeviceCatalog groups
 * device names, style sheets and per-device media lists with an error text.
 */
namespace CadTools
{
    /// <summary>
    /// A mutable option bag serialized with Newtonsoft.Json. The JsonIgnore members are computed
    /// from stored properties, so they are never written to JSON and always reflect the current
    /// values.
    /// </summary>
    public sealed class PlotSettings2
    {
        public string SourceFolder { get; set; } = Resources.Strings.w();
        public bool IncludeSubfolders { get; set; } = true;
        public string OutputFolder { get; set; } = Resources.Strings.w();
        public string DeviceName { get; set; } = Resources.Strings.sP();
        public bool AutoPaperSize { get; set; } = true;
        public string PaperSize { get; set; } = Resources.Strings.w();
        public string StyleSheet { get; set; } = Resources.Strings.w();
        public string OutputMode { get; set; } = Resources.Strings.sO();
        public bool MergeToOnePdf { get; set; }
        public string MergeFileName { get; set; } = Resources.Strings.sp();
        public int Copies { get; set; } = 1;
        public bool OpenFolderAfter { get; set; } = true;
        public bool UseExtents { get; set; }
        public bool FitToPaper { get; set; } = true;
        public string ScaleMode { get; set; } = Resources.Strings.sQ();
        public double ScaleMm { get; set; } = 1;
        public double ScaleUnits { get; set; } = 1;
        public string ScaleLineweights { get; set; } = Resources.Strings.sq();
        public bool Centered { get; set; } = true;
        public bool UpsideDown { get; set; } = false;
        public string Orientation { get; set; } = Resources.Strings.w();
        public string NumberLayerHint { get; set; } = Resources.Strings.sR();
        public string PickedBlockName { get; set; } = Resources.Strings.w();
        public string PickedLayer { get; set; } = Resources.Strings.w();
        /// <summary>
        /// NaN marks that nothing was picked. HasPick needs both offsets to be real numbers, so
        /// setting only one offset still counts as no pick.
        /// </summary>
        public double PickedOffsetX { get; set; } = double.NaN;
        public double PickedOffsetY { get; set; } = double.NaN;
        [Newtonsoft.Json.JsonIgnore] public bool HasPick => !double.IsNaN(PickedOffsetX) && !double.IsNaN(PickedOffsetY);
        /// <summary>
        /// Mode passes OutputMode through NormalizeMode. Any unrecognized value therefore reads as
        /// the sO() code, and IsMergedOutput is true only for the other two codes.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public string Mode => OutputModes.NormalizeMode(OutputMode);
        [Newtonsoft.Json.JsonIgnore] public bool IsMergedOutput => Mode != Resources.Strings.sO();
        /// <summary>Aligns the <see cref="MergeToOnePdf"/> flag with <see cref="OutputMode"/>.</summary>
        public void SyncMergeFlag() => MergeToOnePdf = Mode == Resources.Strings.so();
        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every member here is a string, number or bool, so
        /// the copy can be edited without affecting the original.
        /// </summary>
        public PlotSettings2 Clone() => (PlotSettings2)MemberwiseClone();
    }
    public static class OutputModes
    {
        public const string Single = "single";
        public const string PerDwg = "perDwg";
        public const string MergeAll = "mergeAll";

        /// <summary>
        /// Returns exactly one of three codes: the sr() code, the so() code, or the sO() code for
        /// anything else, including null. Matching uses ==, so it is exact and case-sensitive with
        /// no trimming.
        /// </summary>
        public static string NormalizeMode(string mode) => mode == Resources.Strings.sr() ? Resources.Strings.sr() : mode == Resources.Strings.so() ? Resources.Strings.so() : Resources.Strings.sO();
        /// <summary>
        /// Maps the normalized code to its label. Unknown input gets the same label as the sO()
        /// fallback.
        /// </summary>
        public static string ModeLabel(string mode) { var m = NormalizeMode(mode); return m == Resources.Strings.sr() ? Resources.Strings.sS() : m == Resources.Strings.so() ? Resources.Strings.ss() : Resources.Strings.sT(); }
    }
    public static class PaperHelpers
    {
        public const string Layout = "layout";
        public const string Custom = "custom";
        public const string OwnText = "沿用图纸自带的";
        public const string CustomText = "自定义";
        /// <summary>
        /// Holds seventeen standard scale entries. NormalizeScale accepts one of them only on an
        /// exact, case-sensitive match after trimming.
        /// </summary>
        public static readonly string[] StandardNames = { Resources.Strings.TA(), Resources.Strings.Ta(), Resources.Strings.TB(), Resources.Strings.Tb(), Resources.Strings.TC(), Resources.Strings.Tc(), Resources.Strings.TD(), Resources.Strings.Td(), Resources.Strings.TE(), Resources.Strings.Te(), Resources.Strings.TF(), Resources.Strings.Tf(), Resources.Strings.TG(), Resources.Strings.Tg(), Resources.Strings.TH(), Resources.Strings.Th(), Resources.Strings.TI() };
        /// <summary>
        /// Builds the dropdown order: the st() label first, then every standard name, then the sU()
        /// label. ScaleDisplayText and ScaleFromDisplay use st() and sU() as the labels for the
        /// sQ() and su() codes.
        /// </summary>
        private static string[] BuildDropdownItems()
        {
            var items = new System.Collections.Generic.List<string> { Resources.Strings.st() };
            items.AddRange(StandardNames);
            items.Add(Resources.Strings.sU());
            return items.ToArray();
        }
        /// <summary>
        /// This field must be initialized after StandardNames, because static initializers run in
        /// textual order. If it were moved above StandardNames, AddRange would receive null and the
        /// type initializer would throw.
        /// </summary>
        public static readonly string[] DropdownItems = BuildDropdownItems();

        /// <summary>
        /// Blank, null or unrecognized input becomes sQ(). The sQ() and su() codes match
        /// case-insensitively, but standard names must match exactly, so a standard name typed with
        /// different casing falls back to sQ().
        /// </summary>
        public static string NormalizeScale(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return Resources.Strings.sQ();
            string s = mode.Trim();
            if (s.Equals(Resources.Strings.sQ(), System.StringComparison.OrdinalIgnoreCase)) return Resources.Strings.sQ();
            if (s.Equals(Resources.Strings.su(), System.StringComparison.OrdinalIgnoreCase)) return Resources.Strings.su();
            foreach (string standard in StandardNames)
            {
                if (standard == s) return standard;
            }

            return Resources.Strings.sQ();
        }

        public static string ScaleDisplayText(string mode) { string m = NormalizeScale(mode); return m == Resources.Strings.sQ() ? Resources.Strings.st() : m == Resources.Strings.su() ? Resources.Strings.sU() : m; }
        /// <summary>
        /// Reverses ScaleDisplayText. The st() label maps to sQ() and the sU() label maps to su().
        /// Any other text goes through NormalizeScale, so a code or a standard name typed directly
        /// is still accepted.
        /// </summary>
        public static string ScaleFromDisplay(string display)
        {
            if (string.IsNullOrWhiteSpace(display)) return Resources.Strings.sQ();
            string d = display.Trim();
            if (d == Resources.Strings.st()) return Resources.Strings.sQ();
            if (d == Resources.Strings.sU()) return Resources.Strings.su();
            return NormalizeScale(d);
        }

        /// <summary>
        /// Guards scale factors: NaN, either infinity, zero or any negative value gives 1.0. For
        /// example, -2 and 0 both become 1.0, while 0.5 is kept.
        /// </summary>
        public static double PositiveOrDefault(double v) => double.IsNaN(v) || double.IsInfinity(v) || v <= 0.0 ? 1.0 : v;
        /// <summary>
        /// Checks for an exact match against DropdownItems after trimming. Free text such as a
        /// typed ratio therefore returns false.
        /// </summary>
        public static bool IsKnownDropdownItem(string display)
        {
            if (string.IsNullOrWhiteSpace(display)) return false;
            string trimmed = display.Trim();
            foreach (string item in DropdownItems)
            {
                if (item == trimmed) return true;
            }
            return false;
        }

        /// <summary>
        /// Parses free scale text into two positive numbers. On any failure, both outputs stay 1.0
        /// and the method returns false.
        /// </summary>
        public static bool TryParseRatio(string display, out double numerator, out double denominator)
        {
            numerator = 1.0;
            denominator = 1.0;
            if (string.IsNullOrWhiteSpace(display)) return false;
            // Full-width punctuation is mapped to ASCII forms and five resource substrings are
            // removed before splitting, so decorated input reduces to bare numbers and separators.
            string normalized = display.Trim().Replace('：', ':').Replace('＝', '=').Replace('，', ',').Replace(Resources.Strings.sV(), Resources.Strings.w()).Replace(Resources.Strings.sv(), Resources.Strings.w()).Replace(Resources.Strings.sW(), Resources.Strings.w()).Replace(Resources.Strings.sw(), Resources.Strings.w()).Replace(Resources.Strings.sX(), Resources.Strings.w()).Trim();
            // Empty pieces are dropped, so repeated separators are tolerated; for example, 1::50
            // still yields the two parts 1 and 50.
            string[] parts = normalized.Split(new[] { ':', '/', '=', '\\', 'x', 'X', '×' }, System.StringSplitOptions.RemoveEmptyEntries);
            // A single number n means 1:n; for example, 100 gives numerator 1 and denominator 100.
            // Zero or a negative value is rejected.
            if (parts.Length == 1)
            {
                if (!double.TryParse(parts[0].Trim(), out double n) || n <= 0.0) return false;
                numerator = 1.0;
                denominator = n;
                return true;
            }
            // Three or more parts fail here, as does zero parts, which happens when the text held
            // only separators or removed substrings.
            if (parts.Length != 2) return false;
            // double.TryParse uses the current culture, so the accepted decimal separator follows
            // the machine's regional settings.
            if (!double.TryParse(parts[0].Trim(), out double a) || !double.TryParse(parts[1].Trim(), out double b)) return false;
            // For example, 1:50 gives 1 and 50, while 2/0 fails because zero is not allowed on
            // either side.
            if (a <= 0.0 || b <= 0.0) return false;
            numerator = a;
            denominator = b;
            return true;
        }

        /// <summary>
        /// FitToPaper takes precedence over every scale setting and returns sx(). For su(), the
        /// text is built from ScaleMm and ScaleUnits, each forced positive by PositiveOrDefault,
        /// formatted with sy() and framed by sY(), sZ() and sz(). For sQ(), the st() label is
        /// shown, and a standard name is shown as is.
        /// </summary>
        public static string FormatScaleText(PlotSettings2 settings) { if (settings.FitToPaper) return Resources.Strings.sx(); string mode = NormalizeScale(settings.ScaleMode); return mode == Resources.Strings.su() ? Resources.Strings.sY() + PositiveOrDefault(settings.ScaleMm).ToString(Resources.Strings.sy()) + Resources.Strings.sZ() + PositiveOrDefault(settings.ScaleUnits).ToString(Resources.Strings.sy()) + Resources.Strings.sz() : mode == Resources.Strings.sQ() ? Resources.Strings.st() : mode; }
    }
    public static class LineweightOptions
    {
        public const string Keep = "keep";
        public const string On = "on";
        public const string Off = "off";
        public const string KeepText = "沿用图纸自带的";
        public const string OnText = "打开";
        public const string OffText = "关闭";
        public static readonly string[] DropdownItems = { Resources.Strings.st(), Resources.Strings.Tj(), Resources.Strings.r() };

        /// <summary>
        /// Codes are compared case-insensitively after trimming. Null, blank and unknown text all
        /// collapse to sq().
        /// </summary>
        public static string NormalizeToggle(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return Resources.Strings.sq();
            string s = mode.Trim();
            if (s.Equals(Resources.Strings.Ti(), System.StringComparison.OrdinalIgnoreCase)) return Resources.Strings.Ti();
            if (s.Equals(Resources.Strings.TJ(), System.StringComparison.OrdinalIgnoreCase)) return Resources.Strings.TJ();
            return Resources.Strings.sq();
        }

        /// <summary>
        /// Returns the label for each of the three states. DropdownItems lists the same three
        /// labels, with the sq() state's label, st(), first.
        /// </summary>
        public static string ToggleLabel(string mode) { string m = NormalizeToggle(mode); return m == Resources.Strings.Ti() ? Resources.Strings.Tj() : m == Resources.Strings.TJ() ? Resources.Strings.r() : Resources.Strings.st(); }
        /// <summary>
        /// Inverse of ToggleLabel, matched exactly after trimming. Any text that is not one of the
        /// two explicit labels returns sq().
        /// </summary>
        public static string ToggleFromDisplay(string display)
        {
            if (string.IsNullOrWhiteSpace(display)) return Resources.Strings.sq();
            string d = display.Trim();
            if (d == Resources.Strings.Tj()) return Resources.Strings.Ti();
            if (d == Resources.Strings.r()) return Resources.Strings.TJ();
            return Resources.Strings.sq();
        }

        /// <summary>
        /// Returns null for the sq() state, so all three states fit into one nullable value.
        /// </summary>
        public static bool? ToggleAsBool(string mode) { string m = NormalizeToggle(mode); return m == Resources.Strings.Ti() ? (bool?)true : m == Resources.Strings.TJ() ? (bool?)false : null; }

        /// <summary>
        /// Reads ScaleLineweights, which is where the lineweight toggle is stored, and returns
        /// TK(), Tk() or TL() for the three states.
        /// </summary>
        public static string LineweightLabel(PlotSettings2 settings) { string m = NormalizeToggle(settings.ScaleLineweights); return m == Resources.Strings.Ti() ? Resources.Strings.TK() : m == Resources.Strings.TJ() ? Resources.Strings.Tk() : Resources.Strings.TL(); }
    }
    /// <summary>
    /// Represents one run's input. Both members start as new instances, so a deserialized job whose
    /// JSON omits either property still has non-null members.
    /// </summary>
    public sealed class PlotJob
    {
        public PlotSettings2 Settings { get; set; } = new PlotSettings2();
        public System.Collections.Generic.List<SheetEntry> Sheets { get; set; } = new System.Collections.Generic.List<SheetEntry>();
    }
    public sealed class MediaEntry
    {
        public string Canonical { get; set; } = Resources.Strings.w();
        public string Display { get; set; } = Resources.Strings.w();
    }
    /// <summary>
    /// Lists devices and style sheets, plus media entries keyed by device name. GeneratedAt and
    /// Error are plain strings that start as w().
    /// </summary>
    public sealed class DeviceCatalog
    {
        public string GeneratedAt { get; set; } = Resources.Strings.w();
        public System.Collections.Generic.List<string> Devices { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> StyleSheets { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MediaEntry>> MediaByDevice { get; set; } = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MediaEntry>>();
        public string Error { get; set; } = Resources.Strings.w();
    }
}
