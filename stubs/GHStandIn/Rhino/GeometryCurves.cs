// Stand-in for Rhino.Geometry (RhinoCommon): GeometryBase and the curves (line, polyline, arc/circle,
// NURBS by control points, poly-curve), each held as its points. Boxes are measured from those points
// (arcs exactly), keep no shared state and may be asked from several threads at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase
    {
        /// <summary>Points whose hull is the geometry's hull (exact for polygons, sampled for curved parts).</summary>
        public abstract IEnumerable<Point3d> DefiningPoints();

        /// <summary>Widens [min, max] by the geometry's extent along dir, measured from origin.</summary>
        internal virtual void Extent(Point3d origin, Vector3d dir, ref double min, ref double max)
        {
            foreach (var p in DefiningPoints())
            {
                double d = (p - origin) * dir;
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        internal Interval ExtentAlong(Point3d origin, Vector3d dir)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            Extent(origin, dir, ref min, ref max);
            return new Interval(min, max);
        }

        /// <summary>
        /// The accurate flag is ignored here: arcs are measured exactly, but other curved parts
        /// give a box over sampled points, which can fall slightly inside a curve's true extent,
        /// whereas RhinoCommon gives a tight box when accurate is true.
        /// </summary>
        public virtual BoundingBox GetBoundingBox(bool accurate)
        {
            var x = ExtentAlong(Point3d.Origin, Vector3d.XAxis);
            var y = ExtentAlong(Point3d.Origin, Vector3d.YAxis);
            var z = ExtentAlong(Point3d.Origin, Vector3d.ZAxis);
            if (!x.IsValid || !y.IsValid || !z.IsValid) return BoundingBox.Empty;
            return new BoundingBox(new Point3d(x.T0, y.T0, z.T0), new Point3d(x.T1, y.T1, z.T1));
        }

        /// <summary>The tight box of the geometry in the given plane.</summary>
        public bool GetBoundingBox(Plane plane, out Box worldBox)
        {
            worldBox = new Box(plane, ExtentAlong(plane.Origin, plane.XAxis), ExtentAlong(plane.Origin, plane.YAxis), ExtentAlong(plane.Origin, plane.ZAxis));
            return worldBox.IsValid;
        }

        public virtual bool IsValid => DefiningPoints().Any();
        public virtual bool HasBrepForm => false;
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so a duplicated polyline, NURBS or poly-curve
        /// shares its point, weight, knot or segment storage with the source, unlike RhinoCommon,
        /// where Duplicate returns an independent deep copy.
        /// </summary>
        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
        /// <summary>
        /// Transform does nothing here and returns false for every geometry, whereas RhinoCommon
        /// applies the transform to the geometry in place and returns true on success.
        /// </summary>
        public virtual bool Transform(Transform xform) => false;

        /// <summary>Fits a plane through the points: X along the first step away from the first point,
        /// the normal from the point farthest off that line. False when a point lies off the plane by more than tolerance.</summary>
        internal static bool FitPlane(IList<Point3d> pts, double tolerance, out Plane plane)
        {
            plane = Plane.Unset;
            if (pts.Count == 0) return false;
            Point3d o = pts[0];
            Vector3d x = Vector3d.Zero;
            foreach (var p in pts) if ((p - o).Length > RhinoMath.ZeroTolerance) { x = p - o; break; }
            if (!x.Unitize()) return false;
            Vector3d off = Vector3d.Zero;
            foreach (var p in pts)
            {
                var d = p - o;
                var perp = d - x * (d * x);
                if (perp.Length > off.Length) off = perp;
            }
            if (off.Length <= RhinoMath.ZeroTolerance)
            {
                var seed = Math.Abs(x.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
                off = Vector3d.CrossProduct(seed, x);
            }
            plane = new Plane(o, x, off);
            foreach (var p in pts) if (Math.Abs(plane.DistanceTo(p)) > tolerance) return false;
            return true;
        }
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
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) < RhinoMath.ZeroTolerance;

        /// <summary>Parameters dense enough that the chords between them follow the curve.</summary>
        internal virtual IEnumerable<double> SampleParameters()
        {
            const int n = 256;
            for (int i = 0; i <= n; i++) yield return Domain.ParameterAt((double)i / n);
        }

        public override IEnumerable<Point3d> DefiningPoints() => SampleParameters().Select(PointAt);

        /// <summary>
        /// Length is the sum of chords between sample points, so curved spans come out a little
        /// short, whereas RhinoCommon integrates the arc length; lines, polylines, arcs and
        /// poly-curves override this.
        /// </summary>
        public virtual double GetLength()
        {
            var pts = DefiningPoints().ToList();
            double l = 0;
            for (int i = 1; i < pts.Count; i++) l += pts[i - 1].DistanceTo(pts[i]);
            return l;
        }

        /// <summary>Parameters that divide the curve into equal lengths (a closed curve gives its start once).</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            // The division also walks the sample chords, so on curved spans the parameters are
            // only approximately equal in length, unlike RhinoCommon, which measures along the
            // true curve.
            if (segmentCount < 1) return null;
            var ts = SampleParameters().ToList();
            var acc = new double[ts.Count];
            for (int i = 1; i < ts.Count; i++) acc[i] = acc[i - 1] + PointAt(ts[i - 1]).DistanceTo(PointAt(ts[i]));
            double total = acc[ts.Count - 1];
            if (!(total > 0)) return null;
            var result = new List<double>();
            int j = 1, last = includeEnds && !IsClosed ? segmentCount : segmentCount - 1;
            for (int k = includeEnds ? 0 : 1; k <= last; k++)
            {
                double s = total * k / segmentCount;
                while (j < ts.Count - 1 && acc[j] < s) j++;
                double span = acc[j] - acc[j - 1];
                double f = span > 0 ? (s - acc[j - 1]) / span : 0;
                result.Add(ts[j - 1] + f * (ts[j] - ts[j - 1]));
            }
            return result.ToArray();
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public virtual bool IsLinear(double tolerance)
        {
            var a = PointAtStart;
            var dir = PointAtEnd - a;
            if (!dir.Unitize()) return false;
            foreach (var p in DefiningPoints())
            {
                var d = p - a;
                if ((d - dir * (d * dir)).Length > tolerance) return false;
            }
            return true;
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public virtual bool TryGetPlane(out Plane plane, double tolerance) => FitPlane(DefiningPoints().ToList(), tolerance, out plane);

        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);
        /// <summary>
        /// Circle, arc and ellipse detection always fail in the base curve of this stub, so a NURBS
        /// or poly-curve that traces a circle within tolerance is not recognised, as it can be in
        /// RhinoCommon.
        /// </summary>
        public virtual bool TryGetCircle(out Circle circle, double tolerance) { circle = Circle.Unset; return false; }
        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);
        public virtual bool TryGetArc(out Arc arc, double tolerance) { arc = default(Arc); return false; }
        public bool TryGetEllipse(out Ellipse ellipse) => TryGetEllipse(out ellipse, RhinoMath.ZeroTolerance);
        public virtual bool TryGetEllipse(out Ellipse ellipse, double tolerance) { ellipse = default(Ellipse); return false; }
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }

        /// <summary>Degree-1 NURBS through the polyline, else through the curve's samples.</summary>
        public virtual NurbsCurve ToNurbsCurve() =>
            NurbsCurve.FromPoints(1, TryGetPolyline(out Polyline pl) ? pl : DefiningPoints().ToList());

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 2.1 * RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);

        /// <summary>Chains the curves end to start (a polyline piece may be reversed to fit); each chain is one curve.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var left = inputCurves.Where(c => c != null).ToList();
            var joined = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = new List<Curve> { left[0] };
                left.RemoveAt(0);
                bool grown = true;
                while (grown && !(chain.Count > 1 && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= joinTolerance))
                {
                    grown = false;
                    var end = chain[chain.Count - 1].PointAtEnd;
                    for (int i = 0; i < left.Count && !grown; i++)
                    {
                        var c = left[i];
                        // Only a piece that has a polyline form is reversed to fit the chain; a
                        // reversed arc or curved NURBS piece is left out of the chain, whereas
                        // RhinoCommon can flip any curve when joining.
                        if (c.PointAtStart.DistanceTo(end) > joinTolerance && c.PointAtEnd.DistanceTo(end) <= joinTolerance && c.TryGetPolyline(out Polyline rev))
                        {
                            rev.Reverse();
                            c = new PolylineCurve(rev);
                        }
                        if (c.PointAtStart.DistanceTo(end) <= joinTolerance) { chain.Add(c); left.RemoveAt(i); grown = true; }
                    }
                }
                if (chain.Count == 1) { joined.Add(chain[0]); continue; }
                var pieces = new List<Polyline>();
                foreach (var c in chain) if (c.TryGetPolyline(out Polyline p)) pieces.Add(p);
                if (pieces.Count == chain.Count)
                {
                    var all = new Polyline(pieces[0]);
                    foreach (var p in pieces.Skip(1)) all.AddRange(p.Skip(1));
                    joined.Add(new PolylineCurve(all));
                }
                else
                {
                    var pc = new PolyCurve();
                    foreach (var c in chain) pc.Append(c);
                    joined.Add(pc);
                }
            }
            return joined.ToArray();
        }
    }

    public partial class LineCurve : Curve
    {
        public Line Line;
        public LineCurve(Line line) { Line = line; }
        public LineCurve(Point3d a, Point3d b) : this(new Line(a, b)) { }
        public override Interval Domain => new Interval(0, Line.Length);
        public override Point3d PointAt(double t) => Line.Length > 0 ? Line.PointAt(t / Line.Length) : Line.From;
        internal override IEnumerable<double> SampleParameters() { yield return 0; yield return Line.Length; }
        public override IEnumerable<Point3d> DefiningPoints() { yield return Line.From; yield return Line.To; }
        public override double GetLength() => Line.Length;
        public override bool IsClosed => false;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { Line.From, Line.To }; return true; }
    }

    public partial class PolylineCurve : Curve
    {
        private readonly Polyline _points;
        public PolylineCurve(IEnumerable<Point3d> points) { _points = new Polyline(points); }
        public override Interval Domain => new Interval(0, Math.Max(1, _points.Count - 1));
        public override Point3d PointAt(double t)
        {
            if (_points.Count == 1) return _points[0];
            int i = Math.Max(0, Math.Min(_points.Count - 2, (int)Math.Floor(t)));
            return new Line(_points[i], _points[i + 1]).PointAt(t - i);
        }
        internal override IEnumerable<double> SampleParameters() => Enumerable.Range(0, _points.Count).Select(i => (double)i);
        public override IEnumerable<Point3d> DefiningPoints() => _points;
        public override double GetLength() => _points.Length;
        public override bool IsClosed => _points.Count > 2 && _points[0].DistanceTo(_points[_points.Count - 1]) < RhinoMath.ZeroTolerance;
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(_points); return true; }
    }

    public partial class ArcCurve : Curve
    {
        public Arc Arc;
        public ArcCurve(Circle circle) { Arc = new Arc(circle, 2 * Math.PI); }
        public ArcCurve(Arc arc) { Arc = arc; }
        public double Radius => Arc.Radius;
        public override Interval Domain => Arc.AngleDomain;
        public override Point3d PointAt(double t) => Arc.PointAt(t);
        internal override IEnumerable<double> SampleParameters()
        {
            int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(Arc.Angle) / (Math.PI / 180)));
            for (int i = 0; i <= n; i++) yield return Domain.ParameterAt((double)i / n);
        }
        public override double GetLength() => Arc.Length;
        public override bool IsClosed => Arc.IsCircle;
        public override bool IsLinear(double tolerance) => false;

        /// <summary>Exact: the ends plus the angles where the arc turns along dir.</summary>
        internal override void Extent(Point3d origin, Vector3d dir, ref double min, ref double max)
        {
            double c = (Arc.Center - origin) * dir, a = Arc.Radius * (Arc.Plane.XAxis * dir), b = Arc.Radius * (Arc.Plane.YAxis * dir);
            double t0 = Arc.AngleDomain.Min, t1 = Arc.AngleDomain.Max, turn = Math.Atan2(b, a);
            var ts = new List<double> { t0, t1 };
            for (int k = -4; k <= 4; k++)
            {
                double t = turn + k * Math.PI;
                if (t > t0 && t < t1) ts.Add(t);
            }
            foreach (var t in ts)
            {
                double d = c + a * Math.Cos(t) + b * Math.Sin(t);
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = Arc.Plane; return true; }
        public override bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = Arc.IsCircle ? new Circle(Arc.Plane, Arc.Radius) : Circle.Unset;
            return Arc.IsCircle;
        }
        public override bool TryGetArc(out Arc arc, double tolerance) { arc = Arc; return true; }

        /// <summary>The rational quadratic form: one span per quarter turn or less.</summary>
        public override NurbsCurve ToNurbsCurve()
        {
            int spans = Math.Max(1, (int)Math.Ceiling(Math.Abs(Arc.Angle) / (Math.PI / 2) - 1e-9));
            double step = Arc.Angle / spans, w = Math.Cos(step / 2);
            var pts = new List<Point3d>();
            var weights = new List<double>();
            var knots = new List<double> { Domain.T0, Domain.T0, Domain.T0 };
            for (int i = 0; i < spans; i++)
            {
                double a0 = Domain.T0 + i * step;
                if (i == 0) { pts.Add(Arc.PointAt(a0)); weights.Add(1); }
                double mid = a0 + step / 2, r = Arc.Radius / w;
                pts.Add(Arc.Plane.PointAt(r * Math.Cos(mid), r * Math.Sin(mid))); weights.Add(w);
                pts.Add(Arc.PointAt(a0 + step)); weights.Add(1);
                knots.Add(a0 + step); knots.Add(a0 + step);
            }
            knots.Add(Domain.T1);
            return new NurbsCurve(2, pts, weights, knots);
        }
    }

    public partial struct ControlPoint
    {
        public Point3d Location;
        public double Weight;
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
    }

    public partial class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        private readonly NurbsCurve _curve;
        internal NurbsCurvePointList(NurbsCurve curve) { _curve = curve; }
        public int Count => _curve.Cv.Length;
        /// <summary>
        /// The indexer here is read-only and builds a fresh ControlPoint from the stored arrays,
        /// whereas RhinoCommon lets a control point be assigned through this indexer.
        /// </summary>
        public ControlPoint this[int index] => new ControlPoint(_curve.Cv[index], _curve.W[index]);
        public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A NURBS curve held as its control points, weights and full knot vector (evaluated with de Boor).</summary>
    public partial class NurbsCurve : Curve
    {
        internal readonly Point3d[] Cv;
        internal readonly double[] W, Knots;
        public int Degree { get; }
        internal NurbsCurve(int degree, IEnumerable<Point3d> points, IEnumerable<double> weights, IEnumerable<double> knots)
        {
            Degree = degree; Cv = points.ToArray(); W = weights.ToArray(); Knots = knots.ToArray();
        }
        /// <summary>Clamped, uniform, non-rational.</summary>
        internal static NurbsCurve FromPoints(int degree, IList<Point3d> points)
        {
            int n = points.Count;
            degree = Math.Max(1, Math.Min(degree, n - 1));
            var knots = new List<double>();
            for (int i = 0; i < n + degree + 1; i++) knots.Add(Math.Max(0, Math.Min(n - degree, i - degree)));
            return new NurbsCurve(degree, points, Enumerable.Repeat(1.0, n), knots);
        }
        public NurbsCurvePointList Points => new NurbsCurvePointList(this);
        public bool IsRational => W.Any(w => w != 1);
        public override Interval Domain => new Interval(Knots[Degree], Knots[Cv.Length]);
        public override Point3d PointAt(double t)
        {
            int p = Degree, n = Cv.Length;
            if (n == 1) return Cv[0];
            t = Math.Max(Domain.T0, Math.Min(Domain.T1, t));
            int k = p;
            while (k < n - 1 && t >= Knots[k + 1]) k++;
            var d = new double[p + 1, 4];
            for (int j = 0; j <= p; j++)
            {
                var c = Cv[k - p + j]; double w = W[k - p + j];
                d[j, 0] = c.X * w; d[j, 1] = c.Y * w; d[j, 2] = c.Z * w; d[j, 3] = w;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = k - p + j;
                    double den = Knots[i + p - r + 1] - Knots[i];
                    double a = den > 0 ? (t - Knots[i]) / den : 0;
                    for (int m = 0; m < 4; m++) d[j, m] = (1 - a) * d[j - 1, m] + a * d[j, m];
                }
            return new Point3d(d[p, 0] / d[p, 3], d[p, 1] / d[p, 3], d[p, 2] / d[p, 3]);
        }
        internal override IEnumerable<double> SampleParameters()
        {
            var spans = Knots.Skip(Degree).Take(Cv.Length - Degree + 1).Distinct().ToList();
            int per = Degree == 1 ? 1 : 32;
            for (int s = 0; s + 1 < spans.Count; s++)
                for (int i = 0; i < per; i++) yield return spans[s] + (spans[s + 1] - spans[s]) * i / per;
            yield return spans[spans.Count - 1];
        }
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = Degree == 1 ? new Polyline(Cv) : null;
            return Degree == 1;
        }
        /// <summary>
        /// This returns the same instance rather than a copy, unlike RhinoCommon, which returns a
        /// new NURBS curve, so changes made through the result affect the original.
        /// </summary>
        public override NurbsCurve ToNurbsCurve() => this;
    }

    /// <summary>Segments joined end to start; the domain is the segments' domains laid end to end.</summary>
    public partial class PolyCurve : Curve
    {
        private readonly List<Curve> _segments = new List<Curve>();
        public int SegmentCount => _segments.Count;
        public Curve SegmentCurve(int index) => _segments[index];
        public bool Append(Curve curve) { if (curve == null) return false; _segments.Add(curve); return true; }
        public override Interval Domain => new Interval(0, _segments.Sum(s => s.Domain.Length));
        private Curve Locate(double t, out double local)
        {
            double start = 0;
            for (int i = 0; i < _segments.Count; i++)
            {
                double len = _segments[i].Domain.Length;
                if (t <= start + len || i == _segments.Count - 1) { local = _segments[i].Domain.T0 + (t - start); return _segments[i]; }
                start += len;
            }
            local = 0;
            return null;
        }
        public override Point3d PointAt(double t) => Locate(t, out double local)?.PointAt(local) ?? Point3d.Unset;
        internal override IEnumerable<double> SampleParameters()
        {
            double start = 0;
            foreach (var s in _segments)
            {
                foreach (var t in s.SampleParameters()) yield return start + (t - s.Domain.T0);
                start += s.Domain.Length;
            }
        }
        internal override void Extent(Point3d origin, Vector3d dir, ref double min, ref double max)
        {
            foreach (var s in _segments) s.Extent(origin, dir, ref min, ref max);
        }
        public override double GetLength() => _segments.Sum(s => s.GetLength());
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline();
            foreach (var s in _segments)
            {
                if (!s.TryGetPolyline(out Polyline p)) { polyline = null; return false; }
                polyline.AddRange(polyline.Count > 0 ? p.Skip(1) : p);
            }
            return polyline.Count > 1;
        }
    }
}
