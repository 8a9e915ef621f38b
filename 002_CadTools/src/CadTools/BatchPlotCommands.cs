/*
 * AutoCAD commands that run a batch-plot workflow by passing JSON files through JobStorage. ENV
 * saves the device catalog. SCAN builds a new sheet list and ADD merges dropped drawings into the
 * stored one, both saving it as a job. RUN loads that job, plots it and writes a result file. PICK
 * stores where a clicked text sits relative to its layout's frame block in the saved settings. The
 * window is reached only through those files and WindowLauncher, so settings must be saved before
 * SCAN or ADD, and a job must exist before RUN. Every command except XN_BATCHPLOT and
 * XN_BATCHPLOT_DIAG first checks the license and returns silently if it fails.
 */
namespace CadTools;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Resources;

/// <summary>
/// 일괄 출력 명령.
///   XN_BATCHPLOT          : 일괄 출력 창 표시
///   XN_BATCHPLOT_ENV      : 출력 장치 목록 저장
///   XN_BATCHPLOT_SCAN     : 원본 폴더를 스캔해 시트 목록 저장
///   XN_BATCHPLOT_ADD      : 드롭 목록을 시트 목록에 추가
///   XN_BATCHPLOT_DIAG     : 진단 보고서 작성
///   XN_BATCHPLOT_RUN      : 시트 목록을 읽어 일괄 출력
///   XN_BATCHPLOT_PICK     : 사용자가 클릭한 텍스트로부터 도곽(블록)+레이아웃 판별
/// </summary>
public class BatchPlotCommands
{
    [CommandMethod("XN_BATCHPLOT")]
    public void ShowPalette()
    {
        WindowLauncher.ShowBatchPlotWindow();
    }

    [CommandMethod("XN_BATCHPLOT_ENV")]
    public void SaveEnvironment()
    {
        if (!AppInfo.IsLicensed()) return;

        try
        {
            // Each catalog message is sent to the window log with a prefix as it arrives. A
            // failure while building or saving is logged here and not passed on to AutoCAD.
            DeviceCatalog catalog = PlotService.BuildCatalog(message =>
            {
                WindowLauncher.WriteLog(Strings.CatalogLogPrefix() + message);
            });

            JobStorage.SaveJson(JobStorage.EnvPath, catalog);
            WindowLauncher.WriteLog(Strings.BpEnvSaved() + JobStorage.EnvPath);
        }
        catch (System.Exception ex)
        {
            WindowLauncher.WriteLog(Strings.ErrEnvSaveFailed() + ex);
        }
    }

    [CommandMethod("XN_BATCHPLOT_SCAN")]
    public void ScanSourceFolder()
    {
        if (!AppInfo.IsLicensed()) return;
        // The three lambdas below share this one state object, and every update rewrites the whole
        // scan-state file so the window can read the latest status.
        BatchResult state = new BatchResult { State = Strings.StateReady(), Message = Strings.ScanReady() };

        // A found value of -1 leaves Found unchanged. For example, progress at index 12 sets Found
        // to 12, and a later message with -1 keeps it at 12.
        Action<string, int> writeState = (message, found) =>
        {
            state.Message = message;
            if (found >= 0) state.Found = found;
            state.At = DateTime.Now.ToString(Strings.FmtDateTime());
            JobStorage.SaveJson(JobStorage.ScanStatePath, state);
        };

        Action<string> writeError = message =>
        {
            WindowLauncher.WriteLog(Strings.ErrScanText() + message);
            writeState(message, -1);
        };

        // During the scan, Found holds the progress index. It is replaced at the end by the count
        // of distinct drawings.
        Action<int> writeProgress = index =>
        {
            writeState(Strings.ScanProgressPrefix() + index + Strings.ScanProgressTail(), index);
        };

        try
        {
            // The settings are read once, and this snapshot is both scanned and stored in the job,
            // so later edits in the window do not change this job.
            PlotSettings2 settingsSnapshot = JobStorage.LoadSettings();
            writeState(Strings.ScanMsgStart() + settingsSnapshot.SourceFolder + Strings.ScanMsgStartTail(), -1);
            WindowLauncher.WriteLog(Strings.ScanLogStart() + settingsSnapshot.SourceFolder + Strings.ScanMsgSubfolder() + settingsSnapshot.IncludeSubfolders + Strings.ScanMsgAutoPaper() + settingsSnapshot.AutoPaperSize + Strings.ScanLogTail());

            List<SheetEntry> sheets = PlotService.ScanDrawings(
                settingsSnapshot,
                writeError,
                writeProgress,
                default);
            // The saved job replaces any earlier one completely, unlike XN_BATCHPLOT_ADD, which
            // merges into it.
            JobStorage.SaveJob(new PlotJob
            {
                Settings = settingsSnapshot,
                Sheets = sheets
            });

            state.State = Strings.StateDone();
            // Found counts distinct drawing paths and Layouts counts sheets. For example, 3
            // drawings with 2 layouts each give Found 3 and Layouts 6. Missing counts sheets whose
            // drawing number is blank.
            state.Found = sheets.Select(x => x.DwgPath).Distinct().Count();
            state.Layouts = sheets.Count;
            state.Missing = sheets.Count(x => string.IsNullOrWhiteSpace(x.DrawingNo));

            writeState(Strings.ScanDone() + state.Layouts + Strings.ScanMsgMissing() + state.Missing + Strings.ScanMsgDoneTail(), -1);

            WindowLauncher.WriteLog(Strings.ScanDoneLog() + state.Layouts + Strings.ScanMsgMissing() + state.Missing + Strings.ScanMsgDoneTail());
            // At most the first 500 sheets are written to the log.
            foreach (SheetEntry sheet in sheets.Take(500))
            {
                WindowLauncher.WriteLog(Strings.ScanMsgFileEq() + sheet.DwgName + Strings.Separator() + sheet.Layout + Strings.ScanMsgNoEq() + sheet.DrawingNo + Strings.ScanMsgMediaEq() + sheet.OwnMedia);
            }
        }
        catch (System.Exception ex)
        {
            // If the scan throws, the job file is not written, and the state file records the
            // error message.
            state.State = Strings.StateError();
            writeState(Strings.ScanFail() + ex.Message, -1);
            WindowLauncher.WriteLog(Strings.ErrScan() + ex);
        }
    }

    [CommandMethod("XN_BATCHPLOT_ADD")]
    public void AddSheetsToBatch()
    {
        if (!AppInfo.IsLicensed()) return;
        BatchResult state = new BatchResult { State = Strings.StateReady(), Message = Strings.ScanAddReady() };

        Action<string, int> writeState = (message, found) =>
        {
            state.Message = message;
            if (found >= 0) state.Found = found;
            state.At = DateTime.Now.ToString(Strings.FmtDateTime());
            JobStorage.SaveJson(JobStorage.ScanStatePath, state);
        };
        Action<string> writeError = message =>
        {
            WindowLauncher.WriteLog(Strings.ErrAddText() + message);
            writeState(message, -1);
        };
        Action<int> writeProgress = index =>
        {
            writeState(Strings.ScanProgressPrefix() + index + Strings.ScanProgressTail(), index);
        };

        try
        {
            PlotSettings2 settings = JobStorage.LoadSettings();
            // A missing drop file counts as an empty list. An empty list ends the command with an
            // error state and leaves the stored job untouched.
            List<string> dropped = JobStorage.LoadJson<List<string>>(JobStorage.DropPath) ?? new List<string>();
            if (dropped.Count == 0)
            {
                state.State = Strings.StateError();
                writeState(Strings.ErrAddNoDrop(), -1);
                return;
            }

            // With no stored job, the additions start a new job that uses the current settings.
            PlotJob existing = JobStorage.LoadJob() ?? new PlotJob
            {
                Settings = settings,
                Sheets = new List<SheetEntry>()
            };

            WindowLauncher.WriteLog(Strings.ScanAddLog() + dropped.Count + Strings.ScanMsgStartEq() + existing.Sheets.Count + Strings.ScanMsgEtc());
            List<SheetEntry> additions = PlotService.CollectSheets(
                settings,
                dropped,
                writeError,
                writeProgress,
                default);

            // Sheets are keyed by path plus separator plus layout, compared case-insensitively.
            // Because the set grows as sheets are added, repeats inside the additions are skipped
            // too. For example, with A.dwg/Layout1 already stored, additions a.DWG/layout1 and
            // B.dwg/L1 give 1 added and 1 skipped.
            var exists = new HashSet<string>(existing.Sheets.Select(x => x.DwgPath + Strings.SheetSep() + x.Layout), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            int skipped = 0;
            foreach (SheetEntry sheet in additions)
            {
                if (!exists.Add(sheet.DwgPath + Strings.SheetSep() + sheet.Layout))
                {
                    skipped++;
                    continue;
                }
                existing.Sheets.Add(sheet);
                added++;
            }
            // Order is renumbered 1..n over the whole list, so earlier sheets also take their
            // current list position.
            for (int i = 0; i < existing.Sheets.Count; i++) existing.Sheets[i].Order = i + 1;
            // The whole merged job takes the latest settings, not the ones it was first saved
            // with.
            existing.Settings = settings;
            JobStorage.SaveJob(existing);

            state.State = Strings.StateDone();
            // Found covers only the drawings in this addition, while Layouts and Missing cover the
            // whole merged list.
            state.Found = additions.Select(x => x.DwgPath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            state.Layouts = existing.Sheets.Count;
            state.Missing = existing.Sheets.Count(x => string.IsNullOrWhiteSpace(x.DrawingNo));

            string addPart = Strings.ScanMsgAddPart() + added + Strings.ScanMsgEtc();
            // The duplicate part of the message is left out when nothing was skipped.
            string dupPart = skipped <= 0 ? Strings.Empty() : Strings.ScanMsgDupPart() + skipped + Strings.ScanMsgDupTail();
            string totalPart = Strings.ScanMsgTotalEq() + existing.Sheets.Count + Strings.ScanMsgEtc();
            writeState(addPart + dupPart + totalPart, -1);
            WindowLauncher.WriteLog(Strings.ScanMsgAddPlain() + added + Strings.ScanMsgDupPlain() + skipped + Strings.ScanMsgTotalPlain() + existing.Sheets.Count + Strings.ScanMsgEtc());
        }
        catch (System.Exception ex)
        {
            state.State = Strings.StateError();
            writeState(Strings.ErrAddFailPrefix() + ex.Message, -1);
            WindowLauncher.WriteLog(Strings.ErrScanAdd() + ex);
        }
    }

    [CommandMethod("XN_BATCHPLOT_DIAG")]
    public void WriteDiagnostics()
    {
        try
        {
            // The report is built from the saved settings and written as UTF-8 to the temp folder,
            // replacing any earlier report.
            string report = PlotService.BuildPlotReport(JobStorage.LoadSettings());
            string path = Path.Combine(Path.GetTempPath(), Strings.DiagTxt());
            File.WriteAllText(path, report, System.Text.Encoding.UTF8);
            WindowLauncher.WriteLog(Strings.DiagWrote() + path + Strings.DiagLineFmt() + report.Length + Strings.Chars());

            // Echoing the path is best effort: with no active document nothing is written, and any
            // error is ignored.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(Strings.DiagPromptPrefix() + path); } catch { }
        }
        catch (System.Exception ex)
        {
            WindowLauncher.WriteLog(Strings.ErrDiag() + ex);
        }
    }

    /// <summary>
    /// The Session flag runs the command in the application context rather than inside one
    /// document's command context.
    /// </summary>
    [CommandMethod("XN_BATCHPLOT_RUN", CommandFlags.Session)]
    public void RunBatchPlot()
    {
        if (!AppInfo.IsLicensed()) return;
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor? ed = doc?.Editor;

        // Without the window loaded the command only logs and prompts, and plots nothing.
        if (!WindowLauncher.HasUi)
        {
            WindowLauncher.WriteLog(Strings.ErrXlsBuildNoUi());
            try { ed?.WriteMessage(Strings.ErrBatchNoUiPrompt()); } catch { }
            return;
        }

        try
        {
            // A missing job throws here, so the catch below writes the failure into the result
            // file.
            PlotJob job = JobStorage.LoadJob()
                ?? throw new InvalidOperationException(Strings.ErrBatchNoJson());
            try
            {
                if (ed != null) ed.WriteMessage(Strings.BatchRunningPrompt() + job.Sheets.Count + Strings.BatchRunningResultTail() + job.Settings.OutputFolder);
            }
            catch { }

            // Each progress line goes to the window log and to the command line. Command-line
            // errors are ignored so plotting continues.
            RunProgress r = PlotService.ExecutePlot(job, s =>
            {
                WindowLauncher.WriteLog(Strings.RunLogPrefix() + s);
                try { ed?.WriteMessage(Strings.PromptNewLine() + s); } catch { }
            });

            // The result file holds a timestamped header, the totals, the output folder and the
            // produced files. An errors section is added only when there are errors, followed by
            // the full plot log. Each run overwrites the file.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Strings.ResultLogHeader() + DateTime.Now.ToString(Strings.FmtDateTimeSec()));
            sb.AppendLine(Strings.BatchTotalFmt() + r.SheetCount + Strings.BatchOkFmt() + r.Ok + Strings.BatchErrFmt() + r.Errors.Count);
            sb.AppendLine(Strings.ResultOutputFolder() + job.Settings.OutputFolder);
            sb.AppendLine();
            sb.AppendLine(Strings.ResultProducedFiles());
            foreach (string fn in r.ProducedFiles) sb.AppendLine(Strings.ResultProducedLine() + fn);
            if (r.Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Strings.ResultErrors());
                foreach (string er in r.Errors) sb.AppendLine(Strings.ResultProducedLine() + er);
            }
            sb.AppendLine();
            sb.AppendLine(r.Log);
            File.WriteAllText(JobStorage.ResultPath, sb.ToString(), System.Text.Encoding.UTF8);
            if (ed != null) ed.WriteMessage(Strings.BatchDoneFmt() + r.Ok + Strings.Separator() + r.SheetCount + Strings.BatchFilesDashed());
            if (r.Errors.Count > 0 && ed != null) ed.WriteMessage(Strings.BatchErrorsFmt() + r.Errors.Count + Strings.BatchErrTail());

            if (job.Settings.OpenFolderAfter)
            {
                OpenFolder(job.Settings.OutputFolder);
            }
        }
        catch (System.Exception ex)
        {
            WindowLauncher.WriteLog(Strings.ErrBatchFail() + ex);
            // Writing the failure text to the result file is best effort, so a write error there
            // cannot hide the original exception.
            try { File.WriteAllText(JobStorage.ResultPath, Strings.ResultFailPrefix() + ex, System.Text.Encoding.UTF8); } catch { }
            ed?.WriteMessage(Strings.ErrBatchFailPrompt() + ex.Message);
        }
        finally
        {
            // The window is shown again whether the run succeeded or failed.
            if (WindowLauncher.HasUi)
            {
                try { WindowLauncher.ShowBatchPlotWindow(); } catch { }
            }
        }
    }

    /// <summary>
    /// Shell execution hands the path to its default handler, which for a folder opens it in the
    /// file browser. Any failure is ignored.
    /// </summary>
    private static void OpenFolder(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    [CommandMethod("XN_BATCHPLOT_PICK")]
    public void PickTextBlock()
    {
        if (!AppInfo.IsLicensed()) return;
        Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor? ed = doc?.Editor;
        if (doc == null || ed == null) return;

        // Only exact DBText, MText and AttributeReference entities are accepted. Subclasses are
        // rejected with the reject message.
        var peo = new PromptEntityOptions(Strings.PickPrompt());
        peo.SetRejectMessage(Strings.PickRequireText());
        peo.AddAllowedClass(typeof(DBText), exactMatch: true);
        peo.AddAllowedClass(typeof(MText), exactMatch: true);
        peo.AddAllowedClass(typeof(AttributeReference), exactMatch: true);
        PromptEntityResult per = ed.GetEntity(peo);
        // Cancel or any other status except OK ends the command with a message.
        if (per.Status != PromptStatus.OK) { ed.WriteMessage(Strings.PickCanceled()); return; }
        try
        {
            Database db = doc.Database;
            string? layoutName = null;
            PlotSettings2 settings = JobStorage.LoadSettings();

            // Every case in the switch below assigns all four values, which the later code needs.
            // DBText and attributes use Position, and MText uses Location.
            double offsetX, offsetY;
            string text;
            string textLayer;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity ent = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                switch (ent)
                {
                    case AttributeReference att:
                        text = att.TextString;
                        textLayer = att.Layer;
                        offsetX = att.Position.X;
                        offsetY = att.Position.Y;
                        break;
                    case DBText dbt:
                        text = dbt.TextString;
                        textLayer = dbt.Layer;
                        offsetX = dbt.Position.X;
                        offsetY = dbt.Position.Y;
                        break;
                    case MText mtx:
                        text = mtx.Text;
                        textLayer = mtx.Layer;
                        offsetX = mtx.Location.X;
                        offsetY = mtx.Location.Y;
                        break;
                    // This case also keeps all four values definitely assigned for the compiler.
                    default:
                        ed.WriteMessage(Strings.PickNotText());
                        return;
                }

                // Early returns inside this block dispose the transaction without committing.
                // Since it only reads, nothing is lost.
                layoutName = TryFindLayoutName(db, tr, ent);
                if (layoutName == null)
                {
                    ed.WriteMessage(Strings.PickNoLayout());
                    return;
                }
                // The layouts are extracted again and matched by name case-insensitively. A layout
                // with no Frame block cannot give a reference point.
                LayoutInfo? pickedLayout = LayoutExtractor.ExtractLayouts(db).FirstOrDefault(x =>
                    x.Name.Equals(layoutName, StringComparison.OrdinalIgnoreCase));
                if (pickedLayout?.Frame == null)
                {
                    ed.WriteMessage(Strings.PickNoFrame());
                    return;
                }
                (double frameX, double frameY) = pickedLayout.Origin;
                // The offsets are measured from the layout origin. For example, text at (520.5,
                // 40) with origin (500, 10) gives (20.5, 30).
                settings.PickedOffsetX = offsetX - frameX;
                settings.PickedOffsetY = offsetY - frameY;
                settings.PickedBlockName = pickedLayout.Frame.Name;
                settings.PickedLayer = textLayer;
                // Settings are saved before the transaction commits. The commit has no data effect
                // because the transaction only reads.
                JobStorage.SaveSettings(settings);

                ed.WriteMessage(Strings.PickFound() + layoutName + Strings.PickMsgBlockEq() + pickedLayout.Frame.Name + Strings.PickMsgTail());
                ed.WriteMessage(Strings.PickMsgTextEq() + text + Strings.PickMsgDot() + settings.PickedOffsetX.ToString(Strings.Num4()) + Strings.PickMsgYEq() + settings.PickedOffsetY.ToString(Strings.Num4()) + Strings.PickMsgLayerEq() + textLayer);
                ed.WriteMessage(Strings.PickMsgConfirm());

                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            WindowLauncher.WriteLog(Strings.ErrPick() + ex);
            ed.WriteMessage(Strings.PickErrPrefix() + ex.Message);
        }
        finally
        {
            // The window is shown again after picking, including after a cancel or error inside
            // the try.
            if (WindowLauncher.HasUi)
            {
                try { WindowLauncher.ShowBatchPlotWindow(); } catch { }
            }
        }
    }

    /// <summary>
    /// Maps each layout's block table record to its name, then climbs the owner chain at most six
    /// steps. Text placed directly in a space matches on the first step. An attribute matches on
    /// the second step, through the block reference that owns it. The climb stops with null when an
    /// owner is not an Entity, such as a block definition that belongs to no layout.
    /// </summary>
    private static string? TryFindLayoutName(Database db, Transaction tr, Entity entity)
    {
        DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        Dictionary<ObjectId, string> btrToLayout = new Dictionary<ObjectId, string>();
        foreach (DBDictionaryEntry de in layouts)
        {
            Layout layout = (Layout)tr.GetObject(de.Value, OpenMode.ForRead);
            btrToLayout[layout.BlockTableRecordId] = layout.LayoutName;
        }
        Entity? cur = entity;
        for (int i = 0; i < 6 && cur != null; i++)
        {
            if (btrToLayout.TryGetValue(cur.OwnerId, out string? name)) return name;
            cur = tr.GetObject(cur.OwnerId, OpenMode.ForRead, false) as Entity;
        }
        return null;
    }
}
