/*
 * Turns a base image, prompts and sampling settings into one img2img request to a local Stable
 * Diffusion web UI server, then saves the returned images as PNG files in a chosen folder and
 * outputs their paths and a text summary. SolveInstance reads the twenty inputs by position, picks
 * ControlNet tables by the version input, and builds an anonymous object. That object can carry
 * ControlNet arguments under alwayson_scripts and inpaint mask settings, and is serialized with
 * Newtonsoft.Json and posted with HttpWebRequest. The value-list handlers registered in the
 * constructor fill wired value lists so that each selected integer is the index the solve step
 * uses in its parallel lists. The context-menu handlers only set private fields that the next
 * solve reads, and each one expires the solution.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grasshopper.GUI.Canvas;
using Rhino;
using GalneTix.Functions;
using GalneTix.Utils;
using System.Threading.Tasks;
using GalneTix.Properties;
using System.Text;

namespace GalneTix.AIComps
{
    /// <summary>
    /// Grasshopper component whose menu settings live in instance fields that persist between
    /// solves, while every input value is read again on each solve.
    /// </summary>
    public class AIimgToimgV3Component : GH_Component
    {
        /// <summary>
        /// Set once Dispose(bool) has run, so the cleanup inside it happens at most once.
        /// </summary>
        bool disposedValue;

        /// <summary>
        /// Sent only in the ControlNet v1.1 argument block as low_vram and pixel_perfect. The
        /// constructor sets low VRAM to false, so its initializer value never reaches a request.
        /// </summary>
        private bool _lowVramEnabled = true;
        private bool _pixelPerfectEnabled = true;

        /// <summary>
        /// Sampling schedule choice. The three click handlers leave exactly one flag true, and the
        /// request resolves them in the order Automatic, then Uniform, otherwise Karras.
        /// </summary>
        private bool _automaticEnabled = true;
        private bool _uniformEnabled = false;
        private bool _karrasEnabled = false;

        /// <summary>
        /// When true, the request sends inpainting_mask_invert = 1, otherwise 0. It only matters
        /// when a mask image is sent.
        /// </summary>
        private bool _inpaintNotMasked = false;
        /// <summary>
        /// Masked-content choice, mapped at request time to inpainting_fill: Fill 0, Latent noise
        /// 2, Latent nothing 3, and 1 when all three are false. Turning one on clears the other
        /// two, but turning one off can leave all three false, for example Fill on then clicked
        /// again gives 1.
        /// </summary>
        private bool _fillEnabled = true;
        private bool _latentNoiseEnabled = false;
        private bool _latentNothingEnabled = false;
        /// <summary>
        /// Kept in 0-64 by MaskBlurChanged and sent as mask_blur, mask_blur_x and mask_blur_y
        /// alike.
        /// </summary>
        private int _maskBlur = 4;
        /// <summary>
        /// Kept in 0-256 by MaskPaddingChanged and sent as inpaint_full_res_padding.
        /// </summary>
        private int _maskPadding = 32;

        /// <summary>
        /// Replaced by a new monitor at the start of each run, disposed in that run's finally
        /// block, and disposed again in Dispose if still set.
        /// </summary>
        private SDProgressMonitor progressMonitor = null;


        /// <summary>
        /// The position in this list becomes the integer output of the version value list.
        /// SolveInstance treats 0 as v1.0 and any other value as v1.1, while the mode handlers
        /// react only to 0 or 1.
        /// </summary>
        List<string> keysCNvers = new List<string>
        {
         "CN v1.0",
         "CN v1.1.X",
        };

        // Version 1.0.X
        List<string> keysCN0mode = new List<string>{
            "T2IBasic",
            "T2ICN-canny",
            "T2ICN-depth",
            "T2ICN-depth_leres",
            "T2ICN-hed",
            "T2ICN-mlsd",
            "T2ICN-normal_map",
            "T2ICN-openpose",
            "T2ICN-openpose_hand",
            "T2ICN-scribble",
            "T2ICN-fake_scribble",
            "T2ICN-segment",
        };
        // Version 1.1.X
        List<string> keysCN1mode = new List<string>{
            "I2I Basic",
            "I2I CN_canny",
            "I2I CN_canny_invert (from white bg & black line)",
            "I2I CN_mlsd",
            "I2I CN_mlsd_invert (from white bg & black line)",
            "I2I CN_lineart_standard (from white bg & black line)",
            "I2I CN_lineart_invert (from white bg & black line)",
            "I2I CN_lineart_realistic",
            "I2I CN_lineart_coarse",
            "I2I CN_lineart_anime_denoise",
            "I2I CN_lineart_anime",
            "I2I CN_softedge_pidinet",
            "I2I CN_softedge_teed",
            "I2I CN_softedge_pidisafe",
            "I2I CN_softedge_hedsafe",
            "I2I CN_softedge_hed",
            "I2I CN_scribble_pidinet",
            "I2I CN_scribble_invert (from white bg & black line)",
            "I2I CN_scribble_xdog",
            "I2I CN_scribble_hed",
            "I2I CN_depth_midas",
            "I2I CN_depth_zoe",
            "I2I CN_depth_leres++",
            "I2I CN_depth_leres",
            "I2I CN_depth_hand_refiner",
            "I2I CN_depth_anything",
            "I2I CN_seg_ofade20k",
            "I2I CN_seg_ufade20k",
            "I2I CN_seg_ofcoco",
            "I2I CN_seg_anime_face",
            "I2I CN_inpaint_only",
            "I2I CN_inpaint_only+lama",
            "I2I CN_inpaint_global_harmonious",
            "I2I CN_instruct_P2P",
            "I2I CN_openpose_full",
            "I2I CN_openpose_hand",
            "I2I CN_openpose_faceonly",
            "I2I CN_openpose_face",
            "I2I CN_openpose",
            "I2I CN_dw_openpose_full",
            "I2I CN_densepose_parula (black bg & blue torso)",
            "I2I CN_densepose (pruple bg & purple torso)",
            "I2I CN_animal_openpose",
            "I2I CN_shuffle",
            "I2I CN_normal_bae",
            "I2I CN_normal_midas",
            "I2I CN_normal_dsine",
            "I2I CN_recolor_luminance",
            "I2I CN_recolor_intensity",
            "I2I CN_tile_resample",
            "I2I CN_tile_colorfix+sharp",
            "I2I CN_tile_colorfix",
            "I2I CN_blur_gaussian",
        };

        /// <summary>
        /// Same order as the Smplr list in SolveInstance: the value list sends an index here, and
        /// that index picks sampler_name from Smplr. Reordering one list without the other sends a
        /// different sampler than the one shown.
        /// </summary>
        List<string> keysSampler = new List<string>
        {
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

        /// <summary>
        /// Labels shown in the Resize value list and printed in the info text. The request sends
        /// the ResizeMode label at the same index instead, so position 1 is shown as "Crop and
        /// Resize" but sent as "Scale to Fit (Inner Fit)".
        /// </summary>
        List<string> keysResize = new List<string>
        {
            "Just Resize",
            "Crop and Resize",
            "Resize and Fill",
        };

        /// <summary>
        /// Display labels for the CtrlMode value list. Their order matches controlMode in
        /// SolveInstance, which supplies the text actually sent.
        /// </summary>
        List<string> keysCtrlMode = new List<string>
        {
            "Balanced",
            "My prompt is more important",
            "ControlNet is more important",
        };

        /// <summary>
        /// Flipped by the matching menu click handlers, which open a page only on clicks that flip
        /// the flag to true.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;
        public bool myMenu_D = false;

        /// <summary>
        /// Registers six handlers on the same ParameterSourcesChanged event. Each handler filters
        /// by input side and index, so a wiring change reaches all six and at most the matching
        /// ones act. Both mode handlers watch input 1, and the version value decides which one
        /// fills the list.
        /// </summary>
        public AIimgToimgV3Component()
          : base("AIimgToimgV3_loc", "LA_AIimgToimgV3_loc",
              "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine for  AI generative art creations or even as render engine. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info. This component executes the Image to Image mode with/without ControlNet.\nby Alex Example",
              "Zallenia", "3.AI")

        {
            // Initialize CN v1.1.X values
            _lowVramEnabled = false;
            _pixelPerfectEnabled = true;

            // Add param source change event handlers
            Params.ParameterSourcesChanged += CNversParamSourcesChanged;
            Params.ParameterSourcesChanged += ModeCN1ParamSourcesChanged;
            Params.ParameterSourcesChanged += ModeCN0ParamSourcesChanged;
            Params.ParameterSourcesChanged += SamplerParamSourcesChanged;
            Params.ParameterSourcesChanged += CtrlModeParamSourcesChanged;
            Params.ParameterSourcesChanged += ResizeParamSourcesChanged;
        }

        /// <summary>
        /// CheckOnClick has already toggled Checked before Click fires, so reading Checked gives
        /// the new state. ExpireSolution(true) re-solves at once, which sends a new request if
        /// Start is still true.
        /// </summary>
        private void LowVramClicked(Object sender, EventArgs e)
        {
            _lowVramEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }
        /// <summary>
        /// Same pattern as LowVramClicked: the toggled Checked state is copied into the field, then
        /// the component re-solves.
        /// </summary>
        private void PixelPerfectClicked(Object sender, EventArgs e)
        {
            _pixelPerfectEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        /// <summary>
        /// When a value list is wired into input 0, its items are replaced with keysCNvers using
        /// values "0" and "1". The item whose name matches the old selection is reselected, and
        /// index 0 is used if none matches. For example, a list showing "CN v1.1.X" stays on index
        /// 1. SelectedItems[0] assumes the list had a selection.
        /// </summary>
        private void CNversParamSourcesChanged(Object sender, GH_ParamServerEventArgs eCNvers)
        {
            if (eCNvers.ParameterSide == GH_ParameterSide.Input && eCNvers.ParameterIndex == 0)
            {
                foreach (IGH_Param p in eCNvers.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList valList = p as GH_ValueList;
                        // The old selection name is captured before Clear, because clearing
                        // removes the item it comes from.
                        string selectedItem = valList.SelectedItems[0].Name;

                        valList.ListItems.Clear();
                        int selectedIndex = 0;
                        string convString = string.Empty;
                        for (int i = 0; i < keysCNvers.Count; i++)
                        {
                            convString = Convert.ToString(i);
                            valList.ListItems.Add(new GH_ValueListItem(keysCNvers[i], convString));
                            if (selectedItem == keysCNvers[i]) selectedIndex = i;
                        }
                        // Selection is set after the items are rebuilt, since SelectItem works on
                        // an index into the new ListItems.
                        valList.SelectItem(selectedIndex);
                        valList.ListMode = GH_ValueListMode.DropDown;
                        valList.NickName = "CN_version";
                        // Marks the list's data stale without forcing an immediate recompute from
                        // inside the wiring event.
                        valList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a value list wired into input 1 with the v1.0 mode names, but only when the
        /// version input currently reads 0. Before the version source has data, the loop finds
        /// nothing and the version counts as 0.
        /// </summary>
        private void ModeCN0ParamSourcesChanged(Object sender, GH_ParamServerEventArgs eCN0mode)
        {
            if (eCN0mode.ParameterSide == GH_ParameterSide.Input && eCN0mode.ParameterIndex == 1)
            {
                foreach (IGH_Param p in eCN0mode.Parameter.Sources)
                {
                    {
                        int targetNumber = 0;
                        // With no source on input 0 the version stays 0. CastTo is applied to
                        // every item, so the last one wins. The result picks whether the v1.0
                        // list or the v1.1 list fills the Mode value list.
                        if (Params.Input[0].SourceCount > 0)
                        foreach (IGH_Goo data in Params.Input[0].Sources[0].VolatileData.AllData(false))
                        {
                            data.CastTo(out targetNumber);
                        }
                        // Lists wired while the version is 1 are left to
                        // ModeCN1ParamSourcesChanged. Lists wired while it is any other value are
                        // left unchanged by both handlers.
                        if (p is GH_ValueList && targetNumber == 0)
                        {
                            GH_ValueList valList = p as GH_ValueList;
                            string selectedItem = valList.SelectedItems[0].Name;

                            valList.ListItems.Clear();
                            int selectedIndex = 0;
                            string convString = string.Empty;
                            for (int i = 0; i < keysCN0mode.Count; i++)
                            {
                                convString = Convert.ToString(i);
                                valList.ListItems.Add(new GH_ValueListItem(keysCN0mode[i], convString));
                                if (selectedItem == keysCN0mode[i]) selectedIndex = i;
                            }
                            valList.SelectItem(selectedIndex);
                            valList.ListMode = GH_ValueListMode.DropDown;
                            valList.NickName = "CN_v1.0 | Mode";
                            valList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of ModeCN0ParamSourcesChanged for version 1: same version lookup, but it
        /// fills the list with keysCN1mode. It runs only on a fresh wiring event, so changing the
        /// version later does not repopulate an already wired list.
        /// </summary>
        private void ModeCN1ParamSourcesChanged(Object sender, GH_ParamServerEventArgs eCN1mode)
        {
            if (eCN1mode.ParameterSide == GH_ParameterSide.Input && eCN1mode.ParameterIndex == 1)
            {
                foreach (IGH_Param p in eCN1mode.Parameter.Sources)
                {
                    {
                        int targetNumber = 0;
                        if (Params.Input[0].SourceCount > 0)
                        foreach (IGH_Goo data in Params.Input[0].Sources[0].VolatileData.AllData(false))
                        {
                            data.CastTo(out targetNumber);
                        }
                        // A version value of exactly 1 is required here, and that value comes from
                        // the last item cast in the loop above.
                        if (p is GH_ValueList && targetNumber == 1)
                        {
                            GH_ValueList valList = p as GH_ValueList;
                            string selectedItem = valList.SelectedItems[0].Name;

                            valList.ListItems.Clear();
                            int selectedIndex = 0;
                            string convString = string.Empty;
                            for (int i = 0; i < keysCN1mode.Count; i++)
                            {
                                convString = Convert.ToString(i);
                                valList.ListItems.Add(new GH_ValueListItem(keysCN1mode[i], convString));
                                if (selectedItem == keysCN1mode[i]) selectedIndex = i;
                            }
                            valList.SelectItem(selectedIndex);
                            valList.ListMode = GH_ValueListMode.DropDown;
                            valList.NickName = "CN_v1.1 | Mode";
                            valList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a value list wired into input 17 with the sampler names, keeping the previous
        /// selection by name where it still exists.
        /// </summary>
        private void SamplerParamSourcesChanged(Object sender, GH_ParamServerEventArgs eSamp)
        {
            if (eSamp.ParameterSide == GH_ParameterSide.Input && eSamp.ParameterIndex == 17)
            {
                foreach (IGH_Param p in eSamp.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList valList = p as GH_ValueList;
                        string selectedItem = valList.SelectedItems[0].Name;

                        valList.ListItems.Clear();
                        int selectedIndex = 0;
                        string convString = string.Empty;
                        for (int i = 0; i < keysSampler.Count; i++)
                        {
                            convString = Convert.ToString(i);
                            valList.ListItems.Add(new GH_ValueListItem(keysSampler[i], convString));
                            if (selectedItem == keysSampler[i]) selectedIndex = i;
                        }
                        valList.SelectItem(selectedIndex);
                        valList.ListMode = GH_ValueListMode.DropDown;
                        valList.NickName = "Samplers";
                        valList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a value list wired into input 14 with the control-mode labels. The index it
        /// outputs is used directly on controlMode at solve time.
        /// </summary>
        private void CtrlModeParamSourcesChanged(Object sender, GH_ParamServerEventArgs eCtrl)
        {
            if (eCtrl.ParameterSide == GH_ParameterSide.Input && eCtrl.ParameterIndex == 14)
            {
                foreach (IGH_Param p in eCtrl.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList valList = p as GH_ValueList;
                        string selectedItem = valList.SelectedItems[0].Name;

                        valList.ListItems.Clear();
                        int selectedIndex = 0;
                        string convString = string.Empty;
                        for (int i = 0; i < keysCtrlMode.Count; i++)
                        {
                            convString = Convert.ToString(i);
                            valList.ListItems.Add(new GH_ValueListItem(keysCtrlMode[i], convString));
                            if (selectedItem == keysCtrlMode[i]) selectedIndex = i;
                        }
                        valList.SelectItem(selectedIndex);
                        valList.ListMode = GH_ValueListMode.DropDown;
                        valList.NickName = "CtrlMode";
                        valList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a value list wired into input 15 with the resize labels. Its index is later used
        /// on both keysResize for the info text and ResizeMode for the request.
        /// </summary>
        private void ResizeParamSourcesChanged(Object sender, GH_ParamServerEventArgs eRes)
        {
            if (eRes.ParameterSide == GH_ParameterSide.Input && eRes.ParameterIndex == 15)
            {
                foreach (IGH_Param p in eRes.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList valList = p as GH_ValueList;
                        string selectedItem = valList.SelectedItems[0].Name;

                        valList.ListItems.Clear();
                        int selectedIndex = 0;
                        string convString = string.Empty;
                        for (int i = 0; i < keysResize.Count; i++)
                        {
                            convString = Convert.ToString(i);
                            valList.ListItems.Add(new GH_ValueListItem(keysResize[i], convString));
                            if (selectedItem == keysResize[i]) selectedIndex = i;
                        }
                        valList.SelectItem(selectedIndex);
                        valList.ListMode = GH_ValueListMode.DropDown;
                        valList.NickName = "Resize";
                        valList.ExpireSolution(false);
                    }
                }
            }




        }

        /// <summary>
        /// Returns the ControlNet version text or a short status message, and never throws because
        /// every failure ends in the catch. A file line of the form version_flag = 'vX.Y.Z' yields
        /// X.Y.Z. The result is only displayed in the info text.
        /// </summary>
        private string GetControlNetVersionFromFile()
        {
            try
            {
                string versionFilePath = GalneTix.Utils.SDwebuiGlobalPath.GetControlNetVersionPath();

                // Checked before File.Exists so an unset base path gives its own message instead
                // of a file-not-found one.
                if (string.IsNullOrEmpty(versionFilePath))
                {
                    return "Base path not set";
                }

                if (!File.Exists(versionFilePath))
                {
                    return "Version file not found";
                }

                string content = File.ReadAllText(versionFilePath);
                // Only single quotes and exactly three dot-separated number groups match, and the
                // first match in the file wins.
                var match = System.Text.RegularExpressions.Regex.Match(content, @"version_flag\s*=\s*'v(\d+\.\d+\.\d+)'");

                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                return "Version pattern not found";
            }
            catch (Exception ex)
            {
                // Read errors come back as text in the info output instead of stopping the run.
                return $"Error reading version: {ex.Message}";
            }
        }

        /// <summary>
        /// The order of registration fixes the input indices 0-19 used by every GetData call and by
        /// the handlers watching 0, 1, 14, 15 and 17. Inserting an input shifts all later indices.
        /// DirPath, Prompt, CtrlMode, Resize, Sampler and Start have no default, so the solve
        /// returns early until they get data.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // NEW CONTROL NET PARAMS

            pManager.AddIntegerParameter("CN version", "CNvers", "Select the ControlNET version. Remember that 'LaunchSDlocal' component should point at different Stable Diffusion folder according to the CN vesion selected and installed on your machine", GH_ParamAccess.item, 0);

            // The integer is an index into the mode names, model names and file tags for the
            // selected version. Index 0 means plain img2img without ControlNet.
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode to run", GH_ParamAccess.item, 0);

            // Minutes. The value is turned into milliseconds only when this input is wired; an
            // unwired input uses a fixed 10 minutes.
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);

            // The folder is created if missing, both when running and when only listing.
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            // With the empty default, a run fails when the Bitmap is built from the path and ends
            // in the solve's catch block.
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, "");
            // The mask is sent only when this input is wired and the path is not empty.
            pManager.AddTextParameter("MskImage Path", "MskIMG", "Source image path for modifying final image details", GH_ParamAccess.item, "");
            
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, "");

            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            // Passed straight through as cfg_scale.
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8);
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1);
            // Passed straight through as denoising_strength.
            pManager.AddNumberParameter("Denoise", "Denoise", "\uFEFFDetermines how little respect the algorithm should have for image's content. At 0, nothing will change, and at 1 you'll get an unrelated image. With values below 1.0, processing will take less steps than the Sampling Steps slider specifies.", GH_ParamAccess.item, 0);
            
            // Sent as width and height in the request body for every mode.
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);

            // Index 0-2 into controlMode; it is sent only in the v1.1 ControlNet arguments.
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Resize", "Resize", "Type of resizing modes", GH_ParamAccess.item);
            // Sent as batch_size. The number of saved files follows the images array the server
            // returns, not this value.
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            // Index 0-19 into Smplr.
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);

            // Text so that long values can be entered. It is parsed into a long in SolveInstance,
            // and an unwired input gives the random seed -1.
            pManager.AddTextParameter("Seed", "Seed", "Seed value to discretize the process settings (up to 10 digits)", GH_ParamAccess.item, "0");

            // False only lists the output folder; true sends the request and saves images on each
            // solve.
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);

            // Qui impostiamo tutti i parametri in modalità mutable off:
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                // Nicknames are locked because the value-list handlers rename wired lists and the
                // inputs are identified by position.
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// The output list holds PNG paths. After a run it lists every PNG in the folder; without a
        /// run the folder path comes first.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);

            //  Forziamo le uscite del component in modalità mutable false
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }
        /// <summary>
        /// Nickname editing is locked again before every solve, on top of the per-parameter locks
        /// set at registration.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        /// <summary>
        /// Called each time the context menu opens, so every item's check state is rebuilt from the
        /// fields. Disabled items serve as section headers. The three sampling-type items lack
        /// CheckOnClick, so their check marks change only when the menu is rebuilt after a click.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // ControlNET General Settings
            GH_DocumentObject.Menu_AppendItem(menu, "ControlNET general settings", null, Properties.Resources.controlnet_logo2_24);
            // The item just appended is the last one, so disabling it turns it into a header.
            menu.Items[menu.Items.Count - 1].Enabled = false;

            ToolStripMenuItem lowVramMenuItem = new ToolStripMenuItem("Low VRAM", null, LowVramClicked)
            {
                CheckOnClick = true,
                Checked = _lowVramEnabled
            };
            menu.Items.Add(lowVramMenuItem);

            ToolStripMenuItem pixelPerfectMenuItem = new ToolStripMenuItem("Pixel Perfect", null, PixelPerfectClicked)
            {
                CheckOnClick = true,
                Checked = _pixelPerfectEnabled
            };
            menu.Items.Add(pixelPerfectMenuItem);

            menu.Items.Add(new ToolStripSeparator());

            // Sampling Type Settings
            GH_DocumentObject.Menu_AppendItem(menu, "Sampling Type", null);
            menu.Items[menu.Items.Count - 1].Enabled = false;

            // Without CheckOnClick the menu does not toggle this item; AutomaticClicked sets the
            // fields and the next menu opening shows the check.
            ToolStripMenuItem automaticMenuItem = new ToolStripMenuItem("Automatic", null, AutomaticClicked)
            {
                Checked = _automaticEnabled
            };
            menu.Items.Add(automaticMenuItem);

            ToolStripMenuItem uniformMenuItem = new ToolStripMenuItem("Uniform", null, UniformClicked)
            {
                Checked = _uniformEnabled
            };
            menu.Items.Add(uniformMenuItem);

            ToolStripMenuItem karrasMenuItem = new ToolStripMenuItem("Karras", null, KarrasClicked)
            {
                Checked = _karrasEnabled
            };
            menu.Items.Add(karrasMenuItem);

            // Separator
            menu.Items.Add(new ToolStripSeparator());

            // WebUI Mask settings
            GH_DocumentObject.Menu_AppendItem(menu, "WebUI Mask settings", null, Properties.Resources.controlnet_logo2_24);
            menu.Items[menu.Items.Count - 1].Enabled = false;

            // CheckOnClick toggles the item before InpaintNotMaskedClicked copies its state.
            ToolStripMenuItem inpaintNotMaskedItem = new ToolStripMenuItem("Inpaint not masked", null, InpaintNotMaskedClicked)
            {
                CheckOnClick = true,
                Checked = _inpaintNotMasked
            };
            menu.Items.Add(inpaintNotMaskedItem);

            // FillClicked flips its own field rather than reading Checked, so the field and the
            // box agree only because both start from the same value.
            ToolStripMenuItem fillItem = new ToolStripMenuItem("Fill", null, FillClicked)
            {
                CheckOnClick = true,
                Checked = _fillEnabled
            };
            menu.Items.Add(fillItem);

            ToolStripMenuItem latentNoiseItem = new ToolStripMenuItem("Latent noise", null, LatentNoiseClicked)
            {
                CheckOnClick = true,
                Checked = _latentNoiseEnabled
            };
            menu.Items.Add(latentNoiseItem);

            ToolStripMenuItem latentNothingItem = new ToolStripMenuItem("Latent nothing", null, LatentNothingClicked)
            {
                CheckOnClick = true,
                Checked = _latentNothingEnabled
            };
            menu.Items.Add(latentNothingItem);


            // Separator
            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem maskBlurLabel = new ToolStripMenuItem("Mask Blur (0-64):");
            maskBlurLabel.Enabled = false;
            menu.Items.Add(maskBlurLabel);

            // Each keystroke fires TextChanged. Typing "12" first parses 1, then 12, and each
            // in-range value re-solves the component.
            ToolStripTextBox maskBlurInput = new ToolStripTextBox();
            maskBlurInput.Text = _maskBlur.ToString(); // Default value of 4
            maskBlurInput.TextChanged += MaskBlurChanged;
            maskBlurInput.Width = 20;
            menu.Items.Add(maskBlurInput);

            // Mask Padding Input
            ToolStripMenuItem maskPaddingLabel = new ToolStripMenuItem("Mask Padding (0-256):");
            maskPaddingLabel.Enabled = false;
            menu.Items.Add(maskPaddingLabel);

            // Same handling as the blur box but with the 0-256 range; text that does not parse or
            // is out of range is ignored.
            ToolStripTextBox maskPaddingInput = new ToolStripTextBox();
            maskPaddingInput.Text = _maskPadding.ToString(); // Default value of 32
            maskPaddingInput.TextChanged += MaskPaddingChanged;
            maskPaddingInput.Width = 20;
            menu.Items.Add(maskPaddingInput);

            // Separator
            menu.Items.Add(new ToolStripSeparator());

            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Resources.comps_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Resources.requirem_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Resources.AboutComp_icon1_24);
        }


        /// <summary>
        /// Sets low VRAM on and unchecks a sibling item labelled "False" in the same menu. Each
        /// item of the owner is cast to ToolStripMenuItem while searching.
        /// </summary>
        private void LowVramTrue_Clicked(object sender, EventArgs e)
        {
            _lowVramEnabled = true;
            foreach (var item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (((ToolStripMenuItem)item).Text == "False")
                    ((ToolStripMenuItem)item).Checked = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Mirror of LowVramTrue_Clicked: sets the flag off and unchecks a sibling labelled "True".
        /// </summary>
        private void LowVramFalse_Clicked(object sender, EventArgs e)
        {
            _lowVramEnabled = false;
            foreach (var item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (((ToolStripMenuItem)item).Text == "True")
                    ((ToolStripMenuItem)item).Checked = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Same true/false pairing as the low VRAM handlers, applied to the pixel-perfect flag.
        /// </summary>
        private void PixelPerfectTrue_Clicked(object sender, EventArgs e)
        {
            _pixelPerfectEnabled = true;
            foreach (var item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (((ToolStripMenuItem)item).Text == "False")
                    ((ToolStripMenuItem)item).Checked = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Sets pixel perfect off and unchecks the sibling labelled "True" before re-solving.
        /// </summary>
        private void PixelPerfectFalse_Clicked(object sender, EventArgs e)
        {
            _pixelPerfectEnabled = false;
            foreach (var item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (((ToolStripMenuItem)item).Text == "True")
                    ((ToolStripMenuItem)item).Checked = false;
            }
            ExpireSolution(true);
        }
        /// <summary>
        /// Sets the three sampling flags so that only Automatic is on, then re-solves.
        /// </summary>
        private void AutomaticClicked(Object sender, EventArgs e)
        {
            _automaticEnabled = true;
            _uniformEnabled = false;
            _karrasEnabled = false;
            ExpireSolution(true);
        }

        /// <summary>
        /// Sets the three sampling flags so that only Uniform is on, then re-solves.
        /// </summary>
        private void UniformClicked(Object sender, EventArgs e)
        {
            _automaticEnabled = false;
            _uniformEnabled = true;
            _karrasEnabled = false;
            ExpireSolution(true);
        }

        /// <summary>
        /// Sets the three sampling flags so that only Karras is on, then re-solves.
        /// </summary>
        private void KarrasClicked(Object sender, EventArgs e)
        {
            _automaticEnabled = false;
            _uniformEnabled = false;
            _karrasEnabled = true;
            ExpireSolution(true);
        }

        private void InpaintNotMaskedClicked(Object sender, EventArgs e)
        {
            _inpaintNotMasked = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        /// <summary>
        /// Toggles Fill. Turning it on clears the two latent options; turning it off leaves the
        /// others as they were, which can map to inpainting_fill 1.
        /// </summary>
        private void FillClicked(Object sender, EventArgs e)
        {
            _fillEnabled = !_fillEnabled;
            if (_fillEnabled)
            {
                _latentNoiseEnabled = false;
                _latentNothingEnabled = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Toggles Latent noise, clearing Fill and Latent nothing when it turns on, which makes
        /// inpainting_fill 2.
        /// </summary>
        private void LatentNoiseClicked(Object sender, EventArgs e)
        {
            _latentNoiseEnabled = !_latentNoiseEnabled;
            if (_latentNoiseEnabled)
            {
                _fillEnabled = false;
                _latentNothingEnabled = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Toggles Latent nothing, clearing the other two when it turns on, which makes
        /// inpainting_fill 3.
        /// </summary>
        private void LatentNothingClicked(Object sender, EventArgs e)
        {
            _latentNothingEnabled = !_latentNothingEnabled;
            if (_latentNothingEnabled)
            {
                _fillEnabled = false;
                _latentNoiseEnabled = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Accepts only integers from 0 to 64. Other text leaves _maskBlur at its last accepted
        /// value and does not re-solve.
        /// </summary>
        private void MaskBlurChanged(Object sender, EventArgs e)
        {
            int value;
            if (int.TryParse(((ToolStripTextBox)sender).Text, out value))
            {
                if (value >= 0 && value <= 64)
                {
                    _maskBlur = value;
                    ExpireSolution(true);
                }
            }
        }

        /// <summary>
        /// Accepts only integers from 0 to 256, re-solving on each accepted value.
        /// </summary>
        private void MaskPaddingChanged(Object sender, EventArgs e)
        {
            int value;
            if (int.TryParse(((ToolStripTextBox)sender).Text, out value))
            {
                if (value >= 0 && value <= 256)
                {
                    _maskPadding = value;
                    ExpireSolution(true);
                }
            }
        }

        /// <summary>
        /// The assignment inside the condition flips the flag and tests the new value, so the page
        /// opens only on clicks that set it to true.
        /// </summary>
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/atoolkit-research-project/");
            }
        }

        private void Menu_B_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }
        private void Menu_C_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }

        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/variation-mode-locally-via-grasshopper");
            }
        }

        /// <summary>
        /// Reads inputs in index order and returns early where a required GetData fails. It then
        /// picks the ControlNet tables, builds the URL, and either runs the request or lists the
        /// folder. Outputs are set at the end on both branches, including after a caught error.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            #region 001
            // Check and initialize local components's variables
            string baseUrlCN = string.Empty;
            // Defaults to 0, the v1.0 tables, when input 0 gives no data.
            int currentSelectionCN = 0;

            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect a value list component to \"Mode\" to autopopulate it.\n" + "Remember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(0, ref currentSelectionCN);
            }
            else
            {
                DA.GetData(0, ref currentSelectionCN);

                // Shared static flag: a version other than 1 clears it, and any other code reading
                // it sees the change.
                if (GalneTix.Utils.ListenMsgBox.CNmsgBox)
                {
                    if (currentSelectionCN != 1)
                    {
                        GalneTix.Utils.ListenMsgBox.CNmsgBox = false;
                    }
                }
            }
            #endregion

            #region 002
            // Check and initialize local components's variables
            int currentSelectionCN0 = 1;

            // Both branches read input 1; the unwired branch also adds a remark about connecting a
            // value list.
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect a value list component to \"Mode\" to autopopulate it.\n" + "Remember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(1, ref currentSelectionCN0);
            }
            else
            {
                DA.GetData(1, ref currentSelectionCN0);
            }
            #endregion

            #region 003
            // Check and initialize local components's variables
            int timeout = 10;
            // The input has a default of 10, so this returns early only when its data cannot be
            // read as an integer.
            if (!DA.GetData(2, ref timeout)) return;

            int timeoutMills;
            // Counts wires, not values: an unwired input with an edited persistent value still
            // gets 600000 ms.
            int varIsNull = Params.Input[2].SourceCount;

            if (varIsNull == 0)
            {
                timeoutMills = 600000;
            }
            else
            {
                // Minutes to milliseconds, for example 15 gives 15 × 60 × 1000 = 900000.
                timeoutMills = timeout * 60 * 1000;

            }
            #endregion

            #region 004
            // Check and initialize local components's variables
            string dirPath = "";
            // Without a folder path the solve stops here and the outputs keep their previous
            // values.
            if (!DA.GetData(3, ref dirPath)) return;
            #endregion

            #region 005
            // Check and initialize local components's variables
            string imgPath = "";
            // The default "" passes this check; the missing file shows up later when the image is
            // opened.
            if (!DA.GetData(4, ref imgPath)) return;
            #endregion

            #region 006
            // Check and initialize local components's variables
            string imgMskPath = "";

            if (Params.Input[5].SourceCount != 0 && imgMskPath != "")
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "MskIMG is...");
                DA.GetData(5, ref imgMskPath);
            }
            else
            {
                // The input is marked optional at runtime so an unwired mask does not block the
                // solve.
                Params.Input[5].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "MskIMG is optional");
                // Read in either branch; an unwired input leaves the path empty, which later means
                // no mask.
                DA.GetData(5, ref imgMskPath);
            }
            #endregion

            #region 007
            // Check and initialize local components's variables
            string promptP = "";
            if (!DA.GetData(6, ref promptP)) return;
            #endregion

            #region 008
            // Check and initialize local components's variables
            string promptN = "";
            if (!DA.GetData(7, ref promptN)) return;
            #endregion

            #region 09
            // Check and initialize local components's variables
            int steps = 10;
            if (!DA.GetData(8, ref steps)) return;
            #endregion

            #region 10
            // Check and initialize local components's variables
            double cfg = 8;
            if (!DA.GetData(9, ref cfg)) return;
            #endregion

            #region 011
            // Check and initialize local components's variables
            double w = 1.0;

            // The four branches only change the Optional flag and the remark. Every branch reads
            // Weight, and w stays 1.0 when nothing is read.
            if (currentSelectionCN0 == 0 && Params.Input[10].SourceCount != 0)
            {
                Params.Input[10].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight is not required");
                DA.GetData(10, ref w);
            }
            else if (currentSelectionCN0 == 0 && Params.Input[10].SourceCount == 0)
            {
                Params.Input[10].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "I2I Basic selected.\nNo Weight required");
                DA.GetData(10, ref w);
            }
            else if (currentSelectionCN0 != 0 && Params.Input[10].SourceCount == 0)
            {
                Params.Input[10].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight could be required.\nDefault=1");
                DA.GetData(10, ref w);
            }
            else
            {
                DA.GetData(10, ref w);
            }
            #endregion

            #region 012
            // Check and initialize local components's variables
            double dnz = 0.0;
            // Denoise defaults to 0 and is sent unchanged as denoising_strength.
            if (!DA.GetData(11, ref dnz)) return;
            #endregion

            #region 013
            // Check and initialize local components's variables
            int width = 512;
            // Width and height are passed to the server without range checks.
            if (!DA.GetData(12, ref width)) return;
            #endregion

            #region 014
            // Check and initialize local components's variables
            int height = 512;
            if (!DA.GetData(13, ref height)) return;
            #endregion

            #region 015
            // Check and initialize local components's variables
            int selectedCtrlMode = 0;
            // Out-of-range values make controlMode throw when the v1.1 ControlNet request or the
            // info text is built.
            if (!DA.GetData(14, ref selectedCtrlMode)) return;
            #endregion

            #region 016
            // Check and initialize local components's variables
            int selectedResizeMode = 0;
            if (!DA.GetData(15, ref selectedResizeMode)) return;
            #endregion

            #region 017
            // Check and initialize local components's variables
            int nImgs = 1;
            // nImgs goes into batch_size and the info text.
            if (!DA.GetData(16, ref nImgs)) return;
            #endregion

            #region 018
            // Check and initialize local components's variables
            int currentSelectionSmp = 0;
            // Used as the index into Smplr, so it must lie between 0 and 19.
            if (!DA.GetData(17, ref currentSelectionSmp)) return;
            #endregion

            #region 019
            // Check and initialize local components's variables
            string seedValue = "0";
            if (!DA.GetData(18, ref seedValue)) return;

            long seed;
            // Counts wires only: a seed typed into the input's persistent data without a wire
            // still gives -1.
            int lengthCheck = Params.Input[18].SourceCount;

            if (lengthCheck == 0 || string.IsNullOrEmpty(seedValue))
            {
                seed = -1;  // Use random seed when empty or no source
            }
            else if (!long.TryParse(seedValue, out seed))
            {
                // Text such as "12a" fails long.TryParse and stops the solve before any request;
                // "12345" gives seed 12345.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid seed number format");
                return;
            }
            #endregion

            #region 020
            // Check and initialize local components's variables
            bool status = false;
            // Start is required, so the solve stops here while it has no data.
            if (!DA.GetData(19, ref status)) return;
            #endregion

            #region 100
            // These defaults reach the outputs when the request branch fails before assigning
            // them.
            List<string> img_names = new List<string>();
            string img_infos = "Not yet run...";
            int inputCNver = currentSelectionCN;
            List<string> preN = new List<string>();
            List<string> preCN = new List<string>();
            List<string> preCN_mode = new List<string>();
            // Version 0 selects the v1.0 tables and any other value the v1.1 tables. preN (model),
            // preCN (preprocessor module) and preCN_mode (file tag) are parallel lists indexed by
            // the mode input, with index 0 as the basic entry. For example, v1.1 mode 20 gives
            // module depth_midas, the depth model, and tag dptM.
            switch (inputCNver)
            {
                case 0:
                    // CN v1.0
                    Message = "ControlNET v1.0";
                    // Position must match keysCN0mode: index 3 reuses the depth model with the
                    // depth_leres module, and 8 and 10 reuse their neighbour's model.
                    preN = new List<string>
                    {
                    "None",
                    "control_sd15_canny [fef5e48e]", // 1
                    "control_sd15_depth [fef5e48e]", // 2
                    "control_sd15_depth [fef5e48e]", // 3 leres

                    "control_sd15_hed [fef5e48e]", // 4

                    "control_sd15_mlsd [fef5e48e]", // 5

                    "control_sd15_normal [fef5e48e]", // 6

                    "control_sd15_openpose [fef5e48e]", // 7
                    "control_sd15_openpose [fef5e48e]", // 8

                    "control_sd15_scribble [fef5e48e]", // 9
                    "control_sd15_scribble [fef5e48e]", // 10

                    "control_sd15_seg [fef5e48e]", // 11
                    };

                    // Module names sent as "module"; the index comes from the mode input, so order
                    // must match preN.
                    preCN = new List<string>
                    {
                    "none",
                    "canny", // 1
                    "depth", // 2
                    "depth_leres", // 3 leres

                    "hed", // 4

                    "mlsd", // 5

                    "normal_map", // 6

                    "openpose", // 7
                    "openpose_hand", // 8

                    "scribble", // 9
                    "fake_scribble", // 10

                    "segmentation", // 11
                    };

                    // Short tags used only in output file names, such as "cny" for mode 1.
                    preCN_mode = new List<string>
                    {
                    "bsc", // 0
                    "cny", // 1
                    "dpt", // 2
                    "dptL", // 3
                    "hed", // 4
                    "mlsd", // 5
                    "nrm", // 6
                    "pse", // 7
                    "pseH", // 8
                    "scb", // 9
                    "Fscb", // 10
                    "seg", // 11
                    };

                    break;

                default:
                    // CN v1.1.X
                    Message = "ControlNET v1.X";
                    // Several modes share one model and differ only in the module; indices 47 and
                    // 48 send the model name "None".
                    preN = new List<string>
                    {
                    "None",
                    "control_v11p_sd15_canny [d14c016b]", // 1 - canny
                    "control_v11p_sd15_canny [d14c016b]", // 2
                    
                    "control_v11p_sd15_mlsd [aca30ff0]", // 3 - mlsd_std
                    "control_v11p_sd15_mlsd [aca30ff0]", // 4
                    
                    "control_v11p_sd15_lineart [43d4be0d]", // 5 - lineart_std
                    "control_v11p_sd15_lineart [43d4be0d]", // 6
                    "control_v11p_sd15_lineart [43d4be0d]", // 7 - lineart_real
                    "control_v11p_sd15_lineart [43d4be0d]", // 8 - lineart_coarse
                    "control_v11p_sd15s2_lineart_anime [3825e83e]", // 9 - lineart_anime_den
                    "control_v11p_sd15s2_lineart_anime [3825e83e]", // 10 - lineart_anime
                    
                    "control_v11p_sd15_softedge [a8575a2a]", // 11 - Edge_pidinet
                    "control_v11p_sd15_softedge [a8575a2a]", // 12 - Edge_teed
                    "control_v11p_sd15_softedge [a8575a2a]", // 13 - Edge_safe PnM
                    "control_v11p_sd15_softedge [a8575a2a]", // 14 - Edge_safe HnM
                    "control_v11p_sd15_softedge [a8575a2a]", // 15 - Edge_hed

                    "control_v11p_sd15_scribble [d4ba51ff]", // 16 - scribble_pid
                    "control_v11p_sd15_scribble [d4ba51ff]", // 17
                    "control_v11p_sd15_scribble [d4ba51ff]", // 18 - xdog_line
                    "control_v11p_sd15_scribble [d4ba51ff]", // 19 - scribble_hed

                    "control_v11f1p_sd15_depth [cfd03158]", // 20 - d_midas
                    "control_v11f1p_sd15_depth [cfd03158]", // 21 - d_zoe
                    "control_v11f1p_sd15_depth [cfd03158]", // 22 - d_lerEnh
                    "control_v11f1p_sd15_depth [cfd03158]", // 23 - d_ler
                    "control_v11f1p_sd15_depth [cfd03158]", // 24 - d_hand
                    "control_v11f1p_sd15_depth [cfd03158]", // 25 - d_anyLegacy

                    "control_v11p_sd15_seg [e1f51eb9]", // 26 - s_afd20kSem
                    "control_v11p_sd15_seg [e1f51eb9]", // 27 - s_afd20kRgb
                    "control_v11p_sd15_seg [e1f51eb9]", // 28 - s_cocoRgb
                    "control_v11p_sd15_seg [e1f51eb9]", // 29 - s_animeF

                    "control_v11p_sd15_inpaint [ebff9138]", // 30 - inpaint
                    "control_v11p_sd15_inpaint [ebff9138]", // 31 - inpaint_Lama
                    "control_v11p_sd15_inpaint [ebff9138]", // 32 - inpaint_global_har
                    "control_v11e_sd15_ip2p [c4bb465c]", // 33 - Ip2p

                    "control_v11p_sd15_openpose [cab727d4]", // 34 - openP_full
                    "control_v11p_sd15_openpose [cab727d4]", // 35 - openP_handOn
                    "control_v11p_sd15_openpose [cab727d4]", // 36 - openP_faceOn
                    "control_v11p_sd15_openpose [cab727d4]", // 37 - openP_face
                    "control_v11p_sd15_openpose [cab727d4]", // 38 - openP
                    "control_v11p_sd15_openpose [cab727d4]", // 39 - dwP
                    "control_v11p_sd15_openpose [cab727d4]", // 40 - Dposeparula
                    "control_v11p_sd15_openpose [cab727d4]", // 41 - Dpose
                    "control_v11p_sd15_openpose [cab727d4]", // 42 - animeP

                    "control_v11e_sd15_shuffle [526bfdae]", // 43 - shuffle

                    "control_v11p_sd15_normalbae [316696f1]", // 44 - normalB
                    "control_v11p_sd15_normalbae [316696f1]", // 45 - normalM
                    "control_v11p_sd15_normalbae [316696f1]", // 46 - normalD

                    "None", // 47 - recolor_luminance (no model)
                    "None", // 48 - recolor_intensity (no model)

                    "control_v11f1e_sd15_tile [a371b31b]", // 49 - tileResample
                    "control_v11f1e_sd15_tile [a371b31b]", // 50 - tileCxSh
                    "control_v11f1e_sd15_tile [a371b31b]", // 51 - tileCx
                    "control_v11f1e_sd15_tile [a371b31b]", // 52 - tileBlur
                    };
                    // The same "invert (from white bg & black line)" module appears under canny,
                    // mlsd, lineart and scribble models; the model at the same index tells them
                    // apart.
                    preCN = new List<string>
                    {
                    "none",
                    "canny", // 1 - Cny
                    "invert (from white bg & black line)", // 2 - CnyWB
                    
                    "mlsd", // 3 - mlsd_std
                    "invert (from white bg & black line)", // 4 - mlsd_wb
                    
                    "lineart_standard (from white bg & black line)", // 5 - lineart_std
                    "invert (from white bg & black line)", // 6
                    "lineart_realistic", // 7
                    "lineart_coarse", // 8
                    "lineart_anime_denoise", // 9
                    "lineart_anime", // 10

                    "softedge_pidinet", // 11 - sde_Pidinet
                    "softedge_teed", // 12 - sde_Teed
                    "softedge_pidisafe", // 13 - sde_PidiF
                    "softedge_hedsafe", // 14 - sde_hedF
                    "softedge_hed", // 15 - sde_hed

                    "scribble_pidinet", // 16 - scribble_pid
                    "invert (from white bg & black line)", // 17
                    "scribble_xdog", // 18 - xdog_line
                    "scribble_hed", // 19 - scribble_hed

                    "depth_midas", // 20 - depth_midas 
                    "depth_zoe", // 21 - depth_zoe
                    "depth_leres++", // 22 
                    "depth_leres", // 23 - depth_leres
                    "depth_hand_refiner", // 24 - depth_hand_ref
                    "depth_anything", // 25 - depth_anythLegacy

                    "seg_ofade20k", // 26 - seg_ofade20k
                    "seg_ufade20k", // 27 - seg_ufade20k
                    "seg_ofcoco", // 28 - seg_ofcoco
                    "seg_anime_face", // 29 - seg_animeF

                    "inpaint_only", // 30 - inpaint
                    "inpaint_only+lama", // 31 - inpaint_Lama
                    "inpaint_global_harmonious", // 32 - inpaint_global_har
                    "none", // 33 - Ip2p

                    "openpose_full", // 34 - openpose_full
                    "openpose_hand", // 35 - openpose_handOn
                    "openpose_faceonly", // 36 - openpose_faceOn
                    "openpose_face", // 37 - openpose_face
                    "openpose", // 38 - openpose
                    "dw_openpose_full", // 39 - dw_openpose_full

                    "densepose_parula (black bg & blue torso)", // 40 - densepose_1
                    "densepose (pruple bg & purple torso)", // 41 - densepose_2

                    "animal_openpose", // 42 - animal_openpose
                    "shuffle", // 43 - shuffle

                    "normal_bae", // 44 - normal_bae
                    "normal_midas", // 45 - normal_midas
                    "normal_dsine", // 46 - normal_dsine

                    "recolor_luminance", // 47 - recolor_luminance
                    "recolor_intensity", // 48 - recolor_intensity

                    "tile_resample", // 49
                    "tile_colorfix+sharp", // 50
                    "tile_colorfix", // 51
                    "blur_gaussian", // 52
                    };
                    // File-name tags. Indices 34 and 38 both give "pse", so those two modes
                    // produce the same name pattern.
                    preCN_mode = new List<string>
                    {
                    "bsc", // 0
                    "cny", // 1 - Cny
                    "cnyWB", // 2
                    
                    "mlsd", // 3 - mlsd_std
                    "mlsdWB", // 4
                    
                    "lartS", // 5 - lineart_std
                    "lartWB", // 6
                    "lartR", // 7
                    "lartC", // 8
                    "lartAD", // 9
                    "lartA", // 10

                    "softPN", // 11 - Edge_pidinet
                    "softT", // 12 - Edge_teed
                    "softPS", // 13 - Edge_safe PnM
                    "softHS", // 14 - Edge_safe HnM
                    "softH", // 15 - Edge_hed

                    "scbP", // 16 - scribble_pid
                    "scbWB", // 17
                    "scbX", // 18 - xdog
                    "scbH", // 19 - scribble_hed

                    "dptM", // 20 - d_midas
                    "dptZ", // 21 - d_zoe
                    "dptLL", // 22 - d_lerEnh
                    "dptL", // 23 - d_ler
                    "dptH", // 24 - d_hand
                    "dptA", // 25 - d_anyLegacy

                    "segOA", // 26 - s_afd20kSem
                    "segUA", // 27 - s_afd20kRgb
                    "segOC", // 28 - s_cocoRgb
                    "segAF", // 29 - s_animeF

                    "inptO", // 30 - inpaint
                    "inptOL", // 31 - inpaint_L
                    "inptH", // 32 - inpaint_global_har
                    "ip2p", // 33 - Ip2p

                    "pse", // 34 - openP_full
                    "pseH", // 35 - openP_handOn
                    "pseFO", // 36 - openP_faceOn
                    "pseF", // 37 - openP_face
                    "pse", // 38 - openP
                    "pseFU", // 39 - dwP
                    "pseBB", // 40 - Dposeparula
                    "psePP", // 41 - Dpose
                    "pseA", // 42 - animeP

                    "shff", // 43 - shuffle

                    "nrmB", // 44 - normalB
                    "nrmM", // 45 - normalM
                    "nrmD", // 46 - normalD

                    "recL", // 47 - recolor_luminance
                    "recI", // 48 - recolor_intence

                    "tilR", // 49 - tileResample
                    "tilCxS", // 50 - tileCxSh
                    "tilCx", // 51 - tileCx
                    "tilG", // 52 - tileBlur
                    };
                    break;
            }
            string I2I_CN = "";
            // Prefix for file names: mode 0 writes "I2I-...", every other mode "I2I_CN-...".
            if (currentSelectionCN0 == 0 )
            {
                I2I_CN = "I2I";
            }
            else
            {
                I2I_CN = "I2I_CN";
            }

            #endregion

            #region 101
            // Labels actually sent as resize_mode, matched by index to keysResize, whose different
            // wording appears in the value list and the info text.
            List<string> ResizeMode = new List<string>
            {
                    "Just Resize",
                    "Scale to Fit (Inner Fit)",
                    "Envelope (Outer Fit)",
            };
            // Sent as control_mode in the v1.1 ControlNet arguments and printed in the info text.
            List<string> controlMode = new List<string>
            {
                    "Balanced",
                    "My prompt is more important",
                    "ControlNet is more important",
            };
            // Must keep the same order as keysSampler, since the value list's index selects from
            // here.
            List<string> Smplr = new List<string>
            {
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
            #endregion

            #region 02
            // The server address and port come from static ListenIPport values read at each solve.
            string webuiIPaddress = ListenIPport.IPaddress;
            string webuiPORT = ListenIPport.CustPort;
            baseUrlCN = $"http://{webuiIPaddress}:{webuiPORT}";
            // Add additional commands according to the selected mode
            string url = "";
            // Both branches use the same img2img endpoint; ControlNet is switched on through
            // alwayson_scripts in the body, not through the URL.
            if (currentSelectionCN0 != 0)
            {
                url = $"{baseUrlCN}/sdapi/v1/img2img";
            }
            else if (currentSelectionCN0 == 0)
            {
                url = $"{baseUrlCN}/sdapi/v1/img2img";
            }
              
            #endregion

            #region 03
            // Check if component is running
            if (status)
            {
                // Execute task
                try
                {
                    // Preliminary check!
                    string baseUrl = $"http://{webuiIPaddress}:{webuiPORT}";
                    // A new monitor for each run. StartMonitoring runs on the thread pool without
                    // being awaited, so it works alongside the blocking request below until the
                    // finally block disposes it.
                    progressMonitor = new SDProgressMonitor(baseUrl);

                    //Start monitoring on a separate task
                    Task.Run(async () => await progressMonitor.StartMonitoring());

                    string requestJson = "";



                    // Execute task
                    byte[] data;

                    HttpWebRequest req;

                    // Any nonzero mode builds ControlNet arguments; mode 0 takes the plain img2img
                    // path further down.
                    if (currentSelectionCN0 != 0)
                    {
                        // ControlNet I2I
                        string imgBase64 = "";
                        // Throws when the path is empty or not an image; the outer catch turns
                        // that into a runtime error.
                        Bitmap imgT = new Bitmap(imgPath);
                        Dictionary<string, Dictionary<string, object>> CNdictionary = new Dictionary<string, Dictionary<string, object>>();
                        Dictionary<string, object> CNsettings = new Dictionary<string, object>();

                        // v1.0 arguments use the keys input_image, lowvram (fixed true) and
                        // guessmode with fixed thresholds 100 and 200. The v1.1 branch uses
                        // enabled, input and low_vram from the menu, global thresholds,
                        // control_mode and pixel_perfect.
                        if (inputCNver == 0)
                        {
                            imgBase64 = CustomFX.ToBase64String(imgT, System.Drawing.Imaging.ImageFormat.Png);
                            CNsettings.Add("args", new List<Dictionary<string, object>>() {
                            new Dictionary<string, object>{
                            { "input_image", imgBase64 },
                            { "mask", "" },
                            { "module", preCN[currentSelectionCN0] },
                            { "model", preN[currentSelectionCN0] },
                            { "weight", w },
                            { "resize_mode", ResizeMode[selectedResizeMode]},
                            { "lowvram", true },
                            { "processor_res", 512 },
                            { "threshold_a", 100 },
                            { "threshold_b", 200 },
                            { "guidance", 1 },
                            { "guidance_start", 0.0 },
                            { "guidance_end", 1.0 },
                            { "guessmode", false },
                             }
                            });
                        }
                        else
                        {
                            // CN v1.1.X
                            using (var ms = new MemoryStream())
                            {
                                // v1.1 encodes the image as PNG into a MemoryStream and takes its
                                // bytes as base64.
                                imgT.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                var imageBytes = ms.ToArray();
                                var base64String = Convert.ToBase64String(imageBytes);
                                imgBase64 = base64String;
                            }

                            CNsettings.Add("args", new List<Dictionary<string, object>>() {
                            new Dictionary<string, object>{
                            { "enabled", true },
                            { "input", imgBase64 },
                            { "module", preCN[currentSelectionCN0] },
                            { "model", preN[currentSelectionCN0] },
                            { "weight", w },
                            { "resize_mode", ResizeMode[selectedResizeMode]},
                            { "low_vram", _lowVramEnabled },
                            { "processor_res", 512 },
                            { "pulid_mode", "Fidelity" },
                            { "threshold_a", GalneTix.Utils.CN_GlobalThresholdSettings.ThresholdA },
                            { "threshold_b", GalneTix.Utils.CN_GlobalThresholdSettings.ThresholdB },
                            { "guidance_start", 0.0 },
                            { "guidance_end", 1.0 },
                            { "input_mode", "simple" },
                            { "control_mode", controlMode[selectedCtrlMode] },
                            { "pixel_perfect", _pixelPerfectEnabled }
                            }
                            });

                        }

                        // The bitmap is released once its base64 text exists, before the request
                        // is sent.
                        imgT.Dispose();
                        // The script key is "ControlNet" for version 1 and "controlnet" for any
                        // other version.
                        if (inputCNver == 1)
                        {
                            CNdictionary.Add("ControlNet", CNsettings);
                        }
                        else
                        {
                            CNdictionary.Add("controlnet", CNsettings);
                        }

                        // The mask is sent only when input 5 is wired and the path is non-empty;
                        // otherwise the next branch builds a body without mask fields.
                        if (Params.Input[5].SourceCount != 0 && imgMskPath != "")
                        {
                            Bitmap imgM = new Bitmap(imgMskPath);
                            string imgBase64M = CustomFX.ToBase64String(imgM, System.Drawing.Imaging.ImageFormat.Png);
                            imgM.Dispose();
                            // An anonymous object whose property names become the JSON keys, so
                            // renaming a property changes what the server receives. Nested
                            // dictionaries serialize as JSON objects.
                            var body = new
                            {
                                prompt = promptP,
                                negative_prompt = promptN,
                                seed = seed,
                                sampler_name = Smplr[currentSelectionSmp],
                                steps = steps,
                                cfg_scale = cfg,
                                width = width,
                                height = height,
                                restore_faces = true,
                                batch_size = nImgs,

                                mask_blur_x = _maskBlur,
                                mask_blur_y = _maskBlur,
                                mask_blur = _maskBlur,
                                inpaint_full_res_padding = _maskPadding,
                                sampler_schedule_type = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras",

                                init_images =
                                new string[] {
                                    imgBase64

                                 },
                                mask = imgBase64M,
                                inpainting_fill = _fillEnabled ? 0 : _latentNoiseEnabled ? 2 : _latentNothingEnabled ? 3 : 1,
                                inpainting_full_res = false,
                                inpainting_mask_invert = _inpaintNotMasked ? 1 : 0,

                                denoising_strength = dnz,
                                save_images = false,
                                alwayson_scripts =
                                CNdictionary,
                            };
                            requestJson = JsonConvert.SerializeObject(body);
                        }
                        else
                        {
                            // Without a mask, inpainting_fill is fixed at 1 and the mask blur,
                            // padding and invert keys are left out.
                            var body = new
                            {
                                prompt = promptP,
                                negative_prompt = promptN,
                                seed = seed,
                                sampler_name = Smplr[currentSelectionSmp],
                                steps = steps,
                                cfg_scale = cfg,
                                width = width,
                                height = height,
                                restore_faces = true,
                                batch_size = nImgs,

                                sampler_schedule_type = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras",


                                init_images =
                                new string[] {
                                    imgBase64

                                 },
                                inpainting_fill = 1,
                                inpainting_full_res = false,

                                denoising_strength = dnz,
                                save_images = false,
                                alwayson_scripts =
                                CNdictionary,
                            };
                            requestJson = JsonConvert.SerializeObject(body);
                        }
                    }
                    else
                    {
                        // I2I Basic
                        Bitmap imgB = new Bitmap(imgPath);
                        // The plain path sends image_cfg_scale 1.5 and no alwayson_scripts, so no
                        // ControlNet unit is applied.
                        string imgBase64B = CustomFX.ToBase64String(imgB, System.Drawing.Imaging.ImageFormat.Png);
                        imgB.Dispose();
                        string imgBase64MB = "";

                        if (Params.Input[5].SourceCount != 0 && imgMskPath != "")
                        {
                            Bitmap imgMB = new Bitmap(imgMskPath);
                            imgBase64MB = CustomFX.ToBase64String(imgMB, System.Drawing.Imaging.ImageFormat.Png);
                            imgMB.Dispose();
                            // Plain img2img with the mask: same mask keys and masked-content
                            // mapping as the ControlNet body.
                            var body = new
                            {
                                prompt = promptP,
                                negative_prompt = promptN,
                                seed = seed,
                                sampler_name = Smplr[currentSelectionSmp],
                                steps = steps,
                                cfg_scale = cfg,
                                width = width,
                                height = height,
                                image_cfg_scale = 1.5,
                                restore_faces = true,
                                batch_size = nImgs,

                                mask_blur_x = _maskBlur,
                                mask_blur_y = _maskBlur,
                                mask_blur = _maskBlur,
                                inpaint_full_res_padding = _maskPadding,
                                sampler_schedule_type = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras",

                                init_images =
                                new string[] {
                                    imgBase64B
                                 },
                                mask = imgBase64MB,
                                inpainting_fill = _fillEnabled ? 0 : _latentNoiseEnabled ? 2 : _latentNothingEnabled ? 3 : 1,
                                inpainting_full_res = false,
                                inpainting_mask_invert = _inpaintNotMasked ? 1 : 0,

                                denoising_strength = dnz,
                            };
                            requestJson = JsonConvert.SerializeObject(body);
                        }
                        else
                        {
                            // Plain img2img without a mask: inpainting_fill 1 and none of the mask
                            // keys.
                            var body = new
                            {
                                prompt = promptP,
                                negative_prompt = promptN,
                                seed = seed,
                                sampler_name = Smplr[currentSelectionSmp],
                                steps = steps,
                                cfg_scale = cfg,
                                width = width,
                                height = height,
                                image_cfg_scale = 1.5,
                                restore_faces = true,
                                batch_size = nImgs,

                                sampler_schedule_type = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras",

                                init_images =
                                new string[] {
                                    imgBase64B
                                 },
                                inpainting_fill = 1,
                                inpainting_full_res = false,

                                denoising_strength = dnz,
                            };
                            requestJson = JsonConvert.SerializeObject(body);
                        }
                    }

                    // The request body is encoded as UTF-8, so non-ASCII characters in prompts
                    // reach the server intact. ContentLength is taken from this byte array, so it
                    // must be set after encoding.
                    data = System.Text.Encoding.UTF8.GetBytes(requestJson);

                    // The URL was built before status was checked, so it holds the same address
                    // the monitor uses.
                    req = (HttpWebRequest)WebRequest.Create(url);
                    // HttpWebRequest applies this limit to GetRequestStream and GetResponse; going
                    // past it throws a WebException that the outer catch reports.
                    req.Timeout = timeoutMills;

                    req.KeepAlive = true;
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    // Taken from the UTF-8 byte count, which can be larger than the string length
                    // for non-ASCII prompts.
                    req.ContentLength = data.Length;
                    using (Stream stream = req.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    // Wait the request answer then elaborate the processed data send by the Stable Diffusion process ##################################
                    HttpWebResponse response1 = (HttpWebResponse)req.GetResponse();
                    // The whole response body is read into memory before parsing.
                    var result = new StreamReader(response1.GetResponseStream()).ReadToEnd();

                    // Parsed as a dynamic JObject: images is an array of base64 strings, and info
                    // is a JSON text held as a string.
                    dynamic sdoutput = JsonConvert.DeserializeObject(result);


                    dynamic sdimg = sdoutput.images;
                    dynamic sdparam = sdoutput.parameters;

                    string parameters;
                    // Errors here only replace the info text with a short fallback; the images are
                    // still saved.
                    try
                    {
                        dynamic sdinfo = sdoutput.info;

                        var sdinfoJSON = JsonConvert.SerializeObject(sdinfo);
                        // Serializing the info token and reading it back yields its text as a .NET
                        // string, so Contains and Regex can run on it.
                        string sdinfo2 = JsonConvert.DeserializeObject(sdinfoJSON); // questa seconda trasformazione serve per aggirare un errore

                        // Extract relevant information from the info parameter
                        string model = "";
                        string modelHash = "";
                        string seedNr = "";
                        string controlNetVer = "";

                        // Get ControlNet version from file
                        string controlNetVersion = GetControlNetVersionFromFile();

                        // When the info text has no "infotexts", seed, model and version stay
                        // empty in the summary.
                        if (sdinfo2.Contains("infotexts"))
                        {
                            // Extract seed from infotexts
                            var seedMatch = System.Text.RegularExpressions.Regex.Match(sdinfo2, @"Seed:\s*(\d+)");
                            if (seedMatch.Success)
                            {
                                seedNr = seedMatch.Groups[1].Value.Trim();
                            }

                            // Extract model info from infotexts
                            var modelMatch = System.Text.RegularExpressions.Regex.Match(sdinfo2, @"Model hash:\s*([^,]+),\s*Model:\s*([^,\s]+)");
                            if (modelMatch.Success)
                            {
                                modelHash = modelMatch.Groups[1].Value.Trim();
                                model = modelMatch.Groups[2].Value.Trim();
                            }

                            // Extract ControlNet version from infotexts
                            var versionMatch = System.Text.RegularExpressions.Regex.Match(sdinfo2, @"Version:\s*([^,\s""]+)");
                            if (versionMatch.Success)
                            {
                                controlNetVer = versionMatch.Groups[1].Value.Trim();
                            }
                        }

                        // Create formatted parameter string
                        var currentDateTime = DateTime.Now;
                        // Summary lines in a fixed order, joined later with "\n" and written into
                        // each image and the Info output.
                        List<string> infoLines = new List<string>
                        {
                            $"Datetime: {currentDateTime:dd/MM/yyyy HH:mm:ss}",
                            $"IP address: {webuiIPaddress}:{webuiPORT}",
                            $"Timeout: {timeout} mins",
                            "",
                            $"Prompt: {promptP}",
                            "",
                            $"Negative Prompt: {promptN}",
                            "",
                            $"ATk Process: {(currentSelectionCN0 == 0 ? "I2I Basic" : $"CN v{(inputCNver == 0 ? "1.0" : "1.X.X")}")}"
                        };

                        // Aggiungi informazioni sulla versione ControlNet se necessario
                        if (currentSelectionCN0 != 0)
                        {
                            // The extra ControlNet lines appear only in ControlNet modes. The mode
                            // label is taken by index from the version's keys list.
                            infoLines.AddRange(new[] {
                                $"ControlNet version: {controlNetVersion}",
                                $"ATk CN Mode: {(inputCNver == 0 ? keysCN0mode : keysCN1mode)[currentSelectionCN0]}",
                                $"Preprocess: {preCN[currentSelectionCN0]}",
                                $"Preprocess Model: {preN[currentSelectionCN0]}",
                                $"Weight: {w}",
                                $"Control Mode: {controlMode[selectedCtrlMode]}"
                                 });
                        }

                        // Aggiungi parametri generali
                        infoLines.AddRange(new[] {
                            $"Steps: {steps}",
                            $"CFG scale: {cfg}",
                            $"Denoise strength: {dnz}",
                            $"Size: {width}x{height}",
                            $"N images: {nImgs}",
                            $"Resize Mode: {keysResize[selectedResizeMode]}",
                            $"Sampler: {Smplr[currentSelectionSmp]}",
                            $"Sampling type: {(_automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras")}",
                            $"Seed: {seedNr}"
                        });

                        // These lines depend only on the mask path being non-empty, while the
                        // request also needs input 5 to be wired.
                        if (!string.IsNullOrEmpty(imgMskPath))
                        {
                            infoLines.AddRange(new[] {
                               "",
                               $"Mask mode: {(_inpaintNotMasked ? "Inpaint not masked" : "Inpaint masked")}",
                               $"Masked content: {(_fillEnabled ? "Fill" : _latentNoiseEnabled ? "Latent noise" : _latentNothingEnabled ? "Latent nothing" : "Original")}",
                               $"Mask blur: {_maskBlur}",
                               $"Mask padding: {_maskPadding}",
                            });
                        }

                        // Aggiungi parametri del modello alla fine
                        infoLines.AddRange(new[] {
                            "",
                            $"Model hash: {modelHash}",
                            $"Model: {model}",
                            $"WebUI version: {controlNetVer}"
                        });

                        // The joined text is reused for each saved image's metadata and for the
                        // Info output.
                        parameters = string.Join("\n", infoLines);
                    }
                    catch (Exception exInfo)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error extracting info: " + exInfo.Message);
                        // Fallback summary when parsing fails, so the images still get a
                        // description.
                        parameters = $"Generated with Stable Diffusion\nPrompt: {promptP}\nTimestamp: {DateTime.Now}";
                    }

                    // Retrive some usefull infos to save as folder and file name
                    long unixTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();

                    // check if File Exists & Save the image ##########################################################################################################
                    if (!Directory.Exists(dirPath))
                    {
                        // Creates the folder, including missing parent folders, before the first
                        // image is saved.
                        Directory.CreateDirectory(dirPath);
                    }
                    // Saves one file per entry the server returns, whatever nImgs asked for.
                    for (int i = 0; sdimg.Count > i; i++)
                    {
                        
                        // The dynamic array element converts to a string holding base64 PNG data.
                        string outputBase64 = sdimg[i];

                        // Convert and save the Base64 string to a valid image format & Create a custom file name to avoid to visualize orderly projects ####################
                        Bitmap imageOut = CustomFX.Base64StringToBitmap(outputBase64);


                        // Add metadata, ImageDescription (ID 0x010E) ##########################################################################################################
                        System.Drawing.Imaging.PropertyItem itemComm = imageOut.PropertyItems[0];
                        // PropertyItem has no public constructor, so the first existing item of
                        // the decoded image is reused and rewritten as tag 0x010E with type 2, the
                        // TIFF ASCII type.
                        itemComm.Id = 0x010E;
                        itemComm.Type = 2;

                        string valueComm = parameters ;
                        // Encoding.ASCII turns each non-ASCII character into '?', and the appended
                        // "\0" ends the string as the ASCII tag type expects.
                        byte[] newValueCom = System.Text.Encoding.ASCII.GetBytes(valueComm + "\0");

                        itemComm.Value = newValueCom;
                        // Len has to match the new byte array or the stored value is cut or
                        // padded.
                        itemComm.Len = newValueCom.Length;
                        imageOut.SetPropertyItem(itemComm);
                        // Add metadata ########################################################################################################################################

                        string custFileName = $"{I2I_CN}-{preCN_mode[currentSelectionCN0]}_img_{unixTimestamp}_{i + 1}.png";
                        // Mode 0 gives names like "I2I-bsc_img_<seconds>_1.png", and v1.1 mode 20
                        // gives "I2I_CN-dptM_img_<seconds>_1.png". All images of one run share the
                        // timestamp and differ by the 1-based counter.
                        string dirPathFileName = Path.Combine(dirPath, custFileName);

                        // Written without compression settings, under the name built above.
                        imageOut.Save(dirPathFileName);
                    }

                    // check how many png files are present in the folder and so the number of iterations
                    string[] img_names1 = Directory.GetFiles(dirPath, "*.png");
                    // Lists every PNG in the folder, including files from earlier runs, not just
                    // this run's images.
                    img_names = img_names1.ToList();
                    // The summary becomes the Info output only when the whole request path
                    // succeeded.
                    img_infos = parameters;

                    //###########################################################
                }
                catch (Exception ex)
                {
                    // Catches every failure in the run, including file and network errors, under
                    // this one message prefix. The outputs then carry the defaults set before the
                    // run.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Progress monitoring error: " + ex.Message);
                }
                finally
                {
                    // Ensure progress monitor is disposed of
                    progressMonitor?.Dispose();
                }

            }
            else
            {
                // Read directory only, not any internal content of subfolders############################
                if (!string.IsNullOrEmpty(dirPath))
                {
                    // Check if the directory exists
                    if (!Directory.Exists(dirPath))
                    {
                        // Even when not running, a missing folder is created so that it can be
                        // listed.
                        Directory.CreateDirectory(dirPath);
                    }

                    // Add the folder itself
                    img_names.Add(dirPath);

                    // Get PNG files count for information
                    string[] pngFiles = Directory.GetFiles(dirPath, "*.png");
                    // The folder path comes first in the output, followed by any PNG files
                    // directly inside it; subfolders are not searched.
                    if (pngFiles.Length > 0)
                    {
                        img_names.AddRange(pngFiles);
                    }

                    // Add information about how many PNG files were found
                    img_infos = $"Directory ready at: {dirPath}\nNumber of existing PNG files: {pngFiles.Length}";
                }
                else
                {
                    // Reached when the path input holds an empty string, since a missing value
                    // already returned earlier.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Directory path is empty");
                    img_infos = "Please provide a valid directory path";
                }
            }

            #endregion

            #region 04
            // Set on both branches, and after a caught error, so downstream components always
            // receive a list and a text.
            DA.SetDataList(0, img_names);
            DA.SetData(1, img_infos);
            #endregion
        }

        /// <summary>
        /// Places the component in the third group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Resources.AIvar_icon1_24;

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it breaks existing
        /// definitions that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AB76B352-5C28-4B93-9BC8-51AC86D727D8");

        #region IDisposable Support
        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when called with true, and the flag
        /// stops a second run.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    progressMonitor?.Dispose();  // Clean up resources when component is disposed

                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs the managed cleanup and tells the garbage collector that no finalizer is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
