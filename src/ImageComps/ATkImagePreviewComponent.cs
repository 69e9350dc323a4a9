/*
 * Loads an image from a file path and draws a scaled preview inside the component's own canvas
 * box. ATkImagePreviewComponent keeps the current bitmap, scale factor and status text.
 * ATkImagePreviewAttributes reads PreviewImage and ScaleFactor in Layout to size the box, and in
 * Render to paint the image in a clipped, bottom-rounded panel. When there is no path, the file is
 * missing or loading fails, a default bitmap decoded from an embedded base64 string is shown
 * instead. A change of path schedules one more solution so the layout can adapt to the new image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GalneTix.Utils;
using GalneTix.Properties;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI.Canvas;
using Drawing2D = System.Drawing.Drawing2D;

namespace GalneTix.ImageComps
{
    /// <summary>
    /// Holds the preview state. Its custom attributes class reads that state when it lays out and
    /// draws the component.
    /// </summary>
    public class ATkImagePreviewComponent : GH_Component
    {
        /// <summary>
        /// Source of the embedded base64 default image.
        /// </summary>
        private readonly BannersCollection banners;
        /// <summary>
        /// A standalone copy of the decoded default, later copied again into previewImage whenever
        /// the default is shown.
        /// </summary>
        private Image defaultImage;
        /// <summary>
        /// The minimum preview width in pixels. Scale factors are raised so the preview is never
        /// narrower than this.
        /// </summary>
        private const int DEFAULT_WIDTH = 50;

        /// <summary>
        /// Returns the height of the image scaled to 50 pixels wide, or 50 for null. Example: a
        /// 200x100 image gives 25.
        /// </summary>
        private int GetMinHeight(Image img)
        {
            if (img == null) return DEFAULT_WIDTH;
            double aspectRatio = (double)img.Height / img.Width;
            return (int)(DEFAULT_WIDTH * aspectRatio);
        }
        private Image previewImage = null;
        private string currentPath = "";
        private string statusMessage = "No image";
        private double scaleFactor = 0.5;
        private bool isUsingDefaultImage = true;
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;

        public ATkImagePreviewComponent()
            : base("ATkImagePreview",
                  "LA_ATkImagePreview",
                  "Display an image preview from the specified file path",
                  "Zallenia",
                  "2.Image")
        {
            banners = new BannersCollection();
            InitializeDefaultImage();
        }
    
        /// <summary>
        /// Swapping in the custom attributes replaces the standard layout and drawing with the
        /// preview box.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new ATkImagePreviewAttributes(this);
        }
        /// <summary>
        /// Decodes the embedded default and keeps two copies: defaultImage as the master and
        /// previewImage for display. If decoding fails, defaultImage becomes a blank 200x200 bitmap
        /// and previewImage keeps its previous value, so PreviewImage falls back to defaultImage
        /// when that value is null.
        /// </summary>
        private void InitializeDefaultImage()
        {
            try
            {
                byte[] imageBytes = Convert.FromBase64String(banners.atkImgPrev);
                using (var ms = new System.IO.MemoryStream(imageBytes))
                using (var img = Image.FromStream(ms))
                {
                    // A copy, because an image read from a stream needs the stream for its life.
                    defaultImage = new Bitmap(img);
                }
                previewImage = new Bitmap(defaultImage);
                isUsingDefaultImage = true;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load default image: " + ex.Message);
                defaultImage = new Bitmap(200, 200);
            }
        }

        /// <summary>
        /// Both inputs are optional. With nothing wired, SolveInstance shows the default image.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "P",
                "Provide the complete file path for the image you wish to display",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Scale", "S",
                 "Scale factor to resize the image (default: 0.5)",
                 GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "I",
                "Image full path",
                GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager[0].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log",
                new EventHandler(this.Menu_info_DoClick), Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info",
                new EventHandler(this.Menu_A_DoClick), Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About this component",
                new EventHandler(this.Menu_B_DoClick), Resources.AboutComp_icon1_24);
        }
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            if (this.myMenu_info = !this.myMenu_info)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(Object sender, EventArgs e)
        {
            if (this.myMenu_A = !this.myMenu_A)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/atoolkit-research-project/");
            }
        }
        private void Menu_B_DoClick(Object sender, EventArgs e)
        {
            if (this.myMenu_B = !this.myMenu_B)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/atk-v1-3-0-fix-and-small-updates/");
            }
        }

        /// <summary>
        /// Two paths: a missing or empty path goes to HandleDefaultImage and returns at once.
        /// Otherwise the file is loaded, copied and measured, or the method falls back to the
        /// default when the file is absent or loading throws. The status message and output are
        /// then set, and a follow-up solve is scheduled only if currentPath changed.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string imagePath = "";
            bool hasInput = DA.GetData(0, ref imagePath);
            
            double scale = 0.5;
            DA.GetData(1, ref scale);

            // Captured before any branch reassigns currentPath, so the comparison at the end sees
            // the change.
            string previousPath = currentPath;

            if (!hasInput || string.IsNullOrEmpty(imagePath))
            {
                HandleDefaultImage(DA);
                return;
            }

            try
            {
                if (File.Exists(imagePath))
                {
                    using (Image img = Image.FromFile(imagePath))
                    {
                        // The Bitmap copy outlives the using block, so the file is unlocked when
                        // the loaded image is disposed.
                        previewImage = new Bitmap(img);

                        // Example: a 400-pixel-wide image gives minScale 0.125, so a scale of 0.1
                        // is raised to 0.125 and the preview is 50 wide. A 40-pixel-wide image
                        // gives 1.25, which enlarges it.
                        double minScale = DEFAULT_WIDTH / (double)previewImage.Width;

                        scaleFactor = Math.Max(scale, minScale);

                        // These sizes are used only for the status text. The attributes compute
                        // the drawn size themselves from ScaleFactor.
                        int previewWidth = (int)(previewImage.Width * scaleFactor);
                        int previewHeight = (int)(previewImage.Height * scaleFactor);
                        isUsingDefaultImage = false;
                        currentPath = imagePath;

                        statusMessage = $"{Path.GetFileName(imagePath)} ({previewImage.Width}x{previewImage.Height})\n" + 
                                      $"Scale: {scaleFactor:F2} ({previewWidth}x{previewHeight})";

                        DA.SetData(0, currentPath);
                    }
                }
                else
                {   
                   // A path to a file that does not exist falls back to the default with no
                   // warning.
                   HandleDefaultImage(DA);
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                HandleDefaultImage(DA);
            }
            DA.SetData(0, currentPath);

            UpdateMessage();

            // A new solution is scheduled only when the path changes, so the layout can resize to
            // the new image. An unchanged path does not trigger another pass.
            if (previousPath != currentPath)
            {
                this.OnPingDocument().ScheduleSolution(5, doc =>
                {
                    ExpireSolution(false);
                });
            }
        }


        /// <summary>
        /// Shows the default bitmap and clears the output. Unlike SolveInstance, the scale falls
        /// back to 1.0 when input 1 is empty, still raised to the 50-pixel minimum width.
        /// </summary>
        private void HandleDefaultImage(IGH_DataAccess DA)
        {
            previewImage = new Bitmap(defaultImage);

            double scale = 1.0;
            DA.GetData(1, ref scale);

            double minScale = DEFAULT_WIDTH / (double)defaultImage.Width;
            scaleFactor = Math.Max(scale, minScale);

            int defaultWidth = (int)(defaultImage.Width * scaleFactor);
            int defaultHeight = (int)(defaultImage.Height * scaleFactor);
     
            statusMessage = $"Default Image ({defaultImage.Width}x{defaultImage.Height})\n" + 
                          $"Scale: {scaleFactor:F2} ({defaultWidth}x{defaultHeight})";
            // A null path makes the next valid path compare as different from this one.
            currentPath = null;
            isUsingDefaultImage = true;
            DA.SetData(0, null);
            UpdateMessage();
        }
        /// <summary>
        /// Leaves Message unchanged if it already equals statusMessage. A box narrower than 100
        /// canvas units shows no message, because the text would not fit.
        /// </summary>
        private void UpdateMessage()
        {
            if (this.Message == statusMessage) return;

            var attrs = this.Attributes as ATkImagePreviewAttributes;
            if (attrs != null)
            {
                float width = attrs.Bounds.Width;

                if (width < 100)
                {
                    if (this.Message != "") this.Message = "";
                    return;
                }
            }

            this.Message = statusMessage;
        }

        /// <summary>
        /// Falls back to the default when no preview bitmap exists, so the attributes only see null
        /// if both are null.
        /// </summary>
        public Image PreviewImage => previewImage ?? defaultImage;
        public double ScaleFactor => scaleFactor;

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ATkImgPreview_icons2_24;
        public override Guid ComponentGuid => new Guid("78c20d50-1305-4dfb-b939-fef548af2304");
    }

    /// <summary>
    /// Enlarges the component box to hold the preview, moves the icon and the parameter grips, and
    /// paints the image under the standard component body.
    /// </summary>
    public class ATkImagePreviewAttributes : GH_ComponentAttributes
    {
        private const int ABSOLUTE_MIN_WIDTH = 50;
        private const int PARAM_SPACE = 0;
        private const int CORNER_RADIUS = 5;
        /// <summary>
        /// Computed in Layout and read in Render and for output placement. It is the area at the
        /// bottom of the box where the image is drawn.
        /// </summary>
        private Rectangle PreviewBounds { get; set; }

        public ATkImagePreviewAttributes(IGH_Component component) : base(component)
        {
        }

        /// <summary>
        /// Starts from the base layout and then resizes the box. Its width becomes the scaled image
        /// width (at least 50), and its height grows by the preview height. Example: an 800x600
        /// image at scale 0.5 gives width 400 and preview height 300, so the box becomes 400 wide
        /// and 300 taller, and the preview fills its bottom 300 units.
        /// </summary>
        protected override void Layout()
        {   
            Owner.IconDisplayMode = GH_IconDisplayMode.icon;

            base.Layout();
            var component = Owner as ATkImagePreviewComponent;
            if (component?.PreviewImage == null) return;

            // Height over width, so multiplying a width by it gives the matching height.
            double ar = (double)component.PreviewImage.Height / component.PreviewImage.Width;

            int width = (int)(component.PreviewImage.Width * component.ScaleFactor);
            width = Math.Max(ABSOLUTE_MIN_WIDTH, width);

            int height = (int)(width * ar);

            // Keeps the height at least that of the 50-wide version, matching the width clamp
            // above.
            int minHeight = (int)(ABSOLUTE_MIN_WIDTH * ar);
            height = Math.Max(minHeight, height);

            Rectangle baseRect = GH_Convert.ToRectangle(Bounds);
            baseRect.Width = width;
            baseRect.Height += height;

            Rectangle previewRect = baseRect;
            // Anchors the preview to the bottom edge of the enlarged box.
            previewRect.Y = previewRect.Bottom - height;
            previewRect.Height = height;
            previewRect.Width = width;
            previewRect.X = baseRect.X;

            Bounds = new RectangleF(baseRect.X, baseRect.Y, baseRect.Width, baseRect.Height);
            PreviewBounds = previewRect;

            // Centers the icon horizontally, 5 units below the top of the box.
            Bitmap icon = Owner.Icon_24x24;
            if (icon != null)
            {
                RectangleF iconBounds = m_innerBounds;
                iconBounds.X = Bounds.X + (Bounds.Width - icon.Width) / 2;
                iconBounds.Y = Bounds.Y + 5;
                m_innerBounds = iconBounds;
            }

            // The first input sits at the box's top edge and every other input sits 20 units
            // lower, both against the left edge.
            foreach (var input in Owner.Params.Input)
            {   
                if (input == Owner.Params.Input[0])
                {
                    RectangleF iconBound1 = input.Attributes.Bounds;
                    iconBound1.X = Bounds.X - PARAM_SPACE;
                    iconBound1.Y = Bounds.Y + 5; 
                    input.Attributes.Bounds = iconBound1;
                }
                else
                {
                    RectangleF bounds = input.Attributes.Bounds;
                    bounds.X = Bounds.X - PARAM_SPACE;
                    bounds.Y = Bounds.Y + 25;
                    input.Attributes.Bounds = bounds;
                }
            }

            // Outputs are pinned 10 units inside the preview's right edge, near the top.
            foreach (var output in Owner.Params.Output)
            {
                RectangleF bounds = output.Attributes.Bounds;
                bounds.X = PreviewBounds.Right - 10;
                bounds.Y = Bounds.Y + 5;       
                output.Attributes.Bounds = bounds;
            }

            ExpireLayout();
        }
        
        /// <summary>
        /// The base body is drawn first, and the preview is then painted on the objects channel. A
        /// capsule clipped to the rounded path forms the background, and the image is drawn inset 2
        /// units on each side within the same clip. The grips are then repositioned.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            // The preview is painted during the objects pass, after the base component has drawn.
            if (channel == GH_CanvasChannel.Objects)
            {
                var component = Owner as ATkImagePreviewComponent;
                if (component?.PreviewImage == null) return;

                using (var path = CreateRoundedRectangle(PreviewBounds, CORNER_RADIUS))
                {
                    using (GH_Capsule capsule = GH_Capsule.CreateCapsule(PreviewBounds, GH_Palette.Normal, 0, 0))
                    {
                        graphics.SetClip(path);
                        capsule.Render(graphics, Selected, Owner.Locked, false);
                        graphics.ResetClip();
                        capsule.Dispose();
                    }

                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    if (PreviewBounds.Width > 0 && PreviewBounds.Height > 0)
                    {
                        graphics.SetClip(path);
                        graphics.DrawImage(
                            component.PreviewImage,
                            PreviewBounds.X + 2,
                            PreviewBounds.Y + 2,
                            PreviewBounds.Width - 4,
                            PreviewBounds.Height - 4
                        );
                        graphics.ResetClip();
                    }
                 
                }
                // Each objects-channel render resets the grip pivots: the first input at (X+4,
                // Y+15), other inputs at Y+35, and outputs 4 units inside the preview's right edge
                // at Y+25. Each grip has 10x10 bounds centered on its pivot.
                foreach (var input in Owner.Params.Input)
                {
                    float x, y;
                    if (input == Owner.Params.Input[0])
                    {
                        x = Bounds.X + 4;
                        y = Bounds.Y + 15;

                    }
                    else
                    {
                        x = Bounds.X + 4;
                        y = Bounds.Y + 35;
                    }
                  
                    input.Attributes.Pivot = new PointF(x, y);
                    input.Attributes.Bounds = new RectangleF(x - 5, y - 5, 10, 10);
                }
                foreach (var output in Owner.Params.Output)
                {   
                    float right = PreviewBounds.Right - 4;
                    float y2 = Bounds.Y + 25;
                    output.Attributes.Pivot = new PointF(right, y2);
                    output.Attributes.Bounds = new RectangleF(right - 5, y2 - 5, 10, 10);
                }
            }
        }

        /// <summary>
        /// Builds a path with square top corners and rounded bottom corners. Only the two bottom
        /// arcs are added, sweeping 0 to 90 and 90 to 180 degrees. Example: radius 5 uses 10x10 arc
        /// boxes at the bottom corners.
        /// </summary>
        private Drawing2D.GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            var path = new Drawing2D.GraphicsPath();
            int diameter = radius * 2;

            path.AddLine(bounds.Left, bounds.Top, bounds.Right, bounds.Top);
            path.AddLine(bounds.Right, bounds.Top, bounds.Right, bounds.Bottom - radius);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddLine(bounds.Right - radius, bounds.Bottom, bounds.Left + radius, bounds.Bottom);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.AddLine(bounds.Left, bounds.Bottom - radius, bounds.Left, bounds.Top);

            path.CloseFigure();
            return path;
        }
        
    }
}
