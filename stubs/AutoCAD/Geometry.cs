// Stand-in for Autodesk.AutoCAD.Geometry: points, vectors and affine 3D matrices.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    /// <summary>Affine transform: rows 0..2 of a 4x4 matrix (the last row is 0 0 0 1).</summary>
    public struct Matrix3d
    {
        private readonly double[] _m; // 12 values, row-major; null means identity

        internal Matrix3d(double[] m) { _m = m; }
        private double this[int r, int c] => _m == null ? (r == c ? 1 : 0) : _m[r * 4 + c];

        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z });

        /// <summary>Insertion transform of a block: scale, then rotate about Z, then move to position.</summary>
        internal static Matrix3d Insert(Point3d at, double rotation, double sx, double sy, double sz)
        {
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            return new Matrix3d(new[] { c * sx, -s * sy, 0, at.X, s * sx, c * sy, 0, at.Y, 0, 0, sz, at.Z });
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[12];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    r[i * 4 + j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + (j == 3 ? a[i, 3] : 0);
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p) => new Point3d(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);

        /// <summary>Angle of the transformed X axis in the XY plane, and its length (the X scale).</summary>
        internal double Rotation => Math.Atan2(this[1, 0], this[0, 0]);
        internal double ScaleX => Math.Sqrt(this[0, 0] * this[0, 0] + this[1, 0] * this[1, 0]);
    }
}
