// Stand-in for Rhino.Geometry (RhinoCommon): the value types with their real maths.
// Curves are in GeometryCurves.cs; surfaces, Breps, meshes and the kernel calls in GeometrySolids.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Internal and placed in Rhino.Geometry in this stub; RhinoCommon's RhinoMath is a public
    /// class in the Rhino namespace.
    /// </summary>
    internal static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        /// <summary>
        /// Any magnitude of 1e308 or more is rejected, which also catches UnsetValue; RhinoCommon
        /// rejects only UnsetValue, infinities and NaN, so a finite value between 1e308 and
        /// double.MaxValue counts as valid there but not here.
        /// </summary>
        public static bool IsValidDouble(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 1e308;
        public static string Format(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    public partial struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => p * t;
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 1) ^ (Z.GetHashCode() << 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);

        public static bool TryParse(string s, out Point3d p)
        {
            p = Origin;
            var parts = s.Trim().Trim('{', '}', '(', ')').Split(',');
            if (parts.Length != 3) return false;
            var v = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }

    public partial struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public partial struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public override bool Equals(object obj) => obj is Point3f p && p.X == X && p.Y == Y && p.Z == Z;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 1) ^ (Z.GetHashCode() << 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public partial struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        /// <summary>1 when parallel, -1 when anti-parallel, 0 otherwise (default tolerance one degree).</summary>
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, Math.PI / 180.0);
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0)) return 0;
            double cos = (this * other) / ll, cosTol = Math.Cos(angleTolerance);
            return cos >= cosTol ? 1 : cos <= -cosTol ? -1 : 0;
        }
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        /// <summary>
        /// A zero-length input gives 0 here; RhinoCommon returns RhinoMath.UnsetValue for it.
        /// </summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double d = a.Length * b.Length;
            if (d == 0) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, (a * b) / d)));
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.X / t, a.Y / t, a.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public partial struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) / 2;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} To {1}", T0, T1);
    }

    public partial struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
            Max = new Point3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in points) Union(p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;
        public void Union(Point3d p)
        {
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b)
        {
            if (!b.IsValid) return;
            Union(b.Min);
            Union(b.Max);
        }
        public bool Contains(Point3d p) => IsValid && p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
        public Point3d[] GetCorners() => new[]
        {
            new Point3d(Min.X, Min.Y, Min.Z), new Point3d(Max.X, Min.Y, Min.Z), new Point3d(Max.X, Max.Y, Min.Z), new Point3d(Min.X, Max.Y, Min.Z),
            new Point3d(Min.X, Min.Y, Max.Z), new Point3d(Max.X, Min.Y, Max.Z), new Point3d(Max.X, Max.Y, Max.Z), new Point3d(Min.X, Max.Y, Max.Z),
        };
        public override string ToString() => $"{Min} - {Max}";
    }

    public partial struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public override string ToString() => $"{From} - {To}";
    }

    public partial class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) < 1e-12;
        public bool IsValid => Count > 1;
        public double Length
        {
            get
            {
                double l = 0;
                for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]);
                return l;
            }
        }
        public int SegmentCount => Math.Max(0, Count - 1);
    }

    public partial struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
        public Plane(Plane other) { this = other; }
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            ZAxis = normal;
            ZAxis.Unitize();
            Vector3d seed = Math.Abs(ZAxis.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            XAxis = Vector3d.CrossProduct(seed, ZAxis);
            XAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }
        /// <summary>Orthonormalises: X along xDirection, Z along xDirection x yDirection, Y = Z x X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection;
            XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection);
            ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
        public static Plane WorldZX => new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public Vector3d Normal => ZAxis;
        public bool IsValid
        {
            get
            {
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                const double tol = 1e-6;
                return Math.Abs(XAxis.Length - 1) < tol && Math.Abs(YAxis.Length - 1) < tol && Math.Abs(ZAxis.Length - 1) < tol
                    && Math.Abs(XAxis * YAxis) < tol && Math.Abs(YAxis * ZAxis) < tol && Math.Abs(ZAxis * XAxis) < tol;
            }
        }
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool RemapToPlaneSpace(Point3d p, out Point3d local)
        {
            Vector3d d = p - Origin;
            local = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        /// <summary>Rotates the plane about an axis through its origin.</summary>
        public bool Rotate(double angle, Vector3d axis)
        {
            if (!axis.Unitize()) return false;
            var r = Rhino.Geometry.Transform.Rotation(angle, axis, Origin);
            XAxis = r.Apply(XAxis); YAxis = r.Apply(YAxis); ZAxis = r.Apply(ZAxis);
            return true;
        }
        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var p = new Plane(o, xform * (Origin + XAxis) - o, xform * (Origin + YAxis) - o);
            if (!p.IsValid) return false;
            this = p;
            return true;
        }
        public override string ToString() => $"O({Origin}) X({XAxis}) Y({YAxis}) Z({ZAxis})";
    }

    public partial struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        /// <summary>
        /// The plane built from the Z normal gets X axis (0,-1,0) and Y axis (1,0,0), so PointAt(0)
        /// on a circle at the origin with radius 2 is (0,-2,0); RhinoCommon puts this circle on a
        /// world XY plane moved to the centre, where PointAt(0) is (2,0,0).
        /// </summary>
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public bool IsValid => RhinoMath.IsValidDouble(Radius) && Radius > 0 && Plane.IsValid;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
        public override string ToString() => $"Circle C({Center}) R={RhinoMath.Format(Radius)}";
    }

    public partial struct Arc
    {
        public Plane Plane;
        public double Radius;
        public Interval AngleDomain;
        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        public Arc(Plane plane, double radius, double angleRadians) : this(new Circle(plane, radius), angleRadians) { }
        public double Angle => AngleDomain.Length;
        public Point3d Center => Plane.Origin;
        public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) < 1e-12;
        public bool IsValid => RhinoMath.IsValidDouble(Radius) && Radius > 0 && Plane.IsValid && Angle != 0 && Math.Abs(Angle) <= 2 * Math.PI + 1e-12;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public double Length => Math.Abs(Angle) * Radius;
    }

    public partial struct Ellipse
    {
        public Plane Plane;
        public double Radius1, Radius2;
        public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
    }

    public partial struct Sphere
    {
        public Plane EquatorialPlane;
        public double Radius;
        public Sphere(Point3d center, double radius) { EquatorialPlane = new Plane(center, Vector3d.XAxis, Vector3d.YAxis); Radius = radius; }
        public Sphere(Plane equatorialPlane, double radius) { EquatorialPlane = equatorialPlane; Radius = radius; }
        public static Sphere Unset => new Sphere(Plane.Unset, RhinoMath.UnsetValue);
        public Point3d Center => EquatorialPlane.Origin;
        public bool IsValid => RhinoMath.IsValidDouble(Radius) && Radius > 0 && EquatorialPlane.IsValid;
        public BoundingBox BoundingBox => new BoundingBox(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));
        public override string ToString() => $"Sphere C({Center}) R={RhinoMath.Format(Radius)}";
    }

    public partial struct Box
    {
        public Plane Plane;
        public Interval X, Y, Z;
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Box(BoundingBox b) : this(Plane.WorldXY, new Interval(b.Min.X, b.Max.X), new Interval(b.Min.Y, b.Max.Y), new Interval(b.Min.Z, b.Max.Z)) { }
        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);
        /// <summary>A box is valid with a valid plane and ordered intervals; a flat box (zero extent) is still valid.</summary>
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.T0 <= X.T1 && Y.T0 <= Y.T1 && Z.T0 <= Z.T1;
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public double Area => 2 * (Math.Abs(X.Length * Y.Length) + Math.Abs(Y.Length * Z.Length) + Math.Abs(Z.Length * X.Length));
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));
        public Point3d[] GetCorners() => new[]
        {
            Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
            Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1),
        };
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public Brep ToBrep() => Brep.CreateFromBox(this);
        public override string ToString() => $"Box {RhinoMath.Format(X.Length)} x {RhinoMath.Format(Y.Length)} x {RhinoMath.Format(Z.Length)} C({Center}) X({Plane.XAxis}) Y({Plane.YAxis})";
    }

    /// <summary>A 4x4 matrix, row-major, acting on column vectors.</summary>
    public partial struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public Transform(double diagonalValue) : this() { M00 = M11 = M22 = M33 = diagonalValue; }
        public static Transform Identity => new Transform(1.0);
        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>The full 4x4 determinant (Gaussian elimination with partial pivoting).</summary>
        public double Determinant
        {
            get
            {
                var a = new double[4, 4];
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                double det = 1;
                for (int k = 0; k < 4; k++)
                {
                    int p = k;
                    for (int r = k + 1; r < 4; r++) if (Math.Abs(a[r, k]) > Math.Abs(a[p, k])) p = r;
                    if (a[p, k] == 0) return 0;
                    if (p != k) { for (int c = 0; c < 4; c++) { double t = a[k, c]; a[k, c] = a[p, c]; a[p, c] = t; } det = -det; }
                    det *= a[k, k];
                    for (int r = k + 1; r < 4; r++)
                    {
                        double f = a[r, k] / a[k, k];
                        for (int c = k; c < 4; c++) a[r, c] -= f * a[k, c];
                    }
                }
                return det;
            }
        }

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = new Transform(scaleFactor) { M33 = 1 };
            t.M03 = (1 - scaleFactor) * anchor.X; t.M13 = (1 - scaleFactor) * anchor.Y; t.M23 = (1 - scaleFactor) * anchor.Z;
            return t;
        }

        /// <summary>Rotation by angle (radians, right hand) about the axis through center.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var k = rotationAxis;
            k.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), v = 1 - c;
            var t = Identity;
            t.M00 = c + k.X * k.X * v; t.M01 = k.X * k.Y * v - k.Z * s; t.M02 = k.X * k.Z * v + k.Y * s;
            t.M10 = k.Y * k.X * v + k.Z * s; t.M11 = c + k.Y * k.Y * v; t.M12 = k.Y * k.Z * v - k.X * s;
            t.M20 = k.Z * k.X * v - k.Y * s; t.M21 = k.Z * k.Y * v + k.X * s; t.M22 = c + k.Z * k.Z * v;
            var moved = t.Apply(new Vector3d(rotationCenter));
            t.M03 = rotationCenter.X - moved.X; t.M13 = rotationCenter.Y - moved.Y; t.M23 = rotationCenter.Z - moved.Z;
            return t;
        }

        /// <summary>The linear part applied to a vector.</summary>
        internal Vector3d Apply(Vector3d v) => new Vector3d(M00 * v.X + M01 * v.Y + M02 * v.Z, M10 * v.X + M11 * v.Y + M12 * v.Z, M20 * v.X + M21 * v.Y + M22 * v.Z);

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w == 0) w = 1;
            return new Point3d((t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                               (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                               (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i, j] = s;
                }
            return r;
        }
    }
}
