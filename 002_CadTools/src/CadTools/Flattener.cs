/*
 * Moves the picked objects, or every object in model space when nothing is picked, so that each
 * one's lowest point sits at Z=0. It also sets the elevation of Polyline and Polyline2d objects to
 * zero. All edits are made in one transaction under a document lock, and the command then prints a
 * summary of how many objects were moved, reset and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;

namespace CadTools
{
    public class Flattener
    {
        /// <summary>
        /// 将所选对象（无选择时为模型空间全部对象）压平到 Z=0
        /// </summary>
        [CommandMethod("XN_Z0", CommandFlags.UsePickSet)]
        public void FlattenSelection()
        {
            // If this check fails, the command ends before touching the document.
            if (!global::Licensing.AppInfo.B()) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage(Resources.Strings.rv());

            List<ObjectId> selectedIds = new List<ObjectId>();
            PromptSelectionResult implied = ed.SelectImplied();

            // A pickfirst set takes priority; its ids are copied before the implied selection is
            // cleared.
            if (implied.Status == PromptStatus.OK && implied.Value != null && implied.Value.Count > 0)
            {
                selectedIds.AddRange(implied.Value.GetObjectIds());
                try
                {
                    // Clearing the pickfirst set may throw; any failure is ignored because the ids
                    // are already saved.
                    ed.SetImpliedSelection(new ObjectId[0]);
                }
                catch { }
            }
            else if (ed.GetString(Resources.Strings.rW()).Status != PromptStatus.OK)
            {
                // With no pickfirst set, the command continues only if the string prompt returns
                // OK. The text typed is not used, and selectedIds stays empty, which later selects
                // all of model space.
                return;
            }

            try
            {
                using (DocumentLock docLock = doc.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        List<ObjectId> targetIds = new List<ObjectId>();

                        if (selectedIds.Count > 0)
                        {
                            targetIds.AddRange(selectedIds);
                        }
                        else
                        {
                            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                            // Every id in model space is targeted, so a large drawing is handled
                            // in a single transaction.
                            targetIds.AddRange(modelSpace.Cast<ObjectId>());
                            ed.WriteMessage(Resources.Strings.rw());
                        }

                        int movedCount = 0;
                        int skippedCount = 0;
                        int elevationResetCount = 0;
                        double maxElevation = 0.0;

                        foreach (ObjectId id in targetIds)
                        {
                            Entity entity;
                            try
                            {
                                // An id that cannot be opened for write, such as one on a locked
                                // layer, throws here and is counted as skipped.
                                entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                            }
                            catch
                            {
                                skippedCount++;
                                continue;
                            }

                            // Objects that are not entities are passed over without being counted.
                            if (entity == null) continue;

                            {
                                // Only the two polyline types have an elevation read here; every
                                // other entity counts as zero, so it is never reset.
                                double elevation = (entity is Polyline pl) ? pl.Elevation : (entity is Polyline2d pl2d) ? pl2d.Elevation : 0.0;

                                // The tolerance 1e-8 leaves near-zero elevations alone, so they
                                // are not reported as resets.
                                if (Math.Abs(elevation) > 1e-8)
                                {
                                    if (entity is Polyline polyline)
                                    {
                                        polyline.Elevation = 0.0;
                                    }
                                    else if (entity is Polyline2d polyline2d)
                                    {
                                        polyline2d.Elevation = 0.0;
                                    }

                                    elevationResetCount++;
                                    if (Math.Abs(elevation) > maxElevation) maxElevation = Math.Abs(elevation);
                                }

                                double minZ = 0.0;
                                try
                                {
                                    // Extents are read after any elevation reset. An entity whose
                                    // extents throw is left unmoved and uncounted, but its reset
                                    // is still kept.
                                    minZ = entity.GeometricExtents.MinPoint.Z;
                                }
                                catch
                                {
                                    continue;
                                }

                                if (Math.Abs(minZ) > 1e-8)
                                {
                                    // This is a shift, not a projection: a line from Z=3 to Z=7
                                    // has minZ=3 and ends up spanning Z=0 to Z=4.
                                    entity.TransformBy(Matrix3d.Displacement(new Vector3d(0.0, 0.0, -minZ)));
                                    movedCount++;
                                }
                            }
                        }

                        // Nothing is written unless the loop finishes; an exception earlier
                        // disposes the transaction uncommitted.
                        tr.Commit();

                        ed.WriteMessage(
                            Resources.Strings.rX() + movedCount + Resources.Strings.rx() +
                            (elevationResetCount > 0 ? (Resources.Strings.rY() + elevationResetCount + Resources.Strings.ry() + maxElevation.ToString(Resources.Strings.Pt()) + Resources.Strings.v()) : Resources.Strings.w()) +
                            (skippedCount > 0 ? (Resources.Strings.Ob() + skippedCount + Resources.Strings.rZ()) : Resources.Strings.w()) +
                            Resources.Strings.Oc()
                        );
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors reach here after the transaction is disposed, so a failure before commit
                // leaves the drawing unchanged.
                ed.WriteMessage(Resources.Strings.rz() + ex.Message);
            }
        }
    }
}
