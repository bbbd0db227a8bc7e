// Stands in for AutoCAD's Autodesk.AutoCAD.Geometry: points, vectors, matrices and the small
// collections the drawing's objects take.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Holds points, vectors and scale factors as plain X, Y and Z values, and transforms them with
    /// a 4×4 matrix kept as 16 numbers, row by row. Point3d.TransformBy and Vector3d.TransformBy
    /// both call Matrix3d.Apply: a point passes w = 1, so the matrix's last column moves it, while
    /// a vector passes w = 0 and is only turned or scaled. A Matrix3d whose array is null, such as
    /// default(Matrix3d), reads as the identity.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
        public override string ToString() => "(" + Num(X) + "," + Num(Y) + ")";
        internal static string Num(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => "(" + Point2d.Num(X) + "," + Point2d.Num(Y) + "," + Point2d.Num(Z) + ")";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        internal Vector3d GetNormal() => Length == 0 ? this : new Vector3d(X / Length, Y / Length, Z / Length);
        internal Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        /// <summary>Parallel either way: the cross product of the two directions is (nearly) nothing.</summary>
        public bool IsParallelTo(Vector3d v) => GetNormal().CrossProduct(v.GetNormal()).Length <= 1e-10;
        public Vector3d TransformBy(Matrix3d m) { var p = m.Apply(X, Y, Z, 0); return new Vector3d(p.X, p.Y, p.Z); }

        public override string ToString() => "(" + Point2d.Num(X) + "," + Point2d.Num(Y) + "," + Point2d.Num(Z) + ")";
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>A 4×4 transformation, row by row; points are columns.</summary>
    public struct Matrix3d
    {
        readonly double[] m;

        Matrix3d(double[] values) { m = values; }

        double this[int row, int column] => m == null ? (row == column ? 1 : 0) : m[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        /// <summary>Turns by angle (radians, counter-clockwise looking down the axis) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[]
            {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1,
            };
            // The centre stays where it is: the translation is center − R·center.
            for (int i = 0; i < 3; i++)
                r[i * 4 + 3] = (i == 0 ? center.X : i == 1 ? center.Y : center.Z)
                    - (r[i * 4] * center.X + r[i * 4 + 1] * center.Y + r[i * 4 + 2] * center.Z);
            return new Matrix3d(r);
        }

        /// <summary>A scaling by different factors along X, Y and Z about the origin.</summary>
        internal static Matrix3d Scaling(Scale3d s) =>
            new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(r);
        }

        internal Point3d Apply(double x, double y, double z, double w) => new Point3d(
            this[0, 0] * x + this[0, 1] * y + this[0, 2] * z + this[0, 3] * w,
            this[1, 0] * x + this[1, 1] * y + this[1, 2] * z + this[1, 3] * w,
            this[2, 0] * x + this[2, 1] * y + this[2, 2] * z + this[2, 3] * w);

        /// <summary>How much lengths grow: the length of the transformed X axis.</summary>
        internal double Scale => new Vector3d(this[0, 0], this[1, 0], this[2, 0]).Length;
    }

    public sealed class Point2dCollection : List<Point2d> { }

    public sealed class DoubleCollection : List<double> { }
}
