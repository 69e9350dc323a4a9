/*
 * Steps the active Rhino viewport through a list of closed curves, one at a time, and pulses a
 * boolean Trigger output so a capture component downstream can save each framed view under its
 * paired filename. SolveInstance runs a small state machine (zooming, waiting, triggering,
 * resetting) and keeps its progress in one static ZoomState object between solves. Each pass
 * compares the current millisecond time with ZoomState.LastTick to decide whether to move on, then
 * asks the document to solve again 1 ms later through ScheduleCallback, which expires the
 * component. When the cycle starts, the camera is saved with SaveCurrentView; it is put back with
 * RestoreView when the list is finished or Run is switched off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace GalneTix.ImageComps
{
    /// <summary>
    /// Grasshopper component whose outputs change over successive scheduled solves while Run stays
    /// true, rather than once per input change.
    /// </summary>
    public class ViewCapture_ZtriggerComponent : GH_Component
    {
        public ViewCapture_ZtriggerComponent()
          : base("ViewCapture_Ztrigger", "LA_ViewCapture_Ztrig",
              "Automatic sequential zoom on chart areas for capture with pulse trigger.\n" +
              "State machine: idle → zooming → waiting → triggering → resetting → next\n" +
              "Works in coordination with ViewCapture component for automated & cropped screenshot generation.\n" +
              "by Alex Morgan",
              "Zallenia", "2.Image")
        {
            this.Message = "Ready";
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Run is edge-detected in SolveInstance, so the cycle starts on a false-to-true
            // change, not on every solve where it is true.
            pManager.AddBooleanParameter("Run", "Run", "Toggle to start the cycle", GH_ParamAccess.item, false);
            // Only the X/Y extents of each curve's bounding box are used, for the zoom window and
            // for the aspect ratio.
            pManager.AddCurveParameter("Frames", "Frames", "List of closed curves defining zoom areas", GH_ParamAccess.list);
            pManager.AddTextParameter("Filenames", "Names", "List of corresponding filenames", GH_ParamAccess.list);
            // Margin is a percentage of the curve's width and height, split evenly on both sides,
            // so 5 gives a window 1.05 times as large.
            pManager.AddNumberParameter("Margin", "M", "Percentage margin around rectangle (default 5%)", GH_ParamAccess.item, 5.0);
            pManager.AddIntegerParameter("Delay", "D", "Pause in milliseconds between zoom and trigger (default 1500ms)", GH_ParamAccess.item, 1500);
            
            // Fixes every input nickname, so the short names stay as registered.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("CurrentFilename", "File", "Current filename to pass to ViewCapture", GH_ParamAccess.item);
            pManager.AddNumberParameter("CurrentAR", "AR", "Aspect ratio of current rectangle (width/height)", GH_ParamAccess.item);
            // Stays true for at least 200 ms per frame, then false again, which gives the capture
            // component one rising edge per frame.
            pManager.AddBooleanParameter("Trigger", "Trig", "Toggle to activate capture", GH_ParamAccess.item);
            pManager.AddTextParameter("Progress", "Prog", "Progress message", GH_ParamAccess.item);
            // Outputs -1 while idle or stopped, otherwise the zero-based position in the filtered
            // lists.
            pManager.AddIntegerParameter("Index", "Idx", "Current rectangle index", GH_ParamAccess.item);

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Static, so one state object is shared by every instance of this component in the
        /// session, and it survives between solves.
        /// </summary>
        private static ZoomState _zoomState = new ZoomState();

        /// <summary>
        /// Holds the cycle position between solves: which frame is active, which phase it is in,
        /// and when that phase began.
        /// </summary>
        private class ZoomState
        {
            public int CurrentIndex { get; set; }
            /// <summary>
            /// One of "idle", "zooming", "waiting", "triggering" or "resetting"; the switch in
            /// SolveInstance has no branch for "idle".
            /// </summary>
            public string State { get; set; }
            public ViewData OriginalView { get; set; }
            /// <summary>
            /// Value of Run on the previous solve, used to detect when Run is switched on.
            /// </summary>
            public bool LastRun { get; set; }
            /// <summary>
            /// Filled once per cycle start, one entry per filtered curve, so it lines up by index
            /// with the curve list.
            /// </summary>
            public List<double> AspectRatios { get; set; }
            /// <summary>
            /// Millisecond timestamp of the last phase change; each timed phase measures from here.
            /// </summary>
            public long LastTick { get; set; }

            public ZoomState()
            {
                CurrentIndex = 0;
                State = "idle";
                OriginalView = null;
                LastRun = false;
                AspectRatios = new List<double>();
                LastTick = 0;
            }
        }

        /// <summary>
        /// Camera snapshot taken at cycle start so the user's view can be put back afterwards.
        /// </summary>
        private class ViewData
        {
            public Point3d Location { get; set; }
            public Point3d Target { get; set; }
            public Vector3d Direction { get; set; }
            public Vector3d Up { get; set; }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            List<Rhino.Geometry.Curve> rectangles = new List<Rhino.Geometry.Curve>();
            List<string> filenames = new List<string>();
            double margin = 5.0;
            int delay = 1500;

            // A failed read of Run, Frames or Filenames ends the solve with no outputs set; Margin
            // and Delay keep their defaults when not supplied.
            if (!DA.GetData(0, ref run)) return;
            if (!DA.GetDataList(1, rectangles)) return;
            if (!DA.GetDataList(2, filenames)) return;
            DA.GetData(3, ref margin);
            DA.GetData(4, ref delay);

            string currentFilename = "";
            double currentAR = 1.0;
            bool trigger = false;
            string progress = "Waiting...";
            // -1 marks "no active frame" and is kept unless a frame is being processed.
            int currentIndex = -1;
            // Set by any branch that expects another step, so a new solve is requested only while
            // there is still work to do.
            bool needsScheduleExpire = false;

            // Wall-clock time in milliseconds, compared with LastTick to measure the delay, the
            // 200 ms pulse and the 300 ms cooldown.
            long currentTick = (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);

            // Nulls and empty names are removed before the lists are counted, so the count check
            // below applies to the filtered lists.
            rectangles = rectangles.Where(r => r != null).ToList();
            filenames = filenames.Where(f => !string.IsNullOrEmpty(f)).ToList();

            // An empty list on either side puts the machine in idle and reports an error without
            // touching the view.
            if (rectangles.Count == 0 || filenames.Count == 0)
            {
                progress = "ERROR: Insert rectangles and filenames";
                _zoomState.State = "idle";
                this.Message = "Error";
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, progress);
            }
            else if (rectangles.Count != filenames.Count)
            {
                progress = $"ERROR: Number of rectangles ({rectangles.Count}) != number of filenames ({filenames.Count})";
                _zoomState.State = "idle";
                this.Message = "Error";
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, progress);
            }
            else if (run)
            {
                // Rising edge of Run: resets the index, snapshots the camera and computes every
                // aspect ratio before the first zoom.
                if (!_zoomState.LastRun)
                {
                    _zoomState.CurrentIndex = 0;
                    _zoomState.State = "zooming";
                    _zoomState.OriginalView = SaveCurrentView();
                    _zoomState.LastTick = currentTick;
                    _zoomState.AspectRatios = new List<double>();
                    
                    foreach (var rect in rectangles)
                    {
                        double ar = CalculateAspectRatio(rect);
                        // A zero or negative ratio (for example a curve with zero width) is stored
                        // as 1.0, so AR never outputs 0.
                        _zoomState.AspectRatios.Add(ar > 0 ? ar : 1.0);
                    }

                    progress = $"▶ START: {rectangles.Count} rectangles to process";
                    this.Message = "Running...";
                    RhinoApp.WriteLine("\n" + new string('=', 50));
                    RhinoApp.WriteLine("BEGIN CAPTURE CYCLE");
                    RhinoApp.WriteLine(new string('=', 50));
                }

                // Recorded after the start block so later solves with Run still on continue the
                // cycle instead of restarting it.
                _zoomState.LastRun = true;

                // Once CurrentIndex passes the last frame, the else branch ends the cycle.
                if (_zoomState.CurrentIndex < rectangles.Count)
                {
                    var idx = _zoomState.CurrentIndex;
                    currentFilename = filenames[idx];
                    currentAR = _zoomState.AspectRatios[idx];
                    currentIndex = idx;

                    switch (_zoomState.State)
                    {
                        case "zooming":
                            progress = $"🔍 [{idx + 1}/{rectangles.Count}] {currentFilename} - AR: {currentAR:F3} (zoom)";
                            this.Message = $"[{idx + 1}/{rectangles.Count}] Zooming";
                            RhinoApp.WriteLine($"\n{progress}");
                            
                            // Zooming is done within a single solve; on success the clock restarts
                            // so the Delay is counted from the moment of the zoom.
                            if (ZoomToRectangle(rectangles[idx], margin))
                            {
                                RhinoApp.WriteLine($"  ✓ Zoom OK");
                                _zoomState.State = "waiting";
                                _zoomState.LastTick = currentTick;
                                trigger = false;
                                needsScheduleExpire = true;
                            }
                            else
                            {
                                progress = $"✗ ERROR zoom";
                                RhinoApp.WriteLine($"  {progress}");
                                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Failed to zoom on rectangle {idx + 1}");
                                // A failed zoom skips that frame without any trigger, and the next
                                // solve tries the next curve.
                                _zoomState.CurrentIndex++;
                                _zoomState.State = "zooming";
                                needsScheduleExpire = true;
                            }
                            break;

                        case "waiting":
                            long elapsed = currentTick - _zoomState.LastTick;
                            // Example with Delay 1500: if the zoom happened at tick 10000, the
                            // solves at 10000 to 11499 stay here, and the first solve at or after
                            // 11500 turns the trigger on.
                            if (elapsed >= delay)
                            {
                                progress = $"⚡ [{idx + 1}/{rectangles.Count}] {currentFilename} - AR: {currentAR:F3} (trigger ON)";
                                this.Message = $"[{idx + 1}/{rectangles.Count}] Trigger ON";
                                RhinoApp.WriteLine($"  ⚡ Trigger ON");
                                trigger = true;
                                _zoomState.State = "triggering";
                                _zoomState.LastTick = currentTick;
                                needsScheduleExpire = true;
                            }
                            else
                            {
                                // Shows the time left; each pass schedules another solve, so this
                                // branch repeats about every millisecond until the delay has
                                // passed.
                                progress = $"⏳ [{idx + 1}/{rectangles.Count}] {currentFilename} - AR: {currentAR:F3} (wait {delay - elapsed:F0}ms)";
                                this.Message = $"[{idx + 1}/{rectangles.Count}] Waiting...";
                                trigger = false;
                                needsScheduleExpire = true;
                            }
                            break;

                        case "triggering":
                            elapsed = currentTick - _zoomState.LastTick;
                            // Keeps Trigger true for at least 200 ms after it was raised, so the
                            // downstream capture has time to see it.
                            if (elapsed >= 200)
                            {
                                progress = $"⚫ [{idx + 1}/{rectangles.Count}] {currentFilename} - AR: {currentAR:F3} (trigger OFF)";
                                this.Message = $"[{idx + 1}/{rectangles.Count}] Trigger OFF";
                                RhinoApp.WriteLine($"  ⚫ Trigger OFF");
                                trigger = false;
                                _zoomState.State = "resetting";
                                _zoomState.LastTick = currentTick;
                                needsScheduleExpire = true;
                            }
                            else
                            {
                                progress = $"⚡ [{idx + 1}/{rectangles.Count}] {currentFilename} - AR: {currentAR:F3} (capturing...)";
                                this.Message = $"[{idx + 1}/{rectangles.Count}] Capturing";
                                // Trigger must be set true again on each pass, because it starts
                                // false on every solve.
                                trigger = true;
                                needsScheduleExpire = true;
                            }
                            break;

                        case "resetting":
                            elapsed = currentTick - _zoomState.LastTick;
                            // A 300 ms cooldown with Trigger false lies between the falling edge
                            // and the next zoom; with the numbers above, frame 2 zooms at about
                            // tick 12000.
                            if (elapsed >= 300)
                            {
                                RhinoApp.WriteLine($"  ✓ Completed");
                                // Moving to the next frame happens here; the next solve sees the
                                // new index and zooms to it.
                                _zoomState.CurrentIndex++;
                                _zoomState.State = "zooming";
                                trigger = false;
                                needsScheduleExpire = true;
                            }
                            else
                            {
                                progress = $"⏸ [{idx + 1}/{rectangles.Count}] {currentFilename} - AR: {currentAR:F3} (cooldown {300 - elapsed:F0}ms)";
                                this.Message = $"[{idx + 1}/{rectangles.Count}] Cooldown";
                                trigger = false;
                                needsScheduleExpire = true;
                            }
                            break;
                    }
                }
                else
                {
                    // All frames are done: outputs are cleared and the saved camera is restored
                    // once.
                    progress = $"✓ COMPLETED: {rectangles.Count} images processed";
                    this.Message = "Completed!";
                    RhinoApp.WriteLine("\n" + new string('=', 50));
                    RhinoApp.WriteLine(progress);
                    RhinoApp.WriteLine(new string('=', 50) + "\n");
                    trigger = false;
                    currentFilename = "";
                    currentAR = 1.0;
                    
                    if (_zoomState.OriginalView != null)
                    {
                        RestoreView(_zoomState.OriginalView);
                        RhinoApp.WriteLine("View restored");
                    }
                    
                    // State is left idle while LastRun stays true, so with Run still on no switch
                    // case matches and nothing is scheduled until Run is switched off and on
                    // again.
                    _zoomState.CurrentIndex = 0;
                    _zoomState.State = "idle";
                }
            }
            else
            {
                // The view is restored only when a cycle was under way, that is, when Run was true
                // on the previous solve.
                if (_zoomState.LastRun && _zoomState.OriginalView != null)
                {
                    RestoreView(_zoomState.OriginalView);
                    RhinoApp.WriteLine("View restored - cycle stopped");
                }
                
                _zoomState.LastRun = false;
                _zoomState.CurrentIndex = 0;
                _zoomState.State = "idle";
                // Idle outputs: empty filename, AR 1.0, Trigger false, Index -1.
                progress = $"⏸ Ready. {rectangles.Count} rectangles in list";
                this.Message = "Ready";
                trigger = false;
                currentFilename = "";
                currentAR = 1.0;
                currentIndex = -1;
            }

            DA.SetData(0, currentFilename);
            DA.SetData(1, currentAR);
            DA.SetData(2, trigger);
            DA.SetData(3, progress);
            DA.SetData(4, currentIndex);

            // Keeps the state machine running without input changes: each step asks for the next
            // solve, and nothing is scheduled once Run is false.
            if (needsScheduleExpire && run)
            {
                // Asks the document for another solution 1 ms from now and calls ScheduleCallback
                // before it runs.
                OnPingDocument().ScheduleSolution(1, ScheduleCallback);
            }
        }

        private void ScheduleCallback(Grasshopper.Kernel.GH_Document doc)
        {
            // Marks this component as expired (false means no immediate recompute) so the
            // scheduled solution runs SolveInstance again.
            ExpireSolution(false);
        }

        /// <summary>
        /// Computes width / height from the curve's world-aligned bounding box; for example, a 200
        /// by 100 rectangle gives 2.0, and zero height gives 1.0.
        /// </summary>
        private double CalculateAspectRatio(Rhino.Geometry.Curve rectangle)
        {
            try
            {
                // Covers direct callers; SolveInstance has already removed null curves.
                if (rectangle == null) return 1.0;

                var bbox = rectangle.GetBoundingBox(true);
                var width = bbox.Max.X - bbox.Min.X;
                var height = bbox.Max.Y - bbox.Min.Y;

                if (height > 0)
                    return width / height;
                return 1.0;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error calculating AR: {ex.Message}");
                return 1.0;
            }
        }

        /// <summary>
        /// Aims the active viewport straight down at the curve's bounding-box center, then fits an
        /// enlarged box. Returns false when there is no active view, when the curve is null, or
        /// when a Rhino call throws.
        /// </summary>
        private bool ZoomToRectangle(Rhino.Geometry.Curve rectangle, double marginPercent)
        {
            try
            {
                var view = RhinoDoc.ActiveDoc.Views.ActiveView;
                if (view == null) return false;

                if (rectangle == null)
                    return false;

                var bbox = rectangle.GetBoundingBox(true);
                var center = bbox.Center;
                
                var width = bbox.Max.X - bbox.Min.X;
                var height = bbox.Max.Y - bbox.Min.Y;
                // Example: Margin 5 gives 1.05, so a 200 by 100 curve is framed as 210 by 105
                // around the same center.
                var marginFactor = 1.0 + (marginPercent / 100.0);
                
                var expandedWidth = width * marginFactor;
                var expandedHeight = height * marginFactor;

                var vp = view.ActiveViewport;
                
                // The camera is placed 1000 units above the center so it looks down -Z at the
                // curve before the zoom-to-fit adjusts the framing.
                vp.SetCameraLocation(new Point3d(center.X, center.Y, center.Z + 1000), true);
                vp.SetCameraTarget(center, true);
                vp.SetCameraDirection(new Vector3d(0, 0, -1), true);

                // The enlarged box is flat at the center's Z, so only X/Y size matters for the
                // fit.
                var expandedMin = new Point3d(center.X - expandedWidth / 2, center.Y - expandedHeight / 2, center.Z);
                var expandedMax = new Point3d(center.X + expandedWidth / 2, center.Y + expandedHeight / 2, center.Z);
                var expandedBbox = new BoundingBox(expandedMin, expandedMax);
                
                vp.ZoomBoundingBox(expandedBbox);
                // Redraw makes the new camera appear in the viewport before the delay starts
                // counting.
                RhinoDoc.ActiveDoc.Views.Redraw();

                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error zoom: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns null when no view is active, in which case nothing is restored at the end.
        /// </summary>
        private ViewData SaveCurrentView()
        {
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            if (view == null) return null;

            return new ViewData
            {
                Location = view.ActiveViewport.CameraLocation,
                Target = view.ActiveViewport.CameraTarget,
                Direction = view.ActiveViewport.CameraDirection,
                Up = view.ActiveViewport.CameraUp
            };
        }

        /// <summary>
        /// Puts back the saved target and location together, then the up vector; exceptions are
        /// written to the Rhino command line rather than thrown.
        /// </summary>
        private void RestoreView(ViewData viewData)
        {
            if (viewData == null) return;

            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            if (view == null) return;

            try
            {
                view.ActiveViewport.SetCameraLocations(viewData.Target, viewData.Location);
                view.ActiveViewport.CameraUp = viewData.Up;
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error restoring view: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a separator and two extra entries below Grasshopper's standard component menu.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_Info_DoClick, GalneTix.Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_About_DoClick, GalneTix.Properties.Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// Opens a web page in the system's default handler.
        /// </summary>
        private void Menu_Info_DoClick(System.Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(@"https://toolkit-docs.example/blog/toolkit/");
        }

        private void Menu_About_DoClick(System.Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(@"https://toolkit-docs.example/blog/toolkit/");
        }

        /// <summary>
        /// Puts the component in the secondary group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GalneTix.Properties.Resources.viewcaptZtrigger_icons2_24;
            }
        }

        public override System.Guid ComponentGuid
        {
            // Identifies this component type in saved definitions, so it must not change once
            // files use it.
            get { return new System.Guid("B8E9F7A6-C5D4-4E3F-9A8B-7C6D5E4F3A2B"); }
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Re-applies the fixed nickname before every solve.
            this.MutableNickName = false;
        }
    }
}
