/*
 * Captures the active Rhino viewport to a PNG or JPEG file in a "ViewsCaptured" subfolder, cropped
 * to an aspect-ratio frame and optionally also stored as a named view, and outputs the newest
 * image path plus the folder's image list. SolveInstance reads the inputs and picks an aspect
 * ratio: the custom input first, then the active viewport, then square. It passes that ratio and a
 * target size to the frame conduit, prepares the folder and counter, then either captures and
 * saves or only refreshes the list. The context-menu handlers change the frame and viewport-AR
 * fields that the next solution reads, then expire the solution. The StoreIMG object keeps the
 * folder path, file counter and last file path between solutions.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalneTix.Utils;

namespace GalneTix.ImageComps
{
    public class ViewCaptureV3Component : GH_Component
    {
        // Properties
        private bool showFrame;
        /// <summary>
        /// When true and no AR input arrives, SolveInstance takes width over height from the active
        /// viewport. Only the menu toggle sets it true; a custom AR input sets it back to false.
        /// </summary>
        private bool useActiveViewAR;
        /// <summary>
        /// The fallback ratio, used when neither a custom AR nor viewport mode applies, and
        /// restored by the menu when viewport mode is switched off with the AR input unwired.
        /// </summary>
        private readonly double defaultAspectRatio = 1.0; // Square format
        /// <summary>
        /// The width/height ratio last chosen by a solution or a menu handler; frame heights are
        /// derived as base width divided by this value.
        /// </summary>
        private double currentAspectRatio = 1.0;
        /// <summary>
        /// Copy of the last ScaleF input, kept so the menu handlers can size the frame (800 times
        /// this factor) outside a solution.
        /// </summary>
        private double currentScaleFactor = 1.0;
        /// <summary>
        /// Draws the aspect-ratio frame and supplies the crop rectangle through GetSafeFrame. It is
        /// set to null on removal and rebuilt in CreateAttributes, which is why every use checks
        /// for null.
        /// </summary>
        private AspectRatioFrameConduit frameConduit;
        
        // Data Storage
        private StoreIMG Data;

        // Constructor
        public ViewCaptureV3Component()
            : base("ViewCapture v3", "LA_ViewCapture",
                  @"This component can save the active viewport with a custom AR as Named View and as an Image file (jpeg/png) in the 'ViewsCaptured' folder." +
                  "\nIt can provide a list of all saved images path." +
                  "\nby Marco Bianchi",
                  "Zallenia", "2.Image")
        {
            // Holds the folder path, counter and last saved file; SetupImageFolder and
            // ProcessNonRunState rewrite the counter from the folder contents on every solution.
            Data = new StoreIMG();
            showFrame = false;
            frameConduit = new AspectRatioFrameConduit();
            useActiveViewAR = false; // Start with square AR by default
            currentAspectRatio = defaultAspectRatio;
            // The initial message matches showFrame being false; Menu_ToggleFrame keeps the two in
            // step.
            this.Message = "Custom AR disabled";
        }

        // Input Parameters
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            // Only 0 selects PNG; every other value is treated as JPEG, both for the extension and
            // for the encoder.
            pManager.AddIntegerParameter("Image Format", "ImgFormat", "Output image format (Default=PNG - png=0,jpeg=1)", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("Image Filename", "ImgName", "Assign a custom filename to the output image", GH_ParamAccess.item);
            // Leaving this empty or at 0 makes the export take the frame's own size times the
            // scale factor instead of a pixel cap.
            pManager.AddIntegerParameter("Max Pixel", "MaxPx", "Set the max pixel size.\nIt will be assigned according to selected/given A/R value", GH_ParamAccess.item);
            pManager.AddNumberParameter("Aspect Ratio", "AR", "Desired aspect ratio (width/height)", GH_ParamAccess.item);
            pManager.AddNumberParameter("Scale factor", "ScaleF", "Scale factor value as viewport width and height multiplier (Default=1.0)", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Save NamedView", "SaveNView", "if 'true' it saves the viewport as a Rhino Named View otherwise not", GH_ParamAccess.item);
            // Parameter for transparent background
            pManager.AddBooleanParameter("Transparent BG", "TranspBG", "If 'true' saves the image with transparent background (PNG only)", GH_ParamAccess.item, false);
            // SolveInstance and Menu_ToggleActiveViewAR read these inputs by index (0 directory
            // through 8 Run), so reordering them breaks both.
            pManager.AddBooleanParameter("Run", "Run", "Run this component", GH_ParamAccess.item);

            // Only MaxPx and AR are optional; any other input without data or a default makes
            // SolveInstance return early with no outputs.
            pManager[3].Optional = true;
            pManager[4].Optional = true;

            // Nicknames are locked on every input so the displayed names stay fixed.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        // Output Parameters
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Receives the saved file path after a run, the newest file otherwise, or a
            // placeholder text when the folder has no images.
            pManager.AddTextParameter("Image Path", "ImgPath", "Latest output image full path", GH_ParamAccess.item);
            // Filled from the folder's top level with the extensions listed in UpdateImageList, so
            // it can include images not made by this component.
            pManager.AddTextParameter("Images List", "ImgList", "All images saved in the 'ViewsCaptured' folder", GH_ParamAccess.list);

            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        // Main Solution
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Get inputs
            string dirPath = "";
            // A missing directory, format or filename stops the solution before any frame update,
            // folder creation or capture.
            if (!DA.GetData(0, ref dirPath)) return;

            int imgFormat = 0;
            if (!DA.GetData(1, ref imgFormat)) return;

            string filename = "";
            if (!DA.GetData(2, ref filename)) return;

            int maxPx = 0;
            // The result is not checked: a missing value leaves maxPx at 0, which later means "no
            // pixel cap".
            DA.GetData(3, ref maxPx);

            // Get scale factor
            double scaleFactor = 1.0;
            if (!DA.GetData(5, ref scaleFactor)) return;
            // Stored before the ratio is chosen so later menu actions size the frame with the same
            // factor.
            this.currentScaleFactor = scaleFactor;

            bool saveNView = true;
            // A missing value returns early, so the initial true is always replaced by the wired
            // value.
            if (!DA.GetData(6, ref saveNView)) return;

            // Get the transparent background flag
            bool transparentBG = false;
            // Unchecked read; with nothing wired the input default false applies.
            DA.GetData(7, ref transparentBG);

            // Check for valid combination of settings
            if (transparentBG && imgFormat != 0) // 0 is PNG, 1 is JPEG
            {
                // Only a warning: the capture still runs, as an opaque JPEG, because
                // needTransparency also requires format 0.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Transparent background requires PNG format. JPEG doesn't support transparency.");
            }

            // Get custom AR if provided
            double customAR = 0;
            // True only when a value arrives on the optional AR input; otherwise the viewport or
            // square branch decides the ratio.
            bool hasCustomAR = DA.GetData(4, ref customAR);

            // Update frame conduit settings
            if (this.frameConduit != null)
            {
                // The conduit gets the mode flag as it stands before the branch below, which can
                // clear the flag when a custom AR is present.
                this.frameConduit.IsViewportAR = this.useActiveViewAR;
            }

            // Determine which AR to use
            if (hasCustomAR)
            {
                // Use custom AR provided as input
                this.useActiveViewAR = false;
                // A custom AR takes priority and switches viewport mode off, so the menu checkmark
                // clears on the next menu open; e.g. an AR of 1.5 gives a frame 1.5 times wider
                // than tall.
                this.currentAspectRatio = customAR;

                // Update frame AR
                if (this.frameConduit != null)
                {
                    this.frameConduit.AspectRatio = this.currentAspectRatio;
                }

                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Using custom aspect ratio: {customAR:F2}");
            }
            else if (this.useActiveViewAR)
            {
                // Use active viewport AR
                var doc = RhinoDoc.ActiveDoc;
                if (doc?.Views?.ActiveView?.ActiveViewport != null)
                {
                    var viewport = doc.Views.ActiveView.ActiveViewport;
                    // Example: a viewport of 1200 by 800 pixels gives 1.5. With no active viewport
                    // the previous ratio is kept and no remark is added.
                    this.currentAspectRatio = (double)viewport.Size.Width / viewport.Size.Height;

                    // Update frame AR
                    if (this.frameConduit != null)
                    {
                        this.frameConduit.AspectRatio = this.currentAspectRatio;
                    }

                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Using active viewport aspect ratio: {this.currentAspectRatio:F2}");
                }
            }
            else
            {
                // Use default square AR
                this.currentAspectRatio = this.defaultAspectRatio;

                // Update frame AR
                if (this.frameConduit != null)
                {
                    // The default branch also resets the frame so a previously custom or viewport
                    // ratio does not linger.
                    this.frameConduit.AspectRatio = this.defaultAspectRatio;
                }

                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Using default square aspect ratio: 1.00");
            }

            // Update target size on frame conduit before running
            if (this.frameConduit != null && this.frameConduit.Enabled)
            {
                // Without a cap the base width is 800 times the scale factor: factor 2 and AR 1.5
                // give 1600 by 1066 (1066.67 truncated). With MaxPx 2000 the width is 2000 and the
                // height 1333.
                int baseWidth = maxPx > 0 ? maxPx : (int)(800 * this.currentScaleFactor);
                int baseHeight = (int)(baseWidth / this.currentAspectRatio);
                this.frameConduit.UpdateTargetSize(baseWidth, baseHeight);

                // Explicitly make sure the frame conduit knows about max pixel value
                this.frameConduit.MaxPixels = maxPx;

                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // The frame is only rebuilt while the conduit is enabled and a view exists, so a
                // hidden frame costs nothing on each solution.
                if (doc != null && doc.Views.ActiveView != null)
                {
                    // Force the frame conduit to reinitialize and get a new frame
                    // Pass maxPixels to ensure it's considered in the initialization
                    this.frameConduit.InitializeFrame(
                        doc.Views.ActiveView.ActiveViewport,
                        baseWidth,
                        baseHeight,
                        maxPx);

                    // Force redraw to ensure frame is updated
                    doc.Views.Redraw();
                }
            }

            bool run = false;
            // Run is read after the frame update, so the frame follows input changes even while
            // Run is false.
            if (!DA.GetData(8, ref run)) return;

            // Create image list
            List<string> imgList = new List<string>();
            // Stays empty until a capture saves a file or ProcessNonRunState picks the newest file
            // or a placeholder.
            string imgPath = ""; // Initialize using a local variable first

            // Set up folders and check/update the image list in one step
            SetupImageFolder(dirPath, ref Data, ref imgList, ref imgPath);

            // Process image if run is true
            if (run)
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                RhinoView view = doc.Views.ActiveView;
                RhinoViewport viewport = view.ActiveViewport;
                // The viewport size in screen pixels; frame coordinates are measured in this space
                // and later scaled into the captured bitmap.
                Size originalSize = viewport.Size;

                // Set flag to indicate we're capturing image
                if (this.frameConduit != null)
                {
                    // Tells the conduit a capture is in progress; the finally block clears the
                    // flag even if capturing or saving throws.
                    this.frameConduit.SetCapturing(true);
                }

                try
                {
                    // Get the frame to use for aspect ratio
                    var frame = this.frameConduit?.GetSafeFrame()
                                ?? new Rectangle(0, 0, originalSize.Width, originalSize.Height);

                    // Example: a 600 by 400 frame gives 1.5, which picks the landscape branch
                    // below.
                    double frameAR = (double)frame.Width / frame.Height;

                    // Calculate export dimensions
                    int exportWidth, exportHeight;
                    // With a cap the longer side becomes MaxPx times the scale factor. Example:
                    // MaxPx 1000, factor 1, frame AR 1.5 gives 1000 by 666; a 400 by 600 frame (AR
                    // 0.667) gives 666 by 1000.
                    if (maxPx > 0)
                    {
                        if (frameAR >= 1.0)
                        {
                            // Wider than tall
                            exportWidth = (int)(maxPx * scaleFactor);
                            exportHeight = (int)(maxPx / frameAR * scaleFactor);
                        }
                        else
                        {
                            // Taller than wide
                            exportHeight = (int)(maxPx * scaleFactor);
                            exportWidth = (int)(maxPx * frameAR * scaleFactor);
                        }
                    }
                    else
                    {
                        // Use current frame size with scale factor
                        exportWidth = (int)(frame.Width * scaleFactor);
                        // Example: a 600 by 400 frame with factor 2 exports at 1200 by 800.
                        exportHeight = (int)(frame.Height * scaleFactor);
                    }
                    // Capture the viewport at appropriate size
                    // Determine if we need to capture with transparency
                    bool needTransparency = transparentBG && imgFormat == 0; // Only for PNG

                    // Use ViewCapture class only if we need transparency
                    Bitmap capturedBitmap;
                    // Two capture paths: ViewCapture when an alpha channel is needed, the view's
                    // own CaptureToBitmap otherwise.
                    if (needTransparency)
                    {
                        // Use ViewCapture for transparent background
                        ViewCapture capture = new ViewCapture();
                        // The whole viewport is scaled by export size over frame size, so the
                        // frame region alone comes out near export size. Example: viewport 1200 by
                        // 800, frame 600 by 400, export 1200 by 800 gives a 2400 by 1600 capture.
                        capture.Width = (int)(originalSize.Width * ((double)exportWidth / frame.Width));
                        capture.Height = (int)(originalSize.Height * ((double)exportHeight / frame.Height));
                        // Screen items keep their size, and grid and axes are left out so only the
                        // model sits on the transparent background.
                        capture.ScaleScreenItems = false;
                        capture.DrawAxes = false;
                        capture.DrawGrid = false;
                        capture.DrawGridAxes = false;
                        capture.TransparentBackground = true;
                        capturedBitmap = capture.CaptureToBitmap(view);
                    }
                    else
                    {
                        // Use standard CaptureToBitmap which tends to be more reliable for opaque captures
                        capturedBitmap = view.CaptureToBitmap(new Size(
                            (int)(originalSize.Width * ((double)exportWidth / frame.Width)),
                            (int)(originalSize.Height * ((double)exportHeight / frame.Height))
                        ));
                    }

                    // The using block disposes the large intermediate capture once the cropped
                    // copy is drawn.
                    using (capturedBitmap)
                    {
                        // Calculate crop rectangle from frame coordinates
                        double scaleX = (double)capturedBitmap.Width / originalSize.Width;
                        double scaleY = (double)capturedBitmap.Height / originalSize.Height;

                        Rectangle cropRect = new Rectangle(
                            (int)(frame.X * scaleX),
                            (int)(frame.Y * scaleY),
                            (int)(frame.Width * scaleX),
                            (int)(frame.Height * scaleY)
                        );

                        // Create output bitmap
                        using (Bitmap finalBitmap = new Bitmap(exportWidth, exportHeight,
                               needTransparency ? PixelFormat.Format32bppArgb : capturedBitmap.PixelFormat))
                        {
                            using (Graphics g = Graphics.FromImage(finalBitmap))
                            {
                                // Clear with transparent background if needed
                                if (needTransparency)
                                {
                                    // Cleared first so any area not covered by the drawn crop
                                    // stays transparent rather than black.
                                    g.Clear(Color.Transparent);
                                }

                                // Integer truncation can leave the crop a few pixels off the
                                // export size, so it is resampled with high-quality bicubic
                                // interpolation rather than copied.
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                                // Draw the cropped and resized image
                                g.DrawImage(capturedBitmap,
                                    new Rectangle(0, 0, exportWidth, exportHeight),
                                    cropRect,
                                    GraphicsUnit.Pixel);
                            }

                            // Save the image with appropriate format
                            string extension = imgFormat == 0 ? "png" : "jpg";
                            // PNG keeps the alpha channel; JPEG has none, so a transparent capture
                            // is only kept when format 0 is chosen.
                            ImageFormat format = imgFormat == 0 ? ImageFormat.Png : ImageFormat.Jpeg;

                            // The name includes the scale and the next counter value, e.g.
                            // "view_x2_4.png". The counter starts from the file count and is
                            // advanced past any name that already exists in the folder.
                            string fullFilePath;
                            // The scale factor is written with default double formatting, so 1.5
                            // appears as "x1.5" in the current culture's decimal style.
                            while (File.Exists(fullFilePath = Path.Combine(Data.folderpath,
                                $"{filename}_x{scaleFactor}_{Data.counter + 1}.{extension}")))
                            {
                                Data.counter++;
                            }

                            // The loop above guarantees this name did not exist, so no earlier
                            // capture is overwritten.
                            finalBitmap.Save(fullFilePath, format);
                            imgPath = fullFilePath;

                            // Update image counter
                            Data.stored = true;
                            Data.filepath = fullFilePath;
                            // After this increment the counter equals the number in the saved
                            // file's name, which the named view below reuses.
                            Data.counter++;

                            // Log the saved image
                            string transparencyInfo = needTransparency ? " (transparent)" : "";
                            RhinoApp.WriteLine($"Image saved: {Path.GetFileName(fullFilePath)}{transparencyInfo}");
                        }
                    }

                    // Save as named view if requested - no view changes
                    if (saveNView)
                    {
                        // Example: filename "view" saved as "view_x2_4.png" yields the named view
                        // "view_4".
                        string namedViewName = $"{filename}_{Data.counter}";
                        // Stores the viewport's current camera under that name; the view itself is
                        // not changed.
                        doc.NamedViews.Add(namedViewName, viewport.Id);
                    }

                    // Final redraw
                    doc.Views.Redraw();
                }
                finally
                {
                    // Clearing the capture flag and redrawing lets the frame display return to its
                    // normal state after the capture.
                    if (this.frameConduit != null)
                    {
                        this.frameConduit.SetCapturing(false);
                        doc.Views.Redraw();
                    }
                }

                // Update images list after saving
                UpdateImageList(dirPath, ref imgList);
            }
            else
            {
                // Just refresh the file list if run is false
                ProcessNonRunState(dirPath, ref imgList, ref imgPath);
            }

            // Set outputs
            DA.SetData(0, imgPath);
            // The list output gets either the real files or the single placeholder entry.
            DA.SetDataList(1, imgList);
        }

        // Image folder setup
        private void SetupImageFolder(string dirPath, ref StoreIMG data, ref List<string> imgList, ref string imgPath)
        {
            // The same subfolder name is hard-coded in UpdateImageList; the two must match or the
            // list ignores saved images.
            string subFolder = "ViewsCaptured";
            string folderPath = Path.Combine(dirPath, subFolder);

            // Create folder if it doesn't exist
            if (!Directory.Exists(folderPath))
            {
                // A new folder starts the counter at 0, so the first file gets suffix 1.
                Directory.CreateDirectory(folderPath);
                data.counter = 0;
            }
            else
            {
                // Update image list directly
                UpdateImageList(dirPath, ref imgList);
                // The counter equals the number of image files found, so names continue after
                // existing files unless a name is taken.
                data.counter = imgList.Count;
            }

            // Captures save into this path through Data.folderpath.
            data.folderpath = folderPath;
        }

        // Process the non-run state (when Run is false)
        private void ProcessNonRunState(string dirPath, ref List<string> imgList, ref string imgPath)
        {
            // The list is rebuilt from disk on every call.
            UpdateImageList(dirPath, ref imgList);

            if (imgList.Count == 0)
            {
                // Both values are display texts, not file paths, shown until the folder holds at
                // least one image.
                imgPath = "Not yet run...";
                imgList = new List<string>() { "No views have yet captured..." };
            }
            else
            {
                // Sorted oldest first by creation time; the newest file becomes the path output.
                imgList.Sort((x, y) => File.GetCreationTime(x).CompareTo(File.GetCreationTime(y)));
                imgPath = imgList.OrderByDescending(f => File.GetCreationTime(f)).First();

                // Update the counter to match existing files
                Data.counter = imgList.Count;
            }
        }

        // Update image list from directory
        private void UpdateImageList(string dirPath, ref List<string> imgList)
        {
            // The list includes these formats even though captures only produce png and jpg.
            string[] extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
            // Cleared first, so a missing folder yields an empty list.
            imgList.Clear();

            string folderPath = Path.Combine(dirPath, "ViewsCaptured");
            if (Directory.Exists(folderPath))
            {
                foreach (string ext in extensions)
                {
                    // Only the subfolder's top level is searched; nested folders are ignored.
                    var files = Directory.EnumerateFiles(folderPath, "*" + ext, SearchOption.TopDirectoryOnly);
                    imgList.AddRange(files);
                }
            }
        }

        // Context menu
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Header
            var header = new ToolStripMenuItem("Rhino Viewport Settings", Properties.Resources.rhino_logo1_24) { Enabled = false };
            // A disabled item, so the header shows as a label and cannot be clicked.
            menu.Items.Add(header);

            // Menu item for toggling the frame
            Menu_AppendItem(menu, "Show Custom AR Frame",
                Menu_ToggleFrame, enabled: true, @checked: this.showFrame);

            // Menu item for using active viewport AR
            Menu_AppendItem(menu, "Set active viewport AR",
                Menu_ToggleActiveViewAR, enabled: true, @checked: this.useActiveViewAR);

            // Separator
            Menu_AppendSeparator(menu);

            // Resource links
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            // Both link items open a web page through the shell's default handler.
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// Opens the suite's log page in the default browser.
        /// </summary>
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devlog.example/blog/suite/");
        }

        /// <summary>
        /// Opens the page describing this component in the default browser.
        /// </summary>
        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devlog.example/blog/ai-outpainting-locally-via-grasshopper/");
        }

        // Methods for menu handling and component behavior
        private void Menu_ToggleFrame(object sender, EventArgs e)
        {
            // Disable other instances first
            GH_Document doc = OnPingDocument();
            // Before toggling, any other instance of this component that shows its frame is
            // switched off, so at most one frame is shown across the document.
            if (doc != null)
            {
                foreach (IGH_DocumentObject obj in doc.Objects)
                {
                    if (obj is ViewCaptureV3Component comp && comp != this && comp.showFrame)
                    {
                        comp.showFrame = false;
                        comp.Message = "Custom AR disabled";
                        // Both the Enabled flag and ForceDisable are applied to stop the other
                        // conduit drawing.
                        comp.frameConduit.Enabled = false;
                        comp.frameConduit.ForceDisable();
                        // Recomputes the other instance so its message and state update.
                        comp.ExpireSolution(true);
                    }
                }
            }

            // Toggle this instance
            showFrame = !showFrame;
            // The message under the component reflects the new frame state at once.
            this.Message = showFrame ? "Custom AR enabled" : "Custom AR disabled";

            if (!showFrame)
            {
                // Disabling behavior
                if (this.frameConduit != null)
                {
                    // Disables drawing, then redraws the views below so the frame disappears
                    // immediately.
                    this.frameConduit.Enabled = false;
                    this.frameConduit.ForceDisable();
                    RhinoApp.WriteLine("ATk ViewCapture frame disabled");

                    RhinoDoc currentDoc = RhinoDoc.ActiveDoc;
                    if (currentDoc != null)
                    {
                        currentDoc.Views.Redraw();
                    }
                }
            }
            else
            {
                // Enabling behavior
                RhinoDoc currentDoc = RhinoDoc.ActiveDoc;
                // Enabling needs an active view; without one the conduit stays disabled even
                // though showFrame is now true.
                if (currentDoc != null && currentDoc.Views.ActiveView != null)
                {
                    if (this.frameConduit != null)
                    {
                        // Update frame before enabling
                        int baseWidth = (int)(800 * this.currentScaleFactor);
                        // Menu sizing ignores MaxPx (passed as 0): factor 1 and AR 1 give an 800
                        // by 800 frame.
                        int baseHeight = (int)(baseWidth / this.currentAspectRatio);
                        this.frameConduit.UpdateTargetSize(baseWidth, baseHeight);

                        this.frameConduit.InitializeFrame(currentDoc.Views.ActiveView.ActiveViewport, baseWidth, baseHeight, 0);
                        // Ties the frame to the viewport active when it was switched on.
                        this.frameConduit.ActiveViewportId = currentDoc.Views.ActiveView.ActiveViewport.Id;
                        this.frameConduit.Enabled = true;
                        RhinoApp.WriteLine("ATk ViewCapture frame enabled");
                        currentDoc.Views.Redraw();
                    }
                }
            }

            // Re-solves so SolveInstance applies the current inputs to the newly shown or hidden
            // frame.
            this.ExpireSolution(true);
        }

        private void Menu_ToggleActiveViewAR(object sender, EventArgs e)
        {
            // Flips viewport mode; a custom AR reaching SolveInstance still overrides it and turns
            // it back off.
            this.useActiveViewAR = !this.useActiveViewAR;

            // Update the frame conduit to use the active viewport AR
            if (this.frameConduit != null)
            {
                this.frameConduit.IsViewportAR = this.useActiveViewAR;

                // Store the state globally to automatically affect all components
                AspectRatioManager.GlobalARSettings.IsViewportAR = this.useActiveViewAR;

                if (this.useActiveViewAR)
                {
                    // Update AR immediately if there's an active viewport
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc?.Views?.ActiveView?.ActiveViewport != null)
                    {
                        var viewport = doc.Views.ActiveView.ActiveViewport;
                        // Example: a viewport of 1600 by 900 pixels gives about 1.78, written to
                        // the shared settings below.
                        this.currentAspectRatio = (double)viewport.Size.Width / viewport.Size.Height;

                        // Update globals to automatically affect other components
                        AspectRatioManager.GlobalARSettings.SelectedPostType = "Viewport (active)";
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = this.currentAspectRatio;

                        // The frame is rebuilt only when shown; otherwise the new ratio waits for
                        // the next enable or solution.
                        if (this.frameConduit != null && this.frameConduit.Enabled)
                        {
                            // Update frame with new AR
                            this.frameConduit.AspectRatio = this.currentAspectRatio;
                            int baseWidth = (int)(800 * this.currentScaleFactor);
                            int baseHeight = (int)(baseWidth / this.currentAspectRatio);
                            this.frameConduit.UpdateTargetSize(baseWidth, baseHeight);
                            this.frameConduit.InitializeFrame(viewport, baseWidth, baseHeight, 0);
                            doc.Views.Redraw();
                        }
                    }
                }
                else
                {
                    // When disabling, if A/R input is not connected, revert to default square A/R
                    if (this.Params.Input[4].SourceCount == 0) // AR input (index 4)
                    {
                        this.currentAspectRatio = this.defaultAspectRatio;

                        // Update global settings to square
                        AspectRatioManager.GlobalARSettings.IsViewportAR = false;
                        AspectRatioManager.GlobalARSettings.SelectedPostType = "Square";
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = this.defaultAspectRatio;

                        // Force update the frame conduit with square AR
                        if (this.frameConduit != null && this.frameConduit.Enabled)
                        {
                            this.frameConduit.AspectRatio = this.defaultAspectRatio;

                            // Calculate proper frame dimensions
                            int baseWidth = (int)(800 * this.currentScaleFactor);
                            // Example: factor 1 gives an 800 by 800 frame.
                            int baseHeight = (int)(baseWidth / this.defaultAspectRatio);
                            this.frameConduit.UpdateTargetSize(baseWidth, baseHeight);

                            // Force reinitialization of the frame
                            var viewport = RhinoDoc.ActiveDoc?.Views?.ActiveView?.ActiveViewport;
                            if (viewport != null)
                            {
                                this.frameConduit.InitializeFrame(viewport, baseWidth, baseHeight, 0);

                                // Force redraw
                                RhinoDoc.ActiveDoc.Views.Redraw();
                            }
                        }
                    }
                }
            }

            // Re-solves so the chosen ratio flows through SolveInstance and the outputs.
            this.ExpireSolution(true);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => global::GalneTix.Properties.Resources.viewcapt_icons1_24;
        /// <summary>
        /// Grasshopper matches saved components by this GUID, so changing it stops existing files
        /// from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{B8FFD76B-FD64-4E4D-8525-3791C7A9559A}");

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Keeps the component's own nickname locked on every solution, as is done for its
            // parameters.
            this.MutableNickName = false;
        }

        public override void CreateAttributes()
        {
            // Rebuilds the conduit if RemovedFromDocument had dropped it, e.g. when the component
            // is added back.
            base.CreateAttributes();
            // Make sure frame conduit is always created
            if (frameConduit == null)
                frameConduit = new AspectRatioFrameConduit();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Clean up frame conduit when removed from document
            if (frameConduit != null)
            {
                // Disabling before dropping the reference stops the conduit drawing in the
                // viewports after removal.
                frameConduit.Enabled = false;
                frameConduit = null;
            }

            // The base call runs after cleanup so Grasshopper's own removal steps still follow.
            base.RemovedFromDocument(document);
        }
    }
}
