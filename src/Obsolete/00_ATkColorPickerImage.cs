/*
 * Loads an image from a file path and draws it, scaled, inside the body of a Grasshopper
 * component, with an attributes class that resizes the component and paints the picture.
 * SolveInstance reads the path and scale, copies the file into a Bitmap and raises the scale so
 * the picture is at least 50 px wide. It writes the path to the output, or falls back to an
 * embedded default image when the path is missing, empty or fails to load. Layout reads the image
 * and effective scale through PreviewImage and ScaleFactor to grow the bounds below the header,
 * and Render clips the picture to a rectangle with rounded bottom corners. A solve that changes
 * the stored path expires the layout so the new size is computed.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalneTix.Obsolete
{
    public class ATkImagePreviewComponent_OBSOLETE : GH_Component
    {
        /// <summary>
        /// Holds the embedded image data decoded by InitializeDefaultImage, so it must exist before
        /// that call.
        /// </summary>
        private readonly Utils.BannersCollection banners;
        /// <summary>
        /// Fallback picture; every use copies it into previewImage, so this instance itself is
        /// never replaced by a solve.
        /// </summary>
        private System.Drawing.Image defaultImage;
        private const int DEFAULT_WIDTH = 50; // define the minimal size for the component
        /// <summary>
        /// Height of a 50 px wide copy of the image that keeps its aspect ratio: a 300x150 image
        /// gives 50 * 0.5 = 25, and a null image gives 50.
        /// </summary>
        private int GetMinHeight(System.Drawing.Image img)
        {
            if (img == null) return DEFAULT_WIDTH;
            double aspectRatio = (double)img.Height / img.Width;
            return (int)(DEFAULT_WIDTH * aspectRatio);
        }
        /// <summary>
        /// The picture actually drawn; each solve replaces it with a fresh copy, either of the
        /// loaded file or of defaultImage.
        /// </summary>
        private System.Drawing.Image previewImage = null;
        /// <summary>
        /// Path of the last loaded file, set to null by HandleDefaultImage and compared before and
        /// after a solve to decide whether to rebuild the layout.
        /// </summary>
        private string currentPath = "";
        private string statusMessage = "No image";
        /// <summary>
        /// Effective scale after clamping in SolveInstance; reset to 1.0 for the default image.
        /// </summary>
        double scaleFactor = 0.5;
        /// <summary>
        /// While true, ScaleFactor reports 1.0 whatever scaleFactor holds.
        /// </summary>
        private bool isUsingDefaultImage = true;
        /// <summary>
        /// Flags toggled by the menu handlers below, one per menu item.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;

        public ATkImagePreviewComponent_OBSOLETE()
          : base("ATkImagePreview", "LA_ATkImagePreview",
            "Display an image preview from the specified file path",
            "Zallenia", "2.Image")
        {
            banners = new Utils.BannersCollection();
            // Runs after banners is created, because it decodes that object's data.
            InitializeDefaultImage();
        }

        public override void CreateAttributes()
        {
            // Custom attributes, so that Layout and Render below size the component and draw the
            // preview.
            m_attributes = new ATkImagePreviewAttributes(this);
        }

        private void InitializeDefaultImage()
        {
            try
            {
                byte[] imageBytes = Convert.FromBase64String(banners.atkImgPrev);
                using (var ms = new System.IO.MemoryStream(imageBytes))
                using (var img = System.Drawing.Image.FromStream(ms))
                {
                    // A copy, because an image read from a stream needs the stream for its life.
                    defaultImage = new Bitmap(img);
                }

                // previewImage gets its own copy, so later replacements never share the
                // defaultImage instance.
                previewImage = new Bitmap(defaultImage);
                isUsingDefaultImage = true;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to load default image: " + ex.Message);
                // A blank 200x200 bitmap keeps later copies of defaultImage from working on null;
                // previewImage stays null here, so PreviewImage returns this blank bitmap.
                defaultImage = new Bitmap(200, 200);
            }

        }
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "P", "Provide the complete file path for the image you wish to display", GH_ParamAccess.item);
            pManager.AddNumberParameter("Scale", "S", "Scale factor to resize the image (default: 0.5)", GH_ParamAccess.item);
            // Both inputs are optional: a missing path shows the default image, and a missing
            // scale keeps the 1.0 set in SolveInstance.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Carries the loaded path, or null while the default image is shown.
            pManager.AddTextParameter("Info", "I", "Image full path", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager[0].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locks the component nickname on each solve, matching the locked parameter nicknames.
            MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", new EventHandler(this.Menu_info_DoClick), Properties.Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Project Info", new EventHandler(this.Menu_A_DoClick), Properties.Resources.resprj_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", new EventHandler(this.Menu_B_DoClick), Properties.Resources.AboutComp_icon1_24);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment inside the condition flips the flag and tests its new value, so the
            // page opens on the clicks that turn the flag on.
            if (this.myMenu_info = !this.myMenu_info)
            {
                System.Diagnostics.Process.Start("https://toolkit-author.example/blog/toolkit/");
            }
        }

        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (this.myMenu_A = !this.myMenu_A)
            {
                System.Diagnostics.Process.Start("https://toolkit-author.example/blog/research-project/");
            }
        }

        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            if (this.myMenu_B = !this.myMenu_B)
            {
                System.Diagnostics.Process.Start("https://toolkit-author.example/blog/fix-and-small-updates/");
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            string path = "";
            // hasPath is false when nothing is connected; the empty-string check below also sends
            // an empty text to the default image.
            bool hasPath = DA.GetData(0, ref path);

            // Value used when the Scale input supplies nothing.
            double inputScaleFactor = 1.0; // default scale factor

            // Path before this solve, compared at the end to decide whether the layout must be
            // rebuilt.
            string prevPath = currentPath;
            DA.GetData(1, ref inputScaleFactor);

            if (!hasPath || string.IsNullOrEmpty(path))
            {
                HandleDefaultImage(DA);
                return;
            }

            try
            {
                // A path to a file that does not exist is treated like no path and shows the
                // default image.
                if (System.IO.File.Exists(path))
                {
                    // Disposing the loaded image releases the file, while the Bitmap copy keeps
                    // the pixels.
                    using (var img = System.Drawing.Image.FromFile(path))
                    {
                        previewImage = new Bitmap(img); // create a copy of the image and store it

                        // calculate the minimum scale factor to maintain at least DEFAULT_WIDTH
                        double minScaleFactor = DEFAULT_WIDTH / (double)previewImage.Width;

                        // use the maximum of the user-provided scale factor and the minimum required
                        scaleFactor = Math.Max(inputScaleFactor, minScaleFactor);

                        // calculate the dimensions with the scale factor
                        int scaledWidth = (int)(previewImage.Width * scaleFactor);
                        // The scale is raised until the scaled width reaches DEFAULT_WIDTH: a 1000
                        // px wide image with scale 0.02 has a minimum of 50 / 1000 = 0.05, so
                        // scaleFactor is 0.05 and scaledWidth is 50, while a scale of 0.5 stays
                        // 0.5 and gives 500.
                        int scaledHeight = (int)(previewImage.Height * scaleFactor);

                        isUsingDefaultImage = false;
                        currentPath = path;


                        // File name and original size, then the scale to two decimals and the
                        // scaled size, for example "a.png (1000x500)" then "Scale: 0.50
                        // (500x250)".
                        statusMessage = $"{System.IO.Path.GetFileName(path)} ({previewImage.Width}x{previewImage.Height})\n" +
                                      $"Scale: {scaleFactor:F2} ({scaledWidth}x{scaledHeight})";



                        if (!string.IsNullOrEmpty(currentPath))
                        {
                            DA.SetData(0, currentPath);
                        }
                    }
                }
                else
                {
                    HandleDefaultImage(DA);
                }
            }
            catch (Exception ex)
            {
                // Any load failure, such as an unreadable image file, is reported on the component
                // and the default image is shown instead.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                HandleDefaultImage(DA);
            }
            DA.SetData(0, currentPath);
            // Sends the status text to the Message bar, subject to the width check in
            // UpdateMessage.
            UpdateMessage();

            // This refreshes the layout only when the stored path changed, so solving again with
            // the same file does not refresh it again.
            if (prevPath != currentPath)
            {
                // Attributes can be null before the component has attributes, hence the
                // null-conditional call.
                Attributes?.ExpireLayout(); // trigger attribute update
            }
        }


        /// <summary>
        /// Resets every preview field to the default state; the null currentPath makes the next
        /// valid file count as a path change.
        /// </summary>
        private void HandleDefaultImage(IGH_DataAccess DA)
        {
            previewImage = new Bitmap(defaultImage);
            statusMessage = "ATk Image Preview";
            currentPath = null;
            isUsingDefaultImage = true;
            scaleFactor = 1.0;

            DA.SetData(0, null);
            UpdateMessage();
        }

        /// <summary>
        /// Returns early when the text is unchanged, so the Message property is not set again with
        /// the same value.
        /// </summary>
        private void UpdateMessage()
        {
            // check if the message has actually changed
            if (Message == statusMessage) return;

            // check the width of the component before setting the message
            var attributes = Attributes as ATkImagePreviewAttributes;
            if (attributes != null)
            {
                float componentWidth = attributes.Bounds.Width;
                // Narrow previews get a blank message bar; Layout sets the width from the scaled
                // image, so an 80 px wide preview shows nothing while a 120 px wide one shows
                // statusMessage.
                if (componentWidth < 100) // soglia di esempio
                {
                    if (Message != "") Message = ""; // flash a blank message only if necessary
                    return;
                }
            }

            Message = statusMessage; // update the message only if the width is sufficient
        }

        /// <summary>
        /// Falls back to defaultImage while previewImage is still null, as after a failed default
        /// load.
        /// </summary>
        public System.Drawing.Image PreviewImage => previewImage ?? defaultImage;
        /// <summary>
        /// Read by Layout; the default image is drawn at its natural size.
        /// </summary>
        public double ScaleFactor => isUsingDefaultImage ? 1.0 : scaleFactor;

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar panels.
        /// </summary>
        public override GH_Exposure Exposure => ((GH_Exposure.hidden));

        protected override System.Drawing.Bitmap Icon => Properties.Resources.ATkImgPreview_icons2_24;
        /// <summary>
        /// Saved documents match instances to this class by this identifier, so changing it stops
        /// saved instances from loading as this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8A9936F0-7C71-4EDA-92C9-6445519E75E7");

    }

    public class ATkImagePreviewAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Lower limit on the preview width, the same 50 px as the component's DEFAULT_WIDTH.
        /// </summary>
        private const int ABSOLUTE_MIN_WIDTH = 50;
        private const int PARAM_SPACE = 0; // distance of the input/output parameters from the edges

        private const int CORNER_RADIUS = 5; // radius for rounded borders

        /// <summary>
        /// Area below the header where the picture is drawn; set by Layout and read by Render.
        /// </summary>
        private System.Drawing.Rectangle PreviewBounds { get; set; }

        public ATkImagePreviewAttributes(IGH_Component component) : base(component) { }

        /// <summary>
        /// Runs the standard layout first, then sets the width from the scaled image, adds the
        /// image height below the header and moves the parameter grips.
        /// </summary>
        protected override void Layout()
        {
            // always draw the component name instead of the icon
            Owner.IconDisplayMode = GH_IconDisplayMode.name;

            // call base.Layout() once at the start
            base.Layout();

            var comp = Owner as ATkImagePreviewComponent_OBSOLETE;
            // Without an image the standard layout from base.Layout stays as it is.
            if (comp?.PreviewImage == null) return;

            // calculate the proportional size once
            double aspectRatio = (double)comp.PreviewImage.Height / comp.PreviewImage.Width;
            int width = (int)(comp.PreviewImage.Width * comp.ScaleFactor);
            width = Math.Max(ABSOLUTE_MIN_WIDTH, width);
            // A 400x200 image at scale 0.5 gives width 200 and height 200 * 0.5 = 100; a 60 px
            // wide image at 0.5 gives 30, raised to 50, with height 50 times its aspect ratio.
            int height = (int)(width * aspectRatio);
            int minHeight = (int)(ABSOLUTE_MIN_WIDTH * aspectRatio);
            height = Math.Max(minHeight, height);

            // configure the component in a single step
            Rectangle newBounds = GH_Convert.ToRectangle(Bounds);
            newBounds.Width = width;
            // The width becomes the preview width, and the height grows by the preview height so
            // the image sits below the header produced by base.Layout.
            newBounds.Height += height;

            // configure the preview bounds
            Rectangle previewRect = newBounds;
            // The preview takes the bottom rows of the enlarged bounds: bounds from Y=0 to 160
            // with a height of 100 put the preview from Y=60 to 160.
            previewRect.Y = previewRect.Bottom - height;
            previewRect.Height = height;
            previewRect.Width = width;
            previewRect.X = newBounds.X;

            // apply the bounds in a single operation
            Bounds = new RectangleF(newBounds.X, newBounds.Y, newBounds.Width, newBounds.Height);
            PreviewBounds = previewRect;

            // center the icon
            Bitmap img = Owner.Icon_24x24;
            if (img != null)
            {
                RectangleF innerBounds = m_innerBounds;
                // subtract half the image width to center it
                var xbound = Bounds.X + (Bounds.Width - img.Width) / 2;
                // Centres horizontally: bounds 200 wide and a 24 px icon give X = Bounds.X + 88.
                innerBounds.X = xbound;
                innerBounds.Y = Bounds.Y + 5;
                m_innerBounds = innerBounds; // assign the modified RectangleF to m_innerBounds
            }

            foreach (var input in Owner.Params.Input)
            {
                // The first input (Path) sits 5 px below the top and the other one (Scale) 25 px
                // below, both at the left edge.
                if (input == Owner.Params.Input[0])
                {
                    RectangleF inputBounds = input.Attributes.Bounds;
                    inputBounds.X = Bounds.X - PARAM_SPACE;
                    inputBounds.Y = Bounds.Y + 5;
                    input.Attributes.Bounds = inputBounds;
                }

                else
                {
                    RectangleF inputBounds = input.Attributes.Bounds;
                    inputBounds.X = Bounds.X - PARAM_SPACE;
                    inputBounds.Y = Bounds.Y + 25;
                    input.Attributes.Bounds = inputBounds;
                }
            }
            foreach (var output in Owner.Params.Output)
            {
                RectangleF outputBounds = output.Attributes.Bounds;
                // The output grip sits 10 px inside the preview's right edge, level with the first
                // input.
                outputBounds.X = (float)(PreviewBounds.Right - 10);
                outputBounds.Y = Bounds.Y + 5;
                output.Attributes.Bounds = outputBounds;
            }

            // Unica chiamata finale
            ExpireLayout();
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // renderizza i parametri e componenti base
            base.Render(canvas, graphics, channel);


            // The picture and grip positions are handled only on the Objects channel, after the
            // base has drawn the component.
            if (channel == GH_CanvasChannel.Objects)
            {
                var comp = Owner as ATkImagePreviewComponent_OBSOLETE;
                if (comp?.PreviewImage == null) return;

                // crea il percorso arrotondato
                using (var path = CreateRoundedRectangle(PreviewBounds, CORNER_RADIUS))
                {
                    // renderizza il bordo arrotondato con il tema standard
                    using (GH_Capsule capsule = GH_Capsule.CreateCapsule(PreviewBounds, GH_Palette.Normal, 0, 0))
                    {
                        // applica la clip prima di renderizzare qualsiasi cosa
                        graphics.SetClip(path);
                        // Drawing the capsule through the rounded clip makes its outline follow
                        // the square top and rounded bottom corners.
                        capsule.Render(graphics, Selected, Owner.Locked, false);
                        // Reset so drawing outside the preview is not clipped.
                        graphics.ResetClip();
                        capsule.Dispose();
                    }

                    // imposta le proprietà di interpolazione per la qualità
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                    // disegna l'immagine all'interno del percorso arrotondato
                    if (PreviewBounds.Width > 0 && PreviewBounds.Height > 0)
                    {
                        graphics.SetClip(path);
                        // A 2 px inset on each side leaves the capsule border visible around the
                        // picture; a 200x100 preview draws the image in 196x96.
                        graphics.DrawImage(comp.PreviewImage,
                                         PreviewBounds.X + 2,
                                         PreviewBounds.Y + 2,
                                         PreviewBounds.Width - 4,
                                         PreviewBounds.Height - 4);
                        graphics.ResetClip();
                    }
                }

                // Render input parameters
                foreach (var input in Owner.Params.Input)
                {

                    float xPosition, yPosition;
                    if (input == Owner.Params.Input[0])
                    {
                        xPosition = Bounds.X + 4;
                        yPosition = Bounds.Y + 15;
                    }
                    else
                    {
                        xPosition = Bounds.X + 4;
                        yPosition = Bounds.Y + 35;
                    }

                    // Path is pinned 15 px and Scale 35 px below the top, 4 px in from the left,
                    // each grip a 10x10 square centred on its pivot; these replace the positions
                    // set in Layout.
                    input.Attributes.Pivot = new PointF(xPosition, yPosition);
                    input.Attributes.Bounds = new RectangleF(xPosition - 5, yPosition - 5, 10, 10);
                }

                // Render output parameters

                foreach (var output in Owner.Params.Output)
                {
                    // The output grip sits 4 px inside the preview's right edge and 25 px below
                    // the top.
                    float xPosition = PreviewBounds.Right - 4;
                    float yPosition = Bounds.Y + 25;
                    output.Attributes.Pivot = new PointF(xPosition, yPosition);
                    output.Attributes.Bounds = new RectangleF(xPosition - 5, yPosition - 5, 10, 10);
                }
            }
        }

        /// <summary>
        /// Square top corners and rounded bottom corners: top line, right side down to a quarter
        /// arc from 0 to 90 degrees, bottom line, a second arc from 90 to 180 degrees, then the
        /// left side back up.
        /// </summary>
        private System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectangle(Rectangle bounds, int radius)
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();

            // Each arc is drawn in a diameter-sized box in its corner; radius 5 gives a 10x10 box.
            int diameter = radius * 2;

            path.AddLine(bounds.Left, bounds.Top, bounds.Right, bounds.Top);
            path.AddLine(bounds.Right, bounds.Top, bounds.Right, bounds.Bottom - radius);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddLine(bounds.Right - radius, bounds.Bottom, bounds.Left + radius, bounds.Bottom);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.AddLine(bounds.Left, bounds.Bottom - radius, bounds.Left, bounds.Top);
            // Closing the figure lets the path serve as a clip region.
            path.CloseFigure();

            // The caller owns the path and disposes it, as Render does with its using block.
            return path;
        }


    }
}
