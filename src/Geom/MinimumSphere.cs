using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace GalneTix.Geom
{
    /// <summary>
    /// Grasshopper component that computes, for each input geometry, an enclosing sphere plus its
    /// volume, area, center, radius and the points that support it; results are memoized per
    /// instance in _cachedResults keyed by GetGeometryId plus options.
    /// </summary>
    public class MinimumSphere : GH_Component
    {
        /// <summary>
        /// Self-contained incremental solver that keeps a small boundary set and rebuilds the
        /// sphere from it whenever a point falls outside; it never reads the document tolerance and
        /// uses its own epsilon instead.
        /// </summary>
        private static class MinimumBoundingSphereIncrement
        {
            /// <summary>
            /// Margin a boundary point must lie inside the rebuilt sphere before it is dropped;
            /// points within this distance of the surface stay in the boundary set.
            /// </summary>
            private static double epsilon = 0.0001;

            /// <summary>
            /// Incremental algorithm for finding the minimum bounding sphere
            /// </summary>
            /// <param name="points">List of points</param>
            /// <param name="boundaryPoints">Points that define the boundary</param>
            /// <param name="maxIterations">Maximum number of iterations</param>
            /// <param name="useRandomOrder">Use random order or sequential</param>
            /// <returns>The minimum bounding sphere</returns>
            public static Sphere GetMinimumBoundingSphere(
                List<Point3d> points,
                out List<Point3d> boundaryPoints,
                int maxIterations = int.MaxValue,
                bool useRandomOrder = true)
            {
                // A new unseeded Random per call, so with useRandomOrder the processing order, and
                // therefore the boundary points returned, can differ between runs on the same
                // input.
                Random rng = new Random();
                boundaryPoints = new List<Point3d>();
                // Works on a copy because points are removed as they are consumed; the caller's
                // list is left untouched.
                List<Point3d> workingPoints = new List<Point3d>(points);
                Sphere result = Sphere.Unset;

                if (workingPoints.Count == 0)
                {
                    // Empty input returns Sphere.Unset with an empty boundary list; callers must
                    // check IsValid.
                    return result;
                }

                // Initialize with the first two valid points
                if (workingPoints.Count == 1)
                {
                    result = new Sphere(workingPoints[0], 0.0);
                    boundaryPoints.Add(workingPoints[0]);
                    workingPoints.RemoveAt(0);
                }
                else if (workingPoints.Count > 1)
                {
                    // If the first two points coincide, Sphere2Points returns Sphere.Unset, and
                    // the later distance checks then run against an unset center and radius.
                    result = Sphere2Points(workingPoints[0], workingPoints[1]);
                    boundaryPoints.Add(workingPoints[0]);
                    boundaryPoints.Add(workingPoints[1]);
                    // Index 1 is removed before index 0 so that removing the first element does
                    // not shift the second one out from under its index.
                    workingPoints.RemoveAt(1);
                    workingPoints.RemoveAt(0);
                }

                // iterations counts points consumed after the seed pair, so maxIterations caps how
                // many of the remaining points are examined; with maxIterations equal to the point
                // count, as the callers pass, every point is examined.
                int iterations = 0;

                if (useRandomOrder)
                {
                    while (workingPoints.Count > 0 && iterations < maxIterations)
                    {
                        // Random pick without replacement: each pick is removed, so every
                        // remaining point is visited exactly once unless the cap is reached first.
                        int index = rng.Next(workingPoints.Count);
                        result = AddPoint(result, ref boundaryPoints, workingPoints[index]);
                        workingPoints.RemoveAt(index);
                        iterations++;
                    }
                }
                else
                {
                    while (workingPoints.Count > 0 && iterations < maxIterations)
                    {
                        result = AddPoint(result, ref boundaryPoints, workingPoints[0]);
                        workingPoints.RemoveAt(0);
                        iterations++;
                    }
                }

                return result;
            }

            /// <summary>
            /// Minimize the active set
            /// </summary>
            private static Sphere AddPoint(Sphere initialSphere, ref List<Point3d> boundaryPoints, Point3d newPoint)
            {
                Sphere currentSphere = initialSphere;

                // If point is outside sphere, add it to boundary
                if (newPoint.DistanceTo(currentSphere.Center) > currentSphere.Radius)
                {
                    boundaryPoints.Add(newPoint);

                    // Calculate new sphere with all boundary points
                    currentSphere = Sphere5Points(boundaryPoints);

                    // Remove points from boundary that are strictly inside the new sphere
                    for (int i = boundaryPoints.Count - 2; i >= 0; i--)
                    {
                        if (ContainsStrict(currentSphere, boundaryPoints[i], epsilon))
                        {
                            boundaryPoints.RemoveAt(i);
                        }
                    }

                    // Keep only a reasonable number of points
                    if (boundaryPoints.Count > 4)
                    {
                        boundaryPoints.RemoveAt(0);
                    }
                }

                return currentSphere;
            }

            /// <summary>
            /// Check if point is strictly inside sphere with epsilon tolerance
            /// </summary>
            private static bool ContainsStrict(Sphere sphere, Point3d point, double epsilon)
            {
                // True only when the point is at least epsilon inside. Example: radius 10 and
                // distance 9.99995 gives a margin of 0.00005, below 0.0001, so the point counts as
                // on the boundary and is kept.
                return sphere.Radius - sphere.Center.DistanceTo(point) >= epsilon;
            }

            /// <summary>
            /// Check if point is inside sphere
            /// </summary>
            private static bool Contains(Sphere sphere, Point3d point)
            {
                // Inclusive test with no tolerance, so round-off can reject a point that lies on
                // the surface.
                return sphere.Center.DistanceTo(point) <= sphere.Radius;
            }

            /// <summary>
            /// Calculate sphere from two points
            /// </summary>
            private static Sphere Sphere2Points(Point3d a, Point3d b)
            {
                Sphere result = Sphere.Unset;
                // The radius is half the distance between the points.
                // Example: (0,0,0) and (4,0,0) give center (2,0,0) and radius 2.
                double radius = a.DistanceTo(b) / 2.0;

                // Coincident or nearly coincident points yield Sphere.Unset instead of a
                // zero-radius sphere.
                if (radius > 1.0E-30)
                {
                    result = new Sphere((a + b) / 2.0, radius);
                }

                return result;
            }

            /// <summary>
            /// Calculate sphere from up to five points - checks all points
            /// </summary>
            private static Sphere Sphere5Points(List<Point3d> points)
            {
                Sphere best = Sphere.Unset;

                // For 4 or fewer points, use the enhanced methods
                if (points.Count <= 4)
                {
                    // Each case returns, so only a count of five or more reaches the 4-point
                    // combinations below; only the first five points are used.
                    switch (points.Count)
                    {
                        case 0:
                            return Sphere.Unset;
                        case 1:
                            return new Sphere(points[0], 0.0);
                        case 2:
                            return Sphere2Points(points[0], points[1]);
                        case 3:
                            // Enhanced to check all 3 possible sphere configurations
                            return CalculateSphereFrom3Points(points[0], points[1], points[2]);
                        case 4:
                            return CalculateSphereFrom4Points(points[0], points[1], points[2], points[3]);
                    }
                }

                // For 5 points, check different 4-point combinations
                Sphere abcd = CalculateSphereFrom4Points(points[1], points[2], points[3], points[4]);
                Sphere bcde = CalculateSphereFrom4Points(points[0], points[2], points[3], points[4]);
                Sphere cdea = CalculateSphereFrom4Points(points[0], points[1], points[3], points[4]);
                Sphere deab = CalculateSphereFrom4Points(points[0], points[1], points[2], points[4]);
                Sphere eabc = CalculateSphereFrom4Points(points[0], points[1], points[2], points[3]);

                // Collect all valid spheres
                List<Sphere> validSpheres = new List<Sphere>();
                // If no candidate contains its omitted point, best stays Sphere.Unset and AddPoint
                // returns an unset sphere.
                if (Contains(abcd, points[0])) validSpheres.Add(abcd);
                if (Contains(bcde, points[1])) validSpheres.Add(bcde);
                if (Contains(cdea, points[2])) validSpheres.Add(cdea);
                if (Contains(deab, points[3])) validSpheres.Add(deab);
                if (Contains(eabc, points[4])) validSpheres.Add(eabc);

                // Choose the smallest valid sphere
                if (validSpheres.Count > 0)
                {
                    best = validSpheres[0];
                    for (int i = 1; i < validSpheres.Count; i++)
                    {
                        if (validSpheres[i].Radius < best.Radius)
                        {
                            best = validSpheres[i];
                        }
                    }
                }

                return best;
            }

            /// <summary>
            /// Calculate sphere from 3 points - enhanced to return best configuration
            /// </summary>
            private static Sphere CalculateSphereFrom3Points(Point3d a, Point3d b, Point3d c)
            {
                // Calculate the circumscribed sphere (all points on boundary)
                Sphere circumSphere = GetCircumSphere(a, b, c);

                // Check all three pairwise configurations
                Sphere abSphere = Sphere2Points(a, b);
                Sphere acSphere = Sphere2Points(a, c);
                Sphere bcSphere = Sphere2Points(b, c);

                // Find the smallest containing sphere
                Sphere best = circumSphere;

                // Check if AB sphere contains C
                if (abSphere.IsValid && abSphere.Center.DistanceTo(c) <= abSphere.Radius)
                {
                    if (abSphere.Radius < best.Radius)
                    {
                        best = abSphere;
                    }
                }

                // Check if AC sphere contains B
                if (acSphere.IsValid && acSphere.Center.DistanceTo(b) <= acSphere.Radius)
                {
                    if (acSphere.Radius < best.Radius)
                    {
                        best = acSphere;
                    }
                }

                // Check if BC sphere contains A
                if (bcSphere.IsValid && bcSphere.Center.DistanceTo(a) <= bcSphere.Radius)
                {
                    if (bcSphere.Radius < best.Radius)
                    {
                        best = bcSphere;
                    }
                }

                return best;
            }

            /// <summary>
            /// Calculate sphere from 4 points - enhanced to return best configuration
            /// </summary>
            private static Sphere CalculateSphereFrom4Points(Point3d a, Point3d b, Point3d c, Point3d d)
            {
                // Calculate the circumscribed sphere (all points on boundary)
                Sphere circumSphere = GetCircumSphere(a, b, c, d);

                // Check all four possible 3-point configurations
                Sphere abcSphere = CalculateSphereFrom3Points(a, b, c);
                Sphere abdSphere = CalculateSphereFrom3Points(a, b, d);
                Sphere acdSphere = CalculateSphereFrom3Points(a, c, d);
                Sphere bcdSphere = CalculateSphereFrom3Points(b, c, d);

                // Find the smallest containing sphere
                Sphere best = circumSphere;

                // Check if ABC sphere contains D
                if (abcSphere.IsValid && abcSphere.Center.DistanceTo(d) <= abcSphere.Radius)
                {
                    if (abcSphere.Radius < best.Radius)
                    {
                        best = abcSphere;
                    }
                }

                // Check if ABD sphere contains C
                if (abdSphere.IsValid && abdSphere.Center.DistanceTo(c) <= abdSphere.Radius)
                {
                    if (abdSphere.Radius < best.Radius)
                    {
                        best = abdSphere;
                    }
                }

                // Check if ACD sphere contains B
                if (acdSphere.IsValid && acdSphere.Center.DistanceTo(b) <= acdSphere.Radius)
                {
                    if (acdSphere.Radius < best.Radius)
                    {
                        best = acdSphere;
                    }
                }

                // Check if BCD sphere contains A
                if (bcdSphere.IsValid && bcdSphere.Center.DistanceTo(a) <= bcdSphere.Radius)
                {
                    if (bcdSphere.Radius < best.Radius)
                    {
                        best = bcdSphere;
                    }
                }

                return best;
            }

            /// <summary>
            /// Calculate circumscribed sphere of a triangle (3 points)
            /// </summary>
            private static Sphere GetCircumSphere(Point3d a, Point3d b, Point3d c)
            {
                // Circumcenter formula relative to a: center = a + ((n x ab)|ac|^2 + (ac x
                // n)|ab|^2) / (2|n|^2), where n = ab x ac. Example: a=(0,0,0), b=(2,0,0),
                // c=(0,2,0) gives center (1,1,0) and radius sqrt(2).
                Vector3d c_a = c - a;
                Vector3d b_a = b - a;
                Vector3d crossABAC = Vector3d.CrossProduct(b_a, c_a);

                Sphere result = Sphere.Unset;

                // The cross product's length is twice the triangle's area; below 1e-12 the points
                // count as collinear and the formula would divide by almost zero.
                if (crossABAC.Length > 1.0E-12)
                {
                    Vector3d crossOutABAC = ((Vector3d.CrossProduct(crossABAC, b_a) * c_a.SquareLength) +
                                             (Vector3d.CrossProduct(c_a, crossABAC) * b_a.SquareLength)) /
                                            (2.0 * crossABAC.SquareLength);

                    // The radius is the distance from a to the circumcenter.
                    double radius = crossOutABAC.Length;
                    result = new Sphere(a + crossOutABAC, radius);
                }
                else
                {
                    // Points are collinear - return sphere from the two farthest points
                    Sphere sphereAB = new Sphere((a + b) / 2.0, a.DistanceTo(b) / 2.0);
                    Sphere sphereAC = new Sphere((a + c) / 2.0, a.DistanceTo(c) / 2.0);
                    Sphere sphereBC = new Sphere((b + c) / 2.0, b.DistanceTo(c) / 2.0);

                    result = sphereAB;
                    if (sphereAC.Radius > result.Radius) result = sphereAC;
                    if (sphereBC.Radius > result.Radius) result = sphereBC;
                }

                return result;
            }

            /// <summary>
            /// Calculate circumscribed sphere of a tetrahedron (4 points)
            /// </summary>
            private static Sphere GetCircumSphere(Point3d p1, Point3d p2, Point3d p3, Point3d p4)
            {
                // Cramer's rule for the sphere through four points: m1 is the [x y z 1] matrix, m2
                // to m4 drop one coordinate column and add |p|^2, and m5 holds [|p|^2 x y z].
                // These determinants give the center and radius.
                Transform m1 = new Transform(1.0);
                m1[0, 0] = p1.X; m1[0, 1] = p1.Y; m1[0, 2] = p1.Z; m1[0, 3] = 1;
                m1[1, 0] = p2.X; m1[1, 1] = p2.Y; m1[1, 2] = p2.Z; m1[1, 3] = 1;
                m1[2, 0] = p3.X; m1[2, 1] = p3.Y; m1[2, 2] = p3.Z; m1[2, 3] = 1;
                m1[3, 0] = p4.X; m1[3, 1] = p4.Y; m1[3, 2] = p4.Z; m1[3, 3] = 1;

                Transform m2 = new Transform(1.0);
                m2[0, 0] = p1.X * p1.X + p1.Y * p1.Y + p1.Z * p1.Z; m2[0, 1] = p1.Y; m2[0, 2] = p1.Z; m2[0, 3] = 1;
                m2[1, 0] = p2.X * p2.X + p2.Y * p2.Y + p2.Z * p2.Z; m2[1, 1] = p2.Y; m2[1, 2] = p2.Z; m2[1, 3] = 1;
                m2[2, 0] = p3.X * p3.X + p3.Y * p3.Y + p3.Z * p3.Z; m2[2, 1] = p3.Y; m2[2, 2] = p3.Z; m2[2, 3] = 1;
                m2[3, 0] = p4.X * p4.X + p4.Y * p4.Y + p4.Z * p4.Z; m2[3, 1] = p4.Y; m2[3, 2] = p4.Z; m2[3, 3] = 1;

                Transform m3 = new Transform(1.0);
                m3[0, 0] = p1.X * p1.X + p1.Y * p1.Y + p1.Z * p1.Z; m3[0, 1] = p1.X; m3[0, 2] = p1.Z; m3[0, 3] = 1;
                m3[1, 0] = p2.X * p2.X + p2.Y * p2.Y + p2.Z * p2.Z; m3[1, 1] = p2.X; m3[1, 2] = p2.Z; m3[1, 3] = 1;
                m3[2, 0] = p3.X * p3.X + p3.Y * p3.Y + p3.Z * p3.Z; m3[2, 1] = p3.X; m3[2, 2] = p3.Z; m3[2, 3] = 1;
                m3[3, 0] = p4.X * p4.X + p4.Y * p4.Y + p4.Z * p4.Z; m3[3, 1] = p4.X; m3[3, 2] = p4.Z; m3[3, 3] = 1;

                Transform m4 = new Transform(1.0);
                m4[0, 0] = p1.X * p1.X + p1.Y * p1.Y + p1.Z * p1.Z; m4[0, 1] = p1.X; m4[0, 2] = p1.Y; m4[0, 3] = 1;
                m4[1, 0] = p2.X * p2.X + p2.Y * p2.Y + p2.Z * p2.Z; m4[1, 1] = p2.X; m4[1, 2] = p2.Y; m4[1, 3] = 1;
                m4[2, 0] = p3.X * p3.X + p3.Y * p3.Y + p3.Z * p3.Z; m4[2, 1] = p3.X; m4[2, 2] = p3.Y; m4[2, 3] = 1;
                m4[3, 0] = p4.X * p4.X + p4.Y * p4.Y + p4.Z * p4.Z; m4[3, 1] = p4.X; m4[3, 2] = p4.Y; m4[3, 3] = 1;

                Transform m5 = new Transform(1.0);
                m5[0, 0] = p1.X * p1.X + p1.Y * p1.Y + p1.Z * p1.Z; m5[0, 1] = p1.X; m5[0, 2] = p1.Y; m5[0, 3] = p1.Z;
                m5[1, 0] = p2.X * p2.X + p2.Y * p2.Y + p2.Z * p2.Z; m5[1, 1] = p2.X; m5[1, 2] = p2.Y; m5[1, 3] = p2.Z;
                m5[2, 0] = p3.X * p3.X + p3.Y * p3.Y + p3.Z * p3.Z; m5[2, 1] = p3.X; m5[2, 2] = p3.Y; m5[2, 3] = p3.Z;
                m5[3, 0] = p4.X * p4.X + p4.Y * p4.Y + p4.Z * p4.Z; m5[3, 1] = p4.X; m5[3, 2] = p4.Y; m5[3, 3] = p4.Z;

                // Coplanar input makes m1.Determinant zero. The division then yields infinity or
                // NaN and the sphere is not valid, which the IsValid checks in the callers reject.
                Point3d center = new Point3d(
                    m2.Determinant / (2.0 * m1.Determinant),
                    -m3.Determinant / (2.0 * m1.Determinant),
                    m4.Determinant / (2.0 * m1.Determinant)
                );

                // Radius is sqrt(Dx^2 + Dy^2 + Dz^2 - 4*a*c) / (2|a|), with a the m1 determinant
                // and c the m5 determinant.
                double radius = Math.Sqrt(m2.Determinant * m2.Determinant + m3.Determinant * m3.Determinant +
                                          m4.Determinant * m4.Determinant - 4.0 * m1.Determinant * m5.Determinant) /
                                (2.0 * Math.Abs(m1.Determinant));

                return new Sphere(center, radius);
            }
        }

        /// <summary>
        /// Hit counts per cache key; CleanupCache evicts the lowest counts first once
        /// _cachedResults exceeds 100 entries.
        /// </summary>
        private Dictionary<string, int> _cacheHits = new Dictionary<string, int>();
        /// <summary>
        /// Maps a key to a finished sphere, including the 1.002 margin. Entries live as long as
        /// this component instance.
        /// </summary>
        private Dictionary<string, Sphere> _cachedResults = new Dictionary<string, Sphere>();

        /// <summary>
        /// Toggle flags flipped by the menu handlers; a link opens only on every other click.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_D = false;

        public MinimumSphere()
          : base("MinBSphere", "LA_MinBSph",
              "Computes the minimum bounding sphere for a geometry (2D/3D).\nRight click on this component for more info.\nby Marco Bellini",
              "Zallenia", "5.Geom")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Input geometry to calculate minimum bounding sphere", GH_ParamAccess.list);
            pManager.AddBooleanParameter("UseExact", "E", "Use exact algorithm (slower but more accurate)", GH_ParamAccess.item, false);
            // Values outside 0..3 are reset to 0 in SolveInstance with a warning. Whether 1
            // (Ritter) or 2 (Welzl) actually runs also depends on UseExact; see
            // CalculateMinimumBoundingSphere.
            pManager.AddIntegerParameter("Algorithm", "A", "Algorithm type: 0=Auto, 1=Ritter, 2=Welzl, 3=Incremental", GH_ParamAccess.item, 0);
            pManager[2].Optional = true;

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "I", "Information about the algorithm used", GH_ParamAccess.list);
            pManager.AddGeometryParameter("MinSphere", "MinBS", "Minimum bounding sphere", GH_ParamAccess.list);
            pManager.AddNumberParameter("Volume", "V", "Volume of the minimum bounding sphere", GH_ParamAccess.list);
            pManager.AddNumberParameter("Area", "A", "Surface area of the minimum bounding sphere", GH_ParamAccess.list);
            pManager.AddPointParameter("Center", "C", "Center of the minimum bounding sphere", GH_ParamAccess.list);
            pManager.AddNumberParameter("Radius", "R", "Radius of the minimum bounding sphere", GH_ParamAccess.list);
            pManager.AddPointParameter("KeyPoints", "P", "Key points used to calculate the minimum sphere", GH_ParamAccess.tree);

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        /// <summary>
        /// Processes every input geometry separately. Output lists stay aligned with each other but
        /// not with the input, because null or failed items add only an Info line; KeyPoints
        /// branches use the input index as their path, so they stay traceable.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<GeometryBase> geometries = new List<GeometryBase>();
            bool useExact = false;
            int algorithmType = 0; // Default to auto

            // An empty list ends the solve with no outputs at all, not empty lists.
            if (!DA.GetDataList(0, geometries) || geometries.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid geometry input.");
                return;
            }

            DA.GetData(1, ref useExact);
            DA.GetData(2, ref algorithmType);

            // Validate algorithm type
            if (algorithmType < 0 || algorithmType > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid algorithm type. Using automatic selection (0).");
                algorithmType = 0;
            }

            List<Sphere> minSpheres = new List<Sphere>();
            List<Point3d> centers = new List<Point3d>();
            List<double> radii = new List<double>();
            List<double> volumes = new List<double>();
            List<double> areas = new List<double>();
            GH_Structure<GH_Point> keyPointsTree = new GH_Structure<GH_Point>();
            List<string> resultInfo = new List<string>();

            for (int i = 0; i < geometries.Count; i++)
            {
                GeometryBase geometry = geometries[i];
                if (geometry == null)
                {
                    // A null item produces only an Info entry and no sphere, so later output
                    // indices shift relative to input indices.
                    resultInfo.Add("Geometry at index " + i + ": Invalid geometry");
                    continue;
                }

                // cache key using geometry identity + options + algorithm for robust memoization
                string geometryId = GetGeometryId(geometry);
                // The key combines geometry identity with both options, so changing Exact or
                // Algorithm never reuses a sphere computed with other settings.
                string cacheKey = geometryId + (useExact ? "_exact" : "_approx") + "_alg" + algorithmType;

                Sphere minSphere = Sphere.Unset;
                List<Point3d> keyPoints = new List<Point3d>();
                string calcMethod = "";

                // Check cache first - but don't allow invalid spheres to be cached
                if (!string.IsNullOrEmpty(cacheKey) && _cachedResults.ContainsKey(cacheKey))
                {
                    minSphere = _cachedResults[cacheKey];
                    // A hit raises the entry's count, which protects it from eviction in
                    // CleanupCache.
                    if (_cacheHits.ContainsKey(cacheKey)) _cacheHits[cacheKey]++; else _cacheHits[cacheKey] = 1;

                    // Validate cached result by checking some points
                    bool cachedValid = true;
                    // Check a sampling of the geometry points against the cached sphere
                    List<Point3d> checkPoints = ExtractOptimalPointsFromGeometry(geometry, 50);

                    // Add a small tolerance to validate cached spheres
                    double validationTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 2.0;

                    foreach (Point3d pt in checkPoints)
                    {
                        if (pt.DistanceTo(minSphere.Center) > minSphere.Radius + validationTolerance)
                        {
                            cachedValid = false;
                            break;
                        }
                    }

                    if (!cachedValid)
                    {
                        // Invalid cached result, so remove it from cache and recalculate
                        _cachedResults.Remove(cacheKey);
                        if (_cacheHits.ContainsKey(cacheKey)) _cacheHits.Remove(cacheKey);
                        // Resetting to Unset makes the IsValid check below recompute this
                        // geometry.
                        minSphere = Sphere.Unset; // Mark for recalculation
                    }
                    else
                    {
                        // Cached result is valid, but we still need to get key points
                        keyPoints = FindPointsOnSphere(checkPoints, minSphere);
                        calcMethod = "Cached Result";
                    }
                }

                // If no valid cached result or it's invalid, calculate
                if (!minSphere.IsValid || minSphere.Radius <= 0)
                {
                    try
                    {
                        // Calculate minimum bounding sphere with specified algorithm
                        Tuple<Sphere, List<Point3d>, string> result =
                            CalculateMinimumBoundingSphere(geometry, useExact, algorithmType);

                        minSphere = result.Item1;
                        keyPoints = result.Item2;
                        calcMethod = result.Item3;

                        // Check if the resulting sphere is valid
                        if (!minSphere.IsValid || minSphere.Radius <= 0)
                        {
                            // Fallback to bounding box
                            BoundingBox bbox = geometry.GetBoundingBox(true);
                            if (bbox.IsValid)
                            {
                                Point3d center = bbox.Center;
                                double maxRadius = 0;
                                Point3d[] corners = bbox.GetCorners();
                                keyPoints = corners.ToList();

                                foreach (Point3d corner in corners)
                                {
                                    double dist = center.DistanceTo(corner);
                                    if (dist > maxRadius) maxRadius = dist;
                                }

                                minSphere = new Sphere(center, maxRadius);
                                calcMethod = "Bounding Box (Fallback)";
                            }
                        }

                        // More robust validation - check against multiple extreme points
                        List<Point3d> validationPoints = ExtractOptimalPointsFromGeometry(geometry, 100);
                        double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 2.0;
                        bool allPointsContained = true;

                        foreach (Point3d pt in validationPoints)
                        {
                            // Each outside point moves the center toward it by half the gap and
                            // grows the radius by the same amount. The sphere's far side stays
                            // put, but the point is still outside by half the gap; the 1.002
                            // margin below and later passes may or may not cover it.
                            if (pt.DistanceTo(minSphere.Center) > minSphere.Radius + tolerance)
                            {
                                // Point is outside, adjust sphere
                                Vector3d direction = pt - minSphere.Center;
                                direction.Unitize();

                                // Calculate required expansion
                                double currentDist = pt.DistanceTo(minSphere.Center);
                                double requiredExpansion = currentDist - minSphere.Radius;
                                // Example: radius 10 and a point at distance 12 give expandRadius
                                // 1, so the new radius is 11 and the center shifts 1 toward the
                                // point.
                                double expandRadius = requiredExpansion * 0.5; // Half the needed expansion

                                // Adjust sphere center and radius
                                minSphere = new Sphere(
                                    minSphere.Center + (direction * expandRadius),
                                    minSphere.Radius + expandRadius
                                );

                                allPointsContained = false;
                            }
                        }

                        // If we had to adjust, recalculate key points
                        if (!allPointsContained)
                        {
                            keyPoints = FindPointsOnSphere(validationPoints, minSphere);
                            calcMethod += " (Adjusted)";
                        }

                        // Apply a small safety factor for final validation
                        minSphere = new Sphere(minSphere.Center, minSphere.Radius * 1.002);

                        // Cache the result - only if valid
                        if (!string.IsNullOrEmpty(cacheKey) && minSphere.IsValid && cacheKey.Length > 8)
                        {
                            _cachedResults[cacheKey] = minSphere;
                            _cacheHits[cacheKey] = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Emergency fallback - bounding box
                        BoundingBox bbox = geometry.GetBoundingBox(true);
                        if (bbox.IsValid)
                        {
                            Point3d center = bbox.Center;
                            double maxRadius = 0;
                            Point3d[] corners = bbox.GetCorners();
                            keyPoints = corners.ToList();

                            foreach (Point3d corner in corners)
                            {
                                double dist = center.DistanceTo(corner);
                                if (dist > maxRadius) maxRadius = dist;
                            }

                            minSphere = new Sphere(center, maxRadius);
                            calcMethod = "Bounding Box (Error fallback - " + ex.Message + ")";
                        }
                    }
                }

                // Add results
                if (minSphere.IsValid)
                {
                    minSpheres.Add(minSphere);
                    centers.Add(minSphere.Center);
                    radii.Add(minSphere.Radius);
                    // Volume 4/3*pi*r^3 and area 4*pi*r^2. Example: r = 2 gives about 33.51 and
                    // 50.27.
                    volumes.Add((4.0 / 3.0) * Math.PI * Math.Pow(minSphere.Radius, 3));
                    areas.Add(4.0 * Math.PI * Math.Pow(minSphere.Radius, 2));

                    string geomType = geometry.GetType().Name;
                    resultInfo.Add($"Geometry {i} ({geomType}): {calcMethod}");

                    // Add key points to tree
                    GH_Path path = new GH_Path(i);
                    foreach (Point3d pt in keyPoints)
                    {
                        keyPointsTree.Append(new GH_Point(pt), path);
                    }
                }
                else
                {
                    resultInfo.Add($"Geometry {i}: Failed to calculate valid sphere");
                }
            }

            DA.SetDataList(0, resultInfo);
            DA.SetDataList(1, minSpheres);
            DA.SetDataList(2, volumes);
            DA.SetDataList(3, areas);
            DA.SetDataList(4, centers);
            DA.SetDataList(5, radii);
            DA.SetDataTree(6, keyPointsTree);

            // Clear old cache entries to prevent memory leaks
            CleanupCache();
        }

        /// <summary>
        /// Get a unique identifier for geometry to use in caching
        /// </summary>
        private string GetGeometryId(GeometryBase geometry)
        {
            // Check for type
            string geomType = geometry.GetType().Name;

            // For Goo types, try to get the actual geometry (note this modifies local copy only)
            IGH_GeometricGoo gooItem = geometry as IGH_GeometricGoo;
            if (gooItem != null)
            {
                // If we can get a reference ID, use it as it's most reliable
                if (gooItem.ReferenceID != Guid.Empty)
                    return geomType + "_" + gooItem.ReferenceID.ToString();

                // Try to unwrap without modifying the component's input
                GeometryBase unwrapped = gooItem.ScriptVariable() as GeometryBase;
                if (unwrapped != null)
                    geometry = unwrapped;
            }

            // Calculate bounding box for basic spatial identity
            BoundingBox bbox = geometry.GetBoundingBox(true);
            if (bbox.IsValid)
            {
                // Create hash from bounding box
                int bboxHash = bbox.Min.GetHashCode() ^ bbox.Max.GetHashCode();

                // For curves, include properties relevant for memoization
                if (geometry is Curve curve)
                {
                    double length = curve.GetLength();
                    int domainHash = curve.Domain.T0.GetHashCode() ^ curve.Domain.T1.GetHashCode();

                    // Count control points for NURBS curves
                    int ncp = 0;
                    Rhino.Geometry.NurbsCurve nurbsCurve = curve.ToNurbsCurve();
                    if (nurbsCurve != null)
                    {
                        ncp = nurbsCurve.Points.Count;
                    }

                    // Length is rounded to 3 decimals, so curves whose lengths differ below 0.001
                    // match on that part and must differ elsewhere in the key.
                    return $"{geomType}_L{length:F3}_D{domainHash}_CP{ncp}_BBox{bboxHash}";
                }
                // For polysurfaces and breps, include face/edge/vertex count 
                else if (geometry is Brep brep)
                {
                    int faceCount = brep.Faces.Count;
                    int edgeCount = brep.Edges.Count;
                    int vertexCount = brep.Vertices.Count;
                    bool isSolid = brep.IsSolid;

                    // Calculate a hash from some vertices for better uniqueness
                    int vertexHash = 0;
                    // Only the first five vertices feed the hash, so changes to later vertices
                    // alone do not alter this part of the key.
                    for (int i = 0; i < Math.Min(brep.Vertices.Count, 5); i++)
                    {
                        vertexHash ^= brep.Vertices[i].Location.GetHashCode();
                    }

                    return $"{geomType}_F{faceCount}_E{edgeCount}_V{vertexCount}_S{isSolid}_VH{vertexHash}_BBox{bboxHash}";
                }
                // For meshes, include vertex/face count
                else if (geometry is Mesh mesh)
                {
                    int vertexCount = mesh.Vertices.Count;
                    int faceCount = mesh.Faces.Count;

                    // Calculate hash from some vertices
                    int vertexHash = 0;
                    for (int i = 0; i < Math.Min(mesh.Vertices.Count, 5); i++)
                    {
                        vertexHash ^= mesh.Vertices[i].GetHashCode();
                    }

                    return $"{geomType}_V{vertexCount}_F{faceCount}_VH{vertexHash}_BBox{bboxHash}";
                }
                // For surfaces, include domain info
                else if (geometry is Surface surface)
                {
                    int domainHash = surface.Domain(0).GetHashCode() ^ surface.Domain(1).GetHashCode();

                    // Sample points on surface to create unique fingerprint
                    int pointsHash = 0;
                    // Samples the parameters 0 and 1 on each axis, i.e. four points, which are the
                    // surface corners only when the domain is 0..1.
                    for (double u = 0; u <= 1.0; u += 1.0)
                    {
                        for (double v = 0; v <= 1.0; v += 1.0)
                        {
                            pointsHash ^= surface.PointAt(u, v).GetHashCode();
                        }
                    }

                    return $"{geomType}_D{domainHash}_PH{pointsHash}_BBox{bboxHash}";
                }

                // For other types, at least use the bounding box hash
                return $"{geomType}_O{geometry.GetHashCode()}_BBox{bboxHash}";
            }

            // Fallback for an invalid bounding box: a tick-based key is new on every solve, so it
            // never hits the cache.
            return $"{geomType}_default_{DateTime.Now.Ticks}";
        }

        /// <summary>
        /// Check if a Brep is a tube or cylinder
        /// </summary>
        private bool IsCylinderLike(Brep brep)
        {
            if (brep == null || !brep.IsValid || !brep.IsSolid)
                return false;

            // A cylinder has 2 planar faces and a curved face
            if (brep.Faces.Count < 3)
                return false;

            int planarCount = 0;
            int cylindricalFaces = 0;

            foreach (BrepFace face in brep.Faces)
            {
                if (face.IsPlanar())
                {
                    planarCount++;
                }
                else
                {
                    // Check for cylindrical/tube-like faces
                    Surface surface = face.UnderlyingSurface();
                    if (surface is RevSurface || surface is PlaneSurface ||
                        (surface as NurbsSurface)?.IsRational == true)
                    {
                        cylindricalFaces++;
                    }
                }
            }

            // Tube-like if it has planar faces (ends) and cylindrical faces
            return planarCount >= 2 && cylindricalFaces >= 1;
        }

        /// <summary>
        /// Analyze a cylinder or tube-shaped Brep for optimal sphere calculation
        /// </summary>
        private List<Point3d> AnalyzeCylinderLikeGeometry(Brep brep)
        {
            List<Point3d> points = new List<Point3d>();
            List<BrepFace> planarFaces = new List<BrepFace>();

            // Identify planar faces
            foreach (BrepFace face in brep.Faces)
            {
                if (face.IsPlanar())
                {
                    planarFaces.Add(face);
                }
            }

            if (planarFaces.Count < 2)
                return points;

            // Get center points of caps for a tube/cylinder
            foreach (BrepFace face in planarFaces)
            {
                // Get center of face
                Surface surface = face.UnderlyingSurface();
                // The midpoint of the underlying surface's domain, which for a trimmed cap need
                // not be the visible cap center.
                Point3d center = surface.PointAt(
                    surface.Domain(0).Mid,
                    surface.Domain(1).Mid
                );
                points.Add(center);
            }

            // Add point from each cap center
            if (planarFaces.Count == 2)
            {
                // Get radius from face boundaries
                BrepFace face1 = planarFaces[0];
                BrepFace face2 = planarFaces[1];

                Point3d center1 = face1.PointAt(
                    face1.Domain(0).Mid,
                    face1.Domain(1).Mid
                );

                Point3d center2 = face2.PointAt(
                    face2.Domain(0).Mid,
                    face2.Domain(1).Mid
                );

                // Estimate vector between centers
                Vector3d axis = center2 - center1;
                axis.Unitize();

                // Create perpendicular vectors
                Vector3d perp1 = Vector3d.CrossProduct(axis, Vector3d.XAxis);
                // If the axis is nearly parallel to X, the cross product is nearly zero, so Y is
                // used to keep a usable perpendicular.
                if (perp1.Length < 0.01) perp1 = Vector3d.CrossProduct(axis, Vector3d.YAxis);
                perp1.Unitize();
                Vector3d perp2 = Vector3d.CrossProduct(axis, perp1);
                perp2.Unitize();

                // Estimate radius from face edges
                double radius = 0;
                // Only face1's loops set the radius, and each edge is sampled at 5 evenly spaced
                // parameters; the same ring is placed around center2.
                foreach (BrepLoop loop in face1.Loops)
                {
                    foreach (BrepTrim trim in loop.Trims)
                    {
                        NurbsCurve nc = trim.Edge?.ToNurbsCurve();
                        if (nc != null)
                        {
                            for (int i = 0; i <= 4; i++)
                            {
                                double t = i / 4.0;
                                Point3d edgePt = nc.PointAt(nc.Domain.ParameterAt(t));
                                double dist = edgePt.DistanceTo(center1);
                                if (dist > radius) radius = dist;
                            }
                        }
                    }
                }

                // Add points around cylinder circumference at cap centers
                if (radius > 0)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        // Steps of 45 degrees: eight points at 0, 45, ..., 315 degrees per cap.
                        double angle = i * Math.PI / 4.0;
                        Vector3d offset = perp1 * Math.Cos(angle) + perp2 * Math.Sin(angle);
                        offset *= radius;

                        points.Add(center1 + offset);
                        points.Add(center2 + offset);
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Check if a Brep is box-like
        /// </summary>
        private bool IsBoxLike(Brep brep)
        {
            if (brep == null || !brep.IsValid || !brep.IsSolid)
                return false;

            // A box typically has 6 planar faces
            if (brep.Faces.Count != 6 || brep.Vertices.Count != 8)
                return false;

            // Check if all faces are planar
            foreach (BrepFace face in brep.Faces)
            {
                if (!face.IsPlanar())
                    return false;
            }

            // Check face normals - should be 3 unique directions
            List<Vector3d> uniqueNormals = new List<Vector3d>();

            foreach (BrepFace face in brep.Faces)
            {
                Surface surface = face.UnderlyingSurface();
                Vector3d normal = surface.NormalAt(
                    surface.Domain(0).Mid,
                    surface.Domain(1).Mid
                );
                normal.Unitize();

                bool isUnique = true;
                foreach (Vector3d n in uniqueNormals)
                {
                    if (normal.IsParallelTo(n) == 1)
                    {
                        // Two faces with the same normal direction rule out a box.
                        return false; // Two faces with same normal
                    }

                    if (normal.IsParallelTo(n) == -1)
                    {
                        isUnique = false; // Opposite normals (part of a pair)
                        break;
                    }
                }

                if (isUnique)
                    uniqueNormals.Add(normal);
            }

            return uniqueNormals.Count == 3;
        }

        /// <summary>
        /// Extract optimal points from a geometry for sphere calculation
        /// </summary>
        private List<Point3d> ExtractOptimalPointsFromGeometry(GeometryBase geometry, int maxPoints)
        {
            List<Point3d> points = new List<Point3d>();
            double absTol = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            try
            {
                // Handle curves specially for better circle/arc handling
                if (geometry is Curve curve)
                {
                    // A linear curve's enclosing sphere is set by its endpoints alone, so two
                    // points suffice.
                    if (curve.IsLinear(absTol))
                    {
                        // This is just a line, use endpoints
                        points.Add(curve.PointAtStart);
                        points.Add(curve.PointAtEnd);
                        return points;
                    }

                    // For circles, get points evenly distributed around the circle
                    if (curve.TryGetCircle(out Circle circleResult))
                    {
                        int pointCount = Math.Min(36, maxPoints);
                        double delta = (2.0 * Math.PI) / pointCount;

                        // Floating-point angle stepping can add one extra point near 2*pi;
                        // duplicates only cost time here.
                        for (double angle = 0; angle < 2.0 * Math.PI; angle += delta)
                        {
                            Point3d pt = circleResult.Center +
                                        (circleResult.Radius * (circleResult.Plane.XAxis * Math.Cos(angle) +
                                                               circleResult.Plane.YAxis * Math.Sin(angle)));
                            points.Add(pt);
                        }

                        return points;
                    }

                    // For arcs, get points along the arc
                    if (curve.TryGetArc(out Arc arcResult))
                    {
                        int pointCount = Math.Min(36, maxPoints);
                        // Stepping by |angle|/count; adding the endpoints afterwards guarantees
                        // both ends even if round-off skips the last step.
                        double delta = Math.Abs(arcResult.Angle) / pointCount;

                        for (double angle = 0; angle <= Math.Abs(arcResult.Angle); angle += delta)
                        {
                            double param = arcResult.Angle >= 0 ? angle : -angle;
                            Point3d pt = arcResult.Center +
                                       (arcResult.Radius * (arcResult.Plane.XAxis * Math.Cos(param) +
                                                           arcResult.Plane.YAxis * Math.Sin(param)));
                            points.Add(pt);
                        }

                        // Add arc endpoints explicitly
                        points.Add(arcResult.StartPoint);
                        points.Add(arcResult.EndPoint);

                        return points;
                    }

                    // For ellipses
                    if (curve.TryGetEllipse(out Ellipse ellipseResult))
                    {
                        int pointCount = Math.Min(48, maxPoints);
                        double delta = (2.0 * Math.PI) / pointCount;

                        for (double angle = 0; angle < 2.0 * Math.PI; angle += delta)
                        {
                            Point3d pt = ellipseResult.Plane.Origin +
                                        ellipseResult.Radius1 * Math.Cos(angle) * ellipseResult.Plane.XAxis +
                                        ellipseResult.Radius2 * Math.Sin(angle) * ellipseResult.Plane.YAxis;
                            points.Add(pt);
                        }

                        return points;
                    }

                    // Regular curve - use end and sample points
                    points.Add(curve.PointAtStart);
                    points.Add(curve.PointAt(curve.Domain.Mid));
                    points.Add(curve.PointAtEnd);

                    // Handle polycurves specially
                    if (curve is PolyCurve polyCurve)
                    {
                        for (int i = 0; i < polyCurve.SegmentCount; i++)
                        {
                            Curve segment = polyCurve.SegmentCurve(i);
                            points.Add(segment.PointAtStart);
                            points.Add(segment.PointAtEnd);

                            // Add midpoint for curved segments
                            if (!segment.IsLinear(absTol))
                            {
                                points.Add(segment.PointAt(segment.Domain.Mid));
                            }
                        }
                    }
                    else
                    {
                        // For regular curves, add additional points
                        double curveLength = curve.GetLength();
                        // At least 10 and at most maxPoints divisions. Example: length 5 with
                        // tolerance 0.01 gives 500, capped to maxPoints.
                        int sampleCount = Math.Min(maxPoints, Math.Max(10, (int)(curveLength / absTol)));

                        double[] divisionParams = curve.DivideByCount(sampleCount, true);
                        if (divisionParams != null)
                        {
                            foreach (double t in divisionParams)
                            {
                                points.Add(curve.PointAt(t));
                            }
                        }
                        else
                        {
                            for (int i = 0; i <= sampleCount; i++)
                            {
                                double t = (double)i / sampleCount;
                                points.Add(curve.PointAt(curve.Domain.ParameterAt(t)));
                            }
                        }
                    }
                }
                // Handle breps with improved techniques
                else if (geometry is Brep brep)
                {
                    // Always include vertices (guaranteed extreme points)
                    foreach (BrepVertex v in brep.Vertices)
                    {
                        points.Add(v.Location);
                    }

                    // For solid breps, use specialized geometry analysis
                    if (brep.IsSolid)
                    {
                        // For cylinders or tube-like shapes, check for planar faces at ends
                        if (IsCylinderLike(brep))
                        {
                            // Add cylinder-specific points - center of caps and around circumference
                            List<Point3d> cylinderPoints = AnalyzeCylinderLikeGeometry(brep);
                            points.AddRange(cylinderPoints);

                            // Rounded faces still need sampling, so exit early only once the point budget is full
                            if (points.Count >= maxPoints)
                                return points;
                        }

                        // For boxes or box-like shapes, we already have all needed points
                        if (IsBoxLike(brep))
                        {
                            // For a box, the 8 vertices added above will suffice for calculation

                            // Also add edge midpoints
                            foreach (BrepEdge edge in brep.Edges)
                            {
                                points.Add(edge.PointAt(edge.Domain.Mid));
                            }

                            // Exit early if we have enough points for a box
                            if (points.Count >= 8)
                                return points;
                        }
                    }

                    // For non-box shapes, sample strategically
                    if (points.Count < maxPoints && brep.Edges.Count > 0)
                    {
                        int edgeCount = brep.Edges.Count;
                        // Each chosen edge adds 3 points, so (maxPoints - count)/2 edges can go up
                        // to half past maxPoints.
                        int edgeSamples = Math.Min(edgeCount, (maxPoints - points.Count) / 2);

                        // Sample edges in order of importance (longer edges first)
                        var sortedEdges = brep.Edges.Cast<BrepEdge>()
                            .Select(e => new { Edge = e, Length = e.GetLength() })
                            .OrderByDescending(x => x.Length)
                            .Take(edgeSamples)
                            .ToList();

                        foreach (var item in sortedEdges)
                        {
                            points.Add(item.Edge.PointAt(item.Edge.Domain.Min));
                            points.Add(item.Edge.PointAt(item.Edge.Domain.Mid));
                            points.Add(item.Edge.PointAt(item.Edge.Domain.Max));
                        }
                    }

                    // If we still have room, add some face points
                    if (points.Count < maxPoints && brep.Faces.Count > 0)
                    {
                        foreach (BrepFace face in brep.Faces)
                        {
                            Surface surface = face.UnderlyingSurface();
                            if (surface != null)
                            {
                                points.Add(surface.PointAt(
                                    surface.Domain(0).Mid,
                                    surface.Domain(1).Mid));

                                // Sample a 3x3 grid on curved faces, skipping the center
                                if (!face.IsPlanar(absTol))
                                {
                                    int uDivisions = 2;
                                    int vDivisions = 2;

                                    for (int u = 0; u <= uDivisions; u++)
                                    {
                                        for (int v = 0; v <= vDivisions; v++)
                                        {
                                            // Skips the (1,1) grid cell because the face's domain
                                            // midpoint was already added; u/v run 0..1 and are
                                            // mapped onto the surface domain.
                                            if (points.Count < maxPoints && (u != 1 || v != 1))
                                            {
                                                double uParam = (double)u / uDivisions;
                                                double vParam = (double)v / vDivisions;
                                                points.Add(surface.PointAt(surface.Domain(0).ParameterAt(uParam), surface.Domain(1).ParameterAt(vParam)));
                                            }
                                        }
                                    }
                                }
                            }

                            if (points.Count >= maxPoints)
                                break;
                        }
                    }
                }
                // Handle meshes
                else if (geometry is Mesh mesh)
                {
                    // Meshes already have vertices
                    if (mesh.Vertices.Count <= maxPoints)
                    {
                        foreach (Point3f v in mesh.Vertices)
                        {
                            points.Add((Point3d)v);
                        }
                    }
                    else
                    {
                        // Sample large meshes by selecting representative vertices
                        List<Point3d> allVertices = mesh.Vertices.Select(v => (Point3d)v).ToList();

                        // Find extreme vertices using simplified support points approach
                        Point3d centroid = Point3d.Origin;
                        foreach (Point3d v in allVertices) centroid += v;
                        // Division is safe here because this branch runs only when the vertex
                        // count exceeds maxPoints.
                        centroid /= allVertices.Count;

                        // Find extreme points along the coordinate axes
                        Point3d maxX = centroid, minX = centroid, maxY = centroid, minY = centroid, maxZ = centroid, minZ = centroid;
                        // Extremes start at the centroid with zero distance, so an axis with no
                        // vertex beyond the centroid reports the centroid itself.
                        double maxXDist = 0, minXDist = 0, maxYDist = 0, minYDist = 0, maxZDist = 0, minZDist = 0;

                        foreach (Point3d pt in allVertices)
                        {
                            double xDist = pt.X - centroid.X;
                            if (xDist > maxXDist) { maxXDist = xDist; maxX = pt; }
                            if (xDist < minXDist) { minXDist = xDist; minX = pt; }

                            double yDist = pt.Y - centroid.Y;
                            if (yDist > maxYDist) { maxYDist = yDist; maxY = pt; }
                            if (yDist < minYDist) { minYDist = yDist; minY = pt; }

                            double zDist = pt.Z - centroid.Z;
                            if (zDist > maxZDist) { maxZDist = zDist; maxZ = pt; }
                            if (zDist < minZDist) { minZDist = zDist; minZ = pt; }
                        }

                        // Add extreme points first
                        points.Add(maxX);
                        points.Add(minX);
                        points.Add(maxY);
                        points.Add(minY);
                        points.Add(maxZ);
                        points.Add(minZ);

                        // Add more distributed points
                        int remainingToAdd = Math.Min(maxPoints - points.Count, allVertices.Count - 6);
                        if (remainingToAdd > 0)
                        {
                            // Sort by distance from centroid to get a good cross section
                            var distributed = allVertices
                                .Select(pt => new { Point = pt, Distance = pt.DistanceTo(centroid) })
                                .OrderByDescending(x => x.Distance)
                                .Take(remainingToAdd)
                                .Select(x => x.Point);

                            points.AddRange(distributed);
                        }
                    }
                }
                // Handle surfaces
                else if (geometry is Surface surface)
                {
                    // Extract corner points
                    Interval uDom = surface.Domain(0);
                    Interval vDom = surface.Domain(1);
                    points.Add(surface.PointAt(uDom.T0, vDom.T0));
                    points.Add(surface.PointAt(uDom.T1, vDom.T0));
                    points.Add(surface.PointAt(uDom.T0, vDom.T1));
                    points.Add(surface.PointAt(uDom.T1, vDom.T1));

                    // Add edge midpoints
                    points.Add(surface.PointAt(uDom.Mid, vDom.T0));
                    points.Add(surface.PointAt(uDom.T0, vDom.Mid));
                    points.Add(surface.PointAt(uDom.T1, vDom.Mid));
                    points.Add(surface.PointAt(uDom.Mid, vDom.T1));
                    points.Add(surface.PointAt(uDom.Mid, vDom.Mid)); // Center

                    // For non-planar surfaces, sample more points
                    if (!surface.IsPlanar(absTol) && points.Count < maxPoints)
                    {
                        // Example: maxPoints 50 gives (int)7.07 = 7, then 7/2 = 3 samples, so an
                        // inner grid of u and v in {1,2} at thirds.
                        int samples = (int)Math.Sqrt(maxPoints) / 2;
                        for (int u = 1; u < samples; u++)
                        {
                            for (int v = 1; v < samples; v++)
                            {
                                if (points.Count < maxPoints && (u != samples / 2 || v != samples / 2)) // Skip center, already added
                                {
                                    double u_param = (double)u / samples;
                                    double v_param = (double)v / samples;
                                    points.Add(surface.PointAt(uDom.ParameterAt(u_param), vDom.ParameterAt(v_param)));
                                }
                            }
                        }
                    }
                    // Handle extrusions
                    else if (geometry is Extrusion extrusion)
                    {
                        try
                        {
                            // Get profile at start - this provides good shape extremes
                            Curve startProfile = extrusion.Profile3d(0, 0);
                            if (startProfile != null)
                            {
                                List<Point3d> startPoints = ExtractOptimalPointsFromGeometry(startProfile, maxPoints / 2);
                                points.AddRange(startPoints);

                                // Offset the start points along the extrusion path
                                Vector3d delta = new Vector3d(
                                    extrusion.PathEnd.X - extrusion.PathStart.X,
                                    extrusion.PathEnd.Y - extrusion.PathStart.Y,
                                    extrusion.PathEnd.Z - extrusion.PathStart.Z);

                                foreach (Point3d pt in startPoints)
                                {
                                    points.Add(pt + delta);
                                }
                            }
                            else
                            {
                                // Fallback - use the brep representation
                                Brep extBrep = extrusion.ToBrep();
                                if (extBrep != null)
                                {
                                    List<Point3d> brepPoints = ExtractOptimalPointsFromGeometry(extBrep, maxPoints);
                                    points.AddRange(brepPoints);
                                }
                            }
                        }
                        catch
                        {
                            // Emergency fallback - use bounding box corners
                            BoundingBox bbox = extrusion.GetBoundingBox(true);
                            if (bbox.IsValid)
                            {
                                points.AddRange(bbox.GetCorners());
                            }
                        }
                    }
                    else
                    {
                        // Use bounding box corners as last resort
                        BoundingBox bbox = geometry.GetBoundingBox(true);
                        if (bbox.IsValid)
                        {
                            points.AddRange(bbox.GetCorners());
                        }
                    }

                    // Ensure we have at least the bounding box corners as fallback
                    if (points.Count < 8)
                    {
                        BoundingBox bbox = geometry.GetBoundingBox(true);
                        if (bbox.IsValid)
                        {
                            points.AddRange(bbox.GetCorners());
                        }
                    }

                    // Remove duplicates to improve performance
                    points = RemoveDuplicatePoints(points, absTol);
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error extracting points: " + ex.Message);

                // Emergency fallback - bounding box
                BoundingBox bbox = geometry.GetBoundingBox(true);
                if (bbox.IsValid)
                {
                    points.AddRange(bbox.GetCorners());
                }
            }

            return points;
        }

        /// <summary>
        /// Remove duplicate points from a list based on tolerance
        /// </summary>
        private List<Point3d> RemoveDuplicatePoints(List<Point3d> points, double tolerance)
        {
            List<Point3d> uniquePoints = new List<Point3d>();

            foreach (Point3d pt in points)
            {
                bool isDuplicate = false;
                foreach (Point3d uniquePt in uniquePoints)
                {
                    if (pt.DistanceTo(uniquePt) < tolerance)
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                    uniquePoints.Add(pt);
            }

            return uniquePoints;
        }

        /// <summary>
        /// Find all points in allPoints that are boundary points of the sphere
        /// </summary>
        private List<Point3d> FindPointsOnSphere(List<Point3d> allPoints, Sphere sphere)
        {
            List<Point3d> boundaryPoints = new List<Point3d>();

            // Check if sphere is valid
            if (!sphere.IsValid || sphere.Radius <= 0)
                return boundaryPoints;

            // Tolerance based on RhinoDoc tolerance
            double boundaryTolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 10;

            // Find points that lie on the sphere boundary
            foreach (Point3d pt in allPoints)
            {
                double dist = pt.DistanceTo(sphere.Center);
                if (Math.Abs(dist - sphere.Radius) < boundaryTolerance)
                {
                    boundaryPoints.Add(pt);
                }
            }

            // Limit points for better visualization
            if (boundaryPoints.Count > 100)
            {
                // Sample boundary points - we want a reasonable sampling that represents the boundary
                List<Point3d> sampledPoints = new List<Point3d>();
                // Integer step, so between 101 and 199 points the step is 1 and all are kept; only
                // from 200 points does thinning start.
                int step = boundaryPoints.Count / 100;

                for (int i = 0; i < boundaryPoints.Count; i += step)
                {
                    sampledPoints.Add(boundaryPoints[i]);
                }

                return sampledPoints;
            }

            // If no points detected, it's likely a problem with tolerance or point extraction
            // Return some points on the sphere itself as a fallback
            if (boundaryPoints.Count == 0)
            {
                // Generate points on sphere surface
                boundaryPoints.Add(sphere.Center + new Vector3d(sphere.Radius, 0, 0));
                boundaryPoints.Add(sphere.Center + new Vector3d(-sphere.Radius, 0, 0));
                boundaryPoints.Add(sphere.Center + new Vector3d(0, sphere.Radius, 0));
                boundaryPoints.Add(sphere.Center + new Vector3d(0, -sphere.Radius, 0));
                boundaryPoints.Add(sphere.Center + new Vector3d(0, 0, sphere.Radius));
                boundaryPoints.Add(sphere.Center + new Vector3d(0, 0, -sphere.Radius));

                // Add evenly distributed points on the sphere surface
                for (int i = 0; i < 20; i++)
                {
                    // Using the golden ratio spiral method for even distribution
                    double phi = Math.PI * (3.0 - Math.Sqrt(5.0)); // golden angle
                    // y runs from 1 down to -1 over 20 points; at the poles the ring radius is 0.
                    double y = 1 - (i / 19.0) * 2; // y from -1 to 1
                    double radius = Math.Sqrt(1 - y * y);

                    double theta = phi * i;

                    double x = Math.Cos(theta) * radius;
                    double z = Math.Sin(theta) * radius;

                    // Normalize and scale by sphere radius
                    double len = Math.Sqrt(x * x + y * y + z * z);
                    x = x / len * sphere.Radius;
                    y = y / len * sphere.Radius;
                    z = z / len * sphere.Radius;

                    boundaryPoints.Add(sphere.Center + new Vector3d(x, y, z));
                }
            }

            return boundaryPoints;
        }

        /// <summary>
        /// Enhanced method to calculate minimum bounding sphere
        /// </summary>

        private Tuple<Sphere, List<Point3d>, string> CalculateMinimumBoundingSphere(GeometryBase geometry, bool useExact, int algorithmType = 0)
        {
            try
            {
                // Unwrap Goo locally without modifying the input
                GeometryBase geom = geometry;
                if (geometry is IGH_GeometricGoo gooItem)
                {
                    geom = gooItem.ScriptVariable() as GeometryBase;
                    if (geom == null) geom = geometry;
                }

                string methodUsed = "";

                // Specialized handling for common shape types to avoid unnecessary calculations
                if (TryGetSphere(geom, out Sphere directSphere) && directSphere.IsValid)
                {
                    List<Point3d> keyPoints = new List<Point3d>();

                    // For a sphere, add extreme points along the three axes
                    keyPoints.Add(directSphere.Center + new Vector3d(directSphere.Radius, 0, 0));
                    keyPoints.Add(directSphere.Center + new Vector3d(-directSphere.Radius, 0, 0));
                    keyPoints.Add(directSphere.Center + new Vector3d(0, directSphere.Radius, 0));
                    keyPoints.Add(directSphere.Center + new Vector3d(0, -directSphere.Radius, 0));
                    keyPoints.Add(directSphere.Center + new Vector3d(0, 0, directSphere.Radius));
                    keyPoints.Add(directSphere.Center + new Vector3d(0, 0, -directSphere.Radius));

                    methodUsed = "Direct Sphere";
                    return new Tuple<Sphere, List<Point3d>, string>(directSphere, keyPoints, methodUsed);
                }

                // Handle circles directly
                if (TryGetCircle(geom, out Circle circle) && circle.IsValid)
                {
                    Sphere sphere = new Sphere(circle.Center, circle.Radius);
                    List<Point3d> keyPoints = new List<Point3d>();

                    // For a circle, these are the extreme points on the circle
                    int points = 8;
                    double delta = (2.0 * Math.PI) / points;

                    for (double angle = 0; angle < 2.0 * Math.PI; angle += delta)
                    {
                        Point3d pt = circle.Center +
                                    (circle.Radius * (circle.Plane.XAxis * Math.Cos(angle) +
                                                     circle.Plane.YAxis * Math.Sin(angle)));
                        keyPoints.Add(pt);
                    }

                    methodUsed = "Direct Circle";
                    return new Tuple<Sphere, List<Point3d>, string>(sphere, keyPoints, methodUsed);
                }

                // Specialized handling for common shape types
                if (geom is Curve c && c.IsClosed && c.IsPlanar())
                {
                    // Closed planar curves (like closed polylines, rectangles, etc.)
                    Plane plane;
                    if (c.TryGetPlane(out plane))
                    {
                        // For planar curves, we can use the incremental algorithm which works well for these
                        List<Point3d> points = new List<Point3d>();

                        // Sample points along the curve
                        int sampleCount = 32;
                        Point3d centroid = new Point3d(0, 0, 0);

                        for (int i = 0; i < sampleCount; i++)
                        {
                            double t = (double)i / sampleCount * c.Domain.Length + c.Domain.Min;
                            centroid += c.PointAt(t);
                        }
                        // The centroid and maxDist are computed but never feed the sphere below.
                        centroid /= sampleCount;

                        // Sample and find farthest points from centroid
                        double maxDist = 0;
                        for (int i = 0; i < sampleCount; i++)
                        {
                            double t = (double)i / sampleCount * c.Domain.Length + c.Domain.Min;
                            Point3d pt = c.PointAt(t);
                            points.Add(pt);

                            double dist = pt.DistanceTo(centroid);
                            if (dist > maxDist)
                            {
                                maxDist = dist;
                            }
                        }

                        // Run the incremental algorithm on the sampled points
                        Sphere sphere = MinimumBoundingSphereIncrement.GetMinimumBoundingSphere(
                            points, out List<Point3d> keyPoints, sampleCount, true);

                        methodUsed = "Planar Curve Optimized (Incremental)";
                        return new Tuple<Sphere, List<Point3d>, string>(sphere, keyPoints, methodUsed);
                    }
                }

                // More robust handling for line segments
                if (geom is Curve lineCurve)
                {
                    if (lineCurve.IsLinear(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
                    {
                        // For a line, the minimum sphere simply passes through the start and end points
                        Point3d start = lineCurve.PointAtStart;
                        Point3d end = lineCurve.PointAtEnd;
                        Point3d center = (start + end) * 0.5;
                        double radius = center.DistanceTo(start);

                        Sphere lineSphere = new Sphere(center, radius);

                        methodUsed = "Linear Curve (Direct)";
                        return new Tuple<Sphere, List<Point3d>, string>(
                            lineSphere,
                            new List<Point3d> { start, end },
                            methodUsed
                        );
                    }
                }

                // General case for complex shapes
                List<Point3d> extractedPoints = ExtractOptimalPointsFromGeometry(geom, 500);

                if (extractedPoints.Count == 0)
                {
                    // No points found, just use bounding box
                    BoundingBox bbox = geom.GetBoundingBox(true);
                    if (bbox.IsValid)
                    {
                        Point3d center = bbox.Center;
                        double maxRadius = 0;
                        Point3d[] corners = bbox.GetCorners();

                        foreach (Point3d corner in corners)
                        {
                            double dist = center.DistanceTo(corner);
                            if (dist > maxRadius) maxRadius = dist;
                        }

                        Sphere sphere = new Sphere(center, maxRadius);
                        methodUsed = "Bounding Box (Fallback)";
                        return new Tuple<Sphere, List<Point3d>, string>(
                            sphere,
                            new List<Point3d>(corners),
                            methodUsed
                        );
                    }

                    // Last-resort fallback
                    return new Tuple<Sphere, List<Point3d>, string>(
                        Sphere.Unset,
                        new List<Point3d>(),
                        "No valid points found"
                    );
                }

                // Choose best algorithm with explicit algorithm selection
                Sphere result;
                List<Point3d> boundaryPts;

                // Explicit algorithm selection
                if (algorithmType == 3 || (algorithmType == 0 && extractedPoints.Count > 300))
                {
                    // Incremental algorithm - good for large point sets or when explicitly requested
                    result = MinimumBoundingSphereIncrement.GetMinimumBoundingSphere(
                        extractedPoints, out boundaryPts, extractedPoints.Count, true);

                    if (algorithmType == 0)
                        methodUsed = $"Incremental (Auto: {extractedPoints.Count} points)";
                    else
                        methodUsed = "Incremental";
                }
                // Check if we should use Welzl algorithm
                else if (useExact && (algorithmType == 2 || algorithmType == 0) && extractedPoints.Count <= 300)
                {
                    // Welzl's algorithm - best for small to medium point sets when exact results needed
                    result = WelzlMinSphere(extractedPoints);
                    // Boundary points are found by the distance tolerance, so they may not be the
                    // exact support set.
                    boundaryPts = FindPointsOnSphere(extractedPoints, result);

                    if (algorithmType == 0)
                        methodUsed = $"Welzl (Auto: {extractedPoints.Count} points, Exact=True)";
                    else
                        methodUsed = "Welzl (Exact)";
                }
                // Default to Ritter's algorithm
                else
                {
                    // Ritter's algorithm - fast approximation
                    result = RitterMinSphere(extractedPoints);
                    boundaryPts = FindPointsOnSphere(extractedPoints, result);

                    if (algorithmType == 0)
                        methodUsed = $"Ritter (Auto: {extractedPoints.Count} points, Exact=False)";
                    else
                        methodUsed = "Ritter";
                }

                // Verify sphere validity
                if (!result.IsValid || result.Radius <= 0)
                {
                    // Fallback to bounding box
                    BoundingBox bbox = geom.GetBoundingBox(true);
                    if (bbox.IsValid)
                    {
                        Point3d center = bbox.Center;
                        double maxRadius = 0;
                        Point3d[] corners = bbox.GetCorners();

                        foreach (Point3d corner in corners)
                        {
                            double dist = center.DistanceTo(corner);
                            if (dist > maxRadius) maxRadius = dist;
                        }

                        result = new Sphere(center, maxRadius);
                        methodUsed = "Bounding Box (Fallback)";
                        return new Tuple<Sphere, List<Point3d>, string>(
                            result,
                            new List<Point3d>(corners),
                            methodUsed
                        );
                    }
                }

                // Add small safety factor to make sure all points are inside
                Sphere finalSphere = new Sphere(
                    result.Center,
                    result.Radius * 1.005
                );

                return new Tuple<Sphere, List<Point3d>, string>(finalSphere, boundaryPts, methodUsed);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Error calculating minimum sphere: {ex.Message}");

                // Emergency fallback
                BoundingBox bbox = geometry.GetBoundingBox(true);
                if (!bbox.IsValid)
                {
                    return new Tuple<Sphere, List<Point3d>, string>(
                        Sphere.Unset,
                        new List<Point3d>(),
                        $"Error: {ex.Message}"
                    );
                }

                // Build a sphere from bounding box diagonal
                Sphere emergencyResult = new Sphere(bbox.Center, bbox.Diagonal.Length * 0.5);
                return new Tuple<Sphere, List<Point3d>, string>(
                    emergencyResult,
                    new List<Point3d>(bbox.GetCorners()),
                    "Bounding Box (Error fallback)"
                );
            }
        }

        /// <summary>
        /// Ritter's algorithm for minimum bounding sphere
        /// </summary>
        private Sphere RitterMinSphere(List<Point3d> points)
        {
            if (points == null || points.Count == 0)
                return Sphere.Unset;

            if (points.Count == 1)
                return new Sphere(points[0], 0.0);

            if (points.Count == 2)
            {
                // Special case for two points - just create sphere between them
                Point3d mid = (points[0] + points[1]) * 0.5;
                double radius = mid.DistanceTo(points[0]);
                return new Sphere(mid, radius);
            }

            // Step 1: Find initial point - centroid typically works well
            Point3d center = new Point3d(0, 0, 0);
            foreach (Point3d pt in points)
                center += pt;
            center /= points.Count;

            // Calculate covariance matrix of point set
            double[,] cov = new double[3, 3];
            foreach (Point3d pt in points)
            {
                Vector3d diff = pt - center;
                cov[0, 0] += diff.X * diff.X;
                cov[0, 1] += diff.X * diff.Y;
                cov[0, 2] += diff.X * diff.Z;
                cov[1, 0] += diff.Y * diff.X;
                cov[1, 1] += diff.Y * diff.Y;
                cov[1, 2] += diff.Y * diff.Z;
                cov[2, 0] += diff.Z * diff.X;
                cov[2, 1] += diff.Z * diff.Y;
                cov[2, 2] += diff.Z * diff.Z;
            }

            // Find principal axis (approx) using power iteration
            Vector3d princ = new Vector3d(1, 1, 1);
            // Ten power iterations from (1,1,1). A start orthogonal to the dominant axis converges
            // to another axis, which only weakens the seed.
            for (int i = 0; i < 10; i++)
            {
                Vector3d newPrinc = new Vector3d(
                    cov[0, 0] * princ.X + cov[0, 1] * princ.Y + cov[0, 2] * princ.Z,
                    cov[1, 0] * princ.X + cov[1, 1] * princ.Y + cov[1, 2] * princ.Z,
                    cov[2, 0] * princ.X + cov[2, 1] * princ.Y + cov[2, 2] * princ.Z
                );
                double len = newPrinc.Length;
                if (len > 1e-10)
                    princ = newPrinc / len;
            }

            // Find extreme points along principal axis
            Point3d minPt = center;
            Point3d maxPt = center;
            double minDot = double.PositiveInfinity;
            double maxDot = double.NegativeInfinity;

            foreach (Point3d pt in points)
            {
                double dot = Vector3d.Multiply(pt - center, princ);
                if (dot > maxDot)
                {
                    maxDot = dot;
                    maxPt = pt;
                }
                if (dot < minDot)
                {
                    minDot = dot;
                    minPt = pt;
                }
            }

            // Safeguard against identical extreme points
            if (maxPt.DistanceTo(minPt) < RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
            {
                // Find the point farthest from the centroid, then the point farthest from it
                maxPt = center;
                double dist = 0;

                foreach (Point3d pt in points)
                {
                    double curDist = center.DistanceTo(pt);
                    if (curDist > dist)
                    {
                        dist = curDist;
                        maxPt = pt;
                    }
                }

                minPt = maxPt;
                dist = 0;

                foreach (Point3d pt in points)
                {
                    double curDist = maxPt.DistanceTo(pt);
                    if (curDist > dist)
                    {
                        dist = curDist;
                        minPt = pt;
                    }
                }
            }

            // Initial sphere
            Point3d initCenter = (maxPt + minPt) * 0.5;
            double initRadius = initCenter.DistanceTo(maxPt);

            // Step 2: Expand sphere to include all points (Ritter's approach)
            foreach (Point3d pt in points)
            {
                double dist = initCenter.DistanceTo(pt);
                if (dist > initRadius)
                {
                    // Expand sphere to include this point
                    Vector3d dir = pt - initCenter;
                    dir.Unitize();
                    // Standard Ritter step: the far side stays fixed and the sphere grows to just
                    // touch the point. Example: radius 5 and distance 7 give a step of 1, so the
                    // radius becomes 6.
                    double radiusGrowth = (dist - initRadius) * 0.5;

                    initCenter = initCenter + dir * radiusGrowth;
                    initRadius = initRadius + radiusGrowth;
                }
            }

            // Double-check that all points are now inside the sphere
            double maxDistance = 0;
            Point3d farthestPoint = initCenter;

            foreach (Point3d pt in points)
            {
                double dist = initCenter.DistanceTo(pt);
                if (dist > maxDistance)
                {
                    maxDistance = dist;
                    farthestPoint = pt;
                }
            }

            // Setting the radius to the farthest distance, with the center unchanged, guarantees
            // every point is inside, at the cost of minimality.
            if (maxDistance > initRadius)
            {
                // Emergency expansion to guarantee containment
                initRadius = maxDistance;
            }

            return new Sphere(initCenter, initRadius);
        }

        /// <summary>
        /// Welzl's algorithm for exact minimum bounding sphere
        /// </summary>
        private Sphere WelzlMinSphere(List<Point3d> points)
        {
            // Make a copy and shuffle the points for randomization
            List<Point3d> shuffled = new List<Point3d>(points);
            Random rnd = new Random();

            // Fisher-Yates shuffle
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);

                // Swap
                Point3d temp = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = temp;
            }

            // Recursion depth grows with the point count; the callers keep it at 300 points or
            // fewer, which bounds the stack use.
            return WelzlRecursive(shuffled, new List<Point3d>(), shuffled.Count);
        }

        /// <summary>
        /// Recursive implementation of Welzl's algorithm
        /// </summary>
        private Sphere WelzlRecursive(List<Point3d> points, List<Point3d> boundary, int n)
        {
            // Base case: no more points or we have enough points for a sphere
            if (n == 0 || boundary.Count == 4)
            {
                return MinSphereFromBoundary(boundary);
            }

            // Take the last point
            Point3d p = points[n - 1];

            // Compute sphere with supporting boundary
            Sphere d = WelzlRecursive(points, new List<Point3d>(boundary), n - 1);

            // If point is inside the sphere, return it
            if (d.Center.DistanceTo(p) <= d.Radius + RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
            {
                return d;
            }

            // Otherwise, point must be on the boundary
            // Add the point to the boundary and try again
            List<Point3d> newBoundary = new List<Point3d>(boundary);
            newBoundary.Add(p);

            return WelzlRecursive(points, newBoundary, n - 1);
        }

        /// <summary>
        /// Find minimum sphere from boundary points
        /// </summary>
        private Sphere MinSphereFromBoundary(List<Point3d> boundary)
        {
            if (boundary.Count == 0)
            {
                return Sphere.Unset;
            }
            else if (boundary.Count == 1)
            {
                return new Sphere(boundary[0], 0.0);
            }
            else if (boundary.Count == 2)
            {
                // Two points define a sphere where they are diametrically opposite
                Point3d center = (boundary[0] + boundary[1]) * 0.5;
                double radius = center.DistanceTo(boundary[0]);
                return new Sphere(center, radius);
            }
            else if (boundary.Count == 3)
            {
                // Three non-collinear points define a unique sphere
                return SphereFrom3Points(boundary[0], boundary[1], boundary[2]);
            }
            else
            {
                // Four points, consider their arrangement
                return SphereFrom4Points(boundary[0], boundary[1], boundary[2], boundary[3]);
            }
        }

        /// <summary>
        /// Find the circumscribed sphere of 3 points
        /// </summary>
        private Sphere SphereFrom3Points(Point3d a, Point3d b, Point3d c)
        {
            try
            {
                Vector3d ba = b - a;
                Vector3d ca = c - a;
                Vector3d normal = Vector3d.CrossProduct(ba, ca);

                // Handle degenerate cases (collinear points)
                if (normal.Length < RhinoDoc.ActiveDoc.ModelAbsoluteTolerance)
                {
                    // For collinear points, find the two endpoints that are farthest apart
                    double dist_ab = a.DistanceTo(b);
                    double dist_bc = b.DistanceTo(c);
                    double dist_ca = a.DistanceTo(c);

                    // Sphere should be centered between the two farthest points
                    if (dist_ab >= dist_bc && dist_ab >= dist_ca)
                        return new Sphere((a + b) * 0.5, dist_ab * 0.5);
                    else if (dist_bc >= dist_ab && dist_bc >= dist_ca)
                        return new Sphere((b + c) * 0.5, dist_bc * 0.5);
                    else
                        return new Sphere((a + c) * 0.5, dist_ca * 0.5);
                }

                // Circumcenter from barycentric weights
                Vector3d ab = a - b;
                Vector3d cb = c - b;
                Vector3d ac = a - c;
                Vector3d bc = b - c;

                double ab2 = ab.SquareLength;
                double cb2 = cb.SquareLength;
                double ac2 = ac.SquareLength;

                // Barycentric circumcenter: each vertex is weighted by the squared opposite side
                // times the dot product of its two edges, and the total is divided by 2|n|^2.
                Point3d circumCenter = new Point3d(
                    a.X * (cb2 * Vector3d.Multiply(ab, ac)) + b.X * (ac2 * Vector3d.Multiply(ab, cb)) + c.X * (ab2 * Vector3d.Multiply(ac, bc)),
                    a.Y * (cb2 * Vector3d.Multiply(ab, ac)) + b.Y * (ac2 * Vector3d.Multiply(ab, cb)) + c.Y * (ab2 * Vector3d.Multiply(ac, bc)),
                    a.Z * (cb2 * Vector3d.Multiply(ab, ac)) + b.Z * (ac2 * Vector3d.Multiply(ab, cb)) + c.Z * (ab2 * Vector3d.Multiply(ac, bc))
                );
                circumCenter /= 2.0 * normal.SquareLength;

                double circumRadius = circumCenter.DistanceTo(a);
                return new Sphere(circumCenter, circumRadius);
            }
            catch
            {
                // Fallback with a sphere around the centroid
                Point3d center = (a + b + c) / 3.0;
                double radius = Math.Max(Math.Max(center.DistanceTo(a), center.DistanceTo(b)), center.DistanceTo(c));
                return new Sphere(center, radius);
            }
        }
        /// <summary>
        /// Find minimum sphere from 4 points
        /// </summary>
        private Sphere SphereFrom4Points(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            try
            {
                // Use a sphere through three of the points if it already contains the fourth
                Sphere abcSphere = SphereFrom3Points(a, b, c);
                if (abcSphere.Center.DistanceTo(d) <= abcSphere.Radius + RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) return abcSphere;

                Sphere abdSphere = SphereFrom3Points(a, b, d);
                if (abdSphere.Center.DistanceTo(c) <= abdSphere.Radius + RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) return abdSphere;

                Sphere acdSphere = SphereFrom3Points(a, c, d);
                if (acdSphere.Center.DistanceTo(b) <= acdSphere.Radius + RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) return acdSphere;

                Sphere bcdSphere = SphereFrom3Points(b, c, d);
                if (bcdSphere.Center.DistanceTo(a) <= bcdSphere.Radius + RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) return bcdSphere;

                // Otherwise compute the circumscribed sphere through all four points
                double[,] matrix = new double[5, 5];
                matrix[0, 0] = a.X;
                matrix[0, 1] = a.Y;
                matrix[0, 2] = a.Z;
                matrix[0, 3] = 1.0;
                matrix[0, 4] = a.X * a.X + a.Y * a.Y + a.Z * a.Z;
                matrix[1, 0] = b.X;
                matrix[1, 1] = b.Y;
                matrix[1, 2] = b.Z;
                matrix[1, 3] = 1.0;
                matrix[1, 4] = b.X * b.X + b.Y * b.Y + b.Z * b.Z;
                matrix[2, 0] = c.X;
                matrix[2, 1] = c.Y;
                matrix[2, 2] = c.Z;
                matrix[2, 3] = 1.0;
                matrix[2, 4] = c.X * c.X + c.Y * c.Y + c.Z * c.Z;
                matrix[3, 0] = d.X;
                matrix[3, 1] = d.Y;
                matrix[3, 2] = d.Z;
                matrix[3, 3] = 1.0;
                matrix[3, 4] = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
                matrix[4, 0] = 0.0;
                matrix[4, 1] = 0.0;
                matrix[4, 2] = 0.0;
                matrix[4, 3] = 0.0;
                matrix[4, 4] = 0.0;

                double detX = CalcDeterminant(matrix, 4, 0);
                double detY = CalcDeterminant(matrix, 4, 1);
                double detZ = CalcDeterminant(matrix, 4, 2);
                double detC = CalcDeterminant(matrix, 4, 3);
                double detA = CalcDeterminant(matrix, 4, 4);

                // Near-zero detA means coplanar points with no finite circumsphere, so Ritter on
                // the four points is used instead.
                if (Math.Abs(detA) < 1e-10)
                {
                    // Coplanar points - fall back to Ritter's algorithm
                    return RitterMinSphere(new List<Point3d> { a, b, c, d });
                }

                Point3d center = new Point3d(-detX / (2.0 * detA), detY / (2.0 * detA), -detZ / (2.0 * detA));
                double radius = Math.Sqrt((detX * detX + detY * detY + detZ * detZ) / (4.0 * detA * detA) + detC / detA);
                return new Sphere(center, radius);
            }
            catch
            {
                // Fallback to Ritter's algorithm
                List<Point3d> points = new List<Point3d> { a, b, c, d };
                return RitterMinSphere(points);
            }
        }
        /// <summary>
        /// Calculate the determinant of a 4x4 submatrix by removing row and column
        /// </summary>
        private double CalcDeterminant(double[,] m, int row, int col)
        {
            double[,] sub = new double[4, 4];
            int subRow = 0;

            for (int i = 0; i < 5; i++)
            {
                if (i == row) continue;

                int subCol = 0;
                for (int j = 0; j < 5; j++)
                {
                    if (j == col) continue;

                    sub[subRow, subCol] = m[i, j];
                    subCol++;
                }
                subRow++;
            }

            return Calculate4x4Determinant(sub);
        }
        /// <summary>
        /// Cofactor expansion along row 0.
        /// </summary>
        private double Calculate4x4Determinant(double[,] m)
        {
            double det = 0;

            for (int i = 0; i < 4; i++)
            {
                double[,] sub = new double[3, 3];

                // Create the 3x3 submatrix by removing column i and row 0
                for (int j = 1; j < 4; j++)
                {
                    int colCount = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        if (k == i) continue;
                        sub[j - 1, colCount] = m[j, k];
                        colCount++;
                    }
                }

                // Calculate sign and add to determinant
                int sign = (i % 2 == 0) ? 1 : -1;
                det += sign * m[0, i] * Calculate3x3Determinant(sub);
            }

            return det;
        }

        private double Calculate3x3Determinant(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) -
                   m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) +
                   m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }



        #region Helper methods

        /// <summary>
        /// Try to get a sphere from geometry if it's already a sphere or circle
        /// </summary>
        private bool TryGetSphere(GeometryBase geometry, out Sphere sphere)
        {
            sphere = Sphere.Unset;

            try
            {
                // Direct sphere types
                if (geometry is Curve curve)
                {
                    if (curve.TryGetCircle(out Circle circle) && circle.IsValid)
                    {
                        sphere = new Sphere(circle.Center, circle.Radius);
                        return true;
                    }
                }
                else if (geometry is Brep brep)
                {
                    // Check if it's a sphere by looking at its surface
                    if (brep.IsSolid && brep.Faces.Count > 0)
                    {
                        var center = brep.GetBoundingBox(true).Center;

                        // Calculate approximate radius
                        double radius = 0;
                        double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

                        // Collect points from all faces
                        List<double> distances = new List<double>();

                        foreach (BrepFace face in brep.Faces)
                        {
                            Point3d pt = face.PointAt(
                                (face.Domain(0).Min + face.Domain(0).Max) * 0.5,
                                (face.Domain(1).Min + face.Domain(1).Max) * 0.5);

                            double dist = center.DistanceTo(pt);
                            distances.Add(dist);
                        }

                        foreach (BrepVertex v in brep.Vertices)
                        {
                            distances.Add(center.DistanceTo(v.Location));
                        }

                        // Check if all distances are roughly equal (a sphere)
                        if (distances.Count > 0)
                        {
                            radius = distances.Average();
                            double maxDev = distances.Max(r => Math.Abs(r - radius));

                            if (maxDev < tolerance * 10) // Use a relaxed tolerance
                            {
                                sphere = new Sphere(center, radius);
                                return true;
                            }
                        }
                    }
                }
                // Handle GH wrappers
                else if (geometry is IGH_GeometricGoo gooItem)
                {
                    // Try to unwrap the geometry
                    object unwrapped = gooItem.ScriptVariable();

                    if (unwrapped is Brep || unwrapped is Curve)
                    {
                        // Recurses once into the unwrapped Brep or Curve.
                        return TryGetSphere(unwrapped as GeometryBase, out sphere);
                    }
                }
            }
            catch
            {
                // Silent fail - we'll use fallbacks if this fails
            }

            return false;
        }

        /// <summary>
        /// Try to get a circle from geometry
        /// </summary>
        private bool TryGetCircle(GeometryBase geometry, out Circle circle)
        {
            circle = Circle.Unset;

            try
            {
                if (geometry is Curve curve)
                {
                    return curve.TryGetCircle(out circle);
                }
                else if (geometry is IGH_GeometricGoo gooItem)
                {
                    object unwrapped = gooItem.ScriptVariable();

                    if (unwrapped is Curve c)
                    {
                        return c.TryGetCircle(out circle);
                    }
                }
            }
            catch
            {
                // Silent fail
            }

            return false;
        }


        /// <summary>
        /// Clears only the results; the hit counts stay until OnResetCacheClicked or eviction
        /// removes them.
        /// </summary>
        public void InvalidateCache()
        {
            _cachedResults.Clear();
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Cache cleared");
        }

        /// <summary>
        /// Clean up old cache entries to prevent memory leaks
        /// </summary>
        private void CleanupCache()
        {
            // Limit cache size to prevent memory leaks
            int maxCacheItems = 100;

            // Eviction takes the least-hit keys from _cacheHits, whose entries may include keys no
            // longer in _cachedResults, so fewer than toRemove results may be freed.
            if (_cachedResults.Count > maxCacheItems)
            {
                // Remove the least used items first
                int toRemove = _cachedResults.Count - maxCacheItems;

                // Sort keys by hit count (ascending) to remove least used items first
                var sortedKeys = _cacheHits.OrderBy(kv => kv.Value).Take(toRemove).Select(kv => kv.Key).ToList();

                foreach (string key in sortedKeys)
                {
                    _cachedResults.Remove(key);
                    _cacheHits.Remove(key);
                }
            }
        }

        #endregion

        protected override System.Drawing.Bitmap Icon => Properties.Resources.minBSph_icons2_24;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("F3DA7AE2-40F6-4615-84B0-9EFEE778F909");

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Add the "Reset Cache" menu item
            GH_DocumentObject.Menu_AppendItem(menu, "Reset Cache", new EventHandler(this.OnResetCacheClicked));

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// Handler for Menu item 2
        /// </summary>
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            // Assignment inside the condition: the flag flips on each click, and the link opens
            // only when it becomes true.
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit/");
            }
        }

        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/minimum-bounding-box-minbbox-and-minimum-bounding-sphere-minbsph");
            }
        }
        private void OnResetCacheClicked(object sender, EventArgs e)
        {
            // Clear all caches
            _cachedResults.Clear();
            _cacheHits.Clear();

            // Show a runtime message to indicate the cache was cleared
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Cache has been cleared");

            // Force recalculation
            ExpireSolution(true);
        }
    }
}
