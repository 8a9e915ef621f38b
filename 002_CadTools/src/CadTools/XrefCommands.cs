/*
 * Implements an AutoCAD command that checks the external references of the active, saved drawing.
 * It walks every file they point to, breadth first, and builds a graph whose nodes are files keyed
 * by normalized path and whose edges are xref records. A depth-first pass flags edges that close a
 * loop, and a second pass flags nested attachments of files the host already attaches directly;
 * the tree and these findings are printed to the command line. When a referenced file has a backup
 * beside it whose xrefs were attached where the file now overlays them, the user may restore the
 * backups: the affected direct xrefs are unloaded first and reloaded afterwards. The user then
 * picks which xrefs to keep, selected xrefs that resolve are bound, unselected ones are detached,
 * and the final statuses are listed against the starting ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Licensing;
using Resources;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools {
    /// <summary>
    /// XN_XREFMGR -- Xref diagnostics and repair.
    /// Shows the nested xref tree, detects self references and cycles via DFS,
    /// can restore backed-up host files, then binds the selected xrefs and
    /// detaches the rest.
    /// </summary>
    public class XrefCommands {
        /// <summary>
        /// Caps how many graph nodes the breadth-first scan creates. Once it is reached, further
        /// targets are neither added nor scanned, and the report notes the truncation. Placeholder
        /// nodes for missing files are added after the scan and do not check this cap.
        /// </summary>
        private const int MaxFiles = 400; // guard against huge graphs

        /// <summary>
        /// Runs the whole flow in one call: snapshot, scan, detection, report, optional restore,
        /// then bind and detach, then a final summary. Local functions at the end of the method
        /// share the graph, the coloring sets and the report builder through closure. A cancelled
        /// or rejected prompt ends the command at that point.
        /// </summary>
        [CommandMethod("XN_XREFMGR")]
        public void CheckXrefs() {
            // Nothing below runs unless this check returns true.
            if (!AppInfo.B())
                return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // A drawing that has never been saved has no file name, and so no directory against
            // which relative xref paths could be resolved, so the command stops here.
            if (string.IsNullOrEmpty(db.Filename)) {
                ed.WriteMessage(Strings.qw());
                return;
            }

            // rootKey is built with the same normalization as every edge target, so a nested file
            // that references the host back lands on the host's own node. For example,
            // C:\a\Host.dwg and c:\A\host.DWG give the same key.
            string rootFull = Path.GetFullPath(db.Filename);
            string rootDir = Path.GetDirectoryName(rootFull) ?? Strings.w();
            string rootKey = Norm(rootFull);

            // ---------- 1. current xrefs attached in this drawing ----------
            var attached = new List<XrefEntry>();
            // Snapshot of the drawing's own xref block records and their status at the start. It
            // feeds the unresolved list, the name-to-id lookup used for unloading, the selection
            // rows and the final before/after comparison.
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt) {
                    var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Attached and overlaid records are both kept. Whether a record is an overlay
                    // is recorded later for each edge by ScanRefs.
                    if (btr.IsFromExternalReference || btr.IsFromOverlayReference) {
                        attached.Add(new XrefEntry {
                            Id = id,
                            Name = btr.Name,
                            RawPath = btr.PathName ?? Strings.w(),
                            Status = btr.XrefStatus
                        });
                    }
                }
                tr.Commit();
            }

            // ---------- 2. build the recursive reference graph ----------
            var nodes = new Dictionary<string, XrefNode>();
            var allEdges = new List<XrefEdge>();
            // Set when at least one new target was skipped because of MaxFiles.
            bool truncated = false;

            try {
                var root = new XrefNode {
                    Key = rootKey,
                    FullPath = rootFull,
                    FileName = Path.GetFileName(rootFull)
                };
                nodes[rootKey] = root;
                // The root is scanned from the open database rather than from disk. Its edges are
                // flagged IsRoot, so the repeat check later ignores them.
                root.Edges.AddRange(ScanRefs(db, rootFull, rootDir, true));
                allEdges.AddRange(root.Edges);

                var fq = new Queue<XrefNode>();
                fq.Enqueue(root);
                // Breadth-first walk. Each newly seen target gets its node before it is scanned,
                // so a file reached along several paths, or through a cycle, is read only once.
                // Edges to missing files are skipped here and receive placeholder nodes after the
                // walk.
                while (fq.Count > 0) {
                    XrefNode f = fq.Dequeue();
                    foreach (XrefEdge e in f.Edges) {
                        if (e.Missing)
                            continue;
                        if (nodes.ContainsKey(e.TargetKey))
                            continue; // already known, so scanned only once
                        // At the cap, the edge stays in its host's list but gets no node. Every
                        // later pass treats it as a leaf, because a lookup by its key finds
                        // nothing.
                        if (nodes.Count >= MaxFiles) {
                            truncated = true;
                            continue;
                        }
                        var fn = new XrefNode {
                            Key = e.TargetKey,
                            FullPath = e.TargetPath,
                            FileName = Path.GetFileName(e.TargetPath)
                        };
                        nodes[e.TargetKey] = fn;
                        // A file that exists but cannot be read keeps its node, with no edges and
                        // the exception text in ReadError. It is still enqueued, but contributes
                        // nothing when it is dequeued.
                        try {
                            fn.Edges.AddRange(ScanRefs(e.TargetPath));
                            allEdges.AddRange(fn.Edges);
                        } catch (System.Exception ex) {
                            fn.ReadError = ex.Message;
                        }
                        fq.Enqueue(fn);
                    }
                }

                // add a placeholder node for each file an edge could not locate
                foreach (XrefEdge e in allEdges) {
                    if (!e.Missing)
                        continue;
                    // Missing targets whose trimmed, upper-cased raw paths match share one key, so
                    // one placeholder stands for all of them. Its name comes from the raw path,
                    // because there is no resolved path.
                    if (!nodes.ContainsKey(e.TargetKey)) {
                        nodes[e.TargetKey] = new XrefNode {
                            Key = e.TargetKey,
                            Missing = true,
                            FileName = BaseName(e.RawPath)
                        };
                    }
                }
            } catch (System.Exception scanEx) {
                // Errors in nested files are caught per file above. Anything else, such as a
                // failure while scanning the root, ends the command before anything is reported or
                // changed.
                ed.WriteMessage(Strings.qX() + scanEx.Message);
                return;
            }

            // ---------- 3. detect self references and loops ----------
            var gray = new HashSet<string>();
            var black = new HashSet<string>();
            // Only nodes reachable from the root through found, non-overlay edges are visited, so
            // loops that exist only through overlays are not flagged.
            DetectCycles(rootKey);

            // Files the host attaches directly, excluding overlays and missing files. A nested,
            // non-overlay attachment of one of them anywhere in the graph is flagged as a repeat.
            // For example, if the host attaches A and B and A attaches B, the A-to-B edge is
            // flagged and the host's own edges are not.
            var directTargets = new HashSet<string>();
            foreach (XrefEdge e in nodes[rootKey].Edges) {
                if (e.Overlay || e.Missing)
                    continue;
                directTargets.Add(e.TargetKey);
            }
            foreach (XrefNode f in nodes.Values) {
                foreach (XrefEdge e in f.Edges) {
                    if (e.IsRoot || e.Overlay || e.Missing)
                        continue;
                    if (directTargets.Contains(e.TargetKey))
                        MarkOffending(e, Strings.qx());
                }
            }

            // Placeholders count as missing. Found files, including unreadable or capped-out ones
            // that have nodes, count as nodes.
            int nodeCount = nodes.Values.Count(n => !n.Missing);
            int missCount = nodes.Values.Count(n => n.Missing);
            // Offending edges are classified by which reason text their Reason contains. An edge
            // that was flagged for both reasons counts in both totals.
            int loopEdgeCount = allEdges.Count(e => e.Offending && e.Reason.Contains(Strings.rp()));
            int repeatEdgeCount = allEdges.Count(e => e.Offending && e.Reason.Contains(Strings.qx()));

            // ---------- 4. report ----------
            var rsb = new StringBuilder();
            string summary = Strings.qY() + Path.GetFileName(rootFull) + Strings.qy() + nodeCount + Strings.qZ() + allEdges.Count + Strings.qz();
            string missPart = missCount <= 0 ? Strings.w() : Strings.u() + missCount + Strings.RA();
            string truncPart = !truncated ? Strings.w() : Strings.Ra() + MaxFiles + Strings.RB() + MaxFiles + Strings.od();
            rsb.Append(summary + missPart + truncPart);
            rsb.Append(Strings.aP() + Path.GetFileName(rootFull));

            // printed holds files already expanded anywhere in the tree, so each subtree is
            // printed once. onPath holds the chain from the root to the current line, so a
            // reference back up the chain is tagged instead of recursing forever.
            var printed = new HashSet<string> { rootKey };
            var onPath = new HashSet<string> { rootKey };
            PrintNode(rootKey, Strings.w());

            // attached xrefs in this drawing whose file cannot be found
            List<XrefEntry> unresolved = attached.Where(t => t.Status == XrefStatus.FileNotFound || t.Status == XrefStatus.Unresolved).ToList();
            // Lists attached xrefs whose status at the start was FileNotFound or Unresolved, with
            // their names and statuses.
            if (unresolved.Count > 0) {
                rsb.Append(Strings.Rb() + unresolved.Count + Strings.RC()
                    + string.Join(Strings.Rc(), unresolved.Select(t => t.Name + Strings.oL() + Describe(t.Status) + Strings.v())));
            }

            // There are three outcomes: no references at all, references with no findings, or a
            // numbered list of every offending edge in scan order, with its host file name, xref
            // name and reasons.
            if (allEdges.Count == 0) {
                rsb.Append(Strings.RD());
            } else if (loopEdgeCount == 0 && repeatEdgeCount == 0) {
                rsb.Append(Strings.Rd());
            } else {
                rsb.Append(Strings.RE() + loopEdgeCount + Strings.Re() + repeatEdgeCount + Strings.RF());
                int shown = 0;
                foreach (XrefEdge e in allEdges.Where(x => x.Offending)) {
                    shown++;
                    rsb.Append(Strings.Rf() + shown + Strings.RG() + Path.GetFileName(e.HostPath) + Strings.qy() + e.XrefName + Strings.oL() + e.Reason + Strings.v());
                }
            }
            ed.WriteMessage(rsb.ToString());

            // With no references there is nothing to restore, bind or detach, so the command ends
            // after the report.
            if (allEdges.Count == 0)
                return;

            // ---------- 5. candidates: referenced files whose backup still holds the original attachment ----------
            List<string> candidates = new List<string>();
            // A referenced file, other than the host and not missing, becomes a restore candidate
            // when a backup exists beside it (its path plus a fixed suffix) and
            // OverlaySwitchedSinceBackup reports a change. If either file cannot be read, that
            // file is silently skipped.
            foreach (XrefNode f in nodes.Values) {
                if (f.Missing || string.IsNullOrEmpty(f.FullPath))
                    continue;
                if (f.Key == rootKey)
                    continue;
                string backupPath = f.FullPath + Strings.Rg();
                if (!File.Exists(backupPath))
                    continue;
                try {
                    if (OverlaySwitchedSinceBackup(f.FullPath, backupPath))
                        candidates.Add(f.FullPath);
                } catch {
                }
            }

            // Stays null unless the user chooses to restore. HasCandidateInChain reads it and is
            // only called after it is set.
            HashSet<string> candKeys = null;
            if (candidates.Count > 0) {
                var csb = new StringBuilder(Strings.RH() + candidates.Count + Strings.Rh());
                foreach (string p in candidates) {
                    csb.Append(Strings.RI() + Path.GetFileName(p));
                }
                csb.Append(Strings.Ri());
                ed.WriteMessage(csb.ToString());

                PromptKeywordOptions ko = new PromptKeywordOptions(Strings.RJ());
                ko.Keywords.Add(Strings.Rj(), Strings.RK());
                ko.Keywords.Add(Strings.Rk(), Strings.RL());
                // The first keyword is the default. Any other choice skips the restore and goes on
                // to the bind and detach step.
                ko.Keywords.Default = Strings.Rj();
                PromptResult restoreChoice = ed.GetKeywords(ko);
                if (restoreChoice.Status != PromptStatus.OK)
                    return;

                if (restoreChoice.StringResult == Strings.Rj()) {
                    // ---------- 6. unload the affected xrefs, then restore the backups ----------
                    candKeys = new HashSet<string>(candidates.Select(Norm));
                    // Maps xref names to block ids case-insensitively. If two records share a
                    // name, the later one wins.
                    var attachedIds = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                    foreach (XrefEntry info in attached) {
                        attachedIds[info.Name] = info.Id;
                    }

                    var unloadXrefs = new ObjectIdCollection();
                    // A direct xref of the host is unloaded when its own file, or any file beneath
                    // it, is a candidate. It is matched back to its block id by xref name, and a
                    // name with no attached record is skipped.
                    foreach (XrefEdge e in nodes[rootKey].Edges) {
                        if (e.Missing)
                            continue;
                        if (!HasCandidateInChain(e.TargetKey))
                            continue;
                        if (!attachedIds.TryGetValue(e.XrefName, out ObjectId pid))
                            continue;
                        unloadXrefs.Add(pid);
                    }

                    if (unloadXrefs.Count > 0) {
                        try {
                            // An unload failure is reported but does not stop the file restore
                            // that follows.
                            using (doc.LockDocument())
                                db.UnloadXrefs(unloadXrefs);
                        } catch (System.Exception uex) {
                            ed.WriteMessage(Strings.Rl() + uex.Message);
                        }
                    }

                    int restoredCount = 0;
                    var restoreErrors = new List<string>();
                    // Each candidate is first renamed to a second suffix, replacing any earlier
                    // file of that name. The backup is then copied onto the original name. If the
                    // copy fails, the renamed file is moved back so the original stays in place.
                    // If the rename fails, the file is skipped and its error is collected.
                    foreach (string holder in candidates) {
                        string hbak = holder + Strings.RM();
                        try {
                            if (File.Exists(hbak))
                                File.Delete(hbak);
                            File.Move(holder, hbak);
                        } catch (System.Exception mex) {
                            restoreErrors.Add(Path.GetFileName(holder) + Strings.Rm() + mex.Message + Strings.v());
                            continue;
                        }
                        try {
                            File.Copy(holder + Strings.Rg(), holder, true);
                            restoredCount++;
                        } catch (System.Exception cex) {
                            try {
                                File.Move(hbak, holder);
                            } catch {
                            }
                            restoreErrors.Add(Path.GetFileName(holder) + Strings.RN() + cex.Message + Strings.v());
                        }
                    }

                    ed.WriteMessage(Strings.Rn() + restoredCount + Strings.RO() + (restoredCount > 0 ? Strings.Ro() : Strings.w()) + (restoreErrors.Count > 0 ? Strings.RP() + string.Join(Strings.Rc(), restoreErrors) + Strings.Rp() : Strings.w()));

                    // The unloaded xrefs are reloaded whether or not any restore succeeded. Each
                    // one is then read back and counted when its status is Resolved or
                    // Unreferenced; otherwise it is listed with its status. Records that cannot be
                    // opened are neither counted nor listed.
                    if (unloadXrefs.Count > 0) {
                        try {
                            using (doc.LockDocument())
                                db.ReloadXrefs(unloadXrefs);
                        } catch {
                        }

                        int reloadedOk = 0;
                        var notReloaded = new List<string>();
                        using (Transaction tr = db.TransactionManager.StartTransaction()) {
                            foreach (ObjectId pid in unloadXrefs) {
                                try {
                                    var pbtr = (BlockTableRecord)tr.GetObject(pid, OpenMode.ForRead);
                                    if (pbtr.XrefStatus == XrefStatus.Resolved || pbtr.XrefStatus == XrefStatus.Unreferenced)
                                        reloadedOk++;
                                    else
                                        notReloaded.Add(pbtr.Name + Strings.oL() + Describe(pbtr.XrefStatus) + Strings.v());
                                } catch {
                                }
                            }
                            tr.Commit();
                        }
                        ed.WriteMessage(notReloaded.Count != 0
                            ? string.Format(Strings.RQ(), notReloaded.Count, string.Join(Strings.Rc(), notReloaded))
                            : Strings.Rq() + unloadXrefs.Count + Strings.RR() + reloadedOk + Strings.Rr());
                    }
                }
            }

            // With no attached xrefs in the drawing, there is nothing to bind or detach.
            if (attached.Count == 0) {
                ed.WriteMessage(Strings.RS());
                return;
            }

            // ask which attached xrefs to keep (bind); the rest are detached
            var direct = nodes[rootKey].Edges
                .GroupBy(e => e.XrefName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder(Strings.Rs() + attached.Count + Strings.RT());
            var rows = new List<(ObjectId Id, string Name, XrefStatus Status, string MissingPath, bool Bindable)>();
            // One numbered row per attached xref, in snapshot order. The host edge with the same
            // name (the first one, when names repeat) is used to find the first missing file below
            // it and to count its nested files. A row is bindable only when its status is Resolved
            // or Unloaded and nothing below it is missing.
            for (int i = 0; i < attached.Count; i++) {
                XrefEntry info = attached[i];
                string missingPath = null;
                int nested = 0;
                if (direct.TryGetValue(info.Name, out XrefEdge directEdge) && !directEdge.Missing) {
                    missingPath = FindMissing(directEdge.TargetKey, new HashSet<string> { directEdge.TargetKey });
                    nested = CountDescendants(directEdge.TargetKey);
                }

                bool bindable = (info.Status == XrefStatus.Resolved || info.Status == XrefStatus.Unloaded) && missingPath == null;
                string stat = info.Status == XrefStatus.Resolved ? Strings.Rt() : info.Status == XrefStatus.Unloaded ? Strings.RU() : Describe(info.Status);
                string line = Strings.Rf() + (i + 1) + Strings.RG() + info.Name + Strings.oL() + stat;
                string nestedPart = nested <= 0 ? Strings.w() : Strings.Ru() + nested + Strings.RV();
                sb.Append(line + nestedPart + (missingPath != null ? Strings.Rv() + BaseName(missingPath) : Strings.w()) + Strings.v());

                rows.Add((info.Id, info.Name, info.Status, missingPath, bindable));
            }
            ed.WriteMessage(sb.ToString());

            // The reply picks the rows to keep by 1-based numbers and ranges. An empty reply keeps
            // all rows, and either of two keywords detaches all of them.
            PromptStringOptions pso = new PromptStringOptions(Strings.RW());
            pso.AllowSpaces = false;
            pso.UseDefaultValue = false;
            PromptResult pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK)
                return;
            var sel = new HashSet<int>();
            string raw = (pr.StringResult ?? Strings.w()).Trim();
            bool detachAll = raw == Strings.Rw() || raw == Strings.RX();
            if (!detachAll) {
                if (raw.Length == 0) {
                    for (int k = 0; k < rows.Count; k++)
                        sel.Add(k + 1);
                } else {
                    bool okInput = true;
                    // Numbers are separated by commas, spaces or semicolons, in ASCII or
                    // full-width form, or by an ideographic comma. A range is a-b with an ASCII or
                    // full-width hyphen. For example, with 6 rows, "1,3-5" selects {1,3,4,5}. A
                    // reply such as "5-3", "0" or "7" makes the whole reply invalid, and the
                    // command stops with nothing changed.
                    foreach (string chunk in raw.Split(new[] { ',', '，', ' ', ';', '；', '、' }, StringSplitOptions.RemoveEmptyEntries)) {
                        if (chunk.Contains('-') || chunk.Contains('－')) {
                            string[] rg = chunk.Split(new[] { '-', '－' });
                            if (rg.Length == 2 && int.TryParse(rg[0], out int ra) && int.TryParse(rg[1], out int rb) && ra >= 1 && rb >= ra && rb <= rows.Count) {
                                for (int q = ra; q <= rb; q++)
                                    sel.Add(q);
                            } else {
                                okInput = false;
                            }
                        } else if (int.TryParse(chunk, out int rc) && rc >= 1 && rc <= rows.Count) {
                            sel.Add(rc);
                        } else {
                            okInput = false;
                        }
                    }
                    if (!okInput) {
                        ed.WriteMessage(Strings.Rx());
                        return;
                    }
                }
            }

            // The set holds each number once, so the row count minus the selection size is the
            // number of rows to detach. For example, 6 rows with {1,3,4,5} gives 2. Confirmation
            // is asked only when something will be detached, and any answer other than the default
            // keyword aborts.
            int detachCount = detachAll ? rows.Count : rows.Count - sel.Count;
            if (detachCount > 0) {
                PromptKeywordOptions pko2 = new PromptKeywordOptions(Strings.RY() + sel.Count + Strings.Ry() + detachCount + Strings.RZ());
                pko2.Keywords.Add(Strings.Rz(), Strings.rA());
                pko2.Keywords.Add(Strings.ra(), Strings.rB());
                pko2.Keywords.Default = Strings.Rz();
                PromptResult pr2 = ed.GetKeywords(pko2);
                if (pr2.Status != PromptStatus.OK || pr2.StringResult != Strings.Rz()) {
                    ed.WriteMessage(Strings.rb());
                    return;
                }
            }

            // ---------- 7. repair: bind the selected xrefs, detach the others ----------
            int boundCount = 0;
            // All edits run under a document lock. An exception that escapes this block is
            // reported and ends the command before the final summary.
            try {
                using (doc.LockDocument()) {
                    var toBind = new List<(ObjectId id, string name)>();
                    var toDetach = new List<(ObjectId id, string name)>();
                    var toReload = new List<(ObjectId id, string name)>();
                    var editErrs = new List<string>();
                    // Maps xref names back to their 1-based row numbers, so the live block table
                    // can be matched against the selection.
                    var nameToIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int q = 0; q < rows.Count; q++)
                        nameToIdx[rows[q].Name] = q + 1;

                    using (Transaction tr = db.TransactionManager.StartTransaction()) {
                        // The live block table is read again instead of using the snapshot. A
                        // record whose name is not a row, or whose row is not selected, is
                        // detached. A selected record is sorted by its current status: Resolved is
                        // bound, Unreferenced is detached, Unloaded is reloaded first, and any
                        // other status is reported and left in place.
                        foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)) {
                            BlockTableRecord btr;
                            try {
                                btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                            } catch {
                                continue;
                            }
                            if (!(btr.IsFromExternalReference || btr.IsFromOverlayReference))
                                continue;
                            if (detachAll || !nameToIdx.TryGetValue(btr.Name, out int anIdx) || !sel.Contains(anIdx)) {
                                toDetach.Add((id, btr.Name));
                                continue;
                            }
                            switch (btr.XrefStatus) {
                            case XrefStatus.Resolved:
                                toBind.Add((id, btr.Name));
                                break;
                            case XrefStatus.Unreferenced:
                                toDetach.Add((id, btr.Name));
                                break;
                            case XrefStatus.Unloaded:
                                toReload.Add((id, btr.Name));
                                break;
                            default:
                                editErrs.Add(btr.Name + Strings.oL() + Describe(btr.XrefStatus) + Strings.v());
                                break;
                            }
                        }
                        tr.Commit();
                    }

                    // Reload exceptions are ignored. Each record is then read back, and only those
                    // now Resolved move on to binding; the others are reported with their status.
                    if (toReload.Count > 0) {
                        var reloadIds = new ObjectIdCollection();
                        foreach ((ObjectId id, string name) in toReload) reloadIds.Add(id);
                        try {
                            db.ReloadXrefs(reloadIds);
                        } catch {
                        }
                        using (Transaction tr = db.TransactionManager.StartTransaction()) {
                            foreach ((ObjectId id, string name) in toReload) {
                                BlockTableRecord reloaded;
                                try {
                                    reloaded = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                                } catch {
                                    continue;
                                }
                                if (reloaded.XrefStatus == XrefStatus.Resolved)
                                    toBind.Add((id, name));
                                else
                                    editErrs.Add(name + Strings.rC() + Describe(reloaded.XrefStatus) + Strings.v());
                            }
                            tr.Commit();
                        }

                        // reloading may pull in unknown nested xrefs whose files cannot be found
                        var knownNames = new HashSet<string>(attached.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
                        // An xref record whose name was not in the starting snapshot and whose
                        // status is FileNotFound or Unresolved is detached. Detach failures are
                        // skipped silently, and only successes are counted.
                        var strays = new List<ObjectId>();
                        using (Transaction tr = db.TransactionManager.StartTransaction()) {
                            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)) {
                                BlockTableRecord btr;
                                try {
                                    btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                                } catch {
                                    continue;
                                }
                                if (!(btr.IsFromExternalReference || btr.IsFromOverlayReference))
                                    continue;
                                if (knownNames.Contains(btr.Name))
                                    continue;
                                if (btr.XrefStatus == XrefStatus.FileNotFound || btr.XrefStatus == XrefStatus.Unresolved)
                                    strays.Add(id);
                            }
                            tr.Commit();
                        }
                        int strayDetached = 0;
                        foreach (ObjectId sid in strays) {
                            try {
                                db.DetachXref(sid);
                                strayDetached++;
                            } catch {
                            }
                        }
                        if (strayDetached > 0)
                            ed.WriteMessage(Strings.rc() + strayDetached + Strings.rD());
                    }

                    int bound = 0;
                    var stillXref = new List<string>();
                    // Before binding, the missing-file search is repeated against the scan graph
                    // rather than the live database, and an xref with a missing file below it is
                    // reported instead of bound. The false argument asks BindXrefs to bind rather
                    // than insert. Exceptions from the bind are ignored; success is judged by
                    // reopening the record. If the record is gone or is no longer an xref, it
                    // counts as bound; otherwise it is listed as still attached.
                    foreach ((ObjectId id, string name) in toBind) {
                        string missingPath = null;
                        if (direct.TryGetValue(name, out XrefEdge de) && !de.Missing)
                            missingPath = FindMissing(de.TargetKey, new HashSet<string> { de.TargetKey });
                        if (missingPath != null) {
                            editErrs.Add(name + Strings.rd() + BaseName(missingPath) + Strings.rE());
                            continue;
                        }
                        try {
                            var bindIds = new ObjectIdCollection();
                            bindIds.Add(id);
                            db.BindXrefs(bindIds, false);
                        } catch {
                        }
                        bool stillAttached;
                        using (Transaction btx = db.TransactionManager.StartTransaction()) {
                            BlockTableRecord after = null;
                            try {
                                after = (BlockTableRecord)btx.GetObject(id, OpenMode.ForRead);
                            } catch {
                            }
                            stillAttached = after != null && (after.IsFromExternalReference || after.IsFromOverlayReference);
                            btx.Commit();
                        }
                        if (stillAttached)
                            stillXref.Add(name);
                        else
                            bound++;
                    }
                    boundCount = bound;

                    if (toBind.Count == 0)
                        ed.WriteMessage(Strings.re());
                    else
                        ed.WriteMessage(Strings.rF() + bound + Strings.rf());
                    if (stillXref.Count > 0)
                        ed.WriteMessage(string.Format(Strings.rG(), stillXref.Count, string.Join(Strings.Rc(), stillXref)));

                    // The records to detach are first unloaded together, then detached one at a
                    // time, so a failure is reported by name without stopping the rest.
                    if (toDetach.Count > 0) {
                        var detachIds = new ObjectIdCollection();
                        foreach ((ObjectId id, string name) in toDetach) detachIds.Add(id);
                        try {
                            db.UnloadXrefs(detachIds);
                        } catch {
                        }
                        int detached = 0;
                        foreach ((ObjectId id, string name) in toDetach) {
                            try {
                                db.DetachXref(id);
                                detached++;
                            } catch {
                                editErrs.Add(name + Strings.rH());
                            }
                        }
                        ed.WriteMessage(Strings.rh() + detached + Strings.rI());
                    }
                    if (editErrs.Count > 0)
                        ed.WriteMessage(Strings.rg() + string.Join(Strings.Rc(), editErrs));
                }
            } catch (System.Exception ex) {
                ed.WriteMessage(Strings.ri() + ex.Message + Strings.rJ());
                return;
            }

            // ---------- 8. final state compared with the original one ----------
            var origStatus = new Dictionary<string, XrefStatus>(StringComparer.OrdinalIgnoreCase);
            foreach (XrefEntry a in attached) {
                origStatus[a.Name] = a.Status;
            }
            int total = 0;
            var lines = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)) {
                    BlockTableRecord btr;
                    try {
                        btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    } catch {
                        continue;
                    }
                    if (!(btr.IsFromExternalReference || btr.IsFromOverlayReference))
                        continue;
                    total++;
                    string arrow;
                    if (origStatus.TryGetValue(btr.Name, out XrefStatus os))
                        arrow = btr.XrefStatus == os ? Strings.rj() : Describe(os) + Strings.ac() + Describe(btr.XrefStatus);
                    else
                        arrow = Strings.rK();
                    lines.Add(btr.Name + Strings.qy() + Describe(btr.XrefStatus) + Strings.oL() + arrow + Strings.v());
                }
                tr.Commit();
            }
            if (total == 0) {
                if (boundCount > 0)
                    ed.WriteMessage(Strings.rk());
                else
                    ed.WriteMessage(Strings.rL());
            } else {
                var ssb = new StringBuilder(Strings.rl() + total + Strings.rM());
                foreach (string l in lines) {
                    ssb.Append(Strings.RI() + l);
                }
                ssb.Append(Strings.rm());
                ed.WriteMessage(ssb.ToString());
            }

            ed.Regen();

            // Depth-first search from key over found, non-overlay edges. An edge whose target is
            // gray points back into the current path and so closes a loop; a file that attaches
            // itself is gray at once. Black targets are finished and are not revisited. For
            // example, root to A to B to A marks only the B-to-A edge. Keys without a node return
            // immediately, and recursion depth grows with the longest chain.
            void DetectCycles(string key) {
                if (!nodes.TryGetValue(key, out XrefNode node))
                    return;
                gray.Add(key);
                foreach (XrefEdge edge in node.Edges) {
                    if (edge.Overlay || edge.Missing)
                        continue;
                    if (gray.Contains(edge.TargetKey))
                        MarkOffending(edge, Strings.rp());
                    else if (!black.Contains(edge.TargetKey))
                        DetectCycles(edge.TargetKey);
                }
                gray.Remove(key);
                black.Add(key);
            }

            // Depth-first search for the first missing edge reachable from key, returning that
            // edge's raw path, or null when there is none. The caller must put key in seen
            // beforehand. seen is shared across the whole search, so each file is expanded once
            // even through cycles. Unlike DetectCycles, this search also follows overlay edges.
            string FindMissing(string key, HashSet<string> seen) {
                if (!nodes.TryGetValue(key, out XrefNode node))
                    return null;
                foreach (XrefEdge edge in node.Edges) {
                    if (edge.Missing)
                        return edge.RawPath;
                    if (seen.Add(edge.TargetKey)) {
                        string found = FindMissing(edge.TargetKey, seen);
                        if (found != null)
                            return found;
                    }
                }
                return null;
            }

            // Appends one tree line per edge of key's node, in stored order. The branch glyph and
            // the child indent depend on whether the edge is the last of its siblings. A missing
            // edge shows its raw path and stops there. A target already on the current path gets
            // one suffix, a target printed elsewhere gets another, and an unseen target is
            // expanded recursively, with onPath updated around the call.
            void PrintNode(string key, string indent) {
                if (!nodes.TryGetValue(key, out XrefNode node))
                    return;
                List<XrefEdge> edges = node.Edges;
                for (int pos = 0; pos < edges.Count; pos++) {
                    XrefEdge edge = edges[pos];
                    bool last = pos == edges.Count - 1;
                    string branch = last ? Strings.rq() : Strings.rQ();
                    string childIndent = indent + (last ? Strings.rr() : Strings.rR());
                    string kind = edge.Overlay ? Strings.rs() : Strings.rS();
                    if (edge.Missing) {
                        rsb.Append(Strings.aP() + indent + branch + edge.XrefName + Strings.oL() + kind + Strings.rT() + edge.RawPath);
                        continue;
                    }
                    // A target past the MaxFiles cap has no node: it is listed by its xref name and not expanded.
                    nodes.TryGetValue(edge.TargetKey, out XrefNode target);
                    string label = string.IsNullOrEmpty(target?.FileName) ? edge.XrefName : target.FileName;
                    string flag = edge.Offending ? Strings.fv() + edge.Reason + Strings.rt() : Strings.w();
                    if (!string.IsNullOrEmpty(target?.ReadError))
                        flag += Strings.rU();
                    string head = Strings.aP() + indent + branch + label + Strings.oL() + kind + Strings.v() + flag;
                    if (onPath.Contains(edge.TargetKey)) {
                        rsb.Append(head + Strings.ru());
                    } else if (printed.Contains(edge.TargetKey)) {
                        rsb.Append(head + Strings.rV());
                    } else {
                        rsb.Append(head);
                        printed.Add(edge.TargetKey);
                        onPath.Add(edge.TargetKey);
                        PrintNode(edge.TargetKey, childIndent);
                        onPath.Remove(edge.TargetKey);
                    }
                }
            }

            // Counts the distinct found files reachable below key, not counting key itself, using
            // an explicit stack. Capped targets are counted but not expanded. For example, A to B,
            // A to C and B to C gives 2: both B and C are counted when A is popped, and C is
            // already seen when B is popped.
            int CountDescendants(string key) {
                var seen = new HashSet<string> { key };
                var stack = new Stack<string>();
                stack.Push(key);
                int count = 0;
                while (stack.Count > 0) {
                    if (!nodes.TryGetValue(stack.Pop(), out XrefNode node))
                        continue;
                    foreach (XrefEdge edge in node.Edges) {
                        if (!edge.Missing && seen.Add(edge.TargetKey)) {
                            count++;
                            stack.Push(edge.TargetKey);
                        }
                    }
                }
                return count;
            }

            // Breadth-first search that checks key itself first and then every found file below it
            // against candKeys. It returns true on the first match. It relies on candKeys having
            // been set.
            bool HasCandidateInChain(string key) {
                var seen = new HashSet<string> { key };
                var pending = new Queue<string>();
                pending.Enqueue(key);
                while (pending.Count > 0) {
                    string current = pending.Dequeue();
                    if (candKeys.Contains(current))
                        return true;
                    if (!nodes.TryGetValue(current, out XrefNode node))
                        continue;
                    foreach (XrefEdge edge in node.Edges) {
                        if (!edge.Missing && seen.Add(edge.TargetKey))
                            pending.Enqueue(edge.TargetKey);
                    }
                }
                return false;
            }
        }

        /// <summary>True when an xref overlaid in the file was attached in its backup copy.</summary>
        private static bool OverlaySwitchedSinceBackup(string path, string backupPath) {
            Dictionary<string, bool> current = ReadAllRefs(path);
            Dictionary<string, bool> backup = ReadAllRefs(backupPath);
            foreach (KeyValuePair<string, bool> pair in current) {
                if (pair.Value && backup.TryGetValue(pair.Key, out bool wasOverlay) && !wasOverlay)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the file into a side database that has no document, opening it in a mode that
        /// shares the file with other readers. Each xref block name is mapped to whether it is an
        /// overlay, and records that fail to open are skipped. The database is disposed when the
        /// method returns.
        /// </summary>
        private static Dictionary<string, bool> ReadAllRefs(string path) {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            using (var db2 = new Database(false, true)) {
                db2.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                using (Transaction ltr = db2.TransactionManager.StartTransaction()) {
                    foreach (ObjectId id in (BlockTable)ltr.GetObject(db2.BlockTableId, OpenMode.ForRead)) {
                        BlockTableRecord btr;
                        try {
                            btr = (BlockTableRecord)ltr.GetObject(id, OpenMode.ForRead);
                        } catch {
                            continue;
                        }

                        if (btr.IsFromExternalReference || btr.IsFromOverlayReference)
                            result[btr.Name] = btr.IsFromOverlayReference;
                    }

                    ltr.Commit();
                    return result;
                }
            }
        }

        /// <summary>Collect outgoing references in a DWG file.</summary>
        private static List<XrefEdge> ScanRefs(string path) {
            using (var d2 = new Database(false, true)) {
                d2.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                using (Transaction tr = d2.TransactionManager.StartTransaction()) {
                    List<XrefEdge> edges = ScanRefs(d2, tr, path, Path.GetDirectoryName(path) ?? Strings.w(), false);
                    tr.Commit();
                    return edges;
                }
            }
        }

        /// <summary>
        /// Scans a database that is already open, such as the active drawing, inside its own
        /// transaction.
        /// </summary>
        private static List<XrefEdge> ScanRefs(Database db, string hostPath, string hostDir, bool rootEdges) {
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                List<XrefEdge> list = ScanRefs(db, tr, hostPath, hostDir, rootEdges);
                tr.Commit();
                return list;
            }
        }

        /// <summary>
        /// Turns each xref block record into an edge from hostPath. A record that fails to open, or
        /// whose flags or path cannot be read, is skipped. A resolved target is keyed with Norm. An
        /// unresolved one is flagged Missing and keyed by a fixed prefix plus its trimmed,
        /// upper-cased raw path, so identical raw paths share a key.
        /// </summary>
        private static List<XrefEdge> ScanRefs(Database db, Transaction tr, string hostPath, string hostDir, bool rootEdges) {
            var list = new List<XrefEdge>();
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)) {
                BlockTableRecord btr;
                try {
                    btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                } catch {
                    continue;
                }

                bool isXref = false;
                bool isOverlay = false;
                string rawPath = Strings.w();
                try {
                    isOverlay = btr.IsFromOverlayReference;
                    isXref = isOverlay || btr.IsFromExternalReference;
                    if (isXref)
                        rawPath = btr.PathName ?? Strings.w();
                } catch {
                    continue;
                }

                if (!isXref)
                    continue;

                var edge = new XrefEdge {
                    HostPath = hostPath,
                    HostDir = hostDir,
                    XrefName = btr.Name,
                    RawPath = rawPath,
                    Overlay = isOverlay,
                    IsRoot = rootEdges
                };
                string resolved = ResolvePath(rawPath, hostDir);
                if (resolved != null) {
                    edge.TargetPath = resolved;
                    edge.TargetKey = Norm(resolved);
                } else {
                    edge.Missing = true;
                    edge.TargetKey = Strings.rN() + rawPath.Trim().ToUpperInvariant();
                }
                list.Add(edge);
            }
            return list;
        }

        /// <summary>
        /// Reasons build up without duplicates. The first reason is stored, a different later
        /// reason is appended after a separator, and a reason already contained in Reason is
        /// ignored.
        /// </summary>
        private static void MarkOffending(XrefEdge e, string why) {
            e.Offending = true;
            if (string.IsNullOrEmpty(e.Reason))
                e.Reason = why;
            else if (!e.Reason.Contains(why))
                e.Reason = e.Reason + Strings.rn() + why;
        }

        /// <summary>
        /// Maps five statuses to fixed texts and falls back to the enum name for any other status.
        /// </summary>
        private static string Describe(XrefStatus status) {
            switch (status) {
            case XrefStatus.Resolved:
                return Strings.Rt();
            case XrefStatus.Unloaded:
                return Strings.RU();
            case XrefStatus.Unreferenced:
                return Strings.rO();
            case XrefStatus.FileNotFound:
                return Strings.ro();
            case XrefStatus.Unresolved:
                return Strings.rP();
            default:
                return status.ToString();
            }
        }

        /// <summary>
        /// Gives a full path upper-cased with invariant rules, used as a case-insensitive key for
        /// files in the graph.
        /// </summary>
        private static string Norm(string path) {
            return Path.GetFullPath(path).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the file-name part of a trimmed path. If that throws, the input is returned
        /// unchanged.
        /// </summary>
        private static string BaseName(string path) {
            try {
                return Path.GetFileName(path.Trim());
            } catch {
                return path;
            }
        }

        /// <summary>
        /// Tries three locations in order and returns the first that exists, as a full path: the
        /// path itself if it is rooted, the path relative to the host's directory, then only its
        /// file name in the host's directory. For example, raw ..\x\a.dwg under host directory
        /// C:\p\q tries C:\p\x\a.dwg, then C:\p\q\a.dwg. Surrounding spaces and quotes are stripped
        /// first. Blank input, invalid paths or no match give null.
        /// </summary>
        private static string ResolvePath(string rawPath, string hostDir) {
            if (string.IsNullOrWhiteSpace(rawPath))
                return null;
            string p = rawPath.Trim().Trim('"');
            try {
                if (Path.IsPathRooted(p) && File.Exists(p))
                    return Path.GetFullPath(p);
                string combined = Path.Combine(hostDir, p);
                if (File.Exists(combined))
                    return Path.GetFullPath(combined);
                string sameDir = Path.Combine(hostDir, Path.GetFileName(p));
                if (File.Exists(sameDir))
                    return Path.GetFullPath(sameDir);
            } catch {
            }
            return null;
        }

        /// <summary>
        /// One xref record in a host file. TargetKey links the edge to the nodes dictionary, and
        /// TargetPath is set only when the target resolved. IsRoot marks edges from the open
        /// drawing. Offending and Reason are set by the loop and repeat checks.
        /// </summary>
        private sealed class XrefEdge {
            public string HostPath = Strings.w();
            public string HostDir = Strings.w();
            public string XrefName = Strings.w();
            public string RawPath = Strings.w();
            public bool Overlay;
            public bool Missing;
            public string TargetKey = Strings.w();
            public string TargetPath = Strings.w();
            public bool IsRoot;
            public bool Offending;
            public string Reason = Strings.w();
        }

        /// <summary>
        /// One file in the graph, with Edges holding its outgoing xrefs in block table order.
        /// Missing marks a placeholder that has no path and no edges. ReadError marks a file that
        /// exists but could not be scanned.
        /// </summary>
        private sealed class XrefNode {
            public string Key = Strings.w();
            public string FullPath = Strings.w();
            public string FileName = Strings.w();
            public bool Missing;
            public string ReadError = Strings.w();
            public readonly List<XrefEdge> Edges = new List<XrefEdge>();
        }

        /// <summary>
        /// Snapshot of one xref record of the open drawing, taken at command start. Its Status is
        /// the baseline for the final comparison.
        /// </summary>
        private sealed class XrefEntry {
            public ObjectId Id;
            public string Name = Strings.w();
            public string RawPath = Strings.w();
            public XrefStatus Status;
        }
    }
}
