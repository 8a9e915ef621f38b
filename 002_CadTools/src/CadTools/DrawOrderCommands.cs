/*
 * Moves selected entities to the top or bottom of the current space's draw order. Both commands
 * call ChangeDrawOrder with a direction flag. It takes the pick-first selection or prompts for
 * one, then keeps only distinct entities owned by the current space. It reorders them through that
 * space's DrawOrderTable in one transaction under a document lock, and reports how many were
 * moved, skipped and repeated. Once that locked step has been entered, the pick-first set is
 * cleared on every exit path.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    /// <summary>
    /// 描画順コマンド(XN_DRAWFRONT/XN_DRAWBACK): 選択オブジェクトを現在空間内で最前面／最背面に移動します。
    /// 事前選択 → Enter で選択ダイアログを開きます。
    /// </summary>
    public class DrawOrderCommands
    {
        /// <summary>
        /// 描画順を最前面に移動。
        /// </summary>
        [CommandMethod("XN_DRAWFRONT", CommandFlags.UsePickSet)]
        public void DrawFront()
        {
            ChangeDrawOrder(true);
        }

        /// <summary>
        /// 描画順を最背面に移動。
        /// </summary>
        [CommandMethod("XN_DRAWBACK", CommandFlags.UsePickSet)]
        public void DrawBack()
        {
            ChangeDrawOrder(false);
        }

        /// <summary>
        /// toFront true leads to MoveToTop and false to MoveToBottom. The flag also picks the
        /// command name and the action wording used in every message below.
        /// </summary>
        private static void ChangeDrawOrder(bool toFront)
        {
            // The command does nothing when AppInfo.B() returns false.
            if (!global::Licensing.AppInfo.B())
            {
                return;
            }

            var doc = acApp.DocumentManager.MdiActiveDocument;
            // With no active drawing there is no editor to prompt, so the command ends silently.
            if (doc == null)
            {
                return;
            }

            var db = doc.Database;
            var ed = doc.Editor;
            var commandName = toFront ? Resources.Strings.DrawOrderFrontCommandName() : Resources.Strings.DrawOrderBackCommandName();
            var actionText = toFront ? Resources.Strings.DrawOrderMoveToTopText() : Resources.Strings.DrawOrderMoveToBottomText();

            // ① 事前選択（noun-verb）または Enter で選択ダイアログ
            var selection = ed.SelectImplied();
            // A failed or empty pick-first set falls back to an interactive selection, after a
            // message naming the command and the action.
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count == 0)
            {
                ed.WriteMessage($"{Resources.Strings.DrawOrderPrefix()}{commandName}{Resources.Strings.DrawOrderNoSelectionInfix()}{actionText}{Resources.Strings.DrawOrderNoSelectionSuffix()}");
                selection = ed.GetSelection();
            }

            // Cancelling, or ending the prompt with nothing selected, stops the command here,
            // before any lock or transaction is taken.
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count == 0)
            {
                ed.WriteMessage(Resources.Strings.DrawOrderSelectionCancelled());
                return;
            }

            // ② アクティブ（現在空間）の BlockTableRecord を取得
            try
            {
                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                        // The draw order table belongs to the current space's block record. It is
                        // opened for write because both MoveToTop and MoveToBottom change it.
                        var drawOrder = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);

                        // ③ 選択中かつアクティブ空間に属するID だけ採用（他空間混在の例外防止）
                        var targetIds = new ObjectIdCollection();
                        int skippedCount = 0, duplicateCount = 0;
                        var seen = new HashSet<ObjectId>();
                        foreach (ObjectId id in selection.Value.GetObjectIds())
                        {
                            // HashSet.Add returns false for an ID already seen. For IDs A, B, A,
                            // the second A only raises duplicateCount to 1.
                            if (!seen.Add(id))
                            {
                                duplicateCount++;
                                continue;
                            }

                            // Anything that does not open as an Entity is counted as skipped.
                            var entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                            if (entity == null)
                            {
                                skippedCount++;
                                continue;
                            }
                            // Only entities whose owner is the current space's block are kept. For
                            // example, with model space current, an entity owned by a layout's
                            // block is counted as skipped.
                            if (entity.OwnerId != space.ObjectId)
                            {
                                skippedCount++;
                                continue;
                            }
                            targetIds.Add(id);
                        }

                        // If every ID was a duplicate or was skipped, the transaction is aborted
                        // so nothing is written; this return still passes through the finally
                        // block.
                        if (targetIds.Count == 0)
                        {
                            ed.WriteMessage($"{Resources.Strings.DrawOrderPrefix()}{commandName}{Resources.Strings.DrawOrderNoSelectionMid()}");
                            tr.Abort();
                            return;
                        }

                        // ④ MoveToTop / MoveToBottom
                        if (toFront)
                        {
                            drawOrder.MoveToTop(targetIds);
                        }
                        else
                        {
                            drawOrder.MoveToBottom(targetIds);
                        }

                        // The report is written only after the commit. A failure in the reorder or
                        // the commit goes to the catch block instead, and the uncommitted
                        // transaction is discarded when it is disposed.
                        tr.Commit();

                        // extra gains a skipped note and a duplicate note only for nonzero counts.
                        // With 3 moved, 1 skipped and 0 duplicates, only the skipped note follows
                        // the moved count.
                        var extra = Resources.Strings.CommonEmpty();
                        if (skippedCount > 0)
                        {
                            extra += $"{Resources.Strings.CommonSkippedPrefix()}{skippedCount}{Resources.Strings.DrawOrderCompleteSkippedSuffix()}";
                        }
                        if (duplicateCount > 0)
                        {
                            extra += $"{Resources.Strings.DrawOrderCompleteDuplicateMid()}{duplicateCount}{Resources.Strings.DrawOrderCompleteDuplicateSuffix()}";
                        }
                        ed.WriteMessage($"{Resources.Strings.DrawOrderPrefix()}{commandName}{Resources.Strings.DrawOrderCompleteMid()}{targetIds.Count}{Resources.Strings.DrawOrderCompleteSeparator()}{actionText}{extra}{Resources.Strings.CommonEnding()}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"{Resources.Strings.DrawOrderPrefix()}{commandName}{Resources.Strings.DrawOrderErrorMid()}{ex.Message}");
            }
            finally
            {
                // 暗黙選択を解除
                ed.SetImpliedSelection(Array.Empty<ObjectId>());
            }
        }
    }
}
