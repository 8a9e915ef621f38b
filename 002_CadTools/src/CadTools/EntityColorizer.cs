/*
 * Sets the AutoCAD Color Index of entities to a number the user types. After the AppInfo.B() check
 * and the active document check, it asks for a positive integer and clamps it to 1–255. It then
 * takes the user's selection; if the prompt ends without objects but is not cancelled, it takes
 * every object in model space instead. All writes happen in one transaction under a document lock.
 * Objects that cannot be opened for write are counted and skipped, and one summary reports the
 * changed and skipped counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    /// <summary>
    /// 色変更(XN_COLOR): 色番号を入力し、選択エンティティの ColorIndex に適用する。
    /// </summary>
    public class EntityColorizer
    {
        /// <summary>
        /// 選択したエンティティの ColorIndex を対話した色番号（ACI）へ変更する。
        /// </summary>
        [CommandMethod("XN_COLOR", CommandFlags.UsePickSet)]
        public void SetEntityColor()
        {
            // Nothing happens when AppInfo.B() returns false.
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

            // 色番号を入力
            var colorResult = ed.GetInteger(new PromptIntegerOptions(Resources.Strings.ColorPromptIntegerMessage())
            {
                AllowNegative = false,
                AllowZero = false,
            });

            if (colorResult.Status != PromptStatus.OK)
            {
                // ESC 等のキャンセルは黙って終了
                return;
            }

            // The prompt already rejects zero and negatives, so in practice only the upper bound
            // acts: 300 becomes 255. ByBlock (0) and ByLayer (256) can never be set here.
            int colorIndex = Math.Min(255, Math.Max(1, colorResult.Value));

            ed.WriteMessage(Resources.Strings.ColorPromptSelectionMessage());

            PromptSelectionResult selection = ed.GetSelection();
            // Only Cancel ends the command. Any other non-OK result, such as finishing the prompt
            // without picking anything, reaches the model-space fallback below.
            if (selection.Status == PromptStatus.Cancel)
            {
                return;
            }

            try
            {
                using (DocumentLock docLock = doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        List<ObjectId> targetIds = new List<ObjectId>();

                        if (selection.Status == PromptStatus.OK && selection.Value.Count > 0)
                        {
                            // 選択エンティティを処理対象に設定
                            targetIds.AddRange(selection.Value.GetObjectIds());
                        }
                        else
                        {
                            // 未選択の場合はモデル空間内の全エンティティを対象
                            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                                blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                            // The fallback covers model space only, even when a layout is current.
                            targetIds.AddRange(modelSpace.Cast<ObjectId>());
                        }

                        int changedCount = 0;
                        int failedCount = 0;

                        foreach (ObjectId id in targetIds)
                        {
                            try
                            {
                                // Opening for write is where an object that cannot be written
                                // throws. The catch below counts it in failedCount rather than
                                // stopping the whole run.
                                Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                                if (entity == null)
                                {
                                    // Entity 以外（テーブルレコード等）はスキップ
                                    continue;
                                }

                                entity.ColorIndex = colorIndex;
                                changedCount++;
                            }
                            catch
                            {
                                // ロック/書き込み制限等で変更できないエンティティはスキップ
                                failedCount++;
                            }
                        }

                        // The commit keeps every change made before it, even when some objects
                        // failed.
                        tr.Commit();

                        // Example: 12 objects changed to colour 3 with 2 failures gives the done
                        // text with 12 and 3, then the skipped note with 2, then the common
                        // ending.
                        string message = $"{Resources.Strings.ColorDonePrefix()}{changedCount}{Resources.Strings.ColorDoneInfix()}{colorIndex}";
                        if (failedCount > 0)
                        {
                            message += $"{Resources.Strings.CommonSkippedPrefix()}{failedCount}{Resources.Strings.ColorErrorSuffix()}";
                        }
                        else
                        {
                            message += Resources.Strings.CommonEmpty();
                        }
                        message += Resources.Strings.CommonEnding();

                        ed.WriteMessage(message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception before the commit leaves the transaction uncommitted, so disposing
                // it discards every colour change.
                ed.WriteMessage(Resources.Strings.ColorFailedPrefix() + ex.Message);
            }
        }
    }
}
