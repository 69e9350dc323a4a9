/*
 * Exposes a component that reads five optional model-directory paths and a clear flag, writes each
 * checked path into the static ModelPathsShared store, and outputs a status text plus a list of
 * command-line arguments built from the accepted paths. Each solve overwrites all five stored
 * paths, either with the new value or with an empty string, so the store always reflects the
 * latest run rather than piling up earlier values. Setting the clear input short-circuits the run
 * through ModelPathsShared.ClearAllPaths. The context menu adds five items that open web pages in
 * the default handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneTix.Utils;

namespace GalneTix.AIComps
{
    public class ModelPathsComponent : GH_Component
    {
        /// <summary>
        /// Toggle flags for the five menu items; each handler flips its flag and acts only when the
        /// new value is true.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public bool myMenu_C = false;
        public bool myMenu_D = false;

        public ModelPathsComponent()
          : base("ModelPaths", "LA_ModelPaths",
              "Set custom paths for different model types (checkpoints, lora, vae, embeddings, hypernetworks). These paths will be used by LaunchSD_loc component if provided.\nby Dana Verdi",
              "Zallenia", "3.AI")
        {
        }

        /// <summary>
        /// Input order matters: SolveInstance reads these by index 0 to 5, so adding or reordering
        /// parameters means updating both places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Checkpoints Dir", "CkptDir", "Path to the checkpoints directory (leave empty for default)", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Lora Dir", "LoraDir", "Path to the Lora models directory (leave empty for default)", GH_ParamAccess.item, "");
            pManager.AddTextParameter("VAE Dir", "VaeDir", "Path to the VAE models directory (leave empty for default)", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Embeddings Dir", "EmbDir", "Path to the embeddings directory (leave empty for default)", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Hypernetwork Dir", "HypDir", "Path to the hypernetwork models directory (leave empty for default)", GH_ParamAccess.item, "");
            pManager.AddBooleanParameter("Clear Paths", "Clear", "Clear all model paths and reset to defaults", GH_ParamAccess.item, false);

            // Make all parameters optional
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;

            // Locks every input's nickname so users cannot rename the parameters on the canvas.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Status", "Status of the model paths configuration", GH_ParamAccess.item);
            pManager.AddTextParameter("Command Model Args", "ModelArgs", "Generated command line arguments for model paths", GH_ParamAccess.list);

            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
        }

        /// <summary>
        /// Runs before every solve and re-locks the component's own nickname each time, not just
        /// once at creation.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        /// <summary>
        /// Appends five items after the base menu; each is wired to one of the click handlers
        /// below.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Add the first menu item
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            // Add the second menu item
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Properties.Resources.resprj_logo1_24);
            // Add the third menu item
            Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, Properties.Resources.comps_logo1_24);
            // Add the fourth menu item
            Menu_AppendItem(menu, "Requirements", Menu_C_DoClick, Properties.Resources.requirem_logo1_24);
            // Add the fifth menu item
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            // The assignment flips the flag and tests its new value, so the first click opens the
            // page, the second does nothing, and the third opens it again.
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");
            }
        }

        private void Menu_A_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/atoolkit-research-project/");
            }
        }

        private void Menu_B_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }

        private void Menu_C_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_C = !myMenu_C)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }

        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                System.Diagnostics.Process.Start("https://devblog.example/blog/atk-v1-3-3-updates/");
            }
        }

        /// <summary>
        /// Builds the outputs in input order, checkpoints, lora, VAE, embeddings, then
        /// hypernetwork, so the argument list always follows that order, with invalid or blank
        /// entries dropped.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Defaults stand in when an optional input has no data, because GetData then leaves
            // the variable unchanged.
            string checkpointsDir = "";
            string loraDir = "";
            string vaeDir = "";
            string embeddingsDir = "";
            string hypernetworkDir = "";
            bool clearPaths = false;

            DA.GetData(0, ref checkpointsDir);
            DA.GetData(1, ref loraDir);
            DA.GetData(2, ref vaeDir);
            DA.GetData(3, ref embeddingsDir);
            DA.GetData(4, ref hypernetworkDir);
            DA.GetData(5, ref clearPaths);

            // Clear wins over any paths supplied in the same run: the inputs are read but ignored,
            // and the argument output is an empty list rather than null.
            if (clearPaths)
            {
                ModelPathsShared.ClearAllPaths();
                DA.SetData(0, "All model paths have been cleared and reset to defaults.");
                DA.SetDataList(1, new List<string>());
                return;
            }

            // Warnings are kept apart from successes so the status text lists all successes first,
            // then all warnings, whatever order the inputs failed in.
            List<string> generatedArgs = new List<string>();
            List<string> statusMessages = new List<string>();
            List<string> warningMessages = new List<string>();

            // Process checkpoints directory
            if (!string.IsNullOrWhiteSpace(checkpointsDir))
            {
                // A non-blank path that fails the check still overwrites the stored value with an
                // empty string, so an earlier good path is not kept.
                if (ModelPathsShared.IsValidPath(checkpointsDir))
                {
                    ModelPathsShared.CheckpointsPath = checkpointsDir;
                    // The path is wrapped in single quotes inside the argument text;
                    // whitespace-only input never reaches here because of the blank check above.
                    generatedArgs.Add($"--ckpt-dir '{checkpointsDir}'");
                    statusMessages.Add($"✓ Checkpoints path set successfully");
                }
                else
                {
                    ModelPathsShared.CheckpointsPath = "";
                    warningMessages.Add($"⚠ Checkpoints path is invalid or does not exist");
                    // The runtime warning shows the rejected path itself, while the status line
                    // only names the model type.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Checkpoints directory not found: {checkpointsDir}");
                }
            }
            else
            {
                // Blank or whitespace-only input resets the stored path, so unplugging an input
                // clears that model type on the next solve.
                ModelPathsShared.CheckpointsPath = "";
            }

            // Process lora directory
            if (!string.IsNullOrWhiteSpace(loraDir))
            {
                if (ModelPathsShared.IsValidPath(loraDir))
                {
                    ModelPathsShared.LoraPath = loraDir;
                    generatedArgs.Add($"--lora-dir '{loraDir}'");
                    statusMessages.Add($"✓ Lora path set successfully");
                }
                else
                {
                    ModelPathsShared.LoraPath = "";
                    warningMessages.Add($"⚠ Lora path is invalid or does not exist");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Lora directory not found: {loraDir}");
                }
            }
            else
            {
                ModelPathsShared.LoraPath = "";
            }

            // Process VAE directory
            if (!string.IsNullOrWhiteSpace(vaeDir))
            {
                if (ModelPathsShared.IsValidPath(vaeDir))
                {
                    ModelPathsShared.VaePath = vaeDir;
                    generatedArgs.Add($"--vae-dir '{vaeDir}'");
                    statusMessages.Add($"✓ VAE path set successfully");
                }
                else
                {
                    ModelPathsShared.VaePath = "";
                    warningMessages.Add($"⚠ VAE path is invalid or does not exist");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"VAE directory not found: {vaeDir}");
                }
            }
            else
            {
                ModelPathsShared.VaePath = "";
            }

            // Process embeddings directory
            if (!string.IsNullOrWhiteSpace(embeddingsDir))
            {
                if (ModelPathsShared.IsValidPath(embeddingsDir))
                {
                    ModelPathsShared.EmbeddingsPath = embeddingsDir;
                    generatedArgs.Add($"--embeddings-dir '{embeddingsDir}'");
                    statusMessages.Add($"✓ Embeddings path set successfully");
                }
                else
                {
                    ModelPathsShared.EmbeddingsPath = "";
                    warningMessages.Add($"⚠ Embeddings path is invalid or does not exist");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Embeddings directory not found: {embeddingsDir}");
                }
            }
            else
            {
                ModelPathsShared.EmbeddingsPath = "";
            }

            // Process hypernetwork directory
            if (!string.IsNullOrWhiteSpace(hypernetworkDir))
            {
                if (ModelPathsShared.IsValidPath(hypernetworkDir))
                {
                    ModelPathsShared.HypernetworkPath = hypernetworkDir;
                    generatedArgs.Add($"--hypernetwork-dir '{hypernetworkDir}'");
                    statusMessages.Add($"✓ Hypernetwork path set successfully");
                }
                else
                {
                    ModelPathsShared.HypernetworkPath = "";
                    warningMessages.Add($"⚠ Hypernetwork path is invalid or does not exist");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Hypernetwork directory not found: {hypernetworkDir}");
                }
            }
            else
            {
                ModelPathsShared.HypernetworkPath = "";
            }

            // Generate status message
            string statusMessage;
            // When no argument was produced, this fixed message replaces the whole status, so
            // warnings for invalid paths do not appear in the text; they still show as component
            // runtime warnings.
            if (generatedArgs.Count == 0)
            {
                statusMessage = "No custom model paths set. LaunchSD will use default paths.";
            }
            else
            {
                // Example: a valid checkpoints path C:\m plus an invalid lora path gives the lines
                // "✓ Checkpoints path set successfully", "⚠ Lora path is invalid or does not
                // exist", "Generated arguments:", and "  0: --ckpt-dir 'C:\m'", and the argument
                // output holds that one string.
                var allMessages = new List<string>();
                allMessages.AddRange(statusMessages);
                allMessages.AddRange(warningMessages);
                allMessages.Add($"Generated arguments:");
                for (int i = 0; i < generatedArgs.Count; i++)
                {
                    // Indices are zero-based and count only accepted arguments, so they match
                    // positions in the list output rather than input numbers.
                    allMessages.Add($"  {i}: {generatedArgs[i]}");
                }
                // Joined with the platform newline so the status appears as separate lines in a
                // text panel.
                statusMessage = string.Join(Environment.NewLine, allMessages);
            }

            DA.SetData(0, statusMessage);
            // The list output carries only the argument strings, without the status decoration, so
            // it can be passed on as-is.
            DA.SetDataList(1, generatedArgs);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.SDmodelpaths_icons1_24;
        /// <summary>
        /// Grasshopper uses this fixed identifier to match saved definitions to the component, so
        /// changing it breaks loading of existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-5e6f-7890-abcd-ef1234567890");
        /// <summary>
        /// Places the component in the third section of its tab on the toolbar.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
