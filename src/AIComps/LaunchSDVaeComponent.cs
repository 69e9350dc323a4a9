/*
 * Defines a Grasshopper component that lists the VAE models reported by a local Stable Diffusion
 * web API and can switch the active VAE through that API. SolveInstance fetches the model list
 * from /sdapi/v1/sd-vae when ChkVae is true. It then resolves the idVae index against that list
 * and, when SetVae is true, posts the chosen name to /sdapi/v1/options. The host and port come
 * from GalneTix.Utils.ListenIPport, so they must be set there before a request can reach the
 * server. The request timeout comes from a text box in the component's context menu, which writes
 * userTimeout and re-runs the solution.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Windows.Forms;

using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json;
using GalneTix.Properties;

using Rhino;

namespace GalneTix.AIComps
{
    public class LaunchSDVaeComponent : GH_Component
    {
        // Default timeout set to 10 minutes
        private int userTimeout = 10; 
        public LaunchSDVaeComponent() : base("SDvae_loc", "LA_SDvae_loc",
                "This component lets you set the Stable Diffusion VAE models " +
                "(previously loaded in '\\models\\VAE'). " +
                "Default VAE is 'Automatic' (no specific VAE selected).\n" +
                "by Jane Doe", "Zallenia", "3.AI")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Check SDVae", "ChkVae", "Check all loaded SD VAE models", GH_ParamAccess.item);
            // Defaults to 0, which matches the 'Automatic' entry that SolveInstance always puts
            // first in the fetched list.
            pManager.AddIntegerParameter("ID SDVae", "idVae", "Assign an integer value related to the VAE Models list as shown in the 'SDVaes' output", GH_ParamAccess.item,0);
            pManager.AddBooleanParameter("Set VAE", "SetVae", "Set the VAE Model corresponding to the selected 'idVae'", GH_ParamAccess.item);

            // Fixing the nicknames keeps the short input labels constant, since the runtime
            // messages and descriptions refer to them by these names.
            pManager[0].MutableNickName = false;  // ChkVae
            pManager[1].MutableNickName = false;  // idVae
            pManager[2].MutableNickName = false;  // SetVae
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("SDVae list", "SDVaes", "Shows all your SD VAE models", GH_ParamAccess.list);
            pManager[0].MutableNickName = false;
        }
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false; // Disabilita la possibilità di cambiare il nickname
        }
        #region guid button

        /// <summary>
        /// Rebuilds the context menu each time it opens, so the text box always shows the current
        /// userTimeout.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Add a label instructing the user to set timeout in minutes
            ToolStripMenuItem labelItem = new ToolStripMenuItem("Set timeout in mins");
            labelItem.Enabled = false; // Disables interaction with the label
            menu.Items.Add(labelItem);

            // Create a new text box for timeout input
            ToolStripTextBox timeoutInput = new ToolStripTextBox();
            timeoutInput.Text = userTimeout.ToString(); // Set initial value as default
            timeoutInput.Width = 50;
            // Any edit that is not a whole number from 1 to 60 puts the last valid value back, so
            // clearing the box or typing 0 restores the previous timeout.
            timeoutInput.TextChanged += (sender, e) =>
            {
                // Validate and update timeout when it changes (only 1 to 60 minutes allowed)
                if (int.TryParse(timeoutInput.Text, out int newTimeout) && newTimeout >= 1 && newTimeout <= 60)
                {
                    userTimeout = newTimeout;
                    // Re-runs SolveInstance, which repeats any fetch or POST the current inputs
                    // request.
                    ExpireSolution(true); // Force Grasshopper to update
                }
                else
                {
                    timeoutInput.Text = userTimeout.ToString();
                }
            };
            menu.Items.Add(timeoutInput); // Add the input field to the context menu
            Menu_AppendSeparator(menu);  // Add a separator for visual clarity
            // Add Click event of the button
            Menu_AppendItem(menu,"ZalleniaDEV Log", Menu_info_DoClick, GalneTix.Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu,"Project Info", Menu_A_DoClick, GalneTix.Properties.Resources.resprj_logo1_24);
            Menu_AppendItem(menu,"About SD locally", Menu_B_DoClick, GalneTix.Properties.Resources.comps_logo1_24);
            Menu_AppendItem(menu,"Requirements", Menu_C_DoClick, GalneTix.Properties.Resources.requirem_logo1_24);
            Menu_AppendItem(menu,"About this component", Menu_D_DoClick, GalneTix.Properties.Resources.AboutComp_icon1_24);
        }
        /// <summary>
        /// Each flag stores the open/closed toggle state for its menu entry and is flipped on every
        /// click.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;//ResPrj
        public bool myMenu_B = false;//AI
        public bool myMenu_C = false;//Requirem
        public bool myMenu_D = false;//Components

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment flips the flag and then tests the new value, so the page opens on the
            // first click, the third click and so on, and not on the clicks in between.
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
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/atk-v1-3-3-updates/");
            }
        }



        #endregion

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //___GET INPUTS___
            bool chkVae = false;
            // ChkVae and SetVae must both have data; if either is missing the method stops before
            // any output is set.
            if (!DA.GetData(0, ref chkVae)) { return; }
            bool setVAE = false;
            if (!DA.GetData(2, ref setVAE)) { return; }

            //___VARIABLES___
            string response = "";
            List<string> outputSDVae = new List<string>();
            List<string> vaeList = new List<string>();
            string url = "";
            string Hostaddress = GalneTix.Utils.ListenIPport.IPaddress;
            string Hostport = GalneTix.Utils.ListenIPport.CustPort;
            url = string.Format("http://{0}:{1}", Hostaddress, Hostport);
            string SDurl = url; //defining the url as the local address

            if (chkVae)
            {

                // Fetch available models from SD API
                string vaeModelsQueryAddres = string.Format(SDurl + "/sdapi/v1/sd-vae", Array.Empty<object>());
                try
                {
                    using (WebClient webClient = new WebClient())
                    {
                        string vaeModelsResponse = webClient.DownloadString(vaeModelsQueryAddres);
                        response = vaeModelsResponse;
                    }

                    // Deserialize the JSON response containing the available models
                    dynamic result = JsonConvert.DeserializeObject(response);
                    // 'Automatic' is added before the server's models, so index 0 always means no
                    // specific VAE and each server model is shifted up by one.
                    vaeList.Add("Automatic");

                    // Collect the model names from the result
                    foreach (var item in result)
                    {
                        string modelName = item.model_name;
                        vaeList.Add(modelName);
                    }

                }
                catch (WebException ex)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to connect to SD API: " + ex.Message);
                    // On any failure the method returns without writing the output, so no VAE is
                    // set in that run.
                    return;
                }
                catch (Exception ex)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error processing VAE list: " + ex.Message);
                    return;
                }
            }

            int selectedVaeIndex = 0;
            string selectedVaeValue;

            // When idVae is unconnected, 'Automatic' is used whether or not a list was fetched,
            // and a POST can still be sent with it.
            if (Params.Input[1].SourceCount == 0)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Default VAE set to 'Automatic'");
                selectedVaeValue = "Automatic";
            }
            else
            {
                // A connected idVae is used only alongside a fresh fetch in the same run; the list
                // is not kept between solutions.
                if (chkVae && vaeList.Count > 0)
                {
                    DA.GetData(1, ref selectedVaeIndex);

                    // Continuing the Automatic, a, b example, idVae 2 selects "b", while -1 or 3
                    // falls back to 'Automatic' with a warning.
                    if (selectedVaeIndex >= 0 && selectedVaeIndex < vaeList.Count)
                    {
                        selectedVaeValue = vaeList[selectedVaeIndex];
                    }
                    else
                    {
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Index {selectedVaeIndex} is out of range. Using 'Automatic' instead.");
                        selectedVaeValue = "Automatic";
                    }
                }
                else
                {
                    // Returning here leaves the output empty and skips the POST even if SetVae is
                    // true.
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Please run 'ChkVae' before selecting a VAE!");
                    return;
                }
            }

            // Create a dictionary to pass to the SD API
            var vaePayload = new Dictionary<string, object>();
            if (selectedVaeValue == "Automatic")
            {
                vaePayload["sd_vae"] = "Automatic";
            }
            else
            {
                vaePayload["sd_vae"] = selectedVaeValue;
            }
            if (setVAE)
            {
                // Converts minutes to milliseconds for HttpWebRequest.Timeout; the default 10
                // gives 600000 and the maximum 60 gives 3600000.
                int timeout = userTimeout * 60 * 1000;

                try
                {
                    // Serialize the payload to JSON
                    string payloadJson = JsonConvert.SerializeObject(vaePayload);

                    // Make a POST request to the SD API to set the VAE
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SDurl + "/sdapi/v1/options");
                    request.Timeout = timeout;
                    request.KeepAlive = true;
                    request.Method = "POST";
                    request.ContentType = "application/json";

                    // The request body must be fully written and the stream closed before
                    // GetResponse is called.
                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                    {
                        streamWriter.Write(payloadJson);
                    }

                    // GetResponse throws a WebException for HTTP error statuses and timeouts,
                    // which the first catch block reports.
                    HttpWebResponse response2 = (HttpWebResponse)request.GetResponse();
                    using (var streamReader = new StreamReader(response2.GetResponseStream()))
                    {
                        // The body is read to completion, but the success message only echoes the
                        // selected name, not the server's reply.
                        string vaeSetResponse = streamReader.ReadToEnd();

                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "VAE set to: " + selectedVaeValue);
                    }
                }
                catch (WebException ex)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to set VAE: " + ex.Message);
                }
                catch (Exception ex)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error setting VAE: " + ex.Message);
                }
            }

            // The output is the fetched list, which is empty when ChkVae is false.
            outputSDVae = vaeList;
            DA.SetDataList(0, outputSDVae);
        }
        /// <summary>
        /// Places the component in the secondary section of its Grasshopper tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Resources.launchSDvae_icons2_24;
        public override Guid ComponentGuid
        {
            // Grasshopper identifies this component in saved definitions by this value, so
            // changing it breaks existing files that use it.
            get { return new Guid("c33e9789-67c7-418f-a6d6-62d499d39819"); }
        }
    }
}
