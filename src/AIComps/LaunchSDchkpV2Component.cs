using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using GalneTix.Properties;
using System.Net;
using GalneTix.Utils;
using System.Windows.Forms;
using System.Diagnostics;

namespace GalneTix.AIComps
{
    public class LaunchSDchkpV2Component : GH_Component
    {
        /// <summary>
        /// Read when the options request is built and changed only through the context menu
        /// textbox.
        /// </summary>
        int userTimeout = 10; // SET TIMEOUT IN MINUTES (Default: 10 min)
        public LaunchSDchkpV2Component()
          : base("SDchkp_loc", "LA_SDchkp_loc",
              "This component let user setting the Stable Diffusion Checkpoint models desired (previously loaded in '\\models\\Stable-diffusion'). Default model is SD v.1.5" +
              "\nby Alex Morgan",
              "Zallenia", "3.AI")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Check SDmodels", "ChkModels", "Check all loaded SD models", GH_ParamAccess.item);
            pManager.AddIntegerParameter("ID SDModels", "idMods", "Assign an integer value related to the SD Models list as shown in the 'SDMods' output", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Set Mods", "SetMods", "Set the Checkpoint Model corresponding to the selected 'idMods'", GH_ParamAccess.item);
            // Fixed nicknames keep the short labels that the messages and descriptions refer to.
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("SDModels list", "SDMods", "Shows all your SD checkpoint models", GH_ParamAccess.list);
            pManager[0].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        public bool myMenu_info = false; public bool myMenu_A = false; public bool myMenu_B = false; public bool myMenu_C = false; public bool myMenu_D = false;
        /// <summary>
        /// This section can be used to add items to the Component's Context Menu
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            /// Original MenuItems 
            base.AppendAdditionalComponentMenuItems(menu);

            // Añadir el título simple
            ToolStripMenuItem titleItem = new ToolStripMenuItem("Set timeout in mins");
            titleItem.Enabled = false; // Deshabilitarlo para que no sea seleccionable

            menu.Items.Add(titleItem);

            // Añadir el textbox
            ToolStripTextBox timeoutInput = new ToolStripTextBox();
            timeoutInput.Text = userTimeout.ToString();
            timeoutInput.Width = 50;

            // Manejar el evento de cambio de texto
            timeoutInput.TextChanged += (sender, e) =>
            {
                if (int.TryParse(timeoutInput.Text, out int result))
                {
                    // Only 1 to 60 minutes is accepted; anything outside, or text that is not a
                    // number, puts the last valid value back in the box, so userTimeout never
                    // leaves that range.
                    if (result < 1 || result > 60)
                    {
                        timeoutInput.Text = userTimeout.ToString();
                    }
                    else
                    {
                        // El valor es válido - usarlo en cualquier lugar necesario
                        userTimeout = result;
                        // The new timeout is used at once by re-solving; a re-solve with SetMods
                        // still true sends the options POST again.
                        this.ExpireSolution(true);
                    }
                }
                else
                {
                    // Manejar el caso cuando el texto no se puede interpretar como un número
                    timeoutInput.Text = userTimeout.ToString();
                }
            };
            // Add the TextBox to the menu
            menu.Items.Add(timeoutInput);

            // Append a separator
            Menu_AppendSeparator(menu);

            // Adds the Menu_DoClick method to the event handler of a new item appended
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Resources.comps_logo1_24);
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Resources.requirem_logo1_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Resources.AboutComp_icon1_24);
        }
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            // The assignment flips the flag and tests the new value, so the link opens only on
            // every other click of the same item.
            if (myMenu_info = !myMenu_info)
            {
                Process.Start("https://devblog.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                Process.Start("https://devblog.example/blog/atoolkit-research-project/");
            }
        }
        private void Menu_B_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }
        private void Menu_C_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
            {
                Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }
        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                Process.Start("https://devblog.example/blog/atk-v1-3-3-updates/");
            }
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool chkMods = false;
            // Both toggles must carry data before anything runs; a missing value stops the solve
            // with no output.
            if (!DA.GetData(0, ref chkMods)) { return; };

            bool setMods = false;
            if (!DA.GetData(2, ref setMods)) { return; };

            // Initializing
            string responseString = "";
            List<string> outList = new List<string>();
            List<string> extractedTitles = new List<string>();
            string mainApiUrl = "";

            // Main parameters
            string rawIP = ListenIPport.IPaddress;
            string customPort = ListenIPport.CustPort;

            // Definisci l'URL dell'API A1111
            mainApiUrl = $"http://{rawIP}:{customPort}";
            string URL = $"{mainApiUrl}";

            ///// QUERY SDmodel 
            if (chkMods == true)
                {
                // Listing the installed checkpoints is a GET that ignores userTimeout; only the
                // options POST below uses it.
                string apiUrlCkpPath = string.Format(URL + "/sdapi/v1/sd-models");

                using (WebClient wc = new WebClient())
                {
                    string resultChkp = wc.DownloadString(apiUrlCkpPath);
                    responseString = resultChkp;
                }

                //// Estraiamo tutti gli oggetti dal nuovo array JSON
                var jsonOutputA = JsonConvert.DeserializeObject<List<A11_SDmodels>>(responseString);


                //// Estraiamo tutti i titoli
                foreach (var jsonTitles in jsonOutputA)
                {
                    string extractedTitle = jsonTitles.title;
                    extractedTitles.Add(extractedTitle);
                }
            }

            // Set SDmodel 
            int idMods = 0;
            string chosenMod = "";

            // A count of zero means nothing is wired into idMods, so the input's own default of 0
            // is ignored and the fixed v1.5 checkpoint title is chosen.
            if (Params.Input[1].SourceCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default SDModel checkpoint set is v1.5");
                // This string must match a title as the server reports it, since it is sent
                // unchanged as the checkpoint to load.
                chosenMod = "v1-5-pruned-emaonly.safetensors [6ce0161689]";
            }
            else
            {
                if (chkMods == true)
                {
                    DA.GetData(1, ref idMods);
                    // idMods is used as a raw index into the titles just fetched, so it must be
                    // between 0 and the list count minus one.
                    chosenMod = extractedTitles[idMods];
                }
                else
                {
                    // Without a fresh query there is no list to index, so chosenMod stays empty
                    // and that empty string is what SetMods would send.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please, run 'ChkModels' before!");
                }
            }

            // The server's options endpoint takes a partial settings object, so only the
            // checkpoint key is sent.
            var payloadOptions = new Dictionary<string, object>
                {
                    { "sd_model_checkpoint", chosenMod }
                };

            // Minutes to milliseconds for HttpWebRequest.Timeout: the default 10 gives 600000 ms,
            // and the menu's cap of 60 gives 3600000, well within int range.
            int userTimeoutMS = userTimeout * 60000;

            if (setMods == true)
            {
                string dataOptions = JsonConvert.SerializeObject(payloadOptions);
                var requestOptionsPath = (HttpWebRequest)WebRequest.Create(URL + "/sdapi/v1/options");
                requestOptionsPath.Timeout = userTimeoutMS;
                // The request stream is written and closed before GetResponse, which sends the
                // body; reversing the two would send no payload.
                requestOptionsPath.KeepAlive = true;
                requestOptionsPath.Method = "POST";
                requestOptionsPath.ContentType = "application/json";
                using (StreamWriter streamWriterOptions = new StreamWriter(requestOptionsPath.GetRequestStream()))
                {
                    streamWriterOptions.Write(dataOptions);
                }

                var responseOptions = (HttpWebResponse)requestOptionsPath.GetResponse();
                using (var streamReaderOptions = new StreamReader(responseOptions.GetResponseStream()))
                {
                    // The reply body is read only to finish the exchange and is not used further.
                    var resultOptions = streamReaderOptions.ReadToEnd();
                }
            }

            // When ChkModels is false the list is empty, so the output is cleared rather than
            // keeping the last titles.
            outList = extractedTitles;
            DA.SetDataList(0, outList);

        }

        /// <summary>
        /// The Exposure property controls where in the panel a component icon 
        /// will appear. There are seven possible locations (primary to septenary), 
        /// each of which can be combined with the GH_Exposure.obscure flag, which 
        /// ensures the component will only be visible on panel dropdowns.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;


        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.launchSDchkp_icons2_24;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Documents saved with this component locate it by this ID.
            get { return new Guid("b22d8678-56b6-4207-85c5-52c488c29708"); }
        }
    }
}
