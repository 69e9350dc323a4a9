/*
 * Captures the active Rhino viewport to a PNG or JPEG file in a "ViewsCaptured" subfolder of the
 * given directory, can also store the view as a Rhino named view, and outputs the newest file path
 * and the folder's image list. SolveInstance reads the inputs and picks an aspect ratio: a wired
 * AR value wins, then the active-viewport toggle, then square. It passes that ratio to the frame
 * conduit, sets up the folder and file counter, and only when Run is true captures, crops and
 * saves the framed region. Two context-menu toggles change instance state that later solutions
 * read, each forcing a new solution through ExpireSolution. The StoreIMG instance carries the
 * folder path and counter between folder setup, file naming and the non-run listing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System.Drawing;
using Size = System.Drawing.Size;
using Utils = GalneTix.Utils;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rectangle = System.Drawing.Rectangle;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using System.Runtime.InteropServices;
using Grasshopper.Kernel.Attributes;
using System.Drawing.Drawing2D;

namespace GalneTix.ImageComps
{
    /// <summary>
    /// Grasshopper component whose fields keep toggle and ratio state between solutions, so menu
    /// handlers that run outside SolveInstance can still size the frame.
    /// </summary>
    public class ViewCaptureV2Component : GH_Component
    {
        /// <summary>
        /// Set only by Menu_ToggleFrame; another instance can clear it when its own frame is
        /// switched on.
        /// </summary>
        private bool showFrame;
        /// <summary>
        /// Flipped by the menu, but SolveInstance resets it to false whenever the AR input has
        /// data, so a wired ratio always takes priority.
        /// </summary>
        private bool useActiveViewAR;
        /// <summary>
        /// Created in the constructor, recreated by CreateAttributes when null and set to null on
        /// removal, which is why most uses check it for null first.
        /// </summary>
        private AspectRatioFrameConduit frameConduit;
        private double defaultAspectRatio = 1.0;
        /// <summary>
        /// Width/height ratio used to derive heights from widths, e.g. a width of 800 with ratio
        /// 1.6 gives a height of 500.
        /// </summary>
        private double currentAspectRatio = 1.0;
        /// <summary>
        /// Copy of the last ScaleF input, kept for the menu handlers, which cannot read inputs.
        /// </summary>
        private double currentScaleFactor = 1.0;
        /// <summary>
        /// The counter holds the number of images found, and the next file index is counter + 1.
        /// </summary>
        private Utils.StoreIMG Data;

        public ViewCaptureV2Component()
          : base("ViewCapture v2", "LA_ViewCapture", "This component can save the active viewport with a custom AR as Named View and as an Image file (jpeg/png) in the 'ViewsCaptured' folder." +
                "It can provide a list of all saved images path.", "Zallenia", "2.Image")
        {
            // The conduit is built here, so the null check in CreateAttributes normally does
            // nothing.
            Data = new Utils.StoreIMG();
            this.showFrame = false;
            frameConduit = new AspectRatioFrameConduit();
            this.useActiveViewAR = false;
            this.currentAspectRatio = this.defaultAspectRatio;
            this.Message = "Custom AR disabled";
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance reads inputs by index 0 to 7, so this registration order must match
            // those indices.
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            // Any value other than 0 is treated as JPEG when the file is saved.
            pManager.AddIntegerParameter("Image Format", "ImgFormat", "Output image format (Default=PNG - png=0,jpeg=1)", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("Image Filename", "ImgName", "Assign a custom filename to the output image", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Max Pixel", "MaxPx", "Set the max pixel size.\nIt will be assigned according to selected/given A/R value", GH_ParamAccess.item);
            pManager.AddNumberParameter("Aspect Ratio", "AR", "Desired aspect ratio (width/height)", GH_ParamAccess.item);
            pManager.AddNumberParameter("Scale factor", "ScaleF", "Scale factor value as viewport width and height multiplier (Default=1.0)", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Save NamedView", "SaveNView", "if 'true' it saves the viewport as a Rhino Named View otherwise not", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Run this component", GH_ParamAccess.item);
            // Only inputs 3 and 4 may be missing; any other missing input makes SolveInstance
            // return before setting outputs.
            pManager[3].Optional = true;  // Make MaxPx parameter optional
            pManager[4].Optional = true;  // Make AR parameter optional
            for (int index = 0; index < pManager.ParamCount; ++index)
                pManager[index].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Image Path", "ImgPath", "Latest output image full path", GH_ParamAccess.item);
            pManager.AddTextParameter("Images List", "ImgList", "All images saved in the 'ViewsCaptured' folder", GH_ParamAccess.list);
            for (int index = 0; index < pManager.ParamCount; ++index)
                pManager[index].MutableNickName = false;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Get input parameters
            string dirPath = "";
            // Each early return below leaves both outputs unset for this solution.
            if (!DA.GetData(0, ref dirPath)) return;

            int imgFormat = 0;
            if (!DA.GetData(1, ref imgFormat)) return;

            string customName = "";
            if (!DA.GetData(2, ref customName)) return;

            // Get max pixels, defaulting to 0 if not provided
            int maxPixels = 0;
            // The result is ignored, so a missing MaxPx stays 0, which later means "size the
            // output from the frame".
            DA.GetData(3, ref maxPixels);

            // Get scale factor first since we need it for default size
            double scaleF = 1.0;
            if (!DA.GetData(5, ref scaleF)) return;
            // Cached so a later menu toggle sizes the frame with the same multiplier.
            this.currentScaleFactor = scaleF; // Store for menu toggle

            // Get save named view flag
            bool saveNamedView = true;
            if (!DA.GetData(6, ref saveNamedView)) return;

            // Get custom AR if provided
            double customAR = 0;
            // True only when the optional AR input actually supplied a value.
            bool hasCustomAR = DA.GetData(4, ref customAR);

            // Update frame conduit settings
            if (frameConduit != null)
            {
                // This passes the toggle value from before this solve, ahead of the custom-AR
                // branch that may clear it.
                frameConduit.IsViewportAR = this.useActiveViewAR;
            }

            // Determine aspect ratio priority
            if (hasCustomAR)
            {
                // A wired ratio switches the viewport toggle off, so the menu checkbox shows
                // unchecked afterward.
                this.useActiveViewAR = false;
                this.currentAspectRatio = customAR;
                if (frameConduit != null)
                {
                    frameConduit.AspectRatio = this.currentAspectRatio;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Using custom aspect ratio: {customAR:F2}");
            }
            else if (this.useActiveViewAR)
            {
                var activeDoc = RhinoDoc.ActiveDoc;
                // When no active viewport exists, currentAspectRatio keeps its previous value and
                // no remark is added.
                if (activeDoc?.Views?.ActiveView?.ActiveViewport != null)
                {
                    var viewport = activeDoc.Views.ActiveView.ActiveViewport;
                    // For example, a 1200x800 viewport gives a ratio of 1.5.
                    this.currentAspectRatio = (double)viewport.Size.Width / viewport.Size.Height;
                    if (frameConduit != null)
                    {
                        frameConduit.AspectRatio = this.currentAspectRatio;
                    }
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Using active viewport aspect ratio: {this.currentAspectRatio:F2}");
                }
            }
            else
            {
                this.currentAspectRatio = this.defaultAspectRatio;
                if (frameConduit != null)
                {
                    frameConduit.AspectRatio = this.defaultAspectRatio;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Using default square aspect ratio: 1.00");
            }

            // Update frame if enabled
            if (frameConduit != null && frameConduit.Enabled)
            {
                // With no MaxPx, the base width is 800 times the scale. For example, scale 1.5
                // gives 1200, and ratio 1.5 then gives a height of 800.
                int width = maxPixels > 0 ? maxPixels : (int)(800 * this.currentScaleFactor);
                int height = (int)(width / this.currentAspectRatio);
                frameConduit.UpdateTargetSize(width, height);
                frameConduit.MaxPixels = maxPixels; // Set the max pixels

                var currentDoc = RhinoDoc.ActiveDoc;
                if (currentDoc != null && currentDoc.Views.ActiveView != null)
                {
                    // Runs only while the frame is enabled, and before Run is read, so the preview
                    // follows input changes even when no capture happens.
                    frameConduit.InitializeFrame(currentDoc.Views.ActiveView.ActiveViewport, width, height, maxPixels);
                    currentDoc.Views.Redraw();
                }
            }

            bool runCapture = false;
            // A missing Run value returns here, after the frame has been updated but before the
            // folder is touched.
            if (!DA.GetData(7, ref runCapture)) return;

            // Initialize variables
            var imgList = new List<string>();
            var imgPath = "";

            // Setup image folder and get initial data
            SetupImageFolder(dirPath, ref Data, ref imgList, ref imgPath);

            if (runCapture)
            {
                // The active document and view are used without null checks in the capture branch.
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                RhinoView view = doc.Views.ActiveView;
                RhinoViewport viewport = view.ActiveViewport;
                Size viewportSize = viewport.Size;

                // Don't temporarily disable the frame
                if (frameConduit != null)
                {
                    // The flag is set before any capture work, and the finally block below always
                    // clears it.
                    frameConduit.SetCapturing(true);
                }

                try
                {
                    // Get the exact visible frame
                    Rectangle visibleFrame = frameConduit?.GetSafeFrame() ??
                        new Rectangle(0, 0, viewportSize.Width, viewportSize.Height);
                    double frameAR = (double)visibleFrame.Width / visibleFrame.Height;

                    // Calculate output dimensions
                    int outputWidth;
                    int outputHeight;

                    if (maxPixels > 0)
                    {
                        // The longer side of the frame gets MaxPx times the scale. For example,
                        // MaxPx 1000, scale 2 and frame ratio 1.5 give 2000x1333, while ratio 0.5
                        // gives 1000x2000.
                        if (frameAR >= 1.0)
                        {
                            outputWidth = (int)(maxPixels * scaleF);
                            outputHeight = (int)((maxPixels / frameAR) * scaleF);
                        }
                        else
                        {
                            outputHeight = (int)(maxPixels * scaleF);
                            outputWidth = (int)((maxPixels * frameAR) * scaleF);
                        }
                    }
                    else
                    {
                        // If maxPixels is 0, use the frame dimensions
                        outputWidth = (int)(visibleFrame.Width * scaleF);
                        outputHeight = (int)(visibleFrame.Height * scaleF);
                    }

                    // Capture entire viewport at higher resolution to avoid cutting off
                    int scaledWidth = (int)(viewportSize.Width * (outputWidth / (double)visibleFrame.Width));
                    int scaledHeight = (int)(viewportSize.Height * (outputHeight / (double)visibleFrame.Height));
                    Size captureSize = new Size(scaledWidth, scaledHeight);
                    
                    using (var sourceBitmap = view.CaptureToBitmap(captureSize))
                    {
                        // Recalculate visible frame for the scaled bitmap
                        double scaleFactorX = sourceBitmap.Width / (double)viewportSize.Width;
                        double scaleFactorY = sourceBitmap.Height / (double)viewportSize.Height;
                        
                        // The frame rectangle in viewport pixels is moved into the coordinates of
                        // the larger captured bitmap.
                        Rectangle scaledFrame = new Rectangle(
                            (int)(visibleFrame.X * scaleFactorX),
                            (int)(visibleFrame.Y * scaleFactorY),
                            (int)(visibleFrame.Width * scaleFactorX),
                            (int)(visibleFrame.Height * scaleFactorY)
                        );

                        using (var bitmap = new Bitmap(outputWidth, outputHeight))
                        {
                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                // Crops scaledFrame from the capture and resamples it to exactly
                                // outputWidth by outputHeight.
                                graphics.DrawImage(sourceBitmap,
                                    new Rectangle(0, 0, outputWidth, outputHeight),
                                    scaledFrame,
                                    GraphicsUnit.Pixel);
                            }

                            string extension = imgFormat == 0 ? "png" : "jpg";
                            ImageFormat format1 = imgFormat == 0 ? ImageFormat.Png : ImageFormat.Jpeg;
                            // The file index is counter + 1, and counter was set from the files
                            // already in the folder, so with five images the next file ends in _6.
                            // When that name already exists, the index is raised until it is free.
                            string filename;
                            // The scale appears in the name as a plain double, e.g. customName
                            // "room", scale 1.5 and counter 5 give "room_x1.5_6.png".
                            while (File.Exists(filename = Path.Combine(Data.folderpath,
                                $"{customName}_x{scaleF}_{Data.counter + 1}.{extension}")))
                            {
                                Data.counter++;
                            }

                            bitmap.Save(filename, format1);

                            imgPath = filename;
                            Data.stored = true;
                            Data.filepath = filename;
                            // After this increment, the counter equals the index just written,
                            // e.g. 6 for "_6".
                            Data.counter++;

                            // Save the file
                            bitmap.Save(filename, format1);
                            RhinoApp.WriteLine("Image saved: " + Path.GetFileName(filename));
                        }
                    }

                    if (saveNamedView)
                    {
                        // Uses the incremented counter, so the named view shares the image's
                        // index, e.g. "room_6".
                        string viewName = $"{customName}_{Data.counter}";
                        doc.NamedViews.Add(viewName, viewport.Id);
                    }

                    doc.Views.Redraw();
                }
                finally
                {
                    // Runs even when capture or saving throws, so the capturing flag is cleared
                    // and the views are redrawn.
                    if (frameConduit != null)
                    {
                        frameConduit.SetCapturing(false);
                        doc.Views.Redraw();
                    }
                }

                // Refreshes the list so the new file appears. In this branch the list is left in
                // enumeration order, grouped by extension.
                UpdateImageList(dirPath, ref imgList);
            }
            else
            {
                // Without Run, the outputs show the existing images or placeholder text.
                ProcessNonRunState(dirPath, ref imgList, ref imgPath);
            }

            DA.SetData(0, imgPath);
            DA.SetDataList(1, imgList);
        }

        /// <summary>
        /// Called on every solve that reaches the Run check, and writes into the shared Data
        /// instance passed by ref.
        /// </summary>
        private void SetupImageFolder(string dirPath, ref Utils.StoreIMG data, ref List<string> imgList, ref string imgPath)
        {
            string folderName = "ViewsCaptured";
            string targetFolder = Path.Combine(dirPath, folderName);

            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
                // A new folder leaves imgList empty and starts numbering from 1.
                data.counter = 0;  // Initialize counter to 0 for new folder
            }
            else
            {
                // Update image list and counter when folder exists
                UpdateImageList(dirPath, ref imgList);
                // Counts every file with a listed image extension, including files not written by
                // this component.
                data.counter = imgList.Count;  // Set counter to current number of images
            }

            data.folderpath = targetFolder;
        }

        /// <summary>
        /// Fills the outputs when no capture runs and resyncs the counter with the folder contents.
        /// </summary>
        private void ProcessNonRunState(string dirPath, ref List<string> imgList, ref string imgPath)
        {
            UpdateImageList(dirPath, ref imgList);

            // An empty or missing folder gives the placeholder path and a one-item placeholder
            // list.
            if (imgList.Count == 0)
            {
                imgPath = "Not yet run...";
                imgList = new List<string> { "No views have yet captured..." };
            }
            else
            {
                // Sorts the list oldest first by creation time, while imgPath takes the newest
                // file.
                imgList.Sort((x, y) => File.GetCreationTime(x).CompareTo(File.GetCreationTime(y)));
                imgPath = imgList.OrderByDescending(f => File.GetCreationTime(f)).First();
                Data.counter = imgList.Count;  // Ensure counter is updated when processing non-run state
            }
        }

        /// <summary>
        /// Clears the list and refills it with files from the top level of the ViewsCaptured
        /// folder, one extension pattern at a time. A missing folder leaves the list empty.
        /// </summary>
        private void UpdateImageList(string dirPath, ref List<string> imgList)
        {
            string[] validExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
            imgList.Clear();

            string targetFolder = Path.Combine(dirPath, "ViewsCaptured");
            if (Directory.Exists(targetFolder))
            {
                foreach (string ext in validExtensions)
                {
                    var files = Directory.EnumerateFiles(targetFolder,
                        "*" + ext, SearchOption.TopDirectoryOnly);
                    imgList.AddRange(files);
                }
            }
        }

        // Override to append items to the component menu
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Add a title/label
            var headerItem = new ToolStripMenuItem("Rhino Viewport Settings", Properties.Resources.rhino_logo1_24) { Enabled = false };
            // A disabled item that serves only as a section header.
            menu.Items.Add(headerItem);

            // The checkmarks show the current showFrame and useActiveViewAR values.
            Menu_AppendItem(menu, "Show Custom AR Frame", Menu_ToggleFrame, true, this.showFrame);
            Menu_AppendItem(menu, "Set active viewport AR", Menu_ToggleActiveViewAR, true, this.useActiveViewAR);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, GalneTix.Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, GalneTix.Properties.Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// Opens a web page with the system's default handler.
        /// </summary>
        private void Menu_info_DoClick(object sender, EventArgs e) =>
           Process.Start("https://devblog.example/blog/toolkit/");

        private void Menu_D_DoClick(object sender, EventArgs e) =>
            Process.Start("https://devblog.example/blog/ai-outpainting-locally-via-grasshopper/");

        /// <summary>
        /// Allows only one instance in the document to show its frame: switching this one on or off
        /// also turns off and re-solves any other instance that has it on.
        /// </summary>
        private void Menu_ToggleFrame(object sender, EventArgs e)
        {
            // Check if any other viewport frames are active
            GH_Document doc = OnPingDocument();
            if (doc != null)
            {
                foreach (IGH_DocumentObject obj in doc.Objects)
                {
                    ViewCaptureV2Component vCap = obj as ViewCaptureV2Component;
                    if (vCap != null && vCap != this && vCap.showFrame)
                    {
                        // Disable other active instances
                        vCap.showFrame = false;
                        vCap.Message = "Custom AR disabled";
                        vCap.frameConduit.Enabled = false;
                        vCap.frameConduit.ForceDisable();
                        vCap.ExpireSolution(true);
                    }
                }
            }

            // Update this instance
            this.showFrame = !this.showFrame;
            this.Message = this.showFrame ? "Custom AR enabled" : "Custom AR disabled";

            // Turning the frame off disables the conduit and redraws so the overlay disappears.
            if (!this.showFrame)
            {
                if (frameConduit != null)
                {
                    frameConduit.Enabled = false;
                    frameConduit.ForceDisable();
                    RhinoApp.WriteLine("ATk ViewCapture frame disabled");

                    // Force a complete redraw
                    var doc2 = RhinoDoc.ActiveDoc;
                    if (doc2 != null)
                    {
                        doc2.Views.Redraw();
                    }
                }
            }
            else
            {
                var currentDoc = RhinoDoc.ActiveDoc;
                if (currentDoc != null && currentDoc.Views.ActiveView != null && frameConduit != null)
                {
                    // Calculate size based on current component state
                    int width = (int)(800 * this.currentScaleFactor);
                    int height = (int)(width / this.currentAspectRatio);

                    // Update conduit and initialize frame
                    frameConduit.UpdateTargetSize(width, height);
                    frameConduit.InitializeFrame(currentDoc.Views.ActiveView.ActiveViewport, width, height, 0);
                    // Records which viewport the frame belongs to.
                    frameConduit.ActiveViewportId = currentDoc.Views.ActiveView.ActiveViewport.Id;
                    frameConduit.Enabled = true;
                    RhinoApp.WriteLine("ATk ViewCapture frame enabled");
                    currentDoc.Views.Redraw();
                }
            }

            // Re-solves so the message, frame and outputs reflect the new state.
            this.ExpireSolution(true);
        }

        /// <summary>
        /// Besides this instance, also writes the shared settings in
        /// Utils.AspectRatioManager.GlobalARSettings, so other code reading them sees the same mode
        /// and ratio.
        /// </summary>
        private void Menu_ToggleActiveViewAR(object sender, EventArgs e)
        {
            this.useActiveViewAR = !this.useActiveViewAR;

            // Always update frameConduit settings
            if (frameConduit != null)
            {
                frameConduit.IsViewportAR = this.useActiveViewAR;
                Utils.AspectRatioManager.GlobalARSettings.IsViewportAR = this.useActiveViewAR;

                // Turning the toggle on takes the active viewport's ratio right away and resizes
                // the frame if it is shown.
                if (this.useActiveViewAR)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc?.Views?.ActiveView?.ActiveViewport != null)
                    {
                        var viewport = doc.Views.ActiveView.ActiveViewport;
                        this.currentAspectRatio = (double)viewport.Size.Width / viewport.Size.Height;

                        // Always update the global AR settings when enabling viewport AR
                        Utils.AspectRatioManager.GlobalARSettings.SelectedPostType = "Viewport (active)";
                        Utils.AspectRatioManager.GlobalARSettings.SelectedAspectRatio = this.currentAspectRatio;

                        if (frameConduit != null && frameConduit.Enabled)
                        {
                            frameConduit.AspectRatio = this.currentAspectRatio;
                            int width = (int)(800 * this.currentScaleFactor);
                            int height = (int)(width / this.currentAspectRatio);
                            frameConduit.UpdateTargetSize(width, height);
                            frameConduit.InitializeFrame(viewport, width, height, 0);
                            doc.Views.Redraw();
                        }
                    }
                }
                else if (Params.Input[4].SourceCount == 0)
                {
                    // Reset to default square AR when disabling viewport AR and no custom AR is set
                    this.currentAspectRatio = this.defaultAspectRatio;
                    
                    // Update global AR settings
                    Utils.AspectRatioManager.GlobalARSettings.IsViewportAR = false;
                    Utils.AspectRatioManager.GlobalARSettings.SelectedPostType = "Square";
                    Utils.AspectRatioManager.GlobalARSettings.SelectedAspectRatio = this.defaultAspectRatio;
                    
                    if (frameConduit != null && frameConduit.Enabled)
                    {
                        frameConduit.AspectRatio = this.defaultAspectRatio;
                        int width = (int)(800 * this.currentScaleFactor);
                        int height = (int)(width / this.defaultAspectRatio);
                        frameConduit.UpdateTargetSize(width, height);

                        var viewport = RhinoDoc.ActiveDoc?.Views?.ActiveView?.ActiveViewport;
                        if (viewport != null)
                        {
                            frameConduit.InitializeFrame(viewport, width, height, 0);
                            RhinoDoc.ActiveDoc.Views.Redraw();
                        }
                    }
                }
            }
            // If the AR input has data, this new solution sets useActiveViewAR back to false.
            ExpireSolution(true);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.viewcapt_icons1_24;
        /// <summary>
        /// Fixed identifier that Grasshopper uses to recognise this component in saved documents.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3A41387D-F8A7-46D6-ACD4-9DD48EB0CB2D");

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Kept false on every solve so the component nickname cannot be edited.
            this.MutableNickName = false;
        }

        public override void CreateAttributes()
        {
            base.CreateAttributes();
            // Initialize frame conduit only once
            if (frameConduit == null)
            {
                // Builds a conduit again after removal, because RemovedFromDocument sets the field
                // to null.
                frameConduit = new AspectRatioFrameConduit();
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            if (frameConduit != null)
            {
                // The conduit is disabled before the reference is dropped, and a later
                // CreateAttributes call builds a new one.
                frameConduit.Enabled = false;
                frameConduit = null;
            }
            base.RemovedFromDocument(document);
        }
    }
}
