// Stand-in for Rhino.Geometry (RhinoCommon): value types with their real maths, and geometry held as its points.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public partial struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(-1.23432101234321E+308, -1.23432101234321E+308, -1.23432101234321E+308);
        public bool IsValid => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) && X > -1e308;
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

    public partial struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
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
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public void Reverse() { X = -X; Y = -Y; Z = -Z; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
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
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public partial struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public partial struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Length => T1 - T0;
        public double Mid => (T0 + T1) / 2;
        public bool IsValid => !double.IsNaN(T0) && !double.IsNaN(T1);
        public bool IsIncreasing => T1 > T0;
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => Length == 0 ? 0 : (t - T0) / Length;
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
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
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
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public Line[] GetSegments() => Enumerable.Range(0, SegmentCount).Select(SegmentAt).ToArray();
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    public partial struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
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
        public Vector3d Normal => ZAxis;
        public bool IsValid => XAxis.IsValid && !XAxis.IsZero;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool RemapToPlaneSpace(Point3d p, out Point3d local)
        {
            Vector3d d = p - Origin;
            local = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }
        public Point3d ClosestPoint(Point3d p)
        {
            RemapToPlaneSpace(p, out Point3d l);
            return PointAt(l.X, l.Y);
        }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public override string ToString() => $"O({Origin}) Z({ZAxis})";
    }

    public partial struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public double Circumference => 2 * Math.PI * Radius;
        public bool IsValid => Radius > 0;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    public partial struct Box
    {
        public Plane Plane;
        public Interval X, Y, Z;
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Box(BoundingBox b) : this(Plane.WorldXY, new Interval(b.Min.X, b.Max.X), new Interval(b.Min.Y, b.Max.Y), new Interval(b.Min.Z, b.Max.Z)) { }
        public static Box Empty => new Box(Plane.WorldXY, new Interval(0, 0), new Interval(0, 0), new Interval(0, 0));
        public bool IsValid => Plane.IsValid && X.Length >= 0 && Y.Length >= 0 && Z.Length >= 0 && (X.Length > 0 || Y.Length > 0 || Z.Length > 0);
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
    }

    /// <summary>Geometry held as its defining points.</summary>
    public abstract partial class GeometryBase
    {
        public abstract IEnumerable<Point3d> DefiningPoints();
        public virtual BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(DefiningPoints());
        public virtual bool IsValid => DefiningPoints().Any();
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
    }

    public partial class Point : GeometryBase
    {
        public Point3d Location;
        public Point(Point3d location) { Location = location; }
        public override IEnumerable<Point3d> DefiningPoints() { yield return Location; }
    }

    public abstract partial class Curve : GeometryBase
    {
        public abstract Point3d PointAt(double t);
        public virtual Interval Domain => new Interval(0, 1);
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) < 1e-9;
        public virtual double GetLength()
        {
            var pts = Sample(256);
            double l = 0;
            for (int i = 1; i < pts.Count; i++) l += pts[i - 1].DistanceTo(pts[i]);
            return l;
        }
        public virtual List<Point3d> Sample(int count)
        {
            var list = new List<Point3d>();
            for (int i = 0; i <= count; i++) list.Add(PointAt(Domain.ParameterAt((double)i / count)));
            return list;
        }
        public virtual NurbsCurve ToNurbsCurve() => new NurbsCurve(Sample(64));
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
    }

    public partial class LineCurve : Curve
    {
        public Line Line;
        public LineCurve(Line line) { Line = line; }
        public LineCurve(Point3d a, Point3d b) : this(new Line(a, b)) { }
        public override Point3d PointAt(double t) => Line.PointAt(t);
        public override IEnumerable<Point3d> DefiningPoints() { yield return Line.From; yield return Line.To; }
        public override double GetLength() => Line.Length;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { Line.From, Line.To }; return true; }
    }

    public partial class PolylineCurve : Curve
    {
        private readonly Polyline _points;
        public PolylineCurve(IEnumerable<Point3d> points) { _points = new Polyline(points); }
        public int PointCount => _points.Count;
        public Point3d Point(int index) => _points[index];
        public override Interval Domain => new Interval(0, Math.Max(1, _points.Count - 1));
        public override Point3d PointAt(double t)
        {
            if (_points.Count == 1) return _points[0];
            int i = Math.Max(0, Math.Min(_points.Count - 2, (int)Math.Floor(t)));
            return new Line(_points[i], _points[i + 1]).PointAt(t - i);
        }
        public override IEnumerable<Point3d> DefiningPoints() => _points;
        public override double GetLength() => _points.Length;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(_points); return true; }
        public Polyline ToPolyline() => new Polyline(_points);
    }

    public partial class NurbsCurve : Curve
    {
        public List<Point3d> ControlPoints { get; }
        public NurbsCurve(IEnumerable<Point3d> controlPoints) { ControlPoints = controlPoints.ToList(); }
        public override Interval Domain => new Interval(0, Math.Max(1, ControlPoints.Count - 1));
        public override Point3d PointAt(double t) => new PolylineCurve(ControlPoints).PointAt(t);
        public override IEnumerable<Point3d> DefiningPoints() => ControlPoints;
        public override NurbsCurve ToNurbsCurve() => this;
    }

    public partial class ArcCurve : Curve
    {
        public Circle Circle;
        public ArcCurve(Circle circle) { Circle = circle; }
        public override Interval Domain => new Interval(0, 2 * Math.PI);
        public override Point3d PointAt(double t) => Circle.PointAt(t);
        public override IEnumerable<Point3d> DefiningPoints() => Sample(64);
        public override double GetLength() => Circle.Circumference;
        public override bool IsClosed => true;
    }

    public abstract partial class Surface : GeometryBase
    {
        public virtual Brep ToBrep() => new Brep(DefiningPoints());
    }

    public partial class Brep : GeometryBase
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public Brep() { }
        public Brep(IEnumerable<Point3d> vertices) { Vertices.AddRange(vertices); }
        public override IEnumerable<Point3d> DefiningPoints() => Vertices;
        public static Brep CreateFromBox(Box box) => new Brep(box.GetCorners());
    }

    public partial class Mesh : GeometryBase
    {
        public Collections.MeshVertexList Vertices { get; } = new Collections.MeshVertexList();
        public Collections.MeshFaceList Faces { get; } = new Collections.MeshFaceList();
        public override IEnumerable<Point3d> DefiningPoints() => Vertices;
    }
}
