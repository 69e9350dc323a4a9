/*
 * Turns Grasshopper inputs into one text-to-image request to a local Stable Diffusion web API,
 * optionally with a ControlNet unit driven by a base image, and saves the returned images as PNG
 * files. The five source-changed handlers refill any value list wired to the version, mode, resize
 * or sampler inputs, so each list item's value is its position in the matching key list.
 * SolveInstance then reads those integer positions and uses them to index parallel lookup lists
 * for the module, the model and the file-name tag. After a run it writes a settings summary into
 * each image's description tag and outputs every PNG path found in the target folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using GalneTix.Functions;


namespace GalneTix.Obsolete
{
    /// <summary>
    /// A Grasshopper component that builds a txt2img JSON payload for either ControlNet version,
    /// posts it, decodes the base64 images it gets back and saves them with an embedded text
    /// description.
    /// </summary>
    public class AItxtToimgV2Component_OBSOLETE : GH_Component
    {

        /// <summary>
        /// Labels for the CN version dropdown; an item's position (0 or 1) is the integer that
        /// CNvers receives, and SolveInstance treats 0 as v1.0 and any other value as v1.x.
        /// </summary>
        List<string> keysCNvers = new List<string> { "CN v1.0", "CN v1.1.X" };
        /// <summary>
        /// Dropdown labels for the Mode input when CNvers is 0; position i here must match position
        /// i in the v1.0 model, module and file-tag lists built in SolveInstance.
        /// </summary>
        List<string> keysCN0mode = new List<string> { "T2IBasic", "T2ICN-canny", "T2ICN-depth", "T2ICN-depth_leres", "T2ICN-hed", "T2ICN-mlsd", "T2ICN-normal_map", "T2ICN-openpose", "T2ICN-openpose_hand", "T2ICN-scribble", "T2ICN-fake_scribble", "T2ICN-segment" };
        /// <summary>
        /// Dropdown labels for the Mode input when CNvers is 1; each position must line up with the
        /// same index in the v1.x model, module and file-tag lists, because Mode is used directly
        /// as that index.
        /// </summary>
        List<string> keysCN1mode = new List<string> { "T2I Basic", "T2I CN_tile_resample", "T2I CN_tile_colorfix+sharp", "T2I CN_tile_colorfix", "T2I CN_blur_gaussian", "T2I CN_softedge_pidinet", "T2I CN_softedge_teed", "T2I CN_softedge_pidisafe", "T2I CN_softedge_hedsafe", "T2I CN_softedge_hed", "T2I CN_seg_ofade20k", "T2I CN_seg_ufade20k", "T2I CN_seg_ofcoco", "T2I CN_seg_anime_face", "T2I CN_scribble_pidinet", "T2I CN_scribble_invert (from white bg & black line)", "T2I CN_scribble_xdog", "T2I CN_scribble_hed", "T2I CN_recolor_luminance", "T2I CN_recolor_intensity", "T2I CN_openpose_full", "T2I CN_openpose_hand", "T2I CN_openpose_faceonly", "T2I CN_openpose_face", "T2I CN_openpose", "T2I CN_dw_openpose_full", "T2I CN_densepose_parula (black bg & blue torso)", "T2I CN_densepose (pruple bg & purple torso)", "T2I CN_animal_openpose", "T2I CN_normal_bae", "T2I CN_normal_midas", "T2I CN_normal_dsine", "T2I CN_mlsd", "T2I CN_mlsd_invert (from white bg & black line)", "T2I CN_lineart_standard (from white bg & black line)", "T2I CN_lineart_invert (from white bg & black line)", "T2I CN_lineart_realistic", "T2I CN_lineart_coarse", "T2I CN_lineart_anime_denoise", "T2I CN_lineart_anime", "T2I CN_depth_midas", "T2I CN_depth_zoe", "T2I CN_depth_leres++", "T2I CN_depth_leres", "T2I CN_depth_hand_refiner", "T2I CN_depth_anything", "T2I CN_canny", "T2I CN_canny_invert (from white bg & black line)", "T2I CN_shuffle" };
        /// <summary>
        /// Dropdown labels for the Sampler input, in the same order as samplerNames in
        /// SolveInstance, which turns the chosen index back into the sampler name sent in the
        /// request.
        /// </summary>
        List<string> keysSampler = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" };
        /// <summary>
        /// Dropdown labels for the Resize input; the info text shows keysResize[resize], while the
        /// request sends resizeNames[resize] at the same index.
        /// </summary>
        List<string> keysResize = new List<string> { "Just Resize", "Crop and Resize", "Resize and Fill" };
        /// <summary>
        /// Initializes a new instance of the TK_AItxtToimgV2Component class.
        /// </summary>
        public AItxtToimgV2Component_OBSOLETE()
          : base("AItxtToimgV2_loc", "LA_AItxtToimgV2_loc",
              "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine for " +
              " AI generative art creations or even as render engine. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info. This component executes the Text to Image mode with/without ControlNet.\nby Alex Doe",
              "Zallenia", "3.AI")
        {
            // All five handlers receive every source change on the component; each one filters on
            // input side and parameter index, so subscription order does not matter, except that
            // both Mode handlers react to input 1 and pick their list from the current CN version.
            Params.ParameterSourcesChanged += CNversParamSourcesChanged;
            Params.ParameterSourcesChanged += ModeCN1ParamSourcesChanged;
            Params.ParameterSourcesChanged += ModeCN0ParamSourcesChanged;
            Params.ParameterSourcesChanged += SamplerParamSourcesChanged;
            Params.ParameterSourcesChanged += ResizeParamSourcesChanged;
        }
        // SUPERCOLLEGAMENTI
        private void CNversParamSourcesChanged(object sender, GH_ParamServerEventArgs eCNvers)
        {
            // Ignore output-side changes and changes to any input other than index 0, the CN
            // version.
            if (eCNvers.ParameterSide != GH_ParameterSide.Input || eCNvers.ParameterIndex != 0) return;

            // More than one source can be wired in; every value list among them is rewritten the
            // same way.
            foreach (IGH_Param source in eCNvers.Parameter.Sources)
            {
                // Sources that are not value lists, such as number sliders or panels, are left
                // untouched.
                if (source is Grasshopper.Kernel.Special.GH_ValueList)
                {
                    Grasshopper.Kernel.Special.GH_ValueList sourceList = source as Grasshopper.Kernel.Special.GH_ValueList;
                    // The current selection is captured by label before the items are cleared, so
                    // after the list is rebuilt the same entry can be selected again.
                    string selectedValue = sourceList.SelectedItems[0].Name;

                    // Clearing and refilling the list means that, after wiring, the dropdown
                    // always holds exactly the labels of keysCNvers, whatever it held before.
                    sourceList.ListItems.Clear();
                    int selectedIndex = 0;
                    string string_numb = string.Empty;
                    for (int i = 0; i < keysCNvers.Count; i++)
                    {
                        // Each item's expression is its index as a string, so the component input
                        // receives 0 or 1 rather than the label text.
                        string_numb = Convert.ToString(i);

                        sourceList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(keysCNvers[i], string_numb));

                        // Labels are compared exactly; if the previous selection is not one of
                        // these labels, selectedIndex stays 0 and the first entry is selected.
                        if (selectedValue == keysCNvers[i])
                        {
                            selectedIndex = i;
                        }
                    }

                    // Selecting by index restores the earlier choice, for example a list that
                    // showed "CN v1.1.X" before rebuilding comes back with index 1 selected.
                    sourceList.SelectItem(selectedIndex);
                    // Shows the list as a dropdown and gives it a fixed nickname, so the wired
                    // list identifies which input it drives.
                    sourceList.ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.DropDown;
                    sourceList.NickName = "CN_version";
                    // Expiring the value list with false marks its data stale without starting a
                    // new solution from inside the event.
                    sourceList.ExpireSolution(false);
                }
            }
        }
        private void ModeCN0ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN0mode)
        {
            // Reacts to changes on input 1 (Mode); the version currently coming from input 0
            // decides whether this handler or ModeCN1ParamSourcesChanged fills the list.
            if (eCN0mode.ParameterSide != GH_ParameterSide.Input || eCN0mode.ParameterIndex != 1) return;

            foreach (IGH_Param source in eCN0mode.Parameter.Sources)
            {
                // CNver defaults to 0, so when nothing is wired to input 0 the v1.0 mode labels
                // are used.
                int CNver = 0;
                // Only the first source of input 0 is read, and only its already computed volatile
                // data; if it holds several values, the last one cast is kept.
                if (Params.Input[0].SourceCount > 0)
                foreach (IGH_Goo goo in Params.Input[0].Sources[0].VolatileData.AllData(false))
                {
                    int myInt;
                    // The value list item's expression is the index string, so casting it to int
                    // gives 0 or 1.
                    goo.CastTo(out myInt);
                    CNver = myInt;
                }

                // Runs only for CN version 0; with version 1 this handler does nothing and the
                // v1.x handler rebuilds the list, and with any other version neither one does.
                if (source is Grasshopper.Kernel.Special.GH_ValueList && CNver == 0)
                {
                    Grasshopper.Kernel.Special.GH_ValueList sourceList = source as Grasshopper.Kernel.Special.GH_ValueList;
                    string selectedValue = sourceList.SelectedItems[0].Name;

                    sourceList.ListItems.Clear();
                    int selectedIndex = 0;
                    string string_numb = string.Empty;
                    for (int i = 0; i < keysCN0mode.Count; i++)
                    {
                        string_numb = Convert.ToString(i);

                        sourceList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(keysCN0mode[i], string_numb));

                        if (selectedValue == keysCN0mode[i])
                        {
                            selectedIndex = i;
                        }
                    }

                    sourceList.SelectItem(selectedIndex);
                    sourceList.ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.DropDown;
                    sourceList.NickName = "CN_v1.0 | Mode";
                    sourceList.ExpireSolution(false);
                }
            }
        }
        private void ModeCN1ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN1mode)
        {
            // Listens to the same Mode input as the v1.0 handler; the CNver check below makes sure
            // only one of the two rewrites the list.
            if (eCN1mode.ParameterSide != GH_ParameterSide.Input || eCN1mode.ParameterIndex != 1) return;

            foreach (IGH_Param source in eCN1mode.Parameter.Sources)
            {
                int CNver = 0;
                if (Params.Input[0].SourceCount > 0)
                foreach (IGH_Goo goo in Params.Input[0].Sources[0].VolatileData.AllData(false))
                {
                    int myInt;
                    goo.CastTo(out myInt);
                    CNver = myInt;
                }

                // Fills the Mode dropdown with the v1.x labels only when the wired version value
                // is exactly 1.
                if (source is Grasshopper.Kernel.Special.GH_ValueList && CNver == 1)
                {
                    Grasshopper.Kernel.Special.GH_ValueList sourceList = source as Grasshopper.Kernel.Special.GH_ValueList;
                    string selectedValue = sourceList.SelectedItems[0].Name;

                    sourceList.ListItems.Clear();
                    int selectedIndex = 0;
                    string string_numb = string.Empty;
                    for (int i = 0; i < keysCN1mode.Count; i++)
                    {
                        string_numb = Convert.ToString(i);

                        sourceList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(keysCN1mode[i], string_numb));

                        if (selectedValue == keysCN1mode[i])
                        {
                            selectedIndex = i;
                        }
                    }

                    sourceList.SelectItem(selectedIndex);
                    sourceList.ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.DropDown;
                    sourceList.NickName = "CN_v1.1 | Mode";
                    sourceList.ExpireSolution(false);
                }
            }
        }

        private void SamplerParamSourcesChanged(object sender, GH_ParamServerEventArgs eSamp)
        {
            // Index 16 is the "Sampler model" input; a value list wired there is refilled with
            // keysSampler, and the chosen position becomes the sampler index.
            if (eSamp.ParameterSide != GH_ParameterSide.Input || eSamp.ParameterIndex != 16) return;

            foreach (IGH_Param source in eSamp.Parameter.Sources)
            {
                if (source is Grasshopper.Kernel.Special.GH_ValueList)
                {
                    Grasshopper.Kernel.Special.GH_ValueList sourceList = source as Grasshopper.Kernel.Special.GH_ValueList;
                    string selectedValue = sourceList.SelectedItems[0].Name;

                    sourceList.ListItems.Clear();
                    int selectedIndex = 0;
                    string string_numb = string.Empty;
                    for (int i = 0; i < keysSampler.Count; i++)
                    {
                        string_numb = Convert.ToString(i);

                        sourceList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(keysSampler[i], string_numb));

                        if (selectedValue == keysSampler[i])
                        {
                            selectedIndex = i;
                        }
                    }

                    sourceList.SelectItem(selectedIndex);
                    sourceList.ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.DropDown;
                    sourceList.NickName = "Samplers";
                    sourceList.ExpireSolution(false);
                }
            }
        }

        private void ResizeParamSourcesChanged(object sender, GH_ParamServerEventArgs eRes)
        {
            // Index 14 is the "Resize" input; the position chosen here indexes both resizeNames
            // for the request and keysResize for the info text.
            if (eRes.ParameterSide != GH_ParameterSide.Input || eRes.ParameterIndex != 14) return;

            foreach (IGH_Param source in eRes.Parameter.Sources)
            {
                if (source is Grasshopper.Kernel.Special.GH_ValueList)
                {
                    Grasshopper.Kernel.Special.GH_ValueList sourceList = source as Grasshopper.Kernel.Special.GH_ValueList;
                    string selectedValue = sourceList.SelectedItems[0].Name;

                    sourceList.ListItems.Clear();
                    int selectedIndex = 0;
                    string string_numb = string.Empty;
                    for (int i = 0; i < keysResize.Count; i++)
                    {
                        string_numb = Convert.ToString(i);

                        sourceList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(keysResize[i], string_numb));

                        if (selectedValue == keysResize[i])
                        {
                            selectedIndex = i;
                        }
                    }

                    sourceList.SelectItem(selectedIndex);
                    sourceList.ListMode = Grasshopper.Kernel.Special.GH_ValueListMode.DropDown;
                    sourceList.NickName = "Resize";
                    sourceList.ExpireSolution(false);
                }
            }
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            //> [1]CNversion | [2]controlnetMode | [3]timeout | [4]dirPath | [5]baseIMG | [6]prompt | [7]nPrompts | [8]step | [9]cfgscale | [10]weight | [11]guidancestart | [12]guidanceend | [13]width | [14]height | [15]resize | [16]numImgs | [17]sampler | [18]seed | [19]start |
            pManager.AddIntegerParameter("CN version", "CNvers", "Select the ControlNET version. Remember that 'LaunchSDlocal' component should point at different Stable Diffusion folder according to the CN vesion selected and installed on your machine", GH_ParamAccess.item, 0);
            // Mode has default 0, the basic text-to-image mode; any other value switches
            // SolveInstance to ControlNet and makes BaseIMG required.
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode to run", GH_ParamAccess.item, 0);
            // Minutes of request timeout; SolveInstance uses this value only when something is
            // wired to the input and otherwise waits 600000 ms.
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8.0);
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Guidance Start", "Gstart", "Parameter that controls how much the image generation process follows the source image", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Guidance End", "Gend", "Parameter that controls how much the image generation process follows at the end of the prompt", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);
            // Resize has no default value; when it is unconnected, GetData fails and resize stays
            // at 0 in SolveInstance rather than stopping the solve.
            pManager.AddIntegerParameter("Resize", "Resize", "Type of resizing modes", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Seed", "Seed", "Seed value to discretize the process settings", GH_ParamAccess.item, 0);
            // Start sits at index 18; SolveInstance stops before building anything when it has no
            // value, and only sends a request when it is true.
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);// This param as last
            // Nicknames of all 19 inputs are locked so the labels stay as registered.
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
            pManager[3].MutableNickName = false;
            pManager[4].MutableNickName = false;
            pManager[5].MutableNickName = false;
            pManager[6].MutableNickName = false;
            pManager[7].MutableNickName = false;
            pManager[8].MutableNickName = false;
            pManager[9].MutableNickName = false;
            pManager[10].MutableNickName = false;
            pManager[11].MutableNickName = false;
            pManager[12].MutableNickName = false;
            pManager[13].MutableNickName = false;
            pManager[14].MutableNickName = false;
            pManager[15].MutableNickName = false;
            pManager[16].MutableNickName = false;
            pManager[17].MutableNickName = false;
            pManager[18].MutableNickName = false;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Receives every *.png path in the target folder, not just the images written by the
            // latest run.
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locks the component's own nickname before every solve.
            this.MutableNickName = false;
        }

        /// <summary>
        /// Hidden exposure keeps the component out of the toolbar panels while documents that
        /// already contain it still load it.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        // AGGIUNTA MENU INFO
        public bool myMenu_info = false;
        /// <summary>
        /// Each of these flags is flipped on every click of its menu entry, and the page opens only
        /// on the clicks that set it to true.
        /// </summary>
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // Adds four entries to the right-click menu, each one opening a documentation page in
            // the default browser through Process.Start.
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, GalneTix.Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, GalneTix.Properties.Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, GalneTix.Properties.Resources.comps_logo1_24);
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, GalneTix.Properties.Resources.requirem_logo1_24);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment inside the condition toggles the flag and then tests the new value.
            if (myMenu_info = !myMenu_info)
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit/");
        }
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit-research-project/");
        }
        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
        }
        private void Menu_C_DoClick(object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // SELECTOR [1] SELECT CN VERSIONs
            int CNvers = 0;
            // With nothing wired, GetData still returns the default 0 (v1.0); the remark asks the
            // user to wire a value list to Mode.
            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect a value list component to \"Mode\" to autopopulate it.\nRemember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(0, ref CNvers);
            }
            else
            {
                DA.GetData(0, ref CNvers);
                // A shared flag in Utils.ListenMsgBox is cleared whenever a version other than 1
                // is selected, while a wired value of 1 leaves it as it is.
                if (Utils.ListenMsgBox.CNmsgBox)
                {
                    if (CNvers != 1)
                    {
                        Utils.ListenMsgBox.CNmsgBox = false;
                    }
                }
            }

            // SELECTOR [2] SELECT TXT2IMG MODE
            int controlnetMode = 1;
            // With Mode unconnected, GetData falls back to the registered default 0, so
            // controlnetMode only stays 1 if reading fails.
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect a value list component to \"Mode\" to autopopulate it.\nRemember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(1, ref controlnetMode);
            }
            else
            {
                DA.GetData(1, ref controlnetMode);
            }

            // [3] TIMEOUT CUSTOM
            int timeout = 0;
            // Timeout has a default, so this returns early only if the input carries data that
            // cannot be read as an integer.
            if (!DA.GetData(2, ref timeout))
                return;

            // Timeout param
            int timeoutM = 0;
            // The wired count, not the value, decides the timeout: unconnected means a fixed 10
            // minutes even if the default were edited.
            int timeout_count = Params.Input[2].SourceCount;
            if (timeout_count == 0)
            {
                // 600000 ms is 10 minutes, the same as the registered default of 10.
                timeoutM = 600000;
            }
            else
            {
                // Minutes to milliseconds, for example 3 gives 3 * 60 * 1000 = 180000 ms for
                // HttpWebRequest.Timeout.
                timeoutM = timeout * 60 * 1000;
            }

            string dirPath = "";
            // DirPath has no default, so the solve stops here until a folder path is wired.
            if (!DA.GetData(3, ref dirPath)) { return; }// MANDATORY

            string baseIMG = "";
            // The next four branches switch the BaseIMG input's Optional flag by mode: basic mode
            // (0) makes it optional, and any ControlNet mode with nothing wired makes it required
            // and raises an error message, although the solve continues.
            if (controlnetMode == 0 && Params.Input[4].SourceCount != 0)
            {
                Params.Input[4].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "BaseIMG is not required");
                DA.GetData(4, ref baseIMG);
            }
            else if (controlnetMode == 0 && Params.Input[4].SourceCount == 0)
            {
                Params.Input[4].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo BaseIMG required");
                DA.GetData(4, ref baseIMG);
            }
            else if (controlnetMode != 0 && Params.Input[4].SourceCount == 0)
            {
                // Marking the input as required changes how Grasshopper shows it; the empty
                // baseIMG is still passed on and is only used once Start is true.
                Params.Input[4].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BaseIMG is required!");
                DA.GetData(4, ref baseIMG);
            }
            else
            {
                DA.GetData(4, ref baseIMG);
            }

            string prompt = "";
            if (!DA.GetData(5, ref prompt)) return;

            string nPrompts = "";
            if (!DA.GetData(6, ref nPrompts)) return;

            int step = 10;
            if (!DA.GetData(7, ref step)) return;

            double cfgscale = 8.0;
            if (!DA.GetData(8, ref cfgscale)) return;

            // [12] WEIGHT
            double weight = 1.0;
            // Weight, Gstart, Gend and Resize follow the same four-case pattern as BaseIMG, except
            // that in ControlNet mode a missing value gives only a remark and the registered
            // default is used.
            if (controlnetMode == 0 && Params.Input[9].SourceCount != 0)
            {
                Params.Input[9].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight is not required");
                DA.GetData(9, ref weight);
            }
            else if (controlnetMode == 0 && Params.Input[9].SourceCount == 0)
            {
                Params.Input[9].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Weight required");
                DA.GetData(9, ref weight);
            }
            else if (controlnetMode != 0 && Params.Input[9].SourceCount == 0)
            {
                // For ControlNet mode with no wire, the default 1.0 applies and is sent as the
                // unit's weight.
                Params.Input[9].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight could be required.\nDefault=1");
                DA.GetData(9, ref weight);
            }
            else
            {
                DA.GetData(9, ref weight);
            }

            // [13] GUIDANCE START
            double guidancestart = 0.0;
            if (controlnetMode == 0 && Params.Input[10].SourceCount != 0)
            {
                Params.Input[10].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gstart is not required");
                DA.GetData(10, ref guidancestart);
            }
            else if (controlnetMode == 0 && Params.Input[10].SourceCount == 0)
            {
                Params.Input[10].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Gstart required");
                DA.GetData(10, ref guidancestart);
            }
            else if (controlnetMode != 0 && Params.Input[10].SourceCount == 0)
            {
                Params.Input[10].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gstart could be required.\nDefault=0.0");
                DA.GetData(10, ref guidancestart);
            }
            else
            {
                DA.GetData(10, ref guidancestart);
            }

            // [14] GUIDANCE END
            double guidanceend = 1.0;
            if (controlnetMode == 0 && Params.Input[11].SourceCount != 0)
            {
                Params.Input[11].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gend is not required");
                DA.GetData(11, ref guidanceend);
            }
            else if (controlnetMode == 0 && Params.Input[11].SourceCount == 0)
            {
                Params.Input[11].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Gend required");
                DA.GetData(11, ref guidanceend);
            }
            else if (controlnetMode != 0 && Params.Input[11].SourceCount == 0)
            {
                Params.Input[11].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gend could be required.\nDefault=1.0");
                DA.GetData(11, ref guidanceend);
            }
            else
            {
                DA.GetData(11, ref guidanceend);
            }

            int width = 512;
            // Width and height are passed to the API as given; the registered defaults of 512
            // apply when unconnected.
            if (!DA.GetData(12, ref width)) return;

            int height = 512;
            if (!DA.GetData(13, ref height)) return;

            // [18] RESIZE
            int resize = 0;
            // In basic mode (0) resize is still read, but it only appears in the info text because
            // the basic payload carries no resize field.
            if (controlnetMode == 0 && Params.Input[14].SourceCount != 0)
            {
                Params.Input[14].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Resize is not required");
                DA.GetData(14, ref resize);
            }
            else if (controlnetMode == 0 && Params.Input[14].SourceCount == 0)
            {
                Params.Input[14].Optional = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Resize required");
                DA.GetData(14, ref resize);
            }
            else if (controlnetMode != 0 && Params.Input[14].SourceCount == 0)
            {
                Params.Input[14].Optional = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Resize could be required.\nDefault=1.0");
                DA.GetData(14, ref resize);
            }
            else
            {
                DA.GetData(14, ref resize);
            }

            int numImgs = 1;
            // Number of images becomes n_iter in the payload, with batch_size fixed at 1 in
            // ControlNet mode, so the images are generated one batch after another.
            if (!DA.GetData(15, ref numImgs)) return;

            // [20] SAMPLER
            int sampler = 0;
            // Sampler has no default, so the solve stops until a value is wired; the index later
            // selects from samplerNames and must lie within that list.
            if (!DA.GetData<int>(16, ref sampler)) return;

            // [20] SEED
            int seed = 0;
            if (!DA.GetData<int>(17, ref seed)) return;

            // SEED
            double seedval = 0;
            // As with the timeout, the wiring rather than the value decides: an unconnected seed
            // sends -1, while a wired 0 sends 0.
            int seed_count = Params.Input[17].SourceCount;
            if (seed_count == 0)
            {
                seedval = -1;
            }
            else
            {
                seedval = seed;
            }

            bool start = false;
            if (!(DA.GetData<bool>(18, ref start)))
                return;
            // Clear the outputs
            List<string> outImgs = new List<string>();
            // This text stays on the Info output unless a request is made and succeeds.
            string outInfo = "Not yet run...";
            int CN_version = CNvers;
            List<string> keysModel = new List<string>();
            List<string> keysCN_mode = new List<string>();
            List<string> keysModuleDropDown = new List<string>();

            // CN version 0 selects the v1.0 lookup tables; any other value selects the v1.x
            // tables, matching the Message shown under the component.
            if (CN_version == 0)
            {
                Message = "ControlNET v1.0";
                // Model name per Mode index; entry 0 is "None" for basic mode, and modes that
                // share a model repeat the same entry.
                keysModel = new List<string> {
                    "None",
                    "control_sd15_canny [fef5e48e]",
                    "control_sd15_depth [fef5e48e]",
                    "control_sd15_depth [fef5e48e]",
                    "control_sd15_hed [fef5e48e]",
                    "control_sd15_mlsd [fef5e48e]",
                    "control_sd15_normal [fef5e48e]",
                    "control_sd15_openpose [fef5e48e]",
                    "control_sd15_openpose [fef5e48e]",
                    "control_sd15_scribble [fef5e48e]",
                    "control_sd15_scribble [fef5e48e]",
                    "control_sd15_seg [fef5e48e]"
                 };
                // Preprocessor module name per Mode index, sent as "module" in the ControlNet unit
                // and shown as Mode in the info text.
                keysCN_mode = new List<string>{
                    "none",
                    "canny",
                    "depth",
                    "depth_leres",
                    "hed",
                    "mlsd",
                    "normal_map",
                    "openpose",
                    "openpose_hand",
                    "scribble",
                    "fake_scribble",
                    "segmentation"
                 };
                // Short tag per Mode index, used in output file names, for example Mode 1 gives
                // "cny" and a file name starting "T2I-cny_img_".
                keysModuleDropDown = new List<string>{//NOME FILE
                    "bsc",
                    "cny",
                    "dpt",
                    "dptL",
                    "hed",
                    "mlsd",
                    "nrm",
                    "pse",
                    "pseH",
                    "scb",
                    "Fscb",
                    "seg"
                 };
            }
            else
            {
                Message = "ControlNET v1.X";
                // The v1.x model list is indexed by Mode from keysCN1mode; the two "None" entries
                // line up with the recolor modes, which are sent without a model.
                keysModel = new List<string> { //VERA
                  "None",
                  "control_v11f1e_sd15_tile [a371b31b]",
                  "control_v11f1e_sd15_tile [a371b31b]",
                  "control_v11f1e_sd15_tile [a371b31b]",
                  "control_v11f1e_sd15_tile [a371b31b]",
                  "control_v11p_sd15_softedge [a8575a2a]",
                  "control_v11p_sd15_softedge [a8575a2a]",
                  "control_v11p_sd15_softedge [a8575a2a]",
                  "control_v11p_sd15_softedge [a8575a2a]",
                  "control_v11p_sd15_softedge [a8575a2a]",
                  "control_v11p_sd15_seg [e1f51eb9]",
                  "control_v11p_sd15_seg [e1f51eb9]",
                  "control_v11p_sd15_seg [e1f51eb9]",
                  "control_v11p_sd15_seg [e1f51eb9]",
                  "control_v11p_sd15_scribble [d4ba51ff]",
                  "control_v11p_sd15_scribble [d4aba51f]",
                  "control_v11p_sd15_scribble [d4aba51f]",
                  "control_v11p_sd15_scribble [d4aba51f]",
                  "None",
                  "None",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_openpose [cab727d4]",
                  "control_v11p_sd15_normalbae [316696f1]",
                  "control_v11p_sd15_normalbae [316696f1]",
                  "control_v11p_sd15_normalbae [316696f1]",
                  "control_v11p_sd15_mlsd [aca30ff0]",
                  "control_v11p_sd15_mlsd [aca30ff0]",
                  "control_v11p_sd15_lineart [43d4be0d]",
                  "control_v11p_sd15_lineart [43d4be0d]",
                  "control_v11p_sd15_lineart [43d4be0d]",
                  "control_v11p_sd15_lineart [43d4be0d]",
                  "control_v11p_sd15s2_lineart_anime [3825e83e]",
                  "control_v11p_sd15s2_lineart_anime [3825e83e]",
                  "control_v11f1p_sd15_depth [cfd03158]",
                  "control_v11f1p_sd15_depth [cfd03158]",
                  "control_v11f1p_sd15_depth [cfd03158]",
                  "control_v11f1p_sd15_depth [cfd03158]",
                  "control_v11f1p_sd15_depth [cfd03158]",
                  "control_v11f1p_sd15_depth [cfd03158]",
                  "control_v11p_sd15_canny [d14c016b]",
                  "control_v11p_sd15_canny [d14c016b]",
                  "control_v11e_sd15_shuffle [526bfdae]"
               };
                // Several modes map to the same preprocessor name "invert (from white bg & black
                // line)"; the file-tag list still tells them apart, for example "scbWB", "mlsdWB",
                // "lartWB" and "cnyWB".
                keysCN_mode = new List<string>{
                  "none",
                  "tile_resample",
                  "tile_colorfix+sharp",
                  "tile_colorfix",
                  "blur_gaussian",
                  "softedge_pidinet",
                  "softedge_teed",
                  "softedge_pidisafe",
                  "softedge_hedsafe",
                  "softedge_hed",
                  "seg_ofade20k",
                  "seg_ufade20k",
                  "seg_ofcoco",
                  "seg_anime_face",
                  "scribble_pidinet",
                  "invert (from white bg & black line)",
                  "scribble_xdog",
                  "scribble_hed",
                  "recolor_luminance",
                  "recolor_intensity",
                  "openpose_full",
                  "openpose_hand",
                  "openpose_faceonly",
                  "openpose_face",
                  "openpose",
                  "dw_openpose_full",
                  "densepose_parula (black bg & blue torso)",
                  "densepose (pruple bg & purple torso)",
                  "animal_openpose",
                  "normal_bae",
                  "normal_midas",
                  "normal_dsine",
                  "mlsd",
                  "invert (from white bg & black line)",
                  "lineart_standard (from white bg & black line)",
                  "invert (from white bg & black line)",
                  "lineart_realistic",
                  "lineart_coarse",
                  "lineart_anime_denoise",
                  "lineart_anime",
                  "depth_midas",
                  "depth_zoe",
                  "depth_leres++",
                  "depth_leres",
                  "depth_hand_refiner",
                  "depth_anything",
                  "canny",
                  "invert (from white bg & black line)",
                  "shuffle"
               };
                // Tags per v1.x Mode index for file names; "pse" appears twice, so two different
                // modes write files with the same tag.
                keysModuleDropDown = new List<string> {
                  "bsc",
                  "tilR",
                  "tilCxS",
                  "tilCx",
                  "tilG",
                  "softPN",
                  "softT",
                  "softPS",
                  "softHS",
                  "softH",
                  "segOA",
                  "segUA",
                  "segOC",
                  "segAF",
                  "scbP",
                  "scbWB",
                  "scbX",
                  "scbH",
                  "recL",
                  "recI",
                  "pse",
                  "pseH",
                  "pseFO",
                  "pseF",
                  "pse",
                  "pseFU",
                  "pseBB",
                  "psePP",
                  "pseA",
                  "nrmB",
                  "nrmM",
                  "nrmD",
                  "mlsd",
                  "mlsdWB",
                  "lartS",
                  "lartWB",
                  "lartR",
                  "lartC",
                  "lartAD",
                  "lartA",
                  "dptM",
                  "dptZ",
                  "dptLL",
                  "dptL",
                  "dptH",
                  "dptA",
                  "cny",
                  "cnyWB",
                  "shff"
               };
            }

            // OUTPUT FILENAME SELECTOR
            string T2Ip_mode = "";
            // Every Mode except 20 gets the "T2I" prefix; with Mode 20 the prefix is empty and the
            // file name starts with "-".
            if (controlnetMode != 20)
            {
                T2Ip_mode = "T2I";
            }

            // Resize mode names sent to the API, by the same index as keysResize: 0 "Just Resize",
            // 1 "Scale to Fit (Inner Fit)", 2 "Envelope (Outer Fit)".
            List<string> resizeNames = new List<string> { "Just Resize", "Scale to Fit (Inner Fit)", "Envelope (Outer Fit)" };

            // SAMPLERS DEFINITIONS
            List<string> samplerNames = new List<string> {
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

            //METTE in STRING PORT E IP INCOMPATTIBILE E OCCHIO AL :// DI HTTP
            string[] file_Paths;
            // Host and port come from the shared Utils.ListenIPport state, so this component posts
            // to the server address stored there.
            var sdIp = Utils.ListenIPport.IPaddress;
            var sdPort = Utils.ListenIPport.CustPort;
            string sdBaseUrl = string.Format("http://{0}:{1}", sdIp, sdPort);

            string metodo2 = "";
            // Both branches build the same txt2img endpoint; ControlNet is switched on through
            // alwayson_scripts in the payload, not through a separate URL.
            if (controlnetMode != 0) { metodo2 = string.Format("{0}/sdapi/v1/txt2img", sdBaseUrl); }
            else if (controlnetMode == 0) { metodo2 = string.Format("{0}/sdapi/v1/txt2img", sdBaseUrl); }

            // Actually do the work
            if (start == true)
            {

                // PROMPT FORMAT
                string payload = "";
                // Any non-zero Mode builds a ControlNet payload with a base image; Mode 0 sends
                // only the plain text-to-image fields.
                if (controlnetMode != 0)
                {
                    // Loading the image from BaseIMG throws if the path is empty or unreadable,
                    // and that exception ends the solve with an error on the component.
                    Bitmap initImg = new Bitmap(baseIMG);
                    string initImgString = "";
                    var alwaysonScripts = new Dictionary<string, Dictionary<string, object>>();
                    var controlnetArgs = new Dictionary<string, object>();

                    // Version 0 uses the older unit field names (input_image, mask, lowvram,
                    // guidance, guessmode); any other version uses the newer ones (enabled, image,
                    // low_vram, control_mode, pixel_perfect).
                    if (CNvers == 0)
                    {
                        initImgString = CustomFX.ToBase64String(initImg, ImageFormat.Png);
                        // The unit is a single-item list under "args", because the API accepts a
                        // list of ControlNet units and this component always sends one.
                        controlnetArgs.Add("args", new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { "input_image", initImgString },
                                { "mask", "" },
                                { "module", keysCN_mode[controlnetMode] },
                                { "model", keysModel[controlnetMode] },
                                { "weight", weight },
                                { "resize_mode", resizeNames[resize] },
                                { "lowvram", true },
                                { "processor_res", 512 },
                                { "threshold_a", 100 },
                                { "threshold_b", 200 },
                                { "guidance", 1 },
                                { "guidance_start", guidancestart },
                                { "guidance_end", guidanceend },
                                { "guessmode", false }
                            }
                        });
                    }
                    else
                    {
                        // For v1.x the bitmap is saved to memory as PNG and its bytes are
                        // base64-encoded without a data-URI prefix.
                        MemoryStream imgStream = new MemoryStream();
                        initImg.Save(imgStream, ImageFormat.Png);
                        byte[] imgBytes = imgStream.ToArray();
                        string base64Img = Convert.ToBase64String(imgBytes);
                        initImgString = base64Img;
                        controlnetArgs.Add("args", new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { "enabled", true },
                                { "image", initImgString },
                                { "module", keysCN_mode[controlnetMode] },
                                { "model", keysModel[controlnetMode] },
                                { "weight", weight },
                                { "resize_mode", resizeNames[resize] },
                                { "low_vram", true },
                                { "processor_res", 512 },
                                { "pulid_mode", "Fidelity" },
                                { "threshold_a", 100 },
                                { "threshold_b", 200 },
                                { "guidance_start", guidancestart },
                                { "guidance_end", guidanceend },
                                { "input_mode", "simple" },
                                { "control_mode", "Balanced" },
                                { "pixel_perfect", true }
                            }
                        });
                    }
                    // The bitmap is released once it has been encoded, so the file at BaseIMG is
                    // no longer held open by GDI+ during the request.
                    initImg.Dispose();

                    // Version 1 places the args under the key "ControlNet" and any other version
                    // under "controlnet".
                    if (CNvers == 1)
                    {
                        alwaysonScripts.Add("ControlNet", controlnetArgs);
                    }
                    else
                    {
                        alwaysonScripts.Add("controlnet", controlnetArgs);
                    }

                    // Full txt2img body for ControlNet mode; seedval is a double, so a seed of -1
                    // is serialized as -1.0, and sampler_index is the sampler name, not its
                    // number.
                    var all = new Dictionary<string, object>
                    {
                        ["prompt"] = prompt,
                        ["negative_prompt"] = nPrompts,
                        ["seed"] = seedval,
                        ["subseed"] = -1,
                        ["subseed_strength"] = 0,
                        ["batch_size"] = 1,
                        ["n_iter"] = numImgs,
                        ["steps"] = step,
                        ["cfg_scale"] = cfgscale,
                        ["width"] = width,
                        ["height"] = height,
                        ["restore_faces"] = true,
                        ["eta"] = 0,
                        ["sampler_index"] = samplerNames[sampler],
                        ["scheduler"] = "Automatic",
                        ["disable_extra_networks"] = false,
                        ["alwayson_scripts"] = alwaysonScripts
                    };

                    // Newtonsoft serializes the nested dictionaries as JSON objects and the unit
                    // list as an array.
                    payload = JsonConvert.SerializeObject(all);
                }
                else
                {
                    // The basic payload leaves out subseed, batch size, restore_faces and
                    // alwayson_scripts, so the server applies its own defaults for them.
                    var all = new
                    {
                        prompt = prompt,
                        negative_prompt = nPrompts,
                        steps = step,
                        cfg_scale = cfgscale,
                        width = width,
                        height = height,
                        n_iter = numImgs,
                        seed = seedval,
                        sampler_index = samplerNames[sampler]
                    };

                    payload = JsonConvert.SerializeObject(all);
                }

                // The JSON body is encoded as UTF-8 bytes, and ContentLength is set from that same
                // byte array.
                var data2 = Encoding.UTF8.GetBytes(payload);

                // One blocking POST per solve; Grasshopper's UI waits until the server answers or
                // the timeout expires.
                var request2 = (HttpWebRequest)WebRequest.Create(metodo2);
                // Timeout covers the wait for the response; a long generation that exceeds it
                // raises a WebException and ends the solve with an error.
                request2.Timeout = timeoutM;//METTI TIMEOUT
                request2.KeepAlive = true;
                request2.Method = "POST";
                request2.ContentType = "application/json";
                request2.ContentLength = data2.Length;
                // The body is written in full and the stream closed before GetResponse is called,
                // which the Content-Length set above requires.
                using (var stream2 = request2.GetRequestStream())
                {
                    stream2.Write(data2, 0, data2.Length);
                }
                // A non-success HTTP status makes GetResponse throw a WebException, so nothing is
                // saved and the outputs are not set.
                var response2 = (HttpWebResponse)request2.GetResponse();
                var responseString = new StreamReader(response2.GetResponseStream()).ReadToEnd();
                // The response is read as dynamic JSON; "images" is expected to be an array of
                // base64 PNG strings.
                dynamic json = JsonConvert.DeserializeObject<dynamic>(responseString);
                dynamic images = json.images;

                // ESTRAE INFO DA PNG PROPERTIES
                string exifText;
                // Any failure while building the info text falls back to a short summary, so the
                // images are still saved even when the info field cannot be parsed.
                try
                {
                    dynamic info = json.info;
                    
                    // AGGIUNGE INFO SE PRESENTE
                    // OTTIENE Seed, Model hash e Model dal json response
                    string infoString = JsonConvert.SerializeObject(info);
                    // The API returns "info" as a JSON-encoded string; serializing the dynamic
                    // value gives a quoted string and deserializing it as string yields the raw
                    // text, and if "info" is not a string this step throws and the fallback is
                    // used.
                    string infoStringFormatted = JsonConvert.DeserializeObject<string>(infoString);

                    // Estrai seed, model hash, model info
                    string modelInfo = "";
                    string modelHash = "";
                    string seedInfo = "";

                    // Cerca i pattern nel string info (se è in formato JSON)
                    if (infoStringFormatted.Contains("infotexts"))
                    {
                        // Takes the first "Seed:" followed by digits, for example "Seed: 12345,
                        // Size" gives "12345"; a negative seed does not match and the field stays
                        // empty.
                        var seedMatch = Regex.Match(infoStringFormatted, @"Seed:\s*(\d+)");
                        if (seedMatch.Success) seedInfo = seedMatch.Groups[1].Value.Trim();

                        // Reads a pair such as "Model hash: abc123, Model: mymodel," into hash
                        // "abc123" and model "mymodel"; the model name stops at the first comma or
                        // whitespace.
                        var modelHashMatch = Regex.Match(infoStringFormatted, @"Model hash:\s*([^,]+),\s*Model:\s*([^,\s]+)");
                        if (modelHashMatch.Success)
                        {
                            modelHash = modelHashMatch.Groups[1].Value.Trim();
                            modelInfo = modelHashMatch.Groups[2].Value.Trim();
                        }
                    }

                    // Crea info string più dettagliata con più valori
                    DateTime now = DateTime.Now;
                    // The summary mixes the component's own inputs with the seed and model read
                    // back from the server, so with a seed of -1 the Seed line shows the value the
                    // server actually used.
                    var infoParams = new List<string>
                    {
                      $"Datetime: {now:dd/MM/yyyy HH:mm:ss}",
                      "IP address: " + sdIp + ":" + sdPort,
                      "",
                      "Prompt: " + prompt,
                      "",
                      "Negative Prompt: " + nPrompts,
                      "",
                      "Process: " + (controlnetMode == 0 ? "T2I Basic" : "CN v" + (CNvers == 0 ? "1.0" : "1.X.X")),
                      "Mode: " + (controlnetMode == 0 ? "Basic" : keysCN_mode[controlnetMode]),
                      $"Steps: {step}",
                      $"CFG scale: {cfgscale}",
                      $"Weight: {weight}",
                      $"Guidance Start: {guidancestart}",
                      $"Guidance End: {guidanceend}",
                      $"Size: {width}x{height}",
                      "Resize Mode: " + keysResize[resize],
                      $"N images: {numImgs}",
                      "Sampler: " + samplerNames[sampler],
                      "Seed: " + seedInfo,
                      "Model hash: " + modelHash,
                      "Model: " + modelInfo
                    };

                    // Lines are joined with "\n"; the empty entries make blank lines between the
                    // address, the prompt and the negative prompt blocks.
                    exifText = string.Join("\n", infoParams);
                }
                catch (Exception ex)
                {
                    // Se l'estrazione fallisce, usa il testo semplice
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error extracting info: {ex.Message}");
                    // The fallback keeps the prompt and a timestamp so each saved image still
                    // carries some description.
                    exifText = $"Generated with Stable Diffusion\n" +
                               $"Prompt: {prompt}\n" +
                               $"Timestamp: {DateTime.Now}";
                }


                // ADD IMAGE INFO
                long UnixDate = ((DateTimeOffset)DateTime.Now).ToUnixTimeSeconds();

                // The target folder is created if needed; CreateDirectory also creates missing
                // parent folders.
                if (!Directory.Exists(dirPath)) { Directory.CreateDirectory(dirPath); }

                // One file is written per returned image, numbered from 1, and all files of one
                // run share the same Unix-seconds stamp.
                for (int i = 0; i < images.Count; i++)
                {
                    string base64 = images[i];
                    // Each base64 string is decoded into a Bitmap by CustomFX.Base64StringToBitmap
                    // before tagging and saving.
                    Bitmap tempIMG64 = CustomFX.Base64StringToBitmap(base64);

                    // Create the property item
                    PropertyItem propItem = tempIMG64.PropertyItems[0];
                    // This seems to be a widely used tag: 
                    // See http://msdn.microsoft.com/en-us/library/system.drawing.imaging.propertyitem.id.aspx example
                    propItem.Id = 0x010E;

                    // Tag 0x010E is the EXIF/TIFF ImageDescription field and type 2 means ASCII,
                    // so the value must be ASCII bytes ending in a zero byte.
                    propItem.Type = 2;
                    // Just a string type.

                    // Wanted text to fill the property 
                    byte[] propertyValue = Encoding.ASCII.GetBytes(exifText + "\0");
                    // Non-ASCII characters in the prompt become '?' through Encoding.ASCII, so the
                    // embedded text can differ from the Info output.
                    propItem.Value = propertyValue;
                    propItem.Len = propertyValue.Length;

                    // The description is set on the in-memory bitmap and is written when the file
                    // is saved.
                    tempIMG64.SetPropertyItem(propItem);

                    // For example CN v1.0, Mode 1 and the second image give
                    // "T2I-cny_img_{UnixDate}_2.png"; two runs within the same second would
                    // overwrite each other's files.
                    string imageName = $"{T2Ip_mode}-{keysModuleDropDown[controlnetMode]}_img_{UnixDate}_{i + 1}.png";
                    // PATH
                    string imgPath = Path.Combine(dirPath, imageName);
                    // An existing file at the same path is overwritten.
                    tempIMG64.Save(imgPath);
                }

                // list all IMGS file_Paths in the dirPath
                file_Paths = Directory.GetFiles(dirPath, "*.png");
                // The output lists every PNG in the folder, including files from earlier runs, in
                // the order Directory.GetFiles returns them.
                outImgs = file_Paths.ToList();

                // CLOSE REQUEST
                response2.Close();
                // The response is closed first, releasing its connection; Abort then ends the
                // request object.
                request2.Abort();

                // Info shows the same text that was embedded in each saved image.
                outInfo = exifText;

            }
            else
            {
                // list all IMGS file_Paths in the dirPath
                file_Paths = Directory.GetFiles(dirPath, "*.png");
                // convert the files list to a list.
                outImgs = file_Paths.ToList();

            }

            // Finally assign the outputs.
            DA.SetDataList(0, outImgs);
            // When Start is false, only the file list is refreshed and Info keeps its "Not yet
            // run..." text.
            DA.SetData(1, outInfo);

        }
        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.AIrend_icon3_24;


        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // The identifier Grasshopper uses to match saved documents to this component, so
            // existing files only load it while the value stays the same.
            get { return new Guid("A7FE8536-6339-4141-AA70-F91FB5EECB6A"); }
        }
    }
}
