/*
 * Captures the active Rhino viewport to a PNG or JPEG file, cropped to an aspect-ratio frame, and
 * can also store the camera as a Rhino named view. SolveInstance reads the inputs and picks an
 * aspect ratio: the AR input first, then the active viewport if that menu toggle is on, and square
 * otherwise. It pushes that ratio to an AspectRatioFrameConduit, which draws the frame, and
 * captures, crops and saves only when Run is true. The conduit's safe-frame rectangle decides the
 * crop, and the StoreIMG instance in Data keeps the folder, counter and last file path between
 * solutions. The context-menu toggles change showFrame and useActiveViewAR, update the conduit and
 * the shared AspectRatioManager.GlobalARSettings, then expire the solution so SolveInstance runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using Grasshopper.Kernel;
using System.Runtime.InteropServices;
using System.IO;
using Rhino;
using Rhino.Display;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using GalneTix;
using GalneTix.Utils;
using System.Runtime.InteropServices.ComTypes;

namespace GalneTix.Obsolete
{
    /// <summary>
    /// ViewCapture Component that:
    /// 1. Saves the active viewport as a named view in Rhino
    /// 2. Saves the viewport as an image file (JPEG or PNG) in a 'ViewsCaptured' folder
    /// 3. Provides a list of all saved images
    /// </summary>
    public class ViewCaptureV2Component_OBSOLETE : GH_Component
    {
        /// <summary>
        /// Set by Menu_ToggleFrame; turning it on for one instance turns it off for every other
        /// instance of this component in the same Grasshopper document.
        /// </summary>
        private bool showFrame;
        /// <summary>
        /// Ratio used when there is no AR input and the active-viewport toggle is off.
        /// </summary>
        private double defaultAspectRatio = 1.0; // Default square AR
        /// <summary>
        /// Width/height ratio last chosen; the frame height is width divided by this, e.g. 800 /
        /// 1.5 = 533 after truncation.
        /// </summary>
        private double currentAspectRatio = 1.0;

        /// <summary>
        /// Kept from the ScaleF input so the menu handlers, which run outside SolveInstance, can
        /// size the frame as 800 * scale.
        /// </summary>
        private double currentScaleFactor = 1.0;

        /// <summary>
        /// Checked state of the "Set active viewport AR" menu item; SolveInstance clears it
        /// whenever the AR input has data.
        /// </summary>
        private bool useActiveViewAR;
        /// <summary>
        /// Draws the frame in the viewport and supplies the safe-frame rectangle used for cropping;
        /// set to null when the component is removed from the document.
        /// </summary>
        private AspectRatioFrameConduit frameConduit;
        /// <summary>
        /// Shared save state: folderpath, counter (the last index used), filepath and stored.
        /// </summary>
        private GalneTix.Utils.StoreIMG Data;
        /// <summary>
        /// Message starts as "Custom AR disabled" to match showFrame starting false.
        /// </summary>
        public ViewCaptureV2Component_OBSOLETE()
            : base("ViewCapture v2", "LA_ViewCapture",
                  "This component can save the active viewport with a custom AR as Named View and as an Image file (jpeg/png) in the 'ViewsCaptured' folder.\nIt can provide a list of all saved images path.\nby Jane Doe",
                  "Zallenia", "2.Image")
        {
            this.Data = new StoreIMG();
            showFrame = false;
            this.frameConduit = new AspectRatioFrameConduit();
            useActiveViewAR = false;
            currentAspectRatio = defaultAspectRatio;
            this.Message = "Custom AR disabled";
        }

        /// <summary>
        /// SolveInstance reads these by index (0 to 7), so reordering them changes which value each
        /// GetData call receives.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Image Format", "ImgFormat", "Output image format (Default=PNG - png=0,jpeg=1)", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("Image Filename", "ImgName", "Assign a custom filename to the output image", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Max Pixel", "MaxPx", "Set the max pixel size.\nIt will be assigned according to selected/given A/R value", GH_ParamAccess.item);
            pManager.AddNumberParameter("Aspect Ratio", "AR", "Desired aspect ratio (width/height)", GH_ParamAccess.item);
            pManager.AddNumberParameter("Scale factor", "ScaleF", "Scale factor value as viewport width and height multiplier (Default=1.0)", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Save NamedView", "SaveNView", "if 'true' it saves the viewport as a Rhino Named View otherwise not", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Run this component", GH_ParamAccess.item);

            // Make MaxPx and AR inputs optional
            pManager[3].Optional = true;
            pManager[4].Optional = true;

            // Locks every input nickname.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Output 0 is the latest image path; output 1 is the image list.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Image Path", "ImgPath", "Latest output image full path", GH_ParamAccess.item);
            pManager.AddTextParameter("Images List", "ImgList", "All images saved in the 'ViewsCaptured' folder", GH_ParamAccess.list);

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Run is read only after the aspect ratio and frame are updated, so the frame preview
        /// follows input changes even while Run has no value.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string dirPath = "";
            if (!DA.GetData(0, ref dirPath)) return;

            int imgFormat = 0;
            if (!DA.GetData(1, ref imgFormat)) return;

            string imgName = "";
            if (!DA.GetData(2, ref imgName)) return;

            int maxPx = 0;
            // The return value is ignored; maxPx stays 0 when unset, and 0 or less means the
            // safe-frame size is used instead of a pixel limit.
            DA.GetData(3, ref maxPx);

            double scaleFactor = 1.0;
            if (!DA.GetData(5, ref scaleFactor)) return;

            // Stored for the menu handlers, which size the frame from it.
            this.currentScaleFactor = scaleFactor;

            bool saveNview = true;
            if (!DA.GetData(6, ref saveNview)) return;

            double customAR = 0;
            bool hasCustomAR = DA.GetData(4, ref customAR);

            // Copies the toggle as it stood before this solve; the custom-AR branch below may then
            // clear the flag without updating the conduit again.
            if (this.frameConduit != null)
            {
                this.frameConduit.IsViewportAR = this.useActiveViewAR;
            }

            // AR priority
            if (hasCustomAR)
            {
                // An AR input overrides the viewport toggle and unchecks it, so turning the toggle
                // on has no lasting effect while AR has data.
                this.useActiveViewAR = false;
                this.currentAspectRatio = customAR;
                if (this.frameConduit != null)
                {
                    this.frameConduit.AspectRatio = this.currentAspectRatio;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    string.Format("Using custom aspect ratio: {0:F2}", customAR));
            }
            else if (this.useActiveViewAR)
            {
                // A 1200x800 viewport gives 1.5. With no active viewport, currentAspectRatio keeps
                // its previous value and no remark is added.
                var doc = RhinoDoc.ActiveDoc;
                if (doc?.Views?.ActiveView?.ActiveViewport != null)
                {
                    var vp = doc.Views.ActiveView.ActiveViewport;
                    this.currentAspectRatio = (double)vp.Size.Width / vp.Size.Height;
                    if (this.frameConduit != null)
                    {
                        this.frameConduit.AspectRatio = this.currentAspectRatio;
                    }
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        string.Format("Using active viewport aspect ratio: {0:F2}", this.currentAspectRatio));
                }
            }
            else
            {
                // Neither an AR input nor the toggle is set, so the square default applies.
                this.currentAspectRatio = this.defaultAspectRatio;
                if (this.frameConduit != null)
                {
                    this.frameConduit.AspectRatio = this.defaultAspectRatio;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Using default square aspect ratio: 1.00");
            }

            // Update frame
            if (this.frameConduit != null && this.frameConduit.Enabled)
            {
                // Only an enabled frame is resized. With maxPx 0, scale 2 and AR 1.5: width 1600,
                // height 1066 (1600 / 1.5 = 1066.67, truncated).
                int baseWidth = maxPx > 0 ? maxPx : (int)(800 * this.currentScaleFactor);
                int baseHeight = (int)(baseWidth / this.currentAspectRatio);

                this.frameConduit.UpdateTargetSize(baseWidth, baseHeight);
                this.frameConduit.MaxPixels = maxPx;

                // Force update
                var doc = RhinoDoc.ActiveDoc;
                // The frame is rebuilt against the current active viewport, so it follows
                // whichever view is active at solve time.
                if (doc?.Views.ActiveView != null)
                {
                    this.frameConduit.InitializeFrame(
                        doc.Views.ActiveView.ActiveViewport,
                        baseWidth,
                        baseHeight,
                        maxPx);
                    doc.Views.Redraw();
                }
            }

            // Setup output variables
            bool run = false;
            if (!DA.GetData(7, ref run)) return;

            var imgList = new List<string>();
            string imgPath = "";

            // Setup folder structure
            SetupImageFolder(dirPath, ref this.Data, ref imgList, ref imgPath);

            if (run)
            {
                var doc = RhinoDoc.ActiveDoc;
                var view = doc.Views.ActiveView;
                var viewport = view.ActiveViewport;
                var originalSize = viewport.Size;
                // Enable clean capture mode
                if (this.frameConduit != null)
                {
                    // Capture mode is switched on before capturing, and the finally block switches
                    // it off even if capturing or saving throws.
                    this.frameConduit.SetCapturing(true);
                }

                try
                {
                    // Calculate output dimensions using safe frame if available
                    var safeFrame = this.frameConduit?.GetSafeFrame() ?? new Rectangle(0, 0, viewport.Size.Width, viewport.Size.Height);

                    double safeAR = (double)safeFrame.Width / safeFrame.Height;
                    int targetWidth, targetHeight;

                    // maxPx * scale sets the longer side. For a 600x400 safe frame (AR 1.5) and
                    // maxPx 1000 at scale 1, the result is 1000x666; for 400x600 (AR 0.667) it is
                    // 666x1000.
                    if (maxPx > 0)
                    {
                        // Use maxPx to control the largest dimension
                        if (safeAR >= 1)
                        {
                            targetWidth = (int)(maxPx * scaleFactor);
                            targetHeight = (int)(maxPx / safeAR * scaleFactor);
                        }
                        else
                        {
                            targetHeight = (int)(maxPx * scaleFactor);
                            targetWidth = (int)(maxPx * safeAR * scaleFactor);
                        }
                    }
                    else
                    {
                        // when no maxPx, use safe frame dimensions
                        targetWidth = (int)(safeFrame.Width * scaleFactor);
                        targetHeight = (int)(safeFrame.Height * scaleFactor);
                    }

                    // Capture viewport
                    int captureWidth = (int)(viewport.Size.Width * ((double)targetWidth / safeFrame.Width));
                    int captureHeight = (int)(viewport.Size.Height * ((double)targetHeight / safeFrame.Height));
                    var captureSize = new Size(captureWidth, captureHeight);

                    using (var sourceImage = view.CaptureToBitmap(captureSize))
                    {
                        // Maps the safe frame from viewport pixels to bitmap pixels using the
                        // bitmap's own size. At 2000/1200 ≈ 1.667, a frame X of 300 becomes 500.
                        double finalScaleX = (double)sourceImage.Width / viewport.Size.Width;
                        double finalScaleY = (double)sourceImage.Height / viewport.Size.Height;

                        var safeRect = new Rectangle(
                            (int)(safeFrame.X * finalScaleX),
                            (int)(safeFrame.Y * finalScaleY),
                            (int)(safeFrame.Width * finalScaleX),
                            (int)(safeFrame.Height * finalScaleY));

                        // Resamples the safe region into a bitmap of exactly the target size,
                        // using bicubic filtering.
                        using (var cropImage = new Bitmap(targetWidth, targetHeight))
                        {
                            using (var g = Graphics.FromImage(cropImage))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(sourceImage,
                                    new Rectangle(0, 0, targetWidth, targetHeight),
                                    safeRect,
                                    GraphicsUnit.Pixel);
                            }

                            // Save result
                            string format = imgFormat == 0 ? "png" : "jpg";
                            var imgFormatType = imgFormat == 0 ?
                                System.Drawing.Imaging.ImageFormat.Png :
                                System.Drawing.Imaging.ImageFormat.Jpeg;

                            // Starts one past Data.counter and steps up until no file has the
                            // name, e.g. "view_x1_4.png" for name "view", scale 1 and index 4.
                            // Existing files are never overwritten.
                            string fullPath;
                            int index = Data.counter;
                            do
                            {
                                index++;
                                fullPath = Path.Combine(Data.folderpath,
                                    string.Format("{0}_x{1}_{2}.{3}",
                                        imgName,
                                        scaleFactor,
                                        index,
                                        format));
                            } while (File.Exists(fullPath));
                            // Together with the increment below, this leaves Data.counter equal to
                            // the index written into the file name.
                            Data.counter = index - 1;

                            cropImage.Save(fullPath, imgFormatType);
                            imgPath = fullPath;

                            // Update component data state
                            Data.stored = true;
                            Data.filepath = fullPath;
                            Data.counter++;

                            // IMAGE SAVINGS
                            cropImage.Save(fullPath, imgFormatType);
                            // Logs only the file name to the Rhino command line.
                            RhinoApp.WriteLine("Image saved: " + Path.GetFileName(fullPath));

                        }
                    }

                    // Create named view 
                    if (saveNview)
                    { 
                        // Data.counter now holds the image's index, so image "view_x1_4.png" pairs
                        // with named view "view_4".
                        string namedViewName = string.Format("{0}_{1}", imgName, Data.counter);
                        // Stores the current camera of the captured viewport under that name in
                        // the Rhino document.
                        doc.NamedViews.Add(namedViewName, viewport.Id);
                    }
                    doc.Views.Redraw();
                }
                finally
                {
                    // Restore normal display mode
                    if (this.frameConduit != null)
                    {
                        // Leaving capture mode brings the frame back; the redraw shows it again.
                        this.frameConduit.SetCapturing(false);
                        // Force redraw to restore frame
                        doc.Views.Redraw();
                    }
                }
                // Update image list
                UpdateImageList(dirPath, ref imgList);
            }
            else
            {
                // Without Run, the outputs show the folder's current contents, or placeholder text
                // if the folder is empty.
                ProcessNonRunState(dirPath, ref imgList, ref imgPath);
            }

            // Set outputs
            DA.SetData(0, imgPath);
            DA.SetDataList(1, imgList);
        }
        /// <summary>
        /// Builds &lt;dirPath&gt;/ViewsCaptured. A new folder starts the counter at 0; an existing
        /// one sets it to the number of image files found there, across all listed extensions.
        /// </summary>
        private void SetupImageFolder(string dirPath, ref GalneTix.Utils.StoreIMG data, ref List<string> imgList, ref string imgPath)
        {
            const string folderName = "ViewsCaptured";
            string fullFolderPath = Path.Combine(dirPath, folderName);

            if (!Directory.Exists(fullFolderPath))
            {
                Directory.CreateDirectory(fullFolderPath);
                data.counter = 0;
            }
            else
            {
                UpdateImageList(dirPath, ref imgList);
                data.counter = imgList.Count;
            }

            data.folderpath = fullFolderPath;
        }
        /// <summary>
        /// Placeholder strings go to the outputs when there are no images. Otherwise the list is
        /// sorted oldest to newest by file creation time, the newest file becomes imgPath, and the
        /// counter is set to the file count.
        /// </summary>
        private void ProcessNonRunState(string dirPath, ref List<string> imgList, ref string imgPath)
        {
            UpdateImageList(dirPath, ref imgList);

            if (imgList.Count == 0)
            {
                imgPath = "Not yet run...";
                imgList = new List<string> { "No views have yet captured..." };
            }
            else
            {
                imgList.Sort((x, y) => File.GetCreationTime(x).CompareTo(File.GetCreationTime(y)));
                // Takes the newest file by creation time, which is the last element after the sort
                // above.
                imgPath = imgList.OrderByDescending(f => File.GetCreationTime(f)).First();
                Data.counter = imgList.Count;
            }
        }

        /// <summary>
        /// Clears the list and refills it one extension at a time from the top folder only. The
        /// list must not be null, and an empty result means no folder or no matching files.
        /// </summary>
        private void UpdateImageList(string dirPath, ref List<string> imgList)
        {
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
            imgList.Clear();

            string folderPath = Path.Combine(dirPath, "ViewsCaptured");
            if (Directory.Exists(folderPath))
            {
                foreach (var ext in imageExtensions)
                {
                    var files = Directory.EnumerateFiles(folderPath, "*" + ext, SearchOption.TopDirectoryOnly);
                    imgList.AddRange(files);
                }
            }
        }
        /// <summary>
        /// The two check items show showFrame and useActiveViewAR; the header item is disabled and
        /// acts only as a label.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            var itemHeader = new ToolStripMenuItem("Rhino Viewport Settings", Properties.Resources.rhino_logo1_24);
            itemHeader.Enabled = false;
            menu.Items.Add(itemHeader);
            Menu_AppendItem(menu, "Show Custom AR Frame", Menu_ToggleFrame, true, this.showFrame);
            Menu_AppendItem(menu, "Set active viewport AR", Menu_ToggleActiveViewAR, true, this.useActiveViewAR);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", new EventHandler(this.Menu_info_DoClick), Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", new EventHandler(this.Menu_D_DoClick), Properties.Resources.AboutComp_icon1_24);
        }
        /// <summary>
        /// Opens a web page through the system's default handler.
        /// </summary>
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");
        }
        /// <summary>
        /// Opens a web page through the system's default handler.
        /// </summary>
        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devblog.example/blog/ai-outpainting-locally-via-grasshopper/");
        }
        /// <summary>
        /// The frame is exclusive per Grasshopper document: other instances are switched off before
        /// this one's state flips.
        /// </summary>
        private void Menu_ToggleFrame(object sender, EventArgs e)
        {
            // Turn off other components' frames
            var doc = OnPingDocument();
            if (doc != null)
            {
                foreach (IGH_DocumentObject obj in doc.Objects)
                {
                    // Each instance that is switched off has its conduit disabled and is
                    // re-solved, so its Message and frame update.
                    if (obj is ViewCaptureV2Component_OBSOLETE comp && comp != this && comp.showFrame)
                    {
                        comp.showFrame = false;
                        comp.frameConduit.Enabled = false;
                        comp.frameConduit.ForceDisable();
                        comp.ExpireSolution(true);
                    }
                }
            }
            // Toggle current state
            this.showFrame = !this.showFrame;
            Message = this.showFrame ? "Custom AR enabled" : "Custom AR disabled";

            // Disabling sets Enabled false and calls ForceDisable, then redraws so the frame
            // disappears at once.
            if (!this.showFrame)
            {
                if (this.frameConduit != null)
                {
                    this.frameConduit.Enabled = false;
                    this.frameConduit.ForceDisable();
                    RhinoApp.WriteLine("ATk ViewCapture frame disabled");

                    var doc2 = RhinoDoc.ActiveDoc;
                    doc2?.Views.Redraw(); 
                }
            }
            else
            {
                // A menu handler cannot read inputs, so the frame is sized as 800 * scale by the
                // current ratio, with maxPx 0. The next solve resizes it using the MaxPx input.
                var doc3 = RhinoDoc.ActiveDoc;
                if (doc3 != null && doc3.Views.ActiveView != null)
                {
                    if (this.frameConduit != null)
                    {
                        int baseWidth = (int)(800 * this.currentScaleFactor);
                        int baseHeight = (int)(baseWidth / this.currentAspectRatio);

                        this.frameConduit.UpdateTargetSize(baseWidth, baseHeight);

                        this.frameConduit.InitializeFrame(
                            doc3.Views.ActiveView.ActiveViewport,
                            baseWidth,
                            baseHeight,
                            0);

                        // Records which viewport the frame belongs to.
                        this.frameConduit.ActiveViewportId = doc3.Views.ActiveView.ActiveViewport.Id;
                        this.frameConduit.Enabled = true;

                        RhinoApp.WriteLine("ATk ViewCapture frame enabled");
                        doc3.Views.Redraw();
                    }
                }
            }

            // Re-runs SolveInstance, which reapplies the aspect-ratio choice and the frame size.
            this.ExpireSolution(true);
        }
        /// <summary>
        /// Toggles the viewport-AR mode and mirrors it into AspectRatioManager.GlobalARSettings,
        /// which other code can read. If the conduit is null, only the flag changes.
        /// </summary>
        private void Menu_ToggleActiveViewAR(object sender, EventArgs e)
        {
            // If the AR input has data, the solve started below clears this flag again.
            useActiveViewAR = !useActiveViewAR;

            if (this.frameConduit != null)
            {
                this.frameConduit.IsViewportAR = useActiveViewAR;

                // Update active view settings
                AspectRatioManager.GlobalARSettings.IsViewportAR = useActiveViewAR;

                if (useActiveViewAR)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc?.Views?.ActiveView?.ActiveViewport != null)
                    {
                        var vp = doc.Views.ActiveView.ActiveViewport;
                        // Same ratio as in SolveInstance: viewport width / height.
                        currentAspectRatio = (double)vp.Size.Width / vp.Size.Height;

                        AspectRatioManager.GlobalARSettings.SelectedPostType = "Viewport (active)";
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = currentAspectRatio;

                        if (this.frameConduit != null && this.frameConduit.Enabled)
                        {
                            this.frameConduit.AspectRatio = currentAspectRatio;
                            int baseWidth = (int)(800 * this.currentScaleFactor);
                            int targetHeight = (int)(baseWidth / currentAspectRatio);
                            this.frameConduit.UpdateTargetSize(baseWidth, targetHeight);
                            this.frameConduit.InitializeFrame(vp, baseWidth, targetHeight, 0);
                            doc.Views.Redraw();
                        }
                    }
                }
                else
                {
                    // Only revert to square AR if there's no AR input
                    if (Params.Input[4].SourceCount == 0) // AR input
                    {
                        currentAspectRatio = defaultAspectRatio;

                        AspectRatioManager.GlobalARSettings.IsViewportAR = false;
                        AspectRatioManager.GlobalARSettings.SelectedPostType = "Square";
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = defaultAspectRatio;

                        if (this.frameConduit != null && this.frameConduit.Enabled)
                        {
                            this.frameConduit.AspectRatio = defaultAspectRatio;
                            int baseWidth = (int)(800 * this.currentScaleFactor);
                            int targetHeight = (int)(baseWidth / defaultAspectRatio);
                            this.frameConduit.UpdateTargetSize(baseWidth, targetHeight);

                            var vp = RhinoDoc.ActiveDoc?.Views?.ActiveView?.ActiveViewport;
                            if (vp != null)
                            {
                                this.frameConduit.InitializeFrame(vp, baseWidth, targetHeight, 0);
                                RhinoDoc.ActiveDoc.Views.Redraw();
                            }
                        }
                    }
                }
            }

            this.ExpireSolution(true);
        }
       
        /// <summary>
        /// Hidden from the toolbar while remaining loadable in existing definitions.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.viewcapt_icons1_24;

        /// <summary>
        /// Saved definitions find the component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3A41387D-F8A7-46D6-ACD4-9DD48EB0CB2D");
        /// <summary>
        /// Nicknames are locked again before every solve.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }
        /// <summary>
        /// Recreates the conduit when it is null, as it is after RemovedFromDocument.
        /// </summary>
        public override void CreateAttributes()
        {
            base.CreateAttributes();
            if (this.frameConduit == null)
                this.frameConduit = new AspectRatioFrameConduit();
        }
        /// <summary>
        /// Disables the conduit before dropping it so it stops drawing in Rhino views.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            if (this.frameConduit != null)
            {
                this.frameConduit.Enabled = false;
                this.frameConduit = null;
            }
            base.RemovedFromDocument(document);
        }
    }
}
