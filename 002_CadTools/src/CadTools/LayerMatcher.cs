using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Licensing;
using Strings = Resources.Strings;

namespace CadTools
{
    /// <summary>
    /// XN_LAYMATCH — select objects, then pick a target object; each selected object is moved
    /// to the target object's layer (one action for all of them).
    ///
    /// Same idea as the AutoCAD "Layer Match" tool, but you don't need to know the target
    /// layer's name beforehand — you just click any object that is already on it. So:
    ///   1. Command runs.
    ///   2. Select the objects to move.
    ///   3. Pick the target object (its layer is read from it); the selected objects all jump to that layer.
    /// </summary>
    public class LayerMatcher
    {
        [CommandMethod("XN_LAYMATCH", CommandFlags.UsePickSet)]
        public void MatchLayers()
        {
            if (!AppInfo.CheckAccessOrStop()) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;
            Editor ed   = doc.Editor;

            // ---------------------------------------------------------------
            // 1. Pick the objects you want to match to the target layer
            // ---------------------------------------------------------------
            ed.WriteMessage(Strings.MSG_BACKUP_SELECT_SOURCE);
            // With UsePickSet, a pre-selection is taken here without prompting again.
            PromptSelectionResult selRes = ed.GetSelection();
            if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0)
            {
                ed.WriteMessage(Strings.MSG_LAYMATCH_NO_SELECTION);
                return;
            }

            // ---------------------------------------------------------------
            // 2. Pick the target object — its layer becomes the destination
            // ---------------------------------------------------------------
            var peo = new PromptEntityOptions(Strings.LAYMATCH_TARGET_PROMPT);
            PromptEntityResult peRes = ed.GetEntity(peo);
            // Cancelling the target pick ends the command before any change is made.
            if (peRes.Status != PromptStatus.OK) return;

            try
            {
                using (DocumentLock dl = doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Read the target layer from the picked object.
                        Entity targetEnt = (Entity)tr.GetObject(peRes.ObjectId, OpenMode.ForRead);
                        // The target's layer is read inside the same transaction that moves the
                        // objects, so every object gets the same layer name.
                        string targetLayer = targetEnt.Layer;

                        int moved = 0, failed = 0;
                        foreach (ObjectId id in selRes.Value.GetObjectIds())
                        {
                            // If the target object is also in the selection, it is left untouched
                            // and not counted.
                            if (id == peRes.ObjectId) continue; // the target stays where it is
                            try
                            {
                                Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                                if (e == null) continue;
                                // Objects already on the target layer are not counted as moved, so
                                // "moved" can be lower than the selection size.
                                if (e.Layer != targetLayer)
                                {
                                    e.Layer = targetLayer;
                                    moved++;
                                }
                            }
                            catch { failed++; }
                        }
                        // All moves are committed together as one action. If the target read above
                        // throws, nothing is committed.
                        tr.Commit();

                        ed.WriteMessage(Strings.MSG_LAYMATCH_MOVED_PREFIX
                            + moved + Strings.MSG_BACKUP_TO + targetLayer + Strings.PERIOD
                            + (failed > 0 ? Strings.LPAREN_SPACE + failed + Strings.MSG_LAYMATCH_COULD_NOT_MOVE : Strings.EMPTY)
                            + Strings.MSG_LAYMATCH_NOTE);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage(Strings.MSG_LAYMATCH_FAIL + ex.Message);
            }
        }
    }
}
