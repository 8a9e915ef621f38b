/*
 * Builds the list of command-and-alias rows for the shortcut editor and turns the chosen aliases
 * into LISP command definitions. CollectEntries gathers each distinct command from the panel
 * catalog and pairs it with a preset alias. LoadEntries lays the aliases saved in a JSON file over
 * that list, and SaveEntries writes the list back. MergeIntoAcadFile finds acad.lsp through the
 * ACAD search path or a per-version folder, removes the block it wrote before and appends a new
 * one, skipping aliases that are malformed or already defined. WriteAliasLisp instead writes a
 * standalone file next to the JSON, and both writers use the same encoding from GetFileEncoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Strings = Resources.Strings;

namespace CadTools
{
    /// <summary>
    /// 自定义快捷命令：别名一览
    ///
    /// 实现思路：
    /// 1）“默认命令”来自面板定义 —— 按钮/色块/工具栏里的所有命令；
    /// 2）“别名”保存到独立配置文件 RenraVia-aliases.json；
    /// 3）应用时把别名块合并进支持目录下的 acad.lsp（BeginMark/EndMark 之间），
    ///     或生成自包含 LSP（AliasLispPath）。
    /// </summary>
    public class HotkeyEntry
    {
        /// <summary>
        /// CollectEntries stores Command already normalized, and LoadEntries matches saved aliases
        /// to rows by this exact string, case-sensitively.
        /// </summary>
        public string Command { get; set; } = "";   // 原版命令
        public string Name { get; set; } = "";      // 按钮/色块名
        public string Group { get; set; } = "";      // 所属面板
        public string Alias { get; set; } = "";      // 用户设置的别名
    }

    /// <summary>
    /// Holds no instance state. Every call rebuilds its data from the catalog, the JSON file or the
    /// support file, so the only state shared between calls is on disk.
    /// </summary>
    public static class AliasManager
    {
        // ==================== 配置（存于独立 JSON）====================
        public const string BeginMark = "; ===RenraVia hotkeys BEGIN (DorbeRio Toolbox) ===";
        public const string EndMark = "; ===RenraVia hotkeys END ===";

        /// <summary>
        /// A folder under the roaming application-data folder. SaveEntries and WriteAliasLisp
        /// create it on demand, so a first run with no folder still works.
        /// </summary>
        private static string ConfigDir =>
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "RenraVia");

        private static string ConfigPath =>
            Path.Combine(ConfigDir, "RenraVia-aliases.json");

        /// <summary>
        /// The standalone LISP file lives in the same folder as the JSON, under the file name
        /// returned by Strings.BB().
        /// </summary>
        public static string AliasLispPath =>
            Path.Combine(ConfigDir, Strings.BB());

        /// <summary>
        /// Matches only a whole line of the form (defun c:NAME () (command "CMD")), with any
        /// spacing between tokens. Group 1 is NAME and group 2 is CMD; for example, (defun c:L ()
        /// (command "LINE")) gives L and LINE.
        /// </summary>
        private static readonly Regex LineRe = new Regex(
            @"^\s*\(defun\s+c:([A-Za-z_][A-Za-z0-9_\-]*)\s*\("
            + @"\s*\)\s*\(command\s+""([^""]*)""\s*\)\s*\)\s*$",
            RegexOptions.Compiled);

        /// <summary>
        /// ASCII only: the first character is a letter or underscore, and the rest are letters,
        /// digits, underscores or hyphens. "LL" and "z_1" pass, while "2D" and any Chinese text are
        /// rejected.
        /// </summary>
        private static readonly Regex AliasRe =
            new Regex(@"^[A-Za-z_][A-Za-z0-9_\-]*$", RegexOptions.Compiled);

        /// <summary>把命令规范化：去首部前缀。</summary>
        public static string NormalizeCommand(string raw)
        {
            // Null input becomes an empty string, so callers can test Length without a null check.
            var t = (raw ?? "").Trim();
            // Only one leading prefix is removed, after trimming. " _LINE " gives "LINE", "-PLINE"
            // gives "PLINE", and "_-LINE" gives "-LINE".
            if (t.StartsWith("@", StringComparison.Ordinal)) t = t.Substring(1);
            else if (t.StartsWith("_", StringComparison.Ordinal)) t = t.Substring(1);
            else if (t.StartsWith("-", StringComparison.Ordinal)) t = t.Substring(1);
            return t.Trim();
        }

        // ==================== 预设命令（从面板定义生成，去重）====================
        /// <summary>生成“默认命令”列表（面板定义中所有命令）。</summary>
        public static List<HotkeyEntry> CollectEntries()
        {
            // The first row is always the built-in entry for this plugin. Its command is put into
            // seen below so that the catalog cannot add it a second time.
            var list = new List<HotkeyEntry>
            {
                new HotkeyEntry { Command = "透明命令", Name = "专业RenraVia", Group = "插件", Alias = "" },
            };
            // Case-insensitive, so "line" and "LINE" from different panels collapse into one row.
            // The first source in catalog order keeps its Name and Group.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "透明命令" };
            foreach (var g in QuoteCatalog.Groups)
            {
                foreach (var t in g.Tools)
                {
                    if (string.IsNullOrWhiteSpace(t.Cmd)) continue;
                    var cmd = NormalizeCommand(t.Cmd);
                    // The length is checked after normalizing, because a value made only of a
                    // prefix such as "_" becomes empty.
                    if (cmd.Length == 0 || !seen.Add(cmd)) continue;
                    // A command with no preset leaves preset null, which the initializer turns
                    // into an empty alias.
                    PresetAliases.TryGetValue(cmd, out var preset);
                    list.Add(new HotkeyEntry
                    {
                        Command = cmd,
                        Name = t.Name,
                        Group = g.Title,
                        Alias = preset ?? "",
                    });
                }
            }
            // Color-block buttons come second, so a command already taken from a panel tool is not
            // listed again under the color-block group.
            foreach (var sb in QuoteCatalog.SymbolButtons)
            {
                if (string.IsNullOrWhiteSpace(sb.Item3)) continue;
                var cmd = NormalizeCommand(sb.Item3);
                if (cmd.Length == 0 || !seen.Add(cmd)) continue;
                PresetAliases.TryGetValue(cmd, out var preset);
                list.Add(new HotkeyEntry
                {
                    Command = cmd,
                    Name = sb.Item2,
                    Group = "色块",
                    Alias = preset ?? "",
                });
            }
            // Only toolbar commands that start with the plugin command prefix are kept. The bare
            // prefix itself is already in seen, so only longer variants of it are added.
            foreach (var tb in QuoteCatalog.Toolbar)
            {
                if (string.IsNullOrWhiteSpace(tb.Item3)) continue;
                var cmd = NormalizeCommand(tb.Item3);
                if (!cmd.StartsWith("透明命令", StringComparison.OrdinalIgnoreCase) || cmd.Length == 0 || !seen.Add(cmd)) continue;
                PresetAliases.TryGetValue(cmd, out var preset);
                // The display name is cut at the first full-width parenthesis, so "标注（说明）" becomes
                // "标注".
                list.Add(new HotkeyEntry
                {
                    Command = cmd,
                    Name = tb.Item2.Split('（')[0].Trim(),
                    Group = "工具栏",
                    Alias = preset ?? "",
                });
            }
            return list;
        }

        /// <summary>
        /// 载入列表：以预设为底，再用 JSON 配置里已保存的别名覆盖。
        /// </summary>
        public static List<HotkeyEntry> LoadEntries()
        {
            // The current catalog decides which rows exist. Saved entries whose command is no
            // longer in the catalog are dropped, and new catalog commands keep their preset alias.
            var list = CollectEntries();
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // Saved entries are matched by Command. If the same command appears twice, the
                    // first saved alias wins, and a null saved alias clears the preset to an empty
                    // string.
                    var items = JsonHelper.Deserialize<List<HotkeyEntry>>(File.ReadAllText(ConfigPath));
                    if (items != null)
                    {
                        // JSON 里的别名优先（用户手动改的）
                        var byCmd = items.Where(a => !string.IsNullOrEmpty(a.Command))
                                            .GroupBy(a => a.Command)
                                            .ToDictionary(g => g.Key, g => g.First().Alias ?? "");
                        foreach (var it in list)
                        {
                            if (byCmd.TryGetValue(it.Command, out var a)) it.Alias = a ?? "";
                        }
                    }
                }
            }
            catch { }
            // Any failure while reading or parsing the JSON is swallowed, so the caller gets the
            // presets alone instead of an exception.
            return list;
        }

        /// <summary>把当前列表保存到独立 JSON。</summary>
        public static void SaveEntries(IEnumerable<HotkeyEntry> items)
        {
            // Creates the folder first, so the write cannot fail for a missing directory. The
            // whole list, including empty aliases, overwrites the previous file.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(ConfigPath, JsonHelper.Serialize(items));
        }

        // ==================== 支持文件查找 ====================
        public static string FindSupportFile()
        {
            // 1) ACAD 搜索路径
            try
            {
                // The ACAD system variable holds the support search path as a semicolon-separated
                // list.
                var v = Application.GetSystemVariable("ACAD") as string;
                if (!string.IsNullOrEmpty(v))
                {
                    foreach (var part in v.Split(';'))
                    {
                        // Entries may carry spaces or surrounding quotes; empty segments such as
                        // the one after a trailing ';' are skipped.
                        var dir = part.Trim().Trim('"');
                        if (dir.Length == 0) continue;
                        var candidate = Path.Combine(dir, "acad.lsp");
                        // The first directory in search-path order that contains acad.lsp wins,
                        // which matches the order the program searches.
                        if (!File.Exists(candidate)) continue;
                        WindowLauncher.WriteLog("LISP目录 via ACAD变量 → " + candidate);
                        return candidate;
                    }
                }
            }
            catch { }

            // 2) 用户 AppData 下按版本目录查找
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Fallback used only when the search path gave no file or reading it threw. It looks
            // in the per-user folder for the detected program version.
            var versionFolder = DetectVersionFolder();
            if (versionFolder != null)
            {
                // A null result from FindAcadLispUnder passes through to the final null return.
                // Callers such as MergeIntoAcadFile must handle that null.
                var path = FindAcadLispUnder(Path.Combine(appData, Strings.Be(), Strings.BF() + versionFolder));
                if (path != null)
                {
                    WindowLauncher.WriteLog("LISP目录 via 版本目录 → " + path);
                    return path;
                }
            }

            WindowLauncher.WriteLog("未找到 acad.lsp");
            return null;
        }

        private static string FindAcadLispUnder(string dir)
        {
            // Searches exactly two levels below dir. For each child folder, it first checks every
            // grandchild's Support\acad.lsp, then the child's own Support\acad.lsp, and returns
            // the first file found in directory enumeration order.
            if (!Directory.Exists(dir)) return null;
            try
            {
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    foreach (var leaf in Directory.GetDirectories(sub))
                    {
                        var candidate = Path.Combine(leaf, "Support", "acad.lsp");
                        if (File.Exists(candidate)) return candidate;
                    }
                    // This is checked after the grandchildren, so a deeper Support folder inside
                    // the same child takes precedence.
                    var direct = Path.Combine(sub, "Support", "acad.lsp");
                    if (File.Exists(direct)) return direct;
                }
            }
            catch { }
            return null;
        }

        // ==================== 别名文件 ====================
        /// <summary>由 CAD 版本号得出版本目录名；未知版本返回 null。</summary>
        private static string DetectVersionFolder()
        {
            try
            {
                // The pattern from Strings.BH() must capture two groups from the version string.
                // If the text does not match, no folder is guessed.
                var m = Regex.Match(Application.Version?.ToString() ?? "", Strings.BH());
                if (!m.Success) return null;
                // Groups 1 and 2 are joined with an underscore, so captures "A" and "B" form the
                // lookup key "A_B".
                var key = m.Groups[1].Value + "_" + m.Groups[2].Value;
                // Two different keys point to the same folder name, so more than one version can
                // share one user folder.
                var map = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [Strings.Bh()] = Strings.BI(),
                    [Strings.Bi()] = Strings.BI(),
                    [Strings.BJ()] = Strings.Bj(),
                    [Strings.BK()] = Strings.Bk(),
                    [Strings.BL()] = Strings.Bl(),
                    [Strings.BM()] = Strings.Bm(),
                    [Strings.BN()] = Strings.Bn(),
                    [Strings.BO()] = Strings.Bo(),
                    [Strings.BP()] = Strings.Bp(),
                    [Strings.BQ()] = Strings.Bq(),
                };
                // A version missing from the map gives null, which makes FindSupportFile skip the
                // version-folder step.
                return map.TryGetValue(key, out var folder) ? folder : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>预设命令的默认别名。</summary>
        private static readonly Dictionary<string, string> PresetAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [Strings.bd()] = Strings.bE(), [Strings.be()] = Strings.bF(), [Strings.bf()] = Strings.bG(), [Strings.bg()] = Strings.bH(),
                [Strings.bh()] = Strings.bI(), [Strings.bi()] = Strings.bJ(), [Strings.bj()] = Strings.bK(), [Strings.bk()] = Strings.bL(),
                [Strings.bl()] = Strings.bM(), [Strings.bm()] = Strings.bN(), [Strings.bn()] = Strings.bO(), [Strings.bo()] = Strings.bP(),
                [Strings.bp()] = Strings.bQ(), [Strings.bq()] = Strings.bR(), [Strings.br()] = Strings.bS(), [Strings.bs()] = Strings.bT(),
                [Strings.bt()] = Strings.bU(), [Strings.bu()] = Strings.bV(), [Strings.bv()] = Strings.bW(), [Strings.bw()] = Strings.bX(),
                [Strings.bx()] = Strings.bY(), [Strings.by()] = Strings.bZ(), [Strings.bz()] = Strings.CA(),

                [Strings.Ca()] = Strings.CB(), [Strings.Cb()] = Strings.CC(), [Strings.Cc()] = Strings.CD(), [Strings.Cd()] = Strings.CE(),
                [Strings.Ce()] = Strings.CF(), [Strings.Cf()] = Strings.CG(), [Strings.Cg()] = Strings.CH(), [Strings.Ch()] = Strings.CI(),
                [Strings.Ci()] = Strings.CJ(), [Strings.Cj()] = Strings.CK(), [Strings.Ck()] = Strings.CL(), [Strings.Cl()] = Strings.CM(),
                [Strings.Cm()] = Strings.CN(), [Strings.Cn()] = Strings.CO(), [Strings.Co()] = Strings.CP(), [Strings.Cp()] = Strings.CQ(),
                [Strings.Cq()] = Strings.CR2(), [Strings.Cr()] = Strings.CS(), [Strings.Cs()] = Strings.CT(), [Strings.Ct()] = Strings.CU(),
                [Strings.Cu()] = Strings.CV(), [Strings.Cv()] = Strings.CW(), [Strings.Cw()] = Strings.CX(), [Strings.Cx()] = Strings.CY(),
                [Strings.Cy()] = Strings.CZ(), [Strings.Cz()] = Strings.cA(),

                [Strings.ca()] = Strings.cB(), [Strings.cb()] = Strings.cC(), [Strings.cc()] = Strings.cD(), [Strings.cd()] = Strings.cE(),
                [Strings.ce()] = Strings.cF(), [Strings.cf()] = Strings.cG(), [Strings.cg()] = Strings.cH(), [Strings.ch()] = Strings.cI(),
                [Strings.ci()] = Strings.cJ(), [Strings.cj()] = Strings.cK(), [Strings.ck()] = Strings.cL(), [Strings.cl()] = Strings.cM(),
                [Strings.cm()] = Strings.cN(), [Strings.cn()] = Strings.cO(), [Strings.co()] = Strings.cP(), [Strings.cp()] = Strings.cQ(),
                [Strings.cq()] = Strings.cR(), [Strings.cr()] = Strings.cS(), [Strings.cs()] = Strings.cT(), [Strings.ct()] = Strings.cU(),
                [Strings.cu()] = Strings.cV(), [Strings.cv()] = Strings.cW(), [Strings.cw()] = Strings.cX(), [Strings.cx()] = Strings.cY(),
                [Strings.cy()] = Strings.cZ(), [Strings.cz()] = Strings.DA(),

                [Strings.Da()] = Strings.DB(), [Strings.Db()] = Strings.DC(), [Strings.Dc()] = Strings.DD(), [Strings.Dd()] = Strings.DE(),
                [Strings.De()] = Strings.DF(), [Strings.Df()] = Strings.DG(), [Strings.Dg()] = Strings.DH(), [Strings.Dh()] = Strings.DI(),
                [Strings.Di()] = Strings.DJ(), [Strings.Dj()] = Strings.DK(), [Strings.Dk()] = Strings.DL(), [Strings.Dl()] = Strings.DM(),
                [Strings.Dm()] = Strings.DN(), [Strings.Dn()] = Strings.DO(), [Strings.Do()] = Strings.DP(), [Strings.Dp()] = Strings.DQ(),
                [Strings.Dq()] = Strings.DR(), [Strings.Dr()] = Strings.DS(), [Strings.Ds()] = Strings.DT(), [Strings.Dt()] = Strings.DU(),
                [Strings.Du()] = Strings.DV(), [Strings.Dv()] = Strings.DW(), [Strings.Dw()] = Strings.DX(), [Strings.Dx()] = Strings.DY(),
                [Strings.Dy()] = Strings.DZ(), [Strings.Dz()] = Strings.dA(),

                [Strings.da()] = Strings.dB(), [Strings.db()] = Strings.dC(), [Strings.dc()] = Strings.dD(), [Strings.dd()] = Strings.dE(),
                [Strings.de()] = Strings.dF(), [Strings.df()] = Strings.dG(), [Strings.dg()] = Strings.dH(), [Strings.dh()] = Strings.dI(),
                [Strings.di()] = Strings.dJ(), [Strings.dj()] = Strings.dK(), [Strings.dk()] = Strings.dL(), [Strings.dl()] = Strings.dM(),
                [Strings.dm()] = Strings.dN(), [Strings.dn()] = Strings.dO(), [Strings.@do()] = Strings.dP(), [Strings.dp()] = Strings.dQ(),
                [Strings.dq()] = Strings.dR(), [Strings.dr()] = Strings.dS(), [Strings.ds()] = Strings.dT(), [Strings.dt()] = Strings.dU(),
                [Strings.du()] = Strings.dV(), [Strings.dv()] = Strings.dW(), [Strings.dw()] = Strings.dX(), [Strings.dx()] = Strings.dY(),
                [Strings.dy()] = Strings.dZ(), [Strings.dz()] = Strings.EA(),

                [Strings.Ea()] = Strings.EB(), [Strings.Eb()] = Strings.EC(), [Strings.Ec()] = Strings.ED(), [Strings.Ed()] = Strings.EE(),
                [Strings.Ee()] = Strings.EF(), [Strings.Ef()] = Strings.EG(), [Strings.Eg()] = Strings.EH(), [Strings.Eh()] = Strings.EI(),
                [Strings.Ei()] = Strings.EJ(), [Strings.Ej()] = Strings.EK(), [Strings.Ek()] = Strings.EL(), [Strings.El()] = Strings.EM(),
                [Strings.Em()] = Strings.EN(), [Strings.En()] = Strings.EO(), [Strings.Eo()] = Strings.EP(), [Strings.Ep()] = Strings.EQ(),
                [Strings.Eq()] = Strings.ER(), [Strings.Er()] = Strings.ES(), [Strings.Es()] = Strings.ET(), [Strings.Et()] = Strings.EU(),
                [Strings.Eu()] = Strings.EV(), [Strings.Ev()] = Strings.EW(), [Strings.Ew()] = Strings.EX(), [Strings.Ex()] = Strings.EY(),
                [Strings.Ey()] = Strings.EZ(), [Strings.Ez()] = Strings.eA(),

                [Strings.ea()] = Strings.eB(), [Strings.eb()] = Strings.eC(), [Strings.ec()] = Strings.eD(), [Strings.ed()] = Strings.eE(),
                [Strings.ee()] = Strings.eF(), [Strings.ef()] = Strings.eG(), [Strings.eg()] = Strings.eH(), [Strings.eh()] = Strings.eI(),
                [Strings.ei()] = Strings.eJ(), [Strings.ej()] = Strings.eK(), [Strings.ek()] = Strings.eL(), [Strings.el()] = Strings.eM(),
                [Strings.em()] = Strings.eN(), [Strings.en()] = Strings.eO(), [Strings.eo()] = Strings.eP(), [Strings.ep()] = Strings.eQ(),
                [Strings.eq()] = Strings.eR(), [Strings.er()] = Strings.eS(), [Strings.es()] = Strings.eT(), [Strings.et()] = Strings.eU(),
                [Strings.eu()] = Strings.eV(), [Strings.ev()] = Strings.eW(), [Strings.ew()] = Strings.eX(), [Strings.ex()] = Strings.eY(),
                [Strings.ey()] = Strings.eZ(), [Strings.ez()] = Strings.FA(),

                [Strings.Fa()] = Strings.FB(), [Strings.Fb()] = Strings.FC(), [Strings.Fc()] = Strings.FD(), [Strings.Fd()] = Strings.FE(),
                [Strings.Fe()] = Strings.FF(),
            };

        /// <summary>读写支持文件所用的编码；取不到时用系统默认编码。</summary>
        private static Encoding GetFileEncoding()
        {
            try
            {
                // Code-page encodings other than the built-in Unicode ones are only available
                // after this provider is registered. Registering again on later calls is harmless.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(Strings.BR());
            }
            catch
            {
                // If the named code page cannot be obtained, the platform default encoding is used
                // for both reading and writing.
                return Encoding.Default;
            }
        }

        /// <summary>读出文件里已有的别名定义（别名大写 → 命令），跳过注释行。</summary>
        private static Dictionary<string, string> ParseExistingAliases(string text)
        {
            // Keys are stored upper-cased in a case-insensitive map, so lookups with any casing
            // find them.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in text.Split('\n'))
            {
                // Splitting on '\n' alone leaves a '\r' on CRLF lines. TrimEnd removes it, so the
                // anchored LineRe still matches.
                var line = raw.TrimEnd();
                // Lines whose first non-blank text is the prefix from Strings.Br() are skipped, so
                // a disabled definition is not counted as an existing alias.
                if (line.TrimStart().StartsWith(Strings.Br())) continue;
                var m = LineRe.Match(line);
                // If a name is defined more than once, the last definition's command is kept.
                if (m.Success)
                    map[m.Groups[1].Value.ToUpperInvariant()] = m.Groups[2].Value;
            }
            return map;
        }

        /// <summary>去掉上次写入的别名块（起止标记之间，含标记行）。</summary>
        private static string StripManagedBlock(string text)
        {
            // Line endings are normalized before splitting, so the marker lines compare cleanly
            // whatever line endings the file uses.
            var lines = text.Replace(Strings.BS(), Strings.aP()).Split('\n').ToList();
            // Marker lines are compared after trimming on both sides and ignoring case. A marker
            // with surrounding spaces is still found.
            int begin = lines.FindIndex(l => l.Trim().Equals(Strings.BT().Trim(), StringComparison.OrdinalIgnoreCase));
            if (begin >= 0)
            {
                // The search for the end marker starts at begin, so an end marker before the begin
                // marker is ignored.
                int end = lines.FindIndex(begin, l => l.Trim().Equals(Strings.By().Trim(), StringComparison.OrdinalIgnoreCase));
                // With both markers present, the range is removed including both marker lines.
                // With no end marker, only the begin line is removed and the lines after it stay.
                if (end > begin)
                    lines.RemoveRange(begin, end - begin + 1);
                else
                    lines.RemoveAt(begin);
            }
            // Only the first managed block is removed. Any further copy of the markers remains in
            // the returned text.
            return string.Join(Strings.BS(), lines);
        }

        /// <summary>
        /// 把别名块合并进支持文件：先去掉旧块，再追加新块。
        /// 返回（写入条数，跳过说明，文件路径）。
        /// </summary>
        public static (int, List<string>, string) MergeIntoAcadFile(IEnumerable<HotkeyEntry> items)
        {
            // With no acad.lsp found, the method throws before touching any file.
            var path = FindSupportFile() ?? throw new InvalidOperationException(Strings.Bs());
            var encoding = GetFileEncoding();
            // The old block is stripped before existing aliases are parsed. Otherwise every alias
            // written by the previous merge would count as already taken, and re-applying would
            // skip them all.
            var text = StripManagedBlock(File.ReadAllText(path, encoding));
            // Aliases defined elsewhere in the file are protected. A new alias with the same name
            // is reported and not written.
            var existing = ParseExistingAliases(text);
            var skipped = new List<string>();
            var block = new List<string> { Strings.BT() };
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var it in items)
            {
                var alias = (it.Alias ?? "").Trim();
                // An entry with an empty alias is silently left out and does not appear in the
                // skipped list.
                if (alias.Length == 0) continue;
                // A malformed alias is reported together with its command. Checking happens before
                // any conflict test.
                if (!AliasRe.IsMatch(alias))
                {
                    skipped.Add(it.Command + Strings.Bt() + alias + Strings.BU());
                }
                else
                {
                    var key = alias.ToUpperInvariant();
                    // Because existing is updated after each accepted alias, a later entry reusing
                    // an alias from this same batch is found here. It is reported as taken by the
                    // earlier entry's command.
                    if (existing.TryGetValue(key, out var taken))
                    {
                        skipped.Add(it.Command + Strings.Bu() + alias + Strings.BV() + taken + Strings.Bv());
                    }
                    else if (!used.Add(key))
                    {
                        skipped.Add(Strings.BW() + alias + Strings.Bw());
                    }
                    else
                    {
                        // Each accepted alias writes two lines: a comment naming the command and
                        // button, then the definition line that maps the alias to the command.
                        block.Add(Strings.BX() + it.Command + Strings.Bx() + it.Name);
                        block.Add(alias + Strings.BY() + it.Command);
                        // Recording the new alias here makes later entries with the same alias in
                        // this batch collide with it.
                        existing[key] = it.Command;
                        added++;
                    }
                }
            }
            // The end marker is appended even when nothing was added, so StripManagedBlock can
            // always remove the block on the next run.
            block.Add(Strings.By());
            // Makes sure the stripped text ends with a line break before the block, so the begin
            // marker starts on its own line.
            if (!text.EndsWith(Strings.aP()))
                text += Strings.BS();
            // The block always goes to the end of the file, so its position can move on each merge
            // if it sat elsewhere before.
            text = text + Strings.BS() + string.Join(Strings.BS(), block) + Strings.BS();
            // Written back with the same encoding it was read with, so text outside the block
            // keeps its code page.
            File.WriteAllText(path, text, encoding);
            // added counts only lines actually written. skipped holds one message per rejected
            // alias, and path tells the caller which file changed.
            return (added, skipped, path);
        }

        /// <summary>
        /// 生成自包含 LSP（AliasLispPath）：每个别名一条定义，执行对应原版命令。
        /// 返回（写入条数，文件路径）。
        /// </summary>
        public static (int, string) WriteAliasLisp(IEnumerable<HotkeyEntry> items)
        {
            var path = AliasLispPath;
            var sb = new StringBuilder();
            // Three fixed header lines and a blank line open every generated file, even one with
            // no aliases.
            sb.AppendLine(Strings.BZ());
            sb.AppendLine(Strings.Bz());
            sb.AppendLine(Strings.bA());
            sb.AppendLine();
            int count = 0;
            foreach (var it in items)
            {
                var alias = (it.Alias ?? "").Trim();
                // Unlike the merge, invalid aliases are dropped here without a report. Duplicate
                // aliases and clashes with other definitions are not checked.
                if (alias.Length == 0 || !AliasRe.IsMatch(alias)) continue;
                // The command is normalized again, so an entry whose Command still carries a
                // prefix such as "_" is written without it.
                var cmd = NormalizeCommand(it.Command);
                if (cmd.Length == 0) continue;
                sb.AppendLine(Strings.BX() + it.Name + Strings.ba() + cmd);
                sb.AppendLine(Strings.bB() + alias + Strings.bb() + cmd + Strings.bC());
                count++;
            }
            // The folder is created first, and the file is fully rewritten each time, so aliases
            // cleared since the last run disappear from it.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(path, sb.ToString(), GetFileEncoding());
            return (count, path);
        }
    }
}
