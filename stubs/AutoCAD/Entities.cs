// Stand-in for the entity classes of Autodesk.AutoCAD.DatabaseServices: texts, block references
// with attributes, lines, polylines and circles carry geometry (extents, transforms); the other
// entity types exist because the plug-in tests for them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        private string _layer = "0";

        /// <summary>Setting a layer the drawing does not have fails, as in a real drawing.</summary>
        public string Layer
        {
            get => _layer;
            set
            {
                if (Db != null && !Db.Layers.ContainsKey(value)) throw new ArgumentException("eKeyNotFound: layer " + value);
                _layer = value;
            }
        }

        /// <summary>ACI color; 256 is ByLayer, 0 ByBlock.</summary>
        public int ColorIndex { get; set; } = 256;

        public virtual Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());
        internal virtual IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();
        /// <summary>
        /// The base does nothing, so entity types without an override here, such as Arc, Hatch and
        /// Dimension, stay where they are when transformed, unlike AutoCAD, which moves each
        /// entity's geometry.
        /// </summary>
        public virtual void TransformBy(Matrix3d m) { }
    }

    /// <summary>Single-line text; its box is about 0.7 x height per character.</summary>
    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            double w = Math.Max(1, TextString.Length) * Height * 0.7;
            var m = Matrix3d.Insert(Position, Rotation, 1, 1, 1);
            return new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, Height, 0), new Point3d(0, Height, 0) }.Select(m.Apply);
        }

        public override void TransformBy(Matrix3d m)
        {
            Position = m.Apply(Position);
            Rotation += m.Rotation;
            Height *= m.ScaleX;
        }
    }

    public class AttributeReference : DBText { }

    /// <summary>Multi-line text; Location is its top-left corner.</summary>
    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Rotation { get; set; }

        /// <summary>Contents without formatting codes; \P becomes a line break.</summary>
        public string Text => Regex.Replace(Regex.Replace(Contents, @"\\P", "\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]", "");

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var lines = Text.Split('\n');
            double w = Math.Max(1, lines.Max(l => l.Length)) * TextHeight * 0.7, h = lines.Length * TextHeight * 1.5;
            var m = Matrix3d.Insert(Location, Rotation, 1, 1, 1);
            return new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, -h, 0), new Point3d(0, -h, 0) }.Select(m.Apply);
        }

        public override void TransformBy(Matrix3d m)
        {
            Location = m.Apply(Location);
            Rotation += m.Rotation;
            TextHeight *= m.ScaleX;
        }
    }

    /// <summary>An open or closed path with parameters; distance is measured along it.</summary>
    public abstract class Curve : Entity
    {
        public virtual double StartParam => 0;
        public virtual double EndParam => throw new InvalidOperationException("eNotApplicable");
        public virtual double GetDistanceAtParameter(double param) => throw new InvalidOperationException("eNotApplicable");
    }

    public class Line : Curve
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length => (EndPoint - StartPoint).Length;
        public override double EndParam => Length;
        public override double GetDistanceAtParameter(double param) => param;
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { StartPoint, EndPoint };
        public override void TransformBy(Matrix3d m) { StartPoint = m.Apply(StartPoint); EndPoint = m.Apply(EndPoint); }
    }

    /// <summary>Lightweight polyline: 2D vertices at an elevation; parameter i is vertex i.</summary>
    public class Polyline : Curve
    {
        internal Point2d[] Vertices = new Point2d[0];
        public double Elevation { get; set; }
        public bool Closed { get; set; }
        private IEnumerable<Point3d> Points => Vertices.Select(v => new Point3d(v.X, v.Y, Elevation));
        public override double EndParam => Closed ? Vertices.Length : Vertices.Length - 1;

        /// <summary>
        /// Segments are always straight because the stub keeps no bulges, whereas in AutoCAD a
        /// bulged segment is an arc and is measured along it. For example, vertices (0,0), (3,4),
        /// (3,10) at parameter 1.5 give 5 + 0.5 × 6 = 8.
        /// </summary>
        public override double GetDistanceAtParameter(double param)
        {
            var p = Points.ToList();
            if (Closed && p.Count > 0) p.Add(p[0]);
            double d = 0;
            for (int i = 0; i + 1 < p.Count && i < param; i++)
                d += (p[i + 1] - p[i]).Length * Math.Min(1, param - i);
            return d;
        }

        internal override IEnumerable<Point3d> ExtentPoints() => Points;

        public override void TransformBy(Matrix3d m)
        {
            var moved = Points.Select(m.Apply).ToList();
            Vertices = moved.Select(p => new Point2d(p.X, p.Y)).ToArray();
            if (moved.Count > 0) Elevation = moved[0].Z;
        }
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override double EndParam => 2 * Math.PI;
        public override double GetDistanceAtParameter(double param) => param * Radius;
        internal override IEnumerable<Point3d> ExtentPoints() =>
            new[] { new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z) };
        public override void TransformBy(Matrix3d m) { Center = m.Apply(Center); Radius *= m.ScaleX; }
    }

    // Entity types the plug-in only tells apart by type; drawings of the stand-in do not make them.
    public class Polyline2d : Curve { public double Elevation { get; set; } }
    /// <summary>
    /// These curves carry no geometry in this stub, so EndParam and GetDistanceAtParameter throw
    /// and they have no extent points. AutoCAD's arcs, splines and ellipses report their parameter
    /// range and their lengths.
    /// </summary>
    public class Arc : Curve { }
    public class Spline : Curve { }
    public class Ellipse : Curve { }
    public class Region : Entity { }
    public class Hatch : Entity { }
    public abstract class Dimension : Entity { }
    public class Leader : Curve { }
    public class MLeader : Entity { }

    /// <summary>An insert of a block (or xref) with its attributes.</summary>
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        internal double Scale = 1;
        public ObjectId BlockTableRecord { get; internal set; }
        public AttributeCollection AttributeCollection { get; private set; }
        private BlockTableRecord Definition => (BlockTableRecord)BlockTableRecord.Db.Find(BlockTableRecord.Handle);
        public string Name => Definition.Name;
        public Matrix3d BlockTransform => Matrix3d.Insert(Position, Rotation, Scale, Scale, Scale);

        /// <summary>The block's entities placed by this insert, plus its attributes.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var m = BlockTransform;
            foreach (var e in Definition.Entities)
            {
                Extents3d x;
                try { x = e.GeometricExtents; } catch { continue; }
                foreach (var p in new[] { x.MinPoint, x.MaxPoint, new Point3d(x.MinPoint.X, x.MaxPoint.Y, x.MinPoint.Z), new Point3d(x.MaxPoint.X, x.MinPoint.Y, x.MaxPoint.Z) })
                    yield return m.Apply(p);
            }
            foreach (var a in AttributeCollection.Items.Where(a => !a.IsErased))
                foreach (var p in a.ExtentPoints()) yield return p;
        }

        public override void TransformBy(Matrix3d m)
        {
            Position = m.Apply(Position);
            Rotation += m.Rotation;
            // Only the X scale is kept, so a non-uniform transform leaves the insert uniformly
            // scaled. AutoCAD's block reference instead keeps separate X, Y and Z scale factors.
            Scale *= m.ScaleX;
        }

        /// <summary>A copy without attributes, as the plug-in copies those itself.</summary>
        public override object Clone()
        {
            var c = (BlockReference)base.Clone();
            c.AttributeCollection = new AttributeCollection(c);
            return c;
        }
    }

    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        internal readonly List<AttributeReference> Items = new List<AttributeReference>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => Items.Count;

        /// <summary>Adds an attribute; it enters the database now or when its block reference does.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            Items.Add(attribute);
            if (_owner.Db == null) return ObjectId.Null;
            _owner.Db.OnUndo(() => Items.Remove(attribute));
            return _owner.Db.Add(attribute, _owner.ObjectId);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Items.Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
