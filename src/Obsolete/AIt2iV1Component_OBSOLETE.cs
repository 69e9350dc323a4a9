/*
 * Builds a text-to-image request from the component's inputs, posts it as JSON to a local
 * `/sdapi/v1/txt2img` endpoint, and saves the returned base64 images as PNG files with a settings
 * summary written into their metadata. `SolveInstance` reads the inputs in order and converts
 * timeout, seed and sampler values. When the shared `_SDcontrolNETEnabled` flag is set, it also
 * adds up to three ControlNET units under `alwayson_scripts`. The flag is toggled from the context
 * menu, and each toggle re-solves the component. A parameter-sources hook refills any Value List
 * wired to the sampler input so its item indices match the sampler list used to build the request.
 * When Start is false, the component only prepares the output folder and lists the PNG files
 * already in it.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Grasshopper.Kernel.Parameters;
using System.Drawing;
using Grasshopper.Kernel.Special;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;
using System.Threading;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using System.Drawing.Imaging;

namespace GalneTix.Obsolete
{
    /// <summary>
    /// Grasshopper component for text-to-image generation; it is exposed as hidden, so existing
    /// definitions keep loading it while it stays off the toolbar.
    /// </summary>
    public class AIt2iV1Component_OBSOLETE : GH_Component
    {
        /// <summary>
        /// Chooses between the ControlNET request and the basic one. It starts true, is changed
        /// only by the context-menu item, and is read on every solve.
        /// </summary>
        private bool _SDcontrolNETEnabled = true; // variable to keep track of SDcontrolNET state
        /// <summary>
        /// The order of this list defines the sampler index contract: the Value List item with
        /// value k shows the name at position k, and `SolveInstance` sends the name at that same
        /// index.
        /// </summary>
        List<string> keysSampler = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" }; // Sampler key labels
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;

        /// <summary>
        /// Subscribing here means that wiring a Value List into the sampler input rewrites its
        /// items at wiring time, before any solve runs.
        /// </summary>
        public AIt2iV1Component_OBSOLETE() : base("AImultiCN T2I", "LA_AI-mCNt2i_loc", "[Still in WIP] This component takes advantage of the Automatic1111 project for running Stable Diffusion with multiple ControlNet units locally for AI generative art creations or even as render engine. It requires a previous installation of the Stable Diffusion and ControlNET projects. Right click on this component for more info. This component executes the Text to Image mode with/without ControlNet.\n" +
                "by Jordan Sample", "Zallenia", "3.AI")
        {
            Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(SamplerParamSourcesChanged);
            _SDcontrolNETEnabled = true;
        }

        /// <summary>
        /// Runs after the checkable menu item has already flipped its own check state, so the new
        /// state can be copied into the flag and the solution expired to rebuild the message and
        /// request.
        /// </summary>
        private void SDcontrolNETClicked(object sender, EventArgs e)
        {
            _SDcontrolNETEnabled = ((ToolStripMenuItem)sender).Checked;
            ExpireSolution(true);
        }
        /// <summary>
        /// Only reacts to changes on input 10 (Sampler model). Every Value List source there is
        /// cleared and refilled with one item per sampler name, whose value is its index as text.
        /// The previous choice is kept by matching names.
        /// </summary>
        private void SamplerParamSourcesChanged(object sender, GH_ParamServerEventArgs eSamp)
        {
            // Check if the changed parameter is the Input at index 10
            if (eSamp.ParameterSide == GH_ParameterSide.Input && eSamp.ParameterIndex == 10)
            {
                // Check if there are any sources connected to this parameter
                foreach (IGH_Param source in eSamp.Parameter.Sources)
                {
                    // Check if the source is a Value List
                    if (source is GH_ValueList)
                    {
                        GH_ValueList valueList = source as GH_ValueList;
                        // Extract the currently selected Name
                        string currentSelectedName = valueList.SelectedItems[0].Name;
                        // Clear the existing items
                        valueList.ListItems.Clear();
                        // Falls back to the first sampler when the old selection's name is not in
                        // the list. For example, a list showing "Euler" is reselected at index 7,
                        // while an unknown name selects "DPM++ 2M".
                        int index = 0;
                        // Populate the Value List with the desired items
                        string indx = String.Empty;
                        // Item values "0", "1", … are strings that Grasshopper converts to the
                        // integer the sampler input expects.
                        for (var k = 0; k < keysSampler.Count; k++)
                        {
                            indx = Convert.ToString(k);
                            valueList.ListItems.Add(new GH_ValueListItem(keysSampler[k], indx));

                            // Check if the current key matches the previous selection
                            if (currentSelectedName == keysSampler[k])
                            {
                                index = k;
                            }
                        }
                        // Set the selected item
                        valueList.SelectItem(index);
                        // Forces drop-down mode and a fixed nickname so the refilled list looks
                        // the same however it was created.
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "Samplers";
                        // Expires the Value List without an immediate recompute; the new selection
                        // reaches this component on the next solution.
                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns either the captured version number or one of several status strings, and never
        /// throws, so the result can be placed straight into messages and info text.
        /// </summary>
        private string GetControlNetVersionFromFile()
        {
            try
            {
                // A null or empty path from the global settings means no base folder is configured
                // yet.
                string versionFilePath = GalneTix.Utils.SDwebuiGlobalPath.GetControlNetVersionPath();

                if (string.IsNullOrEmpty(versionFilePath))
                {
                    return "Base path not set";
                }

                if (!System.IO.File.Exists(versionFilePath))
                {
                    return "Version file not found";
                }

                string fileContent = System.IO.File.ReadAllText(versionFilePath);
                // Looks for an assignment like `version_flag = 'v1.2.3'` in the file text; group 1
                // captures the digits without the leading "v", giving "1.2.3".
                var match = System.Text.RegularExpressions.Regex.Match(
                    fileContent,
                    "version_flag\\s*=\\s*'v(\\d+\\.\\d+\\.\\d+)'"
                );

                return match.Success ? match.Groups[1].Value : "Version pattern not found";
            }
            catch (Exception ex)
            {
                // Any I/O or parsing failure becomes a readable string instead of breaking the
                // solve.
                return $"Error reading version: {ex.Message}";
            }
        }

        /// <summary>
        /// Input order matters: `SolveInstance` reads these by position 0–14, and the sampler hook
        /// watches index 10.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Start", "Start", "Run this component", GH_ParamAccess.item);
            // The default of 10 makes `GetData` succeed even when nothing is wired; whether a wire
            // is present is checked separately in `SolveInstance`.
            pManager.AddIntegerParameter("Timeout custom", "Timeout", "If you want increase the WebRequest timeout (default= 10 =>10mins) add an int custom value as mins", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Directory Path", "DirPath", "Assign the path of the folder wherein save all the images generated", GH_ParamAccess.item);
            pManager.AddTextParameter("Prompt", "Prompt", "Input Text prompt", GH_ParamAccess.item);
            pManager.AddTextParameter("Negative Prompt", "nPrompt", "Text prompt as negative input (whatever to avoid as output result) it is optional", GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Steps", "Steps", "Number of steps for removing noise in the 'diffusion' process", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Cfg scale", "Cfg", "Cfg scale parameter that controls how much the image generation process follows the text prompt", GH_ParamAccess.item, 8.0);
            pManager.AddIntegerParameter("Width", "W", "Final image width", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Height", "H", "Final image height", GH_ParamAccess.item, 512);
            pManager.AddIntegerParameter("Number imgs", "N", "Number of images to generate", GH_ParamAccess.item, 1);
            // Has no default, so the component stops solving until a sampler index is supplied,
            // typically from the Value List the constructor hook fills.
            pManager.AddIntegerParameter("Sampler model", "Sampler", "Type of inference sampler model", GH_ParamAccess.item);
            // The "0" default only lets `GetData` succeed; an unwired seed is replaced by -1 in
            // `SolveInstance`, and the text is parsed only when a wire is present.
            pManager.AddTextParameter("Seed", "Seed", "Seed value to discretize the process settings", GH_ParamAccess.item, "0");
            // ControlNET inputs - all optional for Basic mode
            pManager.AddParameter(new Param_GenericObject(), "ControlNET Unit[0]", "CNunit[0]", "ControlNET single unit (required only when ControlNET is enabled)", GH_ParamAccess.item);
            pManager.AddParameter(new Param_GenericObject(), "ControlNET Unit[1]", "CNunit[1]", "ControlNET single unit (optional, used only when ControlNET is enabled)", GH_ParamAccess.item);
            pManager.AddParameter(new Param_GenericObject(), "ControlNET Unit[2]", "CNunit[2]", "ControlNET single unit (optional, used only when ControlNET is enabled)", GH_ParamAccess.item);
            // All three unit inputs are optional, so Basic mode solves without them; unit 0 is
            // enforced at solve time only while ControlNET is enabled.
            pManager[12].Optional = true; // First unit is checked at solve time, compulsory only when ControlNET is enabled
            pManager[13].Optional = true;  // Second unit is optional
            pManager[14].Optional = true;  // Third unit is optional

            // Locks every input nickname so users cannot rename the ports that positional reads
            // depend on.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                (pManager[i]).MutableNickName = false;
            }
        }

        /// <summary>
        /// Output 0 is a list of file paths and output 1 is the single settings text; both are
        /// written at the end of every completed solve.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "Output", "Output list of the generated images", GH_ParamAccess.list);
            pManager.AddTextParameter("Info settings", "Info", "Info parameters embedded to the image generated", GH_ParamAccess.item);
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        /// <summary>
        /// Locks the component's own nickname before each solve as well as the port nicknames.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        /// <summary>
        /// Adds a disabled header, a checkable ControlNET toggle whose initial check mirrors the
        /// current flag, and four link items below a separator.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Add settings section
            GH_DocumentObject.Menu_AppendItem(menu, "StableDiffusion settings", null, Properties.Resources.controlnet_logo2_24);
            // The item just appended is the last one, so disabling it turns it into a
            // non-clickable section header.
            menu.Items[menu.Items.Count - 1].Enabled = false; // Make it a header

            // Create a new ToolStripMenuItem for SDcontrolNET to check/uncheck
            ToolStripMenuItem SDcontrolNETMenu = new ToolStripMenuItem("ControlNET", null, new EventHandler(SDcontrolNETClicked))
            {
                CheckOnClick = true,
                Checked = _SDcontrolNETEnabled // default is true
            };

            // Append SDcontrolNET menu item to the context menu
            menu.Items.Add(SDcontrolNETMenu);

            // Append a separator
            menu.Items.Add(new ToolStripSeparator());


            // Append info group header
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);

            // Append Project Info item
            GH_DocumentObject.Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Properties.Resources.resprj_logo1_24);

            // Append About item
            GH_DocumentObject.Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Properties.Resources.comps_logo1_24);

            // Append Requirements item
            GH_DocumentObject.Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Properties.Resources.requirem_logo1_24);
        }
        private void SDcontrolNETTrue_Clicked(object sender, EventArgs e)
        {
            _SDcontrolNETEnabled = true;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (item.Text == "False")
                    item.Checked = false;
            }
            ExpireSolution(true);
        }
        private void SDcontrolNETFalse_Clicked(object sender, EventArgs e)
        {
            _SDcontrolNETEnabled = false;
            foreach (ToolStripMenuItem item in ((ToolStripMenuItem)sender).Owner.Items)
            {
                if (item.Text == "True")
                    item.Checked = false;
            }
            ExpireSolution(true);
        }

        /// <summary>
        /// Each link handler flips its own flag and opens the page only when the flag becomes true,
        /// so a given item opens its page on the first, third, fifth… click.
        /// </summary>
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start(@"https://toolkit-blog.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start(@"https://toolkit-blog.example/blog/toolkit-research-project/");
            }
        }
        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                System.Diagnostics.Process.Start(@"https://toolkit-blog.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }

        }
        private void Menu_C_DoClick(object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
            {
                System.Diagnostics.Process.Start(@"https://toolkit-blog.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }

        }

        /// <summary>
        /// Reads and validates inputs in port order, then either runs the HTTP generation when
        /// Start is true or only prepares the output folder. Any failed required read returns early
        /// and leaves the outputs unset for this solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (_SDcontrolNETEnabled)
            {
                // The status message and remark are refreshed on every solve, and the ControlNET
                // version file is re-read each time.
                Message = "ControlNET Enabled";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Image generation will use ControlNET (v{GetControlNetVersionFromFile()})");
            }
            else
            {
                Message = "ControlNET Disabled";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Image generation will use Basic mode (without ControlNET)");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Note: When ControlNET is disabled, inputs CNunit[0], CNunit[1],\nand CNunit[2] are not required and will be ignored");
            }


            // Input Checks
            #region TIMEOUT
            bool start = false;
            // `GetData` returns false when an input has no data, so each missing required input
            // ends the solve here.
            if (!DA.GetData(0, ref start)) return;

            int timeout = 0;
            if (!DA.GetData(1, ref timeout)) return;

            // The request timeout is in milliseconds: an unwired port gives 600000 (10 minutes),
            // and a wired value of 3 gives 3 × 60 × 1000 = 180000.
            int timeout_raw = 0;

            var timeout_input = Params.Input[1];
            int timeout_sourceCount = timeout_input.SourceCount;

            // The wire count, not the value, decides the branch, so an unwired port ignores
            // whatever default the parameter holds.
            if (timeout_sourceCount == 0)
            {
                timeout_raw = 600000;
            }
            else
            {
                timeout_raw = timeout * 60 * 1000;
            }
            #endregion
            #region PROMPT_INPUS
            string path = "";
            // The folder path has no default, so the solve cannot continue without it even when
            // Start is false.
            if (!DA.GetData(2, ref path)) return;

            string prompt = "";
            if (!DA.GetData(3, ref prompt)) return;

            string nPrompt = "";
            if (!DA.GetData(4, ref nPrompt)) return;

            int steps = 10;
            if (!DA.GetData(5, ref steps)) return;

            double cfg = 8.0;
            if (!DA.GetData(6, ref cfg)) return;
            #endregion
            #region DIMENSIONS
            int width = 512;
            if (!DA.GetData(7, ref width)) return;

            int height = 512;
            if (!DA.GetData(8, ref height)) return;

            int nImgs = 1;
            if (!DA.GetData(9, ref nImgs)) return;
            #endregion
            #region SAMPLER
            int sampler = 0;
            // This integer is used later as an index into the local sampler list, for both the
            // request and the info text.
            if (!DA.GetData(10, ref sampler)) return;
            #endregion
            #region SEED
            string seedInput = "0";
            if (!DA.GetData(11, ref seedInput)) return;

            // As with the timeout, wiring decides the seed: unwired means a random seed, wired
            // means the text must parse as a 64-bit integer, so "abc" raises an error and stops.
            var seed_input = Params.Input[11];
            int seed_sourceCount = seed_input.SourceCount;
            long seed;
            if (seed_sourceCount == 0)
            {
                seed = -1L; // Random seed
            }
            else
            {
                if (long.TryParse(seedInput, out seed)) { }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid seed number format");
                    return;
                }
            }
            #endregion
            #region OUTPUTS
            List<string> listImgsOut = new List<string>();
            string infostrOut = "Not yet run...";

            // Get appropriate prefix based on ControlNET status
            string img_titlePrefix = _SDcontrolNETEnabled ? "T2I_mCN" : "T2I_Basic";
            #endregion
            #region SAMPLER_KEYS
            // This local list shadows the field and is the one indexed by `sampler`; it must stay
            // in the same order as the field that fills the Value List.
            List<string> keysSampler = new List<string> { "DPM++ 2M", "DPM++ SDE", "DPM++ 2M SDE", "DPM++ 2M SDE Heun", "DPM++ 2S a", "DPM++ 3M SDE", "Euler a", "Euler", "LMS", "Heun", "DPM2", "DPM2 a", "DPM fast", "DPM adaptive", "Restart", "DDIM", "DDIM CFG++", "PLMS", "UniPC", "LCM" };
            #endregion

            string IPaddress = Utils.ListenIPport.IPaddress;
            string CustPort = Utils.ListenIPport.CustPort;

            string ip_with_port = "";
            ip_with_port = string.Format("http://{0}:{1}", IPaddress, CustPort);
            string uri = ip_with_port;



            // Perform request 
            string address = "";
            address = string.Format("{0}/sdapi/v1/txt2img", uri);

            // Only a true Start value contacts the server; otherwise the else branch just prepares
            // and lists the folder.
            if (start)
            {
                string myInfostr = string.Empty;
                // Declare information variables
                string ImgInfo = "";
                string img_modelname = "";
                string img_model_hash = "";
                string img_seed = "";
                string img_version = "";

                // Create request body with parameters
                List<Dictionary<string, object>> CNlistUnits = new List<Dictionary<string, object>>();
                // `batch_size` is fixed at 1, so the number of images is sent as the iteration
                // count. The sampler name, not its index, is what the server receives.
                var _dataPayload = new Dictionary<string, object>
                {
                    // Text to Image parameters (TEXTs)
                    ["prompt"] = prompt,
                    ["negative_prompt"] = nPrompt,
                    ["seed"] = seed,
                    ["subseed"] = -1,
                    ["subseed_strength"] = 0,
                    ["batch_size"] = 1,
                    ["n_iter"] = nImgs,
                    ["steps"] = steps,
                    ["cfg_scale"] = cfg,
                    ["width"] = width,
                    ["height"] = height,
                    ["restore_faces"] = true,
                    ["eta"] = 0, // ADDED From API
                    ["sampler_index"] = keysSampler[sampler],
                    ["scheduler"] = "Automatic",

                    ["disable_extra_networks"] = false,

                };
                // Add ControlNET unit only if enabled
                if (_SDcontrolNETEnabled)
                {
                    object CN_argsGoo0 = null;
                    // Unit 0 is mandatory only in this branch; with ControlNET disabled the port
                    // is never read.
                    if (!DA.GetData(12, ref CN_argsGoo0))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "CNunit[0] is required when ControlNET is enabled!");
                        return;
                    }

                    // Add Unit #0
                    {
                        // Units arrive either wrapped in a `GH_ObjectWrapper` or as other goo that
                        // can be cast to `object`. Both paths must end in a `CNParameters`
                        // instance, or the solve stops with the actual input type in the error.
                        object CNunit0 = CN_argsGoo0;
                        // Extract and normalize the input object into .CNParameters selected a single ControlNET Unit
                        GalneTix.Utils.CNParameters args0 = null;
                        // Check for direct CNParameters
                        var goo0 = CNunit0 as GH_ObjectWrapper;
                        if (goo0 != null)
                        {
                            args0 = goo0.Value as Utils.CNParameters;
                        }
                        else
                        {
                            // Fallback: unwrap via cast
                            var igoo0 = CNunit0 as IGH_Goo;
                            if (igoo0 != null)
                            {
                                object obj0 = null;
                                if (igoo0.CastTo<object>(out obj0))
                                {
                                    args0 = obj0 as Utils.CNParameters;
                                }
                            }
                        }
                        if (args0 == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                "Could not convert input to CNParameters. Input type: " + (CN_argsGoo0?.GetType().FullName ?? "null"));
                            return;
                        }
                        // Add the converted parameters to our list
                        CNlistUnits.Add(new Dictionary<string, object>
                        {
                            ["enabled"] = args0.args.enabled,
                            ["image"] = args0.args.image,
                            ["module"] = args0.args.module,
                            ["model"] = args0.args.model,
                            ["weight"] = args0.args.weight,
                            ["resize_mode"] = args0.args.resize_mode,
                            ["low_vram"] = args0.args.low_vram,
                            ["processor_res"] = args0.args.processor_res,
                            ["pulid_mode"] = args0.args.pulid_mode,
                            ["threshold_a"] = args0.args.threshold_a,
                            ["threshold_b"] = args0.args.threshold_b,
                            ["guidance_start"] = args0.args.guidance_start,
                            ["guidance_end"] = args0.args.guidance_end,
                            ["input_mode"] = args0.args.input_mode,
                            ["control_mode"] = args0.args.control_mode,
                            ["pixel_perfect"] = args0.args.pixel_perfect,
                            ["advanced_weighting"] = args0.args.advanced_weighting
                        });
                    }

                    // Units 1 and 2 are read the same way but fail quietly: a missing or
                    // unconvertible input just leaves the unit null and it is left out.
                    GalneTix.Utils.CNParameters secondunit = null;
                    // Add Unit #1 ***Optional 
                    {
                        object CN_argsGoo1 = null;
                        // A false `GetData` on an unwired optional port becomes null, which both
                        // casts below turn into a null `args1`.
                        object CNunit1 = DA.GetData(13, ref CN_argsGoo1) ?
                        CN_argsGoo1 : null;
                        // Extract and normalize the input object into .CNParameters selected a single ControlNET Unit
                        GalneTix.Utils.CNParameters args1 = null;
                        // Check for direct CNParameters
                        var goo1 = CNunit1 as GH_ObjectWrapper;
                        if (goo1 != null)
                        {
                            args1 = goo1.Value as Utils.CNParameters;
                        }
                        else
                        {
                            // Fallback: unwrap via cast
                            var igoo1 = CNunit1 as IGH_Goo;
                            if (igoo1 != null)
                            {
                                object obj1 = null;
                                if (igoo1.CastTo<object>(out obj1))
                                {
                                    args1 = obj1 as Utils.CNParameters;
                                }
                            }
                        }
                        secondunit = args1;
                    }
                    GalneTix.Utils.CNParameters thirdunit = null;
                    // Add Unit #2 ***Optional 
                    {
                        object CN_argsGoo2 = null;
                        object CNunit2 = DA.GetData(14, ref CN_argsGoo2) ?
                        CN_argsGoo2 : null;
                        // Extract and normalize the input object into .CNParameters selected a single ControlNET Unit
                        GalneTix.Utils.CNParameters args2 = null;
                        // Check for direct CNParameters
                        var goo2 = CNunit2 as GH_ObjectWrapper;
                        if (goo2 != null)
                        {
                            args2 = goo2.Value as Utils.CNParameters;
                        }
                        else
                        {
                            // Fallback: unwrap via cast
                            var igoo2 = CNunit2 as IGH_Goo;
                            if (igoo2 != null)
                            {
                                object obj2 = null;
                                if (igoo2.CastTo<object>(out obj2))
                                {
                                    args2 = obj2 as Utils.CNParameters;
                                }
                            }
                        }
                        thirdunit = args2;
                    }
                    // Each present optional unit is appended after unit 0, so if unit 1 is absent
                    // and unit 2 is present, unit 2 becomes the second entry. Missing fields
                    // inside a present unit get the fallback values shown.
                    if (secondunit != null)
                    {
                        CNlistUnits.Add(new Dictionary<string, object>
                        {
                            ["enabled"] = secondunit?.args?.enabled ?? false,
                            ["image"] = secondunit?.args?.image, // Can be null
                            ["module"] = secondunit?.args?.module ?? "none",
                            ["model"] = secondunit?.args?.model ?? "None",
                            ["weight"] = secondunit?.args?.weight ?? 1.0,
                            ["resize_mode"] = secondunit?.args?.resize_mode ?? "Crop and Resize",
                            ["low_vram"] = secondunit?.args?.low_vram ?? false,
                            ["processor_res"] = secondunit?.args?.processor_res ?? -1,
                            ["pulid_mode"] = secondunit?.args?.pulid_mode ?? "Fidelity",
                            ["threshold_a"] = secondunit?.args?.threshold_a ?? (double)-1,
                            ["threshold_b"] = secondunit?.args?.threshold_b ?? (double)-1,
                            ["guidance_start"] = secondunit?.args?.guidance_start ?? 0.0,
                            ["guidance_end"] = secondunit?.args?.guidance_end ?? 1.0,
                            ["input_mode"] = secondunit?.args?.input_mode ?? "simple",
                            ["control_mode"] = secondunit?.args?.control_mode ?? "Balanced",
                            ["pixel_perfect"] = secondunit?.args?.pixel_perfect ?? false,
                            ["advanced_weighting"] = (object)secondunit.args.advanced_weighting
                        });
                    }
                    if (thirdunit != null)
                    {
                        CNlistUnits.Add(new Dictionary<string, object>
                        {
                            ["enabled"] = thirdunit?.args?.enabled ?? false,
                            ["image"] = thirdunit?.args?.image, // Can be null
                            ["module"] = thirdunit?.args?.module ?? "none",
                            ["model"] = thirdunit?.args?.model ?? "None",
                            ["weight"] = thirdunit?.args?.weight ?? 1.0,
                            ["resize_mode"] = thirdunit?.args?.resize_mode ?? "Crop and Resize",
                            ["low_vram"] = thirdunit?.args?.low_vram ?? false,
                            ["processor_res"] = thirdunit?.args?.processor_res ?? -1,
                            ["pulid_mode"] = thirdunit?.args?.pulid_mode ?? "Fidelity",
                            ["threshold_a"] = thirdunit?.args?.threshold_a ?? (double)-1,
                            ["threshold_b"] = thirdunit?.args?.threshold_b ?? (double)-1,
                            ["guidance_start"] = thirdunit?.args?.guidance_start ?? 0.0,
                            ["guidance_end"] = thirdunit?.args?.guidance_end ?? 1.0,
                            ["input_mode"] = thirdunit?.args?.input_mode ?? "simple",
                            ["control_mode"] = thirdunit?.args?.control_mode ?? "Balanced",
                            ["pixel_perfect"] = thirdunit?.args?.pixel_perfect ?? false,
                            ["advanced_weighting"] = (object)thirdunit.args.advanced_weighting
                        });
                    }

                    // Assembly the body json requset
                    var CNpayload = new Dictionary<string, object>
                    {
                        ["controlnet"] = new Dictionary<string, object>
                        {
                            ["args"] = CNlistUnits
                        }
                    };
                    // ControlNET settings are nested as `alwayson_scripts.controlnet.args`, a list
                    // with one dictionary per unit in the order built above.
                    _dataPayload["alwayson_scripts"] = CNpayload;
                }

                // Convert data to JSON and encode to bytes
                string json = JsonConvert.SerializeObject(_dataPayload);

                // UTF-8 encoding keeps non-ASCII prompt characters. ContentLength must equal the
                // byte count, not the string length.
                byte[] data = Encoding.UTF8.GetBytes(json);

                // Create webRequest
                var http = (HttpWebRequest)WebRequest.Create(new Uri(address));
                // Uses the millisecond value computed from the Timeout input and its wiring.
                http.Timeout = timeout_raw; // Default 600000 = 600sec = 10min = 10*1000*60 -->> Convert back to minutes = (Timeout/1000)/60
                http.KeepAlive = true;
                http.Method = "POST";
                http.ContentType = "application/json";
                http.ContentLength = data.Length;

                // Send the request with data
                using (Stream stream = http.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // Get the response and read all its data
                var response = (HttpWebResponse)http.GetResponse();
                // Reads the whole response body; the JSON is expected to hold an `images` array of
                // base64 strings and an `info` field.
                var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                // Treat response result as a I/O dictionari

                var IOdict = JsonConvert.DeserializeObject<dynamic>(responseString);

                // Extract images from response
                var images = IOdict.images;

                // Extract info from JSON response
                try
                {
                    // `info` arrives as a JSON string inside the response, so it is serialized
                    // back and then deserialized to get the plain text the regexes search.
                    var infoSerialized = JsonConvert.SerializeObject(IOdict.info);
                    ImgInfo = (string)JsonConvert.DeserializeObject(infoSerialized);

                    // Extract parameters directly from the infotexts
                    if (ImgInfo.Contains("infotexts"))
                    {
                        // Extract seed
                        var seedMatch = System.Text.RegularExpressions.Regex.Match(ImgInfo, @"Seed:\s*(\d+)");
                        // The seed is only filled when the info text contains "infotexts" and a
                        // "Seed:" entry; otherwise the info line shows an empty seed. The server's
                        // reported seed replaces -1 when a random seed was requested.
                        if (seedMatch.Success)
                        {
                            img_seed = seedMatch.Groups[1].Value.Trim();
                        }

                        // Extract model info
                        var modelMatch = System.Text.RegularExpressions.Regex.Match(ImgInfo, @"Model hash:\s*([^,]+),\s*Model:\s*([^,\s]+)");
                        // Captures two groups from text like "Model hash: abc123, Model: name":
                        // group 1 is the hash and group 2 is the name up to the next comma or
                        // space.
                        if (modelMatch.Success)
                        {
                            img_model_hash = modelMatch.Groups[1].Value.Trim();
                            img_modelname = modelMatch.Groups[2].Value.Trim();
                        }

                        // Extract version
                        var versionMatch = System.Text.RegularExpressions.Regex.Match(ImgInfo, @"Version:\s*([^,\s""]+)");
                        if (versionMatch.Success)
                        {
                            img_version = versionMatch.Groups[1].Value.Trim();
                        }
                    }

                    // Create Info string for Image metadata
                    DateTime timenow = System.DateTime.Now;
                    // The info text starts with run context and both prompts, then mode,
                    // generation settings and parsed server values. Per-unit ControlNET blocks
                    // follow, so the same text appears on output 1 and in each image.
                    List<string> infoLines = new List<string>
                {
                    $"Datetime: {timenow:dd/MM/yyyy HH:mm:ss}",
                    $"IP address: {IPaddress + ":" + CustPort}",
                    $"Timeout: {timeout} mins",
                    "",
                    $"Prompt: {prompt}",
                    "",
                    $"Negative Prompt: {nPrompt}",
                    "",
                };

                    // Add ControlNET version info only if enabled, otherwise indicate Basic mode
                    if (_SDcontrolNETEnabled)
                    {
                        infoLines.Add($"ControlNet version: {GetControlNetVersionFromFile()}");
                    }
                    else
                    {
                        infoLines.Add("Mode: T2I Basic (ControlNET disabled)");
                    }

                    infoLines.AddRange(new[]
                    {
                        $"Steps: {steps}",
                        $"CFG scale: {cfg}",
                        $"Size: {width}x{height}",
                        $"N images: {nImgs}",
                        $"Sampler: {keysSampler[sampler]}",
                        "Seed: " + img_seed,
                        "Model hash: " + img_model_hash,
                        "Model: " + img_modelname,
                        "WebUI version: " + img_version
                    });

                    // Add ControlNET Unit parameters section only if ControlNET was used
                    if (_SDcontrolNETEnabled && CNlistUnits.Count > 0)
                    {
                        // `CNunit[i]` numbering follows the position in the built unit list, not
                        // the input port, which can differ when unit 1 was skipped.
                        for (int i = 0; i < CNlistUnits.Count; i++)
                        {
                            var unit = CNlistUnits[i];
                            infoLines.Add("");
                            infoLines.Add($"CNunit[{i}] Parameters:");
                            infoLines.AddRange(new[]
                            {
                            $"Module: {unit["module"]}",
                            $"Model: {unit["model"]}",
                            $"Weight: {unit["weight"]}",
                            $"Resize Mode: {unit["resize_mode"]}",
                            $"Low VRAM: {unit["low_vram"]}",
                            $"Processor Resolution: {unit["processor_res"]}",
                            $"Guidance Start: {unit["guidance_start"]}",
                            $"Guidance End: {unit["guidance_end"]}",
                            $"Control Mode: {unit["control_mode"]}",
                            $"Pixel Perfect: {unit["pixel_perfect"]}"
                        });

                            // Add advanced weighting if present
                            if (unit.ContainsKey("advanced_weighting") && unit["advanced_weighting"] != null)
                            {
                                infoLines.Add("");
                                infoLines.Add("Advanced Settings:");
                                infoLines.Add($"Advanced Weighting: {unit["advanced_weighting"]}");
                            }
                        }
                    }

                    // Join all lines with newline separator
                    myInfostr = string.Join("\n", infoLines);
                }
                catch (Exception ex)
                {
                    // If info parsing or formatting throws, a short fallback text is still
                    // produced, so images get saved with some metadata.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error extracting info: {ex.Message}");
                    myInfostr = $"Generated with Stable Diffusion\nPrompt: {prompt}\nTimestamp: {DateTime.Now}";
                }

                // Process and save each image
                long timestampUnix = ((DateTimeOffset)DateTime.Now).ToUnixTimeSeconds();

                // Create directory to store images if missing
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Every returned base64 image is decoded, tagged with the info text, and saved.
                // Files from one run share a timestamp and differ by a 1-based counter.
                for (int i = 0; i < images.Count; i++)
                {
                    string b64image = images[i];
                    // Decodes through a shared helper that turns the base64 payload into a bitmap.
                    Bitmap img = Functions.CustomFX.Base64StringToBitmap(b64image);

                    // Set the exif metadata 
                    PropertyItem pp = img.PropertyItems[0];
                    // An existing property item is reused as a template because GDI+ offers no
                    // public `PropertyItem` constructor. 0x010E is the TIFF/EXIF ImageDescription
                    // tag and type 2 is ASCII, which is why the text is ASCII-encoded with a
                    // closing null byte.
                    pp.Id = 0x010E;
                    pp.Type = 2;
                    string txt = myInfostr;
                    var bytes = Encoding.ASCII.GetBytes(txt + "\0");
                    pp.Value = bytes;
                    pp.Len = bytes.Length;
                    img.SetPropertyItem(pp);

                    // Produces names like `T2I_mCN-img_<seconds>_2.png` for the second image,
                    // where the prefix records whether ControlNET was enabled.
                    string img_title = string.Format("{0}-img_{1}_{2}.png", img_titlePrefix, timestampUnix, i + 1);
                    string imgPath = Path.Combine(path, img_title);
                    img.Save(imgPath);
                }

                // Clean up
                String[] filesInFolder = Directory.GetFiles(path, "*.png");
                // The output lists every PNG in the folder, including files from earlier runs, not
                // only the ones just saved.
                listImgsOut = filesInFolder.ToList<string>();
                response.Close();
                http.Abort();

                // Output values
                infostrOut = myInfostr;
            }
            else
            {
                // With Start false, the folder is created if needed. The output list begins with
                // the folder path itself, followed by the PNG files already there.
                if (!string.IsNullOrEmpty(path))
                {
                    // Create directory if it doesn't exist
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    // Get the directory and its PNG files
                    listImgsOut.Add(path);
                    string[] png_filesInFolder = Directory.GetFiles(path, "*.png");

                    if (png_filesInFolder.Length > 0)
                    {
                        listImgsOut.AddRange(png_filesInFolder);
                    }

                    // Update info with directory statistics
                    infostrOut = $"Directory ready at: {path}\n" +
                                $"Number of existing PNG files: {png_filesInFolder.Length}";
                }
                else
                {
                    // An empty path only warns here and still sets both outputs below.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Directory path is empty");
                    infostrOut = "Please provide a valid directory path";
                }
            }

            // Output
            #region Set_Outputs
            DA.SetDataList(0, listImgsOut);
            // Both outputs are set on every path that reaches here, whether or not generation ran.
            DA.SetData(1, infostrOut);
            #endregion
        }

        /// <summary>
        /// Hidden exposure keeps the component out of the toolbar while saved definitions that use
        /// it still load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.AIt2i_icon2_24;

        /// <summary>
        /// This GUID is how saved definitions find the component, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3216A2B1-FC16-4261-944C-75889D5C02D4");
    }
}
