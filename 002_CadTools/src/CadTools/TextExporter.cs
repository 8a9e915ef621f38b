/*
 * Exports text found in the active drawing to a CSV file. The command takes the pre-selection, or
 * every model-space object if there is none, and reads each object in one locked, read-only
 * transaction. Each text, multiline text and block attribute becomes a row whose values are copied
 * out of the database objects. The rows are then sorted, a save path is chosen by dialog or by
 * default, and the CSV is written with a BOM. Counts per label are reported at the end. The hasPre
 * flag is set once and decides both which objects are scanned and the scope named in the final
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Strings = Resources.Strings;

namespace CadTools
{
    /// <summary>
    /// XN_TXTEXPORT — exports all TEXT / MTEXT / attribute (block attribute) entities in the
    /// current drawing to a CSV file. Geometry is NOT exported — text only.
    ///
    /// Behaviour:
    ///   - If entities are pre-selected before this command runs, exports only those selected entities.
    ///   - Otherwise exports the whole model space.
    /// Output is a UTF-8 CSV with a running index followed by type, layer, text, height, rotation, X and Y.
    /// </summary>
    public class TextExporter
    {
        [CommandMethod("XN_TXTEXPORT", CommandFlags.UsePickSet)]
        public void ExportTexts()
        {
            // If the access check returns false, the command ends before the drawing is touched.
            if (!AppInfo.CheckAccessOrStop()) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // ---------------------------------------------------------------
            // Collect entity ids: pre-selection first; if none, whole drawing.
            // ---------------------------------------------------------------
            PromptSelectionResult preSel = ed.SelectImplied();
            // An OK status with an empty set counts as no pre-selection, so the whole model space
            // is exported instead of nothing.
            bool hasPre = preSel.Status == PromptStatus.OK && preSel.Value.Count > 0;
            var ids = new List<ObjectId>();
            if (hasPre)
            {
                // Pre-selected ids go into the list now; model-space ids are added later, inside
                // the transaction, because reading the block record needs it.
                ids.AddRange(preSel.Value.GetObjectIds());
            }

            // ---------------------------------------------------------------
            // Read everything in a transaction and collect rows.
            // ---------------------------------------------------------------
            var rows = new List<TextExportRow>();
            try
            {
                // The document lock encloses the whole transaction and is released only after the
                // transaction is disposed, as set by the using nesting.
                using (doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        if (!hasPre)
                        {
                            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                            foreach (ObjectId id in ms) ids.Add(id);
                        }

                        foreach (ObjectId id in ids)
                        {
                            Entity ent;
                            // An id that cannot be opened is skipped, so one bad object does not
                            // abort the export.
                            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                            catch { continue; }
                            // GetObject with "as Entity" gives null for objects that are not
                            // entities, and these are skipped too.
                            if (ent == null) continue;

                            // Only the three cases below produce rows; every other entity type
                            // falls through the switch and is ignored.
                            switch (ent)
                            {
                                case DBText t:
                                    // Strings, doubles and the Point3d struct are copied into the
                                    // row, so the row stays valid after the transaction ends.
                                    rows.Add(new TextExportRow(
                                        Strings.LBL_TEXT, t.Layer, t.TextString,
                                        t.Height, RadToDeg(t.Rotation), t.Position));
                                    break;
                                // MText reports TextHeight and Location, and its text is flattened
                                // to one line so it fits one CSV row.
                                case MText mt:
                                    rows.Add(new TextExportRow(
                                        Strings.LBL_MTEXT, mt.Layer, MTextToPlain(mt),
                                        mt.TextHeight, RadToDeg(mt.Rotation), mt.Location));
                                    break;
                                case BlockReference br:
                                    // A block reference gives one row per readable attribute,
                                    // using the attribute's own layer, height, rotation and
                                    // position. Blocks without attributes add no row.
                                    if (br.AttributeCollection.Count > 0)
                                    {
                                        foreach (ObjectId aid in br.AttributeCollection)
                                        {
                                            try
                                            {
                                                // Each attribute has its own try block, so one
                                                // failing attribute does not drop its siblings.
                                                if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar)
                                                {
                                                    rows.Add(new TextExportRow(
                                                        Strings.LBL_ATTRIBUTE, ar.Layer, ar.TextString,
                                                        ar.Height, RadToDeg(ar.Rotation), ar.Position));
                                                }
                                            }
                                            catch { /* skip unreadable attribute */ }
                                        }
                                    }
                                    break;
                            }
                        }
                        // Nothing was opened for write, so the commit only ends the transaction.
                        tr.Commit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure anywhere in collection discards all rows gathered so far and ends the
                // command before any dialog is shown.
                ed.WriteMessage(Strings.MSG_TXTEXPORT_ERROR + ex.Message);
                return;
            }

            if (rows.Count == 0)
            {
                // When no rows are found, the command stops here, so no file dialog or empty CSV
                // follows.
                ed.WriteMessage(Strings.MSG_TXT_NONE);
                return;
            }

            // ---------------------------------------------------------------
            // Sort: layer → top-to-bottom (Y desc) → left-to-right (X asc)
            // ---------------------------------------------------------------
            rows = rows
                .OrderBy(r => r.Layer, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(r => Math.Round(r.Position.Y, 3))
                .ThenBy(r => Math.Round(r.Position.X, 3))
                .ToList();

            // ---------------------------------------------------------------
            // Ask save path.
            // ---------------------------------------------------------------
            string savePath = AskSavePath(
                doc,
                Strings.TXT_EXPORT_FILE_PREFIX + SafeFileName(doc.Name) + Strings.TXT_EXPORT_FILE_SUFFIX
                    + DateTime.Now.ToString(Strings.FMT_TXT_EXPORT_STAMP) + Strings.EXT_CSV,
                Strings.TXT_TEXT_CSV_FILTER,
                Strings.TXT_TEXT_EXPORT_DLG_TITLE);

            // The proposed name is prefix, sanitized drawing name, suffix, timestamp and the .csv
            // extension. An empty result means the dialog was cancelled, and nothing is written.
            if (string.IsNullOrEmpty(savePath))
            {
                ed.WriteMessage(Strings.MSG_TXTEXPORT_CANCELLED);
                return;
            }

            // ---------------------------------------------------------------
            // Build CSV.
            // ---------------------------------------------------------------
            var sb = new StringBuilder();
            // Rows are written in sorted order: layer ignoring case, then Y descending, then X
            // ascending. Coordinates are rounded to three decimals first, so Y values 10.0004 and
            // 10.0001 both become 10.000 and tie, and X then decides their order.
            sb.Append(Strings.TXT_CSV_HEADER);
            int idx = 0;
            foreach (var r in rows)
            {
                // The index starts at 1 and is assigned after sorting, so it matches the row's
                // position in the file.
                idx++;
                // Only the text fields pass through EscapeCsv; the four numbers are written with
                // the FMT_R3 format and are not escaped.
                sb.Append(idx).Append(',')
                  .Append(EscapeCsv(r.Type)).Append(',')
                  .Append(EscapeCsv(r.Layer)).Append(',')
                  .Append(EscapeCsv(r.Text)).Append(',')
                  .Append(r.Height.ToString(Strings.FMT_R3)).Append(',')
                  .Append(r.Rotation.ToString(Strings.FMT_R3)).Append(',')
                  .Append(r.Position.X.ToString(Strings.FMT_R3)).Append(',')
                  .Append(r.Position.Y.ToString(Strings.FMT_R3))
                  .Append(Strings.CRLF);
            }

            try
            {
                // UTF-8 with BOM so Excel reads unicode (Tamil etc.) correctly.
                File.WriteAllText(savePath, sb.ToString(), new UTF8Encoding(true));

                // Each row received exactly one of these three labels during collection, so the
                // three counts add up to rows.Count.
                int cntLabels = rows.Count(r => r.Type == Strings.LBL_TEXT);
                int cntMTexts = rows.Count(r => r.Type == Strings.LBL_MTEXT);
                int cntAttrs  = rows.Count(r => r.Type == Strings.LBL_ATTRIBUTE);

                ed.WriteMessage(
                      Strings.MSG_TXT_SAVED_PREFIX + rows.Count + Strings.MSG_TXT_SAVED_LABELS
                    + cntLabels + Strings.MSG_TXT_SAVED_MTEXT
                    + cntMTexts + Strings.MSG_TXT_SAVED_ATTRS + cntAttrs + Strings.MSG_TXT_SAVED_RESP2
                    + (hasPre ? Strings.MSG_TXT_SCOPE_SELECTION : Strings.MSG_TXT_SCOPE_ALL)
                    + Strings.MSG_TXT_SAVED_LOC + savePath);
            }
            catch (System.Exception ex)
            {
                // A write failure is reported with the exception message; the rows are not kept
                // for another attempt.
                ed.WriteMessage(Strings.MSG_TXT_SAVE_FAIL_PREFIX + ex.Message);
            }
        }

        // -------------------------------------------------------------------
        // Save path dialog
        // -------------------------------------------------------------------
        private static string AskSavePath(Document doc, string proposedFileName, string filter, string title)
        {
            // The start folder is the drawing's folder, or Documents when that folder cannot be
            // found.
            string initialDir = GetDrawingFolderOrDocuments(doc);

            // Without a UI no dialog can be shown, so the proposed name (it already carries the
            // suffix and stamp) is used directly inside the drawing's folder or Documents.
            if (!WindowLauncher.HasUi)
            {
                // With no dialog available, the proposed name is combined with the start folder
                // and returned directly. File.WriteAllText then overwrites any file already at
                // that path.
                return Path.Combine(initialDir, proposedFileName);
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                FileName = proposedFileName,
                InitialDirectory = initialDir,
                Title = title
            };

            // ShowDialog returns a nullable bool; only true yields a path. Otherwise Strings.EMPTY
            // is returned, and the caller treats it as a cancel through IsNullOrEmpty.
            return dlg.ShowDialog() == true ? dlg.FileName : Strings.EMPTY;
        }

        // -------------------------------------------------------------------
        // Geometry helpers
        // -------------------------------------------------------------------
        private static void AddMm(IDictionary<string, double> dict, string key, double mm)
        {
            // A missing key starts from 0, and a NaN or infinite value adds 0. For example, with
            // A=2.5, AddMm(dict, "A", NaN) leaves A at 2.5, while AddMm(dict, "B", 3) sets B to 3.
            double prev = dict.TryGetValue(key, out double v) ? v : 0.0;
            dict[key] = prev + (double.IsNaN(mm) || double.IsInfinity(mm) ? 0.0 : mm);
        }

        private static double CurveLength(Autodesk.AutoCAD.DatabaseServices.Curve c)
        {
            // The length is the distance at the end parameter minus the distance at the start
            // parameter, so it covers the whole curve.
            return c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
        }

        private static double RadToDeg(double rad)
        {
            // For example, Math.PI / 2 radians gives 90 degrees.
            return rad * 180.0 / Math.PI;
        }

        // -------------------------------------------------------------------
        // Text helpers
        // -------------------------------------------------------------------
        /// <summary>Returns the MText plain text on a single line.</summary>
        private static string MTextToPlain(MText mt)
        {
            // A null Text becomes Strings.EMPTY, each line-break constant is replaced by a space,
            // and Trim removes spaces left by leading or trailing breaks.
            string s = mt.Text ?? Strings.EMPTY;
            // Replace line breaks with a space so multi-line MText stays one row.
            s = s.Replace(Strings.CRLF, Strings.SPACE).Replace(Strings.LF, Strings.SPACE).Replace(Strings.CR, Strings.SPACE);
            return s.Trim();
        }

        private static string EntityTypeName(Entity e)
        {
            // Runtime types not listed here fall back to their .NET class name. An
            // AttributeReference derives from DBText and so maps to LBL_TEXT.
            switch (e)
            {
                case Line      _: return Strings.LBL_LINE;
                case Arc       _: return Strings.LBL_ARC;
                case Circle    _: return Strings.LBL_CIRCLE;
                case Polyline  _: return Strings.LBL_POLYLINE;
                case Spline    _: return Strings.LBL_SPLINE;
                case Ellipse   _: return Strings.LBL_ELLIPSE;
                case Region    _: return Strings.LBL_REGION;
                case Hatch     _: return Strings.LBL_HATCH;
                case DBText    _: return Strings.LBL_TEXT;
                case MText     _: return Strings.LBL_MTEXT;
                case BlockReference _: return Strings.LBL_BLOCK_REF;
                case Dimension _: return Strings.LBL_DIMENSION;
                case Leader    _: return Strings.LBL_LEADER;
                case MLeader   _: return Strings.LBL_MLEADER;
                default: return e.GetType().Name;
            }
        }

        private static void AppendRow(StringBuilder sb, string type, string layer, string extra, string color = "")
        {
            // Writes four escaped fields followed by CRLF; the color field is escaped even when it
            // is left at its empty default.
            sb.Append(EscapeCsv(type)).Append(',');
            sb.Append(EscapeCsv(layer)).Append(',');
            sb.Append(EscapeCsv(extra)).Append(',');
            sb.Append(EscapeCsv(color)).Append(Strings.CRLF);
        }

        private static string EscapeCsv(string s)
        {
            // A null input becomes Strings.EMPTY. Inside the value, each FORMULA_PREFIX_TEXT is
            // replaced by CSV_QUOTE_PAIR and each CR or LF by a space, and FORMULA_PREFIX_TEXT is
            // then added at both ends.
            return Strings.FORMULA_PREFIX_TEXT + (s ?? Strings.EMPTY).Replace(Strings.FORMULA_PREFIX_TEXT, Strings.CSV_QUOTE_PAIR).Replace(Strings.CR, Strings.SPACE).Replace(Strings.LF, Strings.SPACE) + Strings.FORMULA_PREFIX_TEXT;
        }

        private static string SafeFileName(string path)
        {
            // The directory and extension are dropped, and each invalid file-name character
            // becomes '_'. For example, "Plan*A.dwg" gives "Plan_A".
            string name = Path.GetFileNameWithoutExtension(path ?? Strings.EMPTY);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            // A name that is empty or only whitespace is replaced by DEFAULT_FILE_NAME, so the
            // proposed file name always has a base.
            return string.IsNullOrWhiteSpace(name) ? Strings.DEFAULT_FILE_NAME : name;
        }

        private static string GetDrawingFolderOrDocuments(Document doc)
        {
            try
            {
                string name = doc.Name;
                // The folder is used only when doc.Name is an existing file. Otherwise, or if any
                // step throws, the user's Documents folder is used.
                if (!string.IsNullOrEmpty(name) && File.Exists(name))
                {
                    return Path.GetDirectoryName(name);
                }
            }
            catch { }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// An immutable value type holding the copied values of one CSV row; Position supplies both
        /// the sort keys and the X and Y columns.
        /// </summary>
        private readonly record struct TextExportRow(string Type, string Layer, string Text,
                                                      double Height, double Rotation, Autodesk.AutoCAD.Geometry.Point3d Position);
    }
}
