// Stand-in for the DWG file format: the stand-in's drawings are JSON text files (any extension,
// normally .dwg so that searches for *.dwg find them). Read by Database.ReadDwgFile and
// DocumentManager.Open. Every part is optional:
// {
//   "layers":  [ { "name": "TITLE", "locked": false } ],
//   "blocks":  [ { "name": "A3FRAME", "entities": [ ...entities... ] } ],
//   "xrefs":   [ { "name": "base", "path": "base.dwg", "overlay": false, "unloaded": false } ],
//   "model":   [ ...entities... ],
//   "layouts": [ { "name": "Sheet1", "device": "DWG To PDF.pc3",
//                  "media": "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "styleSheet": "monochrome.ctb",
//                  "paperSize": [420, 297], "paperUnits": "Millimeters", "plotType": "Layout",
//                  "rotation": 0, "centered": false, "entities": [ ...entities... ] } ],
//   "current": "Sheet1"
// }
// Entities (all take "layer", "color" (ACI) and "handle" (hex, used to pick them at prompts)):
//   { "type": "text",     "text": "A-101", "at": [x, y], "height": 2.5, "rotation": 0 }   (degrees)
//   { "type": "mtext",    "text": "line1\\Pline2", "at": [x, y], "height": 2.5 }          (top-left)
//   { "type": "line",     "from": [x, y], "to": [x, y] }
//   { "type": "polyline", "points": [[x, y], ...], "closed": true, "elevation": 0 }
//   { "type": "circle",   "center": [x, y], "radius": 5 }
//   { "type": "insert",   "block": "A3FRAME", "at": [x, y], "scale": 1, "rotation": 0,
//                         "attributes": [ { "text": "A-101", "at": [x, y], "height": 3.5 } ] }
// Points may have a third value (z). Paper layouts without "layouts" default to one, Layout1.
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        public static void Read(Database db, string path)
        {
            JObject root;
            try { root = JObject.Parse(File.ReadAllText(path)); }
            catch (JsonException ex) { throw new InvalidDataException("eBadDwgHeader: not a drawing of the stand-in: " + ex.Message); }
            db.Reset();
            db.Filename = Path.GetFullPath(path);
            foreach (var h in root.SelectTokens("$..handle")) db.Reserved.Add(Handle(h));
            foreach (var l in Items(root, "layers"))
                db.Layers[(string)l["name"]] = new LayerInfo { Name = (string)l["name"], Locked = (bool?)l["locked"] ?? false };
            foreach (var b in Items(root, "blocks")) db.AddBlock((string)b["name"]);
            foreach (var x in Items(root, "xrefs"))
            {
                var btr = db.AddBlock((string)x["name"]);
                btr.PathName = (string)x["path"] ?? "";
                btr.IsFromOverlayReference = (bool?)x["overlay"] ?? false;
                btr.IsFromExternalReference = !btr.IsFromOverlayReference;
                btr.Unloaded = (bool?)x["unloaded"] ?? false;
            }
            foreach (var b in Items(root, "blocks")) AddEntities(db, db.BlockByName((string)b["name"]), b["entities"]);
            AddEntities(db, db.BlockByName(BlockTableRecord.ModelSpace), root["model"]);
            foreach (var lj in Items(root, "layouts"))
            {
                var layout = db.AddLayout((string)lj["name"], false);
                layout.PlotConfigurationName = (string)lj["device"] ?? "None";
                layout.CanonicalMediaName = (string)lj["media"] ?? "";
                layout.CurrentStyleSheet = (string)lj["styleSheet"] ?? "";
                layout.PlotPaperUnits = Enum<PlotPaperUnit>(lj["paperUnits"], PlotPaperUnit.Millimeters);
                double k = layout.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1;
                layout.PaperMm = lj["paperSize"] is JArray ps ? new Point2d((double)ps[0] * k, (double)ps[1] * k)
                    : PlotDevices.SizeMm(layout.CanonicalMediaName) ?? new Point2d(0, 0);
                layout.PlotType = Enum<PlotType>(lj["plotType"], PlotType.Layout);
                layout.PlotRotation = (PlotRotation)(((int?)lj["rotation"] ?? 0) / 90 % 4);
                layout.PlotCentered = (bool?)lj["centered"] ?? false;
                AddEntities(db, (BlockTableRecord)db.Find(layout.BlockTableRecordId.Handle), lj["entities"]);
            }
            if (!Items(root, "layouts").Any()) db.AddLayout("Layout1", false);
            db.CurrentLayoutName = db.LayoutByName((string)root["current"] ?? "Model").LayoutName;
            db.ResolveXrefs();
        }

        private static JToken[] Items(JObject o, string key) => o[key] is JArray a ? a.ToArray() : new JToken[0];

        private static long Handle(JToken h) => Convert.ToInt64((string)h, 16);

        private static T Enum<T>(JToken t, T fallback) where T : struct =>
            t == null ? fallback : (T)System.Enum.Parse(typeof(T), (string)t, true);

        private static Point3d P(JToken t, Point3d fallback = default) =>
            t is JArray a ? new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0) : fallback;

        private static double Deg(JToken t) => ((double?)t ?? 0) * Math.PI / 180;

        private static void AddEntities(Database db, BlockTableRecord btr, JToken list)
        {
            if (!(list is JArray items)) return;
            foreach (var j in items)
            {
                string type = (string)j["type"];
                Entity e;
                var attributes = new System.Collections.Generic.List<(AttributeReference Att, long Handle)>();
                switch (type)
                {
                    case "text": e = new DBText { TextString = (string)j["text"] ?? "", Position = P(j["at"]), Height = (double?)j["height"] ?? 2.5, Rotation = Deg(j["rotation"]) }; break;
                    case "mtext": e = new MText { Contents = (string)j["text"] ?? "", Location = P(j["at"]), TextHeight = (double?)j["height"] ?? 2.5, Rotation = Deg(j["rotation"]) }; break;
                    case "line": e = new Line { StartPoint = P(j["from"]), EndPoint = P(j["to"]) }; break;
                    case "polyline":
                        e = new Polyline { Vertices = ((JArray)j["points"]).Select(p => new Point2d((double)p[0], (double)p[1])).ToArray(), Closed = (bool?)j["closed"] ?? false, Elevation = (double?)j["elevation"] ?? 0 };
                        break;
                    case "circle": e = new Circle { Center = P(j["center"]), Radius = (double)j["radius"] }; break;
                    case "insert":
                        var def = db.BlockByName((string)j["block"]) ?? throw new InvalidDataException("eKeyNotFound: block " + j["block"]);
                        var br = new BlockReference(P(j["at"]), def.ObjectId) { Rotation = Deg(j["rotation"]), Scale = (double?)j["scale"] ?? 1 };
                        foreach (var a in j["attributes"] as JArray ?? new JArray())
                        {
                            var att = new AttributeReference { TextString = (string)a["text"] ?? "", Position = P(a["at"], br.Position), Height = (double?)a["height"] ?? 2.5, Rotation = Deg(a["rotation"]) };
                            Common(db, att, a);
                            attributes.Add((att, a["handle"] == null ? 0 : Handle(a["handle"])));
                        }
                        e = br;
                        break;
                    default: throw new InvalidDataException("eBadDwgFile: unknown entity type " + type);
                }
                Common(db, e, j);
                db.Add(e, btr.ObjectId, j["handle"] == null ? 0 : Handle(j["handle"]));
                btr.Items.Add(e.ObjectId);
                foreach (var (att, h) in attributes)
                {
                    db.Add(att, e.ObjectId, h);
                    ((BlockReference)e).AttributeCollection.Items.Add(att);
                }
            }
        }

        private static void Common(Database db, Entity e, JToken j)
        {
            string layer = (string)j["layer"] ?? "0";
            if (!db.Layers.ContainsKey(layer)) db.Layers[layer] = new LayerInfo { Name = layer };
            e.Layer = layer;
            e.ColorIndex = (int?)j["color"] ?? 256;
        }
    }
}
