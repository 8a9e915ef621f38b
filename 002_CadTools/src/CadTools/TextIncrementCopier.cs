/*
 * Copies a single-line or multiline text repeatedly, changing a number inside it by a fixed step
 * on each copy. The user picks the source text, a step and a first point. Every later click places
 * a copy whose number is the previous one plus the step, moved by the vector from the first point
 * to that click. The whole interaction runs inside one document lock and one transaction, so the
 * copies are kept only when the loop ends normally and the commit runs. An exception anywhere
 * discards every copy of the run.
 */
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    /// <summary>
    /// 増減複写(XN_COPYINC): DBText/MText のテキストに含まれる連番(数値部)を加算しながら複写します。
    /// </summary>
    public class TextIncrementCopier
    {
        /// <summary>
        /// 増減複写(XN_COPYINC): 複写元テキストを選択し、増減値と貼り付け初期点を指定して
        /// 連番を順次加算したテキストを複写します。Esc で確定終了します。
        /// </summary>
        [CommandMethod("XN_COPYINC", CommandFlags.Modal)]
        public void CopyIncrementedText()
        {
            // The command does nothing when AppInfo.B() returns false.
            if (!global::Licensing.AppInfo.B())
            {
                return;
            }

            var doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            var db = doc.Database;
            var ed = doc.Editor;

            // 複写元テキスト（M-text または単行テキスト）の選択
            var entityOptions = new PromptEntityOptions(Resources.Strings.CopyIncPromptSourceText());
            entityOptions.SetRejectMessage(Resources.Strings.CopyIncRejectNonText());
            // exactMatch rejects subclasses of DBText, such as attribute definitions and
            // references. That is why the else branch below can cast straight to MText.
            entityOptions.AddAllowedClass(typeof(DBText), exactMatch: true);
            entityOptions.AddAllowedClass(typeof(MText), exactMatch: true);
            var entityResult = ed.GetEntity(entityOptions);
            if (entityResult.Status != PromptStatus.OK)
            {
                return;
            }

            try
            {
                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var source = (Entity)tr.GetObject(entityResult.ObjectId, OpenMode.ForRead);

                        string text;
                        Point3d textPosition;
                        // For MText the raw Contents are used, so any formatting codes in them are
                        // part of the text the pattern searches.
                        if (source is DBText sourceText)
                        {
                            text = sourceText.TextString;
                            textPosition = sourceText.Position;
                        }
                        else
                        {
                            var sourceMText = (MText)source;
                            text = sourceMText.Contents;
                            textPosition = sourceMText.Location;
                        }

                        // テキスト中の数値部を検出
                        var match = Regex.Match(text, Resources.Strings.CopyIncNumberPattern());
                        // Without a match, the transaction is committed with nothing changed and
                        // the command ends.
                        if (!match.Success)
                        {
                            ed.WriteMessage(Resources.Strings.CopyIncNoNumber());
                            tr.Commit();
                            return;
                        }

                        // Group 1 is used as the number and group 2 as the text after it;
                        // everything before group 1 becomes the prefix.
                        string prefix = text.Substring(0, match.Groups[1].Index);
                        string digits = match.Groups[1].Value;
                        string suffix = match.Groups[2].Value;
                        // If group 1 does not parse as a long, for example a value too large for
                        // it, the exception reaches the outer catch.
                        long startNumber = long.Parse(digits);

                        // 増減値の入力
                        var stepResult = ed.GetInteger(new PromptIntegerOptions(Resources.Strings.CopyIncPromptStep())
                        {
                            DefaultValue = 1,
                            UseDefaultValue = true,
                            AllowNegative = true,
                            AllowZero = false,
                        });
                        // Cancelling the step prompt ends the command with nothing added.
                        if (stepResult.Status != PromptStatus.OK)
                        {
                            tr.Commit();
                            return;
                        }
                        int step = stepResult.Value;

                        // 貼り付け初期点（1連目。基準点をラバーバンド参考に表示）
                        var firstOptions = new PromptPointOptions(Resources.Strings.CopyIncPromptFirstPoint());
                        firstOptions.BasePoint = textPosition;
                        firstOptions.UseBasePoint = true;
                        var firstResult = ed.GetPoint(firstOptions);
                        // Only Cancel ends the command here; other statuses use the source
                        // position as the origin.
                        if (firstResult.Status == PromptStatus.Cancel)
                        {
                            tr.Commit();
                            return;
                        }
                        // 未入力（Enter/None）が返った場合は元テキスト位置を複写原点にする
                        Point3d origin = firstResult.Status == PromptStatus.OK ? firstResult.Value : textPosition;

                        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                        var modelSpace = (BlockTableRecord)tr.GetObject(
                            blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        // 連番シーケンス: 元の連番起点から増減値ずつずらす（複写後も加算）
                        long currentNumber = startNumber;
                        int copyCount = 0;

                        while (true)
                        {
                            var nextResult = ed.GetPoint(new PromptPointOptions(Resources.Strings.CopyIncPromptNextPoint())
                            {
                                AllowNone = true,
                            });
                            // AllowNone lets Enter end the loop just as Esc does. The first point
                            // places no copy; only the later clicks do.
                            if (nextResult.Status != PromptStatus.OK)
                            {
                                break;
                            }

                            var copy = (Entity)source.Clone();

                            // The number is stepped before each copy, so the first copy already
                            // differs from the source: from 9 with step 1 the copies read 10, 11,
                            // 12.
                            currentNumber += step;

                            // Zero padding applies only when the source digits have more than one
                            // character and start with 0, and it keeps the original width. So 009
                            // with step 1 becomes 010, while 9 becomes 10 without padding. PadLeft
                            // never shortens, so 099 plus 1 gives 100.
                            string numberText = digits.Length > 1 && digits[0] == '0'
                                ? currentNumber.ToString().PadLeft(digits.Length, '0')
                                : currentNumber.ToString();

                            if (copy is DBText copyText)
                            {
                                copyText.TextString = prefix + numberText + suffix;
                            }
                            else if (copy is MText copyMText)
                            {
                                copyMText.Contents = prefix + numberText + suffix;
                            }

                            // The clone still sits at the source position, so it lands at source +
                            // (click − origin). With the source at (0,0), origin (100,0) and a
                            // click at (150,0), the copy lands at (50,0).
                            copy.TransformBy(Matrix3d.Displacement(nextResult.Value - origin));

                            // Copies always go to model space, whatever space holds the source.
                            modelSpace.AppendEntity(copy);
                            tr.AddNewlyCreatedDBObject(copy, true);
                            copyCount++;
                        }

                        // One commit keeps every copy of the run.
                        tr.Commit();

                        // The range part appears only when at least one copy was made;
                        // currentNumber is then the last number written.
                        ed.WriteMessage(
                            $"{Resources.Strings.CopyIncDonePrefix()}{copyCount}{Resources.Strings.CopyIncDoneInfix()}" +
                            (copyCount > 0 ? $"{Resources.Strings.CopyIncRangePrefix()}{prefix}{startNumber}{Resources.Strings.CopyIncDoneArrow()}{prefix}{currentNumber}{suffix}{Resources.Strings.CopyIncRangeSuffix()}" : Resources.Strings.CommonEnding()));
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception before the commit leaves the transaction uncommitted, so every copy
                // from this run is discarded.
                ed.WriteMessage(Resources.Strings.CopyIncFailedPrefix() + ex.Message);
            }
        }
    }
}
