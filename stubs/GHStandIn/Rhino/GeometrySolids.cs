// Stand-in for Rhino.Geometry (RhinoCommon): surfaces, Breps (vertices, edges, faces) and meshes held as
// their points, the mass properties, and the kernel calls in their plainest form (CreateFromBox, CreatePipe,
// CreatePlanarBreps, NurbsSurface.CreateFromCorners, Intersection.BrepPlane).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }

    public abstract partial class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        /// <summary>
        /// Unlike RhinoCommon, which evaluates the normal exactly from the surface, this stub
        /// estimates it by central differences with a step of one millionth of each domain length,
        /// and then unitizes the result.
        /// </summary>
        public virtual Vector3d NormalAt(double u, double v)
        {
            double du = Domain(0).Length * 1e-6, dv = Domain(1).Length * 1e-6;
            var n = Vector3d.CrossProduct(PointAt(u + du, v) - PointAt(u - du, v), PointAt(u, v + dv) - PointAt(u, v - dv));
            n.Unitize();
            return n;
        }
        public override IEnumerable<Point3d> DefiningPoints()
        {
            const int n = 16;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                    yield return PointAt(Domain(0).ParameterAt((double)i / n), Domain(1).ParameterAt((double)j / n));
        }
        public override bool HasBrepForm => true;
        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public virtual bool TryGetPlane(out Plane plane, double tolerance) => FitPlane(DefiningPoints().ToList(), tolerance, out plane);

        /// <summary>A one-face Brep whose edges are the four sides of the surface.</summary>
        public virtual Brep ToBrep()
        {
            var brep = new Brep();
            Interval u = Domain(0), v = Domain(1);
            var corners = new[] { PointAt(u.T0, v.T0), PointAt(u.T1, v.T0), PointAt(u.T1, v.T1), PointAt(u.T0, v.T1) };
            brep.AddFace(this, corners, Enumerable.Range(0, 4).Select(i => new LineCurve(corners[i], corners[(i + 1) % 4])));
            return brep;
        }
    }

    public partial class PlaneSurface : Surface
    {
        private Plane _plane;
        private Interval _x, _y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { _plane = plane; _x = xExtents; _y = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? _x : _y;
        public override Point3d PointAt(double u, double v) => _plane.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => _plane.ZAxis;
        public override IEnumerable<Point3d> DefiningPoints() => new[] { PointAt(_x.T0, _y.T0), PointAt(_x.T1, _y.T0), PointAt(_x.T1, _y.T1), PointAt(_x.T0, _y.T1) };
        public override bool TryGetPlane(out Plane plane, double tolerance) { plane = _plane; return true; }
        public override bool IsValid => _plane.IsValid && _x.IsValid && _y.IsValid;
        /// <summary>Moves the plane; a scale (similarity) scales the extents with it.</summary>
        public override bool Transform(Transform xform)
        {
            var o = xform * _plane.Origin;
            Vector3d xa = xform * (_plane.Origin + _plane.XAxis) - o, ya = xform * (_plane.Origin + _plane.YAxis) - o;
            double sx = xa.Length, sy = ya.Length;
            var p = new Plane(o, xa, ya);
            if (!p.IsValid) return false;
            _plane = p;
            _x = new Interval(_x.T0 * sx, _x.T1 * sx);
            _y = new Interval(_y.T0 * sy, _y.T1 * sy);
            return true;
        }
    }

    /// <summary>A degree-1 (bilinear) NURBS surface held as its grid of control points, domain 0..1 each way.</summary>
    public partial class NurbsSurface : Surface
    {
        private Point3d[,] _cv;
        internal NurbsSurface(Point3d[,] controlPoints) { _cv = controlPoints; }
        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4)
            => new NurbsSurface(new[,] { { corner1, corner4 }, { corner2, corner3 } });
        /// <summary>
        /// This stub always reports false here, while RhinoCommon reports true for a NURBS surface
        /// with weighted control points.
        /// </summary>
        public bool IsRational => false;
        public override Interval Domain(int direction) => new Interval(0, 1);
        public override Point3d PointAt(double u, double v)
        {
            int nu = _cv.GetLength(0) - 1, nv = _cv.GetLength(1) - 1;
            double fu = Math.Max(0, Math.Min(1, u)) * nu, fv = Math.Max(0, Math.Min(1, v)) * nv;
            int i = Math.Min(nu - 1, (int)fu), j = Math.Min(nv - 1, (int)fv);
            double a = fu - i, b = fv - j;
            return _cv[i, j] * ((1 - a) * (1 - b)) + _cv[i + 1, j] * (a * (1 - b)) + _cv[i + 1, j + 1] * (a * b) + _cv[i, j + 1] * ((1 - a) * b);
        }
        public override IEnumerable<Point3d> DefiningPoints() => _cv.Cast<Point3d>();
        public override bool IsValid => _cv.Cast<Point3d>().All(p => p.IsValid);
        public override bool Transform(Transform xform)
        {
            var moved = (Point3d[,])_cv.Clone();
            for (int i = 0; i < moved.GetLength(0); i++) for (int j = 0; j < moved.GetLength(1); j++) moved[i, j] = xform * moved[i, j];
            _cv = moved;
            return true;
        }
    }

    public abstract partial class RevSurface : Surface { }

    /// <summary>A profile swept along a straight path (no host input makes one).</summary>
    public partial class Extrusion : Surface
    {
        private readonly Curve _profile;
        internal Extrusion(Curve profile, Point3d pathStart, Point3d pathEnd) { _profile = profile; PathStart = pathStart; PathEnd = pathEnd; }
        public Point3d PathStart { get; }
        public Point3d PathEnd { get; }
        /// <summary>The profile at the path start (s = 0); other heights are not held.</summary>
        public Curve Profile3d(int profileIndex, double s) => profileIndex == 0 && s == 0 ? _profile : null;
        public override Interval Domain(int direction) => direction == 0 ? _profile.Domain : new Interval(0, 1);
        public override Point3d PointAt(double u, double v) => _profile.PointAt(u) + (PathEnd - PathStart) * v;
    }

    public partial class BrepVertex : Point
    {
        internal BrepVertex(Point3d location) : base(location) { }
    }

    /// <summary>An edge is a curve (as in RhinoCommon) backed by its edge curve.</summary>
    public partial class BrepEdge : Curve
    {
        private readonly Curve _curve;
        internal BrepEdge(Curve curve) { _curve = curve; }
        public override Interval Domain => _curve.Domain;
        public override Point3d PointAt(double t) => _curve.PointAt(t);
        internal override IEnumerable<double> SampleParameters() => _curve.SampleParameters();
        internal override void Extent(Point3d origin, Vector3d dir, ref double min, ref double max) => _curve.Extent(origin, dir, ref min, ref max);
        public override IEnumerable<Point3d> DefiningPoints() => _curve.DefiningPoints();
        public override double GetLength() => _curve.GetLength();
        public override bool IsClosed => _curve.IsClosed;
        public override bool TryGetPolyline(out Polyline polyline) => _curve.TryGetPolyline(out polyline);
        public override NurbsCurve ToNurbsCurve() => _curve.ToNurbsCurve();
    }

    public partial class BrepTrim
    {
        internal BrepTrim(BrepEdge edge) { Edge = edge; }
        public BrepEdge Edge { get; }
    }

    public partial class BrepLoop
    {
        public BrepTrimList Trims { get; } = new BrepTrimList();
    }

    /// <summary>A face is a surface (as in RhinoCommon) backed by its untrimmed surface, with its loops.</summary>
    public partial class BrepFace : Surface
    {
        private readonly Surface _surface;
        internal BrepFace(Surface surface) { _surface = surface; }
        public Surface UnderlyingSurface() => _surface;
        public BrepLoopList Loops { get; } = new BrepLoopList();
        public override Interval Domain(int direction) => _surface.Domain(direction);
        public override Point3d PointAt(double u, double v) => _surface.PointAt(u, v);
        public override Vector3d NormalAt(double u, double v) => _surface.NormalAt(u, v);
        public override IEnumerable<Point3d> DefiningPoints() => _surface.DefiningPoints();
        public override bool TryGetPlane(out Plane plane, double tolerance) => _surface.TryGetPlane(out plane, tolerance);
    }

    public abstract partial class BrepItemList<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public partial class BrepVertexList : BrepItemList<BrepVertex> { }
    public partial class BrepEdgeList : BrepItemList<BrepEdge> { }
    public partial class BrepFaceList : BrepItemList<BrepFace> { }
    public partial class BrepLoopList : BrepItemList<BrepLoop> { }
    public partial class BrepTrimList : BrepItemList<BrepTrim> { }
    public partial class BrepSurfaceList : BrepItemList<Surface> { }

    /// <summary>
    /// A Brep held as its vertices, edges (curves) and faces (surfaces with one loop each). Its extent is
    /// that of its vertices and edges; a pipe is held as its rail and radius, its extent the rail's grown by the radius.
    /// </summary>
    public partial class Brep : GeometryBase
    {
        public BrepVertexList Vertices { get; } = new BrepVertexList();
        public BrepEdgeList Edges { get; } = new BrepEdgeList();
        public BrepFaceList Faces { get; } = new BrepFaceList();
        public BrepSurfaceList Surfaces { get; } = new BrepSurfaceList();
        public bool IsSolid { get; private set; }
        private Curve _pipeRail;
        private double _pipeRadius;

        /// <summary>
        /// This stub calls a Brep valid when it has at least one face or a pipe rail. RhinoCommon
        /// checks the Brep's whole topology and geometry.
        /// </summary>
        public override bool IsValid => Faces.Count > 0 || _pipeRail != null;
        public override bool HasBrepForm => true;
        public override IEnumerable<Point3d> DefiningPoints() =>
            Vertices.Select(v => v.Location).Concat(Edges.SelectMany(e => e.DefiningPoints()))
                .Concat(Edges.Count == 0 ? Faces.SelectMany(f => f.DefiningPoints()) : Enumerable.Empty<Point3d>())
                .Concat(_pipeRail?.DefiningPoints() ?? Enumerable.Empty<Point3d>());
        internal override void Extent(Point3d origin, Vector3d dir, ref double min, ref double max)
        {
            foreach (var v in Vertices) { double d = (v.Location - origin) * dir; min = Math.Min(min, d); max = Math.Max(max, d); }
            foreach (var e in Edges) e.Extent(origin, dir, ref min, ref max);
            if (Edges.Count == 0) foreach (var f in Faces) f.Extent(origin, dir, ref min, ref max);
            if (_pipeRail != null)
            {
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                _pipeRail.Extent(origin, dir, ref lo, ref hi);
                min = Math.Min(min, lo - _pipeRadius);
                max = Math.Max(max, hi + _pipeRadius);
            }
        }

        internal BrepFace AddFace(Surface surface, IList<Point3d> corners, IEnumerable<Curve> edgeCurves)
        {
            foreach (var c in corners) Vertices.Items.Add(new BrepVertex(c));
            var face = new BrepFace(surface);
            var loop = new BrepLoop();
            foreach (var c in edgeCurves)
            {
                var edge = new BrepEdge(c);
                Edges.Items.Add(edge);
                loop.Trims.Items.Add(new BrepTrim(edge));
            }
            face.Loops.Items.Add(loop);
            Faces.Items.Add(face);
            Surfaces.Items.Add(surface);
            return face;
        }

        /// <summary>8 vertices, 12 line edges, 6 plane faces with outward normals.</summary>
        public static Brep CreateFromBox(Box box)
        {
            var c = box.GetCorners();
            var brep = new Brep { IsSolid = box.Volume > 0 };
            foreach (var p in c) brep.Vertices.Items.Add(new BrepVertex(p));
            var edgeIndex = new Dictionary<(int, int), BrepEdge>();
            int[][] edges = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
            foreach (var e in edges)
            {
                var edge = new BrepEdge(new LineCurve(c[e[0]], c[e[1]]));
                brep.Edges.Items.Add(edge);
                edgeIndex[(Math.Min(e[0], e[1]), Math.Max(e[0], e[1]))] = edge;
            }
            int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            foreach (var f in faces)
            {
                Vector3d x = c[f[1]] - c[f[0]], y = c[f[3]] - c[f[0]];
                var srf = new PlaneSurface(new Plane(c[f[0]], x, y), new Interval(0, x.Length), new Interval(0, y.Length));
                var face = new BrepFace(srf);
                var loop = new BrepLoop();
                for (int i = 0; i < 4; i++)
                {
                    int a = f[i], b = f[(i + 1) % 4];
                    loop.Trims.Items.Add(new BrepTrim(edgeIndex[(Math.Min(a, b), Math.Max(a, b))]));
                }
                face.Loops.Items.Add(loop);
                brep.Faces.Items.Add(face);
                brep.Surfaces.Items.Add(srf);
            }
            return brep;
        }

        /// <summary>The pipe held as its rail and radius: its boxes are the rail's boxes grown by the radius.</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians)
        {
            // Unlike RhinoCommon, which builds the pipe's surfaces, this stub's Brep has no
            // vertices, edges or faces. It holds only the rail and the radius. IsSolid is true
            // when the rail is closed or the cap mode is not None.
            if (rail == null || !(radius > 0)) return new Brep[0];
            return new[] { new Brep { _pipeRail = rail, _pipeRadius = radius, IsSolid = rail.IsClosed || cap != PipeCapMode.None } };
        }

        /// <summary>One planar face for a closed planar curve: its surface is the curve's rectangle in the curve's plane.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            // The stub's face is the untrimmed rectangle of the loop's bounding box, with one
            // vertex at the curve start and the loop as its only edge. RhinoCommon trims the
            // planar surface by the loop.
            if (inputLoop == null || !inputLoop.IsClosed || !inputLoop.TryGetPlane(out Plane plane, tolerance)) return null;
            inputLoop.GetBoundingBox(plane, out Box box);
            var brep = new Brep();
            brep.AddFace(new PlaneSurface(plane, box.X, box.Y), new[] { inputLoop.PointAtStart }, new[] { inputLoop });
            return new[] { brep };
        }

        internal double PipeVolume => _pipeRail == null ? 0 : Math.PI * _pipeRadius * _pipeRadius * _pipeRail.GetLength();
    }

    public partial struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly List<Point3f> _items = new List<Point3f>();
        public int Count => _items.Count;
        public Point3f this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Add(float x, float y, float z) { _items.Add(new Point3f(x, y, z)); return _items.Count - 1; }
        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
        public bool AddVertices(IEnumerable<Point3d> vertices) { foreach (var v in vertices) Add(v); return true; }
        public IEnumerator<Point3f> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly List<MeshFace> _items = new List<MeshFace>();
        public int Count => _items.Count;
        public MeshFace this[int index] => _items[index];
        public int AddFace(MeshFace face) { _items.Add(face); return _items.Count - 1; }
        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        public IEnumerator<MeshFace> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public override IEnumerable<Point3d> DefiningPoints() => Vertices.Select(v => (Point3d)v);
        public override bool HasBrepForm => true;
        internal IEnumerable<int[]> Triangles() => Faces.SelectMany(f => f.IsQuad ? new[] { new[] { f.A, f.B, f.C }, new[] { f.A, f.C, f.D } } : new[] { new[] { f.A, f.B, f.C } });
        /// <summary>Closed when every face side is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (Faces.Count == 0) return false;
                var count = new Dictionary<(int, int), int>();
                foreach (var f in Faces)
                {
                    var ix = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                    for (int i = 0; i < ix.Length; i++)
                    {
                        var key = (Math.Min(ix[i], ix[(i + 1) % ix.Length]), Math.Max(ix[i], ix[(i + 1) % ix.Length]));
                        count[key] = count.TryGetValue(key, out int n) ? n + 1 : 1;
                    }
                }
                return count.Values.All(n => n == 2);
            }
        }
    }

    public partial class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }

        /// <summary>A closed planar curve: the area it bounds and its centroid (polygon formula on its points).</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            // This stub treats the curve as the closed polygon through its defining points, so
            // curved spans count as straight sides. RhinoCommon integrates over the curve itself.
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out Plane plane, 1e-6)) return null;
            return Polygon(plane, closedPlanarCurve.DefiningPoints().ToList());
        }

        public static AreaMassProperties Compute(Surface surface)
        {
            if (surface == null) return null;
            // This stub approximates the area over a 16 by 16 parameter grid, with two triangles
            // per cell, which makes 512 triangles. RhinoCommon computes the area of the surface to
            // tolerance.
            const int n = 16;
            Interval u = surface.Domain(0), v = surface.Domain(1);
            double area = 0;
            Vector3d moment = Vector3d.Zero;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    Point3d a = surface.PointAt(u.ParameterAt((double)i / n), v.ParameterAt((double)j / n)),
                            b = surface.PointAt(u.ParameterAt((double)(i + 1) / n), v.ParameterAt((double)j / n)),
                            c = surface.PointAt(u.ParameterAt((double)(i + 1) / n), v.ParameterAt((double)(j + 1) / n)),
                            d = surface.PointAt(u.ParameterAt((double)i / n), v.ParameterAt((double)(j + 1) / n));
                    foreach (var t in new[] { new[] { a, b, c }, new[] { a, c, d } })
                    {
                        double ta = Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length / 2;
                        area += ta;
                        moment += new Vector3d((t[0] + t[1] + t[2]) / 3) * ta;
                    }
                }
            return area > 0 ? new AreaMassProperties { Area = area, Centroid = new Point3d(moment / area) } : null;
        }

        private static AreaMassProperties Polygon(Plane plane, List<Point3d> pts)
        {
            var uv = pts.Select(p => { plane.RemapToPlaneSpace(p, out Point3d l); return l; }).ToList();
            double a2 = 0, cx = 0, cy = 0;
            for (int i = 0; i < uv.Count; i++)
            {
                var p = uv[i]; var q = uv[(i + 1) % uv.Count];
                double cr = p.X * q.Y - q.X * p.Y;
                a2 += cr; cx += (p.X + q.X) * cr; cy += (p.Y + q.Y) * cr;
            }
            if (a2 == 0) return null;
            return new AreaMassProperties { Area = Math.Abs(a2) / 2, Centroid = plane.PointAt(cx / (3 * a2), cy / (3 * a2)) };
        }
    }

    public partial class VolumeMassProperties
    {
        public double Volume { get; private set; }

        /// <summary>A closed Brep: a pipe by its rail length, else by the divergence theorem over its plane faces.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double v = brep.PipeVolume;
            foreach (var f in brep.Faces)
            {
                var s = f.UnderlyingSurface();
                // This stub returns null as soon as any face is not planar, while RhinoCommon also
                // handles curved faces. In the line below, each face's area is taken as the
                // product of its domain lengths, which is its untrimmed rectangle. The pipe term
                // counts only the cross-section area times the rail length.
                if (!s.TryGetPlane(out Plane pl)) return null;
                v += new Vector3d(pl.Origin) * f.NormalAt(s.Domain(0).Mid, s.Domain(1).Mid) * s.Domain(0).Length * s.Domain(1).Length / 3;
            }
            return new VolumeMassProperties { Volume = Math.Abs(v) };
        }

        /// <summary>A closed mesh: the sum of the signed tetrahedra of its triangles.</summary>
        public static VolumeMassProperties Compute(Mesh mesh)
        {
            if (mesh == null || !mesh.IsClosed) return null;
            double v = 0;
            foreach (var t in mesh.Triangles())
            {
                Vector3d a = new Vector3d(mesh.Vertices[t[0]]), b = new Vector3d(mesh.Vertices[t[1]]), c = new Vector3d(mesh.Vertices[t[2]]);
                v += a * Vector3d.CrossProduct(b, c) / 6;
            }
            return new VolumeMassProperties { Volume = Math.Abs(v) };
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>
        /// The section of a convex Brep (a box): where its edges cross the plane, ordered around their
        /// centre into one closed polygon.
        /// </summary>
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionPoints = new Point3d[0];
            intersectionCurves = new Curve[0];
            if (brep == null || !plane.IsValid) return false;
            // This stub intersects only the Brep's edges with the plane and joins the hits into
            // one closed polygon ordered by angle about their centre. The result is correct only
            // for a convex Brep. Unlike RhinoCommon, intersectionPoints always stays empty.
            var hits = new List<Point3d>();
            void Hit(Point3d p) { if (!hits.Any(h => h.DistanceTo(p) <= tolerance)) hits.Add(p); }
            foreach (var edge in brep.Edges)
            {
                if (!edge.TryGetPolyline(out Polyline pl)) pl = new Polyline(edge.DefiningPoints());
                for (int i = 0; i + 1 < pl.Count; i++)
                {
                    double da = plane.DistanceTo(pl[i]), db = plane.DistanceTo(pl[i + 1]);
                    if (Math.Abs(da) <= tolerance) Hit(pl[i]);
                    if (Math.Abs(db) <= tolerance) Hit(pl[i + 1]);
                    if (da * db < 0 && Math.Abs(da) > tolerance && Math.Abs(db) > tolerance) Hit(pl[i] + (pl[i + 1] - pl[i]) * (da / (da - db)));
                }
            }
            // When fewer than three distinct hits are found, this stub returns true with no
            // curves.
            if (hits.Count < 3) return true;
            var centre = hits.Aggregate(Point3d.Origin, (s, p) => s + p) / hits.Count;
            var ring = hits.OrderBy(p => Math.Atan2((p - centre) * plane.YAxis, (p - centre) * plane.XAxis)).ToList();
            ring.Add(ring[0]);
            intersectionCurves = new Curve[] { new PolylineCurve(ring) };
            return true;
        }
    }
}
