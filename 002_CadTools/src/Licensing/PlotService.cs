/*
 * Plots paper-space layouts of DWG drawings to PDF through AutoCAD's plot engine, and reports the
 * plot settings of the active drawing. A run starts in ExecutePlot. It takes the caller's sheet
 * list, or scans the source folder through ScanDrawings and CollectSheets when that list is empty.
 * It then numbers the sheets, groups them by drawing, and opens or reuses each document;
 * PlotDrawingLayouts plots every layout with settings built by ApplySettings. Depending on the
 * output mode, PDFs go straight to the output folder or into a temporary folder, where MergePdf
 * joins them per drawing or into one file, and moves the separate files out if joining fails.
 * Device and media queries feed both the UI catalog and per-sheet media choice. A file-dialog
 * system variable, the active document and the current layout are saved before plotting and
 * restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using CadTools;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Licensing
{
    /// <summary>
    /// DWG 도면 Plot 처리 엔진.
    ///
    /// <para>장치·용지·스타일시트 목록 조회, 도면 파일에서 출력할 Layout 수집,
    /// Layout 별 Plot 실행과 PDF 병합, 현재 도면의 Plot 설정 보고를 맡는다.</para>
    /// </summary>
    public static class PlotService {

        /// <summary>
        /// Matched against bare file names by IsTemplateFile; built once and shared by every call.
        /// </summary>
        static readonly Regex TemplateRe = new(
            Strings.TemplateRegex,
            RegexOptions.Compiled);
        /// <summary>
        /// ParseMediaSize reads capture groups 1 and 2 of this pattern as the two paper dimensions;
        /// case is ignored.
        /// </summary>
        static readonly Regex MediaSizeRe = new(
            Strings.PaperSizeRegex,
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Runs AssemblyLoader.Install before any member of this class is first used.
        /// </summary>
        static PlotService() {
            AssemblyLoader.Install();
        }

        /// <summary>시스템에 설치된 Plotter 이름 목록.</summary>
        public static List<string> ListPlotDevices() {
            // Errors are logged, not thrown, so the caller gets whatever was collected before the
            // failure, often an empty list.
            var list = new List<string>();
            try {
                foreach (var d in PlotSettingsValidator.Current.GetPlotDeviceList())
                    list.Add(d);
            } catch (Exception ex) {
                WindowLauncher.WriteLog(Strings.ErrPlotDevices + ex.Message);
            }
            return list;
        }

        /// <summary>지정 Plotter 에서 사용 가능한 용지 목록 — 대표 이름과 현지화된 이름을 돌려준다.</summary>
        public static List<MediaEntry> ListMediaNames(string deviceName) {
            var list = new List<MediaEntry>();
            // A null or empty device yields an empty list without touching the validator.
            if (string.IsNullOrEmpty(deviceName)) return list;
            try {
                // Throwaway settings object, disposed at the end; the validator needs one as the
                // carrier for the device whose media are listed.
                using var ps = new PlotSettings(false);
                var psv = PlotSettingsValidator.Current;
                // The device must be set and RefreshLists called before the canonical media list
                // reflects that device.
                psv.SetPlotConfigurationName(ps, deviceName, null);
                psv.RefreshLists(ps);
                var names = psv.GetCanonicalMediaNameList(ps);
                // The same index i goes to GetLocaleMediaName, so each localized name pairs with
                // names[i].
                for (int i = 0; i < names.Count; i++) {
                    // 현지화된 용지 이름 (비어 있으면 대표 이름으로 대체)
                    string localized = Safe(() => psv.GetLocaleMediaName(ps, i));
                    list.Add(new MediaEntry {
                        Canonical = names[i],
                        Display = string.IsNullOrWhiteSpace(localized) ? names[i] : localized
                    });
                }
            } catch (Exception ex) {
                WindowLauncher.WriteLog(Strings.ErrPaperSizes + ex.Message);
            }
            return list;
        }

        /// <summary>UI 콤보 데이터 일괄 제공 — 장치·용지·스타일시트. 용지는 장치별로 맵에 담는다.</summary>
        public static DeviceCatalog BuildCatalog(Action<string> log = null) {
            // The catalog is stamped when built, before any device is queried.
            var data = new DeviceCatalog { GeneratedAt = DateTime.Now.ToString(Strings.DateTimeFormat) };
            try {
                // Each list call already catches its own errors, so this outer catch only covers
                // failures in the remaining steps, such as logging or storing results.
                data.Devices = ListPlotDevices();
                data.StyleSheets = ListStyleSheets();
                log?.Invoke(string.Format(Strings.DevicesSheetsLog, data.Devices.Count, data.StyleSheets.Count));

                // One ListMediaNames call per device, each re-querying the validator, so build
                // time grows with the number of devices.
                foreach (var d in data.Devices) {
                    var papers = ListMediaNames(d);
                    // Media lists are keyed by the device name exactly as the device list returned
                    // it.
                    data.MediaByDevice[d] = papers;
                    log?.Invoke(string.Format(Strings.MediaNamesLog, d, papers.Count));
                }
            } catch (Exception ex) {
                // On failure the partly filled catalog is still returned, with Error holding the
                // message.
                data.Error = ex.Message;
                WindowLauncher.WriteLog(Strings.ErrPlottersCollect + ex);
            }
            return data;
        }

        /// <summary>시스템에 설치된 스타일시트(CTB/STB) 이름 목록.</summary>
        public static List<string> ListStyleSheets() {
            // Same pattern as ListPlotDevices: errors are logged and the list gathered so far is
            // returned.
            var list = new List<string>();
            try {
                foreach (var s in PlotSettingsValidator.Current.GetPlotStyleSheetList())
                    list.Add(s);
            } catch (Exception ex) {
                WindowLauncher.WriteLog(Strings.ErrStyleSheets + ex.Message);
            }
            return list;
        }

        /// <summary>값 조회 실패가 목록 전체를 무너뜨리지 않도록 하는 방어.</summary>
        static string Safe(Func<string> get) {
            // Both a null result and any exception become Strings.NotAvailable.
            try { return get() ?? Strings.NotAvailable; } catch { return Strings.NotAvailable; }
        }

        // ------------------------------------------------------------------
        //  도면군 열거 / 필터
        // ------------------------------------------------------------------
        public static List<SheetEntry> ScanDrawings(
            PlotSettings2 s,
            Action<string> log = null,
            Action<int> onFound = null,
            CancellationToken ct = default) {

            // A blank or missing source folder gives an empty list without logging anything.
            if (string.IsNullOrWhiteSpace(s.SourceFolder)
             || !Directory.Exists(s.SourceFolder))
                return new List<SheetEntry>();

            // Subfolders are searched only when IncludeSubfolders is set.
            var opt = s.IncludeSubfolders
                ? SearchOption.AllDirectories
                : SearchOption.TopDirectoryOnly;
            // Every DWG path found is passed on unfiltered; CollectSheets does all cleaning and
            // ordering.
            var dwgs = Directory.GetFiles(s.SourceFolder, Strings.DwgSearchPattern, opt);
            log?.Invoke(string.Format(Strings.DwgFilesFound, dwgs.Length));
            return CollectSheets(s, dwgs, log, onFound, ct);
        }

        /// <summary>명시한 DWG 경로 목록에서 출력할 Layout 을 모은다. SourceFolder 무시.</summary>
        public static List<SheetEntry> CollectSheets(
            PlotSettings2 s,
            IEnumerable<string> dwgPaths,
            Action<string> log = null,
            Action<int> onFound = null,
            CancellationToken ct = default) {

            var entries = new List<SheetEntry>();

            // Drops blank entries, trims spaces and then surrounding quotes, keeps only existing
            // files, removes names with the purge-template prefix, removes case-insensitive
            // duplicates and sorts case-insensitively. For example, ` "C:\a.dwg" ` and `c:\A.dwg`
            // collapse to one entry. The sort fixes sheet order across runs.
            var files = (dwgPaths ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().Trim('"'))
                .Where(File.Exists)
                .Where(p => !Path.GetFileName(p).StartsWith(Strings.PurgeTemplatePrefix))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The logged count is taken after filtering.
            log?.Invoke(string.Format(Strings.InputDwgFiles, files.Count));

            int found = 0;
            foreach (var path in files) {
                // Cancellation is checked once per file, before it is read, and surfaces as
                // OperationCanceledException.
                ct.ThrowIfCancellationRequested();
                // found counts every file reached, template files included, and onFound receives
                // this running count.
                found++;

                // Template files are counted for progress but never read.
                if (IsTemplateFile(path)) {
                    log?.Invoke(string.Format(Strings.SkippedTemplateFile,
                        Path.GetFileName(path)));
                    onFound?.Invoke(found);
                    continue;
                }

                List<LayoutInfo> layouts;
                try {
                    // A file that cannot be read is logged by name and skipped; the remaining
                    // files are still processed.
                    layouts = LayoutExtractor.ReadLayouts(path);
                } catch (Exception ex) {
                    log?.Invoke(string.Format(Strings.AnalyzeError,
                        Path.GetFileName(path), ex.Message));
                    continue;
                }

                int sheets = 0;
                foreach (var l in layouts) {
                    // Model space and any name IsNotModelLayout rejects are skipped, as are
                    // layouts with neither texts nor blocks.
                    if (l.IsModel || !LayoutExtractor.IsNotModelLayout(l.Name)) continue;
                    if (l.Texts.Count == 0 && l.Blocks.Count == 0) continue;
                    // An empty drawing number makes Source below fall back to the layout-name
                    // label.
                    var drawingNo = LayoutExtractor.PickBestText(l, s);

                    // Layout 용지 크기(mm) — 인치면 환산, 용지 이름에서 크기를 읽을 수 있으면 그것을 우선
                    double pw = l.OwnPaperW, ph = l.OwnPaperH;
                    // 25.4 mm per inch: an 11 × 8.5 in sheet becomes 279.4 × 215.9 mm.
                    if (l.OwnPaperInches) {
                        pw *= 25.4;
                        ph *= 25.4;
                    }
                    // A size readable from the media name overrides the stored size and is put
                    // long side first.
                    if (l.OwnMedia.Length > 0 && ParseMediaSize(l.OwnMedia) is { } named) {
                        pw = Math.Max(named.W, named.H);
                        ph = Math.Min(named.W, named.H);
                    }
                    // A side of 1 mm or less counts as unknown, and the size is then measured from
                    // the layout's content instead.
                    if (pw <= 1 || ph <= 1)
                        (pw, ph) = LayoutExtractor.GetSheetSize(l);
                    // Sizes are always stored long side first, so 210 × 297 becomes PaperW 297,
                    // PaperH 210; FindClosestMedia compares without regard to orientation anyway.
                    double longSide = Math.Max(pw, ph), shortSide = Math.Min(pw, ph);
                    pw = longSide;
                    ph = shortSide;

                    // Media holds the fixed paper only when auto sizing is off. Source is the pick
                    // or own-text label when a drawing number was found, and the layout-name label
                    // otherwise.
                    entries.Add(new SheetEntry {
                        DwgPath = path, Layout = l.Name,
                        DrawingNo = drawingNo,
                        OwnMedia = l.OwnMedia,
                        PaperW = pw, PaperH = ph,
                        Media = s.AutoPaperSize ? Strings.NotAvailable : s.PaperSize,
                        Source = drawingNo.Length > 0
                            ? (s.HasPick ? Strings.SourcePick : Strings.SourceOwn)
                            : Strings.SourceLayoutName
                    });

                    log?.Invoke(Strings.LogIndent + Path.GetFileName(path) + Strings.LogDotSep + l.Name
                        + Strings.LogDrawingNoSep + drawingNo
                        + Strings.LogMediaSep + l.OwnMedia
                        + Strings.LogSuffixMark + pw.ToString(Strings.MediaSizeNumberFormat)
                        + Strings.Times + ph.ToString(Strings.MediaSizeNumberFormat)
                        + Strings.LogDeviceSep + l.OwnDevice + Strings.LogSuffixMark);
                    // Counts the entries this file added, for the message about having no
                    // printable layout.
                    sheets++;
                }

                if (sheets == 0)
                    log?.Invoke(Strings.LogIndent + Path.GetFileName(path)
                        + Strings.NoPrintableLayout);

                // Progress is reported once per file after its layouts have been handled.
                onFound?.Invoke(found);
            }
            log?.Invoke(string.Format(Strings.CandidatesFormed, entries.Count));
            return entries;
        }

        /// <summary>
        /// Only the file name without folder or extension is tested against TemplateRe.
        /// </summary>
        public static bool IsTemplateFile(string path) =>
            TemplateRe.IsMatch(Path.GetFileNameWithoutExtension(path));

        /// <summary>실측 mm 크기에 가장 가까운 용지 대표 이름을 돌려준다.</summary>
        public static string FindClosestMedia(
            string deviceName, double w, double h) {
            // Sizes of 1 mm or less, or no device, give Strings.NotAvailable without listing
            // media.
            if (w <= 1 || h <= 1 || string.IsNullOrEmpty(deviceName))
                return Strings.NotAvailable;
            // Long and short sides are compared, so orientation of the measured size does not
            // matter.
            double lw = Math.Max(w, h), sw = Math.Min(w, h);
            double best = double.MaxValue;
            string bestName = Strings.NotAvailable;
            foreach (var p in ListMediaNames(deviceName)) {
                if (ParseMediaSize(p.Canonical) is not {} sz) continue;
                double plw = Math.Max(sz.W, sz.H), psw = Math.Min(sz.W, sz.H);
                // Error is the sum of the side differences. A 420 × 297 sheet against a 420 × 297
                // media scores 0; against 594 × 420 it scores 174 + 123 = 297.
                double err = Math.Abs(plw - lw) + Math.Abs(psw - sw);
                // lw is never smaller than sw, so the 0.5 penalty hits media whose first number is
                // the smaller one, and a landscape-named media beats its same-sized portrait twin.
                if (sz.W >= sz.H != lw >= sw) err += 0.5; // 용지 방향 불일치 벌점
                // Strict comparison keeps the first of equally good media in the device's list
                // order.
                if (err < best) { best = err; bestName = p.Canonical; }
            }
            // Matches with a total error over 40 are rejected. For example, 300 × 200 against 297
            // × 210 scores 3 + 10 = 13 and is accepted.
            return best <= 40 ? bestName : Strings.NotAvailable;
        }

        /// <summary>용지 이름에서 두 치수를 뽑는다.</summary>
        public static (double W, double H)? ParseMediaSize(string mediaName) {
            // Empty input or no regex match gives null.
            if (string.IsNullOrEmpty(mediaName)) return null;
            var m = MediaSizeRe.Match(mediaName);
            if (!m.Success) return null;
            // Both groups must parse as invariant-culture numbers, so a dot is the decimal
            // separator in any locale; if either fails the result is null.
            return double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double x)
                && double.TryParse(m.Groups[2].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double y)
                ? (x, y) : null;
        }

        /// <summary>지정 Plotter 의 용지 목록에 그 대표 이름이 있는지.</summary>
        static bool HasMedia(string deviceName, string mediaName) {
            // A missing device or media name is never considered available.
            if (string.IsNullOrEmpty(deviceName) || string.IsNullOrEmpty(mediaName))
                return false;
            // Queries the device's media list afresh on each call and compares canonical names
            // case-insensitively.
            foreach (var m in ListMediaNames(deviceName)) {
                if (m.Canonical.Equals(mediaName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        //  메인 — Open → Plot → (출력 모드에 따라) 병합
        // ------------------------------------------------------------------
        public static RunProgress ExecutePlot(
            PlotJob input, Action<string> log = null) {

            // L both collects lines into sb, which becomes result.Log in the finally block, and
            // forwards them to the caller's log.
            var sb = new StringBuilder();
            void L(string m) { sb.AppendLine(m); log?.Invoke(m); }

            var s = input.Settings;
            // The mode is normalized once and then compared with OutSingle, OutPerDrawing and
            // OutMerge by equality.
            var outputMode = OutputModes.NormalizeMode(s.OutputMode);
            var result = new RunProgress();

            // Sheets lacking either a drawing path or a layout name are dropped.
            var sheets = input.Sheets
                .Where(x => !string.IsNullOrWhiteSpace(x.DwgPath) && !string.IsNullOrWhiteSpace(x.Layout))
                .ToList();
            // With no usable sheets, the run falls back to scanning SourceFolder. It throws if
            // that folder is missing or the scan finds nothing.
            if (sheets.Count == 0) {
                if (string.IsNullOrWhiteSpace(s.SourceFolder)
                 || !Directory.Exists(s.SourceFolder))
                    throw new InvalidOperationException(
                        Strings.ErrNoPlotNoSource);
                L(string.Format(Strings.NoPlotSheetsLog, s.SourceFolder));
                // The scan logs through L, so its lines also appear in result.Log; no progress
                // callback or cancellation is passed.
                sheets = ScanDrawings(s, L);
                if (sheets.Count == 0)
                    throw new InvalidOperationException(
                        Strings.ErrAutoPlotNoSheets);
            }
            // SheetCount is the number of sheets to plot, fixed before any plotting starts.
            result.SheetCount = sheets.Count;

            if (string.IsNullOrWhiteSpace(s.OutputFolder))
                throw new InvalidOperationException(Strings.ErrOutputFolderRequired);
            // Creating an existing folder does nothing.
            Directory.CreateDirectory(s.OutputFolder);

            if (string.IsNullOrWhiteSpace(s.DeviceName))
                throw new InvalidOperationException(Strings.ErrNoDevice);

            // 단일 출력이 아니면 Layout 별 PDF는 임시 폴더에 만든다
            string tempRoot = Path.Combine(Path.GetTempPath(),
                Strings.TempFolderPrefix + Guid.NewGuid().ToString(Strings.TempGuidFormat));
            bool useTemp = outputMode != Strings.OutSingle;
            if (useTemp) Directory.CreateDirectory(tempRoot);

            // 시스템 변수와 사용자의 활성 문서를 기억해 두었다가 끝나면 되돌린다
            object prevFileDialog = null;
            Document userMdi = null;
            // The variable is set to 0 for the run and the old value is restored in the finally
            // block. If reading fails, prevFileDialog stays null and nothing is restored.
            try { prevFileDialog = Application.GetSystemVariable(Strings.SysVarFileDialog);
                  Application.SetSystemVariable(Strings.SysVarFileDialog, 0); } catch { }
            // Remembered so the user's active document can be reactivated when the run ends.
            try { userMdi = Application.DocumentManager.MdiActiveDocument; } catch { }

            try {
                // Used here only for the log line; ApplySettings computes the rotation again for
                // each sheet.
                int? degrees = GetRotationDegrees(s);
                L(Strings.PlotConditionsDevice
                    + (string.IsNullOrEmpty(s.DeviceName) ? Strings.NoValue : s.DeviceName)
                    + Strings.PlotConditionsPaper + (s.AutoPaperSize ? Strings.PaperAuto : s.PaperSize)
                    + Strings.PlotConditionsRotation
                    + (degrees is { } deg ? deg.ToString() + Strings.Degrees : Strings.NoValue)
                    + Strings.PlotConditionsScale + PaperHelpers.FormatScaleText(s)
                    + Strings.FieldSep + LineweightOptions.LineweightLabel(s)
                    + Strings.PlotConditionsMode + OutputModes.ModeLabel(outputMode)
                    + Strings.PlotConditionsSheets + sheets.Count
                    + Strings.PlotConditionsEnd);

                // 목록 순서대로 번호 — 병합 순서·파일 접두 기준
                for (int i = 0; i < sheets.Count; i++) sheets[i].Order = i + 1;

                // Drawings are numbered 1, 2, … in order of first appearance; the number names the
                // per-drawing subfolder.
                int dwgIdx = 0;
                // Grouping is case-insensitive, so each drawing is opened once even when its
                // sheets are interleaved with others in the list.
                foreach (var grp in sheets.GroupBy(x => x.DwgPath,
                             StringComparer.OrdinalIgnoreCase).ToList()) {
                    dwgIdx++;
                    // Within a drawing, sheets keep their list order.
                    var ordered = grp.OrderBy(x => x.Order).ToList();
                    // Per-drawing mode writes to tempRoot\<dwgIdx>, merge mode to tempRoot, and
                    // single mode straight into OutputFolder.
                    string perFileDir = outputMode == Strings.OutPerDrawing
                        ? Path.Combine(tempRoot, dwgIdx.ToString(Strings.OrderFormat))
                        : outputMode == Strings.OutMerge ? tempRoot : s.OutputFolder;
                    // In single mode the output folder already exists from the earlier
                    // CreateDirectory call.
                    if (useTemp) Directory.CreateDirectory(perFileDir);

                    Document doc = null;
                    bool closeWhenDone = false;
                    // Marks where this drawing's outputs start in ProducedFiles, so the
                    // per-drawing merge takes only those files.
                    int filesBefore = result.ProducedFiles.Count;
                    try {
                        // closeWhenDone is true only for documents opened here.
                        doc = OpenForPlot(grp.Key, out closeWhenDone);
                        if (doc is null) {
                            result.Errors.Add(Strings.ErrCannotFindFileRow
                                + grp.Key);
                            // The finally block still runs here, but with no document nothing
                            // is closed.
                            continue;
                        }

                        // Making the document active is attempted before locking; failure is
                        // ignored and plotting continues.
                        try { Application.DocumentManager.MdiActiveDocument = doc; }
                        catch { }

                        // The document lock is held for the whole time this drawing's layouts are
                        // plotted.
                        using (doc.LockDocument()) {
                            PlotDrawingLayouts(doc, ordered, s,
                                outputMode, perFileDir, result, L);
                        }

                        // 도면별 출력: 이 도면에서 나온 PDF를 도면 이름의 PDF 하나로 묶는다
                        if (outputMode == Strings.OutPerDrawing)
                            MergeDrawingOutputs(grp.Key, result.ProducedFiles.Skip(filesBefore).ToList(),
                                s, result, L);
                    } catch (Exception ex) {
                        L(Strings.PlotErrorPrefix + Path.GetFileName(grp.Key) + Strings.LogLabelSep + ex.Message);
                        result.Errors.Add(Path.GetFileName(grp.Key) + Strings.LogLabelSep + ex.Message);
                    } finally {
                        // Only documents opened by this run are closed, discarding changes such as
                        // layout switches; documents the user already had open stay open.
                        if (closeWhenDone && doc is not null)
                            try { doc.CloseAndDiscard(); } catch { }
                    }
                }

                // 병합 — 모든 PDF를 하나로 연결
                if (outputMode == Strings.OutMerge && result.ProducedFiles.Count > 0)
                    MergeOutputs(s, result, L);

                // Ok counts the files left after merging; a successful merge-mode run therefore
                // reports 1.
                result.Ok = result.ProducedFiles.Count;
                return result;
            } finally {
                // Restoring happens on every exit path, and any error while restoring is ignored.
                try { if (prevFileDialog is not null)
                          Application.SetSystemVariable(Strings.SysVarFileDialog, prevFileDialog); }
                catch { }
                try { if (userMdi is not null) Application.DocumentManager.MdiActiveDocument = userMdi; }
                catch { }
                // The temporary folder is removed recursively. Merged outputs and fallback copies
                // were already written or moved into OutputFolder.
                if (useTemp)
                    try { Directory.Delete(tempRoot, true); } catch { }
                // result.Log is filled on every exit path from the lines collected by L.
                result.Log = sb.ToString();
            }
        }

        // ==================================================================
        //  문서 열기 / 레이아웃 Plot
        // ==================================================================

        /// Plot 대상 DWG 문서. 이미 열려 있으면 재사용.
        static Document OpenForPlot(string filePath, out bool closeWhenDone) {
            // Starts false so a reused document is never closed by the caller.
            closeWhenDone = false;
            var dm = Application.DocumentManager;

            // An open document matches on either its name or its database file name,
            // case-insensitively; a document that throws while being checked is skipped.
            foreach (Document d in dm) {
                try {
                    if (string.Equals(d.Name, filePath,
                            StringComparison.OrdinalIgnoreCase)
                     || string.Equals(d.Database.Filename, filePath,
                            StringComparison.OrdinalIgnoreCase))
                        return d;
                } catch { }
            }

            // Opened writable (the second argument is the read-only flag), and flagged so
            // ExecutePlot closes it afterwards.
            var doc = dm.Open(filePath, false);
            closeWhenDone = true;
            return doc;
        }

        /// 열린 문서 하나 안 도면군 전체를 Plot 한다.
        static void PlotDrawingLayouts(
            Document doc,
            List<SheetEntry> sheets,
            PlotSettings2 s,
            string outputMode,
            string perFileDir,
            RunProgress result,
            Action<string> log) {

            var db = doc.Database;

            // One publish engine per drawing. BeginPlot here is paired with EndPlot in the finally
            // block, and each sheet gets its own BeginDocument…EndDocument pass.
            using var engine = PlotFactory.CreatePublishEngine();
            engine.BeginPlot(null, null);

            // The current layout is remembered so it can be restored after all sheets are plotted;
            // if reading it fails, NotAvailable is kept.
            var lm = LayoutManager.Current;
            string restoreLayout = Strings.NotAvailable;
            try { restoreLayout = lm.CurrentLayout ?? Strings.NotAvailable; } catch { }

            try {
                // A single transaction covers all sheets of this drawing.
                using (var tr = db.TransactionManager.StartTransaction()) {
                    var layoutDict = (DBDictionary)tr.GetObject(
                        db.LayoutDictionaryId, OpenMode.ForRead);

                    foreach (var sh in sheets) {
                        // Layout 이름으로 찾는다
                        Layout target = null;
                        // Each sheet searches the layout dictionary by name, case-insensitively.
                        foreach (DBDictionaryEntry e in layoutDict) {
                            var ly = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                            if (ly.LayoutName.Equals(sh.Layout,
                                    StringComparison.OrdinalIgnoreCase)) { target = ly; break; }
                        }
                        // A missing layout is recorded as an error and only that sheet is skipped.
                        if (target is null) {
                            result.Errors.Add(sh.DwgName + Strings.CannotFindLayout
                                + sh.Layout + Strings.LogSuffixMark);
                            continue;
                        }

                        // Every mode except single prefixes the order number. In single mode a
                        // name that an earlier sheet of this run already wrote gets _2, _3 and so on.
                        string outFile = Path.Combine(perFileDir,
                            outputMode != Strings.OutSingle
                                ? sh.Order.ToString(Strings.OrderFormat) + Strings.Underscore
                                    + sh.SafeFileName + Strings.PdfExt
                                : sh.SafeFileName + Strings.PdfExt);
                        // Only files already produced in this run are checked here; when one
                        // collides, UniqueOutputPath also avoids names already on disk.
                        if (outputMode == Strings.OutSingle && result.ProducedFiles.Contains(outFile, StringComparer.OrdinalIgnoreCase))
                            outFile = UniqueOutputPath(perFileDir, sh.SafeFileName);

                        // 대상 Layout 을 현재 Layout 으로 전환
                        try {
                            // The layout is switched only when it differs from the current one; a
                            // failed switch records the error and skips the sheet.
                            if (!string.Equals(lm.CurrentLayout, sh.Layout, StringComparison.OrdinalIgnoreCase))
                                lm.CurrentLayout = sh.Layout;
                        } catch (Exception ex) {
                            result.Errors.Add(sh.DwgName + Strings.LogDotSep
                                + sh.Layout + Strings.LayoutSwitchSep + ex.Message);
                            log(Strings.PlotErrorPrefix + sh.DwgName + Strings.LogDotSep
                                + sh.Layout + Strings.LayoutSwitchSep + ex.Message);
                            continue;
                        }

                        try {
                            // Settings sized to the layout's model type are copied from the layout
                            // and then overridden by the user's settings; they are disposed after
                            // the sheet.
                            using var ps = new PlotSettings(target.ModelType);
                            ps.CopyFrom(target);
                            ApplySettings(ps, s, sh, log);

                            // Validation with media matching enabled runs before the engine
                            // receives the settings.
                            var info = new PlotInfo { Layout = target.ObjectId, OverrideSettings = ps };
                            new PlotInfoValidator {
                                MediaMatchingPolicy = MatchingPolicy.MatchEnabled
                            }.Validate(info);

                            // At least one copy is requested. The true argument sends output to
                            // outFile rather than to a device.
                            engine.BeginDocument(info, doc.Name, null,
                                Math.Max(1, s.Copies), true,
                                outFile);
                            // The true argument marks this page as the last one, so each layout
                            // becomes a one-page document.
                            engine.BeginPage(new PlotPageInfo(), info, true, null);
                            engine.BeginGenerateGraphics(null);
                            engine.EndGenerateGraphics(null);
                            engine.EndPage(null);
                            engine.EndDocument(null);

                            // Success is judged only by whether the output file exists after
                            // EndDocument.
                            if (File.Exists(outFile)) {
                                result.ProducedFiles.Add(outFile);
                                log(Strings.PlotSheetResultPrefix + Path.GetFileName(sh.DwgPath)
                                    + Strings.LogDotSep + sh.Layout
                                    + Strings.ArrowSep + Path.GetFileName(outFile));
                            } else {
                                result.Errors.Add(sh.DwgName + Strings.LogDotSep + sh.Layout + Strings.PlotFileMissing);
                                log(Strings.PlotErrorPrefix + sh.DwgName + Strings.LogDotSep
                                    + sh.Layout + Strings.PlotFileMissingLog);
                            }
                        } catch (Exception ex) {
                            // Engine exception text is mapped to a readable reason before being
                            // recorded.
                            string reason = PlotFailureReasonJa(ex.Message);
                            result.Errors.Add(sh.DwgName + Strings.LogDotSep + sh.Layout + Strings.LogLabelSep + reason);
                            log(Strings.PlotErrorPrefix + sh.DwgName + Strings.LogDotSep
                                + sh.Layout + Strings.LogLabelSep + reason);
                        }
                    }
                    // Committed after all sheets; the objects above were only opened for reading.
                    tr.Commit();
                    // 작업 전의 현재 Layout 으로 복귀
                    try {
                        // The previous layout is restored only when one was recorded and differs
                        // from the current layout; failures are ignored.
                        if (restoreLayout.Length > 0
                         && !string.Equals(lm.CurrentLayout, restoreLayout, StringComparison.OrdinalIgnoreCase))
                            lm.CurrentLayout = restoreLayout;
                    } catch { }
                }
            } finally {
                // EndPlot runs even when an exception leaves the sheet loop.
                engine.EndPlot(null);
            }
        }

        /// <summary>Plot 실패 사유를 알기 쉬운 문구로 바꾼다.</summary>
        static string PlotFailureReasonJa(string raw) {
            // Substrings are tested in this order and the first hit wins, so a message containing
            // several known fragments maps to the earliest one.
            if (raw.Contains(Strings.PlotFaultDataNeeded)) return Strings.PlotFaultDataNeededJa;
            if (raw.Contains(Strings.PlotFaultInvalidOp)) return Strings.PlotFaultInvalidOpJa;
            if (raw.Contains(Strings.PlotFaultBadParam)) return Strings.PlotFaultBadParamJa;
            if (raw.Contains(Strings.PlotFaultBadObj)) return Strings.PlotFaultBadObjJa;
            if (raw.Contains(Strings.PlotFaultSafeArray)) return Strings.PlotFaultSafeArrayJa;
            if (raw.Contains(Strings.PlotFaultNoMmDevXY)) return Strings.PlotFaultNoMmDevXYJa;
            if (raw.Contains(Strings.PlotFaultPlotfRenamed)) return Strings.PlotFaultPlotfRenamedJa;
            if (raw.Contains(Strings.PlotFaultUntagValues)) return Strings.PlotFaultUntagValuesJa;
            return raw; // 알 수 없는 건 원문 그대로
        }

        /// <summary>PlotSettings에 출력 조건 적용.</summary>
        static void ApplySettings(
            PlotSettings ps, PlotSettings2 s, SheetEntry sheet,
            Action<string> log) {

            // Layout 에서 복사한 PlotSettings 위에 사용자 설정을 차례로 덮어쓴다.
            // 실패한 항목은 경고만 낸다 — 해당 항목은 직전 설정이 유지되고 Plot은 계속된다.
            var psv = PlotSettingsValidator.Current;
            // 장치·용지 설정이 용지 단위를 바꾸므로 원래 단위를 먼저 기억한다.
            PlotPaperUnit currentUnits;
            // Units are read before the device and media change; if that fails, millimetres are
            // assumed.
            try { currentUnits = ps.PlotPaperUnits; } catch { currentUnits = PlotPaperUnit.Millimeters; }
            if (!string.IsNullOrEmpty(s.DeviceName)) {
                // The device is changed only when one is named; RefreshLists then makes the media
                // names of the new device valid.
                Try("DeviceName", () => psv.SetPlotConfigurationName(ps, s.DeviceName, null));
                Try("MediaList", () => psv.RefreshLists(ps));
            }
            // Media choice order: explicit paper size, then the layout's own media if the device
            // offers it, then the closest size to the stored paper size. If none applies, the
            // media copied from the layout stays.
            string media = null;
            if (!s.AutoPaperSize && !string.IsNullOrEmpty(s.PaperSize)) {
                media = s.PaperSize;                        // 용지 크기 명시 지정 — 최우선
            } else if (sheet.OwnMedia.Length > 0) {
                // 명시 이름이 장치 목록에 없으면 크기로 대체
                media = HasMedia(s.DeviceName, sheet.OwnMedia)
                    ? sheet.OwnMedia : FindClosestMedia(s.DeviceName, sheet.PaperW, sheet.PaperH);
            } else if (sheet.PaperW > 1) {
                media = FindClosestMedia(s.DeviceName, sheet.PaperW, sheet.PaperH);
            }
            if (!string.IsNullOrEmpty(media))
                Try("MediaName=" + media + Strings.LabelEnd, () => psv.SetCanonicalMediaName(ps, media));
            if (!string.IsNullOrEmpty(s.StyleSheet))
                Try("StyleSheet", () => psv.SetCurrentStyleSheet(ps, s.StyleSheet));
            // Extents when UseExtents is set, otherwise the whole layout.
            Try("PlotType", () => psv.SetPlotType(ps,
                s.UseExtents ? PlotType.Extents : PlotType.Layout));
            // Fit-to-paper uses the standard ScaleToFit type and ignores ScaleMode.
            if (s.FitToPaper) {
                Try("UseStandardScale", () => psv.SetUseStandardScale(ps, true));
                Try("StdScaleType", () => psv.SetStdScaleType(ps, StdScaleType.ScaleToFit));
            } else {
                string scale = PaperHelpers.NormalizeScale(s.ScaleMode);
                if (scale == Strings.ScaleCustom) {
                    // 사용자 축척: 용지 mm 대 도면 단위
                    double scaleMm = PaperHelpers.PositiveOrDefault(s.ScaleMm);
                    double scaleUnits = PaperHelpers.PositiveOrDefault(s.ScaleUnits);
                    var cs = new CustomScale(scaleMm, scaleUnits);
                    Try("UseStandardScale", () => psv.SetUseStandardScale(ps, false));
                    Try(Strings.LabelCustomScale + scaleUnits.ToString(Strings.PsltsScaleNumberFormat)
                        + Strings.LabelCustomScaleEnd, () => psv.SetCustomPrintScale(ps, cs));
                } else if (StandardScale(scale) is { } st) {
                    Try("UseStandardScale", () => psv.SetUseStandardScale(ps, true));
                    Try(Strings.LabelScale + scale + Strings.LabelEnd, () => psv.SetStdScaleType(ps, st));
                }
            }
            // A null toggle leaves the layout's lineweight scaling as copied.
            if (LineweightOptions.ToggleAsBool(s.ScaleLineweights) is { } scaleLw)
                Try(Strings.LabelScaleLineweights + scaleLw, () => ps.ScaleLineweights = scaleLw);
            Try("Centered", () => psv.SetPlotCentered(ps, s.Centered));
            {
                // 사용자 축척이면 mm 단위, 아니면 원래 용지 단위로 되돌린다.
                var wantUnits = !s.FitToPaper && PaperHelpers.NormalizeScale(s.ScaleMode) == Strings.ScaleCustom
                    ? PlotPaperUnit.Millimeters : currentUnits;
                if (ps.PlotPaperUnits != wantUnits)
                    Try(Strings.LabelPaperUnitRestore + wantUnits + Strings.LabelEnd,
                        () => psv.SetPlotPaperUnits(ps, wantUnits));
            }
            // Rotation is set only when an orientation is given; an unexpected angle maps to 0°.
            if (GetRotationDegrees(s) is { } degrees) {
                var rot = degrees switch {
                    90 => PlotRotation.Degrees090,
                    180 => PlotRotation.Degrees180,
                    270 => PlotRotation.Degrees270,
                    _ => PlotRotation.Degrees000
                };
                Try("Rotation=" + degrees.ToString() + "°",
                    () => psv.SetPlotRotation(ps, rot));
            }

            // Each step runs separately; a failure is logged with its label and the next step
            // still runs.
            void Try(string what, Action act) {
                try { act(); } catch (Exception ex) {
                    log(string.Format(Strings.ApplyFailed, what, ex.Message));
                }
            }
        }

        /// <summary>출력 방향 → 회전 각도(도). 방향이 지정되지 않았으면 null.</summary>
        public static int? GetRotationDegrees(PlotSettings2 s) {
            // Landscape gives 0°, or 180° upside down; portrait gives 90°, or 270° upside down;
            // any other value gives null.
            if (s.Orientation == Strings.Landscape) return s.UpsideDown ? 180 : 0;
            if (s.Orientation == Strings.Portrait) return s.UpsideDown ? 270 : 90;
            return null;
        }

        /// <summary>축척 값 → StdScaleType.</summary>
        static StdScaleType? StandardScale(string abbr) => abbr switch {
            "1:1" => StdScaleType.StdScale1To1,
            "1:2" => StdScaleType.StdScale1To2,
            "1:4" => StdScaleType.StdScale1To4,
            "1:5" => StdScaleType.StdScale1To5,
            "1:8" => StdScaleType.StdScale1To8,
            "1:10" => StdScaleType.StdScale1To10,
            "1:16" => StdScaleType.StdScale1To16,
            "1:20" => StdScaleType.StdScale1To20,
            "1:30" => StdScaleType.StdScale1To30,
            "1:40" => StdScaleType.StdScale1To40,
            "1:50" => StdScaleType.StdScale1To50,
            "1:100" => StdScaleType.StdScale1To100,
            "2:1" => StdScaleType.StdScale2To1,
            "4:1" => StdScaleType.StdScale4To1,
            "8:1" => StdScaleType.StdScale8To1,
            "10:1" => StdScaleType.StdScale10To1,
            "100:1" => StdScaleType.StdScale100To1,
            _ => null
        };

        // ==================================================================
        //  병합 (단일 파일 결합)
        // ==================================================================

        /// <summary>도면 하나에서 나온 PDF를 그 도면 이름의 PDF 하나로 묶는다.</summary>
        static void MergeDrawingOutputs(string dwgPath, List<string> files, PlotSettings2 s,
            RunProgress result, Action<string> log) {
            // Only files still on disk are kept, sorted by file name; the order-number prefix
            // makes that the sheet order.
            files = files.Where(File.Exists)
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (files.Count == 0) return;
            // The merged file takes the drawing's name, made unique in the output folder.
            string dst = UniqueOutputPath(s.OutputFolder, Path.GetFileNameWithoutExtension(dwgPath));
            var merged = MergePdf(files, dst, s.OutputFolder, result, log);
            // The per-layout entries are replaced by the merged file, or by the moved files if
            // merging fell back.
            foreach (var f in files) result.ProducedFiles.Remove(f);
            result.ProducedFiles.AddRange(merged);
        }

        /// <summary>산출된 PDF 전체를 파일명 순으로 하나의 PDF로 묶는다.</summary>
        static void MergeOutputs(PlotSettings2 s, RunProgress result, Action<string> log) {
            // A blank merge name falls back to the default PDF name.
            var name = string.IsNullOrWhiteSpace(s.MergeFileName)
                ? Strings.DefaultPdfName : s.MergeFileName.Trim();
            string dst = UniqueOutputPath(s.OutputFolder, name);
            // Sorting by file name orders pages by the order-number prefix across all drawings.
            var merged = MergePdf(
                result.ProducedFiles.OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToList(),
                dst, s.OutputFolder, result, log);
            // ProducedFiles ends up holding only the merged file, or the moved files after a
            // fallback.
            result.ProducedFiles.Clear();
            result.ProducedFiles.AddRange(merged);
        }

        /// <summary>PDF 라이브러리로 단일 파일 결합 — 모든 페이지를 원본 그대로 이어 붙인다.</summary>
        static List<string> MergePdf(
            List<string> files, string dstPath, string outFolder,
            RunProgress result, Action<string> log) {
            // Both objects are kept outside the try block so the catch can close whichever was
            // created.
            iTextSharp.text.Document doc = null;
            iTextSharp.text.pdf.PdfCopy copy = null;
            try {
                doc = new iTextSharp.text.Document();
                // FileMode.Create would overwrite an existing file, but dstPath comes from
                // UniqueOutputPath.
                copy = new iTextSharp.text.pdf.PdfCopy(doc, new FileStream(dstPath, FileMode.Create));
                doc.Open();
                int pages = 0;
                foreach (var f in files) {
                    using var reader = new iTextSharp.text.pdf.PdfReader(f);
                    // Pages are numbered from 1, and every page of each input is copied in file
                    // order.
                    for (int i = 1; i <= reader.NumberOfPages; i++) {
                        copy.AddPage(copy.GetImportedPage(reader, i));
                        pages++;
                    }
                }
                // The document is closed before the copy writer.
                doc.Close();
                copy.Close();
                log(string.Format(Strings.MergeSuccess,
                    Path.GetFileName(dstPath), files.Count, pages));
                // The inputs are left where they are; temporary ones disappear with the temp
                // folder cleanup.
                return new List<string> { dstPath };
            } catch (Exception ex) {
                // On failure both writers are closed quietly and the partial output is deleted
                // before the fallback runs.
                try { if (doc is not null) doc.Close(); } catch { }
                try { if (copy is not null) copy.Close(); } catch { }
                try { File.Delete(dstPath); } catch { }
                // 병합에 실패하면 개별 PDF를 출력 폴더로 옮겨 남긴다
                var kept = MergeSplitInputs(files, outFolder, log);
                // Assembly-loading exceptions add the library-not-loaded note; any other failure
                // adds Strings.NotAvailable.
                string reason = (ex is FileNotFoundException or FileLoadException
                        or TypeLoadException or BadImageFormatException)
                    ? Strings.MergeLibraryNotLoaded : Strings.NotAvailable;
                result.Errors.Add(Strings.MergeFallbackPrefix + ex.Message + reason);
                log(Strings.MergeFallbackPrefix + ex.Message + reason);
                return kept;
            }
        }

        /// <summary>
        /// Moves each existing input into outFolder under its name with the order prefix stripped,
        /// made unique, and returns the new paths. If an error stops it, files already moved remain
        /// listed.
        /// </summary>
        static List<string> MergeSplitInputs(
            List<string> files, string outFolder, Action<string> log) {
            var kept = new List<string>();
            try {
                Directory.CreateDirectory(outFolder);
                foreach (var f in files)
                    if (File.Exists(f)) {
                        var dst = UniqueOutputPath(outFolder,
                            StripOrderPrefix(Path.GetFileNameWithoutExtension(f)));
                        File.Move(f, dst);
                        kept.Add(dst);
                    }
                if (kept.Count > 0) log(string.Format(Strings.SplitFilesDemoted, kept.Count));
            } catch (Exception ex) {
                log(Strings.SplitDemoteFailed + ex.Message);
            }
            return kept;
        }

        /// <summary>같은 이름의 파일이 있으면 _번호를 붙인 경로를 돌려준다. 이름이 비면 기본 이름을 쓴다.</summary>
        static string UniqueOutputPath(string dir, string name) {
            // A blank name falls back to the default PDF name.
            var baseName = string.IsNullOrWhiteSpace(name) ? Strings.DefaultPdfName : name.Trim();
            var path = Path.Combine(dir, baseName + Strings.PdfExt);
            // Numbering starts at 2. If A.pdf and A_2.pdf both exist, the result is A_3.pdf.
            int n = 2;
            while (File.Exists(path))
                path = Path.Combine(dir, baseName + Strings.Underscore
                    + (n++).ToString() + Strings.PdfExt);
            return path;
        }

        /// <summary>파일명 앞의 <c>NNNN_</c> 순번 접두를 걷어 돌려준다.</summary>
        static string StripOrderPrefix(string name) {
            // Needs at least one character after a prefix of four digits and an underscore:
            // "0003_A-101" becomes "A-101", while "0003_" and "12ab_x" are returned unchanged.
            if (name.Length <= 5 || name[4] != '_' || !name.Take(4).All(char.IsDigit))
                return name;
            return name.Substring(5);
        }

        // ==================================================================
        //  현재 도면의 Plot 설정 보고 (읽기 전용)
        // ==================================================================

        internal static string EnvText(string title, Func<object> get) {
            // The getter runs inside the try, so a property that throws reports its exception type
            // name instead of ending the report.
            try { return title + Strings.EnvKeyValueSep + get(); }
            catch (Exception ex) { return title + Strings.Colon + ex.GetType().Name + Strings.EnvTextGetFailed; }
        }

        /// <summary>활성 도면의 Layout 별 Plot 설정과, 출력 조건을 적용한 결과를 보고서로 돌려준다(문서는 저장하지 않음).</summary>
        public static string BuildPlotReport(PlotSettings2 s) {
            var sb = new StringBuilder();
            Action<string> write = line => sb.AppendLine(line);
            // Reports only on the active document and throws when there is none.
            var doc = Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException(Strings.ErrNoActiveDocument);
            var db = doc.Database;
            sb.AppendLine(Strings.LogDocStart + doc.Name);
            // With no settings passed, only a no-settings line is written and no apply or validate
            // section follows for any layout.
            sb.AppendLine(s is not null
                ? Strings.ReportArea + (s.UseExtents ? Strings.AreaExtents : Strings.AreaWindow)
                    + Strings.ReportFitToPaper + s.FitToPaper
                    + Strings.ReportScale + PaperHelpers.FormatScaleText(s)
                    + Strings.ReportPaper + (s.AutoPaperSize ? Strings.ReportPaperAuto : s.PaperSize)
                    + Strings.ReportCentered + s.Centered
                    + Strings.ReportOrientation + (s.Orientation.Length == 0 ? Strings.NoValue : s.Orientation)
                    + Strings.ReportLineweights + LineweightOptions.LineweightLabel(s)
                : Strings.ReportNoSettings);

            // Disposed in the finally block; Commit is reached only when the whole report
            // succeeds.
            var tr = db.TransactionManager.StartTransaction();
            try {
                var layoutDict = (DBDictionary)tr.GetObject(
                    db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry item in layoutDict) {
                    var layout = (Layout)tr.GetObject(item.Value, OpenMode.ForRead);
                    // Model space is left out of the report.
                    if (layout.ModelType) continue;

                    sb.AppendLine(Strings.LogDotLayout + layout.LayoutName + Strings.LayoutCurrentSet);

                    // Layout 블록의 엔티티 수와 전체 범위
                    try {
                        var btr = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                        Extents3d? ext = null;
                        int ents = 0;
                        // Entities whose extents throw are neither counted nor included in the
                        // union.
                        foreach (ObjectId id in btr) {
                            if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity ent) continue;
                            try {
                                var entExt = ent.GeometricExtents;
                                ext = ext.HasValue ? UnionExtents(ext.Value, entExt) : entExt;
                                ents++;
                            } catch { }
                        }
                        // Without any measurable extents, only the count is reported.
                        if (!ext.HasValue)
                            sb.AppendLine(string.Format(Strings.LayoutEntExtGeomFailed, ents));
                        else {
                            var min = ext.Value.MinPoint;
                            var max = ext.Value.MaxPoint;
                            sb.AppendLine(string.Format(Strings.LayoutPlotRectWorldXy,
                                ents,
                                min.X.ToString(Strings.DumpNumberFormat),
                                max.X.ToString(Strings.DumpNumberFormat),
                                (max.X - min.X).ToString(Strings.DumpNumberFormat),
                                min.Y.ToString(Strings.DumpNumberFormat),
                                max.Y.ToString(Strings.DumpNumberFormat),
                                (max.Y - min.Y).ToString(Strings.DumpNumberFormat)));
                        }
                    } catch (Exception ex) {
                        sb.AppendLine(Strings.LayoutEntCountFailed + ex.Message);
                    }

                    // Starts from the layout's own settings, dumped before any user setting is
                    // applied.
                    var ps = new PlotSettings(layout.ModelType);
                    ps.CopyFrom(layout);
                    DumpPlotSettings(ps, Strings.LineHeadLayoutCfgInit, write);

                    if (s is not null) {
                        // Plot 경로와 같은 출력 조건을 적용한 뒤의 설정
                        var entry = new SheetEntry {
                            Layout = layout.LayoutName,
                            DwgPath = doc.Name
                        };
                        // Apply warnings go into the report with a prefix instead of to a log.
                        ApplySettings(ps, s, entry, line => sb.AppendLine(Strings.ReportApplyPrefix + line));
                        DumpPlotSettings(ps, Strings.LineHeadEnvAfterApply, write);

                        try {
                            // Validation is run the same way as in plotting. A separate dump
                            // follows only when the validator put a different settings object in
                            // place.
                            var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = ps };
                            new PlotInfoValidator {
                                MediaMatchingPolicy = MatchingPolicy.MatchEnabled
                            }.Validate(info);
                            sb.AppendLine(Strings.ReportValidateOk);
                            if (info.OverrideSettings != null && !ReferenceEquals(info.OverrideSettings, ps))
                                DumpPlotSettings(info.OverrideSettings, Strings.LineHeadValidated, write);
                        } catch (Exception ex) {
                            sb.AppendLine(Strings.ReportValidateFailed + ex.Message);
                        }
                    }
                }
                // Committed although every object above was only opened for reading.
                tr.Commit();
                return sb.ToString();
            } finally {
                tr.Dispose();
            }
        }

        /// <summary>
        /// Builds a flat 2D union: X and Y take the outer bounds and Z is set to 0.
        /// </summary>
        static Extents3d UnionExtents(Extents3d first, Extents3d second) {
            var min = new Point3d(Math.Min(first.MinPoint.X, second.MinPoint.X),
                Math.Min(first.MinPoint.Y, second.MinPoint.Y), 0);
            var max = new Point3d(Math.Max(first.MaxPoint.X, second.MaxPoint.X),
                Math.Max(first.MaxPoint.Y, second.MaxPoint.Y), 0);
            return new Extents3d(min, max);
        }

        /// <summary>
        /// Every field goes through EnvText, so one unreadable property shows its failure text
        /// without dropping the rest of the line.
        /// </summary>
        static void DumpPlotSettings(PlotSettings ps, string heading, Action<string> write) {
            write(heading + Strings.LogLabelSep + string.Join(Strings.FieldSep,
                EnvText(Strings.PsCanonicalMediaName, () => ps.CanonicalMediaName),
                EnvText(Strings.PsPlotPaperSize, () => ps.PlotPaperSize.X.ToString(Strings.DumpNumberFormat)
                    + Strings.PaperSizeSep + ps.PlotPaperSize.Y.ToString(Strings.DumpNumberFormat)),
                EnvText(Strings.PsPlotPaperUnits, () => ps.PlotPaperUnits),
                EnvText(Strings.PsPlotType, () => ps.PlotType),
                EnvText(Strings.PsPlotWindowArea, () => {
                    var area = ps.PlotWindowArea;
                    return area.MinPoint.X.ToString(Strings.WindowNumberFormat)
                        + Strings.CoordSep + area.MinPoint.Y.ToString(Strings.WindowNumberFormat)
                        + Strings.ArrowSep + area.MaxPoint.X.ToString(Strings.WindowNumberFormat)
                        + Strings.CoordSep + area.MaxPoint.Y.ToString(Strings.WindowNumberFormat);
                }),
                EnvText(Strings.PsPlotRotation, () => ps.PlotRotation),
                EnvText(Strings.PsPlotCentered, () => ps.PlotCentered),
                EnvText(Strings.PsPlotOrigin, () => ps.PlotOrigin.X.ToString(Strings.DumpNumberFormat)
                    + Strings.CoordSep + ps.PlotOrigin.Y.ToString(Strings.DumpNumberFormat)),
                EnvText(Strings.PsUseStandardScale, () => ps.UseStandardScale),
                EnvText(Strings.PsStdScaleType, () => ps.StdScaleType),
                EnvText(Strings.PsCustomPrintScale, () => ps.CustomPrintScale.Numerator.ToString(
                        Strings.PsltsScaleNumberFormat) + Strings.CustomScaleSep
                    + ps.CustomPrintScale.Denominator.ToString(Strings.PsltsScaleNumberFormat)),
                EnvText(Strings.PsScaleLineweights, () => ps.ScaleLineweights),
                EnvText(Strings.PsCurrentStyleSheet, () => ps.CurrentStyleSheet)));
        }
    }
}
