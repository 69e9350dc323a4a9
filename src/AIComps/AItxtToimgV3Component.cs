/*
 * Drives a Grasshopper component that sends text-to-image requests, with or without a ControlNet
 * unit, to a local image-generation server's txt2img endpoint. It saves each returned image as a
 * PNG file with the run settings embedded, and outputs the file paths plus an info text.
 * Parameter-source events rebuild any connected value lists into dropdowns whose item values are
 * indexes into the parallel name lists below. SolveInstance uses those indexes to pick the model,
 * preprocessor, sampler, resize and control-mode strings that go into the JSON payload.
 * Right-click menu toggles keep Low VRAM, Pixel Perfect and scheduler choices in fields that every
 * later solve reads. When Start is false no request is made, and the outputs describe the target
 * folder instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;
using System.Net;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using GalneTix.Functions;
using GalneTix.Utils;

namespace GalneTix.AIComps
{
    /// <summary>
    /// Input order matters: the event handlers and SolveInstance address inputs by fixed index (0
    /// version, 1 mode, 4 base image, 14 control mode, 15 resize, 17 sampler, 18 seed, 19 start).
    /// Inserting or reordering a parameter in RegisterInputParams shifts every one of those
    /// references and breaks both the dropdown wiring and the payload.
    /// </summary>
    public class AItxtToimgV3Component : GH_Component
    {
        /// <summary>
        /// Guards Dispose(bool) so that the release of the monitor runs at most once, however many
        /// times Dispose is called.
        /// </summary>
        private bool disposedValue;
        // Variabili di stato per i toggle
        private bool _lowVramEnabled = true;
        /// <summary>
        /// Pixel Perfect state. It is sent as pixel_perfect only in the ControlNet v1.X unit, and
        /// it is echoed in the info text for every run.
        /// </summary>
        private bool _pixelPerfectEnabled = true;
        /// <summary>
        /// The scheduler choice is held in three flags that the click handlers keep mutually
        /// exclusive. The payload tests Automatic first and then Uniform, so Karras is also what
        /// gets sent if neither of those two flags is set.
        /// </summary>
        private bool _automaticEnabled = true;
        private bool _uniformEnabled = false;
        private bool _karrasEnabled = false;

        /// <summary>
        /// Released by Dispose(bool). The monitor created during a solve is a local variable of the
        /// same name inside SolveInstance, started and disposed within that method.
        /// </summary>
        private SDProgressMonitor progressMonitor = null;

        /// <summary>
        /// Names shown in the version dropdown. An item's value is its index, so 0 selects the v1.0
        /// tables in SolveInstance and any other value selects the v1.X tables.
        /// </summary>
        List<string> keysCNvers = new List<string> { "CN v1.0", "CN v1.1.X" };
        /// <summary>
        /// Dropdown names for v1.0 modes. Position i must match position i of the v1.0 cnModel,
        /// cnPrep and cnMO lists in SolveInstance, because the dropdown delivers only the index.
        /// Index 0 is the plain text-to-image mode that skips ControlNet.
        /// </summary>
        List<string> keysCN0mode = new List<string> { "T2IBasic", "T2ICN-canny", "T2ICN-depth", "T2ICN-depth_leres", "T2ICN-hed", "T2ICN-mlsd", "T2ICN-normal_map", "T2ICN-openpose", "T2ICN-openpose_hand", "T2ICN-scribble", "T2ICN-fake_scribble", "T2ICN-segment" };
        /// <summary>
        /// Dropdown names for v1.X modes, aligned index by index with the v1.X cnModel, cnPrep and
        /// cnMO lists in SolveInstance. The info text also reads this list by modeCN, so adding a
        /// mode means adding it at the same position in all four lists.
        /// </summary>
        List<string> keysCN1mode = new List<string> { "T2I Basic", "T2I CN_canny", "T2I CN_canny_invert (from white bg & black line)", "T2I CN_mlsd", "T2I CN_mlsd_invert (from white bg & black line)", "T2I CN_lineart_standard (from white bg & black line)", "T2I CN_lineart_invert (from white bg & black line)", "T2I CN_lineart_realistic", "T2I CN_lineart_coarse", "T2I CN_lineart_anime_denoise", "T2I CN_lineart_anime", "T2I CN_softedge_pidinet", "T2I CN_softedge_teed", "T2I CN_softedge_pidisafe", "T2I CN_softedge_hedsafe", "T2I CN_softedge_hed", "T2I CN_scribble_pidinet", "T2I CN_scribble_invert (from white bg & black line)", "T2I CN_scribble_xdog", "T2I CN_scribble_hed", "T2I CN_depth_midas", "T2I CN_depth_zoe", "T2I CN_depth_leres++", "T2I CN_depth_leres", "T2I CN_depth_hand_refiner", "T2I CN_depth_anything", "T2I CN_seg_ofade20k", "T2I CN_seg_ufade20k", "T2I CN_seg_ofcoco", "T2I CN_seg_anime_face", "T2I CN_openpose_full", "T2I CN_openpose_hand", "T2I CN_openpose_faceonly", "T2I CN_openpose_face", "T2I CN_openpose", "T2I CN_dw_openpose_full", "T2I CN_densepose_parula (black bg & blue torso)", "T2I CN_densepose (pruple bg & purple torso)", "T2I CN_animal_openpose", "T2I CN_shuffle", "T2I CN_normal_bae", "T2I CN_normal_midas", "T2I CN_normal_dsine", "T2I CN_recolor_luminance", "T2I CN_recolor_intensity", "T2I CN_tile_resample", "T2I CN_tile_colorfix+sharp", "T2I CN_tile_colorfix", "T2I CN_blur_gaussian" };
        /// <summary>
        /// Sampler names listed in the same order as techSampler in SolveInstance, which supplies
        /// the value actually sent as sampler_name. The two lists must stay aligned index by index.
        /// </summary>
        List<string> keysSampler = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" };
        /// <summary>
        /// Resize names shown to the user and written into the info text. The payload instead takes
        /// the string at the same index from the resize list in SolveInstance, so index 1 displays
        /// 'Crop and Resize' but sends 'Scale to Fit (Inner Fit)'.
        /// </summary>
        List<string> keysResize = new List<string> { "Just Resize", "Crop and Resize", "Resize and Fill" };
        /// <summary>
        /// Control-mode names. They match controlmode in SolveInstance in order and text, and that
        /// list supplies the value that is sent.
        /// </summary>
        List<string> keysCtrlMode = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };

        /// <summary>
        /// Every handler below is attached to the same ParameterSourcesChanged event and filters on
        /// parameter side and input index itself. Each wiring change therefore runs all six
        /// handlers, and each one acts only on its own input.
        /// </summary>
        public AItxtToimgV3Component() : base("AItxtToimgV3_loc", "LA_AItxtToimgV3_loc",
            "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine for  AI generative art creations or even as render engine. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info. This component executes the Text to Image mode with/without ControlNet.\nby Paolo Verdi",
            "Zallenia", "3.AI") {
            // Primo Component con ValueListDropDown
            Params.ParameterSourcesChanged += CNversParamSourcesChanged;
            // Both mode handlers listen on input 1. Which of them rebuilds the list depends on the
            // version value present on input 0 at the moment the wire is connected.
            Params.ParameterSourcesChanged += ModeCN1ParamSourcesChanged;
            Params.ParameterSourcesChanged += ModeCN0ParamSourcesChanged;
            // Secondo Component con ValueListDropDown di Sampler
            Params.ParameterSourcesChanged += SamplerParamSourcesChanged;
            //Terzo Component con ValueListDropDown di CtrlMode
            Params.ParameterSourcesChanged += CtrlModeParamSourcesChanged;
            //Quarto Component con ValueListDropDown di Resize
            Params.ParameterSourcesChanged += ResizeParamSourcesChanged;
            // Setta lowVramEnabled a false
            _lowVramEnabled = false;
            // Together with the preceding assignment, this fixes the start state of a new
            // component: Low VRAM is off despite its field initializer, and Pixel Perfect is on.
            _pixelPerfectEnabled = true; // Pixel Perfect di default a true

            // Inizializza il percorso dello stili
            SDStyleManager.SetStylesFilePath(SDwebuiGlobalPath.GetStylesPath());
        }

        // Low Vram event handler (toggle)
        private void LowVramClicked(object sender, EventArgs e) {
            // CheckOnClick has already flipped the item's check mark before this handler runs, so
            // Checked is the new state to store.
            _lowVramEnabled = ((ToolStripMenuItem)sender).Checked;
            // Expiring with recompute set to true re-solves the component at once. When Start is
            // true, that sends a new request to the server with the changed setting.
            ExpireSolution(true);
        }
        // Pixel Perfect event handler (toggle singolo)
        private void PixelPerfectClicked(object sender, EventArgs e) {
            // Same pattern as Low VRAM: store the toggled state, then re-solve.
            _pixelPerfectEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        /// <summary>
        /// Acts only when a source was connected to input 0. A GH_ValueList source is rebuilt in
        /// place: its selected name is remembered, its items are replaced with the keysCNvers names
        /// carrying values '0', '1', and so on, and the item with the remembered name is
        /// reselected. Other source types, such as sliders or panels, are left untouched.
        /// </summary>
        private void CNversParamSourcesChanged(object sender, GH_ParamServerEventArgs eCNvers) {
            if ((eCNvers.ParameterSide == GH_ParameterSide.Input) && (eCNvers.ParameterIndex == 0)) {
                foreach (IGH_Param param in eCNvers.Parameter.Sources) {
                    if (param is GH_ValueList) {
                        GH_ValueList valueList = param as GH_ValueList;
                        // Reads the first selected item before the clear, so the user's choice
                        // survives the rebuild. This read needs the list to have at least one
                        // selected item.
                        string selectedItemName = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int k = 0;
                        string itemValue = string.Empty;
                        for (int i = 0; i < keysCNvers.Count; i++) {
                            // The value is the index written as text. The integer input casts it
                            // back to 0, 1 and so on, and SolveInstance uses that number directly
                            // as a list index.
                            itemValue = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysCNvers[i], itemValue));
                            if (selectedItemName == keysCNvers[i]) {
                                k = i;
                            }
                        }
                        // k stays 0 when no name matches. For example, a freshly dropped list
                        // whose default items carry other names ends up on the first version.
                        valueList.SelectItem(k);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "CN_version";
                        // Expiring the list pushes its new value downstream, so this component
                        // re-solves with it.
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a value list on input 1 with the v1.0 mode names, but only while the version
        /// flowing into input 0 is 0. The check happens only at connection time, so switching the
        /// version later leaves the old names in place until the list is reconnected; the remark in
        /// SolveInstance asks the user to do that.
        /// </summary>
        private void ModeCN0ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN0mode) {
            if ((eCN0mode.ParameterSide == GH_ParameterSide.Input) && (eCN0mode.ParameterIndex == 1)) {
                foreach (IGH_Param param in eCN0mode.Parameter.Sources) {
                    int modeCNvers = 0;
                    // The version is read from the data currently held by the first source of
                    // input 0, and stays 0 when it has none. If several values are there, the last
                    // one cast wins.
                    if (Params.Input[0].SourceCount > 0)
                    foreach (Grasshopper.Kernel.Types.IGH_Goo goo in Params.Input[0].Sources[0].VolatileData.AllData(false)) {
                        goo.CastTo(out modeCNvers);
                    }
                    // With version 1, the v1.1 handler fills this same list instead. A source that
                    // is not a value list is never modified.
                    if ((param is GH_ValueList) && (modeCNvers == 0)) {
                        GH_ValueList valueList = param as GH_ValueList;
                        string selectedItemName = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int k = 0;
                        string itemValue = string.Empty;
                        for (int i = 0; i < keysCN0mode.Count; i++) {
                            itemValue = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysCN0mode[i], itemValue));
                            if (selectedItemName == keysCN0mode[i]) {
                                k = i;
                            }
                        }
                        valueList.SelectItem(k);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        // The nickname tells the user which version the mode names belong to.
                        valueList.NickName = "CN_v1.0 | Mode";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of the v1.0 handler for version value 1, filling the list with the longer v1.1
        /// mode names. A version value other than 0 or 1 makes neither handler act, although
        /// SolveInstance treats every nonzero version as v1.X.
        /// </summary>
        private void ModeCN1ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN1mode) {
            if ((eCN1mode.ParameterSide == GH_ParameterSide.Input) && (eCN1mode.ParameterIndex == 1)) {
                foreach (IGH_Param param in eCN1mode.Parameter.Sources) {
                    int modeCNvers = 0;
                    if (Params.Input[0].SourceCount > 0)
                    foreach (Grasshopper.Kernel.Types.IGH_Goo goo in Params.Input[0].Sources[0].VolatileData.AllData(false)) {
                        goo.CastTo(out modeCNvers);
                    }
                    if ((param is GH_ValueList) && (modeCNvers == 1)) {
                        GH_ValueList valueList = param as GH_ValueList;
                        string selectedItemName = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int k = 0;
                        string itemValue = string.Empty;
                        for (int i = 0; i < keysCN1mode.Count; i++) {
                            itemValue = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysCN1mode[i], itemValue));
                            if (selectedItemName == keysCN1mode[i]) {
                                k = i;
                            }
                        }
                        valueList.SelectItem(k);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "CN_v1.1 | Mode";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Sampler dropdown on input 17, rebuilt with the same routine as the version list. A
        /// previously selected name that no longer exists falls back to the first entry, 'DPM++
        /// 2M'.
        /// </summary>
        private void SamplerParamSourcesChanged(object sender, GH_ParamServerEventArgs eSamp) {
            if ((eSamp.ParameterSide == GH_ParameterSide.Input) && (eSamp.ParameterIndex == 17)) {
                foreach (IGH_Param param in eSamp.Parameter.Sources) {
                    if (param is GH_ValueList) {
                        GH_ValueList valueList = param as GH_ValueList;
                        string selectedItemName = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int k = 0;
                        string itemValue = string.Empty;
                        for (int i = 0; i < keysSampler.Count; i++) {
                            itemValue = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysSampler[i], itemValue));
                            if (selectedItemName == keysSampler[i])
                                k = i;
                        }
                        valueList.SelectItem(k);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "Samplers";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Control-mode dropdown on input 14, rebuilt with keysCtrlMode using the same
        /// rebuild-and-reselect routine.
        /// </summary>
        private void CtrlModeParamSourcesChanged(object sender, GH_ParamServerEventArgs eCtrl) {
            if ((eCtrl.ParameterSide == GH_ParameterSide.Input) && (eCtrl.ParameterIndex == 14)) {
                foreach (IGH_Param param in eCtrl.Parameter.Sources) {
                    if (param is GH_ValueList) {
                        GH_ValueList valueList = param as GH_ValueList;
                        string selectedItemName = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int k = 0;
                        string itemValue = string.Empty;
                        for (int i = 0; i < keysCtrlMode.Count; i++) {
                            itemValue = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysCtrlMode[i], itemValue));
                            if (selectedItemName == keysCtrlMode[i])
                                k = i;
                        }
                        valueList.SelectItem(k);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "CtrlMode";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Resize dropdown on input 15, rebuilt with keysResize. Reconnecting keeps the selection
        /// by display name, not by position.
        /// </summary>
        private void ResizeParamSourcesChanged(object sender, GH_ParamServerEventArgs eRes) {
            if ((eRes.ParameterSide == GH_ParameterSide.Input) && (eRes.ParameterIndex == 15)) {
                foreach (IGH_Param param in eRes.Parameter.Sources) {
                    if (param is GH_ValueList) {
                        GH_ValueList valueList = param as GH_ValueList;
                        string selectedItemName = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int k = 0;
                        string itemValue = string.Empty;
                        for (int i = 0; i < keysResize.Count; i++) {
                            itemValue = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysResize[i], itemValue));
                            if (selectedItemName == keysResize[i])
                                k = i;
                        }
                        valueList.SelectItem(k);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "Resize";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        // Legge la versione di ControlNet
        private string GetControlNetVersionFromFile() {
            // Returns either the captured version digits or a short status sentence, and never
            // throws to the caller. The result is placed straight into the info text, so a message
            // such as 'Version file not found' appears there as written.
            try {
                // Ottieni il percorso del file
                string filePath = SDwebuiGlobalPath.GetControlNetVersionPath();

                // An empty path means the global base path has not been configured yet.
                if (string.IsNullOrEmpty(filePath))
                {
                    return "Base path not set";
                }

                if (!File.Exists(filePath))
                {
                    return "Version file not found";
                }

                // Leggi il file
                string fileContent = File.ReadAllText(filePath);

                // Cerca il pattern "version_flag = 'v1.1.455'"
                System.Text.RegularExpressions.Match versionMatch = System.Text.RegularExpressions.Regex.Match(fileContent, @"version_flag\s*=\s*'v(\d+\.\d+\.\d+)'");

                // The group captures only the three dotted numbers after the leading v, so a file
                // line version_flag = 'v2.3.10' yields '2.3.10'. The value must be in single
                // quotes; double quotes or a version with fewer parts falls through to the
                // pattern-not-found message.
                if (versionMatch.Success)
                {
                    return versionMatch.Groups[1].Value;
                }
                else
                {
                    return "Version pattern not found";
                }
            }
            catch (Exception ex)
            {
                // Any IO or access failure is folded into the returned text rather than
                // propagated.
                return "Error reading version: " + ex.Message;
            }
        }

        /// <summary>
        /// Registration order defines the input indexes used everywhere else in this class.
        /// Timeout, BaseIMG, negative prompt, steps, cfg, weight, guidance, size, image count and
        /// seed get defaults here. Version, mode, directory, prompt, control mode, resize, sampler
        /// and start have none and rely on wired data.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) {
            pManager.AddIntegerParameter("CN version", "CNvers", "Select the ControlNET version. Remember that 'LaunchSDlocal' component should point at different Stable Diffusion folder according to the CN vesion selected and installed on your machine", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode to run", GH_ParamAccess.item);
            // Default of 10 minutes. SolveInstance ignores the read value when nothing is wired
            // here and uses 600000 ms directly.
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
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Resize", "Resize", "Type of resizing modes", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            // The seed is text so that values beyond the int range can be typed; SolveInstance
            // parses it as a long.
            pManager.AddTextParameter("Seed", "Seed", "Seed value to discretize the process settings (up to 10 digits)", GH_ParamAccess.item, "0");
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);
            // Locks every input nickname, so the fixed labels that the remarks and value-list
            // nicknames refer to cannot be renamed on the canvas.
            for (int k = 0; k < pManager.ParamCount; ++k)
                pManager[k].MutableNickName = false;
        }

        /// <summary>
        /// Output 0 is a list of paths; output 1 is a single info string.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) {
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        // Keeps component name unchangeable
        protected override void BeforeSolveInstance() {
            // Also locks the component's own nickname, not just its parameters, and reapplies this
            // on every solve.
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        // Aggiunta delle opzioni al menu del componente
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu) {
            base.AppendAdditionalComponentMenuItems(menu);
            System.Windows.Forms.ToolStripMenuItem controlnetSettingsLabel = GH_DocumentObject.Menu_AppendItem(menu, "ControlNET general settings", null, Properties.Resources.controlnet_logo2_24);
            // Menu_AppendItem adds the item at the end, so the last item is the heading just
            // created. Disabling it turns it into a non-clickable label above the toggles.
            menu.Items[menu.Items.Count - 1].Enabled = false;
            // Toggle Low VRAM
            ToolStripMenuItem lowVramItem = new ToolStripMenuItem("Low VRAM", null, new EventHandler(LowVramClicked))
            {
                CheckOnClick = true,
                Checked = _lowVramEnabled
            };
            // Grasshopper rebuilds these menu items each time the context menu opens, so the check
            // marks are read back from the fields rather than kept by the items.
            menu.Items.Add(lowVramItem);

            // Toggle Pixel Perfect
            ToolStripMenuItem pixelPerfectItem = new ToolStripMenuItem("Pixel Perfect", null, new EventHandler(PixelPerfectClicked))
            {
                CheckOnClick = true,
                Checked = _pixelPerfectEnabled
            };
            menu.Items.Add(pixelPerfectItem);

            menu.Items.Add(new ToolStripSeparator());

            System.Windows.Forms.ToolStripMenuItem samplingTypeLabel = GH_DocumentObject.Menu_AppendItem(menu, "Sampling Type", null);
            // Second heading, disabled in the same way, for the scheduler choices.
            menu.Items[menu.Items.Count - 1].Enabled = false;
            // Sampling selector (mutuamente esclusivo)
            ToolStripMenuItem AutomaticItem = new ToolStripMenuItem("Automatic", null, new EventHandler(AutomaticClicked))
            {
                Checked = _automaticEnabled
            };
            // These three items have no CheckOnClick. Clicking runs a handler that rewrites all
            // three flags, and the next time the menu opens exactly the chosen item shows a check
            // mark.
            menu.Items.Add(AutomaticItem);

            ToolStripMenuItem UniformItem = new ToolStripMenuItem("Uniform", null, new EventHandler(UniformClicked))
            {
                Checked = _uniformEnabled
            };
            menu.Items.Add(UniformItem);

            ToolStripMenuItem KarrasItem = new ToolStripMenuItem("Karras", null, new EventHandler(KarrasClicked))
            {
                Checked = _karrasEnabled
            };
            menu.Items.Add(KarrasItem);

            menu.Items.Add(new ToolStripSeparator());

            // Each of these items opens a web page through its click handler below; the images are
            // embedded resources.
            System.Windows.Forms.ToolStripMenuItem infoSep = GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            System.Windows.Forms.ToolStripMenuItem helpSep = GH_DocumentObject.Menu_AppendItem(menu, "Project Info", menu_A_DoClick, Properties.Resources.resprj_logo1_24);
            System.Windows.Forms.ToolStripMenuItem helpSep2 = GH_DocumentObject.Menu_AppendItem(menu, "About SD locally", menu_B_DoClick, Properties.Resources.comps_logo1_24);
            System.Windows.Forms.ToolStripMenuItem helpSep3 = GH_DocumentObject.Menu_AppendItem(menu, "Requirements", menu_C_DoClick, Properties.Resources.requirem_logo1_24);
        }

        // Low Vram handlers (toggle singolo)
        private void LowVramTrue_Clicked(object sender, EventArgs e) {
            _lowVramEnabled = true;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items) {
                if (item.Text == "False") item.Checked = false;
            }
            ExpireSolution(true);
        }
        private void LowVramFalse_Clicked(object sender, EventArgs e) {
            _lowVramEnabled = false;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items) {
                if (item.Text == "True") item.Checked = false;
            }
            ExpireSolution(true);
        }

        // Pixel Perfect handlers (toggle singolo)
        private void PixelPerfectTrue_Clicked(object sender, EventArgs e) {
            _pixelPerfectEnabled = true;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items) {
                if (item.Text == "False") item.Checked = false;
            }
            ExpireSolution(true);
        }
        private void PixelPerfectFalse_Clicked(object sender, EventArgs e) {
            _pixelPerfectEnabled = false;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items) {
                if (item.Text == "True") item.Checked = false;
            }
            ExpireSolution(true);
        }

        // Automatic handler
        private void AutomaticClicked(object sender, EventArgs e) {
            // Each scheduler handler writes all three flags so that exactly one is true, then
            // re-solves. Clicking the item that is already selected still triggers a new solve
            // and, with Start on, a new request.
            _automaticEnabled = true;
            _uniformEnabled = false;
            _karrasEnabled = false;
            ExpireSolution(true);
        }

        // Uniform handler
        private void UniformClicked(object sender, EventArgs e) {
            _automaticEnabled = false;
            _uniformEnabled = true;
            _karrasEnabled = false;
            ExpireSolution(true);
        }

        // Karras handler
        private void KarrasClicked(object sender, EventArgs e) {
            _automaticEnabled = false;
            _uniformEnabled = false;
            _karrasEnabled = true;
            ExpireSolution(true);
        }

        //Zallenia Dev
        public bool myMenu_info = false;
        private void menu_info_DoClick(object sender, EventArgs e) {
            if (myMenu_info = !myMenu_info) {
                Process.Start("https://toolkit-blog.example/blog/galnetix/");
            }
        }
        //help
        public bool myMenu_A = false;
        private void menu_A_DoClick(object sender, EventArgs e) {
            if (myMenu_A = !myMenu_A) {
                Process.Start("https://toolkit-blog.example/blog/atoolkit-research-project/");
            }
        }

        //help2
        public bool myMenu_B = false;
        private void menu_B_DoClick(object sender, EventArgs e) {
            if (myMenu_B = !myMenu_B) {
                Process.Start("https://toolkit-blog.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }

        //help3
        public bool myMenu_C = false;
        private void menu_C_DoClick(object sender, EventArgs e) {
            if (myMenu_C = !myMenu_C) {
                Process.Start("https://toolkit-blog.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }

        /// <summary>
        /// Reads inputs in index order, returning early with no outputs whenever a required value
        /// is missing, then branches on Start. With Start on, it builds either a ControlNet or a
        /// basic JSON payload and posts it synchronously. It writes each returned image to the
        /// directory with the info text embedded as metadata, then outputs every PNG path in that
        /// folder. With Start off, it only prepares the directory and reports the PNG files already
        /// there. The request blocks the solver until the server answers or the timeout elapses.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) {
            // This local hides the field of the same name. It is created only when Start is true
            // and disposed in that branch's finally block.
            var progressMonitor = default(SDProgressMonitor);
            int modeCNvers = 0;
            // With no wire on input 0, the version comes from whatever persistent value the
            // parameter holds, and stays 0 if GetData finds nothing.
            if (Params.Input[0].SourceCount == 0) {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect a value list component to \"Mode\" to autopopulate it.\nRemember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(0, ref modeCNvers);
            } else {
                DA.GetData(0, ref modeCNvers);
                // A shared flag in ListenMsgBox is cleared whenever the chosen version is anything
                // but 1; for version 1 it is left unchanged.
                if (GalneTix.Utils.ListenMsgBox.CNmsgBox) {
                    if (!(modeCNvers == 1)) {
                        GalneTix.Utils.ListenMsgBox.CNmsgBox = false;
                    }
                }
            }

            // Starts at 1, so a mode that cannot be read is treated as a ControlNet mode rather
            // than the basic one.
            int modeCN = 1;
            if (Params.Input[1].SourceCount == 0) {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Connect a value list component to \"Mode\" to autopopulate it.\nRemember, if you change CNvers, please connect again the value list to \"Mode\" param!");
                DA.GetData(1, ref modeCN);
            } else {
                DA.GetData(1, ref modeCN);
            }

            int timeOut = 0;
            if (!DA.GetData(2, ref timeOut)) { return; }
            int timeR = 0;
            int inTime = Params.Input[2].SourceCount;
            // Unwired means the 10-minute default, applied as 600000 ms. A wired value is in
            // minutes, so 15 becomes 15 * 60 * 1000 = 900000 ms for HttpWebRequest.Timeout.
            if (inTime == 0) {
                timeR = 600000;
            } else {
                timeR = timeOut * 60 * 1000;
            }

            string directory = "";
            // The directory has no default, so an unwired input ends the solve here before any
            // output is set.
            if (!DA.GetData(3, ref directory)) { return; }

            string baseIMGpath = "";
            // Inputs 4, 9, 10, 11 and 15 matter only in ControlNet modes, and each follows the
            // same four-way pattern. For mode 0 the input is made optional and a remark says it is
            // unused. For a ControlNet mode with nothing wired it is marked required and a message
            // is shown. Otherwise the value is simply read. The value is read in every branch, so
            // a default still reaches the payload.
            if ((modeCN == 0) && (Params.Input[4].SourceCount != 0)) {
                Params.Input[4].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "BaseIMG is not required");
                DA.GetData(4, ref baseIMGpath);
            } else if ((modeCN == 0) && (Params.Input[4].SourceCount == 0)) {
                Params.Input[4].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo BaseIMG required");
                DA.GetData(4, ref baseIMGpath);
            } else if ((modeCN != 0) && (Params.Input[4].SourceCount == 0)) {
                Params.Input[4].Optional = false;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BaseIMG is required!");
                DA.GetData(4, ref baseIMGpath);
            } else {
                DA.GetData(4, ref baseIMGpath);
            }

            string prompt = "";
            if (!DA.GetData(5, ref prompt)) { return; }

            string nPrompt = "";
            if (!DA.GetData(6, ref nPrompt)) { return; }

            int steps = 10;
            if (!DA.GetData(7, ref steps)) { return; }

            double cfg = 8.0;
            if (!DA.GetData(8, ref cfg)) { return; }

            double weight = 1.0;
            // Weight is sent only in ControlNet units. For mode 0 it is still read, but nothing
            // uses it.
            if ((modeCN == 0) && (Params.Input[9].SourceCount != 0)) {
                Params.Input[9].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight is not required");
                DA.GetData(9, ref weight);
            } else if ((modeCN == 0) && (Params.Input[9].SourceCount == 0)) {
                Params.Input[9].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Weight required");
                DA.GetData(9, ref weight);
            } else if ((modeCN != 0) && (Params.Input[9].SourceCount == 0)) {
                Params.Input[9].Optional = false;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Weight could be required.\nDefault=1");
                DA.GetData(9, ref weight);
            } else {
                DA.GetData(9, ref weight);
            }

            double guidStart = 0;
            // Both guidance values are passed to the ControlNet unit exactly as read, with no
            // range or ordering check in this method.
            if ((modeCN == 0) && (Params.Input[10].SourceCount != 0)) {
                Params.Input[10].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gstart is not required");
                DA.GetData(10, ref guidStart);
            } else if ((modeCN == 0) && (Params.Input[10].SourceCount == 0)) {
                Params.Input[10].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Gstart required");
                DA.GetData(10, ref guidStart);
            } else if ((modeCN != 0) && (Params.Input[10].SourceCount == 0)) {
                Params.Input[10].Optional = false;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gstart could be required.\nDefault=0.0");
                DA.GetData(10, ref guidStart);
            } else {
                DA.GetData(10, ref guidStart);
            }

            double guidEnd = 1;
            if ((modeCN == 0) && (Params.Input[11].SourceCount != 0)) {
                Params.Input[11].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gend is not required");
                DA.GetData(11, ref guidEnd);
            } else if ((modeCN == 0) && (Params.Input[11].SourceCount == 0)) {
                Params.Input[11].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Gend required");
                DA.GetData(11, ref guidEnd);
            } else if ((modeCN != 0) && (Params.Input[11].SourceCount == 0)) {
                Params.Input[11].Optional = false;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Gend could be required.\nDefault=1.0");
                DA.GetData(11, ref guidEnd);
            } else {
                DA.GetData(11, ref guidEnd);
            }

            int widthIMG = 512;
            if (!DA.GetData(12, ref widthIMG)) { return; }

            int heightIMG = 512;
            if (!DA.GetData(13, ref heightIMG)) { return; }

            int CNmode = 0;
            // CNmode is the control-mode index into controlmode, distinct from modeCN, the
            // preprocessing mode. Both come from value lists, and the two are easy to confuse.
            if (!DA.GetData(14, ref CNmode)) { return; }

            int resizeMode = 0;
            // The resize index selects from resize for the payload and from keysResize for the
            // info text.
            if ((modeCN == 0) && (Params.Input[15].SourceCount != 0)) {
                Params.Input[15].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Resize is not required");
                DA.GetData(15, ref resizeMode);
            } else if ((modeCN == 0) && (Params.Input[15].SourceCount == 0)) {
                Params.Input[15].Optional = true;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "T2I Basic selected.\nNo Resize required");
                DA.GetData(15, ref resizeMode);
            } else if ((modeCN != 0) && (Params.Input[15].SourceCount == 0)) {
                Params.Input[15].Optional = false;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Resize could be required.\nDefault=1.0");
                DA.GetData(15, ref resizeMode);
            } else {
                DA.GetData(15, ref resizeMode);
            }

            int numImgs = 1;
            if (!DA.GetData(16, ref numImgs)) { return; }

            int indexMethodSamp = 0;
            // Index into techSampler. A value outside the list throws when the payload is built,
            // inside the try that reports errors, so it fails only when Start is on.
            if (!DA.GetData(17, ref indexMethodSamp)) { return; }

            string seedValue = "0";
            if (!DA.GetData(18, ref seedValue)) { return; }

            long outSeed;
            // An unwired seed input or empty text gives -1. Wired text must parse as a long:
            // '4242' gives 4242 and '0' gives 0, while '42a' raises the format error below, which
            // ends the solve with no outputs.
            int inSeed = Params.Input[18].SourceCount;
            try {
                // The throw expression routes a parse failure to the catch with a single readable
                // message.
                outSeed = string.IsNullOrEmpty(seedValue) || (inSeed == 0) ? -1
                    : long.TryParse(seedValue, out outSeed) ? outSeed : throw new Exception("Invalid seed number format");
            } catch (Exception ex) {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            bool runIt = false;
            // Start has no default, so nothing is output until it is wired.
            if (!DA.GetData(19, ref runIt)) { return; }

            // Definisce un'output List
            List<string> outPNGlist = new List<string>();

            // Inizializza info come vuoto
            string infoOut = "Not yet run...";

            // Any version value other than 0 selects the v1.X tables below.
            int prcType = modeCNvers;
            List<string> cnModel = new List<string>();
            List<string> cnPrep = new List<string>();
            List<string> cnMO = new List<string>();

            // Differenzia le liste in base alla versione selezionata
            if (prcType == 0) // v1.0
            {
                this.Message = "ControlNET v1.0";
                // v1.0 tables. cnModel, cnPrep and cnMO run parallel to keysCN0mode, so modeCN
                // picks one model name, one preprocessor and one short file tag. Several modes
                // share a model and differ only by preprocessor; for example, depth and
                // depth_leres both use the depth model.
                cnModel = new List<string> { "None", "control_sd15_canny [fef5e48e]", "control_sd15_depth [fef5e48e]", "control_sd15_depth [fef5e48e]", "control_sd15_hed [fef5e48e]", "control_sd15_mlsd [fef5e48e]", "control_sd15_normal [fef5e48e]", "control_sd15_openpose [fef5e48e]", "control_sd15_openpose [fef5e48e]", "control_sd15_scribble [fef5e48e]", "control_sd15_scribble [fef5e48e]", "control_sd15_seg [fef5e48e]" };
                cnPrep = new List<string> { "none", "canny", "depth", "depth_leres", "hed", "mlsd", "normal_map", "openpose", "openpose_hand", "scribble", "fake_scribble", "segmentation" };
                // cnMO holds the short mode tags that become part of the output filenames.
                cnMO = new List<string> { "bsc", "cny", "dpt", "dptL", "hed", "mlsd", "nrm", "pse", "pseH", "scb", "Fscb", "seg" };
            } else // v1.X.X
              {
                this.Message = "ControlNET v1.X";
                // v1.X tables, parallel to keysCN1mode. Many entries repeat a model with different
                // preprocessors, and the two recolor modes carry the model name 'None'.
                cnModel = new List<string> { "None", "control_v11p_sd15_canny [d14c016b]", "control_v11p_sd15_canny [d14c016b]", "control_v11p_sd15_mlsd [aca30ff0]", "control_v11p_sd15_mlsd [aca30ff0]", "control_v11p_sd15_lineart [43d4be0d]", "control_v11p_sd15_lineart [43d4be0d]", "control_v11p_sd15_lineart [43d4be0d]", "control_v11p_sd15_lineart [43d4be0d]", "control_v11p_sd15s2_lineart_anime [3825e83e]", "control_v11p_sd15s2_lineart_anime [3825e83e]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_softedge [a8575a2a]", "control_v11p_sd15_scribble [d4ba51ff]", "control_v11p_sd15_scribble [d4ba51ff]", "control_v11p_sd15_scribble [d4ba51ff]", "control_v11p_sd15_scribble [d4ba51ff]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11p_sd15_seg [e1f51eb9]", "control_v11p_sd15_seg [e1f51eb9]", "control_v11p_sd15_seg [e1f51eb9]", "control_v11p_sd15_seg [e1f51eb9]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11p_sd15_openpose [cab727d4]", "control_v11e_sd15_shuffle [526bfdae]", "control_v11p_sd15_normalbae [316696f1]", "control_v11p_sd15_normalbae [316696f1]", "control_v11p_sd15_normalbae [316696f1]", "None", "None", "control_v11f1e_sd15_tile [a371b31b]", "control_v11f1e_sd15_tile [a371b31b]", "control_v11f1e_sd15_tile [a371b31b]", "control_v11f1e_sd15_tile [a371b31b]" };
                cnPrep = new List<string> { "none", "canny", "canny_invert (from white bg & black line)", "mlsd", "mlsd_invert (from white bg & black line)", "lineart_standard (from white bg & black line)", "lineart_invert (from white bg & black line)", "lineart_realistic", "lineart_coarse", "lineart_anime_denoise", "lineart_anime", "softedge_pidinet", "softedge_teed", "softedge_pidisafe", "softedge_hedsafe", "softedge_hed", "scribble_pidinet", "scribble_invert (from white bg & black line)", "scribble_xdog", "scribble_hed", "depth_midas", "depth_zoe", "depth_leres++", "depth_leres", "depth_hand_refiner", "depth_anything", "seg_ofade20k", "seg_ufade20k", "seg_ofcoco", "seg_anime_face", "openpose_full", "openpose_hand", "openpose_faceonly", "openpose_face", "openpose", "dw_openpose_full", "densepose_parula (black bg & blue torso)", "densepose (pruple bg & purple torso)", "animal_openpose", "shuffle", "normal_bae", "normal_midas", "normal_dsine", "recolor_luminance", "recolor_intensity", "tile_resample", "tile_colorfix+sharp", "tile_colorfix", "blur_gaussian" };
                cnMO = new List<string> { "bsc", "cny", "cnyWB", "mlsd", "mlsdWB", "lartS", "lartWB", "lartR", "lartC", "lartAD", "lartA", "softPN", "softT", "softPS", "softHS", "softH", "scbP", "scbWB", "scbX", "scbH", "dptM", "dptZ", "dptLL", "dptL", "dptH", "dptA", "segOA", "segUA", "segOC", "segAF", "pse", "pseH", "pseFO", "pseF", "pse", "pseFU", "pseBB", "psePP", "pseA", "shff", "nrmB", "nrmM", "nrmD", "recL", "recI", "tilR", "tilCxS", "tilCx", "tilG" };
            }

            // Creates a prefix filename
            string filePrefix = "";
            // The filename prefix separates basic runs (T2I) from ControlNet runs (T2I_CN).
            if (modeCN == 0) {
                filePrefix = "T2I";
            } else {
                filePrefix = "T2I_CN";
            }

            // These three lists hold the strings actually sent to the server. The dropdown lists
            // at the top of the class only supply indexes and display text.
            List<string> resize = new List<string> { "Just Resize", "Scale to Fit (Inner Fit)", "Envelope (Outer Fit)" };
            List<string> controlmode = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };
            List<string> techSampler = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun",  "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" };

            // Filled with a fresh directory listing after each image is saved.
            string[] files;

            // JSON sender calling the port python launcher
            string ipAddress = ListenIPport.IPaddress;
            // Server address and port come from shared static settings, so every instance of this
            // component posts to the same server.
            string customPort = ListenIPport.CustPort;

            // Both modes post to the same txt2img endpoint. ControlNet is switched on through
            // alwayson_scripts in the payload, not through a different URL.
            string BaseURL = $"http://{ipAddress}:{customPort}";
            string apiUrl = "";
            if (modeCN != 0) {
                apiUrl = $"{BaseURL}/sdapi/v1/txt2img";
            } else if (modeCN == 0) {
                apiUrl = $"{BaseURL}/sdapi/v1/txt2img";
            }

            // Inizializza il progress monitor all'inizio
            progressMonitor = null;

            // Nothing below contacts the server unless Start is true.
            if (runIt) {
                try {
                    string apiBaseUrl = $"http://{ipAddress}:{customPort}";
                    // The monitor polls the same server base URL on a thread-pool task that is
                    // never awaited, while the blocking request below runs. The finally block
                    // disposes it whether the request succeeds or fails.
                    progressMonitor = new SDProgressMonitor(apiBaseUrl);

                    // Avvia il monitoring in background
                    _ = Task.Run(async () => await progressMonitor.StartMonitoring());

                    string json = "";

                    // ControlNet modes send the base image PNG-encoded as base64 inside an
                    // alwayson_scripts unit. Mode 0 takes the anonymous-object branch, which omits
                    // every ControlNet field.
                    if (modeCN != 0) {
                        // Read Image as bitmap
                        Bitmap imageInput = new Bitmap(baseIMGpath);

                        // Convert image to string
                        string imgAsstring = "";

                        // Get active model and params
                        var alwaysonjson = new Dictionary<string, Dictionary<string, object>>();
                        // cnet holds one 'args' entry: a list containing a single unit dictionary,
                        // so exactly one ControlNet unit is sent per request.
                        var cnet = new Dictionary<string, object>();

                        // v1.0 units use the older field names input_image and lowvram and include
                        // guidance and guessmode, which the v1.X unit does not.
                        if (modeCNvers == 0) {
                            imgAsstring = CustomFX.ToBase64String(imageInput, ImageFormat.Png);
                            cnet.Add("args", new List<Dictionary<string, object>> {
                                    new Dictionary<string, object> {
                                        { "input_image", imgAsstring },
                                        { "mask", "" },
                                        { "module", cnPrep[modeCN] },
                                        { "model", cnModel[modeCN] },
                                        { "weight", weight },
                                        { "resize_mode", resize[resizeMode] },
                                        { "lowvram", true }, // Low VRAM sempre a true per v1.0
                                        { "processor_res", 512 },
                                        // Fixed threshold settings
                                        { "threshold_a", 100 },
                                        { "threshold_b", 200 },
                                        { "guidance", 1 },
                                        { "guidance_start", guidStart },
                                        { "guidance_end", guidEnd },
                                        { "guessmode", false }
                                    }
                                });
                        } else {
                            // The v1.X path encodes the PNG bytes inline. Its unit takes low_vram
                            // and pixel_perfect from the menu toggles, and its thresholds from
                            // CN_GlobalThresholdSettings, which all components share.
                            using (MemoryStream ms = new MemoryStream()) {
                                imageInput.Save(ms, ImageFormat.Png);
                                byte[] imageBytes = ms.ToArray();
                                string base64String = Convert.ToBase64String(imageBytes);
                                imgAsstring = base64String;
                            }
                            cnet.Add("args", new List<Dictionary<string, object>> {
                                    new Dictionary<string, object> {
                                        { "enabled", true },
                                        { "image", imgAsstring },
                                        { "module", cnPrep[modeCN] },
                                        { "model", cnModel[modeCN] },
                                        { "weight", weight },
                                        { "resize_mode", resize[resizeMode] },
                                        { "low_vram", _lowVramEnabled },
                                        { "processor_res", 512 },
                                        { "pulid_mode", "Fidelity" },
                                        { "threshold_a", CN_GlobalThresholdSettings.ThresholdA },
                                        { "threshold_b", CN_GlobalThresholdSettings.ThresholdB },
                                        { "guidance_start", guidStart },
                                        { "guidance_end", guidEnd },
                                        { "input_mode", "simple" },
                                        { "control_mode", controlmode[CNmode] },
                                        { "pixel_perfect", _pixelPerfectEnabled }
                                    }
                            });
                        }
                        // Released once encoded, because the payload carries only the base64
                        // string.
                        imageInput.Dispose();

                        // The script key differs by version: 'ControlNet' for version 1,
                        // 'controlnet' otherwise.
                        if (modeCNvers == 1) {
                            alwaysonjson.Add("ControlNet", cnet);
                        } else {
                            alwaysonjson.Add("controlnet", cnet);
                        }

                        // Aggiungi gli stili selezionati
                        var styles = SDStyleManager.GetStylesForAPI().Values.ToList();

                        // Full payload for ControlNet runs. batch_size is 1 and n_iter carries the
                        // image count, so N images are generated as N sequential batches of one.
                        // restore_faces is requested here but not in the basic payload. Styles
                        // come from the shared style manager.
                        var payload = new Dictionary<string, object> {
                            ["prompt"] = prompt,
                            ["negative_prompt"] = nPrompt,
                            ["seed"] = outSeed,
                            ["subseed"] = -1,
                            ["subseed_strength"] = 0,
                            ["batch_size"] = 1,
                            ["n_iter"] = numImgs,
                            ["steps"] = steps,
                            ["cfg_scale"] = cfg,
                            ["width"] = widthIMG,
                            ["height"] = heightIMG,
                            ["restore_faces"] = true,
                            ["eta"] = 0,
                            ["sampler_name"] = techSampler[indexMethodSamp],
                            ["scheduler"] = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras",
                            ["disable_extra_networks"] = false,
                            ["alwayson_scripts"] = alwaysonjson,
                            ["styles"] = styles  // Add styles to payload
                        };

                        // Newtonsoft serialises the nested dictionaries as JSON objects, using
                        // their keys exactly as written.
                        json = JsonConvert.SerializeObject(payload);
                    } else {
                        // The basic payload is an anonymous object. JsonConvert uses its member
                        // names as JSON keys, so renaming a member changes the field the server
                        // receives.
                        var payloadBasic = new {
                            prompt = prompt,
                            negative_prompt = nPrompt,
                            steps = steps,
                            cfg_scale = cfg,
                            width = widthIMG,
                            height = heightIMG,
                            n_iter = numImgs,
                            seed = outSeed,
                            sampler_name = techSampler[indexMethodSamp],
                            scheduler = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras",
                            styles = SDStyleManager.GetStylesForAPI().Values.ToList()  // Add styles
                        };
                        json = JsonConvert.SerializeObject(payloadBasic);
                    }

                    // Send the payload as API request
                    byte[] jbuffer = Encoding.UTF8.GetBytes(json);
                    // Synchronous POST. GetRequestStream and GetResponse block the solver thread
                    // until the server replies or timeR milliseconds pass; a timeout surfaces as a
                    // WebException in the outer catch.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(apiUrl);
                    request.Timeout = timeR;
                    request.KeepAlive = true;
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    // ContentLength is the UTF-8 byte count rather than the string length, because
                    // prompts may contain multi-byte characters.
                    request.ContentLength = jbuffer.Length;
                    using (Stream stream = request.GetRequestStream()) {
                        stream.Write(jbuffer, 0, jbuffer.Length);
                    }

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    // The whole JSON reply, including every base64 image, is read into one string
                    // before parsing.
                    string responseBody = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    // Deserializza JSON
                    var images = JsonConvert.DeserializeObject<dynamic>(responseBody);

                    // Estrai info dal response
                    string infotext = "";
                    try {
                        // Serialising images.info and parsing it again yields a value whose text
                        // form the regular expressions below search. An exception anywhere in this
                        // block drops to the fallback info text.
                        var info = JsonConvert.DeserializeObject<dynamic>(JsonConvert.SerializeObject(images.info));
                        string infoString = Convert.ToString(info);

                        // Variabili per contenere i valori estratti dalla stringa infotexts
                        string model = "";
                        string hash = "";
                        string seed = "";
                        string webuiVersion = "";
                        // Read once per run. A status sentence replaces the version whenever the
                        // file cannot be read or parsed.
                        string cnVersion = GetControlNetVersionFromFile();

                        // Estrai i valori specifici dalla stringa formattata
                        if (infoString.Contains("infotexts")) {
                            // Estrai la seed
                            var seedMatch = System.Text.RegularExpressions.Regex.Match(infoString, @"Seed:\s*(\d+)");
                            // Only digits are captured, so 'Seed: 987, Steps' gives '987'. With no
                            // match, seed stays empty in the info text.
                            if (seedMatch.Success) {
                                seed = seedMatch.Groups[1].Value.Trim();
                            }

                            // Estrai model hash e model name
                            var modelMatch = System.Text.RegularExpressions.Regex.Match(infoString, @"Model hash:\s*([^,]+),\s*Model:\s*([^,\s]+)");
                            // Expects the hash and then the model, separated by a comma. 'Model
                            // hash: ab12, Model: m1,' gives hash 'ab12' and model 'm1'; the model
                            // name stops at the first comma or whitespace.
                            if (modelMatch.Success) {
                                hash = modelMatch.Groups[1].Value.Trim();
                                model = modelMatch.Groups[2].Value.Trim();
                            }

                            // Estrai version
                            var versionMatch = System.Text.RegularExpressions.Regex.Match(infoString, @"Version:\s*([^,\s""]+)");
                            // The character class also excludes double quotes, so a version at the
                            // end of a quoted JSON string does not pick up the closing quote.
                            if (versionMatch.Success) {
                                webuiVersion = versionMatch.Groups[1].Value.Trim();
                            }
                        }

                        // Crea info personalizzato completo
                        DateTime timeDate = DateTime.Now;
                        // Datetime uses the local clock. The timeout line prints the read input
                        // value in minutes, not timeR.
                        var customInfo = new List<string>
                        {
                            $"Datetime: {timeDate:dd/MM/yyyy HH:mm:ss}",
                            $"IP address: {ipAddress}:{customPort}",
                            $"Timeout: {timeOut} mins",
                            "",  // Linea vuota
                            $"Prompt: {prompt}",
                            "",
                            $"Negative Prompt: {nPrompt}",
                            ""
                        };

                        // Aggiungi info sugli stili se presenti
                        if (SDStyleManager.SelectedStyles.Count > 0) {
                            // Style names are listed only when at least one style is selected in
                            // the shared style manager.
                            var styleNames = SDStyleManager.GetFormattedStyleNames();
                            customInfo.Add($"Styles: {string.Join(", ", styleNames)}");
                            customInfo.Add("");
                        }

                        // Aggiungi info specifiche del processo
                        if (modeCN == 0) {
                            customInfo.AddRange(new[]
                            {
                            "ATk Process: T2I Basic",
                            $"ControlNet version: {cnVersion}",
                            "ATk CN Mode: None",
                            "Preprocess: Basic",
                            "Preprocess Model: Basic"
                        });
                        } else {
                            // ControlNet runs report the mode name, preprocessor and model using
                            // the same modeCN index as the payload, plus the control-mode and
                            // resize display names. Resize shows the dropdown text from
                            // keysResize, not the string that was sent.
                            customInfo.AddRange(new[]
                            {
                            $"ATk Process: CN v{(modeCNvers == 0 ? "1.0" : "1.X.X")}",
                            $"ControlNet version: {cnVersion}",
                            $"ATk CN Mode: {(modeCNvers == 0 ? keysCN0mode[modeCN] : keysCN1mode[modeCN])}",
                            $"Preprocess: {cnPrep[modeCN]}",
                            $"Preprocess Model: {cnModel[modeCN]}",
                            $"Control Mode: {controlmode[CNmode]}",
                            $"Resize Mode: {keysResize[resizeMode]}"
                        });
                        }

                        customInfo.Add("");
                        customInfo.AddRange(new[]
                        {
                        $"Steps: {steps}",
                        $"CFG scale: {cfg}"
                    });

                        // Weight and guidance lines appear only for ControlNet runs, matching
                        // where those values were sent.
                        if (modeCN != 0) {
                            customInfo.AddRange(new[]
                            {
                            $"Weight: {weight}",
                            $"Guidance Start: {guidStart}",
                            $"Guidance End: {guidEnd}"
                        });
                        }

                        // Seed here is the value parsed from the server's reply, so a requested -1
                        // shows the seed actually used, or nothing if parsing found no match.
                        customInfo.AddRange(new[]
                        {
                        $"Size: {widthIMG}x{heightIMG}",
                        $"N images: {numImgs}",
                        $"Sampler: {techSampler[indexMethodSamp]}",
                        $"Sampling type: {(_automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras")}",
                        $"Seed: {seed}",  // Usa la seed effettiva dalla generazione
                        ""  // Linea vuota
                    });

                        // Add CN global settings
                        customInfo.AddRange(new[]
                        {
                            $"Low VRAM mode: {(_lowVramEnabled ? "Enabled" : "Disabled")}",
                            $"Pixel Perfect: {(_pixelPerfectEnabled ? "Enabled" : "Disabled")}"
                        });

                        customInfo.Add(""); // Linea vuota

                        customInfo.AddRange(new[]
                        {
                        $"Model hash: {hash}",
                        $"Model: {model}",
                        $"WebUI version: {webuiVersion}"
                    });

                        // Lines are joined with \n; the result is embedded in every image of this
                        // run and becomes output 1.
                        infotext = string.Join("\n", customInfo);

                    } catch (Exception ex) {
                        // A failure while assembling the info is reported but does not stop the
                        // saving. A short fallback text with the prompt and the current time is
                        // embedded instead.
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Error extracting info: {ex.Message}");
                        infotext = $"Generated with Stable Diffusion\nPrompt: {prompt}\nTimestamp: {DateTime.Now}";
                    }

                    // Definisci il timestamp UNA SOLA VOLTA per tutto il batch
                    long timestamp = ((DateTimeOffset)DateTime.Now).ToUnixTimeSeconds();

                    // Crea la directory se non esiste
                    if (!Directory.Exists(directory)) {
                        // Created before the loop so the saves below have a target.
                        // Directory.CreateDirectory also creates any missing parent folders.
                        Directory.CreateDirectory(directory);
                    }

                    // Itera su tutte le immagini nella risposta
                    for (int i = 0; i < images.images.Count; i++) {
                        // images.images is the array of base64 strings in the reply; each string
                        // becomes one PNG file.
                        string imageAsStr = images.images[i]; // Prendi l'immagine i-esima

                        // Get bitmap from b64
                        Bitmap imageOutput = CustomFX.Base64StringToBitmap(imageAsStr);

                        // Save parameters
                        PropertyItem propertyItem = imageOutput.PropertyItems[0];
                        // PropertyItem has no public constructor, so an existing item from the
                        // decoded image is reused and rewritten. A decoded image with no property
                        // items makes the indexing above throw, and the outer catch reports it.
                        propertyItem.Id = 0x10e;
                        // Id 0x10E is the EXIF/TIFF ImageDescription tag, and type 2 means ASCII
                        // text.
                        propertyItem.Type = 2;
                        string value = infotext;
                        // ASCII encoding matches tag type 2, and the trailing zero byte terminates
                        // the string as that type requires. Characters outside ASCII, such as
                        // accented letters in a prompt, become '?'.
                        byte[] bytes = Encoding.ASCII.GetBytes(value + "\0");
                        propertyItem.Value = bytes;
                        propertyItem.Len = bytes.Length;
                        imageOutput.SetPropertyItem(propertyItem);

                        // Create filename con timestamp fisso e indice
                        string fileName1 = $"{filePrefix}-{cnMO[modeCN]}_img_{timestamp}_{i + 1}.png";
                        string filePath = Path.Combine(directory, fileName1);
                        imageOutput.Save(filePath);

                        // Update file list
                        files = Directory.GetFiles(directory, "*.png");
                        // The output is every PNG in the folder, including files from earlier
                        // runs, re-listed after each save; it is not limited to the images of this
                        // run.
                        outPNGlist = files.ToList();

                        response.Close();
                        request.Abort();

                        // Save Info value
                        infoOut = infotext;
                    }
                } catch (Exception ex) {
                    // A failure in building, sending, parsing or saving lands here and becomes an
                    // error message. The outputs below are still set with whatever was collected,
                    // often an empty list and 'Not yet run...'.
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Progress monitoring error: {ex.Message}");
                } finally {
                    // Runs on success and on failure, so background monitoring stops at the end of
                    // each run.
                    progressMonitor?.Dispose();
                }
            } else {
                // Gestione caso senza processo AI
                // Prima crea la directory se non esiste
                if (!string.IsNullOrEmpty(directory)) {
                    // Without Start, the component still creates the folder so that it is ready
                    // for a later run.
                    if (!Directory.Exists(directory)) {
                        Directory.CreateDirectory(directory);
                    }

                    // Aggiungi il percorso alla lista di output
                    outPNGlist.Add(directory);

                    // Controlla se ci sono file PNG nella directory
                    var existingFiles = Directory.GetFiles(directory, "*.png");
                    // In this branch the output list starts with the directory path itself,
                    // followed by any PNG files. With an empty folder, the list holds only the
                    // path.
                    if (existingFiles.Length > 0) {
                        // Se ci sono file PNG, aggiungili alla lista
                        outPNGlist.AddRange(existingFiles);
                    }

                    // Reports the count; a folder holding 3 PNGs gives 'Number of existing PNG
                    // files: 3'.
                    infoOut = $"Directory ready at: {directory}\nNumber of existing PNG files: {existingFiles.Length}";
                } else {
                    // Reached only for an empty string, since a missing directory input has
                    // already returned earlier.
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Directory path is empty");
                    infoOut = "Please provide a valid directory path";
                }
            }

            // Output parameters
            DA.SetDataList(0, outPNGlist);
            // Both outputs are set on every path that gets past input reading, including failed
            // runs.
            DA.SetData(1, infoOut);
        }

        /// <summary>
        /// Places the component in the tertiary group of its panel on the Grasshopper toolbar.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get
            {
                return GH_Exposure.tertiary;
            }
        }

        protected override Bitmap Icon => Properties.Resources.AIrend_icon3_24;
        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so changing it
        /// breaks the loading of existing documents.
        /// </summary>
        public override Guid ComponentGuid {
            get {
                return new Guid("EBFCEC87-655A-4690-8FDB-223AEA257703");
            }
        }

        /// <summary>
        /// Standard dispose pattern: disposedValue turns repeated calls into no-ops, and managed
        /// members are released only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    // Dispose of the progress monitor
                    progressMonitor?.Dispose();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Public entry point that calls the protected overload with disposing set to true, then
        /// tells the garbage collector that finalisation is unnecessary.
        /// </summary>
        public void Dispose() {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
