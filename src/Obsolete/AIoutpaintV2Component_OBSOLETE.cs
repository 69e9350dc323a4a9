/*
 * Builds a Grasshopper component that sends an image-extension request to a Stable Diffusion WebUI
 * server over HTTP and saves the images it returns as PNG files. SolveInstance reads twenty
 * inputs, loads the base image as base64 and builds a JSON payload. A TypeGen of 0 posts a txt2img
 * request with a ControlNet block, and 1 posts an img2img request. The handlers subscribed in the
 * constructor rebuild any value list wired to four of the integer inputs, so that each list item's
 * value is the index SolveInstance uses in its parallel string lists. The two menu flags set
 * low_vram and pixel_perfect in the ControlNet payload, and a shared static flag keeps the I2I
 * message box from showing on every solve.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalneTix.Properties;



using System.Diagnostics;
using GalneTix.Functions;
using System.Drawing.Imaging;

using System.Net;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Text.RegularExpressions;


using GalneTix.Utils;

namespace GalneTix.Obsolete
{
    /// <summary>
    /// Represents a Grasshopper component that performs image outpainting using AI through a local connection.
    /// This component is obsolete and should no longer be used.
    /// </summary>
    public class AIoutpaintV2Component_OBSOLETE : GH_Component
    {

        /// <summary>
        /// Sent as the ControlNet "low_vram" argument. The constructor sets it to false, so the
        /// initializer value never reaches a payload.
        /// </summary>
        bool _lowVramEnabled = true;
        /// <summary>
        /// Sent as the ControlNet "pixel_perfect" argument. It is toggled from the component's
        /// context menu.
        /// </summary>
        bool _pixelPerfectEnabled = true;



        /// <summary>
        /// Item names for the TypeGen value list, whose position is the integer SolveInstance
        /// reads: 0 is T2I (txt2img) and 1 is I2I (img2img).
        /// </summary>
        List<string> keysTypeGen = new List<string> { "T2I", "I2I" };
        /// <summary>
        /// Names for the Mode value list. Their order must match the preprocess, models and
        /// nickname lists in SolveInstance, because the chosen index is used in all of them.
        /// </summary>
        List<string> keysCN1mode = new List<string> { "inpaint_only", "inpaint_only+lama", "inpaint_global_harmonious" };
        /// <summary>
        /// Names for the Sampler value list. They must stay in the same order as samplerMode in
        /// SolveInstance, since the selected index picks the sampler_name sent to the server.
        /// </summary>
        List<string> keysSampler = new List<string> {
        "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE",
        "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive",
        "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM"
        };
        /// <summary>
        /// Names for the CtrlMode value list, in the same order as controlMode in SolveInstance,
        /// which turns the index into the control_mode string.
        /// </summary>
        List<string> keysCtrlMode = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };

        /// <summary>
        /// Each flag is flipped by its menu handler, and the new value decides whether the handler
        /// opens its web page.
        /// </summary>
        public Boolean myMenu_info = false;
        public Boolean myMenu_A = false;
        public Boolean myMenu_B = false;
        public Boolean myMenu_C = false;
        public Boolean myMenu_D = false;


        /// <summary>
        /// Initializes a new instance of the AIoutpaintV2Component class.
        /// </summary>
        public AIoutpaintV2Component_OBSOLETE()
          : base("AIoutpaintV2_loc", "LA_AIoutpaintV2_loc",
              "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine" + "for  \"outpainting\" your images. " +
              "It requires a previous installation of the Stable Diffusion and ControlNET projects. " +

              "Right click on this component for more info. " +
              "This component executes the Image to Image mode with/without ControlNet." +
                "\nby Jane Doe", "Zallenia", "3.AI")
        {

            // Subscribe to the ParameterSourcesChanged event for TypeGen
            Params.ParameterSourcesChanged += TypeGenParamSourcesChanged;
            // The same event goes to all four handlers. Each one acts only when the changed input
            // is at its own index (0, 1, 17 or 15), so input order in RegisterInputParams must not
            // change.
            Params.ParameterSourcesChanged += ModeCN1ParamSourcesChanged;
            Params.ParameterSourcesChanged += SamplerParamSourcesChanged;
            Params.ParameterSourcesChanged += CtrlModeParamSourcesChanged;


            // Overrides the field initializers: low VRAM starts off and pixel perfect starts on,
            // and the menu checkboxes show these values.
            _lowVramEnabled = false;
            _pixelPerfectEnabled = true;


        }

        /// <summary>
        /// The menu item uses CheckOnClick, so Checked already holds the toggled state when Click
        /// fires. ExpireSolution(true) reruns the component with the new flag.
        /// </summary>
        private void LowVramClicked(System.Object sender, System.EventArgs e)
        {
            _lowVramEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        /// <summary>
        /// Same pattern as LowVramClicked: copy the toggled check state into the flag, then
        /// recompute.
        /// </summary>
        private void PixelPerfectClicked(System.Object sender, System.EventArgs e)
        {
            _pixelPerfectEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }

        /// <summary>
        /// When a source is connected to input 0, any GH_ValueList among its sources is rewritten
        /// to hold exactly the keysTypeGen items with values "0" and "1". The previously selected
        /// name stays selected when it still exists.
        /// </summary>
        private void TypeGenParamSourcesChanged(object sender, GH_ParamServerEventArgs eTypeG)
        {
            // Check if the event is for the Input side and the corresponding parameter (TypeGen is at index 0)
            if (eTypeG.ParameterSide == GH_ParameterSide.Input && eTypeG.ParameterIndex == 0)
            {
                foreach (var param in eTypeG.Parameter.Sources)
                {
                    if (param is GH_ValueList)
                    {
                        GH_ValueList valueList = param as GH_ValueList;
                        // The current selection is read by name before the items are cleared, so a
                        // list that already showed "I2I" still shows "I2I" after the rebuild.
                        string sel = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int target = 0;
                        string valToShow = string.Empty;
                        for (int i = 0; i < keysTypeGen.Count; i++)
                        {
                            // Each item's value is its index as text. Grasshopper casts this to
                            // the integer input, so the item "I2I" delivers 1.
                            valToShow = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysTypeGen[i], valToShow));
                            if (sel == keysTypeGen[i])
                            {
                                target = i;
                            }
                        }

                        // When the old selection matches no key, as with a freshly dropped default
                        // value list, target stays 0 and the first item is selected.
                        valueList.SelectItem(target);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "TypeGen";
                        // Expires only the value list, without recomputing at once, so the new
                        // items and selection propagate on the next solution.
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild for input 1. Choosing "inpaint_global_harmonious" gives value "2", which
        /// SolveInstance uses as Mode to index preprocess, models, nickname and keysCN1mode.
        /// </summary>
        private void ModeCN1ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN1mode)
        {
            // Check if the event is for the Input side and the corresponding parameter (ModeCN1 is at index 1)
            if (eCN1mode.ParameterSide == GH_ParameterSide.Input && eCN1mode.ParameterIndex == 1)
            {
                foreach (var param in eCN1mode.Parameter.Sources)
                {
                    if (param is GH_ValueList)
                    {
                        GH_ValueList valueList = param as GH_ValueList;
                        string sel = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int target = 0;
                        string valToShow = string.Empty;
                        for (int i = 0; i < keysCN1mode.Count; i++)
                        {
                            valToShow = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysCN1mode[i], valToShow));
                            if (sel == keysCN1mode[i])
                            {
                                target = i;
                            }
                        }

                        valueList.SelectItem(target);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "CN_v1.1 | Mode";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild for input 17. Choosing "Euler a" gives value "6", and samplerMode[6] is
        /// "Euler a", so the two sampler lists must stay aligned.
        /// </summary>
        private void SamplerParamSourcesChanged(object sender, GH_ParamServerEventArgs eSamp)
        {
            // Check if the event is for the Input side and the corresponding parameter (Sampler is at index 17)
            if (eSamp.ParameterSide == GH_ParameterSide.Input && eSamp.ParameterIndex == 17)
            {
                foreach (var param in eSamp.Parameter.Sources)
                {
                    if (param is GH_ValueList)
                    {
                        GH_ValueList valueList = param as GH_ValueList;
                        string sel = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int target = 0;
                        string valToShow = string.Empty;
                        for (int i = 0; i < keysSampler.Count; i++)
                        {
                            valToShow = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysSampler[i], valToShow));
                            if (sel == keysSampler[i])
                            {
                                target = i;
                            }
                        }

                        valueList.SelectItem(target);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "Samplers";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild for input 15. Choosing "ControlNet is more important" gives value "2",
        /// which selects the same text from controlMode for the payload.
        /// </summary>
        private void CtrlModeParamSourcesChanged(object sender, GH_ParamServerEventArgs eCtrl)
        {
            // Check if the event is for the Input side and the corresponding parameter (CtrlMode is at index 15)
            if (eCtrl.ParameterSide == GH_ParameterSide.Input && eCtrl.ParameterIndex == 15)
            {
                foreach (var param in eCtrl.Parameter.Sources)
                {
                    if (param is GH_ValueList)
                    {
                        GH_ValueList valueList = param as GH_ValueList;
                        string sel = valueList.SelectedItems[0].Name;
                        valueList.ListItems.Clear();
                        int target = 0;
                        string valToShow = string.Empty;
                        for (int i = 0; i < keysCtrlMode.Count; i++)
                        {
                            valToShow = Convert.ToString(i);
                            valueList.ListItems.Add(new GH_ValueListItem(keysCtrlMode[i], valToShow));
                            if (sel == keysCtrlMode[i])
                            {
                                target = i;
                            }
                        }

                        valueList.SelectItem(target);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "CtrlMode";
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }


        /// <summary>
        /// Gets the ControlNet version from the version.py file in the SD WebUI extensions directory.
        /// </summary>
        /// <returns>The version string or an error message.</returns>
        private string GetControlNetVersionFromFile()
        {
            // Never throws. Every failure is returned as a readable message, and the result is
            // written to the info text as the ControlNet version line.
            try
            {
                string versionPath = SDwebuiGlobalPath.GetControlNetVersionPath();

                if (string.IsNullOrEmpty(versionPath))
                {
                    return "Base path not set";
                }

                if (!File.Exists(versionPath))
                {
                    return "Version file not found";
                }

                string content = File.ReadAllText(versionPath);


                // Captures the three dotted numbers after the 'v'. A line such as version_flag =
                // 'v1.1.455' yields "1.1.455", and spaces around '=' are allowed.
                var match = Regex.Match(content, @"version_flag\s*=\s*'v(\d+\.\d+\.\d+)'");

                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                return "Version pattern not found";
            }
            catch (Exception ex)
            {
                return "Error reading version: " + ex.Message;
            }
        }





        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Registration order fixes the indices used by the value-list handlers (0, 1, 15, 17)
            // and by every DA.GetData call in SolveInstance.
            pManager.AddIntegerParameter("TypeGen", "TypeGen", "Select \"Text-to Image (T2I)\" process or \"Image-to Image (I2I)\" process.\nNOTE: If you want run the Image-to-Image process, connect a listener bool pulsar.", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode (inpaint_global_harmonious=5; inpaint_only=6; inpaint_only+Lama=7) to run outpainting process", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8);
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Guidance Start", "Gstart", "Parameter that controls how much the image generation process follows the source image", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Guidance End", "Gend", "Parameter that controls how much the image generation process follows at the end of the prompt", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Denoise", "Denoise", "\uFEFFDetermines how little respect the algorithm should have for image's content. At 0, nothing will change, and at 1 you'll get an unrelated image. With values below 1.0, processing will take less steps than the Sampling Steps slider specifies.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);
            // Control Mode and Sampler have no default value, so SolveInstance returns without
            // output until both are supplied.
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            // Seed is text so it can hold values beyond int range. SolveInstance parses it to long
            // only when a source is connected.
            pManager.AddTextParameter("Seed", "Seed", "Seed value to discretize the process settings", GH_ParamAccess.item, "0");
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);


            // Sets the input parameters to be immutable nicknames
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                // Locks every input nickname so users cannot rename the inputs that the value-list
                // handlers relabel.
                pManager[i].MutableNickName = false;
            }
        }


        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Output 0 lists PNG paths. Output 1 carries the same info text that is embedded in
            // each saved image.
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);

            // Sets the output parameters to be immutable nicknames
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }




        /// <summary>
        /// Called before SolveInstance method.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locks the component's own nickname before every solve.
            MutableNickName = false;
        }







        /// <summary>
        /// Appends additional component menu items.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Disabled item used only as a section header for the two ControlNet checkboxes below
            // it.
            Menu_AppendItem(menu, "ControlNET general settings", null, Resources.controlnet_logo2_24).Enabled = false;


            // The checkbox is created on every menu opening from the current field, so it always
            // shows the stored state.
            var lowVramItem = new ToolStripMenuItem("Low VRAM", null, LowVramClicked)
            {
                CheckOnClick = true,
                Checked = _lowVramEnabled
            };
            menu.Items.Add(lowVramItem);

            var pixelPerfectItem = new ToolStripMenuItem("Pixel Perfect", null, PixelPerfectClicked)
            {
                CheckOnClick = true,
                Checked = _pixelPerfectEnabled
            };
            menu.Items.Add(pixelPerfectItem);


            menu.Items.Add(new ToolStripSeparator());




            base.AppendAdditionalComponentMenuItems(menu);

            // Each item opens a web page through its handler. These items come after a second call
            // to the base menu items.
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            ////////////////////////////////////////////////////////////////////////////////////////////////
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            ////////////////////////////////////////////////////////////////////////////////////////////////
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Resources.comps_logo1_24);
            ////////////////////////////////////////////////////////////////////////////////////////////////
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Resources.requirem_logo1_24);
            ////////////////////////////////////////////////////////////////////////////////////////////////
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Resources.AboutComp_icon1_24);
        }


        /// <summary>
        /// Radio-style handler: sets the flag to true, unchecks the sibling item titled "False" in
        /// the same drop-down, and reruns the solution.
        /// </summary>
        private void LowVramTrue_Clicked(System.Object sender, System.EventArgs e)
        {
            _lowVramEnabled = true;

            foreach (ToolStripMenuItem menuItem in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (menuItem.Text == "False")
                    menuItem.Checked = false;
            }

            ExpireSolution(true);
        }


        /// <summary>
        /// Counterpart to LowVramTrue_Clicked: clears the flag and unchecks the sibling titled
        /// "True".
        /// </summary>
        private void LowVramFalse_Clicked(System.Object sender, System.EventArgs e)
        {
            _lowVramEnabled = false;

            foreach (ToolStripMenuItem menuItem in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (menuItem.Text == "True")
                    menuItem.Checked = false;
            }

            ExpireSolution(true);
        }


        /// <summary>
        /// Radio-style handler for pixel perfect, following the same pattern as the low-VRAM pair.
        /// </summary>
        private void PixelPerfectTrue_Clicked(System.Object sender, System.EventArgs e)
        {
            _pixelPerfectEnabled = true;

            foreach (ToolStripMenuItem menuItem in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (menuItem.Text == "False")
                    menuItem.Checked = false;
            }

            ExpireSolution(true);
        }


        /// <summary>
        /// Clears the pixel-perfect flag and unchecks the "True" sibling before recomputing.
        /// </summary>
        private void PixelPerfectFalse_Clicked(System.Object sender, System.EventArgs e)
        {
            _pixelPerfectEnabled = false;

            foreach (ToolStripMenuItem menuItem in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (menuItem.Text == "True")
                    menuItem.Checked = false;
            }

            ExpireSolution(true);
        }









        /// <summary>
        /// The assignment inside the condition flips myMenu_info and tests its new value. The page
        /// opens through the shell only on clicks that turn the flag to true.
        /// </summary>
        private void Menu_info_DoClick(object sender, EventArgs e)
        {



            if (myMenu_info = !myMenu_info)
            {

                Process.Start("https://toolkit-blog.example/blog/toolkit/");
            }
        }

        /// <summary>
        /// Same flip-and-test pattern on myMenu_A, with its own page.
        /// </summary>
        private void Menu_A_DoClick(object sender, EventArgs e)
        {



            if (myMenu_A = !myMenu_A)
            {

                Process.Start("https://toolkit-blog.example/blog/research-project/");
            }

        }

        /// <summary>
        /// Same flip-and-test pattern on myMenu_B.
        /// </summary>
        private void Menu_B_DoClick(object sender, EventArgs e)
        {



            if (myMenu_B = !myMenu_B)

            {

                Process.Start("https://toolkit-blog.example/blog/sd-controlnet-locally");
            }
        }

        /// <summary>
        /// Same flip-and-test pattern on myMenu_C.
        /// </summary>
        private void Menu_C_DoClick(object sender, EventArgs e)
        {



            if (myMenu_C = !myMenu_C)

            {

                Process.Start("https://toolkit-blog.example/blog/sd-controlnet-locally#part1");
            }
        }


        /// <summary>
        /// Same flip-and-test pattern on myMenu_D.
        /// </summary>
        private void Menu_D_DoClick(object sender, EventArgs e)
        {



            if (myMenu_D = !myMenu_D)

            {

                Process.Start("https://toolkit-blog.example/blog/outpainting-locally/");
            }
        }







        /// <summary>
        /// This is where all the magic happens.
        /// </summary>
        /// <param name="DA"></param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reads all inputs, builds the request URL and, only when Start is true, posts the
            // payload, saves the returned images and lists the folder's PNGs. Otherwise it only
            // prepares the folder and lists what is already there.
            int TypeGen = new int();
            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default TypeGen set up on 'T2I' process");
                DA.GetData(0, ref TypeGen);
            }
            else
            {
                DA.GetData(0, ref TypeGen);

                // ListenMsgBox.CNmsgBox is a static flag shared across components. The I2I message
                // box appears once when TypeGen becomes non-zero, and the flag resets when TypeGen
                // is no longer 1.
                if (!ListenMsgBox.CNmsgBox)
                {
                    if (TypeGen != 0)
                    {
                        System.Windows.Forms.MessageBox.Show("The TypeGen has been set up on 'I2I' process.", "ControlNET outpaint info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Denoise is the most important param in the I2I process.\nAfter generated your outpainted image, leave everything the same\nand change only Denoise value to fix the image subject.");
                        ListenMsgBox.CNmsgBox = true;
                    }
                }
                else
                {
                    if (TypeGen != 1)
                    {

                        ListenMsgBox.CNmsgBox = false;
                    }
                }
            }

            // Mode indexes the three-item preprocess, models and nickname lists, so only 0 to 2
            // select an entry. With no source, the registered default of 0 replaces the initial
            // value.
            int Mode = 6;
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default Mode set up on 'Inpaint only'");
                DA.GetData(1, ref Mode);
            }
            else
            {
                DA.GetData(1, ref Mode);
            }

            int timeout = 0;
            // The input always has a default of 10, so this read succeeds even when nothing is
            // connected.
            if (!DA.GetData(2, ref timeout)) return;
            int timeout_webrequest = 0;
            int paramsCount = Params.Input[2].SourceCount;
            if (paramsCount == 0)
            {
                // An unconnected input uses 600000 ms (10 minutes). A connected value of 5 gives 5
                // * 60 * 1000 = 300000 ms for HttpWebRequest.Timeout.
                timeout_webrequest = 600000;
            }
            else { timeout_webrequest = timeout * 60 * 1000; }

            string dirpath = "";
            if (!DA.GetData(3, ref dirpath)) return;
            string cnimage = "";
            if (!DA.GetData(4, ref cnimage)) return;
            string prompt = "";
            if (!DA.GetData(5, ref prompt)) return;
            string npromnt = "";
            if (!DA.GetData(6, ref npromnt)) return;
            int steps = 10;
            if (!DA.GetData(7, ref steps)) return;
            double cfg = 8.0;
            if (!DA.GetData(8, ref cfg)) return;
            double weight = 1.0;
            if (!DA.GetData(9, ref weight)) return;
            double gStart = 0.0;
            if (!DA.GetData(10, ref gStart)) return;
            double gEnd = 1.0;
            if (!DA.GetData(11, ref gEnd)) return;
            double denoise = 0.0;
            if (!DA.GetData(12, ref denoise)) return;
            int w = 512;
            if (!DA.GetData(13, ref w)) return;
            int h = 512;
            if (!DA.GetData(14, ref h)) return;
            int ctrlMode = 0;
            if (!DA.GetData(15, ref ctrlMode)) return;
            int n = 1;
            if (!DA.GetData(16, ref n)) return;
            int sampler = 0;
            if (!DA.GetData(17, ref sampler)) return;
            string mseed = "0";
            if (!DA.GetData(18, ref mseed)) return;

            // An unconnected seed is sent as -1, the WebUI value for a random seed. A connected
            // seed must parse as a long, or the solve stops with an error.
            long seed;
            int paramsSeed = Params.Input[18].SourceCount;
            if (paramsSeed == 0)
            {
                seed = -1;
            }
            else
            {
                // Text such as "12a" fails TryParse and ends the solve before any request is
                // built.
                if (!long.TryParse(mseed, out seed))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid seed number format");
                    return;
                }
            }
            bool go = false;
            // Start has no default, so nothing runs until a boolean is connected.
            if (!DA.GetData(19, ref go)) return;







            List<string> outnames = new List<string>();

            string info_out = "Not yet run...";

            List<string> preprocess = new List<string>();
            List<string> models = new List<string>();
            List<string> nickname = new List<string>();

            Message = "ControlNET v1.X\nOutpainting";
            // The three lists are parallel by Mode. All modes use the same inpaint model, and they
            // differ in preprocessor and in the short nickname that goes into file names.
            models = new List<string> { "control_v11p_sd15_inpaint [ebff9138]", "control_v11p_sd15_inpaint [ebff9138]", "control_v11p_sd15_inpaint [ebff9138]" };
            preprocess = new List<string> { "inpaint_only", "inpaint_only+lama", "inpaint_global_harmonious" };
            nickname = new List<string> { "inptO", "inptOL", "inptH" };



            string outPNT = "";
            // File name prefix: "outPNTt2i" for TypeGen 0 and "outPNTi2i" for anything else.
            if (TypeGen == 0) outPNT = "outPNTt2i"; else outPNT = "outPNTi2i";

            // Only index 2, "Resize and Fill", is used, both in the ControlNet args and in the
            // info text.
            List<string> resizeMode = new List<string> { "Just Resize", "Crop and Resize", "Resize and Fill" };



            List<string> controlMode = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };

            List<string> samplerMode = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" };

            string url = "";
            string ip = ListenIPport.IPaddress;
            string port = ListenIPport.CustPort;
            url = $"http://{ip}:{port}";

            string stableUrl = url;
            string webUI_url = "";
            // Only TypeGen 0 and 1 set an endpoint. Any other value leaves webUI_url empty.
            if (TypeGen == 0)
            {
                webUI_url = $"{stableUrl}/sdapi/v1/txt2img";
            }
            else if (TypeGen == 1)
            {
                webUI_url = $"{stableUrl}/sdapi/v1/img2img";
            }



            if (go)
            {


                // Initialize the API call based on Type Gen
                string strJson = "";

                // Image path and type
                string path = cnimage;

                // The file at BaseIMG is decoded whatever its format and re-encoded as PNG below.
                // It is disposed once its base64 text is built, so the file is not held open
                // during the request.
                Bitmap img = new Bitmap(path);

                // Convert to base64
                string imageData = "";
                using (MemoryStream memory = new MemoryStream())
                {
                    img.Save(memory, ImageFormat.Png);
                    byte[] bytes = memory.ToArray();
                    string stringedImage = Convert.ToBase64String(bytes);
                    imageData = stringedImage;
                }
                img.Dispose();

                // T2I: the base image goes only into the ControlNet unit, together with the
                // Mode-selected preprocessor and model, weight, guidance range, control mode and
                // the two menu flags.
                if (TypeGen == 0)
                {
                    // Create the payload structure for T2I
                    Dictionary<string, Dictionary<string, object>> alwayson_scripts = new Dictionary<string, Dictionary<string, object>>();
                    Dictionary<string, object> controlnet = new Dictionary<string, object>();

                    // Create the controlnet args structure
                    List<Dictionary<string, object>> args = new List<Dictionary<string, object>>()
                    {
                        new Dictionary<string, object>()
                        {
                              { "enabled", true },
                              { "image", imageData },
                              { "module", preprocess[Mode] },
                              { "model", models[Mode] },
                              { "weight", weight },
                              { "resize_mode", resizeMode[2] },
                              { "low_vram", _lowVramEnabled },
                              { "processor_res", 512 },
                              { "pulid_mode", "Fidelity" },
                              { "threshold_a", 0.5 },
                              { "threshold_b", 0.5 },
                              { "guidance_start", gStart },
                              { "guidance_end", gEnd },
                              { "input_mode", "simple" },
                              { "control_mode", controlMode[ctrlMode] },
                              { "pixel_perfect", _pixelPerfectEnabled }
                        }
                    };
                    // The nesting alwayson_scripts → "ControlNet" → "args" → list of units is the
                    // JSON shape the WebUI reads for ControlNet. Here the list holds a single
                    // unit.
                    controlnet.Add("args", args);
                    alwayson_scripts.Add("ControlNet", controlnet);

                    // Create the main payload
                    var textPayload = new
                    {
                        prompt,
                        negative_prompt = npromnt,
                        seed = seed,
                        subseed = -1,
                        subseed_strength = 0,
                        batch_size = 1,
                        n_iter = n,
                        steps,
                        cfg_scale = cfg,
                        distilled_cfg_scale = 0.7,
                        width = w,
                        height = h,
                        restore_faces = true,
                        denoising_strength = 0,
                        sampler_name = samplerMode[sampler],
                        script_name = "Automatic",
                        tiling = false,
                        alwayson_scripts
                    };
                    // Anonymous-type property names become the JSON keys, so they must keep the
                    // WebUI spelling (negative_prompt, n_iter, cfg_scale and so on).
                    // denoising_strength is fixed at 0 for this mode.
                    strJson = JsonConvert.SerializeObject(textPayload);
                }
                else
                {


                    // I2I: the base image is sent as init_images together with the Denoise input.
                    // No ControlNet block, negative prompt or seed is sent here, so those inputs
                    // only appear in the info text.
                    var imgPayload = new
                    {
                        prompt = prompt,
                        sampler_name = samplerMode[sampler],
                        steps,
                        cfg_scale = cfg,
                        width = w,
                        height = h,
                        restore_faces = true,
                        n_iter = n,
                        init_images = new string[] { imageData },
                        inpaint_full_res = false,
                        denoising_strength = denoise,
                        inpainting_fill = 1,
                        script_name = "Automatic",
                        tiling = false
                    };
                    // Serializes the img2img payload using the same property-name-to-key mapping.
                    strJson = JsonConvert.SerializeObject(imgPayload);
                }

                // Prepare HTTP request
                // The JSON is encoded as UTF-8, so every character of the prompt is sent.
                // ContentLength must equal this byte count.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(strJson);

                // Request settings: the timeout comes from the Timeout input, the body is JSON,
                // and ContentLength is set before the body is written.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webUI_url);
                request.Timeout = timeout_webrequest;
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = data.Length;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // Blocks until the server finishes generating or the timeout elapses. A timeout or
                // HTTP error surfaces as an exception from GetResponse.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string streamText = new StreamReader(response.GetResponseStream()).ReadToEnd();

                // Parse response
                dynamic json = JsonConvert.DeserializeObject<object>(streamText);
                // images is a JSON array of base64 PNG strings, one per generated image.
                // parameters is read but never used.
                var json_images = json.images;
                var json_parameters = json.parameters;



                // Extract info parameters from "info" section
                string info_string = "";
                try
                {
                    // Get the "info" field from the response
                    var json_info = json.info;

                    // Handle the info field as string (which contains JSON)
                    var json_info_string = JsonConvert.SerializeObject(json_info);
                    // info comes back as a JSON-encoded string. The serialize/deserialize round
                    // trip turns the token into a plain .NET string, and any exception in this
                    // block falls through to the minimal fallback text.
                    string rawInfoString = JsonConvert.DeserializeObject(json_info_string);




                    // Extract parameters using Newtonsoft.Json and regex

                    string modelH = "";
                    string modelN = "";
                    string seedN = "";
                    string webuiVer = "";

                    // Seed, model and version are parsed only when the info text contains
                    // "infotexts". Otherwise those three lines of the info text stay empty.
                    if (rawInfoString.Contains("infotexts"))
                    {

                        // Cerca "Seed: numero"
                        var seedValueMatch = Regex.Match(rawInfoString, @"Seed:\s*(\d+)");
                        // The regex above takes the first "Seed:" followed by digits, so "Seed:
                        // 123456, Steps: 10" yields "123456".
                        if (seedValueMatch.Success)
                        {
                            seedN = seedValueMatch.Groups[1].Value.Trim();
                        }

                        // Cerca "Model hash: valore, Model: nome"
                        var modelMatch = Regex.Match(rawInfoString, @"Model hash:\s*([^,]+),\s*Model:\s*([^,\s]+)");
                        // From "Model hash: abc123, Model: mymodel, ..." group 1 is "abc123" and
                        // group 2 is "mymodel", since the name stops at a comma or whitespace.
                        if (modelMatch.Success)
                        {
                            modelH = modelMatch.Groups[1].Value.Trim();
                            modelN = modelMatch.Groups[2].Value.Trim();
                        }

                        // Cerca "Version: valore"
                        var webuiVersionMatch = Regex.Match(rawInfoString, @"Version:\s*([^,\s""]+)");
                        // The version token stops at a comma, whitespace or double quote, so
                        // "Version: v1.10.0, ..." gives "v1.10.0".
                        if (webuiVersionMatch.Success)
                        {
                            webuiVer = webuiVersionMatch.Groups[1].Value.Trim();
                        }

                    }

                    // Ottieni la versione di ControlNet
                    string cnVersion = GetControlNetVersionFromFile();

                    // Prepariamo la stringa delle informazioni aggiungendo le informazioni di base
                    var infoLines = new List<string>()
            {
                string.Format("Datetime: {0:dd/MM/yyyy HH:mm:ss}", DateTime.Now),
                "IP address: " + ip + ":" + port,
                string.Format("Timeout: {0} mins", timeout),
                "",
                "Prompt: " + prompt,
                "",
                "Negative Prompt: " + npromnt,
                "",
                "ControlNet version: " + cnVersion,
                "ATk Process: " + (TypeGen == 0 ? "CN v1.X.X/Outpaint T2I" : "CN v1.X.X/Outpaint I2I"),
                "ATk CN Mode: " + keysCN1mode[Mode],
                "Preprocess: " + preprocess[Mode],
                "Preprocess Model: " + models[Mode],
                string.Format("Steps: {0}", steps),
                string.Format("CFG scale: {0}", cfg),
                string.Format("Weight: {0}", weight),
                string.Format("Guidance Start: {0}", gStart),
                string.Format("Guidance End: {0}", gEnd),
                string.Format("Denoise strength: {0}", denoise),
                string.Format("Size: {0}x{1}", w, h),
                "Control Mode: " + controlMode[ctrlMode],
                "Resize Mode: " + resizeMode[2],
                string.Format("N images: {0}", n),
                "Sampler: " + samplerMode[sampler],
                "Seed: " + seedN,
                "Model hash: " + modelH,
                "Model: " + modelN,
                "WebUI version: " + webuiVer
            };

                    // Joined with "\n" into one block. This text is returned as the Info output
                    // and embedded into every saved image below.
                    info_string = string.Join("\n", infoLines);
                }
                catch (Exception ex)
                {
                    // On any failure while building the info block, a short prompt-and-timestamp
                    // text replaces it, and the error is shown on the component.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error extracting info: " + ex.Message);
                    // Fallback a stringa minimale se l'estrazione fallisce
                    info_string = string.Format("Generated with Stable Diffusion\nPrompt: {0}\nTimestamp: {1}", prompt, DateTime.Now);
                }

                // Generate unique filename
                long unixTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();

                // Ensure directory exists
                if (!Directory.Exists(dirpath))
                {
                    // Creates the output folder when it is missing. CreateDirectory also builds
                    // any missing parent folders.
                    Directory.CreateDirectory(dirpath);
                }

                // Process each image
                int i = 0;
                // One PNG is saved per returned base64 string. The shared unixTimestamp plus the
                // 1-based counter keeps the names from one run distinct.
                while (json_images.Count > i)
                {
                    // Get base64 image
                    string base64Img = json_images[i];

                    // Convert base64 to bitmap
                    Bitmap bmp = CustomFX.Base64StringToBitmap(base64Img);

                    // Create metadata
                    PropertyItem propItem = bmp.PropertyItems[0];
                    // The bitmap's first property item is reused as a template, and its id and
                    // type are changed before the info text is stored.
                    propItem.Id = 0x010E; // Using numeric ID instead of ExifTag enum

                    propItem.Type = 2; // ASCII
                    string json_infoString = info_string;
                    // ASCII encoding replaces every non-ASCII character with '?'. The trailing NUL
                    // terminates the string, and Len must equal the array length.
                    byte[] asciiBytes = Encoding.ASCII.GetBytes(json_infoString + "\0");
                    propItem.Value = asciiBytes;
                    propItem.Len = asciiBytes.Length;
                    bmp.SetPropertyItem(propItem);

                    // Save image with metadata
                    string fileName = string.Format("{0}-{1}_img_{2}_{3}.png", outPNT, nickname[Mode], unixTimestamp, i + 1);
                    // For TypeGen 0 and Mode 1 the name looks like
                    // "outPNTt2i-inptOL_img_<seconds>_1.png". Saving to an existing path
                    // overwrites that file.
                    string fpath = Path.Combine(dirpath, fileName);
                    bmp.Save(fpath);

                    i++;
                }




                // Close connection
                response.Close();
                // Closes the response and aborts the request to free the kept-alive connection
                // once all images are written.
                request.Abort();


                // Get all PNG files in directory
                string[] files = Directory.GetFiles(dirpath, "*.png");
                // After a run, Output lists every PNG in the folder, including files from earlier
                // runs, and not only the images just saved.
                outnames = files.ToList();

                // Create info output
                info_out = info_string;
            }
            else
            {

                // Check if directory exists and handle it appropriately
                if (!string.IsNullOrEmpty(dirpath))
                {
                    // Create directory if it doesn't exist
                    if (!Directory.Exists(dirpath))
                    {
                        // When idle with a folder path, the folder is created so later runs can
                        // write to it.
                        Directory.CreateDirectory(dirpath);
                    }

                    // Add directory to output
                    outnames.Add(dirpath);

                    // Get files in directory if it exists
                    string[] files = Directory.GetFiles(dirpath, "*.png");
                    // When idle, the folder path itself is the first item of Output, followed by
                    // any PNGs already in it.
                    if (files.Length > 0)
                    {
                        outnames.AddRange(files);
                    }

                    // Reports the folder and how many PNGs it currently holds.
                    info_out = string.Format("Directory ready at: {0}\nNumber of existing PNG files: {1}",
                        dirpath, files.Length);
                }
                else
                {
                    // Handle empty directory path
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Directory path is empty");
                    // An empty path skips all folder work, so Output stays an empty list.
                    info_out = "Please provide a valid directory path";
                }
            }




            // Both outputs are always set. Before any run, Info holds the idle folder message or
            // "Please provide a valid directory path".
            DA.SetDataList(0, outnames);
            DA.SetData(1, info_out);
        }



        /// <summary>
        /// Gets the exposure setting for the component.
        /// </summary>
        public override GH_Exposure Exposure
        {
            // Hidden exposure keeps the component off the toolbar tabs.
            get { return GH_Exposure.hidden; }
        }





        /// <summary>
        /// Gets the icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Resources.AIoutpnt_icon1_24;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component.
        /// </summary>
        public override Guid ComponentGuid
        {
            // The fixed GUID is how saved Grasshopper files find this component again, so it must
            // never change.
            get { return new Guid("47CF1848-B3AF-46D8-A15F-DB50776C37C4"); }
        }
    }
}
