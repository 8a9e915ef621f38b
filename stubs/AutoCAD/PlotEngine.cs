// Stand-in for Autodesk.AutoCAD.PlottingServices.PlotEngine: plots a validated layout to a PDF file
// (one page of the media's size per document) through iTextSharp, drawing the layout's lines,
// polylines, circles, texts and block references with the plot area, scale, centering and rotation
// of the validated settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using iTextSharp.text.pdf;

namespace Autodesk.AutoCAD.PlottingServices
{
    public sealed class PlotEngine : IDisposable
    {
        private const double Pt = 72 / 25.4;
        private bool _plotting;
        private PlotInfo _info;
        private string _file;
        private iTextSharp.text.Document _pdf;
        private PdfWriter _writer;

        public void BeginPlot(object plotProgressDialog, object parameters)
        {
            if (_plotting) throw new InvalidOperationException("eInvalidPlotState");
            _plotting = true;
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!_plotting || _info != null) throw new InvalidOperationException("eInvalidPlotState");
            if (!plotInfo.IsValidated) throw new InvalidOperationException("eInvalidPlotInfo: not validated");
            if (!plotToFile || string.IsNullOrEmpty(fileName)) throw new InvalidOperationException("eInvalidInput: the stand-in plots only to files");
            _info = plotInfo;
            _file = fileName;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            if (_info == null || _pdf != null) throw new InvalidOperationException("eInvalidPlotState");
            var paper = _info.ValidatedSettings.PaperMm;
            _pdf = new iTextSharp.text.Document(new iTextSharp.text.Rectangle((float)(paper.X * Pt), (float)(paper.Y * Pt)), 0, 0, 0, 0);
            _writer = PdfWriter.GetInstance(_pdf, new FileStream(_file, FileMode.Create));
            _pdf.Open();
            _writer.PageEmpty = false;
        }

        public void BeginGenerateGraphics(object parameters) { }

        /// <summary>Draws the layout onto the page.</summary>
        public void EndGenerateGraphics(object parameters)
        {
            var ps = _info.ValidatedSettings;
            var layout = (Layout)_info.Layout.Db.Find(_info.Layout.Handle);
            var space = (BlockTableRecord)layout.Db.Find(layout.BlockTableRecordId.Handle);
            new Sheet(ps, space, _writer.DirectContent).Draw();
        }

        public void EndPage(object parameters) { }

        public void EndDocument(object parameters)
        {
            _pdf?.Close();
            _pdf = null; _writer = null; _info = null;
        }

        public void EndPlot(object parameters)
        {
            EndDocument(null);
            _plotting = false;
        }

        public void Dispose() => EndPlot(null);

        /// <summary>Maps drawing coordinates onto the paper and draws entities.</summary>
        private sealed class Sheet
        {
            private readonly PlotSettings _ps;
            private readonly BlockTableRecord _space;
            private readonly PdfContentByte _cb;
            private readonly BaseFont _font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            private double _k, _ox, _oy, _ax, _ay;

            public Sheet(PlotSettings ps, BlockTableRecord space, PdfContentByte cb) { _ps = ps; _space = space; _cb = cb; }

            public void Draw()
            {
                double w = _ps.PaperMm.X, h = _ps.PaperMm.Y;
                bool turned = _ps.PlotRotation == PlotRotation.Degrees090 || _ps.PlotRotation == PlotRotation.Degrees270;
                double fw = turned ? h : w, fh = turned ? w : h; // paper as seen by the drawing
                Extents3d area;
                if (_ps.PlotType == PlotType.Layout) area = new Extents3d(new Point3d(0, 0, 0), new Point3d(w, h, 0));
                else if (_ps.PlotType == PlotType.Window) area = new Extents3d(new Point3d(_ps.PlotWindowArea.MinPoint.X, _ps.PlotWindowArea.MinPoint.Y, 0), new Point3d(_ps.PlotWindowArea.MaxPoint.X, _ps.PlotWindowArea.MaxPoint.Y, 0));
                else
                {
                    var boxes = new List<Point3d>();
                    foreach (var e in _space.Entities) { try { var x = e.GeometricExtents; boxes.Add(x.MinPoint); boxes.Add(x.MaxPoint); } catch { } }
                    if (boxes.Count == 0) return; // nothing to draw: an empty page
                    area = Extents3d.Of(boxes);
                }
                double aw = Math.Max(1e-9, area.MaxPoint.X - area.MinPoint.X), ah = Math.Max(1e-9, area.MaxPoint.Y - area.MinPoint.Y);
                bool fit = _ps.UseStandardScale && _ps.StdScaleType == StdScaleType.ScaleToFit;
                _k = fit ? Math.Min(fw / aw, fh / ah) : _ps.ScaleRatio * (_ps.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1);
                _ax = area.MinPoint.X; _ay = area.MinPoint.Y;
                _ox = _ps.PlotCentered ? (fw - aw * _k) / 2 : _ps.PlotOrigin.X;
                _oy = _ps.PlotCentered ? (fh - ah * _k) / 2 : _ps.PlotOrigin.Y;
                _cb.SetLineWidth(0.5f);
                foreach (var e in _space.Entities) DrawEntity(e, Matrix3d.Identity, 0);
            }

            /// <summary>Drawing point to page point (in PDF units).</summary>
            private (float X, float Y) Map(Point3d p)
            {
                double fx = _ox + (p.X - _ax) * _k, fy = _oy + (p.Y - _ay) * _k, w = _ps.PaperMm.X, h = _ps.PaperMm.Y;
                (double x, double y) = _ps.PlotRotation switch
                {
                    PlotRotation.Degrees090 => (w - fy, fx),
                    PlotRotation.Degrees180 => (w - fx, h - fy),
                    PlotRotation.Degrees270 => (fy, h - fx),
                    _ => (fx, fy),
                };
                return ((float)(x * Pt), (float)(y * Pt));
            }

            private void SetColor(Entity e)
            {
                int aci = e.ColorIndex >= 256 && e.Db != null && e.Db.Layers.TryGetValue(e.Layer, out var l) ? l.Color : e.ColorIndex;
                var rgb = _ps.CurrentStyleSheet.Equals("acad.ctb", StringComparison.OrdinalIgnoreCase) && aci >= 1 && aci <= 6
                    ? new[] { 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF }[aci - 1] : 0;
                _cb.SetRgbColorStroke(rgb >> 16, (rgb >> 8) & 255, rgb & 255);
                _cb.SetRgbColorFill(rgb >> 16, (rgb >> 8) & 255, rgb & 255);
            }

            private void Path(IList<Point3d> points, bool closed)
            {
                if (points.Count < 2) return;
                var p0 = Map(points[0]);
                _cb.MoveTo(p0.X, p0.Y);
                foreach (var p in points.Skip(1)) { var q = Map(p); _cb.LineTo(q.X, q.Y); }
                if (closed) _cb.ClosePath();
                _cb.Stroke();
            }

            private void Text(string text, Point3d at, double height, double rotation, Matrix3d m)
            {
                var p = Map(m.Apply(at));
                float size = (float)(height * m.ScaleX * _k * Pt);
                if (size <= 0 || string.IsNullOrWhiteSpace(text)) return;
                double deg = (rotation + m.Rotation) * 180 / Math.PI + (int)_ps.PlotRotation * 90;
                _cb.BeginText();
                _cb.SetFontAndSize(_font, size);
                _cb.ShowTextAligned(PdfContentByte.ALIGN_LEFT, text, p.X, p.Y, (float)deg);
                _cb.EndText();
            }

            private void DrawEntity(Entity e, Matrix3d m, int depth)
            {
                SetColor(e);
                switch (e)
                {
                    case Line l: Path(new[] { m.Apply(l.StartPoint), m.Apply(l.EndPoint) }, false); break;
                    case Polyline pl: Path(pl.Vertices.Select(v => m.Apply(new Point3d(v.X, v.Y, pl.Elevation))).ToList(), pl.Closed); break;
                    case Circle c:
                        Path(Enumerable.Range(0, 64).Select(i => m.Apply(new Point3d(c.Center.X + c.Radius * Math.Cos(i * Math.PI / 32), c.Center.Y + c.Radius * Math.Sin(i * Math.PI / 32), c.Center.Z))).ToList(), true);
                        break;
                    case DBText t: Text(t.TextString, t.Position, t.Height, t.Rotation, m); break;
                    case MText mt:
                        var lines = mt.Text.Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                            Text(lines[i], new Point3d(mt.Location.X, mt.Location.Y - (i + 1) * mt.TextHeight * 1.5, mt.Location.Z), mt.TextHeight, mt.Rotation, m);
                        break;
                    case BlockReference br when depth < 8:
                        var def = (BlockTableRecord)br.Db.Find(br.BlockTableRecord.Handle);
                        foreach (var child in def.Entities) DrawEntity(child, m * br.BlockTransform, depth + 1);
                        foreach (var a in br.AttributeCollection.Items.Where(a => !a.IsErased)) DrawEntity(a, m, depth + 1);
                        break;
                }
            }
        }
    }
}
