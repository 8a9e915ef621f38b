/*
 * Describes one sheet, meaning one layout of one DWG, with its paper size, ordering, naming and
 * media choice. Only the plain properties are serialized. SetupName, DwgName, SafeFileName and
 * PaperDisplay are rebuilt from them on every read. SafeFileName and PaperDisplay each choose
 * between a preferred text and a fallback.
 */
namespace CadTools
{
    public sealed class SheetEntry
    {
        public double PaperW { get; set; }  // mm, 0=未知
        /// <summary>
        /// PaperDisplay uses the size only when both PaperW and PaperH are above 1, so a 0 in
        /// either one hides it.
        /// </summary>
        public double PaperH { get; set; }
        public string DwgPath { get; set; } = Resources.Strings.w();
        public string Layout { get; set; } = Resources.Strings.w();
        public int Order { get; set; }
        public string DrawingNo { get; set; } = Resources.Strings.w();      // 图号(优先)，空则用图名
        public string Media { get; set; } = Resources.Strings.w();          // 汇总面板里下拉选的、要用哪个纸张
        public string OwnMedia { get; set; } = Resources.Strings.w();       // 图纸布局自带的纸张
        public string Source { get; set; } = Resources.Strings.w();
        /// <summary>
        /// Band and IsGroupStart are not saved, so they read as 0 and false after a JSON round
        /// trip.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public int Band { get; set; }
        [Newtonsoft.Json.JsonIgnore] public bool IsGroupStart { get; set; }
        /// <summary>
        /// The Media value follows the sk() prefix. The sL() value is used when Media is null or
        /// empty.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string SetupName => Resources.Strings.sk() + (string.IsNullOrEmpty(Media) ? Resources.Strings.sL() : Media);
        /// <summary>图纸名：源DWG 去路径去扩展名。</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DwgName => System.IO.Path.GetFileNameWithoutExtension(DwgPath);

        /// <summary>导出用的安全文件名：优先图号，无图号回退图名加布局。非法文件名字符替换为 -，并去掉首尾点号/空白。</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string SafeFileName
        {
            get
            {
                string baseName = string.IsNullOrWhiteSpace(DrawingNo) ? DwgName + Resources.Strings.QI() + Layout : DrawingNo;
                char[] invalid = System.IO.Path.GetInvalidFileNameChars();
                var sb = new System.Text.StringBuilder(baseName.Length);
                // Each character that Windows rejects in file names becomes '-', so "A/1" becomes
                // "A-1".
                foreach (char ch in baseName) sb.Append(System.Array.IndexOf(invalid, ch) >= 0 ? '-' : ch);
                // Whitespace is trimmed first and dots second. For example, " .A1. " becomes
                // ".A1." and then "A1".
                string t = sb.ToString().Trim().Trim('.');
                // If nothing is left, for example with a DrawingNo of "...", the unsanitized
                // DwgName, QI() and Layout form is returned.
                return t.Length > 0 ? t : DwgName + Resources.Strings.QI() + Layout;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string PaperDisplay
        {
            get
            {
                // A null OwnMedia is replaced before matching, and only capture group 1 of the
                // sl() pattern is used.
                var name = System.Text.RegularExpressions.Regex.Match(OwnMedia ?? Resources.Strings.w(), Resources.Strings.sl());
                string intro = name.Success ? Resources.Strings.sM() + name.Groups[1].Value : Resources.Strings.w();
                string wh = (PaperW > 1 && PaperH > 1) ? PaperW.ToString(Resources.Strings.sm()) + Resources.Strings.sN() + PaperH.ToString(Resources.Strings.sm()) : Resources.Strings.w();
                // The intro is shown only together with a size. If the size is missing, the intro
                // is dropped and OwnMedia or sn() is shown instead.
                if (intro.Length > 0 && wh.Length > 0) return intro + Resources.Strings.SZ() + wh;
                if (wh.Length > 0) return wh;
                return string.IsNullOrEmpty(OwnMedia) ? Resources.Strings.sn() : OwnMedia;
            }
        }
    }
}
