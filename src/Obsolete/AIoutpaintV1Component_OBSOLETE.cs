/*
 * A Grasshopper component that sends an outpainting request to a local Stable Diffusion web API
 * and saves the returned images as PNG files, with a settings summary written into their metadata.
 * The constructor hooks four ParameterSourcesChanged handlers, which rebuild any value list wired
 * to the TypeGen, Mode, Control Mode or Sampler input so that its items and keys match the index
 * tables this class uses. SolveInstance reads twenty inputs in order and returns early when a
 * required one has no data. It then builds either a txt2img body with a ControlNet block or an
 * img2img body, posts it to an address read from ListenIPport, and trims the returned info JSON
 * into a text summary. The mode integer indexes three parallel 34-entry tables for module, model
 * and filename tag, while the sampler and control-mode integers pick names from lists kept in the
 * same order as the value-list keys. When Start is false nothing is sent, and the output only
 * lists the PNG files already in the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GalneTix.Functions;
using GalneTix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalneTix.Obsolete
{
    public class AIoutpaintV1Component_OBSOLETE : GH_Component
    {
        /// <summary>
        /// Display names for the TypeGen value list. A name's position becomes its key, so T2I
        /// sends 0 and I2I sends 1, matching the two branches in SolveInstance.
        /// </summary>
        List<string> keysTypeGen = new List<string>() { "T2I", "I2I" };
        /// <summary>
        /// Inpaint modes offered in the Mode value list. The handler keys them from 5 upward rather
        /// than from 0, so each key lands on the same module name in the tables that SolveInstance
        /// indexes.
        /// </summary>
        List<string> keysCN1mode = new List<string>() { "inpaint_global_harmonious", "inpaint_only", "inpaint_only+lama" };
        /// <summary>
        /// Sampler names shown in the value list only. SolveInstance declares a local list with the
        /// same 19 entries in the same order, spelled with spaces, and sends that name instead.
        /// Position 0 therefore shows DPM++2M but sends DPM++ 2M, and both lists must stay aligned.
        /// </summary>
        List<string> keysSampler = new List<string>() { "DPM++2M", "DPM++SDE", "DPM++2M SDE", "DPM++2M SDE Heun", "DPM++2S a", "DPM++3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "PLMS", "UniPC", "LCM" };
        /// <summary>
        /// Control-mode names for the Control Mode value list, in the same order as resize_list in
        /// SolveInstance, which turns the chosen index into the text sent as control_mode.
        /// </summary>
        List<string> keysResize = new List<string>() { "Balanced", "My prompt is more important", "ControlNet is more important" };

        /// <summary>
        /// Toggle flags for the context menu items. Each click flips its flag and opens a page only
        /// when the flag turns true, so odd-numbered clicks (first, third and so on) open the page
        /// and even-numbered clicks do nothing.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;
        public bool myMenu_D = false;

        /// <summary>
        /// Each implementation of GH_Component must provide a public 
        /// constructor without any arguments.
        /// Category represents the Tab in which the component will appear, 
        /// Subcategory the panel.
        /// </summary>
        public AIoutpaintV1Component_OBSOLETE()
          : base("AIoutpaintV1_loc", "LA_AIoutpaintV1_loc",
              "This component takes advantage of the Automatic1111 project for running Stable Diffusion locally on your machine as an AI local engine" +
                "for  \"outpainting\" your images. It requires a previous installation of the Stable Diffusion and ControlNET projects. " +
                "Right click on this component for more info. This component executes the Image to Image mode with/without ControlNet.\n" +
                "by Alex Doe",
                "Zallenia", "3.AI")
        {
            // Each handler is called for every source change on any parameter and filters on side
            // and input index itself, which is why all four can subscribe to the same event.
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(TypeGenParamSourcesChanged);
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(ModeCN1ParamSourcesChanged);
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(SamplerParamSourcesChanged);
            this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(ResizeParamSourcesChanged);
        }

        /// <summary>
        /// Rebuilds a value list wired to input 0 so its items are T2I and I2I with keys 0 and 1.
        /// The name selected before the rebuild is looked up in keysTypeGen; if found, that
        /// position is reselected, otherwise the first item is. A fresh value list with unrelated
        /// item names therefore falls back to T2I.
        /// </summary>
        private void TypeGenParamSourcesChanged(object sender, GH_ParamServerEventArgs eTypeG)
        {
            //This is the section that allows the param to be Value list onDemand. At first you can use the Value list from the properties panel,
            //than "Sources" of the param will be filled up with an InPut param.
            if (eTypeG.ParameterSide == GH_ParameterSide.Input && eTypeG.ParameterIndex == 0)
            {
                // Every value list among the sources is rebuilt; sources of other types are left
                // untouched.
                foreach (var source in eTypeG.Parameter.Sources)
                {
                    if (source is GH_ValueList)
                    {
                        var source_as_valueList = source as GH_ValueList;
                        // The selected name is read before the items are cleared, because clearing
                        // drops the selection this lookup depends on.
                        var selectionTypeGen = source_as_valueList.SelectedItems[0].Name;
                        if (source_as_valueList != null)
                        {
                            source_as_valueList.ListItems.Clear();
                            
                            int i = 0;
                            string key_tog= string.Empty;
                            for (int j = 0; j < keysTypeGen.Count; j++)
                            {
                                key_tog = System.Convert.ToString(j);
                                // Keys are the string form of the index, which the integer input
                                // parses. Choosing I2I yields key 1, and SolveInstance then reads
                                // typeGen as 1.
                                source_as_valueList.ListItems.Add(new GH_ValueListItem(keysTypeGen[j], key_tog));
                                if (selectionTypeGen == keysTypeGen[j])
                                {
                                    i = j;
                                }
                            }

                            // i stays 0 when no new item matched the old name, so the first entry
                            // becomes the selection.
                            source_as_valueList.SelectItem(i);
                            source_as_valueList.ListMode = GH_ValueListMode.DropDown;
                            source_as_valueList.NickName = "TypeGen";
                            // ExpireSolution(false) marks the list for recomputation without
                            // starting a new solution from inside this event.
                            source_as_valueList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rebuild as for TypeGen, but for input 1 and with keys offset by 5, so the three
        /// inpaint modes send 5, 6 and 7.
        /// </summary>
        private void ModeCN1ParamSourcesChanged(object sender, GH_ParamServerEventArgs eCN1mode)
        {
            //This is the section that allows the param to be Value list onDemand. At first you can use the Value list from the properties panel,
            //than "Sources" of the param will be filled up with an InPut param.
            if (eCN1mode.ParameterSide == GH_ParameterSide.Input && eCN1mode.ParameterIndex == 1)
            {
                foreach (var source in eCN1mode.Parameter.Sources)
                {
                    if (source is GH_ValueList)
                    {
                        var source_as_valueList = source as GH_ValueList;
                        var selectionCN1mode = source_as_valueList.SelectedItems[0].Name;
                        if (source_as_valueList != null)
                        {
                            source_as_valueList.ListItems.Clear();

                            int i = 0;
                            string key_mCN1 = string.Empty;

                            for (int j = 0; j < keysCN1mode.Count; j++)
                            {
                                // With the offset of 5, j = 2 gives key 7, which downstream
                                // selects module inpaint_only+lama and filename tag inptOL.
                                key_mCN1 = System.Convert.ToString(j+5);
                                source_as_valueList.ListItems.Add(new GH_ValueListItem(keysCN1mode[j], key_mCN1));
                                if (selectionCN1mode == keysCN1mode[j])
                                {
                                    i = j;
                                }
                            }

                            // SelectItem takes a list position, not a key, so position 1 selects
                            // the item whose key is 6.
                            source_as_valueList.SelectItem(i);
                            source_as_valueList.ListMode = GH_ValueListMode.DropDown;
                            source_as_valueList.NickName = "CN_v1.1 | Mode";
                            source_as_valueList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a value list wired to input 17, the Sampler input, with the 19 field sampler
        /// names and keys 0 to 18. The key is later used as an index into the spaced name list in
        /// SolveInstance.
        /// </summary>
        private void SamplerParamSourcesChanged(object sender, GH_ParamServerEventArgs eSamp)
        {
            //This is the section that allows the param to be Value list onDemand. At first you can use the Value list from the properties panel,
            //than "Sources" of the param will be filled up with an InPut param.
            if (eSamp.ParameterSide == GH_ParameterSide.Input && eSamp.ParameterIndex == 17)
            {
                foreach (var source in eSamp.Parameter.Sources)
                {
                    if (source is GH_ValueList)
                    {
                        var source_as_valueList = source as GH_ValueList;
                        var selectionSamp = source_as_valueList.SelectedItems[0].Name;
                        if (source_as_valueList != null)
                        {
                            source_as_valueList.ListItems.Clear();

                            int i = 0;
                            string key_s = string.Empty;
                            
                            for (int j = 0; j < keysSampler.Count; j++)
                            {
                                key_s = System.Convert.ToString(j);
                                source_as_valueList.ListItems.Add(new GH_ValueListItem(keysSampler[j], key_s));
                                if (selectionSamp == keysSampler[j])
                                {
                                    i = j;
                                }
                            }

                            source_as_valueList.SelectItem(i);
                            source_as_valueList.ListMode = GH_ValueListMode.DropDown;
                            source_as_valueList.NickName = "Samplers";
                            source_as_valueList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a value list wired to input 15, the Control Mode input, with keys 0 to 2 that
        /// index resize_list in SolveInstance. The index 15 is tied to the registration order in
        /// RegisterInputParams.
        /// </summary>
        private void ResizeParamSourcesChanged(object sender, GH_ParamServerEventArgs eRes)
        {
            //This is the section that allows the param to be Value list onDemand. At first you can use the Value list from the properties panel,
            //than "Sources" of the param will be filled up with an InPut param.
            if (eRes.ParameterSide == GH_ParameterSide.Input && eRes.ParameterIndex == 15)
            {
                foreach (var source in eRes.Parameter.Sources)
                {
                    if (source is GH_ValueList)
                    {
                        var source_as_valueList = source as GH_ValueList;
                        var selectionRes = source_as_valueList.SelectedItems[0].Name;
                        if (source_as_valueList != null)
                        {
                            source_as_valueList.ListItems.Clear();

                            int i = 0;
                            string key_r = string.Empty;

                            for (int j = 0; j < keysResize.Count; j++)
                            {
                                key_r = System.Convert.ToString(j);
                                source_as_valueList.ListItems.Add(new GH_ValueListItem(keysResize[j], key_r));
                                if (selectionRes == keysResize[j])
                                {
                                    i = j;
                                }
                            }

                            source_as_valueList.SelectItem(i);
                            source_as_valueList.ListMode = GH_ValueListMode.DropDown;
                            source_as_valueList.NickName = "CtrlMode";
                            source_as_valueList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order fixes the indices used by GetData and by the four value-list
            // handlers (0 TypeGen, 1 Mode, 15 Control Mode, 17 Sampler); inserting a parameter
            // shifts all of them.
            pManager.AddIntegerParameter("TypeGen", "TypeGen", "Select \"Text-to Image (T2I)\" process or \"Image-to Image (I2I)\" process.", GH_ParamAccess.item, 0);
            // The default 0 is not one of the mode keys; when nothing is wired, SolveInstance
            // turns 0 into 6.
            pManager.AddIntegerParameter("Mode Pretrained", "Mode", "Select the inference mode (inpaint_global_harmonious=5; inpaint_only=6; inpaint_only+Lama=7) to run outpainting process", GH_ParamAccess.item, 0);
            // The default of 10 is never read as such: with no source, SolveInstance uses 600000
            // ms directly.
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);
            // There is no default, so an unwired folder makes GetData fail and the solve stops
            // before any output is set.
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            // The empty default lets GetData succeed when unwired, but the run path loads this
            // path as a Bitmap, so Start needs an existing image file.
            pManager.AddTextParameter("BaseImage Path", "BaseIMG", "Source image path for all the ControlNET text2img processes", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8.0);
            pManager.AddNumberParameter("Weight", "Weight", "Parameter that controls how much the image generation process follows the given prompt (ignored with 'T2I Basic' Mode)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Guidance Start", "Gstart", "Parameter that controls how much the image generation process follows the source image", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Guidance End", "Gend", "Parameter that controls how much the image generation process follows at the end of the prompt", GH_ParamAccess.item, 1.0);
            // Only the I2I body uses this value; the T2I body sends a fixed 0.7.
            pManager.AddNumberParameter("Denoise", "Denoise", "\uFEFFDetermines how little respect the algorithm should have for image's content. At 0, nothing will change, and at 1 you'll get an unrelated image. With values below 1.0, processing will take less steps than the Sampling Steps slider specifies.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);
            // Like Sampler and Start, this input has no default, so it must be wired or the solve
            // stops early.
            pManager.AddIntegerParameter("Control Mode", "CtrlMode", "CN control mode (Balanced=0; Prompt is more important=1; CN is more important=2)", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            // The default 0 is only sent when something is wired; with no source, SolveInstance
            // sends -1 instead.
            pManager.AddIntegerParameter("Seed", "Seed", "Seed value to discretize the process settings", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);

            // Every input's nickname is locked so users cannot rename it on the canvas.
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
            pManager[19].MutableNickName = false;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output 0 lists every PNG in the folder, not only the files written by the last run.
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            // Output 1 holds the cleaned settings summary after a run, or the text Not yet run...
            // otherwise.
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);

            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Re-applies the lock on the component's own nickname before every solve.
            this.MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            
            // These items are appended after the base menu items each time the menu opens, with
            // icons taken from the project resources.
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Properties.Resources.resprj_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Properties.Resources.comps_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Properties.Resources.requirem_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Properties.Resources.AboutComp_icon1_24);
        }
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment inside the condition flips the flag first and then tests the new
            // value. Process.Start hands the address to the shell, which opens it in the default
            // browser.
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/atoolkit-research-project/");
            }
        }
        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }
        private void Menu_C_DoClick(object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }
        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/ai-outpainting-locally-via-grasshopper/");
            }
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //##TYPE GENERATION PROCESS##
            int typeGen = 0;
            // With no wire, the default 0 gives T2I and only a remark is added; the message-box
            // logic runs only for wired inputs.
            if (Params.Input[0].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default TypeGen set up on 'T2I' process");
                DA.GetData(0, ref typeGen);
            }
            else
            {
                DA.GetData(0, ref typeGen);
                // ListenMsgBox.CNmsgBox is read and written through the type, so one flag serves
                // every component that uses it. It limits the I2I message box to one showing per
                // switch.
                if (!ListenMsgBox.CNmsgBox)
                {
                    if (typeGen != 0)
                    {
                        // Trace: when a wired 1 arrives with the flag false, the box shows and the
                        // flag becomes true. While 1 stays wired, later solves skip the box, and
                        // wiring 0 clears the flag so the next switch to 1 shows it again.
                        MessageBox.Show("The TypeGen has been set up on 'I2I' process.", "ControlNET outpaint info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Denoise is the most important param in the I2I process.\nAfter generated your outpainted image, leave everything the same\nand change only Denoise value to fix the image subject.");
                        ListenMsgBox.CNmsgBox = true;
                    }
                }
                else
                {
                    // Any value other than 1 clears the flag, including a non-zero value such as 2
                    // that had just set it.
                    if (typeGen == 1) { } else { ListenMsgBox.CNmsgBox = false; }
                }
            }
            //##MODE CN1with INPAINT ONLY PROCESS##
            int mPretrained = 6;
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default Mode set up on 'Inpaint only'");
                DA.GetData(1, ref mPretrained);
                // 0 is the parameter default, not one of the keys 5 to 7, so it is replaced with
                // 6, which is inpaint_only. A wired value is used as is and must lie between 0 and
                // 33 to index the tables.
                if (mPretrained == 0) { mPretrained = 6; }
            }
            else {DA.GetData(1, ref mPretrained);}

            //##TIMING FOR WEBREQUEST HTTP REQUEST
            int timingS = 0;   
            // Each GetData that returns false ends the solve with no outputs set, so any input
            // without data leaves both outputs empty.
            if (!DA.GetData(2, ref timingS)) { return; }

            int timingMS = 0;
            int includeTiming = Params.Input[2].SourceCount;
            // Converts minutes to milliseconds: a wired 15 gives 15 * 60 * 1000 = 900000. This is
            // plain int arithmetic, so values above 35791 minutes exceed the int range.
            if (includeTiming == 0) { timingMS = 600000; } else { timingMS = timingS * 60 * 1000; }

            //##DIRPATH STRING INPUT
            string dirPath = "";   
            if (!DA.GetData(3, ref dirPath)) { return; }
            //##BASEIMAGEPATH STRING INPUT
            string baseImgPath = ""; 
            if (!DA.GetData(4, ref baseImgPath)) { return; }
            //##PROMPT STRING INPUT
            string prompt = ""; 
            if (!DA.GetData(5, ref prompt)) { return; }
            //##NEGATIVEPROMPT STRING INPUT
            string nPrompt = "";
            if (!DA.GetData(6, ref nPrompt)) { return; }

            //##NUMBER OF ITERATIONS INT INPUT
            int steps = 10;
            if (!DA.GetData(7, ref steps)) { return; }

            //##CFG SCALE VALUE NUM INPUT
            double cfg = 8.0;
            if (!DA.GetData(8, ref cfg)) { return; }

            //##WEIGHT PARAM NUM INPUT
            double weight = 1.0;
            if (!DA.GetData(9, ref weight)) { return; }

            //##GUIDANCE START NUM INPUT
            double gStart = 0.0;
            if (!DA.GetData(10, ref gStart)) { return; }
            //##GUIDANCE END NUM INPUT
            double gEnd = 1.0;
            if (!DA.GetData(11, ref gEnd)) { return; }

            //##DENOISE NUM INPUT
            double denoise = 0.0;
            if (!DA.GetData(12, ref denoise)) { return; }

            //##WIDTH IMAGE INPUT
            int width = 512;
            if (!DA.GetData(13, ref width)) { return; }
            //##HEIGHT IMAGE INPUT
            int height = 512;
            if (!DA.GetData(14, ref height)) { return; }

            //##CONTROLMODE IMAGE INPUT
            int ctrlMode = 2;
            if (!DA.GetData(15, ref ctrlMode)) { return; }

            //##NUMBER OF IMAGES INT INPUT
            int nImg = 1;
            if (!DA.GetData(16, ref nImg)) { return; }

            //##SAMPLER INT INPUT
            int sampling = 0;
            if (!DA.GetData(17, ref sampling)) { return; }

            //##SEED INT INPUT
            int seed = 0;
            if (!DA.GetData(18, ref seed)) { return; }
            double finalSeed = 0.0;
            int seedSourceCount = Params.Input[18].SourceCount;
            // finalSeed is a double so one variable can hold -1 or the wired seed; a wired 42 is
            // serialized as 42.0 in the T2I body. The I2I body carries no seed at all.
            if (seedSourceCount == 0){finalSeed = -1;}else{finalSeed = seed;}

            //##START BOOL INPUT
            bool run = false;
            // Start is read last, so every other required input must have data before a run can
            // begin.
            if (!DA.GetData(19, ref run)) { return; }

            //##OUTPUT PREPARATION  
            List<string> stringOutput_listImgs = new List<string>();
            // This text stays as the info output whenever Start is false.
            string stringOutput_info = "Not yet run...";
            List<string> listMenu1 = new List<string>();
            List<string> listMenu2 = new List<string>();

            List<string> listMenu3 = new List<string>();
            this.Message = "ControlNET v1.X\nOutpainting";
            // listMenu1, listMenu2 and listMenu3 are parallel 34-entry tables indexed by
            // mPretrained, holding model name, preprocessor module and filename tag. Several
            // modules share one model, so neighbouring indices repeat a model name.
            listMenu1 = new List<string>() { "None", "control_v11p_sd15_canny [d14c016b]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11f1p_sd15_depth [cfd03158]", "control_v11p_sd15_inpaint [ebff9138]",
            "control_v11p_sd15_inpaint [ebff9138]" ,"control_v11p_sd15_inpaint [ebff9138]" , "control_v11p_sd15s2_lineart_anime [3825e83e]" ,"control_v11p_sd15_lineart [43d4be0d]" , "control_v11p_sd15_lineart [43d4be0d]" , "control_v11p_sd15_lineart [43d4be0d]" ,
            "control_v11p_sd15_mlsd [aca30ff0]" , "control_v11p_sd15_normalbae [316696f1]" , "control_v11p_sd15_normalbae [316696f1]" , "control_v11p_sd15_openpose [cab727d4]" , "control_v11p_sd15_openpose [cab727d4]" , "control_v11p_sd15_openpose [cab727d4]" ,
            "control_v11p_sd15_openpose [cab727d4]" , "control_v11p_sd15_openpose [cab727d4]" , "control_v11p_sd15_scribble [d4ba51ff]" , "control_v11p_sd15_scribble [d4ba51ff]" , "control_v11p_sd15_scribble [d4ba51ff]" , "control_v11p_sd15_seg [e1f51eb9]" ,
            "control_v11p_sd15_seg [e1f51eb9]" , "control_v11p_sd15_seg [e1f51eb9]" , "control_v11e_sd15_shuffle [526bfdae]" , "control_v11p_sd15_softedge [a8575a2a]" , "control_v11p_sd15_softedge [a8575a2a]" , "control_v11p_sd15_softedge [a8575a2a]" ,
            "control_v11p_sd15_softedge [a8575a2a]" , "control_v11f1e_sd15_tile [a371b31b]" , "control_v11f1e_sd15_tile [a371b31b]" , "control_v11f1e_sd15_tile [a371b31b]" };

            // Index 5 is inpaint_global_harmonious, matching the first entry of keysCN1mode,
            // which is given key 5.
            listMenu2 = new List<string>() { "none", "canny", "depth_leres", "depth_midas", "depth_zoe", "inpaint_global_harmonious", "inpaint_only","inpaint_only+lama","lineart_anime", "lineart_coarse", "lineart_realistic",
            "lineart_standard (from white bg & black line)", "mlsd" ,"normal_bae", "normal_midas", "openpose", "openpose_face", "openpose_faceonly", "openpose_full", "openpose_hand", "scribble_hed", "scribble_pidinet", "scribble_xdog","seg_ofade20k", "seg_ofcoco",
            "seg_ufade20k", "shuffle", "softedge_hed", "softedge_hedsafe", "softedge_pidinet", "softedge_pidisafe", "tile_colorfix", "tile_colorfix+sharp", "tile_resamplen" };

            // Short tags used in file names. Index 6 gives inptO, so an inpaint_only T2I run
            // writes names starting with outPNTt2i-inptO.
            listMenu3 = new List<string>() { "bsc", "cny", "dptL", "dptM", "dptZ", "inptH", "inptO", "inptOL", "lartA", "lartC", "lartR", "lartS", "mlsd", "nrmB", "nrmM", "pse", "pseF", "pseFO", "pseFU", "pseH", "scbH",
            "scbP", "scbX", "segOA" , "segOC", "segUA", "shff", "softH", "softHS", "softPN", "softPS", "tilCF", "tilCFS", "tilR" };
            string typeGen_string = "";
            // Any typeGen other than 0 is labelled i2i here.
            typeGen_string = (typeGen == 0) ? "outPNTt2i" : "outPNTi2i";

            // Only index 2, Resize and Fill, is ever sent as resize_mode.
            List<string> mSamp_list = new List<string>() { "Just Resize", "Crop and Resize", "Resize and Fill" };
            List<string> resize_list = new List<string> { "Balanced", "My prompt is more important", "ControlNet is more important" };
            // This local list shadows the field of the same name within SolveInstance. It holds
            // the spaced sampler names sent to the server, in the order of the field's value-list
            // keys.
            List<string> keysSampler = new List<string>() { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "PLMS", "UniPC", "LCM" };

            //##INTERNAL AI-ENGINE PROCESSES##
            //##INTERNAL AI-ENGINE/ADDRESS:PORT!##
            string AIurl = "";
            string IPaddress = ListenIPport.IPaddress;
            string CustPort = ListenIPport.CustPort;
            AIurl = string.Format("http://{0}:{1}", IPaddress, CustPort);
            string AIengine = AIurl;

            //##INTERNAL AI-ENGINE/ADDRESS OF TEXT2IMAGE!##            
            string generationUrl = "";
            // Only typeGen 0 and 1 set a URL; for any other value, generationUrl stays empty.
            if (typeGen == 0)
            {
                generationUrl = string.Format("{0}/sdapi/v1/txt2img", AIengine);
            }
            else if (typeGen == 1)
            {
                generationUrl = string.Format("{0}/sdapi/v1/img2img", AIengine);
            }

            // Everything below, from loading the base image to writing files, runs only when Start
            // is true. Any exception there leaves both outputs unset.
            if (run)
            {
                //##IMAGE CONVERSION bITMAP
                string json = "";
                // The base image file is read and held open by the Bitmap until it is disposed
                // below, once encoded.
                Bitmap baseimage = new Bitmap(baseImgPath);
                string baseimage64;

                Dictionary<string, Dictionary<string, object>> alwayson_t2i = new Dictionary<string, Dictionary<string, object>>();
                Dictionary<string, object> CN1_t2i = new Dictionary<string, object>();

                // The base image is re-encoded as PNG in memory whatever its file format, and the
                // Base64 text of those bytes feeds both request bodies.
                using (MemoryStream msb = new MemoryStream())
                {
                    baseimage.Save(msb, ImageFormat.Png);
                    byte[] bytesbase = msb.ToArray();
                    string converting = Convert.ToBase64String(bytesbase);
                    baseimage64 = converting;
                }
                // Disposing here releases the file before the request, which may run for minutes.
                baseimage.Dispose();

                // For T2I, the base image goes to ControlNet as input_image inside
                // alwayson_scripts, together with the module and model picked by mPretrained; the
                // request itself carries no init image.
                if (typeGen == 0)
                {
                    // Fixed values (lowvram, processor_res 512, thresholds 100 and 200,
                    // pixel_perfect) are sent on every T2I run. Weight, the guidance range and the
                    // control mode come from the inputs, with ctrlMode 0, 1 or 2 picking Balanced,
                    // My prompt is more important or ControlNet is more important.
                    CN1_t2i.Add("args", new List<Dictionary<string, object>>
                {new Dictionary<string, object>(){
                { "input_image", baseimage64 },
                { "module", listMenu2[mPretrained] },
                { "model", listMenu1[mPretrained] },
                { "weight", weight },
                { "resize_mode", mSamp_list[2] },
                { "lowvram", true },
                { "processor_res", 512 },
                { "threshold_a", 100 },
                { "threshold_b", 200 },
                { "guidance_start", gStart },
                { "guidance_end", gEnd },
                { "control_mode", resize_list[ctrlMode] },
                { "pixel_perfect", true}
                }});
                    alwayson_t2i.Add("ControlNet", CN1_t2i);

                    // batch_size carries the image count while n_iter stays 1, so all N images are
                    // requested as one batch.
                    var outPNTtxt2img = new            //JSON VALUE REQUESTS OF TEXT2IMAGE
                    {
                        prompt = prompt,
                        negative_prompt = nPrompt,
                        seed = finalSeed,
                        subseed = -1,
                        subseed_strength = 0,
                        n_iter = 1,
                        batch_size = nImg,
                        steps = steps,
                        cfg_scale = cfg,
                        denoising_strength = 0.7,
                        width = width,
                        height = height,
                        restore_faces = true,
                        seed_resize_from_h = 0,
                        sampler_name = keysSampler[sampling],
                        alwayson_scripts = alwayson_t2i

                    };
                    json = JsonConvert.SerializeObject(outPNTtxt2img);
                }
                else
                {
                    // For I2I, the base image is sent as the single init image and the Denoise
                    // input becomes denoising_strength. Mode, weight, guidance, control mode, seed
                    // and negative prompt are not part of this body.
                    var outPNTimg2img = new            //JSON VALUE REQUESTS OF IMAGE2IMAGE
                    {
                        prompt = prompt,
                        sampler_name = keysSampler[sampling],
                        steps = steps,
                        cfg_scale = cfg,
                        width = width,
                        height = height,
                        restore_faces = true,
                        batch_size = nImg,
                        init_images = new string[] { baseimage64 },
                        include_init_images = false,
                        denoising_strength = denoise,
                        subseed = 1,
                    };
                    json = JsonConvert.SerializeObject(outPNTimg2img);
                }

                //##HTTP REQUEST PROCESS PART 2 (FOR bITMAP)
                var data = Encoding.UTF8.GetBytes(json);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(generationUrl);
                // The timeout is in milliseconds: 600000 when the Timeout input is unwired,
                // otherwise the converted minutes.
                request.Timeout = timingMS;

                //##PARAMETERS DEFINITION.
                request.KeepAlive = true;
                request.Method = "POST";
                request.ContentType = "application/json";
                // ContentLength must equal the UTF-8 byte count rather than the character count,
                // because prompts may contain non-ASCII text.
                request.ContentLength = data.Length;

                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // GetResponse blocks the Grasshopper solve until the server answers or the timeout
                // expires; an error status makes it throw a WebException.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                //##THE STRING OUTPUT PART
                var streamReader = new StreamReader(response.GetResponseStream());
                string result = streamReader.ReadToEnd();

                // The reply is handled dynamically: images is read as an array of Base64 strings,
                // and info as a JSON text describing the run.
                dynamic bitmappone = JsonConvert.DeserializeObject<dynamic>(result);
                dynamic bitmappone_layer2 = bitmappone.images;

                //##IMAGE CONVERSION PART (AS INFO)
                dynamic itxtone = bitmappone.info; var jtxtone = itxtone;
                // Round-tripping the info value yields it as a string, which JToken.Parse then
                // reads as an object whose top-level properties can be filtered.
                string prj_btimap = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(jtxtone));
                JToken jstrng = JToken.Parse(prj_btimap);

                //##SPLIT MAIN LIST INTO ITEMS 
                string[] stringsToRemove = { @"""prompt""", @"""all_prompts""", @"""negative_prompt""", @"""all_negative_prompts""", @"""seed""", @"""all_seeds""", @"""subseed""", @"""all_subseeds""", @"""subseed_strength""", @"""width""", @"""height""", @"""sampler_name""", @"""cfg_scale""", @"""steps""", @"""batch_size""", @"""restore_faces""", @"""face_restoration_model""", @"""sd_model_hash""", @"""Model""", @"""seed_resize_from_w""", @"""seed_resize_from_h""", @"""denoising_strength""", @"""extra_generation_params""", @"""index_of_first_image""", @"""styles""", @"""job_timestamp""", @"""clip_skip""", @"""is_using_inpainting_conditioning""" };
                // Each top-level property becomes text of the form "name": value. Those starting
                // with a listed quoted name are dropped and the rest are joined with spaces; the
                // remainder must still contain the infotexts property that the next steps search
                // for.
                var resultString = string.Join(" ", jstrng.Children()
                .Select(c => c.ToString()).Where(s => !stringsToRemove.Any(r => s.StartsWith(r))));

                //##EDIT THE FORMAT FINDING A COMMON PATTERNS IN THE LIST
                string newLine1 = @"\n";
                string oldLine1 = @"\";
                // The regex pattern matches a newline character and the replacement is a single
                // backslash, so multi-line property text becomes one line before the marker splits
                // below.
                string converted1 = Regex.Replace(resultString, newLine1, oldLine1);

                //##REMOVE INFO TEXT HEAD
                string infoHead = "";
                // Splitting on the infotexts opener and taking element 1 keeps the text after it.
                // If the opener is missing, element 1 does not exist and the solve fails.
                string[] infoHead_lst = converted1.Split(new[] { "\"infotexts\": [" }, StringSplitOptions.None);
                infoHead = infoHead_lst[1];
                // The array's closing, just before the version property, is replaced by '*', so
                // splitting on '*' and keeping element 0 leaves only the infotexts contents.
                string editString1 = infoHead.Replace("\\] \"version\":", "*");

                //##EDITING INFO SETTINGS WITH CUSTOM PARAMETERS
                string finalString = editString1.Split('*')[0];
                // Removes the escaped quotes left over from the nested JSON text.
                string finalString1 = finalString.Replace(@"\""", "");
                
                //##FINAL FORMAT PROCESS
                string cleanString = finalString1.Substring(5);
                // Five leading characters were cut on the previous line and two trailing ones are
                // cut here. Text shorter than seven characters makes these calls throw.
                string resultString2 = cleanString.Remove(cleanString.Length - 2);
                // Splits on the literal backslash-n-Steps text that precedes the settings line;
                // element 1 holds the settings starting just after the word Steps.
                string[] imgDeteil = resultString2.Split(new[] { "\\nSteps" }, StringSplitOptions.None);

                //##EDIT REMOVING CONTROL NET ARGS (CANNY, OPENPOSE,...)
                string cleanImgdeteil = "";
                // Without that marker, the whole string is used.
                cleanImgdeteil = (imgDeteil.Length > 1) ? imgDeteil[1] : imgDeteil[0];
                var cleanImgdeteil_1 = new List<string> { };
                cleanImgdeteil_1 = cleanImgdeteil.Split(',').ToList();
                // The first comma field holds the step count as the server echoed it. It is
                // replaced by the input value prefixed with n, a character the next step removes.
                cleanImgdeteil_1[0] = string.Format("nSteps: {0}", steps);

                // Drops the first character of every field: the space after each comma, and the n
                // added above, so nSteps: 10 becomes Steps: 10. An empty field would make
                // Substring(1) throw.
                var cleanImgdeteil_2 = cleanImgdeteil_1.Select(s => s.Substring(1)).ToList();

                //##EDITING WEBUI VERSION
                string spltWebUI = cleanImgdeteil_2[cleanImgdeteil_2.Count - 1].Split(' ')[1];
                // The last field holds a label and a value separated by a space, and word 1 is
                // kept: a last field Version: X gives the line WebUI: X.
                string textWebUI = String.Format("WebUI: {0}\n", spltWebUI);
                // The raw version field is removed so the value appears only in the WebUI header
                // line.
                cleanImgdeteil_2.RemoveAt(cleanImgdeteil_2.Count - 1);


                //##PROMPT and NEGATIVE PROMPT STRING INPUT
                var stringPrompt_Value = String.Format("Prompt: {0}\n", prompt);
                // The prompts come from the inputs, since the server's prompt fields were filtered
                // out and cut off above.
                var stringNegPrompt_Value = String.Format("Negative Prompt: {0}\n", nPrompt);

                //##IP ADDRESS
                String IPadd = string.Format("IP address: {0}:{1},\n", IPaddress, CustPort);

                //timestamp stamp
                long timeST = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();
                // timeST is taken once per run and also goes into every file name of that run, so
                // all images from one request share a stamp.
                String stampTime_Value = CustomFX.UnixTimeStampToDateTime(timeST).ToString();
                String timeData = string.Format("Datetime: {0},", stampTime_Value);

                //##N IMAGES IN STRING
                String nImagString = string.Format("N images: {0},", nImg);

                //##GENERATION PROCESS PART
                string txtorimg2img = "";
                // Label for the summary: typeGen 0 is T2I and every other value is I2I.
                txtorimg2img = (typeGen == 0) ? "Process: CN v1.X.X/Outpaint T2I" : "Process: CN v1.X.X/Outpaint I2I";

                // Summary header in display order: time, server, prompts, image count, process and
                // WebUI version.
                List<string> finalParams = new List<string>() { timeData, IPadd, stringPrompt_Value, stringNegPrompt_Value, nImagString, txtorimg2img, textWebUI };
                List<string> stringFinalOutput_info = new List<string>();
                // This is the same list object as cleanImgdeteil_2, not a copy, so the inserts
                // below change both.
                stringFinalOutput_info = cleanImgdeteil_2;

                // Inserting at positions 0 to 6 in turn places the seven header lines ahead of the
                // settings fields, in their original order.
                for (int i = 0; i < finalParams.Count(); i++){stringFinalOutput_info.Insert(i, finalParams[i]);}
                string stringOutput_info1 = string.Join("\n", stringFinalOutput_info);

                List<char> removeChars = new List<char> { '{', '}', '"' };
                string stringOutput_info2 = stringOutput_info1;

                // Braces and double quotes left over from the JSON are stripped from the whole
                // summary, including any that were typed in the prompts.
                foreach (var charToRemove in removeChars){stringOutput_info2 = stringOutput_info2.Replace(charToRemove.ToString(), string.Empty);}

                //##BITMAP FINAL PROCESS
                if (!Directory.Exists(dirPath)) { Directory.CreateDirectory(dirPath); }

                // The folder is created if needed before this loop, and CreateDirectory also
                // creates missing parent folders. One file is written for each element of images.
                for (int i = 0; i < bitmappone_layer2.Count; i++)
                {
                    var imageBase64Data = Convert.ToString(bitmappone_layer2[i]);

                    var image = CustomFX.Base64StringToBitmap(imageBase64Data);

                    // PropertyItem has no public constructor, so the decoded image's first
                    // existing property item is reused as a carrier; an image with no property
                    // items makes this index fail.
                    PropertyItem propItem = image.PropertyItems[0];
                    propItem.Id = 0x10E;
                    propItem.Type = 2;
                    string charDATA = stringOutput_info2;
                    var charValue = charDATA;
                    // The summary is stored as ASCII with a terminating zero byte, and Len counts
                    // that byte too. Non-ASCII prompt characters become '?' under Encoding.ASCII.
                    byte[] btypeVal = Encoding.ASCII.GetBytes(charValue + "\0");
                    propItem.Value = btypeVal;
                    propItem.Len = btypeVal.Length;

                    image.SetPropertyItem(propItem); //WRITING METADATA

                    // Names combine process, mode tag, run stamp and a 1-based index: the second
                    // image of an I2I run with mode 5 and stamp 1234 becomes
                    // outPNTi2i-inptH_img_1234_2.png.
                    var imageName = string.Format("{0}-{1}_img_{2}_{3}.png", typeGen_string, listMenu3[mPretrained], timeST, i + 1);
                    // Path parts are joined by hand with a Windows backslash.
                    var imagePath = dirPath + @"\" + imageName;

                    image.Save(imagePath);
                }

                // The listing covers every PNG in the folder, so files from earlier runs are
                // included.
                var fileArray = Directory.GetFiles(dirPath, "*.png");
                stringOutput_listImgs = fileArray.ToList();

                // The response is closed only after all images have been written.
                response.Close();
                request.Abort();
                // Only a completed run replaces the Not yet run... text.
                stringOutput_info = stringOutput_info2;
            }
            else
            {
                // When Start is false the folder is only listed; if it does not exist yet, because
                // it is created only on the run path, the list is empty.
                var fileArray = Directory.Exists(dirPath) ? Directory.GetFiles(dirPath, "*.png") : new string[0];
                stringOutput_listImgs = fileArray.ToList();
            }

            //##OUTPUT DEFINITIONS
            DA.SetDataList(0, stringOutput_listImgs);
            // Both outputs are set on every solve that reaches this point, whether or not a run
            // happened.
            DA.SetData(1, stringOutput_info);
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.AIoutpnt_icon1_24;

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar, while documents that already
        /// contain it still load it.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.hidden; }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // A new Guid is built on each call from the same fixed text, so the id stays stable
            // across calls and sessions.
            get { return new Guid("77E43DA7-3132-4D20-96A5-3A27C6FAF718"); }
        }
    }
}
