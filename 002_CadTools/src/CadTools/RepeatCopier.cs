/*
 * Copies a selection repeatedly, moving each copy by the offset from a first base point to a later
 * clicked point, while the rubber band starts at the previous click. RunRepeatCopy takes the
 * pick-first set or prompts for objects, asks for the base point, then loops over point prompts
 * until Enter, Esc or an error. Each click runs its own lock and transaction. In it the sources
 * are reopened, cloned, displaced and added to model space, and block references also get
 * displaced copies of their attribute references. A final message reports how many clicks produced
 * copies.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    /// <summary>
    /// 直交複写(XN_LINECOPY): 選択エンティティを1点目基準点から2,3,4...クリック点へ直交コピーします。
    /// 事前選択 → Enter で選択ダイアログを開きます。
    /// </summary>
    public class RepeatCopier
    {
        /// <summary>
        /// 直交複写(XN_LINECOPY): 対象選択 → 基準点 → 2地点目以降ループでコピー。
        /// </summary>
        [CommandMethod("XN_LINECOPY", CommandFlags.UsePickSet)]
        public void RunRepeatCopy()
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

            // ① 対象エンティティの取得（事前選択 → Enter で選択ダイアログ）
            ObjectId[] sourceIds;
            var implied = ed.SelectImplied();
            // A non-empty pick-first set is used as it is; the selection prompt below appears only
            // when that set is missing or empty.
            if (implied.Status == PromptStatus.OK && implied.Value.Count > 0)
            {
                sourceIds = implied.Value.GetObjectIds();
            }
            else
            {
                var selection = ed.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = Resources.Strings.LineCopyPromptMessageForAdding(),
                });
                // Cancel, an error or an empty result ends the command before any point is asked
                // for.
                if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count == 0)
                {
                    ed.WriteMessage(Resources.Strings.LineCopyCancelled());
                    return;
                }

                sourceIds = selection.Value.GetObjectIds();
            }

            // ② 1点目 = コピー基準点
            var baseResult = ed.GetPoint(Resources.Strings.LineCopyPromptBasePoint());
            if (baseResult.Status != PromptStatus.OK)
            {
                ed.WriteMessage(Resources.Strings.LineCopyCancelled());
                return;
            }

            Point3d basePoint = baseResult.Value;
            int copyCount = 0;

            // ③ ループ: 2,3,4... 地点クリックでコピー
            while (true)
            {
                // AllowNone lets Enter return a None status, which ends the loop just as Esc does.
                // UseBasePoint draws the rubber band from basePoint, which is the last successful
                // click.
                var targetOptions = new PromptPointOptions(Resources.Strings.LineCopyPromptTargetPoint())
                {
                    BasePoint = basePoint,
                    UseBasePoint = true,
                    AllowNone = true,
                };
                var targetResult = ed.GetPoint(targetOptions);
                if (targetResult.Status != PromptStatus.OK)
                {
                    break;
                }

                // Each copy is the original selection moved by the distance from the first point
                // to this click. With base (0,0) and clicks at (10,0) then (25,0), the offsets are
                // (10,0) and then (25,0).
                var offset = targetResult.Value - baseResult.Value;

                try
                {
                    // The lock and transaction are taken per click, so each committed click stays
                    // in the drawing even if a later click fails.
                    using (doc.LockDocument())
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var modelSpace = (BlockTableRecord)tr.GetObject(
                                SymbolUtilityServices.GetBlockModelSpaceId(db),
                                OpenMode.ForWrite);

                            foreach (var sourceId in sourceIds)
                            {
                                Entity source;
                                try
                                {
                                    source = tr.GetObject(sourceId, OpenMode.ForRead) as Entity;
                                }
                                catch
                                {
                                    continue; // 消去済みエンティティ等はスキップ
                                }

                                if (source == null)
                                {
                                    continue;
                                }

                                // Clone returns a copy that is not yet in the database. It is
                                // displaced before it is appended.
                                var copy = (Entity)source.Clone();
                                copy.TransformBy(Matrix3d.Displacement(offset));

                                // Copies always go to model space, whatever space the sources sit
                                // in. The copy is added first, because attributes can only be
                                // appended to a block reference that is in the database.
                                modelSpace.AppendEntity(copy);
                                tr.AddNewlyCreatedDBObject(copy, true);

                                // BlockReference の場合、属性参照を含めて複製
                                if (source is BlockReference sourceBlock)
                                {
                                    // Each attribute reference of the source is cloned, given the
                                    // same offset and appended to the copy's AttributeCollection,
                                    // so it keeps its position relative to the moved block.
                                    var copyBlock = copy as BlockReference;
                                    if (copyBlock != null && sourceBlock.AttributeCollection.Count > 0)
                                    {
                                        foreach (ObjectId attributeId in sourceBlock.AttributeCollection)
                                        {
                                            try
                                            {
                                                var attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                                                if (attribute == null)
                                                {
                                                    continue;
                                                }
                                                var attributeCopy = (AttributeReference)attribute.Clone();
                                                attributeCopy.TransformBy(Matrix3d.Displacement(offset));
                                                copyBlock.AttributeCollection.AppendAttribute(attributeCopy);
                                                tr.AddNewlyCreatedDBObject(attributeCopy, true);
                                            }
                                            catch
                                            {
                                                // 個別属性の複製失敗は無視
                                            }
                                        }
                                    }
                                }
                            }

                            // The commit happens once per click, after every source and attribute
                            // has been handled.
                            tr.Commit();
                        }
                    }

                    // The count and the rubber band's base point advance only after a successful
                    // commit, so a failed click leaves the base point where it was.
                    copyCount++;
                    basePoint = targetResult.Value; // 次のラバーバンドの起点 = 今回クリック点（複写量は常に1点目から）
                    ed.WriteMessage($"{Resources.Strings.LineCopyDonePrefix()}{copyCount}{Resources.Strings.LineCopyDoneSuffix()}");
                }
                catch (System.Exception ex)
                {
                    // copyCount + 1 is the number of the click that failed: after two good copies
                    // the error names copy 3. That click's transaction is not committed, so its
                    // copies are discarded, and the loop stops.
                    ed.WriteMessage($"{Resources.Strings.LineCopyErrorPrefix()}{copyCount + 1}{Resources.Strings.LineCopyErrorInfix()}{ex.Message}");
                    break;
                }
            }

            // With zero successful clicks a plain finished message is shown instead of a count.
            ed.WriteMessage(copyCount > 0
                ? $"{Resources.Strings.LineCopyCompletePrefix()}{copyCount}{Resources.Strings.LineCopyCompleteSuffix()}"
                : Resources.Strings.LineCopyFinishedMessage());
        }
    }
}
