/*
 * Computes an oriented bounding box of small volume for one geometry item and derives planes and
 * measures from it for a Grasshopper component. SolveInstance first looks for a cached box for the
 * item's key. Otherwise it turns a straight curve into a thin square prism, and open curves or
 * closed planar curves into pipes. It then tries closed-polyline shortcuts for rectangles,
 * trapezoids and triangles, or else runs gumball, PCA and world-aligned boxes in parallel and
 * refines the best of them with a coarse-to-fine rotation search. The smallest box by volume
 * becomes a principal direction, two planes through the box center and two planes moved onto box
 * faces, and ProcessOutput then picks a box or rectangular surface as output. The three
 * dictionaries share keys from GetGeometryId and are trimmed together once the box cache exceeds
 * 100 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace GalneTix.Geom
{
    /// <summary>
    /// The instance fields persist across solves of the same component instance, so the caches
    /// accumulate between runs. Within this class, entries leave them only through the
    /// replaced-object check in SolveInstance and through CleanupCache.
    /// </summary>
    public class OptimizedMinBBox : GH_Component
    {
        /// <summary>
        /// Used in two ways: PreprocessLineGeometry multiplies it by the curve length, so the prism
        /// offset is 0.5% of the line length, while PreprocessGeometry passes it as an absolute
        /// pipe radius in model units for non-planar open curves.
        /// </summary>
        private const double PIPE_RADIUS = 0.005;
        /// <summary>
        /// Absolute pipe radius for 2D curves in PreprocessGeometry, and the numerator of the
        /// shrink factor that ProcessOutput applies to the section surface of planar curves.
        /// </summary>
        private const double PLANAR_PIPE_RADIUS = 0.005;
        /// <summary>
        /// Maps a key to the input object last seen under it. SolveInstance compares this with
        /// ReferenceEquals to notice when a key now comes from a different object.
        /// </summary>
        private Dictionary<Guid, GeometryBase> _originalGeometryMap = new Dictionary<Guid, GeometryBase>();
        /// <summary>
        /// Last valid box computed per key. A hit here skips every strategy and is used directly as
        /// the output box.
        /// </summary>
        private Dictionary<Guid, Box> _cachedResults = new Dictionary<Guid, Box>();
        /// <summary>
        /// Smallest-volume result seen per key. It is consulted only after a fresh computation, and
        /// it wins over the new result when it is more than 0.1% smaller.
        /// </summary>
        private Dictionary<Guid, BoundingBoxResult> _bestResultCache = new Dictionary<Guid, BoundingBoxResult>();
        /// <summary>
        /// Flags flipped by the two context-menu handlers below; each assignment inside an if both
        /// toggles the flag and tests its new value.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_D = false;

        /// <summary>
        /// The base arguments give the component name, nickname, the description shown in the
        /// interface, and the tab and panel it is listed under.
        /// </summary>
        public OptimizedMinBBox()
          : base("MinBBox", "LA_MinBBox", "Computes the minimum oriented bounding box for a geometry (2D/3D).\nRight click on this component for more info.\nby Alex Sample", "Zallenia", "5.Geom")
        {
        }

        /// <summary>
        /// A single geometry input with item access, so SolveInstance runs once per item in the
        /// incoming data tree.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Input geometry to calculate minimum bounding box", GH_ParamAccess.item);

            // Locks the nickname of every registered input so users cannot rename it on the
            // canvas.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// The order of these registrations fixes the output indexes 0 to 9 that SolveInstance
        /// writes with DA.SetData, so reordering one side requires changing the other.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "I", "Information about the algorithm and strategy used", GH_ParamAccess.item);
            pManager.AddGeometryParameter("MinBBox", "MinBB", "Minimum bounding box or rectangle surface for 2D objects", GH_ParamAccess.item);
            pManager.AddNumberParameter("Volume", "V", "Volume of the minimum bounding box (null for 2D objects)", GH_ParamAccess.item);
            pManager.AddNumberParameter("Area", "A", "Area of the minimum bounding box (null for 3D objects)", GH_ParamAccess.item);
            pManager.AddPointParameter("Center", "C", "Center of the minimum bounding box", GH_ParamAccess.item);
            pManager.AddVectorParameter("Principal Direction", "Ax", "Principal direction of the minimum bounding box", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane Y", "Py", "Plane with Y axis aligned with principal direction", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane Z", "Pz", "Plane normal to principal direction", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane BY", "PBy", "Plane Y positioned on the concordant face", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane BZ", "PBz", "Plane Z positioned on the opposite face", GH_ParamAccess.item);

            // Locks the nicknames of all ten outputs, as for the inputs.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Adds two context-menu entries with icons after the standard items; their handlers start
        /// an external process that opens a web page.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://devlog.example/blog/galnetix/");
            }
        }

        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                System.Diagnostics.Process.Start("https://devlog.example/blog/minimum-bounding-box-minbbox-and-minimum-bounding-sphere-minbsph-included-in-atk-v1-3-3");
            }
        }

        /// <summary>
        /// Runs before each solve and locks the component's own nickname, complementing the
        /// per-parameter locks set at registration.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        /// <summary>
        /// Validates the input, resolves a cache key, and either reuses a cached box or runs
        /// special-case detection or the full strategy search. It then derives the direction and
        /// planes, lets ProcessOutput choose the box or surface output, and writes all ten outputs.
        /// An invalid or missing input stops with an error message and no outputs are set.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GeometryBase inputGeometry = null;
            if (!DA.GetData(0, ref inputGeometry) || inputGeometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid geometry input.");
                return;
            }

            // The timer covers key lookup, computation, output shaping and plane creation; only
            // CleanupCache and the SetData calls run after it stops.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Keeps the untouched input, because inputGeometry may be replaced by the line prism
            // below; the 2D test and ProcessOutput both need the original.
            GeometryBase originalInput = inputGeometry;
            // A Guid.Empty key switches off all caching for this solve: no lookup, no store and no
            // comparison with the best-result cache.
            Guid geometryId = GetGeometryId(inputGeometry);
            if (geometryId != Guid.Empty)
            {
                // A key held by a different geometry object drops the results stored under it.
                if (_originalGeometryMap.TryGetValue(geometryId, out GeometryBase previousInput) && !ReferenceEquals(previousInput, originalInput))
                {
                    _cachedResults.Remove(geometryId);
                    _bestResultCache.Remove(geometryId);
                }
                // Records the current object under the key after any stale entries were dropped,
                // so the next solve compares against this one.
                _originalGeometryMap[geometryId] = originalInput;
            }

            bool useCache = false;
            Box result = Box.Unset;

            // A cache hit counts only when the stored box is valid; an invalid stored box falls
            // through to a full computation.
            if (geometryId != Guid.Empty && _cachedResults.ContainsKey(geometryId))
            {
                result = _cachedResults[geometryId];
                if (result.IsValid)
                {
                    useCache = true;
                }
            }

            Box outputBox = default(Box);
            double area = 0.0;
            Plane planeY;
            Plane planeZ;
            Plane planeBY;
            Plane planeBZ;
            Vector3d principalDirection;
            double originalVolume = 0.0;
            // Starts as a boxed default Box, but every branch of ProcessOutput assigns it, so the
            // value written to output 1 always comes from there.
            object minBBoxOutput = outputBox;
            // Stays null on the cached path; output 2 then falls back to the Box volume instead of
            // the result's Volume.
            BoundingBoxResult outputBBResult = null;
            string algorithmInfo = "";

            if (useCache)
            {
                // Cached path: only the box is stored, so the alignment plane and result object
                // are rebuilt from the box axes below rather than restored.
                outputBox = result;
                algorithmInfo = $"Geometry ({inputGeometry.GetType().Name}): Cached Result";

                // The order matters: planeZ is built from planeY, and the face planes BY and BZ
                // are derived from planeY and planeZ respectively.
                principalDirection = GetPrincipalDirection(outputBox);
                planeY = CreatePlaneWithYAxis(outputBox.Center, principalDirection, outputBox);
                planeZ = CreatePlaneNormalToAxis(outputBox.Center, principalDirection, planeY);
                planeBY = CreateConcordantFacePlane(planeY, outputBox);
                planeBZ = CreateOppositeFacePlane(planeZ, outputBox);
            }
            else
            {
                // A straight curve is replaced by a closed eight-vertex mesh prism, which gives
                // every strategy a body with volume instead of a degenerate segment.
                bool isLinearCurve = inputGeometry is Curve && ((Curve)inputGeometry).IsLinear();
                if (isLinearCurve)
                {
                    inputGeometry = PreprocessLineGeometry((Curve)inputGeometry);
                    algorithmInfo = $"Geometry (Linear Curve): Line Processing";
                }

                // Planarity is judged on the original input, so a planar curve counts as 2D even
                // though the next step may turn it into a pipe Brep.
                bool is2D = Is2DObject(originalInput);
                // Curves are usually piped into a Brep here; all other geometry, including the
                // line prism, passes through unchanged.
                GeometryBase processedGeometry = PreprocessGeometry(inputGeometry, is2D);

                // The solid volume of the processed geometry; zero for open Breps, open meshes and
                // any other type.
                originalVolume = CalculateObjectVolume(processedGeometry);

                bool specialCaseDetected;
                string specialCaseInfo;
                // Only geometry that is still a curve after preprocessing can match a special
                // case; any other type yields null and the strategy search runs.
                BoundingBoxResult specialCaseResult = SpecialCaseDetection(processedGeometry, out specialCaseDetected, out specialCaseInfo);

                string strategiesInfo;
                List<BoundingBoxResult> allResults;

                // The search also runs when a shortcut returned a result with an invalid box, so
                // specialCaseResult is never null after this block.
                if (specialCaseResult == null || !specialCaseResult.MinimumBox.IsValid)
                {
                    allResults = ComputeAllStrategiesParallel(processedGeometry, out strategiesInfo);
                    specialCaseResult = GetBestResult(allResults);
                    algorithmInfo = $"Geometry ({inputGeometry.GetType().Name}): {strategiesInfo}";
                }
                else
                {
                    algorithmInfo = $"Geometry ({inputGeometry.GetType().Name}): {specialCaseInfo}";
                }

                // Keeps the smaller of the new result and the stored best, with a 0.1% margin.
                // Example: stored 99 and new 100 gives 99 < 99.9, so the stored result is used.
                // Stored 100.05 and new 100 passes neither test, so the new result is used this
                // time but the stored entry stays.
                if (geometryId != Guid.Empty)
                {
                    if (_bestResultCache.TryGetValue(geometryId, out BoundingBoxResult existingBest))
                    {
                        if (existingBest.Volume < specialCaseResult.Volume * 0.999)
                        {
                            specialCaseResult = existingBest;
                            algorithmInfo += " (Using Better Cached Result)";
                        }
                        else if (specialCaseResult.Volume < existingBest.Volume * 0.999)
                        {
                            _bestResultCache[geometryId] = specialCaseResult;
                        }
                    }
                    else
                    {
                        _bestResultCache[geometryId] = specialCaseResult;
                    }
                }

                // From here both the fresh and the best-cache results go through the same plane
                // derivation as the cached path.
                outputBBResult = specialCaseResult;
                outputBox = specialCaseResult.MinimumBox;
                principalDirection = GetPrincipalDirection(outputBox);
                planeY = CreatePlaneWithYAxis(outputBox.Center, principalDirection, outputBox);
                planeZ = CreatePlaneNormalToAxis(outputBox.Center, principalDirection, planeY);
                planeBY = CreateConcordantFacePlane(planeY, outputBox);
                planeBZ = CreateOppositeFacePlane(planeZ, outputBox);

                // Only valid boxes are cached, so an invalid result is recomputed on every solve.
                if (geometryId != Guid.Empty && outputBox.IsValid)
                {
                    _cachedResults[geometryId] = outputBox;
                }
            }

            // Receives both the original input, for the planar-curve test, and the possibly
            // replaced geometry, for the linear, planar and open-curve tests.
            ProcessOutput(originalInput, inputGeometry, outputBox, planeY, ref minBBoxOutput, ref area, ref algorithmInfo);

            stopwatch.Stop();
            algorithmInfo += $" (Computed in {stopwatch.ElapsedMilliseconds}ms)";

            // Cleanup runs after timing, so its cost is not in the reported milliseconds.
            CleanupCache();

            DA.SetData(0, algorithmInfo);
            DA.SetData(1, minBBoxOutput);
            // Volume is null for 2D inputs. Otherwise it prefers the result's Volume, which is
            // double.MaxValue for an invalid box, over the raw box volume used on the cached path.
            DA.SetData(2, Is2DObject(originalInput) ? null : (outputBBResult != null ? (object)outputBBResult.Volume : (object)outputBox.Volume));
            // Area is filled only for 2D inputs; ProcessOutput sets it, otherwise it stays 0.0.
            DA.SetData(3, Is2DObject(originalInput) ? (object)area : null);
            DA.SetData(4, outputBox.Center);
            DA.SetData(5, principalDirection);
            DA.SetData(6, planeY);
            DA.SetData(7, planeZ);
            DA.SetData(8, planeBY);
            DA.SetData(9, planeBZ);
        }

        /// <summary>
        /// Returns a cache key, or Guid.Empty when none can be built. For geometry with a Brep
        /// form, the key is derived only from the world bounding box corners. Two different objects
        /// with the same world box therefore share a key; the caller drops the cached results
        /// when the key comes from a different geometry object.
        /// </summary>
        private Guid GetGeometryId(GeometryBase geometry)
        {
            if (geometry is Grasshopper.Kernel.Types.IGH_GeometricGoo goo && goo.ReferenceID != Guid.Empty)
            {
                return goo.ReferenceID;
            }

            if (geometry != null && geometry.HasBrepForm)
            {
                BoundingBox bbox = geometry.GetBoundingBox(true);
                if (bbox.IsValid)
                {
                    // Only the first 32 bits of the Guid carry the hash of the two corners; the
                    // remaining fields are zero, so unrelated boxes can also map to one key.
                    int hash = bbox.Min.GetHashCode() ^ bbox.Max.GetHashCode();
                    return new Guid(hash, 0, 0, new byte[8]);
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Builds a closed square prism around the segment from the curve's start to end points.
        /// Its half-width is the curve length times PIPE_RADIUS, and the curve shape between the
        /// end points is ignored.
        /// </summary>
        private GeometryBase PreprocessLineGeometry(Curve curve)
        {
            Point3d start = curve.PointAtStart;
            Point3d end = curve.PointAtEnd;

            Mesh pipeMesh = new Mesh();

            Vector3d direction = end - start;
            direction.Unitize();

            Vector3d perpendicular1, perpendicular2;
            // With a direction that is not near vertical (|Z| < 0.9), world Z and Z × direction
            // are the offset vectors; for near-vertical directions, world Y and direction × Y are
            // used instead, which avoids a near-zero cross product.
            if (Math.Abs(direction.Z) < 0.9)
            {
                perpendicular1 = Vector3d.ZAxis;
                perpendicular2 = Vector3d.CrossProduct(perpendicular1, direction);
            }
            else
            {
                perpendicular2 = Vector3d.YAxis;
                perpendicular1 = Vector3d.CrossProduct(direction, perpendicular2);
            }

            perpendicular2.Unitize();
            perpendicular1.Unitize();

            double curveLength = curve.GetLength();
            // Example: a 100-unit line gives radius 0.5, so each end gets a 1 × 1 square of
            // corners around it.
            double radius = curveLength * PIPE_RADIUS;

            // Vertices 0–3 form the square at the start and 4–7 the matching square at the end, in
            // the same corner order.
            pipeMesh.Vertices.Add(start - perpendicular2 * radius - perpendicular1 * radius);
            pipeMesh.Vertices.Add(start + perpendicular2 * radius - perpendicular1 * radius);
            pipeMesh.Vertices.Add(start + perpendicular2 * radius + perpendicular1 * radius);
            pipeMesh.Vertices.Add(start - perpendicular2 * radius + perpendicular1 * radius);

            pipeMesh.Vertices.Add(end - perpendicular2 * radius - perpendicular1 * radius);
            pipeMesh.Vertices.Add(end + perpendicular2 * radius - perpendicular1 * radius);
            pipeMesh.Vertices.Add(end + perpendicular2 * radius + perpendicular1 * radius);
            pipeMesh.Vertices.Add(end - perpendicular2 * radius + perpendicular1 * radius);

            // Two end caps, the second wound in reverse order, and four side quads that each join
            // an edge of the start square to its counterpart at the end.
            pipeMesh.Faces.AddFace(0, 1, 2, 3);
            pipeMesh.Faces.AddFace(4, 7, 6, 5);
            pipeMesh.Faces.AddFace(0, 4, 5, 1);
            pipeMesh.Faces.AddFace(1, 5, 6, 2);
            pipeMesh.Faces.AddFace(2, 6, 7, 3);
            pipeMesh.Faces.AddFace(3, 7, 4, 0);

            return pipeMesh;
        }

        /// <summary>
        /// Chooses the second output and the area. Curve inputs that are linear or planar get a
        /// planar section of the box through its center, or a rectangle on its smallest face as
        /// fallback. Other 2D inputs get the rectangle of the box's two largest extents, and
        /// everything else gets the box itself. Box is a struct, so changes to outputBox here do
        /// not reach the caller's box or the Center output.
        /// </summary>
        private void ProcessOutput(GeometryBase inputGeometry, GeometryBase geometry, Box outputBox, Plane planeY, ref object minBBoxOutput, ref double area, ref string algorithmInfo)
        {
            bool isOriginalPlanarCurve = false;
            if (inputGeometry is Curve originalCurve)
            {
                isOriginalPlanarCurve = originalCurve.IsPlanar() && originalCurve.TryGetPlane(out Plane plane);
            }

            // geometry is the line prism mesh for straight input curves, so these two flags are
            // true only for curves that were not replaced.
            bool isProcessedLinearCurve = geometry is Curve && ((Curve)geometry).IsLinear();
            bool isProcessedPlanarCurve = geometry is Curve && IsPlanarCurve((Curve)geometry);

            if (isProcessedLinearCurve || isProcessedPlanarCurve || isOriginalPlanarCurve)
            {
                // planeY has its origin at the box center and its Y axis along the longest box
                // edge, so the section contains that edge direction.
                Surface intersectionSurface = CreateIntersectionSurfaceForLine(outputBox, planeY);
                if (intersectionSurface != null)
                {
                    if (isOriginalPlanarCurve)
                    {
                        // Shrinks the section slightly to remove the pipe thickness. The factor is
                        // clamped to 0.95–1.0. Example: a 10-unit domain gives 1 − 0.005/10 =
                        // 0.9995, which is used as is. The domain lengths are parameter spans and
                        // are used here as sizes.
                        double scaleFactor = 1.0 - PLANAR_PIPE_RADIUS / Math.Max(intersectionSurface.Domain(0).Length, intersectionSurface.Domain(1).Length);
                        scaleFactor = Math.Max(0.95, Math.Min(1.0, scaleFactor));

                        // Scales a duplicate about the surface's area centroid; if scaling fails,
                        // the unscaled section is kept.
                        intersectionSurface = ScaleSurfaceFromCentroid(intersectionSurface, scaleFactor);
                        algorithmInfo += " + Surface Scaling";
                    }

                    minBBoxOutput = intersectionSurface;
                    // Area is taken from the final, possibly shrunk, surface; it stays 0.0 if the
                    // mass properties cannot be computed.
                    var surfaceAreaMassProps = AreaMassProperties.Compute(intersectionSurface);
                    if (surfaceAreaMassProps != null) area = surfaceAreaMassProps.Area;
                }
                else
                {
                    // If the section could not be built, the output falls back to the rectangle on
                    // the box's smallest face, or to the box if that fails too, and the area to
                    // the product of the two largest extents.
                    Surface rectangleSurface = CreateRectangleSurfaceFromBox(outputBox);
                    minBBoxOutput = rectangleSurface ?? (object)outputBox;
                    area = CalculateBoxArea(outputBox);
                    algorithmInfo += " (Surface Fallback)";
                }
            }
            else if (Is2DObject(geometry))
            {
                // An open planar curve gets its thinnest box extent replaced by a 0.002 slab
                // before the area and the rectangle are computed.
                if (geometry is Curve && !((Curve)geometry).IsClosed)
                {
                    outputBox = CreateFlatBoxForOpenCurve(outputBox);
                    algorithmInfo += " + Open Curve Flattening";
                }

                area = CalculateBoxArea(outputBox);
                Surface rectangleSurface = CreateRectangleSurfaceFromBox(outputBox);
                minBBoxOutput = rectangleSurface ?? (object)outputBox;
            }
            else
            {
                // 3D inputs output the box itself; area stays at its initial 0.0.
                minBBoxOutput = outputBox;
            }
        }

        /// <summary>
        /// Curves are 2D when planar with a retrievable plane, Breps when IsBrepPlanar passes, and
        /// surfaces when planar. Meshes and any other type are always 3D here.
        /// </summary>
        private bool Is2DObject(GeometryBase geometry)
        {
            if (geometry is Curve curve)
            {
                return curve.IsPlanar() && curve.TryGetPlane(out Plane plane);
            }
            else if (geometry is Brep brep && IsBrepPlanar(brep))
            {
                return true;
            }
            else if (geometry is Surface surface && surface.IsPlanar())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Besides planarity, requires a length of at least ten model tolerances. Example: with an
        /// absolute tolerance of 0.001, a curve shorter than 0.01 is rejected. It reads the
        /// tolerance from the active Rhino document.
        /// </summary>
        private bool IsPlanarCurve(Curve curve)
        {
            if (curve == null) return false;

            if (!curve.IsPlanar() || !curve.TryGetPlane(out Plane plane)) return false;

            double length = curve.GetLength();
            return length >= Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 10;
        }

        /// <summary>
        /// A single planar face is enough. Otherwise the world-aligned box must be thin: its
        /// smallest extent under 1% of its largest. Example: 100 × 50 × 0.5 passes, because 0.5
        /// &lt; 1. A thin plate tilted against the world axes can have no small world extent and
        /// then fails. Exceptions count as not planar.
        /// </summary>
        private bool IsBrepPlanar(Brep brep)
        {
            try
            {
                if (brep == null) return false;

                if (brep.Faces.Count == 1 && brep.Faces[0].IsPlanar()) return true;

                BoundingBox bbox = brep.GetBoundingBox(true);
                if (!bbox.IsValid) return false;

                Vector3d size = bbox.Max - bbox.Min;
                double minSize = Math.Min(size.X, Math.Min(size.Y, size.Z));
                double maxSize = Math.Max(size.X, Math.Max(size.Y, size.Z));

                return minSize < maxSize * 0.01;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a curve into a pipe Brep with flat caps so the box strategies work on a body. A
        /// closed non-planar curve, and any curve whose pipe creation yields nothing, is returned
        /// unchanged.
        /// </summary>
        private GeometryBase PreprocessGeometry(GeometryBase geometry, bool is2D)
        {
            if (geometry is Curve curve)
            {
                double pipeRadius = is2D ? PLANAR_PIPE_RADIUS : PIPE_RADIUS;

                // && binds tighter than ||, so this reads (is2D && closed) || open: every open
                // curve is piped, and closed curves only when planar.
                if (is2D && curve.IsClosed || !curve.IsClosed)
                {
                    // CreatePipe arguments in order: rail curve, radius, no local blending, flat
                    // caps, fit rail, absolute tolerance 0.1 and angle tolerance 0.1. Only the
                    // first returned Brep is used.
                    var pipeBreps = Brep.CreatePipe(curve, pipeRadius, false, PipeCapMode.Flat, true, 0.1, 0.1);
                    if (pipeBreps != null && pipeBreps.Length > 0)
                    {
                        return pipeBreps[0];
                    }
                }
            }

            return geometry;
        }

        /// <summary>
        /// Runs three strategies concurrently, collects their valid boxes, adds a world-aligned
        /// fallback when none is valid, then refines the current best with the rotation search. It
        /// returns every collected result and reports the strategies used in strategiesInfo.
        /// </summary>
        private List<BoundingBoxResult> ComputeAllStrategiesParallel(GeometryBase geometry, out string strategiesInfo)
        {
            List<BoundingBoxResult> results = new List<BoundingBoxResult>();
            List<string> usedStrategies = new List<string>();

            // The tasks share results and usedStrategies, and both lists are modified only under
            // lock(results). Their order depends on which task finishes first, which changes the
            // order of the info text and which of two equal volumes GetBestResult picks.
            var gumballTask = Task.Run(() =>
            {
                var box = GetGumballAlignedBoundingBox(geometry);
                lock (results)
                {
                    if (box.MinimumBox.IsValid)
                    {
                        results.Add(box);
                        usedStrategies.Add("Gumball");
                    }
                }
            });

            var pcaTask = Task.Run(() =>
            {
                var box = GetPCAAlignedBoundingBox(geometry);
                lock (results)
                {
                    if (box.MinimumBox.IsValid)
                    {
                        results.Add(box);
                        usedStrategies.Add("PCA");
                    }
                }
            });

            var standardTask = Task.Run(() =>
            {
                // The standard strategy contributes up to three results and reports how many of
                // them were valid.
                var boxes = GetStandardAlignedBoundingBoxes(geometry);
                lock (results)
                {
                    var validBoxes = boxes.Where(r => r.MinimumBox.IsValid).ToList();
                    results.AddRange(validBoxes);
                    if (validBoxes.Count > 0) usedStrategies.Add($"Standard({validBoxes.Count})");
                }
            });

            // Blocks until all three tasks finish; an exception inside a task surfaces here as an
            // AggregateException, because nothing in the lambdas catches it.
            Task.WaitAll(gumballTask, pcaTask, standardTask);

            if (results.Count == 0)
            {
                // Reached only when every strategy produced an invalid box; the world-aligned box
                // is added only if it is itself valid.
                Box worldAligned = Box.Unset;
                geometry.GetBoundingBox(Plane.WorldXY, out worldAligned);
                if (worldAligned.IsValid)
                {
                    results.Add(new BoundingBoxResult(worldAligned, Plane.WorldXY));
                    usedStrategies.Add("World-Aligned(Fallback)");
                }
            }

            // The optimization starts from the smallest box found so far and only accepts
            // improvements, so its result is never larger than that start and is added even when
            // it equals it.
            var currentBest = GetBestResult(results);
            var optimizedResult = OptimizeOrientation(geometry, currentBest.MinimumBox, currentBest.AlignmentPlane);
            if (optimizedResult.MinimumBox.IsValid)
            {
                results.Add(optimizedResult);
                usedStrategies.Add("Optimization");
            }

            // Example text: "Gumball + PCA + Standard(3) + Optimization (Best of 6 results)", with
            // the first three parts in completion order.
            strategiesInfo = string.Join(" + ", usedStrategies);
            if (results.Count > 1)
            {
                strategiesInfo += $" (Best of {results.Count} results)";
            }

            return results;
        }

        /// <summary>
        /// Applies to closed curves only, and tests rectangle, then trapezoid, then triangle, in
        /// that order. The first shape test that passes decides; if its calculation fails, no later
        /// shape is tried and null is returned. An exception is reported as "Special Case Error" in
        /// the info text, which SolveInstance then ignores.
        /// </summary>
        private BoundingBoxResult SpecialCaseDetection(GeometryBase geometry, out bool specialCaseDetected, out string specialCaseInfo)
        {
            specialCaseDetected = false;
            specialCaseInfo = "";

            try
            {
                if (geometry is Curve curve)
                {
                    if (curve.IsClosed)
                    {
                        if (IsRectangle(curve))
                        {
                            BoundingBoxResult rectResult = CalculateOptimalOrientationForRectangle(curve);
                            if (rectResult != null && rectResult.MinimumBox.IsValid)
                            {
                                specialCaseDetected = true;
                                specialCaseInfo = "Rectangle Optimization";
                                return rectResult;
                            }
                        }
                        else if (IsTrapezoid(curve))
                        {
                            BoundingBoxResult trapResult = CalculateOptimalOrientationForTrapezoid(curve);
                            if (trapResult != null && trapResult.MinimumBox.IsValid)
                            {
                                specialCaseDetected = true;
                                specialCaseInfo = "Trapezoid Optimization";
                                return trapResult;
                            }
                        }
                        else if (IsTriangle(curve))
                        {
                            BoundingBoxResult triResult = CalculateOptimalOrientationForTriangle(curve);
                            if (triResult != null && triResult.MinimumBox.IsValid)
                            {
                                specialCaseDetected = true;
                                specialCaseInfo = "Triangle Optimization";
                                return triResult;
                            }
                        }
                    }
                }
            }
            catch
            {
                specialCaseDetected = false;
                specialCaseInfo = "Special Case Error";
            }

            return null;
        }

        /// <summary>
        /// Requires a closed planar four-sided polyline and checks every pair of consecutive sides,
        /// including side 3 back to side 0, for a right angle.
        /// </summary>
        private bool IsRectangle(Curve curve)
        {
            try
            {
                if (!IsRectangleOrTrapezoid(curve)) return false;

                curve.TryGetPolyline(out Polyline polyline);
                Vector3d[] sides = new Vector3d[4];
                for (int i = 0; i < 4; i++)
                {
                    sides[i] = polyline[i + 1] - polyline[i];
                    sides[i].Unitize();
                }

                double rightAngle = Math.PI / 2.0;
                // 0.1 radians is about 5.7°, so corners between roughly 84.3° and 95.7° pass.
                double angleTolerance = 0.1;

                for (int i = 0; i < 4; i++)
                {
                    int nextI = (i + 1) % 4;
                    double angle = Math.Abs(Vector3d.VectorAngle(sides[i], sides[nextI]));
                    if (Math.Abs(angle - rightAngle) > angleTolerance) return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same four-sided gate as IsRectangle and compares opposite sides 0/2 and 1/3. It
        /// is true when exactly one pair's angle is below 0.1 radians and false when both or
        /// neither pass.
        /// </summary>
        private bool IsTrapezoid(Curve curve)
        {
            try
            {
                if (!IsRectangleOrTrapezoid(curve)) return false;

                curve.TryGetPolyline(out Polyline polyline);
                Vector3d[] sides = new Vector3d[4];
                for (int i = 0; i < 4; i++)
                {
                    sides[i] = polyline[i + 1] - polyline[i];
                    sides[i].Unitize();
                }

                double angle1 = Math.Abs(Vector3d.VectorAngle(sides[0], sides[2]));
                double angle2 = Math.Abs(Vector3d.VectorAngle(sides[1], sides[3]));
                double tolerance = 0.1;

                bool hasParallelSides = angle1 < tolerance || angle2 < tolerance;
                bool hasBothParallelSides = angle1 < tolerance && angle2 < tolerance;

                return hasParallelSides && !hasBothParallelSides;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches a polyline of four points whose last point coincides with the first within the
        /// model tolerance, which is three distinct corners. Planarity is not checked here.
        /// </summary>
        private bool IsTriangle(Curve curve)
        {
            try
            {
                if (!curve.TryGetPolyline(out Polyline polyline)) return false;
                return polyline.Count == 4 && polyline[0].DistanceTo(polyline[3]) < Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shared gate for four-sided shapes: five polyline points, the last within model tolerance
        /// of the first, and a planar curve with a retrievable plane.
        /// </summary>
        private bool IsRectangleOrTrapezoid(Curve curve)
        {
            try
            {
                if (!curve.TryGetPolyline(out Polyline polyline)) return false;

                if (polyline.Count != 5 || polyline[0].DistanceTo(polyline[4]) > Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) return false;

                return curve.IsPlanar() && curve.TryGetPlane(out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Aligns the box with the longest side of the quadrilateral; when lengths tie, the lowest
        /// side index wins because of the strict comparison. The plane sits at the area centroid,
        /// with its second axis in the curve plane at right angles to the first.
        /// </summary>
        private BoundingBoxResult CalculateOptimalOrientationForRectangle(Curve curve)
        {
            try
            {
                if (!curve.TryGetPolyline(out Polyline polyline)) return null;

                Vector3d[] sideVectors = new Vector3d[4];
                double[] lengths = new double[4];
                for (int i = 0; i < 4; i++)
                {
                    sideVectors[i] = polyline[i + 1] - polyline[i];
                    lengths[i] = sideVectors[i].Length;
                }

                int longestSideIndex = 0;
                double maxLength = lengths[0];
                for (int i = 1; i < 4; i++)
                {
                    if (lengths[i] > maxLength)
                    {
                        maxLength = lengths[i];
                        longestSideIndex = i;
                    }
                }

                Vector3d primaryDirection = sideVectors[longestSideIndex];
                primaryDirection.Unitize();

                curve.TryGetPlane(out Plane curvePlane);
                Vector3d normal = curvePlane.ZAxis;
                // normal × primary lies in the curve plane and is at right angles to the primary
                // direction, because the primary side lies in that plane.
                Vector3d secondaryDirection = Vector3d.CrossProduct(normal, primaryDirection);

                // Area mass properties need a closed planar curve. A null result would throw here,
                // and the catch then returns null.
                Point3d centroid = AreaMassProperties.Compute(curve).Centroid;
                Plane alignmentPlane = new Plane(centroid, primaryDirection, secondaryDirection);

                Box box = Box.Unset;
                curve.GetBoundingBox(alignmentPlane, out box);

                return new BoundingBoxResult(box, alignmentPlane);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries one box per side belonging to a parallel pair found by FindParallelSides, at the
        /// area centroid in the curve plane, and returns the one with the smallest volume. The
        /// sides wrap from point 3 back to point 0.
        /// </summary>
        private BoundingBoxResult CalculateOptimalOrientationForTrapezoid(Curve curve)
        {
            try
            {
                if (!curve.TryGetPolyline(out Polyline polyline)) return null;

                Point3d[] points = new Point3d[4];
                for (int i = 0; i < 4; i++) points[i] = polyline[i];

                curve.TryGetPlane(out Plane curvePlane);
                Vector3d normal = curvePlane.ZAxis;

                Point3d centroid = AreaMassProperties.Compute(curve).Centroid;

                Vector3d[] sides = new Vector3d[4];
                for (int i = 0; i < 4; i++)
                {
                    sides[i] = points[(i + 1) % 4] - points[i];
                    sides[i].Unitize();
                }

                int[] parallelSides = FindParallelSides(sides);

                // Fewer than two indices means no opposite pair is parallel, so no trapezoid
                // alignment exists and the caller receives null.
                if (parallelSides.Length < 2) return null;

                List<BoundingBoxResult> results = new List<BoundingBoxResult>();

                foreach (int i in parallelSides)
                {
                    Vector3d primaryDirection = sides[i];
                    Vector3d secondaryDirection = Vector3d.CrossProduct(normal, primaryDirection);
                    secondaryDirection.Unitize();

                    Plane alignmentPlane = new Plane(centroid, primaryDirection, secondaryDirection);

                    Box box = Box.Unset;
                    curve.GetBoundingBox(alignmentPlane, out box);

                    if (box.IsValid)
                    {
                        results.Add(new BoundingBoxResult(box, alignmentPlane));
                    }
                }

                if (results.Count > 0)
                {
                    // Sorting by Volume puts invalid boxes last, but only valid ones were added;
                    // the smallest box comes first.
                    results.Sort((a, b) => a.Volume.CompareTo(b.Volume));
                    return results[0];
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries a box aligned with each of the three triangle sides, at the area centroid, and
        /// keeps the one with the smallest volume.
        /// </summary>
        private BoundingBoxResult CalculateOptimalOrientationForTriangle(Curve curve)
        {
            try
            {
                if (!curve.TryGetPolyline(out Polyline polyline)) return null;

                // Repeats the closed three-corner test from IsTriangle, so a direct call with
                // another polyline still returns null instead of reading wrong points.
                if (polyline.Count != 4 || polyline[0].DistanceTo(polyline[3]) > Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance) return null;

                Point3d[] points = new Point3d[3];
                for (int i = 0; i < 3; i++) points[i] = polyline[i];

                curve.TryGetPlane(out Plane curvePlane);
                Vector3d normal = curvePlane.ZAxis;

                Point3d centroid = AreaMassProperties.Compute(curve).Centroid;

                Vector3d[] sides = new Vector3d[3];
                for (int i = 0; i < 3; i++)
                {
                    sides[i] = points[(i + 1) % 3] - points[i];
                    sides[i].Unitize();
                }

                List<BoundingBoxResult> results = new List<BoundingBoxResult>();

                for (int i = 0; i < 3; i++)
                {
                    Vector3d primaryDirection = sides[i];
                    Vector3d secondaryDirection = Vector3d.CrossProduct(normal, primaryDirection);
                    secondaryDirection.Unitize();

                    Plane alignmentPlane = new Plane(centroid, primaryDirection, secondaryDirection);

                    Box box = Box.Unset;
                    curve.GetBoundingBox(alignmentPlane, out box);

                    if (box.IsValid)
                    {
                        results.Add(new BoundingBoxResult(box, alignmentPlane));
                    }
                }

                if (results.Count > 0)
                {
                    results.Sort((a, b) => a.Volume.CompareTo(b.Volume));
                    return results[0];
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns {0, 2}, {1, 3}, both pairs, or nothing. A pair counts as parallel when its angle
        /// is within 0.1 radians of 0 or of π, so sides that run in opposite directions around the
        /// loop also match.
        /// </summary>
        private int[] FindParallelSides(Vector3d[] sides)
        {
            List<int> parallelIndices = new List<int>();
            double tolerance = 0.1;

            double angle1 = Math.Abs(Vector3d.VectorAngle(sides[0], sides[2]));
            double angle2 = Math.Abs(Vector3d.VectorAngle(sides[1], sides[3]));

            if (angle1 < tolerance || Math.Abs(angle1 - Math.PI) < tolerance)
            {
                parallelIndices.Add(0);
                parallelIndices.Add(2);
            }

            if (angle2 < tolerance || Math.Abs(angle2 - Math.PI) < tolerance)
            {
                parallelIndices.Add(1);
                parallelIndices.Add(3);
            }

            return parallelIndices.ToArray();
        }

        /// <summary>
        /// Boxes the geometry in the plane from GetObjectOrientationPlane; the plane is returned
        /// with the box so the rotation search can start from it.
        /// </summary>
        private BoundingBoxResult GetGumballAlignedBoundingBox(GeometryBase geometry)
        {
            Plane gumballPlane = GetObjectOrientationPlane(geometry);
            Box box = Box.Unset;
            geometry.GetBoundingBox(gumballPlane, out box);
            return new BoundingBoxResult(box, gumballPlane);
        }

        /// <summary>
        /// The inertia plane is always computed first, then replaced by the curve's own plane for
        /// planar curves, or by the face plane for a Brep with a single planar face.
        /// </summary>
        private Plane GetObjectOrientationPlane(GeometryBase geometry)
        {
            Plane orientationPlane = GetInertiaAlignedPlane(geometry);

            if (geometry is Curve curve)
            {
                if (curve.IsPlanar() && curve.TryGetPlane(out Plane curvePlane))
                {
                    return curvePlane;
                }
            }
            else if (geometry is Brep brep)
            {
                // The single-face test uses the model tolerance of the active document.
                if (brep.Faces.Count == 1 && brep.Faces[0].IsPlanar(Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
                {
                    brep.Faces[0].TryGetPlane(out Plane facePlane);
                    return facePlane;
                }
            }

            return orientationPlane;
        }

        /// <summary>
        /// Builds the inertia tensor of the sampled points about their centroid and picks the world
        /// axis with the largest diagonal moment as the plane normal. Example: points spread across
        /// a flat plate in world XY give the largest value at index 2 (sum of x² + y²), so the
        /// result is the world XY plane through the centroid. Fewer than three points give WorldXY
        /// at the origin.
        /// </summary>
        private Plane GetInertiaAlignedPlane(GeometryBase geometry)
        {
            var points = ExtractPointsFromGeometry(geometry);
            if (points.Count < 3) return Plane.WorldXY;

            Point3d centroid = Point3d.Origin;
            foreach (var p in points) centroid += p;
            centroid /= points.Count;

            double[,] inertia = new double[3, 3];
            foreach (var p in points)
            {
                Vector3d dirVec = p - centroid;
                inertia[0, 0] += dirVec.Y * dirVec.Y + dirVec.Z * dirVec.Z;
                inertia[1, 1] += dirVec.X * dirVec.X + dirVec.Z * dirVec.Z;
                inertia[2, 2] += dirVec.X * dirVec.X + dirVec.Y * dirVec.Y;

                // The off-diagonal products are subtracted, as in a standard inertia tensor, and
                // mirrored below the diagonal after the loop.
                inertia[0, 1] -= dirVec.X * dirVec.Y;
                inertia[0, 2] -= dirVec.X * dirVec.Z;
                inertia[1, 2] -= dirVec.Y * dirVec.Z;
            }

            inertia[1, 0] = inertia[0, 1];
            inertia[2, 0] = inertia[0, 2];
            inertia[2, 1] = inertia[1, 2];

            // The comparison keeps the largest diagonal value. Ties keep the lower index.
            int maxAxisIndex = 0;
            double maxInertia = inertia[0, 0];
            for (int i = 1; i < 3; i++)
            {
                if (inertia[i, i] > maxInertia)
                {
                    maxAxisIndex = i;
                    maxInertia = inertia[i, i];
                }
            }

            // Only the diagonal is used, so the result is always parallel to one of the world
            // planes. Index 0 gives X = world Y and Y = world Z, normal world X; index 1 gives X =
            // world Z and Y = world X, normal world Y; index 2 keeps world XY.
            Vector3d xAxis = Vector3d.XAxis, yAxis = Vector3d.YAxis, zAxis = Vector3d.ZAxis;

            if (maxAxisIndex == 0)
            {
                zAxis = Vector3d.XAxis;
                xAxis = Vector3d.YAxis;
                yAxis = Vector3d.ZAxis;
            }
            else if (maxAxisIndex == 1)
            {
                zAxis = Vector3d.YAxis;
                xAxis = Vector3d.ZAxis;
                yAxis = Vector3d.XAxis;
            }

            return new Plane(centroid, xAxis, yAxis);
        }

        /// <summary>
        /// Boxes the geometry in a plane at the point centroid, spanned by the first two axes from
        /// CalculatePrincipalAxes; fewer than three points return an invalid box.
        /// </summary>
        private BoundingBoxResult GetPCAAlignedBoundingBox(GeometryBase geometry)
        {
            var points = ExtractPointsFromGeometry(geometry);
            if (points.Count < 3) return new BoundingBoxResult(Box.Unset, Plane.WorldXY);

            Vector3d[] pcaAxes = CalculatePrincipalAxes(points);

            Point3d centroid = Point3d.Origin;
            foreach (var p in points) centroid += p;
            centroid /= points.Count;

            Plane pcaPlane = new Plane(centroid, pcaAxes[0], pcaAxes[1]);

            Box box = Box.Unset;
            geometry.GetBoundingBox(pcaPlane, out box);

            return new BoundingBoxResult(box, pcaPlane);
        }

        /// <summary>
        /// Builds an unnormalised covariance sum of the points, then takes the row with the largest
        /// diagonal entry divided by that entry as the first axis. Example: points (−1, −1, 0) and
        /// (1, 1, 0) give xx = xy = yy = 2, so row 0 yields (1, 1, 0), unitised to (0.707, 0.707,
        /// 0). The second and third axes are completed by cross products rather than taken from the
        /// matrix.
        /// </summary>
        private Vector3d[] CalculatePrincipalAxes(List<Point3d> points)
        {
            Point3d centroid = Point3d.Origin;
            foreach (var p in points) centroid += p;
            centroid /= points.Count;

            double[,] covarianceMatrix = new double[3, 3];
            foreach (var p in points)
            {
                Vector3d diff = p - centroid;
                covarianceMatrix[0, 0] += diff.X * diff.X;
                covarianceMatrix[0, 1] += diff.X * diff.Y;
                covarianceMatrix[0, 2] += diff.X * diff.Z;
                covarianceMatrix[1, 1] += diff.Y * diff.Y;
                covarianceMatrix[1, 2] += diff.Y * diff.Z;
                covarianceMatrix[2, 2] += diff.Z * diff.Z;
            }

            covarianceMatrix[1, 0] = covarianceMatrix[0, 1];
            covarianceMatrix[2, 0] = covarianceMatrix[0, 2];
            covarianceMatrix[2, 1] = covarianceMatrix[1, 2];

            Vector3d axis1;
            if (covarianceMatrix[0, 0] >= covarianceMatrix[1, 1] && covarianceMatrix[0, 0] >= covarianceMatrix[2, 2])
            {
                axis1 = new Vector3d(1.0, covarianceMatrix[0, 1] / covarianceMatrix[0, 0], covarianceMatrix[0, 2] / covarianceMatrix[0, 0]);
            }
            else if (covarianceMatrix[1, 1] >= covarianceMatrix[0, 0] && covarianceMatrix[1, 1] >= covarianceMatrix[2, 2])
            {
                axis1 = new Vector3d(covarianceMatrix[1, 0] / covarianceMatrix[1, 1], 1.0, covarianceMatrix[1, 2] / covarianceMatrix[1, 1]);
            }
            else
            {
                axis1 = new Vector3d(covarianceMatrix[2, 0] / covarianceMatrix[2, 2], covarianceMatrix[2, 1] / covarianceMatrix[2, 2], 1.0);
            }

            axis1.Unitize();

            Vector3d axis2;
            // When the first axis has a real X component, crossing with world Y gives the second
            // axis; otherwise world X is used. In the example, (0.707, 0.707, 0) × Y gives (0, 0,
            // 0.707), unitised to world Z.
            if (Math.Abs(axis1.X) > 0.1)
                axis2 = Vector3d.CrossProduct(axis1, Vector3d.YAxis);
            else
                axis2 = Vector3d.CrossProduct(axis1, Vector3d.XAxis);

            axis2.Unitize();

            // The third axis completes a right-handed frame; the PCA plane uses only the first
            // two.
            Vector3d axis3 = Vector3d.CrossProduct(axis1, axis2);
            axis3.Unitize();

            return new Vector3d[] { axis1, axis2, axis3 };
        }

        /// <summary>
        /// Three boxes in WorldXY, WorldYZ and WorldZX. Each of these planes uses the world axes,
        /// so the three boxes cover the same region and differ only in how their axes are labelled.
        /// </summary>
        private List<BoundingBoxResult> GetStandardAlignedBoundingBoxes(GeometryBase geometry)
        {
            List<BoundingBoxResult> results = new List<BoundingBoxResult>();
            Plane[] standardPlanes = new Plane[] { Plane.WorldXY, Plane.WorldYZ, Plane.WorldZX };
            foreach (var plane in standardPlanes)
            {
                Box box = Box.Unset;
                geometry.GetBoundingBox(plane, out box);
                results.Add(new BoundingBoxResult(box, plane));
            }
            return results;
        }

        /// <summary>
        /// Runs four refinement passes with shrinking steps around the start plane and returns the
        /// best result. Any exception keeps the best result reached so far.
        /// </summary>
        private BoundingBoxResult OptimizeOrientation(GeometryBase geometry, Box initialBox, Plane initialPlane)
        {
            BoundingBoxResult bestResult = new BoundingBoxResult(initialBox, initialPlane);

            try
            {
                double[] angleSteps = new double[] { 1.0, 0.5, 0.25, 0.1 };
                // π/9 is 20°, the base for all step sizes and search ranges.
                double baseRange = Math.PI / 9;

                for (int refineLevel = 0; refineLevel < angleSteps.Length; refineLevel++)
                {
                    double currentStep = baseRange * angleSteps[refineLevel];
                    // Trace: pass 0 steps 20° over ±20° (one step each way); pass 1 steps 10° over
                    // ±40° (four steps); pass 2 steps 5° over ±20° (four steps); pass 3 steps 2°
                    // over about ±10° (about five steps).
                    double searchRange = baseRange * (refineLevel == 0 ? 1.0 : 2.0 * angleSteps[refineLevel - 1]);

                    bestResult = SearchAngleSpace(geometry, bestResult, currentStep, searchRange, 20);
                }
            }
            catch
            {
            }

            return bestResult;
        }

        /// <summary>
        /// Hill-climbs over rotations about the current plane's X, Y and Z axes. It tries every
        /// angle in ±searchRange except zero and keeps a candidate only if its volume is more than
        /// one millionth smaller. After an axis produces an improvement, the sweep restarts from
        /// the X axis of the new plane, for at most maxIterations rounds.
        /// </summary>
        private BoundingBoxResult SearchAngleSpace(GeometryBase geometry, BoundingBoxResult startResult, double angleStep, double searchRange, int maxIterations = 20)
        {
            BoundingBoxResult bestResult = startResult;
            bool improvedInThisIteration;
            int iterations = 0;

            do
            {
                improvedInThisIteration = false;
                iterations++;

                for (int axisSelector = 0; axisSelector < 3; axisSelector++)
                {
                    // The rotation axis is fixed at the start of each axis sweep. Every test plane
                    // is copied from whichever plane is best at that moment, so after an
                    // improvement the remaining angles in the sweep rotate the new plane.
                    Vector3d rotationAxis = axisSelector == 0 ? bestResult.AlignmentPlane.XAxis :
                                          axisSelector == 1 ? bestResult.AlignmentPlane.YAxis :
                                          bestResult.AlignmentPlane.ZAxis;

                    // Rounds up so the sweep reaches at least the full range. Example: a 40° range
                    // at 10° steps gives four steps each way, so eight angles are tested.
                    int stepCount = (int)Math.Ceiling(searchRange / angleStep);

                    for (int i = -stepCount; i <= stepCount; i++)
                    {
                        if (i == 0) continue;

                        double rotationAngle = i * angleStep;
                        Plane testPlane = new Plane(bestResult.AlignmentPlane);
                        // Plane.Rotate turns the copy about the axis through the plane's own
                        // origin, so the box keeps its center region while changing orientation.
                        testPlane.Rotate(rotationAngle, rotationAxis);

                        Box testBox = Box.Unset;
                        geometry.GetBoundingBox(testPlane, out testBox);

                        if (testBox.IsValid)
                        {
                            BoundingBoxResult testResult = new BoundingBoxResult(testBox, testPlane);

                            // The relative margin stops the search from cycling on changes of
                            // floating-point noise size.
                            if (testResult.Volume < bestResult.Volume * (1.0 - 1e-6))
                            {
                                bestResult = testResult;
                                improvedInThisIteration = true;
                            }
                        }
                    }

                    // Leaving the axis loop early makes the do-while start a new round with fresh
                    // axes from the improved plane.
                    if (improvedInThisIteration)
                    {
                        break;
                    }
                }
            } while (improvedInThisIteration && iterations < maxIterations);

            return bestResult;
        }

        /// <summary>
        /// Builds a rectangle on the min face of the box's smallest extent. Ties prefer Z, then Y.
        /// Example: a 10 × 4 × 0.01 box has the smallest extent in Z and gives a 10 × 4 rectangle
        /// at Z.Min. Exceptions return null, and callers then fall back to the box.
        /// </summary>
        private Surface CreateRectangleSurfaceFromBox(Box box)
        {
            try
            {
                double lengthX = box.X.Length;
                double lengthY = box.Y.Length;
                double lengthZ = box.Z.Length;

                Point3d[] corners = new Point3d[4];

                if (lengthZ <= lengthX && lengthZ <= lengthY)
                {
                    Point3d baseZ = box.Plane.Origin + box.Plane.ZAxis * box.Z.Min;
                    corners[0] = baseZ + box.Plane.XAxis * box.X.Min + box.Plane.YAxis * box.Y.Min;
                    corners[1] = baseZ + box.Plane.XAxis * box.X.Max + box.Plane.YAxis * box.Y.Min;
                    corners[2] = baseZ + box.Plane.XAxis * box.X.Max + box.Plane.YAxis * box.Y.Max;
                    corners[3] = baseZ + box.Plane.XAxis * box.X.Min + box.Plane.YAxis * box.Y.Max;
                }
                else if (lengthY <= lengthX && lengthY <= lengthZ)
                {
                    Point3d baseY = box.Plane.Origin + box.Plane.YAxis * box.Y.Min;
                    corners[0] = baseY + box.Plane.XAxis * box.X.Min + box.Plane.ZAxis * box.Z.Min;
                    corners[1] = baseY + box.Plane.XAxis * box.X.Max + box.Plane.ZAxis * box.Z.Min;
                    corners[2] = baseY + box.Plane.XAxis * box.X.Max + box.Plane.ZAxis * box.Z.Max;
                    corners[3] = baseY + box.Plane.XAxis * box.X.Min + box.Plane.ZAxis * box.Z.Max;
                }
                else
                {
                    Point3d baseX = box.Plane.Origin + box.Plane.XAxis * box.X.Min;
                    corners[0] = baseX + box.Plane.YAxis * box.Y.Min + box.Plane.ZAxis * box.Z.Min;
                    corners[1] = baseX + box.Plane.YAxis * box.Y.Max + box.Plane.ZAxis * box.Z.Min;
                    corners[2] = baseX + box.Plane.YAxis * box.Y.Max + box.Plane.ZAxis * box.Z.Max;
                    corners[3] = baseX + box.Plane.YAxis * box.Y.Min + box.Plane.ZAxis * box.Z.Max;
                }

                // The corners run around the rectangle in order, as CreateFromCorners expects.
                return NurbsSurface.CreateFromCorners(corners[0], corners[1], corners[2], corners[3]);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces the smallest extent with the interval −0.001 to 0.001, a 0.002 slab around the
        /// box plane's origin along that axis, and keeps the other two. Ties keep the lower axis
        /// because the comparisons are strict. Any exception returns the box unchanged.
        /// </summary>
        private Box CreateFlatBoxForOpenCurve(Box box)
        {
            try
            {
                double lengthX = box.X.Length;
                double lengthY = box.Y.Length;
                double lengthZ = box.Z.Length;

                int flattenedAxis = 0;
                double minLength = lengthX;

                if (lengthY < minLength)
                {
                    flattenedAxis = 1;
                    minLength = lengthY;
                }
                if (lengthZ < minLength)
                {
                    flattenedAxis = 2;
                    minLength = lengthZ;
                }

                Box result = new Box(box.Plane, box.X, box.Y, box.Z);

                if (flattenedAxis == 0)
                {
                    result.X = new Interval(-0.001, 0.001);
                }
                else if (flattenedAxis == 1)
                {
                    result.Y = new Interval(-0.001, 0.001);
                }
                else
                {
                    result.Z = new Interval(-0.001, 0.001);
                }

                return result;
            }
            catch
            {
                return box;
            }
        }

        /// <summary>
        /// Intersects the box as a Brep with the given plane at model tolerance, takes the first
        /// closed curve or joins the pieces into one, and returns the surface of the first planar
        /// Brep made from it. Null is returned when any step fails.
        /// </summary>
        private Surface CreateIntersectionSurfaceForLine(Box box, Plane intersectionPlane)
        {
            try
            {
                Brep boxBrep = box.ToBrep();
                if (boxBrep == null || !boxBrep.IsValid) return null;

                if (!Rhino.Geometry.Intersect.Intersection.BrepPlane(boxBrep, intersectionPlane,
                    Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, out Curve[] intersectionCurves, out Point3d[] _))
                {
                    return null;
                }

                if (intersectionCurves == null || intersectionCurves.Length == 0) return null;

                Curve closedCurve = null;
                foreach (Curve curve in intersectionCurves)
                {
                    if (curve.IsClosed)
                    {
                        closedCurve = curve;
                        break;
                    }
                }

                // A box section usually comes back as separate edge segments; joining them forms
                // the closed loop that planar Brep creation needs. Only the first joined curve is
                // considered.
                if (closedCurve == null)
                {
                    Curve[] joinedCurves = Curve.JoinCurves(intersectionCurves);
                    if (joinedCurves != null && joinedCurves.Length > 0 && joinedCurves[0].IsClosed)
                    {
                        closedCurve = joinedCurves[0];
                    }
                }

                if (closedCurve == null) return null;

                var surfaces = Brep.CreatePlanarBreps(closedCurve, Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
                if (surfaces != null && surfaces.Length > 0)
                {
                    // Returns the underlying surface of the first face of the planar Brep, not the
                    // Brep itself.
                    return surfaces[0].Surfaces[0];
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scales a duplicate about the area centroid and leaves the input surface untouched.
        /// Invalid input, missing mass properties, a failed duplicate or an exception all return
        /// the original surface.
        /// </summary>
        private Surface ScaleSurfaceFromCentroid(Surface surface, double scaleFactor)
        {
            try
            {
                if (surface == null || !surface.IsValid) return surface;

                var mp = AreaMassProperties.Compute(surface);
                if (mp == null) return surface;

                Point3d brepIntersectionCenter = mp.Centroid;
                Transform scaleTransform = Transform.Scale(brepIntersectionCenter, scaleFactor);

                var surfaceDuplicate = surface.Duplicate() as Surface;
                if (surfaceDuplicate != null)
                {
                    surfaceDuplicate.Transform(scaleTransform);
                    return surfaceDuplicate;
                }

                return surface;
            }
            catch
            {
                return surface;
            }
        }

        /// <summary>
        /// Returns the box axis with the longest extent. Ties prefer X, then Y. An invalid box
        /// gives the zero vector, which later plane construction receives as is.
        /// </summary>
        private Vector3d GetPrincipalDirection(Box box)
        {
            try
            {
                if (!box.IsValid) return Vector3d.Zero;

                double lengthX = box.X.Length;
                double lengthY = box.Y.Length;
                double lengthZ = box.Z.Length;

                if (lengthX >= lengthY && lengthX >= lengthZ)
                {
                    return box.Plane.XAxis;
                }
                if (lengthY >= lengthX && lengthY >= lengthZ)
                {
                    return box.Plane.YAxis;
                }
                else
                {
                    return box.Plane.ZAxis;
                }
            }
            catch
            {
                return Vector3d.Zero;
            }
        }

        /// <summary>
        /// Builds a plane with the given Y axis whose Z axis tends to follow the normal of the
        /// box's largest face. Example: for a 10 × 4 × 1 box with Y = box X, the XY face is
        /// largest, so the face normal is box Z. X = box X × box Z = −box Y, and the plane normal
        /// (−box Y) × box X = box Z agrees with the face normal, so no flip happens.
        /// </summary>
        private Plane CreatePlaneWithYAxis(Point3d origin, Vector3d yAxis, Box box)
        {
            try
            {
                yAxis.Unitize();
                Vector3d xAxis;

                if (box.IsValid)
                {
                    double yzArea = box.Y.Length * box.Z.Length;
                    double xzArea = box.X.Length * box.Z.Length;
                    double xyArea = box.X.Length * box.Y.Length;

                    Vector3d faceNormal;
                    // The face spanned by the two largest extents has the shortest axis as its
                    // normal; ties prefer the X normal, then Y.
                    if (yzArea >= xzArea && yzArea >= xyArea)
                    {
                        faceNormal = box.Plane.XAxis;
                    }
                    else if (xzArea >= yzArea && xzArea >= xyArea)
                    {
                        faceNormal = box.Plane.YAxis;
                    }
                    else
                    {
                        faceNormal = box.Plane.ZAxis;
                    }

                    faceNormal.Unitize();

                    xAxis = Vector3d.CrossProduct(yAxis, faceNormal);

                    // A near-zero cross product means the Y axis is parallel to the face normal,
                    // which happens when the principal direction and the shortest axis coincide,
                    // as in a cube. A world axis then serves as the reference.
                    if (xAxis.Length < 0.001)
                    {
                        if (Math.Abs(yAxis.Z) > 0.9)
                        {
                            xAxis = Vector3d.CrossProduct(yAxis, Vector3d.XAxis);
                        }
                        else
                        {
                            xAxis = Vector3d.CrossProduct(yAxis, Vector3d.ZAxis);
                        }
                    }

                    xAxis.Unitize();

                    Vector3d zAxis = Vector3d.CrossProduct(xAxis, yAxis);
                    zAxis.Unitize();

                    // When the derived normal points away from the face normal, negating X flips
                    // the plane to the face's side while keeping the required Y axis.
                    if (Vector3d.Multiply(zAxis, faceNormal) < 0)
                    {
                        xAxis = -xAxis;
                        zAxis = Vector3d.CrossProduct(xAxis, yAxis);
                        zAxis.Unitize();
                    }

                    return new Plane(origin, xAxis, yAxis);
                }
                else
                {
                    // Without a valid box there is no face normal, so world Z, or world X for
                    // near-vertical Y, supplies the X axis.
                    if (Math.Abs(yAxis.Z) > 0.9)
                    {
                        xAxis = Vector3d.CrossProduct(yAxis, Vector3d.XAxis);
                    }
                    else
                    {
                        xAxis = Vector3d.CrossProduct(yAxis, Vector3d.ZAxis);
                    }

                    xAxis.Unitize();

                    return new Plane(origin, xAxis, yAxis);
                }
            }
            catch
            {
                // Exceptions fall back to world-aligned axes at the requested origin.
                return new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
            }
        }

        /// <summary>
        /// Builds a plane whose normal is the given axis. With the normal along planeY's Y axis,
        /// which is the usual case, the reference X axis becomes the plane's Y axis. Continuing the
        /// 10 × 4 × 1 example, Y = box Z, X = (−box Y), and the normal is box Z × (−box Y) = box X,
        /// the principal direction.
        /// </summary>
        private Plane CreatePlaneNormalToAxis(Point3d origin, Vector3d normalAxis, Plane referencePlane)
        {
            try
            {
                normalAxis.Unitize();
                Vector3d zAxis = normalAxis;

                double planarityCheck = Math.Abs(Vector3d.Multiply(normalAxis, referencePlane.YAxis));

                // A dot product above 0.9 in absolute value means the axis is close to the
                // reference Y axis, so the reference X axis is roughly perpendicular to it and can
                // serve as an in-plane direction.
                if (planarityCheck > 0.9)
                {
                    Vector3d xAxisBase = referencePlane.XAxis;
                    Vector3d yAxis = Vector3d.CrossProduct(xAxisBase, zAxis);
                    yAxis.Unitize();

                    // A zero cross product means the reference X axis was parallel to the normal;
                    // a world axis then rebuilds both in-plane directions.
                    if (yAxis.IsZero)
                    {
                        if (Math.Abs(zAxis.Z) > 0.9)
                        {
                            yAxis = Vector3d.CrossProduct(Vector3d.XAxis, zAxis);
                        }
                        else
                        {
                            yAxis = Vector3d.CrossProduct(Vector3d.ZAxis, zAxis);
                        }
                        yAxis.Unitize();

                        xAxisBase = Vector3d.CrossProduct(zAxis, yAxis);
                        xAxisBase.Unitize();
                    }

                    return new Plane(origin, yAxis, xAxisBase);
                }
                else
                {
                    Vector3d xTest = referencePlane.ZAxis;
                    double xzDot = Math.Abs(Vector3d.Multiply(xTest, zAxis));

                    if (xzDot > 0.9)
                    {
                        xTest = referencePlane.XAxis;
                        double xxDot = Math.Abs(Vector3d.Multiply(xTest, zAxis));

                        if (xxDot > 0.9)
                        {
                            if (Math.Abs(zAxis.Z) > 0.9)
                                xTest = Vector3d.YAxis;
                            else
                                xTest = Vector3d.ZAxis;
                        }
                    }

                    Vector3d yAxis = Vector3d.CrossProduct(xTest, zAxis);
                    yAxis.Unitize();

                    xTest = Vector3d.CrossProduct(zAxis, yAxis);
                    xTest.Unitize();

                    return new Plane(origin, yAxis, xTest);
                }
            }
            catch
            {
                // Exceptions give a plane built only from origin and normal, with in-plane axes
                // chosen by that constructor.
                return new Plane(origin, normalAxis);
            }
        }

        /// <summary>
        /// Finds the box face whose outward normal agrees most with the reference plane's Z axis
        /// and moves a copy of the plane onto that face's center, keeping its orientation. In the
        /// 10 × 4 × 1 example, planeY's normal is box Z, so the origin moves 0.5 along box Z. Ties
        /// keep the first face in the array order.
        /// </summary>
        private Plane CreateConcordantFacePlane(Plane referencePlane, Box box)
        {
            try
            {
                Vector3d referenceNormal = referencePlane.ZAxis;
                referenceNormal.Unitize();

                Vector3d[] faceNormals = new Vector3d[]
                {
                    box.Plane.XAxis, -box.Plane.XAxis,
                    box.Plane.YAxis, -box.Plane.YAxis,
                    box.Plane.ZAxis, -box.Plane.ZAxis
                };

                int bestFaceIndex = -1;
                double maxDot = -1.0;

                for (int i = 0; i < 6; i++)
                {
                    double dot = Vector3d.Multiply(referenceNormal, faceNormals[i]);
                    if (dot > maxDot)
                    {
                        maxDot = dot;
                        bestFaceIndex = i;
                    }
                }

                // The index stays −1 only when no comparison succeeds, as with NaN components; the
                // reference plane is then returned unmoved.
                if (bestFaceIndex == -1)
                {
                    return referencePlane;
                }

                Point3d faceCenter = CalculateFaceCenterPoint(box, bestFaceIndex);

                return new Plane(referencePlane) { Origin = faceCenter };
            }
            catch
            {
                return referencePlane;
            }
        }

        /// <summary>
        /// Mirror of the concordant case: picks the face whose outward normal points most against
        /// the reference Z axis. For planeZ with normal box X in the example, that is the −X face,
        /// 5 units from the center.
        /// </summary>
        private Plane CreateOppositeFacePlane(Plane referencePlane, Box box)
        {
            try
            {
                Vector3d referenceNormal = referencePlane.ZAxis;
                referenceNormal.Unitize();

                Vector3d[] faceNormals = new Vector3d[]
                {
                    box.Plane.XAxis, -box.Plane.XAxis,
                    box.Plane.YAxis, -box.Plane.YAxis,
                    box.Plane.ZAxis, -box.Plane.ZAxis
                };

                int bestFaceIndex = -1;
                double minDot = 1.0;

                for (int i = 0; i < 6; i++)
                {
                    double dot = Vector3d.Multiply(referenceNormal, faceNormals[i]);
                    if (dot < minDot)
                    {
                        minDot = dot;
                        bestFaceIndex = i;
                    }
                }

                if (bestFaceIndex == -1)
                {
                    return referencePlane;
                }

                Point3d faceCenter = CalculateFaceCenterPoint(box, bestFaceIndex);

                return new Plane(referencePlane) { Origin = faceCenter };
            }
            catch
            {
                return referencePlane;
            }
        }

        /// <summary>
        /// Face indexes follow the normal array above: 0 and 1 are +X and −X, 2 and 3 are +Y and
        /// −Y, 4 and 5 are +Z and −Z. Each center lies half the matching extent from the box
        /// center; any other index returns the center itself.
        /// </summary>
        private Point3d CalculateFaceCenterPoint(Box box, int faceIndex)
        {
            Point3d center = box.Center;

            switch (faceIndex)
            {
                case 0:
                    return center + box.Plane.XAxis * (box.X.Length * 0.5);
                case 1:
                    return center - box.Plane.XAxis * (box.X.Length * 0.5);
                case 2:
                    return center + box.Plane.YAxis * (box.Y.Length * 0.5);
                case 3:
                    return center - box.Plane.YAxis * (box.Y.Length * 0.5);
                case 4:
                    return center + box.Plane.ZAxis * (box.Z.Length * 0.5);
                case 5:
                    return center - box.Plane.ZAxis * (box.Z.Length * 0.5);
                default:
                    return center;
            }
        }

        /// <summary>
        /// Area of the face spanned by the two largest extents. Example: 10 × 4 × 0.002 gives 40.
        /// An invalid box or an exception gives 0.
        /// </summary>
        private double CalculateBoxArea(Box box)
        {
            try
            {
                if (!box.IsValid) return 0;

                double lengthX = box.X.Length;
                double lengthY = box.Y.Length;
                double lengthZ = box.Z.Length;

                if (lengthX <= lengthY && lengthX <= lengthZ) return lengthY * lengthZ;
                if (lengthY <= lengthX && lengthY <= lengthZ) return lengthX * lengthZ;
                return lengthX * lengthY;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the enclosed volume only for valid solid Breps and closed meshes; every other
        /// case, including failed mass properties, gives 0.0.
        /// </summary>
        private double CalculateObjectVolume(GeometryBase geometry)
        {
            try
            {
                if (geometry is Brep brep)
                {
                    if (brep.IsValid && brep.IsSolid)
                    {
                        VolumeMassProperties volumeProps = VolumeMassProperties.Compute(brep);
                        if (volumeProps != null)
                        {
                            return volumeProps.Volume;
                        }
                    }
                }
                else if (geometry is Mesh mesh)
                {
                    if (mesh.IsClosed)
                    {
                        VolumeMassProperties volumeProps = VolumeMassProperties.Compute(mesh);
                        if (volumeProps != null)
                        {
                            return volumeProps.Volume;
                        }
                    }
                }
                return 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Gathers sample points for the inertia and PCA planes. Exceptions leave whatever was
        /// collected so far, possibly an empty list, and callers then fall back to defaults.
        /// </summary>
        private List<Point3d> ExtractPointsFromGeometry(GeometryBase geometry)
        {
            List<Point3d> points = new List<Point3d>();

            try
            {
                if (geometry is Curve curve)
                {
                    // A straight curve gets its two end points plus a midpoint pushed sideways by
                    // 10% of its length. The three non-collinear points pass the count check of at
                    // least three in both callers. Example: a 10-unit line gets a midpoint offset
                    // of 1.
                    if (curve.IsLinear())
                    {
                        Point3d start = curve.PointAtStart;
                        Point3d end = curve.PointAtEnd;
                        points.Add(start);
                        points.Add(end);

                        var dir = end - start;
                        Vector3d perpendicular;
                        // A mostly vertical direction is crossed with world X and any other with
                        // world Z, so the sideways vector does not vanish.
                        if (Math.Abs(dir.Z) > Math.Abs(dir.X) && Math.Abs(dir.Z) > Math.Abs(dir.Y))
                        {
                            perpendicular = Vector3d.CrossProduct(dir, Vector3d.XAxis);
                        }
                        else
                        {
                            perpendicular = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
                        }
                        perpendicular.Unitize();
                        perpendicular *= dir.Length * 0.1;

                        Point3d midPoint = start + dir * 0.5 + perpendicular;
                        points.Add(midPoint);

                        return points;
                    }

                    // NURBS control points stand in for the curve. They surround the curve but are
                    // not points on it.
                    NurbsCurve nurbsCurve = curve.ToNurbsCurve();

                    if (nurbsCurve != null)
                    {
                        foreach (var pt in nurbsCurve.Points)
                        {
                            points.Add(pt.Location);
                        }
                    }
                    else
                    {
                        // This sampling at parameters 0 to 1 runs only when the NURBS conversion
                        // returns null.
                        int sampleCount = 50;

                        for (int i = 0; i <= sampleCount; i++)
                        {
                            double t = (double)i / sampleCount;
                            points.Add(curve.PointAt(t));
                        }
                    }
                }
                else if (geometry is Brep brep)
                {
                    // Brep vertices come first. Edge and face samples are added only while fewer
                    // than eight points exist, so simple shapes still yield enough points.
                    foreach (var vertex in brep.Vertices)
                    {
                        points.Add(vertex.Location);
                    }

                    if (points.Count < 8)
                    {
                        foreach (var edge in brep.Edges)
                        {
                            // Six samples per edge at parameters 0, 0.2, ... 1.
                            int samplesPerEdge = 5;
                            for (int i = 0; i <= samplesPerEdge; i++)
                            {
                                double t = (double)i / samplesPerEdge;
                                points.Add(edge.PointAt(t));
                            }
                        }

                        if (points.Count < 8)
                        {
                            foreach (var face in brep.Faces)
                            {
                                // A 3 × 3 grid of parameters per face, 0, 0.5 and 1 in each
                                // direction.
                                int uSamples = 2;
                                int vSamples = 2;
                                for (int u = 0; u <= uSamples; u++)
                                {
                                    for (int v = 0; v <= vSamples; v++)
                                    {
                                        double uParam = (double)u / uSamples;
                                        double vParam = (double)v / vSamples;
                                        points.Add(face.PointAt(uParam, vParam));
                                    }
                                }
                            }
                        }
                    }
                }
                else if (geometry is Mesh mesh)
                {
                    int vertexCount = mesh.Vertices.Count;
                    // Limits the sample to roughly 100 vertices. Example: 1050 vertices give a
                    // step of 10 and 105 points; fewer than 200 vertices give step 1 and use every
                    // vertex.
                    int step = Math.Max(1, vertexCount / 100);

                    for (int i = 0; i < vertexCount; i += step)
                    {
                        points.Add(mesh.Vertices[i]);
                    }
                }

                // Any geometry that yielded no points, including unhandled types, falls back to
                // the eight corners of its world bounding box.
                if (points.Count == 0)
                {
                    BoundingBox bbox = geometry.GetBoundingBox(true);
                    if (bbox.IsValid)
                    {
                        points.Add(bbox.Min);
                        points.Add(bbox.Max);
                        points.Add(new Point3d(bbox.Min.X, bbox.Min.Y, bbox.Max.Z));
                        points.Add(new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Min.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Min.Z));
                        points.Add(new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Max.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Max.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Max.Y, bbox.Min.Z));
                    }
                }
            }
            catch
            {
            }

            return points;
        }

        /// <summary>
        /// Linear scan for the smallest Volume. The strict comparison keeps the first of equal
        /// volumes, and invalid boxes never win over valid ones because their volume is
        /// double.MaxValue. An empty or null list returns an invalid box on WorldXY.
        /// </summary>
        private BoundingBoxResult GetBestResult(List<BoundingBoxResult> results)
        {
            if (results == null || results.Count == 0)
                return new BoundingBoxResult(Box.Unset, Plane.WorldXY);

            BoundingBoxResult minResult = results[0];
            double minVolume = minResult.Volume;

            foreach (var result in results)
            {
                if (result.Volume < minVolume)
                {
                    minVolume = result.Volume;
                    minResult = result;
                }
            }

            return minResult;
        }

        /// <summary>
        /// Once the box cache holds more than 100 entries, removes the surplus keys, taken in the
        /// dictionary's enumeration order, from all three dictionaries together. Example: 103
        /// entries remove 3 keys. Keys present only in the other two dictionaries are not counted
        /// or removed here.
        /// </summary>
        private void CleanupCache()
        {
            int maxCacheSize = 100;

            if (_cachedResults.Count > maxCacheSize)
            {
                var keysToRemove = new List<Guid>();
                int itemsToRemove = _cachedResults.Count - maxCacheSize;
                int removedCount = 0;

                foreach (var key in _cachedResults.Keys)
                {
                    keysToRemove.Add(key);
                    removedCount++;

                    if (removedCount >= itemsToRemove)
                        break;
                }

                foreach (var key in keysToRemove)
                {
                    _cachedResults.Remove(key);
                    _bestResultCache.Remove(key);
                    _originalGeometryMap.Remove(key);
                }
            }
        }

        /// <summary>
        /// Listed in the primary section of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.minBBox_icons3_24;

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this id, so it must stay
        /// constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9DFA722E-40F6-4615-84B0-9EFEE778F908");

        /// <summary>
        /// Pairs a box with the plane it was measured in. The plane lets the rotation search
        /// continue from a result, and the stored volume lets results be ranked.
        /// </summary>
        private class BoundingBoxResult
        {
            public Box MinimumBox { get; private set; }
            public Plane AlignmentPlane { get; private set; }
            public double Volume { get; private set; }

            public BoundingBoxResult(Box box, Plane plane)
            {
                MinimumBox = box;
                AlignmentPlane = plane;
                // Invalid boxes get double.MaxValue, so every minimum comparison ranks them last
                // without extra validity checks.
                Volume = box.IsValid ? box.Volume : double.MaxValue;
            }
        }
    }
}
