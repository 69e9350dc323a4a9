/*
 * Wraps a local Stable Diffusion web UI as a Grasshopper component that outpaints a base image and
 * saves the results as PNG files. Four parameter-source handlers refill any value list wired to
 * the TypeGen, Mode, CtrlMode or Sampler input with fixed item names whose values are list
 * indices. SolveInstance then reads those same indices to pick entries from matching lists. When
 * Start is true, SolveInstance builds a txt2img or img2img JSON payload, posts it to the address
 * held in ListenIPport, and writes each returned image with an info text embedded. The right-click
 * menu sets shared fields for low VRAM, pixel perfect and sampling type, and each change forces a
 * new solution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;

using Newtonsoft.Json;

using GalneTix.Functions;
using GalneTix.Properties;
using GalneTix.Utils;
namespace GalneTix.AIComps
{
    /// <summary>
    /// Grasshopper component whose menu state lives in private fields and is read on every solve;
    /// the key lists below must stay in the same order as the lookup lists built in SolveInstance,
    /// because both are indexed by the same integer.
    /// </summary>
    public class AIoutpaintV3Component : GH_Component
    {

        /// <summary>
        /// Guard for the dispose pattern, so a second Dispose call does nothing.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Sampling-type flags. The three click handlers keep exactly one of them true, and
        /// SolveInstance checks them in the order Automatic, Uniform, Karras.
        /// </summary>
        private bool _automaticEnabled = true;
        private bool _uniformEnabled = false;
        private bool _karrasEnabled = false;
        /// <summary>
        /// Initialised true here, but the constructor sets it back to false, so new components
        /// start with low VRAM off.
        /// </summary>
        private bool _lowVramEnabled = true;
        private bool _pixelPerfectEnabled = true;
        /// <summary>
        /// Created fresh for each run that has Start set and disposed in that run's finally block;
        /// Dispose also releases it if one is still held.
        /// </summary>
        private SDProgressMonitor progressMonitor = null;

        /// <summary>
        /// Value-list item names for input 0. The item value is the index, so T2I sends 0 (txt2img)
        /// and I2I sends 1 (img2img).
        /// </summary>
        List<string> keysTypeGen = new List<string> { "T2I", "I2I" };
        /// <summary>
        /// Item names for input 1, in the same order as cnModule and strTrunk in SolveInstance, so
        /// index i picks the matching preprocessor and file-name tag.
        /// </summary>
        List<string> keysCN1mode = new List<string> { "inpaint_only", "inpaint_only+lama", "inpaint_global_harmonious" };
        /// <summary>
        /// Item names for input 17. Their order matches samplersList in SolveInstance, so the index
        /// received becomes the sampler_name sent to the server.
        /// </summary>
        List<string> keysSampler = new List<string> {
        "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun",
        "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS",
        "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive",
        "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM"
        };
        /// <summary>
        /// Item names for input 15, in the same order as the controlMode list used for the payload
        /// and the info text.
        /// </summary>
        List<string> keysCtrlMode = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };

        /// <summary>
        /// Toggle states of the five info menu items. Each one flips on every click and opens its
        /// page only when it becomes true.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;
        public bool myMenu_D = false;

        /// <summary>
        /// All four handlers are attached to the same ParameterSourcesChanged event, so each runs
        /// on every source change and filters by input index itself.
        /// </summary>
        public AIoutpaintV3Component()
          : base("AIoutpaintV3_loc", "LA_AIoutpaintV3_loc",
              "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine" +
              "for  \"outpainting\" your images. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info." +
              " This component executes the Image to Image mode with/without ControlNet.\nby Jane Doe",
              "Zallenia", "3.AI")
        {
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(TypeGenParamSourcesChanged);
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(ModeCN1ParamSourcesChanged);
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(SamplerParamSourcesChanged);
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(CtrlModeParamSourcesChanged);
            // Overrides the field initialiser, so the Low VRAM menu item starts unchecked; pixel
            // perfect stays on.
            _lowVramEnabled = false;
            _pixelPerfectEnabled = true;
        }

        private void LowVramClicked(object sender, EventArgs e)
        {
            // The menu item is created with CheckOnClick, and WinForms flips Checked before
            // raising Click, so this reads the new state; ExpireSolution(true) then recomputes
            // with it.
            _lowVramEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        private void PixelPerfectClicked(object sender, EventArgs e)
        {
            // Same pattern as the low VRAM handler; the new pixel_perfect value reaches the
            // payload and the info text on the next solve.
            _pixelPerfectEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        private void TypeGenParamSourcesChanged(Object sender, GH_ParamServerEventArgs eTypeG)
        {
            // Reacts only to source changes on input 0; changes on other inputs or on outputs pass
            // through untouched.
            if (eTypeG.ParameterSide == GH_ParameterSide.Input && eTypeG.ParameterIndex == 0)
            {
                // Every wired source that is a value list gets rebuilt; other source types, such
                // as sliders or panels, are left alone.
                foreach (IGH_Param p in eTypeG.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList VLTypeGen = p as GH_ValueList;
                        // The previous selection is read by name before Clear, so a user's choice
                        // survives the rebuild. This needs the list to have at least one selected
                        // item.
                        string oldGenType = VLTypeGen.SelectedItems[0].Name;
                        VLTypeGen.ListItems.Clear();
                        int inizializza = 0;
                        string keyStr = string.Empty;
                        for (int i = 0; i < keysTypeGen.Count; i++)
                        {
                            keyStr = Convert.ToString(i);
                            // Each item's expression is its index as text ("0", "1"), so the
                            // integer input receives the position in keysTypeGen.
                            VLTypeGen.ListItems.Add(new GH_ValueListItem(keysTypeGen[i], keyStr));
                            if (oldGenType == keysTypeGen[i])
                            {
                                inizializza = i;
                            }
                        }
                        // If no old name matched, inizializza stays 0 and the first item is
                        // selected. For example, an old selection "I2I" matches at i = 1 and is
                        // kept.
                        VLTypeGen.SelectItem(inizializza);
                        VLTypeGen.ListMode = GH_ValueListMode.DropDown;
                        VLTypeGen.NickName = "TypeGen";
                        // Expiring only the value list lets its new contents flow into this
                        // component on the next solution.
                        VLTypeGen.ExpireSolution(false);
                    }
                }
            }
        }
        private void ModeCN1ParamSourcesChanged(Object sender, GH_ParamServerEventArgs eCN1mode)
        {
            // Same rebuild scheme for input 1. Indices 0 to 2 map to inpaint_only,
            // inpaint_only+lama and inpaint_global_harmonious.
            if (eCN1mode.ParameterSide == GH_ParameterSide.Input && eCN1mode.ParameterIndex == 1)
            {
                foreach (IGH_Param p in eCN1mode.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList VLCN1mode = p as GH_ValueList;
                        // Reads the current selection before clearing, so a list that already
                        // holds these names keeps its choice.
                        string oldCN1Mode = VLCN1mode.SelectedItems[0].Name;
                        VLCN1mode.ListItems.Clear();
                        int inizializza = 0;
                        string keyStr = string.Empty;
                        for (int i = 0; i < keysCN1mode.Count; i++)
                        {
                            keyStr = Convert.ToString(i);
                            VLCN1mode.ListItems.Add(new GH_ValueListItem(keysCN1mode[i], keyStr));
                            if (oldCN1Mode == keysCN1mode[i])
                            {
                                inizializza = i;
                            }
                        }
                        VLCN1mode.SelectItem(inizializza);
                        VLCN1mode.ListMode = GH_ValueListMode.DropDown;
                        // The nickname identifies the list on the canvas. Renaming it does not
                        // affect how values are matched, which goes by item name.
                        VLCN1mode.NickName = "CN_v1.1 | Mode";
                        VLCN1mode.ExpireSolution(false);
                    }
                }
            }
        }
        private void SamplerParamSourcesChanged(Object sender, GH_ParamServerEventArgs eSamp)
        {
            // Index 17 is the Sampler model input in RegisterInputParams; moving inputs would
            // require updating this number.
            if (eSamp.ParameterSide == GH_ParameterSide.Input && eSamp.ParameterIndex == 17)
            {
                foreach (IGH_Param p in eSamp.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList VLsamp = p as GH_ValueList;
                        // A previous sampler name that is not in keysSampler falls back to index
                        // 0, "DPM++ 2M".
                        string oldSampler = VLsamp.SelectedItems[0].Name;
                        VLsamp.ListItems.Clear();
                        int inizializza = 0;
                        string keyStr = string.Empty;
                        for (int i = 0; i < keysSampler.Count; i++)
                        {
                            keyStr = Convert.ToString(i);
                            VLsamp.ListItems.Add(new GH_ValueListItem(keysSampler[i], keyStr));
                            if (oldSampler == keysSampler[i])
                            {
                                inizializza = i;
                            }
                        }
                        VLsamp.SelectItem(inizializza);
                        VLsamp.ListMode = GH_ValueListMode.DropDown;
                        VLsamp.NickName = "Samplers";
                        VLsamp.ExpireSolution(false);
                    }
                }
            }
        }
        private void CtrlModeParamSourcesChanged(Object sender, GH_ParamServerEventArgs eCtrl)
        {
            // Index 15 is the Control Mode input. The item values 0 to 2 select Balanced,
            // prompt-priority or ControlNet-priority.
            if (eCtrl.ParameterSide == GH_ParameterSide.Input && eCtrl.ParameterIndex == 15)
            {
                foreach (IGH_Param p in eCtrl.Parameter.Sources)
                {
                    if (p is GH_ValueList)
                    {
                        GH_ValueList VLctrl = p as GH_ValueList;
                        // Preserves the selected control mode by name across the rebuild; an
                        // unknown name falls back to Balanced.
                        string oldCtrlMode = VLctrl.SelectedItems[0].Name;
                        VLctrl.ListItems.Clear();
                        int inizializza = 0;
                        string keyStr = string.Empty;
                        for (int i = 0; i < keysCtrlMode.Count; i++)
                        {
                            keyStr = Convert.ToString(i);
                            VLctrl.ListItems.Add(new GH_ValueListItem(keysCtrlMode[i], keyStr));
                            if (oldCtrlMode == keysCtrlMode[i])
                            {
                                inizializza = i;
                            }
                        }
                        VLctrl.SelectItem(inizializza);
                        VLctrl.ListMode = GH_ValueListMode.DropDown;
                        VLctrl.NickName = "CtrlMode";
                        VLctrl.ExpireSolution(false);
                    }
                }
            }
        }
        /// <summary>
        /// Returns either the version number or a short status sentence, never an exception. The
        /// result is only inserted into the info text, so callers need not tell the two apart.
        /// </summary>
        private string GetControlNetVersionFromFile()
        {
            try
            {
                // Get the ControlNet version path from the global variable class
                string versionFilePath = SDwebuiGlobalPath.GetControlNetVersionPath();

                // Return early if path is not set
                if (string.IsNullOrEmpty(versionFilePath))
                {
                    return "Base path not set";
                }

                // Check if version file exists
                if (!File.Exists(versionFilePath))
                {
                    return "Version file not found";
                }

                // Read the file content
                string content = File.ReadAllText(versionFilePath);

                // Extract version using regex
                Match match = Regex.Match(content, @"version_flag\s*=\s*'v(\d+\.\d+\.\d+)'");

                // Return version number if found
                if (match.Success)
                {
                    // Group 1 holds the digits without the leading "v"; for example, a file line
                    // version_flag = 'v1.1.400' yields "1.1.400".
                    return match.Groups[1].Value;
                }

                return "Version pattern not found";
            }
            catch (Exception ex)
            {
                // Any I/O or access failure becomes a message string, so a bad path cannot abort
                // the generation that asked for it.
                return $"Error reading version: {ex.Message}";
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // SolveInstance and the value-list handlers address inputs by position (0 TypeGen, 1
            // Mode, 15 CtrlMode, 17 Sampler, 19 Start), so the order of these calls is part of the
            // contract.
            pManager.AddIntegerParameter("TypeGen", "TypeGen", "Select \"Text-to Image (T2I)\" process or \"Image-to Image (I2I)\" process.", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode (inpaint_global_harmonious=5; inpaint_only=6; inpaint_only+Lama=7) to run outpainting process", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, @"");
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, @"");
            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8.0);
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Guidance Start", "Gstart", "Parameter that controls how much the image generation process follows the source image", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Guidance End", "Gend", "Parameter that controls how much the image generation process follows at the end of the prompt", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Denoise", "Denoise", "\uFEFFDetermines how little respect the algorithm should have for image's content. At 0, nothing will change, and at 1 you'll get an unrelated image. With values below 1.0, processing will take less steps than the Sampling Steps slider specifies.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);
            // Control Mode and Sampler model have no default, so SolveInstance returns early until
            // something is connected to them.
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            pManager.AddTextParameter("Seed", "Seed", "Seed value to discretize the process settings", GH_ParamAccess.item, "0");
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);

            // Locks every input nickname so users cannot rename them in the canvas.
            for (int i = 0; i < this.Params.Input.Count; i++)
            {
                this.Params.Input[i].MutableNickName = false;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);

            // Output 0 carries the file list and output 1 the info text; SolveInstance writes both
            // by these indices.
            this.Params.Output[0].MutableNickName = false;
            this.Params.Output[1].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();

            // Applied before every solve, so the component's own nickname stays fixed even if
            // something changed it.
            this.MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Added as a disabled item so it serves only as a section heading.
            Menu_AppendItem(menu, "ControlNET general settings", null, Resources.controlnet_logo2_24);
            menu.Items[menu.Items.Count - 1].Enabled = false;

            // Low VRAM menu items
            ToolStripMenuItem lowVramMenu = new ToolStripMenuItem("Low VRAM", null, new EventHandler(LowVramClicked))
            {
                CheckOnClick = true,
                Checked = _lowVramEnabled
            };
            menu.Items.Add(lowVramMenu);

            // Pixel Perfect menu items
            ToolStripMenuItem pixelPerfectMenu = new ToolStripMenuItem("Pixel Perfect", null, new EventHandler(PixelPerfectClicked))
            {
                CheckOnClick = true,
                Checked = _pixelPerfectEnabled
            };
            menu.Items.Add(pixelPerfectMenu);

            menu.Items.Add(new ToolStripSeparator());

            // A disabled heading for the three sampling items, which have no CheckOnClick; their
            // check marks come from the fields when the menu is next built.
            Menu_AppendItem(menu, "Sampling Type", null);
            menu.Items[menu.Items.Count - 1].Enabled = false;
            ToolStripMenuItem automaticMenu = new ToolStripMenuItem("Automatic", null, new EventHandler(AutomaticClicked))
            {
                Checked = _automaticEnabled
            };
            menu.Items.Add(automaticMenu);
            ToolStripMenuItem uniformMenu = new ToolStripMenuItem("Uniform", null, new EventHandler(UniformClicked))
            { Checked = _uniformEnabled };
            menu.Items.Add(uniformMenu);
            ToolStripMenuItem karrasMenu = new ToolStripMenuItem("Karras", null, new EventHandler(KarrasClicked))
            { Checked = _karrasEnabled };
            menu.Items.Add(karrasMenu);

            menu.Items.Add(new ToolStripSeparator());
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Resources.comps_logo1_24);
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Resources.requirem_logo1_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Resources.AboutComp_icon1_24);
        }
        // Low VRAM click handlers
        private void LowVramTrue_Clicked(object sender, EventArgs e)
        {
            // Switches low VRAM on and unchecks any sibling item titled "False". The cast assumes
            // every item in the owning menu is a ToolStripMenuItem.
            _lowVramEnabled = true;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (item.Text == "False")
                    item.Checked = false;
            }
            ExpireSolution(true);
        }

        private void LowVramFalse_Clicked(object sender, EventArgs e)
        {
            // Mirror of the handler above: clears the flag and unchecks any sibling titled "True"
            // before forcing a new solution.
            _lowVramEnabled = false;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (item.Text == "True")
                    item.Checked = false;
            }
            ExpireSolution(true);
        }

        // Pixel Perfect click handlers
        private void PixelPerfectTrue_Clicked(object sender, EventArgs e)
        {
            // Same sibling-unchecking pattern as the low VRAM handlers, applied to the pixel
            // perfect flag.
            _pixelPerfectEnabled = true;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (item.Text == "False")
                    item.Checked = false;
            }
            ExpireSolution(true);
        }

        private void PixelPerfectFalse_Clicked(object sender, EventArgs e)
        {
            // Turns pixel perfect off and unchecks any sibling named "True", then recomputes.
            _pixelPerfectEnabled = false;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (item.Text == "True")
                    item.Checked = false;
            }
            ExpireSolution(true);
        }

        private void AutomaticClicked(object sender, EventArgs e)
        {
            // Setting all three flags keeps them mutually exclusive, so the nested ternary in
            // SolveInstance always resolves to the one chosen.
            _automaticEnabled = true;
            _uniformEnabled = false;
            _karrasEnabled = false;
            ExpireSolution(true);
        }
        private void UniformClicked(object sender, EventArgs e)
        {
            _automaticEnabled = false;
            _uniformEnabled = true;
            _karrasEnabled = false;
            ExpireSolution(true);
        }
        private void KarrasClicked(object sender, EventArgs e)
        {
            _automaticEnabled = false;
            _uniformEnabled = false;
            _karrasEnabled = true;
            ExpireSolution(true);
        }
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // Opens the page only when the toggle turns true, so the first click opens it, the
            // second does nothing, and the pattern repeats.
            myMenu_info = !myMenu_info;
            if (myMenu_info)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            // Same alternating behaviour as the other info items: the page opens on odd-numbered
            // clicks.
            myMenu_A = !myMenu_A;
            if (myMenu_A)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit-research-project/");
            }
        }
        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            myMenu_B = !myMenu_B;
            if (myMenu_B)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }
        private void Menu_C_DoClick(object sender, EventArgs e)
        {
            myMenu_C = !myMenu_C;
            if (myMenu_C)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }
        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            myMenu_D = !myMenu_D;
            if (myMenu_D)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/ai-outpainting-locally-via-grasshopper/");
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // With nothing connected, GetData yields the registered default 0, which selects
            // txt2img.
            int genTypeIndex = 0;
            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default TypeGen set up on 'T2I' process");
                DA.GetData(0, ref genTypeIndex);
            }
            else
            {
                DA.GetData(0, ref genTypeIndex);

                // ListenMsgBox.CNmsgBox makes the I2I notice appear once per switch into I2I. The
                // notice sets the flag, and any index other than 1 clears it so the notice can
                // appear again.
                if (!ListenMsgBox.CNmsgBox)
                {
                    if (genTypeIndex != 0)
                    {
                        System.Windows.Forms.MessageBox.Show("The TypeGen has been set up on 'I2I' process.", "ControlNET outpaint info",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Denoise is the most important param in the I2I process.\nAfter generated your outpainted image, leave everything the same\nand change only Denoise value to fix the image subject.");
                        ListenMsgBox.CNmsgBox = true;
                    }
                }
                else
                {
                    if (genTypeIndex != 1)
                    {
                        ListenMsgBox.CNmsgBox = false;
                    }
                }
            }

            // The mode index is used directly to index cnModule, cnModel and strTrunk, which hold
            // three entries each (0 to 2).
            int modeCN_OID = 6;
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default Mode set up on 'Inpaint only'");
                DA.GetData(1, ref modeCN_OID);
            }
            else
            {
                DA.GetData(1, ref modeCN_OID);
            }

            int timeoutMins = 0;
            // Each early return leaves both outputs unset for this solve; only the optional inputs
            // with defaults avoid this when they are unconnected.
            if (!DA.GetData(2, ref timeoutMins)) return;
            int timeout = 0;
            int tOut = Params.Input[2].SourceCount;
            // With nothing wired, the timeout is fixed at 600000 ms (10 minutes). When wired,
            // minutes are converted to milliseconds; for example, 5 becomes 5 × 60 × 1000 =
            // 300000.
            if (tOut == 0) { timeout = 600000; } else { timeout = timeoutMins * 60 * 1000; }
            string directoryPath = "";
            if (!DA.GetData(3, ref directoryPath)) return;
            string BaseIMG = "";
            if (!DA.GetData(4, ref BaseIMG)) return;
            string prompt = "";
            if (!DA.GetData(5, ref prompt)) return;
            string nprompt = "";
            if (!DA.GetData(6, ref nprompt)) return;
            int Steps = 10;
            if (!DA.GetData(7, ref Steps)) return;
            double Cfg = 8.0;
            if (!DA.GetData(8, ref Cfg)) return;
            double weight = 1.0;
            if (!DA.GetData(9, ref weight)) return;
            double Gstart = 0;
            if (!DA.GetData(10, ref Gstart)) return;
            double Gend = 1.0;
            if (!DA.GetData(11, ref Gend)) return;
            double nP_Strg = 0.0;
            if (!DA.GetData(12, ref nP_Strg)) return;
            int W = 512;
            if (!DA.GetData(13, ref W)) return;
            int H = 512;
            if (!DA.GetData(14, ref H)) return;
            int ctrlModeIndex = 0;
            if (!DA.GetData(15, ref ctrlModeIndex)) return;
            int NumImg = 1;
            if (!DA.GetData(16, ref NumImg)) return;
            int samplerIndx = 0;
            if (!DA.GetData(17, ref samplerIndx)) return;
            string seedStr = "0";
            if (!DA.GetData(18, ref seedStr)) return;
            long Seed;
            int cntSeed = Params.Input[18].SourceCount;
            // An unconnected Seed input gives -1 even though the default text is "0", and the
            // server treats -1 as a random seed. A wired value such as "42" parses to 42.
            if (cntSeed == 0 || string.IsNullOrEmpty(seedStr))
            {
                Seed = -1; // Random seed
            }
            else
            {
                if (!long.TryParse(seedStr, out Seed))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid seed number format");
                    return;
                }
            }
            bool flag = false;
            if (!DA.GetData(19, ref flag)) return;

            List<string> filesList = new List<string>();
            string genStr = "Not yet run...";
            List<string> cnModel = new List<string>();
            List<string> cnModule = new List<string>();
            List<string> strTrunk = new List<string>();
            Message = "ControlNET v1.X\nOutpainting";

            // These three lists run in parallel: the same mode index picks the model, the
            // preprocessor module and the short tag used in file names.
            cnModel = new List<string> { "control_v11p_sd15_inpaint [ebff9138]", "control_v11p_sd15_inpaint [ebff9138]", "control_v11p_sd15_inpaint [ebff9138]" };
            cnModule = new List<string> { "inpaint_only", "inpaint_only+lama", "inpaint_global_harmonious" };
            strTrunk = new List<string> { "inptO", "inptOL", "inptH" };
            string genType = "";
            // This prefix starts every saved file name and tells T2I results from I2I ones.
            genType = genTypeIndex == 0 ? "outPNTt2i" : "outPNTi2i";

            // Only "Resize and Fill" (index 2) is ever used, both in the ControlNet unit and in
            // the info text.
            List<string> resizeMode = new List<string> { "Just Resize", "Crop and Resize", "Resize and Fill" };
            List<string> controlMode = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };
            List<string> samplersList = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" };

            string[] wlFiles022;
            string serverIP = "";
            // The host and port come from the shared ListenIPport settings, so every component
            // using them talks to the same server.
            string _ip = ListenIPport.IPaddress;
            string _port = ListenIPport.CustPort;
            serverIP = $"http://{_ip}:{_port}";
            string url = serverIP;
            string endp = "";
            // For a TypeGen index other than 0 or 1, endp stays empty.
            if (genTypeIndex == 0) { endp = $"{url}/sdapi/v1/txt2img"; }
            else if (genTypeIndex == 1) { endp = $"{url}/sdapi/v1/img2img"; }
            if (flag)
            {
                try
                {
                    string progressUrl = $"http://{_ip}:{_port}";
                    // The progress monitor polls the same server on a background task that is not
                    // awaited, while the blocking POST below runs on the solver thread.
                    progressMonitor = new SDProgressMonitor(progressUrl);
                    // Start monitoring in a separate task
                    _ = Task.Run(async () => await progressMonitor.StartMonitoring());
                    var infoText = "";
                    // Loads the base image from disk; a missing or unreadable path throws into the
                    // outer catch before any request is sent.
                    var BASE_IMG = new Bitmap(BaseIMG);
                    string b64Img = "";
                    Dictionary<string, Dictionary<string, object>> dict = new Dictionary<string, Dictionary<string, object>>();
                    Dictionary<string, object> cargsDict = new Dictionary<string, object>();
                    //Convert the source image into a byte[]
                    MemoryStream strmImg = new MemoryStream();
                    // Re-encoding as PNG sends the server a lossless copy whatever the source
                    // file's format.
                    BASE_IMG.Save(strmImg, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] imgbyteSrc = strmImg.ToArray();
                    // Convert byte[] to Base64 String
                    string image_base64 = Convert.ToBase64String(imgbyteSrc);
                    b64Img = image_base64;
                    // Resolves the three flags in priority order; Karras is used only when both
                    // others are false.
                    string samplingType = _automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras";
                    if (genTypeIndex == 0)
                    {
                        // The ControlNet unit is sent only on the T2I branch; the I2I payload
                        // carries no alwayson_scripts. The low_vram and pixel_perfect values sent
                        // here are the menu toggles that the Info text reports.
                        cargsDict.Add("args", new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "enabled", true },
                    { "image", b64Img },
                    { "module", cnModule[modeCN_OID] },
                    { "model", cnModel[modeCN_OID] },
                    { "weight", weight },
                    { "resize_mode", resizeMode[2] },
                    { "low_vram", _lowVramEnabled },
                    { "processor_res", 512 },
                    { "pulid_mode", "Fidelity" },
                    { "threshold_a", 0.5 },
                    { "threshold_b", 0.5 },
                    { "guidance_start", Gstart },
                    { "guidance_end", Gend },
                    { "input_mode", "simple" },
                    { "control_mode", controlMode[ctrlModeIndex] },
                    { "pixel_perfect", _pixelPerfectEnabled }
                }
            });
                        // The unit list is nested under the key "ControlNet" inside
                        // alwayson_scripts, which is the shape the web UI's ControlNet extension
                        // reads.
                        dict.Add("ControlNet", cargsDict);
                        // Build the JSON payload
                        var cnStrNoFile = new
                        {
                            prompt = prompt,
                            negative_prompt = nprompt,
                            seed = Seed,
                            subseed = -1,
                            subseed_strength = 0,
                            batch_size = 1,
                            n_iter = NumImg,
                            steps = Steps,
                            cfg_scale = Cfg,
                            denoising_strength = nP_Strg,
                            width = W,
                            height = H,
                            tiling = true,
                            hr_second_pass_steps = 0,
                            sampler_name = samplersList[samplerIndx],
                            scheduler = samplingType,
                            restore_faces = false,
                            alwayson_scripts = dict
                        };
                        // The serialized payload is kept in genStr, so if the request later fails,
                        // the Info output shows this JSON rather than the info text.
                        genStr = JsonConvert.SerializeObject(cnStrNoFile);
                    }
                    else
                    {
                        // The I2I request puts the requested count into batch_size with one
                        // iteration, while T2I sends batch_size 1 and repeats n_iter times. Either
                        // way the server returns NumImg images.
                        var cnStrNoFile = new
                        {
                            prompt = prompt,
                            sampler_name = samplersList[samplerIndx],
                            seed = Seed,
                            steps = Steps,
                            cfg_scale = Cfg,
                            width = W,
                            height = H,
                            tiling = true,
                            batch_size = NumImg,
                            init_images = new string[] { b64Img },
                            include_init_images = false,
                            denoising_strength = nP_Strg,
                            n_iter = 1,
                            scheduler = samplingType,
                            restore_faces = false
                        };
                        genStr = JsonConvert.SerializeObject(cnStrNoFile);
                    }
                    // UTF-8 encoding keeps every character of the prompt. ContentLength is taken
                    // from this byte array, so the two stay consistent with each other.
                    var payLoad = System.Text.Encoding.UTF8.GetBytes(genStr);
                    // A new request object is built for every run; the timeout computed above
                    // bounds both the request-stream and response waits.
                    var wRq = (HttpWebRequest)WebRequest.Create(endp);
                    wRq.Timeout = timeout;
                    wRq.KeepAlive = true;
                    wRq.Method = "POST";
                    wRq.ContentType = "application/json";
                    // Must equal the bytes written below, or the request fails when the stream
                    // closes.
                    wRq.ContentLength = payLoad.Length;
                    using (var strm = wRq.GetRequestStream())
                    {
                        strm.Write(payLoad, 0, payLoad.Length);
                    }
                    // Blocks until generation finishes or the timeout expires; a timeout surfaces
                    // as a WebException in the outer catch.
                    var wRp = (HttpWebResponse)wRq.GetResponse();
                    var respStr = new StreamReader(wRp.GetResponseStream()).ReadToEnd();
                    // Parsed as dynamic, so a missing images or info field fails only where it is
                    // used.
                    dynamic dynamicRespStr = JsonConvert.DeserializeObject<dynamic>(respStr);
                    var imagesArray = dynamicRespStr.images;
                    var jsonPars1 = JsonConvert.SerializeObject(dynamicRespStr.parameters);
                    // Deserialize the info JSON
                    string infostr = "";
                    string modelHash = "";
                    string modelName = "";
                    string seedInfo = "";
                    string webuiVersion = "";

                    // Read outside the inner try because it never throws; its text goes straight
                    // into the info block.
                    string controlnetVrs = GetControlNetVersionFromFile();
                    try
                    {

                        // The info field holds a JSON-encoded string. Serializing and then
                        // deserializing it turns it back into plain text for the regexes below.
                        var infoJson = JsonConvert.SerializeObject(dynamicRespStr.info);

                        // Parse the info string to extract values
                        string infoString = JsonConvert.DeserializeObject(infoJson);

                        // Use regex to extract the values
                        if (infoString.Contains("infotexts"))
                        {
                            // Extract Seed
                            Match seedMatch = Regex.Match(infoString, @"Seed:\s*(\d+)");
                            // Takes the first "Seed:" occurrence. For "Seed: 12345, Size:
                            // 512x512", seedInfo becomes "12345", which is the actual seed even
                            // when -1 was requested.
                            if (seedMatch.Success)
                            {
                                seedInfo = seedMatch.Groups[1].Value.Trim();
                            }

                            // Extract Model hash and Model name
                            Match modelMatch = Regex.Match(infoString, @"Model hash:\s*([^,]+),\s*Model:\s*([^,\s]+)");
                            // For "Model hash: abc123, Model: mymodel, ..." group 1 is "abc123"
                            // and group 2 "mymodel"; the model name stops at a comma or
                            // whitespace.
                            if (modelMatch.Success)
                            {
                                modelHash = modelMatch.Groups[1].Value.Trim();
                                modelName = modelMatch.Groups[2].Value.Trim();
                            }

                            // Extract Version
                            Match versionMatch = Regex.Match(infoString, @"Version:\s*([^,\s""]+)");
                            // The version token stops at a comma, whitespace or double quote, the
                            // last of which can follow it in the raw JSON text.
                            if (versionMatch.Success)
                            {
                                webuiVersion = versionMatch.Groups[1].Value.Trim();
                            }
                        }

                        // Create ATk format info string
                        DateTime now = DateTime.Now;
                        // Lines are grouped into blocks separated by empty strings, which become
                        // blank lines after the join.
                        var infoLines = new List<string>
            {
                $"Datetime: {now:dd/MM/yyyy HH:mm:ss}",
                $"IP address: {_ip}:{_port}",
                $"Timeout: {timeoutMins} mins",
                "",
                $"Prompt: {prompt}",
                "",
                $"Negative Prompt: {nprompt}",
                ""
            };

                        // The two branches differ only in the mode label; both list the ControlNet
                        // preprocessor and control mode, even though only the T2I payload sends a
                        // ControlNet unit.
                        if (genTypeIndex == 0)
                        {
                            infoLines.AddRange(new[] {
                "ATk Process: CN v1.X.X/Outpaint",
                $"ControlNet version: {controlnetVrs}",
                "ATk CN Mode: T2I Outpainting",

                $"Preprocess: {cnModule[modeCN_OID]}",
                $"Preprocess Model: {cnModel[modeCN_OID]}",
                $"Control Mode: {controlMode[ctrlModeIndex]}",
                $"Resize Mode: {resizeMode[2]}",
            });
                        }
                        else
                        {
                            infoLines.AddRange(new[] {
                "ATk Process: CN v1.X.X/Outpaint",
                $"ControlNet version: {controlnetVrs}",
                "ATk CN Mode: I2I Outpainting",

                $"Preprocess: {cnModule[modeCN_OID]}",
                $"Preprocess Model: {cnModel[modeCN_OID]}",
                $"Control Mode: {controlMode[ctrlModeIndex]}",
                $"Resize Mode: {resizeMode[2]}",
            });
                        }
                        // Image settings follow; the sampling type is recomputed from the flags
                        // with the same precedence as the payload.
                        infoLines.Add("");

                        // Image settings group
                        infoLines.AddRange(new[] {
            $"Steps: {Steps}",
            $"CFG scale: {Cfg}",
            $"Weight: {weight}",
            $"Guidance Start: {Gstart}",
            $"Guidance End: {Gend}",
            $"Denoise strength: {nP_Strg}",
            $"Size: {W}x{H}",
            $"N images: {NumImg}",
            $"Sampler: {samplersList[samplerIndx]}",
            $"Sampling type: {(_automaticEnabled ? "Automatic" : _uniformEnabled ? "Uniform" : "Karras")}",
            $"Seed: {seedInfo}"
        });
                        infoLines.Add("");

                        // Additional Settings
                        infoLines.AddRange(new[] {
            $"Low VRAM mode: {(_lowVramEnabled ? "Enabled" : "Disabled")}",
            $"Pixel Perfect: {(_pixelPerfectEnabled ? "Enabled" : "Disabled")}"
        });
                        infoLines.Add("");

                        // Model and version info at the bottom
                        infoLines.AddRange(new[] {
            $"Model hash: {modelHash}",
            $"Model: {modelName}",
            $"WebUI version: {webuiVersion}"
        });

                        // Join all lines with newline character
                        infoText = string.Join("\n", infoLines);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while building the detailed text still leaves a short
                        // fallback, so the saved images always carry some description.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error extracting info: " + ex.Message);
                        infoText = $"Generated with Stable Diffusion\nPrompt: {prompt}\nTimestamp: {DateTime.Now}";
                    }
                    // One Unix-seconds stamp is shared by every image in this run, and the loop
                    // index then keeps their names distinct.
                    var timeStamp = ((DateTimeOffset)DateTime.Now).ToUnixTimeSeconds();

                    // Creates the output folder when missing; an empty or invalid path throws here
                    // into the outer catch.
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    // One file is written per base64 string returned, which can differ from NumImg
                    // if the server adds extra images.
                    for (int i = 0; i < imagesArray.Count; i++)
                    {
                        var s = Convert.ToString(imagesArray[i]);
                        // Each string is decoded into a Bitmap before metadata is attached.
                        var bitmap = CustomFX.Base64StringToBitmap(s);

                        // Add PNG metadata with correct format
                        var propItem = bitmap.PropertyItems[0];
                        // An existing PropertyItem is reused as a template because the class has
                        // no public constructor. This requires the decoded image to carry at least
                        // one property item, otherwise the index throws.
                        propItem.Id = 0x010E;  // Description tag
                        propItem.Type = 2;      // ASCII string

                        // Convert metadata to bytes with null terminator
                        string metadataText = infoText;
                        // ASCII encoding turns any non-ASCII character in the prompt into '?', and
                        // the trailing NUL terminates the string as this tag type expects.
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(metadataText + "\0");
                        propItem.Value = data;
                        propItem.Len = data.Length;

                        // Set the metadata
                        bitmap.SetPropertyItem(propItem);
                        // For a T2I run in mode 0, the first file is named
                        // "outPNTt2i-inptO_img_<seconds>_1.png".
                        string fileName = $"{genType}-{strTrunk[modeCN_OID]}_img_{timeStamp}_{i + 1}.png";
                        string fullPath = Path.Combine(directoryPath, fileName);
                        bitmap.Save(fullPath);
                    }
                    // Lists every PNG in the folder, including files from earlier runs, not only
                    // the ones just written.
                    wlFiles022 = Directory.GetFiles(directoryPath, "*.png");
                    filesList = wlFiles022.ToList();
                    // Closes the response to release the connection; the Abort afterwards ends the
                    // request object.
                    wRp.Close();
                    wRq.Abort();
                    // On success the Info output shows the metadata text instead of the request
                    // JSON.
                    genStr = infoText;  // Assign the final output string to genStr
                }
                catch (Exception ex)
                {
                    // Any failure in the run branch is reported under this single message, and the
                    // outputs still receive whatever filesList and genStr held at the time.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Progress monitoring error: " + ex.Message);
                }
                finally
                {
                    // Runs on success and on failure, so the background polling stops after every
                    // run.
                    progressMonitor?.Dispose();
                }
            }
            else
            {
                // With Start false, no request is made; the component only prepares the folder and
                // lists its contents.
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // In this branch the first list entry is the folder path itself, followed by
                    // the existing PNG files.
                    filesList.Add(directoryPath);

                    string[] wlFiles = Directory.GetFiles(directoryPath, "*.png");
                    if (wlFiles.Length > 0)
                    {
                        filesList.AddRange(wlFiles);
                    }

                    // Reports how many PNG files exist; for example, an empty new folder gives a
                    // count of 0.
                    genStr = $"Directory ready at: {directoryPath}\nNumber of existing PNG files: {wlFiles.Length}";
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Directory path is empty");
                    genStr = "Please provide a valid directory path";
                }
            }

            // Output the results
            DA.SetDataList(0, filesList);
            // Both outputs are written on every path that did not return early during input
            // reading.
            DA.SetData(1, genStr);
        }

        /// <summary>
        /// Places the component in the third exposure group of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Resources.AIoutpnt_icon1_24;

        /// <summary>
        /// Grasshopper uses this fixed GUID to recognise the component in saved definitions, so it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("CE0E8541-537D-46D1-AABA-34CF4E8CDE8D");

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs only when called with disposing true, and
        /// the flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    progressMonitor?.Dispose();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes managed state, then tells the garbage collector that no finalizer needs to run
        /// for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
