/*
 * Builds one ControlNet unit for text-to-image generation as a Grasshopper component. Three
 * value-list dropdowns feed the Mode, CtrlMode and Resize inputs; each dropdown posts the position
 * of the chosen label. SolveInstance uses those positions to pick the annotator, checkpoint and
 * text values from lists kept in the same order. It then reads the base image file as base64 PNG
 * bytes and packs everything into a CNParameters object on the single output. The Low VRAM and
 * Pixel Perfect flags live in fields set from the context menu, and each menu change reruns the
 * solution so the next package carries them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GalneTix.Properties;
using GalneTix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace GalneTix.AIComps
{
    public class CNunit : GH_Component
    {
        /// <summary>
        /// Holds the package most recently built by SolveInstance; each solve replaces it, so
        /// nothing in it carries over between solves.
        /// </summary>
        CNParameters parameters;

        /// <summary>
        /// The constructor body runs after these initializers and sets low VRAM back to false, so a
        /// new component starts with Low VRAM off and Pixel Perfect on.
        /// </summary>
        bool _lowVramEnabled = true;
        bool _pixelPerfectEnabled = true;


        /// <summary>
        /// Mode labels. A mode's position here is the integer the Mode input receives, and it
        /// indexes annotators, localPretrainedCheckpoints and modeCodes inside SolveInstance.
        /// All four lists hold 55 entries in the same order, so an entry added, removed or moved
        /// here must change at the same position in the other three. A mode outside 0 to 54 throws
        /// when those lists are indexed.
        /// </summary>
        List<string> keysCN1mode = new List<string> {
              "T2I CN_canny",
              "T2I CN_canny_invert (from white bg & black line)",
              "T2I CN_mlsd",
              "T2I CN_mlsd_invert (from white bg & black line)",
              "T2I CN_lineart_standard (from white bg & black line)",
              "T2I CN_lineart_invert (from white bg & black line)",
              "T2I CN_lineart_realistic",
              "T2I CN_lineart_coarse",
              "T2I CN_lineart_anime_denoise",
              "T2I CN_lineart_anime",
              "T2I CN_softedge_pidinet",
              "T2I CN_softedge_teed",
              "T2I CN_softedge_pidisafe",
              "T2I CN_softedge_hedsafe",
              "T2I CN_softedge_hed",
              "T2I CN_scribble_pidinet",
              "T2I CN_scribble_invert (from white bg & black line)",
              "T2I CN_scribble_xdog",
              "T2I CN_scribble_hed",
              "T2I CN_depth_midas",
              "T2I CN_depth_zoe",
              "T2I CN_depth_leres++",
              "T2I CN_depth_leres",
              "T2I CN_depth_hand_refiner",
              "T2I CN_depth_anything",
              "T2I CN_seg_ofade20k",
              "T2I CN_seg_ufade20k",
              "T2I CN_seg_ofcoco",
              "T2I CN_seg_anime_face",
              "T2I CN_ip-adapter-auto",
              "T2I CN_ip-adapter_clip_h",
              "T2I CN_ip-adapter_pulid",
              "T2I CN_ip-adapter_face_id_plus",
              "T2I CN_ip-adapter_face_id",
              "T2I CN_ip-adapter_clip_sdxl_plus_vith",
              "T2I CN_ip-adapter_clip_g",
              "T2I CN_openpose_full",
              "T2I CN_openpose_hand",
              "T2I CN_openpose_faceonly",
              "T2I CN_openpose_face",
              "T2I CN_openpose",
              "T2I CN_dw_openpose_full",
              "T2I CN_densepose_parula (black bg & blue torso)",
              "T2I CN_densepose (pruple bg & purple torso)",
              "T2I CN_animal_openpose",
              "T2I CN_shuffle",
              "T2I CN_normal_bae",
              "T2I CN_normal_midas",
              "T2I CN_normal_dsine",
              "T2I CN_recolor_luminance",
              "T2I CN_recolor_intensity",
              "T2I CN_tile_resample",
              "T2I CN_tile_colorfix+sharp",
              "T2I CN_tile_colorfix",
              "T2I CN_blur_gaussian"
            };

        /// <summary>
        /// Labels for the Resize dropdown. The posted index selects from a separate resizeMode list
        /// inside SolveInstance, not from this text: picking "Crop and Resize" (index 1) sends
        /// "Scale to Fit (Inner Fit)", and "Resize and Fill" (index 2) sends "Envelope (Outer
        /// Fit)". Only three positions exist, so keep both lists the same length.
        /// </summary>
        List<string> keysResize = new List<string>
            {
              "Just Resize",
              "Crop and Resize",
              "Resize and Fill"
            };

        /// <summary>
        /// Labels for the CtrlMode dropdown, in the same order and text as controlModes_A1111 in
        /// SolveInstance, so index i sends the label shown at position i.
        /// </summary>
        List<string> keysCtrlMode = new List<string>
            {
              "Balanced",
              "My prompt is more important",
              "ControlNet is more important"
            };

        // Models that support IP-Adapter advanced weighting
        private readonly HashSet<string> ipAdapterModels = new HashSet<string>
        {
            "T2I CN_ip-adapter-auto",
            "T2I CN_ip-adapter_clip_h",
            "T2I CN_ip-adapter_pulid",
            "T2I CN_ip-adapter_face_id_plus",
            "T2I CN_ip-adapter_face_id",
            "T2I CN_ip-adapter_clip_sdxl_plus_vith",
            "T2I CN_ip-adapter_clip_g"
        };


        /// <summary>
        /// The base call supplies the display name, nickname, description, tab and group under
        /// which the component appears.
        /// </summary>
        public CNunit() 
            : base("CN-Unit", "LA_CNunit_loc", "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine for  AI generative art creations or even as render engine. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info. This component executes the Text to Image mode with/without ControlNet.\nby Jordan Vale", "Zallenia", "3.AI")
        {
            // All three handlers listen to the same event and each filters by input index (0, 5 or
            // 6), so inputs must keep the order given in RegisterInputParams for the dropdowns to
            // attach to the right parameter.
            Params.ParameterSourcesChanged += ModeCN1ParamSourcesChanged;
            Params.ParameterSourcesChanged += CtrlModeParamSourcesChanged;
            Params.ParameterSourcesChanged += ResizeParamSourcesChanged;
            //initialize my vars
            _lowVramEnabled = false;
            _pixelPerfectEnabled = true;
        }

        /// <summary>
        /// With CheckOnClick set, the item flips its Checked state before Click fires, so Checked
        /// already holds the new value; expiring the solution makes SolveInstance write it into the
        /// next package.
        /// </summary>
        private void LowVramClicked(object sender, EventArgs e)
        {
            _lowVramEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same pattern as LowVramClicked, for the Pixel Perfect flag.
        /// </summary>
        private void PixelPerfectClicked(object sender, EventArgs e)
        {
            _pixelPerfectEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }


        /// <summary>
        /// When something is wired into the Mode input, rebuilds a connected value list so it
        /// offers every label in keysCN1mode, with item i posting the string form of i. The rebuild
        /// only happens when the first source currently outputs 1.
        /// </summary>
        private void ModeCN1ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN1mode)
        {
            if (eCN1mode.ParameterSide == GH_ParameterSide.Input && eCN1mode.ParameterIndex == 0)
            {

                // The inner read below looks at Sources[0] of input 0 on every pass, so each
                // source in this loop is tested against the first source's value.
                foreach (var source in eCN1mode.Parameter.Sources)
                {
                    int sourceNum = 0;
                    // If the first source holds several values, each cast overwrites sourceNum, so
                    // only the last one counts; a value that cannot be cast to int leaves the
                    // previous number.
                    foreach (var data in Params.Input[0].Sources[0].VolatileData.AllData(false))
                    {
                        data.CastTo(out sourceNum);
                    }
                    // Skips sources that are not value lists and lists whose current output is
                    // anything but 1, leaving those lists untouched.
                    if (source is GH_ValueList && sourceNum == 1)
                    {
                        GH_ValueList modeOP = source as GH_ValueList;

                        //store the old name
                        string oldSel = modeOP.SelectedItems[0].Name;

                        //populate the dropdown with correct values
                        modeOP.ListItems.Clear();

                        //find the index of the old modes spot in the new setup
                        int oldSelAdapting = 0;
                        // Each item's value is its position as text, for example "29" for "T2I
                        // CN_ip-adapter-auto"; the Mode input reads that text back as the integer
                        // that indexes the lists in SolveInstance.
                        string convert = string.Empty;
                        for (int i = 0; i < keysCN1mode.Count; i++)
                        {
                            convert = Convert.ToString(i);
                            modeOP.ListItems.Add(new GH_ValueListItem(keysCN1mode[i], convert));

                            // Finds the previously chosen label among the new items so the same
                            // mode stays selected after the rebuild; if the label is no longer
                            // present, selection falls back to index 0.
                            if (oldSel == keysCN1mode[i])
                            {
                                oldSelAdapting = i;
                            }
                        }

                        // Selection is restored by position after all items are added, because
                        // selecting before the list is full would point at a missing item.
                        modeOP.SelectItem(oldSelAdapting);
                        modeOP.ListMode = GH_ValueListMode.DropDown;
                        modeOP.NickName = "CN_v1.1 | Mode";
                        // Expires the value list without asking for a new solution here; the
                        // component recomputes when the list's new data reaches it.
                        modeOP.ExpireSolution(false);

                    }
                }
            }

        }

        /// <summary>
        /// Rebuilds any value list wired into input 5 (Control Mode) with the three keysCtrlMode
        /// labels, posting "0", "1" or "2". Unlike the Mode handler, it rebuilds every value-list
        /// source without checking its current output.
        /// </summary>
        private void CtrlModeParamSourcesChanged(object sender, GH_ParamServerEventArgs eCtrl)
        {

            if (eCtrl.ParameterSide == GH_ParameterSide.Input && eCtrl.ParameterIndex == 5)
            {
                foreach (var source in eCtrl.Parameter.Sources)
                {
                    if (source is GH_ValueList)
                    {
                        GH_ValueList ctrlMode = source as GH_ValueList;

                        //store the old name
                        string oldCtrl = ctrlMode.SelectedItems[0].Name;
                        //populate the dropdown with correct values
                        ctrlMode.ListItems.Clear();

                        //find the index of the old modes spot in the new setup
                        int oldContrAdapting = 0;
                        string convertCtrl = string.Empty;
                        // Item i posts i, which SolveInstance uses to pick the matching entry of
                        // controlModes_A1111.
                        for (int i = 0; i < keysCtrlMode.Count; i++)
                        {
                            convertCtrl = Convert.ToString(i);
                            ctrlMode.ListItems.Add(new GH_ValueListItem(keysCtrlMode[i], convertCtrl));


                            // Keeps the earlier selection by name; for example, a list showing
                            // "Balanced" stays on index 0 after the rebuild.
                            if (oldCtrl == keysCtrlMode[i])
                            {
                                oldContrAdapting = i;
                            }
                        }


                        // If the old label was not among the three, index 0 ("Balanced") is
                        // selected.
                        ctrlMode.SelectItem(oldContrAdapting);
                        ctrlMode.ListMode = GH_ValueListMode.DropDown;
                        ctrlMode.NickName = "CtrlMode";
                        ctrlMode.ExpireSolution(false);

                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild as the CtrlMode handler, for a value list on input 6 (Resize), using the
        /// three keysResize labels with values "0" to "2".
        /// </summary>
        private void ResizeParamSourcesChanged(object sender, GH_ParamServerEventArgs eRes)
        {

            if (eRes.ParameterSide == GH_ParameterSide.Input && eRes.ParameterIndex == 6)
            {
                foreach (var source in eRes.Parameter.Sources)
                {
                    if (source is GH_ValueList)
                    {
                        GH_ValueList resizeMode = source as GH_ValueList;

                        //store the old name
                        string oldRes = resizeMode.SelectedItems[0].Name;
                        //populate the dropdown with correct values
                        resizeMode.ListItems.Clear();

                        //find the index of the old modes spot in the new setup
                        int oldResAdapting = 0;
                        string convertRes = string.Empty;
                        for (int i = 0; i < keysResize.Count; i++)
                        {
                            convertRes = Convert.ToString(i);
                            resizeMode.ListItems.Add(new GH_ValueListItem(keysResize[i], convertRes));


                            if (oldRes == keysResize[i])
                            {
                                oldResAdapting = i;
                            }
                        }


                        resizeMode.SelectItem(oldResAdapting);
                        resizeMode.ListMode = GH_ValueListMode.DropDown;
                        resizeMode.NickName = "Resize";
                        resizeMode.ExpireSolution(false);

                    }
                }
            }
        }


        /// <summary>
        /// Reads ControlNet version from the actual extension files
        /// </summary>
        private string GetControlNetVersionFromFile()
        {
            // Every failure is returned as text rather than thrown, because the result goes
            // straight into the component's Message on each solve.
            try
            {
                // Get the control path to the ControlNet version file
                string controlPath = SDwebuiGlobalPath.GetControlNetVersionPath();
                
                // An empty path is reported before any file access, so File.Exists is never called
                // with an empty string.
                if (string.IsNullOrEmpty(controlPath))
                {
                    return "Base path not set";
                }

                var versionFile = controlPath;

                if (!System.IO.File.Exists(versionFile))
                {
                    return "Version file not found";
                }

                // Read the version.py file
                string versionContent = System.IO.File.ReadAllText(versionFile);
                
                // Extract version using regex
                var match = System.Text.RegularExpressions.Regex.Match(versionContent, @"version_flag\s*=\s*'v(\d+\.\d+\.\d+)'");
                
                // Group 1 holds only the digits after the leading "v"; for example, a line
                // version_flag = 'v1.2.3' gives "1.2.3". Spaces around "=" are allowed, but double
                // quotes or extra text inside the quotes do not match.
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
                
                return "Version pattern not found";
            }
            catch (Exception ex)
            {
                // Read errors, such as a locked file or missing permissions, come back as a
                // message string, which SolveInstance then shows after the "ControlNET v" prefix.
                return $"Error reading version: {ex.Message}";
            }
        }

        /// <summary>
        /// Registration order fixes the input indices used by the source-changed handlers and by
        /// SolveInstance: 0 Mode, 1 BaseIMG, 2 Weight, 3 Gstart, 4 Gend, 5 CtrlMode, 6 Resize, 7
        /// AdvSet.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Default 0 lets the component solve before a Mode list is connected; SolveInstance
            // treats 0 as the case with the fewest required inputs.
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode to run", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, "");
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Guidance Start", "Gstart", "Parameter that controls how much the image generation process follows the source image", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Guidance End", "Gend", "Parameter that controls how much the image generation process follows at the end of the prompt", GH_ParamAccess.item, 1.0);
            // Control Mode and Resize have no default, so they hold no data until something is
            // connected; SolveInstance stops early when Control Mode is empty.
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Resize", "Resize", "Type of resizing modes", GH_ParamAccess.item);
            pManager.AddGenericParameter("Advanced Settings", "AdvSet", "Advanced settings from components like IPadptSet", GH_ParamAccess.item);
            // Only the last registered input, Advanced Settings, is optional at registration;
            // SolveInstance changes the Optional flag of inputs 1 to 4 and 6 on each solve.
            Params.Input[Params.Input.Count - 1].Optional = true;


            // Locks every input nickname.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }

        }

        /// <summary>
        /// The single output carries the CNParameters package built in SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "ControlNET Out", "CNuOut", "ControlNET output params", GH_ParamAccess.item);
            pManager[0].MutableNickName = false;
        }



        /// <summary>
        /// Locks the component nickname again before each solve.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false; // Prevent renaming after placement
        }

        /// <summary>
        /// Adds a disabled header, two check items for the shared flags, a separator and four link
        /// items. The menu is built each time it opens, so the check marks always reflect the
        /// current field values.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {

            base.AppendAdditionalComponentMenuItems(menu);


            Menu_AppendItem(menu, "ControlNET general settings", null, Resources.controlnet_logo2_24);
            // Menu_AppendItem adds at the end, so the last item is the header just added;
            // disabling it keeps it as a label that cannot be clicked.
            menu.Items[(menu.Items.Count - 1)].Enabled = false;
            // Checked is read from the field when the menu opens, so the check mark matches the
            // state SolveInstance uses.
            ToolStripMenuItem LowVram = new ToolStripMenuItem("Low VRAM", null, LowVramClicked)
            {
                CheckOnClick = true,
                Checked = _lowVramEnabled, // ← set from our own field
            };
            menu.Items.Add(LowVram);

            ToolStripMenuItem pixelPerfect = new ToolStripMenuItem("Pixel Perfect", null, PixelPerfectClicked)
            {
                CheckOnClick = true,
                Checked = _pixelPerfectEnabled,  // ← set from our own field
            };
            menu.Items.Add(pixelPerfect);




            menu.Items.Add(new ToolStripSeparator());
            // Each link item goes through a toggle flag below, so a given item opens its page only
            // on alternate clicks.
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Resources.comps_logo1_24);
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Resources.requirem_logo1_24);
        }


        private void LowVramTrue_Clicked(object sender, EventArgs e)
        {
            // Set the lowVram flag to true (ON)
            _lowVramEnabled = true;
            // Uncheck the FALSE option
            foreach (ToolStripMenuItem it in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (it.Text == "False") it.Checked = false;
            }

            // Mark the component for recomputation so changes take effect
            ExpireSolution(true);
        }

        private void LowVramFalse_Clicked(object sender, EventArgs e)
        {
            // Set the lowVram flag to false (OFF)
            _lowVramEnabled = false;
            // Uncheck the TRUE option
            foreach (ToolStripMenuItem it in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (it.Text == "True") it.Checked = false;
            }


            // Mark the component for recomputation so changes take effect
            ExpireSolution(true);
        }

        private void PixelPerfectTrue_Clicked(object sender, EventArgs e)
        {
            // Set the pixel perfect flag to true (ON)
            _pixelPerfectEnabled = true;
            // Uncheck the FALSE option
            foreach (ToolStripMenuItem it in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (it.Text == "False") it.Checked = false;
            }
            // Mark the component for recomputation so changes take effect
            ExpireSolution(true);
        }

        private void PixelPerfectFalse_Clicked(object sender, EventArgs e)
        {
            _pixelPerfectEnabled = false;
            // Uncheck the TRUE option
            foreach (ToolStripMenuItem it in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (it.Text == "True") it.Checked = false;
            }


            // Mark the component for recomputation so changes take effect
            ExpireSolution(true);
        }


        /// <summary>
        /// Toggle flags for the link items. Each handler flips its flag and opens the page only
        /// when the flag becomes true: the first click opens it, the second does nothing, the third
        /// opens it again.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;
        /// <summary>
        /// The assignment inside the condition both flips the flag and tests the new value;
        /// Process.Start with a web address hands it to the system's default handler.
        /// </summary>
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {

            if (myMenu_info = !myMenu_info) System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");

        }

        private void Menu_A_DoClick(Object sender, EventArgs e)
        {

            if (myMenu_A = !myMenu_A) System.Diagnostics.Process.Start("https://devblog.example/blog/atoolkit-research-project/");

        }
        private void Menu_B_DoClick(Object sender, EventArgs e)
        {

            if (myMenu_B = !myMenu_B) System.Diagnostics.Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally");

        }
        private void Menu_C_DoClick(Object sender, EventArgs e)
        {

            if (myMenu_C = !myMenu_C) System.Diagnostics.Process.Start("https://devblog.example/blog/atk-v1-3-2-big-improvements/");

        }

        /// <summary>
        /// Reads the seven value inputs, sets Optional flags and remarks depending on whether Mode
        /// is 0, and then looks up the mode's annotator and checkpoint by index. It encodes the
        /// image and writes a CNParameters package to output 0, then checks the Advanced Settings
        /// input against the chosen mode. A Mode above 54, a Resize or CtrlMode above 2, or any
        /// negative index throws when the lists are indexed.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ---------------- Mode ----------------
            int mode = 1;
            // Both branches read Mode the same way; the only difference is the reminder shown when
            // nothing is connected, in which case the input's default of 0 is used.
            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                  "Connect a value list component to \"Mode\" to autopopulate it.\n" +
                                  "Remember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(0, ref mode);
            }
            else
            {
                DA.GetData(0, ref mode);
            }

            // ---------------- Base image ----------------
            string image = "";
            // Mode 0 makes BaseIMG optional. Any other mode with nothing connected marks it
            // required and adds an error, but still reads the input and continues.
            if (mode == 0)
            {
                Params.Input[1].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo BaseIMG required");
                DA.GetData(1, ref image);
            }
            else if (mode != 0 && Params.Input[1].SourceCount == 0)
            {
                // The Optional flag is set again on every solve, so it follows the current Mode
                // rather than the registration default.
                Params.Input[1].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BaseIMG is required!");
                DA.GetData(1, ref image);
            }
            else
            {
                DA.GetData(1, ref image);
            }

            // ---------------- Weight ----------------
            double weight = 1.0;
            // The Weight, Gstart, Gend and Resize blocks share one pattern: mode 0 marks the input
            // optional with a remark, a nonzero mode with no source marks it required with a
            // remark, and a connected input in a nonzero mode is read with no message. Every
            // branch reads the input, so the local default only survives when nothing is
            // connected.
            if (mode == 0 && Params.Input[2].SourceCount != 0)
            {
                Params.Input[2].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight is not required");
                DA.GetData(2, ref weight);
            }
            else if (mode == 0 && Params.Input[2].SourceCount == 0)
            {
                Params.Input[2].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Weight required");
                DA.GetData(2, ref weight);
            }
            else if (mode != 0 && Params.Input[2].SourceCount == 0)
            {
                // If nothing is connected, GetData returns the input's registered default (1.0 for
                // Weight), so the value still reaches the package.
                Params.Input[2].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight could be required.\nDefault=1");
                DA.GetData(2, ref weight);
            }
            else
            {
                DA.GetData(2, ref weight);
            }

            // ---------------- Guidance start ----------------
            double gStart = 0.0;
            if (mode == 0 && Params.Input[3].SourceCount != 0)
            {
                Params.Input[3].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gstart is not required");
                DA.GetData(3, ref gStart);
            }
            else if (mode == 0 && Params.Input[3].SourceCount == 0)
            {
                Params.Input[3].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Gstart required");
                DA.GetData(3, ref gStart);
            }
            else if (mode != 0 && Params.Input[3].SourceCount == 0)
            {
                Params.Input[3].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gstart could be required.\nDefault=0.0");
                DA.GetData(3, ref gStart);
            }
            else
            {
                DA.GetData(3, ref gStart);
            }

            // ---------------- Guidance end ----------------
            double gEnd = 1.0;
            if (mode == 0 && Params.Input[4].SourceCount != 0)
            {
                Params.Input[4].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gend is not required");
                DA.GetData(4, ref gEnd);
            }
            else if (mode == 0 && Params.Input[4].SourceCount == 0)
            {
                Params.Input[4].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Gend required");
                DA.GetData(4, ref gEnd);
            }
            else if (mode != 0 && Params.Input[4].SourceCount == 0)
            {
                Params.Input[4].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gend could be required.\nDefault=1.0");
                DA.GetData(4, ref gEnd);
            }
            else
            {
                DA.GetData(4, ref gEnd);
            }

            // ---------------- Control modes ----------------
            int controlMode = 0;
            // With no CtrlMode connected, GetData fails and the solve ends here with no output;
            // this is the only input whose absence stops the solve.
            if (!DA.GetData(5, ref controlMode)) return;

            // ---------------- Resize ----------------
            int resize = 0;
            // Resize has no registered default, so an unconnected Resize leaves resize at 0 and
            // the package gets "Just Resize".
            if (mode == 0 && Params.Input[6].SourceCount != 0)
            {
                Params.Input[6].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Resize is not required");
                DA.GetData(6, ref resize);
            }
            else if (mode == 0 && Params.Input[6].SourceCount == 0)
            {
                Params.Input[6].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Resize required");
                DA.GetData(6, ref resize);
            }
            else if (mode != 0 && Params.Input[6].SourceCount == 0)
            {
                Params.Input[6].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Resize could be required.\nDefault=1.0");
                DA.GetData(6, ref resize);
            }
            else
            {
                DA.GetData(6, ref resize);
            }

            // ---------------- Lists & dictionaries ----------------
            List<string> localPretrainedCheckpoints = new List<string>();
            List<string> modeCodes = new List<string>();
            List<string> annotators = new List<string>();

            // The version file is read on every solve, so the Message updates after ControlNet is
            // changed on disk without restarting.
            Message = string.Format("ControlNET v{0}", GetControlNetVersionFromFile());

            // Checkpoint names indexed by Mode, one per keysCN1mode label at the same position.
            // Several modes share one checkpoint; for example, positions 0 and 1 both use the
            // canny model. Positions 49 and 50 send "None".
            localPretrainedCheckpoints = new List<string> {
                    "control_v11p_sd15_canny [d14c016b]",
                    "control_v11p_sd15_canny [d14c016b]",
                    "control_v11p_sd15_mlsd [aca30ff0]",
                    "control_v11p_sd15_mlsd [aca30ff0]",
                    "control_v11p_sd15_lineart [43d4be0d]",
                    "control_v11p_sd15_lineart [43d4be0d]",
                    "control_v11p_sd15_lineart [43d4be0d]",
                    "control_v11p_sd15_lineart [43d4be0d]",
                    "control_v11p_sd15s2_lineart_anime [3825e83e]",
                    "control_v11p_sd15s2_lineart_anime [3825e83e]",
                    "control_v11p_sd15_softedge [a8575a2a]",
                    "control_v11p_sd15_softedge [a8575a2a]",
                    "control_v11p_sd15_softedge [a8575a2a]",
                    "control_v11p_sd15_softedge [a8575a2a]",
                    "control_v11p_sd15_softedge [a8575a2a]",
                    "control_v11p_sd15_scribble [d4ba51ff]",
                    "control_v11p_sd15_scribble [d4ba51ff]",
                    "control_v11p_sd15_scribble [d4ba51ff]",
                    "control_v11p_sd15_scribble [d4ba51ff]",
                    "control_v11f1p_sd15_depth [cfd03158]",
                    "control_v11f1p_sd15_depth [cfd03158]",
                    "control_v11f1p_sd15_depth [cfd03158]",
                    "control_v11f1p_sd15_depth [cfd03158]",
                    "control_v11f1p_sd15_depth [cfd03158]",
                    "control_v11f1p_sd15_depth [cfd03158]",
                    "control_v11p_sd15_seg [e1f51eb9]",
                    "control_v11p_sd15_seg [e1f51eb9]",
                    "control_v11p_sd15_seg [e1f51eb9]",
                    "control_v11p_sd15_seg [e1f51eb9]",
                    "ip-adapter-plus_sd15 [836b5c2e]",
                    "ip-adapter-plus_sd15 [836b5c2e]",
                    "ip-adapter-plus_sd15 [836b5c2e]",
                    "ip-adapter-plus-face_sd15 [7f7a633a]",
                    "ip-adapter-plus-face_sd15 [7f7a633a]",
                    "ip-adapter_sd15_vit-G [d3a31fee]",
                    "ip-adapter-plus_sd15 [836b5c2e]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11p_sd15_openpose [cab727d4]",
                    "control_v11e_sd15_shuffle [526bfdae]",
                    "control_v11p_sd15_normalbae [316696f1]",
                    "control_v11p_sd15_normalbae [316696f1]",
                    "control_v11p_sd15_normalbae [316696f1]",
                    "None",
                    "None",
                    "control_v11f1e_sd15_tile [a371b31b]",
                    "control_v11f1e_sd15_tile [a371b31b]",
                    "control_v11f1e_sd15_tile [a371b31b]",
                    "control_v11f1e_sd15_tile [a371b31b]"
                };

            // Annotator (preprocessor) names indexed by Mode, aligned with keysCN1mode. Several
            // modes share the same "invert (from white bg & black line)" annotator and differ only
            // in the checkpoint they pair with.
            annotators = new List<string> {
                    "canny",
                    "invert (from white bg & black line)",
                    "mlsd",
                    "invert (from white bg & black line)",
                    "lineart_standard (from white bg & black line)",
                    "invert (from white bg & black line)",
                    "lineart_realistic",
                    "lineart_coarse",
                    "lineart_anime_denoise",
                    "lineart_anime",
                    "softedge_pidinet",
                    "softedge_teed",
                    "softedge_pidisafe",
                    "softedge_hedsafe",
                    "softedge_hed",
                    "scribble_pidinet",
                    "invert (from white bg & black line)",
                    "scribble_xdog",
                    "scribble_hed",
                    "depth_midas",
                    "depth_zoe",
                    "depth_leres++",
                    "depth_leres",
                    "depth_hand_refiner",
                    "depth_anything",
                    "seg_ofade20k",
                    "seg_ufade20k",
                    "seg_ofcoco",
                    "seg_anime_face",
                    "ip-adapter-auto",
                    "ip-adapter_clip_h",
                    "ip-adapter_pulid",
                    "ip-adapter_face_id_plus",
                    "ip-adapter_face_id",
                    "ip-adapter_clip_sdxl_plus_vith",
                    "ip-adapter_clip_g",
                    "openpose_full",
                    "openpose_hand",
                    "openpose_faceonly",
                    "openpose_face",
                    "openpose",
                    "dw_openpose_full",
                    "densepose_parula (black bg & blue torso)",
                    "densepose (pruple bg & purple torso)",
                    "animal_openpose",
                    "shuffle",
                    "normal_bae",
                    "normal_midas",
                    "normal_dsine",
                    "recolor_luminance",
                    "recolor_intensity",
                    "tile_resample",
                    "tile_colorfix+sharp",
                    "tile_colorfix",
                    "blur_gaussian"
                };

            modeCodes = new List<string> {
                    "cny",
                    "cnyWB",
                    "mlsd",
                    "mlsdWB",
                    "lartS",
                    "lartWB",
                    "lartR",
                    "lartC",
                    "lartAD",
                    "lartA",
                    "softPN",
                    "softT",
                    "softPS",
                    "softHS",
                    "softH",
                    "scbP",
                    "scbWB",
                    "scbX",
                    "scbH",
                    "dptM",
                    "dptZ",
                    "dptLL",
                    "dptL",
                    "dptH",
                    "dptA",
                    "segOA",
                    "segUA",
                    "segOC",
                    "segAF",
                    "ipA",
                    "ipCh",
                    "ipPd",
                    "ipFplu",
                    "ipF",
                    "ipCXplu",
                    "ipCg",
                    "pse",
                    "pseH",
                    "pseFO",
                    "pseF",
                    "pse",
                    "pseFU",
                    "pseBB",
                    "psePP",
                    "pseA",
                    "shff",
                    "nrmB",
                    "nrmM",
                    "nrmD",
                    "recL",
                    "recI",
                    "tilR",
                    "tilCxS",
                    "tilCx",
                    "tilG"
                };


            // Text sent as resize_mode, chosen by the Resize index; see keysResize for how the
            // dropdown labels map onto these entries.
            List<string> resizeMode = new List<string> {
                    "Just Resize",
                    "Scale to Fit (Inner Fit)",
                    "Envelope (Outer Fit)"
                };

            // Mapping ControlMode to A1111 annotator mapping
            List<string> controlModes_A1111 = new List<string> {
                    "Balanced",
                    "My prompt is more important",
                    "ControlNet is more important"
                };

            List<string> samplingMethod = new List<string> {
            "DPM++ 2M",
            "DPM++ SDE",
            "DPM++ 2M SDE",
            "DPM++ 2M SDE Heun",
            "DPM++ 2S a",
            "DPM++ 3M SDE",
            "Euler a",
            "Euler",
            "LMS",
            "Heun",
            "DPM2",
            "DPM2 a",
            "DPM fast",
            "DPM adaptive",
            "Restart",
            "DDIM",
            "DDIM CFG++",
            "PLMS",
            "UniPC",
            "LCM"
        };

            // An empty path, as Mode 0 allows, leaves the image empty. Any other path must name an
            // image file that System.Drawing can open; otherwise the constructor throws.
            // Re-saving it as PNG means the package always carries PNG bytes, whatever the source
            // format.
            string converted_image = "";
            // An empty path, which Mode 0 allows, leaves the image string empty; the package still
            // gets built with no image.
            if (!string.IsNullOrEmpty(image))
            {
                // The Bitmap constructor loads the whole file and throws if the path is missing or
                // the file is not a readable image, which surfaces as a component error.
                Bitmap image0 = new Bitmap(image);//Grasshopper 64bit
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // Saving into memory and then calling ToArray captures the full encoded PNG
                    // before the stream is disposed at the end of the using block.
                    image0.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] byteImage = ms.ToArray();
                    string SigBase64 = Convert.ToBase64String(byteImage);        //convert from byte to base64 and return
                    converted_image = SigBase64;
                }
            }
            // Collects the per-unit settings by index lookup: with mode 19 the module is
            // "depth_midas" and the model is the depth checkpoint. The two flags come from the
            // menu fields, not from inputs.
            var args0 = new CNParameters.CNArgs
            {
                image = converted_image,
                module = annotators[mode],
                model = localPretrainedCheckpoints[mode],
                weight = weight,
                resize_mode = resizeMode[resize],
                low_vram = _lowVramEnabled, // <-- Always use our field
                guidance_start = gStart,
                guidance_end = gEnd,
                control_mode = controlModes_A1111[controlMode],
                pixel_perfect = _pixelPerfectEnabled

            };

            // Build CNParameters without advanced weighting
            parameters = new CNParameters
            {
                args = args0,
                originalImage = image,
                selectedMode = mode  // ← THIS LINE IS CRITICAL!
            };

            // Check for advanced weighting input (from IPadptSet)
            object additionalSettings = null;
            // Reads input 7 by name; if it is unconnected, GetData leaves additionalSettings null
            // and this block adds nothing.
            DA.GetData("Advanced Settings", ref additionalSettings);

            // Simple type checking
            if (additionalSettings != null)
            {
                // Values from a generic input arrive wrapped in GH_ObjectWrapper, so the payload
                // must be taken from its Value before testing its type.
                var wrapper = additionalSettings as GH_ObjectWrapper;
                if (wrapper != null)
                {
                    // Use the correct method for getting the value
                    var value = ((GH_Goo<object>)wrapper).Value;

                    // Only a CN_IPadptSettings payload is used; a different type passes silently
                    // with no message.
                    var settings = value as CN_IPadptSettings;
                    if (settings != null)
                    {
                        parameters.advancedSettings = settings;
                        // Copies the weighting list into the args only when it has at least one
                        // entry, so an empty list leaves advanced_weighting unset at this point.
                        if (settings.AdvancedWeighting != null && settings.AdvancedWeighting.Count > 0)
                        {
                            args0.advanced_weighting = settings.AdvancedWeighting;
                        }
                    }
                }
            }



            // Create new CNParameters, NOT modify existing one
            parameters = new CNParameters
            {
                args = args0,
                originalImage = image,
                selectedMode = mode  // ← Make sure this is still here!
            };


            // Whatever this check finds, the package is written before the IP-Adapter checks
            // below, so their messages do not block the output.
            if (parameters != null)
            {
                DA.SetData(0, parameters);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create valid CNParameters");
            }





            // Check IPadptSet settings (if connected) against the selected Mode
            string selectedModel = keysCN1mode[mode];

            // Reads the Advanced Settings input again to compare it with the selected mode. The
            // check uses the mode label, so ipAdapterModels must hold the exact text of those
            // labels (positions 29 to 35).
            object additionalSettingsTile = null;
            // GetData returns false when the input is empty, so an unconnected AdvSet falls
            // through to the else branch.
            if (DA.GetData("Advanced Settings", ref additionalSettingsTile) && additionalSettingsTile != null)
            {
                var wrapper = additionalSettingsTile as GH_ObjectWrapper;
                if (wrapper != null)
                {
                    var value = ((GH_Goo<object>)wrapper).Value;
                    var settings = value as CN_IPadptSettings;

                    if (settings != null)
                    {
                        // Check if selected model is actually an IP-Adapter model
                        if (!ipAdapterModels.Contains(selectedModel))
                        {
                            // Settings wired to a non-IP-Adapter mode raise an error. The
                            // weighting is not copied in that case.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                "IPAdptSet component detected into AdvSet but the selected Mode is not an IP-Adapter model.\n" +
                                "Please select an IP-Adapter model or remove the IPadptSet conmponent.");
                        }
                        else
                        {
                            // Model is IP-Adapter, settings are valid
                            args0.advanced_weighting = settings.AdvancedWeighting;
                        }
                    }
                }
            }
            else
            {
                // No IPAdapter settings connected
                if (ipAdapterModels.Contains(selectedModel))
                {
                    // An IP-Adapter mode with nothing usable on AdvSet gets only a warning. This
                    // branch runs only when AdvSet yields no data; a connected input holding
                    // another type passes with no message.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Selected model is IP-Adapter but no IPAdapter settings are connected.");
                }
            }




        }


        /// <summary>
        /// Places the component in the fourth group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.quarternary; }
        }


        /// <summary>
        /// Icon drawn on the toolbar and canvas, taken from the project resources.
        /// </summary>
        protected override Bitmap Icon => Resources.CNunit_icon1_24;

        /// <summary>
        /// Grasshopper matches saved components to this class by this identifier, so changing it
        /// breaks existing definitions that contain the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("6113CA58-EE44-44E0-8A85-DE9F1E555F04"); }
        }
    }
}
