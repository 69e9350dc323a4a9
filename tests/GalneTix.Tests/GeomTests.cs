/*
 * Checks the MinBSphere and MinBBox components end to end: each test places a component, feeds
 * geometry as text such as mesh:, box:, polyline:, circle: and line:, solves, and reads output
 * values by index. Sphere tests check that known points are enclosed, exact padded radii, the
 * cached status and its reset, and the warning for an out-of-range algorithm option. Box tests
 * check the sizes, volume, centre and direction of a rotated box and the flat results of planar
 * and linear input.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using GHHost;
using Rhino.Geometry;
using Xunit;

namespace GalneTix.Tests
{
    public class GeomTests
    {
        /// <summary>
        /// Four vertices at distance √3 from the origin, then triangle faces after the bar;
        /// TetraPts repeats the vertices for enclosure checks.
        /// </summary>
        private const string Tetra = "mesh:1,1,1;1,-1,-1;-1,1,-1;-1,-1,1|0,1,2;0,3,1;0,2,3;1,3,2";
        private static readonly Point3d[] TetraPts = { new Point3d(1, 1, 1), new Point3d(1, -1, -1), new Point3d(-1, 1, -1), new Point3d(-1, -1, 1) };

        /// <summary>
        /// AllData(false) keeps null items, so index i still matches the i-th input and a missing
        /// result reads as null.
        /// </summary>
        private static object[] Vals(GH_Component comp, int output) =>
            comp.Params.Output[output].VolatileData.AllData(false).Select(g => g?.ScriptVariable()).ToArray();

        private static bool Encloses(Sphere s, params Point3d[] pts) => pts.All(p => p.DistanceTo(s.Center) <= s.Radius);

        [Fact]
        public void MinimumSphereEnclosesEachGeometryAndResetsItsCache()
        {
            var host = TestHost.New();
            var comp = host.Place("MinBSphere");
            Host.SetInput(comp, "Geometry", Tetra, "box:0,0,0;4,2,1", "polyline:0,0,0;4,0,0;4,3,0;0,3,0;0,0,0", "circle:1,2,3|2.5");
            Host.SetInput(comp, "UseExact", "true");
            host.Solve();

            var spheres = Vals(comp, 1).Cast<Sphere>().ToArray();
            Assert.Equal(4, spheres.Length);
            Assert.True(Encloses(spheres[0], TetraPts));
            // The tetra's √3 and the box half-diagonal √(16+4+1)/2 = √21/2 come out scaled by both
            // 1.005 and 1.002, the circle's 2.5 by 1.002 only.
            Assert.Equal(Math.Sqrt(3) * 1.005 * 1.002, spheres[0].Radius, 6);
            Assert.True(Encloses(spheres[1], new BoundingBox(new Point3d(0, 0, 0), new Point3d(4, 2, 1)).GetCorners()));
            Assert.Equal(Math.Sqrt(21) / 2 * 1.005 * 1.002, spheres[1].Radius, 6);
            Assert.True(Encloses(spheres[2], new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 3, 0), new Point3d(0, 3, 0)));
            Assert.Equal(2.5 * 1.002, spheres[3].Radius, 9);
            Assert.Equal(new Point3d(1, 2, 3), spheres[3].Center);

            var r = spheres[1].Radius;
            Assert.Equal(4.0 / 3 * Math.PI * r * r * r, (double)Vals(comp, 2)[1], 9);
            Assert.Equal(4 * Math.PI * r * r, (double)Vals(comp, 3)[1], 9);
            Assert.Equal(spheres[1].Center, (Point3d)Vals(comp, 4)[1]);
            Assert.Equal(4, comp.Params.Output[6].VolatileData.PathCount);

            // Solving again with unchanged inputs marks every status line as cached; the Reset
            // Cache menu item must clear that.
            comp.ExpireSolution(true);
            Assert.All(Vals(comp, 0).Cast<string>(), s => Assert.EndsWith("Cached Result", s));
            Assert.True(Host.RunMenu(comp, "Reset Cache"));
            Assert.DoesNotContain(Vals(comp, 0).Cast<string>(), s => s.EndsWith("Cached Result"));
        }

        [Fact]
        public void OptimizedMinBBoxFindsTheRotatedBox()
        {
            var host = TestHost.New();
            var comp = host.Place("MinBBox");
            // After the bar come the plane origin, X axis (cos 30°, sin 30°, 0) and Y axis, so the
            // 6×3×2 box is turned 30° about Z.
            Host.SetInput(comp, "Geometry", "box:0,0,0;6,3,2|0,0,0;0.8660254037844387,0.5,0;-0.5,0.8660254037844387,0");
            host.Solve();

            var box = (Box)Vals(comp, 1)[0];
            var sizes = new[] { box.X.Length, box.Y.Length, box.Z.Length }.OrderByDescending(l => l).ToArray();
            Assert.Equal(new[] { 6.0, 3.0, 2.0 }, sizes, new Near(0.01));
            Assert.Equal(36, (double)Vals(comp, 2)[0], new Near(0.02));
            Assert.Null(Vals(comp, 3)[0]);
            var dir = (Vector3d)Vals(comp, 5)[0];
            double angle = Math.Atan2(dir.Y, dir.X) * 180 / Math.PI;
            Assert.InRange((angle + 360) % 180, 29, 31);
            // Local centre (3, 1.5, 1) gives x = 3·0.866 − 1.5·0.5 ≈ 1.848 and y = 3·0.5 +
            // 1.5·0.866 ≈ 2.799.
            Assert.True(((Point3d)Vals(comp, 4)[0]).DistanceTo(new Point3d(1.848076, 2.799038, 1)) < 0.02);
            var planeY = (Plane)Vals(comp, 6)[0];
            // IsParallelTo gives 1 only for same-direction vectors, so both planes must point
            // along dir, not against it.
            Assert.Equal(1, planeY.YAxis.IsParallelTo(dir));
            Assert.Equal(1, ((Plane)Vals(comp, 7)[0]).ZAxis.IsParallelTo(dir));
        }

        // Rules the results rest on, grouped.

        [Fact]
        public void EverySphereAlgorithmEnclosesAndAnOutOfRangeOptionWarns()
        {
            // Options 0 to 3 with both exact settings must enclose every point; 7 is out of range
            // and only it raises the warning.
            foreach (var option in new[] { "0", "1", "2", "3", "7" })
                foreach (var exact in new[] { "false", "true" })
                {
                    var host = TestHost.New();
                    var comp = host.Place("MinBSphere");
                    Host.SetInput(comp, "Geometry", Tetra, "box:0,0,0;2,2,2", "polyline:0,0,0;4,0,0;5,3,1");
                    Host.SetInput(comp, "UseExact", exact);
                    Host.SetInput(comp, "Algorithm", option);
                    host.Solve();
                    var spheres = Vals(comp, 1).Cast<Sphere>().ToArray();
                    Assert.True(Encloses(spheres[0], TetraPts), $"tetra, option {option}");
                    Assert.True(Encloses(spheres[1], new BoundingBox(Point3d.Origin, new Point3d(2, 2, 2)).GetCorners()), $"cube, option {option}");
                    Assert.True(Encloses(spheres[2], new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(5, 3, 1)), $"polyline, option {option}");
                    Assert.Equal(option == "7", comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Any(m => m.Contains("Invalid algorithm type")));
                }
        }

        [Fact]
        public void MinBBoxGivesAreaAndRectangleFor2DAndAFlatBoxForALine()
        {
            var host = TestHost.New();
            var comp = host.Place("MinBBox");

            // The corners form a rectangle with sides √31.25 and √11.25, area 18.75; planar input
            // gives a Brep, no volume, and an area up to 3% above that.
            Host.SetInput(comp, "Geometry", "polyline:1,1,0;6,3.5,0;4.5,6.5,0;-0.5,4,0;1,1,0");
            host.Solve();
            Assert.IsAssignableFrom<Brep>(Vals(comp, 1)[0]);
            Assert.Null(Vals(comp, 2)[0]);
            double area = (double)Vals(comp, 3)[0];
            Assert.InRange(area, 18.75, 1.03 * 18.75);

            Host.SetInput(comp, "Geometry", "line:0,0,0;10,5,0");
            host.Solve();
            var thin = ((Brep)Vals(comp, 1)[0]).GetBoundingBox(true);
            Assert.True(Math.Abs(thin.Diagonal.Z) < 1e-9);
            Assert.Null(Vals(comp, 2)[0]);
            Assert.InRange((double)Vals(comp, 3)[0], 0, 0.15 * Math.Sqrt(125));
        }

        private class Near : System.Collections.Generic.IEqualityComparer<double>
        {
            private readonly double _rel;
            public Near(double relative) { _rel = relative; }
            /// <summary>
            /// Tolerance is relative to the larger magnitude; the constant hash keeps values this
            /// comparer calls equal from having different hashes.
            /// </summary>
            public bool Equals(double a, double b) => Math.Abs(a - b) <= _rel * Math.Max(Math.Abs(a), Math.Abs(b));
            public int GetHashCode(double d) => 0;
        }
    }
}
