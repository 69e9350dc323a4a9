/*
 * Computes output width and height in pixels from a chosen aspect-ratio preset, a maximum pixel
 * size and an optional reference image, as a Grasshopper component. SolveInstance reads the four
 * optional inputs, falls back to the image's own size or to 512 for the pixel budget, and picks a
 * ratio by the preset's name: the source image, the active Rhino viewport, a custom value, or a
 * preset held by the shared AspectRatioManager. The chosen type and ratio are also written to
 * AspectRatioManager.GlobalARSettings, where other code can read them. A value list wired to the
 * FType input is rebuilt from the manager's frame types. A context-menu toggle switches MaxPx
 * between the longer and the shorter side.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using  Grasshopper.Kernel.Special;
using GalneTix.Utils;
using GalneTix.Properties;

namespace GalneTix.ImageComps
{
    /// <summary>
    /// Exposes three outputs (width, height, ratio), derived from the inputs and the
    /// useMaxDimension toggle.
    /// </summary>
    public class ARimgComponent : GH_Component
    {
        /// <summary>
        /// Shared singleton. SolveInstance and the value-list handler both index its FrameTypes, so
        /// the FType integer and the list item values refer to the same positions.
        /// </summary>
        private readonly AspectRatioManager arManager;
        /// <summary>
        /// When true, MaxPx sets the longer side of the result; when false, it sets the shorter
        /// side. The menu item flips it.
        /// </summary>
        private bool useMaxDimension = true;
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_D = false;      

        /// <summary>
        /// The subscription lets ARatioParamSourcesChanged refill any value list that is wired into
        /// the FType input.
        /// </summary>
        public ARimgComponent()
          : base("ARatioImg", "LA_ARatioImg",
              "Set quickly the image aspect ratio (AR). If no MaxPx and/or FType as input it takes source image features.\nRight click on this component for more info.\nby Alex Rivera",
              "Zallenia", "2.Image")
        {
            arManager = AspectRatioManager.Instance;

            Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(this.ARatioParamSourcesChanged);
        }

        /// <summary>
        /// SolveInstance reads these inputs by index (0 path, 1 MaxPx, 2 FType, 3 CustAR), and the
        /// sources handler watches index 2, so the order must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Image Path", "Path", "Provide the complete image file path for the size-reference.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Max Pixel", "MaxPx", "Set the max pixel size.\nIf not provided, uses max dimension of input image", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Frame Types", "FType", "Select the desidered post type.\nConnect a\"value list\" component as input will be autopopulate", GH_ParamAccess.item);
            pManager.AddNumberParameter("Custom AR", "CustAR", "If  FType is \"custom AR\", add the aspect ratio (AR).", GH_ParamAccess.item, 1.0);

            // Every input is optional, so the component still solves with nothing wired and relies
            // on the defaults and fallbacks in SolveInstance.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// The output order matches the SetData indices 0, 1 and 2 in SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter("Width", "Width", "Width of the image", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Height", "Height", "Height of the image", GH_ParamAccess.item);
            pManager.AddNumberParameter("Aspect Ratio", "AR", "Aspect Ratio of the image", GH_ParamAccess.item);

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Steps run in this order: read the image size, settle maxPixels, pick the frame type,
        /// compute the ratio, then derive width and height. Error branches return before any output
        /// is set, so the outputs stay empty.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Get input data
            string imagePath = string.Empty;
            // Default pixel budget, kept only when MaxPx is absent and no image is read. It is
            // also the fallback for a non-positive value.
            int maxPixels = 512;
            int fromFrame = 0;
            double customARatio = 1.0;

            DA.GetData(0, ref imagePath);
            // GetData returns false when an input is unconnected or empty. These flags, not the
            // values, decide which fallbacks apply.
            bool hasMaxPx = DA.GetData(1, ref maxPixels);
            bool hasFType = DA.GetData(2, ref fromFrame);
            bool hasCustomAR = DA.GetData(3, ref customARatio);

            try
            {
                //Handle image path
                int imageWidth = 0;
                int imageHeight = 0;
                bool hasImage = false;

                if (!string.IsNullOrEmpty(imagePath))
                {
                    if (!System.IO.File.Exists(imagePath))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Image file not found");
                    }
                    else
                    {
                        // The using block disposes the image right after its size is read, which
                        // releases the lock that Image.FromFile holds on the file.
                        using (Image img = Image.FromFile(imagePath))
                        {
                            imageWidth = img.Width;
                            imageHeight = img.Height;
                            hasImage = true;
                        }
                    }
                }

                // Handle MaxPx no input
                if (!hasMaxPx && hasImage)
                {
                    // Example: a 1920x1080 image gives maxPixels 1920 with the max toggle on, or
                    // 1080 with it off.
                    maxPixels = useMaxDimension ? Math.Max(imageWidth, imageHeight) : Math.Min(imageWidth, imageHeight);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Using {(useMaxDimension ? "maximum" : "minimum")} dimension from input image: {maxPixels}"
                    );
                }

                // Validate maxPixels
                if (maxPixels <= 0)
                {
                    // Catches a MaxPx input of zero or below, and a zero that comes from an
                    // image-derived size.
                    maxPixels = 512;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid MaxPx, using default value 512");
                }

                // Validate and set frame type
                if (!hasFType || fromFrame < 0 || fromFrame >= arManager.FrameTypes.Count)
                {
                    fromFrame = 0;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Using default Square format");
                }

                // The switch below matches this name against literal strings, so a frame type only
                // gets special handling if its text matches a case label exactly.
                string selectedPostType = arManager.FrameTypes[fromFrame];
                // Store the selected post type in global settings
                AspectRatioManager.GlobalARSettings.SelectedPostType = selectedPostType;
                AspectRatioManager.GlobalARSettings.IsViewportAR = false;

                // Calculate aspect ratio based on selected type
                double aspectRatio;

                // Every branch assigns aspectRatio or returns, which the dimension code after the
                // switch depends on.
                switch (selectedPostType)
                {
                    case "Same as source":
                        if (!hasImage)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                "Cannot use image aspect ratio without an input image");
                            return;
                        }
                        // Example: 1920/1080 gives about 1.78. The double cast avoids integer
                        // division.
                        aspectRatio = (double)imageWidth / imageHeight;
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Using source aspect ratio: {aspectRatio:F2}");
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = aspectRatio;
                        break;

                    // This uses the viewport's pixel size from the active Rhino document, not the
                    // image.
                    case "Viewport (active)":
                        var doc = Rhino.RhinoDoc.ActiveDoc;
                        if (doc?.Views?.ActiveView?.ActiveViewport == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active viewport found");
                            return;
                        }

                        var viewport = doc.Views.ActiveView.ActiveViewport;
                        var size = viewport.Size;

                        if (size.Width <= 0 || size.Height <= 0)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid viewport dimensions");
                            return;
                        }

                        aspectRatio = (double)size.Width / size.Height;

                        // Override max pixels with viewport max dimension if MaxPx not explicitly provided
                        if (!hasMaxPx)
                        {
                            // This overrides any maxPixels taken from the image earlier, because
                            // MaxPx was not given. Example: a 1200x800 viewport gives 1200 with
                            // the max toggle on.
                            maxPixels = useMaxDimension ? Math.Max(size.Width, size.Height) : Math.Min(size.Width, size.Height);
                        }
                        // Store viewport AR flag in global settings
                        AspectRatioManager.GlobalARSettings.SelectedPostType = "Viewport (active)";
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = aspectRatio;
                        // Only this branch sets the viewport flag; it is cleared before the
                        // switch.
                        AspectRatioManager.GlobalARSettings.IsViewportAR = true;

                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Using active viewport dimensions: {size.Width}x{size.Height} (AR: {aspectRatio:F2})");
                                               break;

                    // The escaped backslash makes this label the text Custom A\R, which must match
                    // the frame type name exactly.
                    case "Custom A\\R":
                        if (!hasCustomAR || customARatio <= 0)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                "Custom AR value is required and must be greater than 0");
                            return;
                        }
                        aspectRatio = customARatio;
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Using custom aspect ratio: {customARatio:F2}");
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = customARatio;
                        break;

                    default:
                        // The preset ratio comes from the manager by index. The integer fraction
                        // below is only used in the remark text.
                        aspectRatio = arManager.GetAspectRatio(fromFrame, 1.0);
                        arManager.GetAspectRatioFraction(aspectRatio, out int actualArW, out int actualArH);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Using {selectedPostType} aspect ratio: {actualArW}:{actualArH}");
                        AspectRatioManager.GlobalARSettings.SelectedAspectRatio = aspectRatio;
                        break;
                }

                // Calculate final dimensions
                int width, height;
                // With the max toggle on, the short side is rounded first and the long side is
                // then recomputed from it, so the pair tracks the ratio. Example: ratio 1.5 and
                // maxPixels 1001 give height round(667.33)=667, then width round(1000.5)=1000,
                // because Math.Round rounds halves to even. So width can end up one pixel below
                // maxPixels.
                if (aspectRatio >= 1) // Landscape or square
                {
                    if (useMaxDimension)
                    {
                        width = maxPixels;
                        height = (int)Math.Round(maxPixels / aspectRatio);
                        width = (int)Math.Round(height * aspectRatio);
                    }
                    else
                    {
                        // With the min toggle on, maxPixels is the short side. Example: ratio 1.5
                        // and 1000 give 1000 high by 1500 wide.
                        height = maxPixels;
                        width = (int)Math.Round(maxPixels * aspectRatio);
                    }
                }
                else // Portrait
                {
                    // Mirrors the landscape case with the axes swapped. Example: ratio 0.75 and
                    // 1000 give width 750, then height round(750/0.75)=1000.
                    if (useMaxDimension)
                    {
                        height = maxPixels;
                        width = (int)Math.Round(maxPixels * aspectRatio);
                        height = (int)Math.Round(width / aspectRatio);
                    }
                    else
                    {
                        width = maxPixels;
                        height = (int)Math.Round(maxPixels / aspectRatio);
                    }
                }

                // Set outputs
                DA.SetData(0, width);
                DA.SetData(1, height);
                DA.SetData(2, aspectRatio);

                // Add remark for dimension changes if using input image
                if (hasImage && (width != imageWidth || height != imageHeight))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Original dimensions: {imageWidth}x{imageHeight} → New dimensions: {width}x{height}"
                    );
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable image file, becomes an error message, and
                // the outputs stay unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Whenever the sources of input 2 change, each GH_ValueList among them is refilled with
        /// one item per frame type. Each item shows its display name and carries its index as the
        /// value. The previously selected item is kept if its name still exists; otherwise the list
        /// selects index 0.
        /// </summary>
        private void ARatioParamSourcesChanged(object sender, GH_ParamServerEventArgs eFtypes)
        {
            if (eFtypes.ParameterSide == GH_ParameterSide.Input && eFtypes.ParameterIndex == 2)
            {
                foreach (IGH_Param iGH_Param in eFtypes.Parameter.Sources)
                {
                    GH_ValueList gh_ValueList = iGH_Param as GH_ValueList;
                    if (gh_ValueList != null)
                    {
                        // The selected name is captured before Clear, because clearing removes the
                        // items it would be read from.
                        string selectedItem = gh_ValueList.SelectedItems?.Count > 0
                            ? gh_ValueList.SelectedItems[0].Name
                            : null;

                        gh_ValueList.ListItems.Clear();

                        int newIndex = 0; // Default a 0

                        // Create list items from FrameTypes and find new index
                        for (int i = 0; i < arManager.FrameTypes.Count; i++)
                        {
                            string displayName = arManager.GetDisplayName(i);
                            // The value is the index as text, which the integer FType input
                            // receives as the frame index.
                            gh_ValueList.ListItems.Add(new GH_ValueListItem(displayName, i.ToString()));

                            if (selectedItem == displayName)
                            {
                                newIndex = i;
                            }
                        }

                        gh_ValueList.SelectItem(newIndex);
                        gh_ValueList.ListMode = GH_ValueListMode.DropDown;
                        gh_ValueList.NickName = "A\\R";
                        // Expiring without recompute marks the list for update without forcing an
                        // immediate solve from inside the event.
                        gh_ValueList.ExpireSolution(false);

                    }
                }
            }
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // The checked state shows the current useMaxDimension value.
            Menu_AppendItem(menu, "MaxPx assigned to max W vs H",
            new EventHandler(this.Menu_MaxPxMode_Click), true, useMaxDimension);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", 
                new EventHandler(this.Menu_info_DoClick), Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info",
                new EventHandler(this.Menu_A_DoClick), Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About this component",
                new EventHandler(this.Menu_D_DoClick), Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// This flips the side that MaxPx controls and shows the mode under the component.
        /// ExpireSolution(true) re-solves at once, so the outputs update.
        /// </summary>
        private void Menu_MaxPxMode_Click(object sender, EventArgs e)
        {
            useMaxDimension = !useMaxDimension;
            Message = useMaxDimension ? "MaxPx assigned to max dimension" : "MaxPx assigned to min dimension";
            ExpireSolution(true);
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
        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            if (this.myMenu_D = !this.myMenu_D)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/ai-outpainting-locally-via-grasshopper/");
            }
        }

        /// <summary>
        /// The component nickname is locked again before every solve.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ARimgComp_icons1_24;
        /// <summary>
        /// Grasshopper uses this identifier to match saved components to this class, so it must
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("816B7E2F-3868-4AD3-B1E9-54F56111514E");
    }
}
