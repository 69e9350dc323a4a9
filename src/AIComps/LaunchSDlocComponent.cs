/*
 * Points the AI components at a local Stable Diffusion web UI folder and, when asked, starts that
 * web UI with its API switched on. Each solve first stores the folder as the shared base path,
 * then sets the styles file path from it. It then builds a status text from the folder and the
 * model path arguments of ModelPathsShared. A process starts only when the folder exists and
 * Launch is true: webui.bat runs through cmd.exe on Windows, webui.sh runs through bash elsewhere,
 * and both run inside the folder. Every outcome, including a failed launch, ends up as lines of
 * the single Status output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Grasshopper.Kernel;
using GalneTix.Properties;
using GalneTix.Utils;

namespace GalneTix.AIComps
{
    public class LaunchSDlocComponent : GH_Component
    {
        public LaunchSDlocComponent() : base("LaunchSD_loc", "LA_LaunchSD_loc",
                "This component points the AI components at your local Stable Diffusion web UI folder " +
                "(styles.csv, ControlNet version) and launches it with the API enabled " +
                "('webui.bat' on Windows, 'webui.sh' elsewhere), passing the model paths of the 'ModelPaths' component.\n" +
                "by Jane Doe", "Zallenia", "3.AI")
        { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("SD folder", "SDfolder", "Your Stable Diffusion web UI folder (the one holding 'webui.bat' / 'webui.sh' and 'styles.csv')", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Launch SD", "Launch", "Start the Stable Diffusion web UI with '--api' and the model paths", GH_ParamAccess.item);

            pManager[0].MutableNickName = false;  // SDfolder
            pManager[1].MutableNickName = false;  // Launch
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Status", "Base path, model paths and launch status", GH_ParamAccess.item);
            pManager[0].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //___GET INPUTS___
            string sdFolder = "";
            // A missing folder input stops the solve before the shared path changes, so other
            // components keep the folder set last.
            if (!DA.GetData(0, ref sdFolder)) { return; }
            bool launch = false;
            if (!DA.GetData(1, ref launch)) { return; }

            // Every component that reads styles.csv or the ControlNet version file finds it from here.
            SDwebuiGlobalPath.SDBasePath = sdFolder;
            // This runs before the folder is checked, so a folder that does not exist is still
            // stored; the styles path is read only after SDBasePath is set.
            SDStyleManager.SetStylesFilePath(SDwebuiGlobalPath.GetStylesPath());

            List<string> status = new List<string>();
            status.Add("SD folder: " + sdFolder);
            // The line shows either the defaults text or the joined model path arguments, so
            // Status reports what a launch would pass.
            status.Add(ModelPathsShared.AreAllPathsEmpty()
                ? "Model paths: web UI defaults"
                : "Model paths: " + ModelPathsShared.GenerateModelPathArguments());

            if (!Directory.Exists(sdFolder))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stable Diffusion folder not found: " + sdFolder);
                status.Add("Folder not found");
            }
            else if (launch)
            {
                // Only Win32NT counts as Windows; any other platform value takes the bash branch.
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                string script = Path.Combine(sdFolder, windows ? "webui.bat" : "webui.sh");

                // Each flag and each path is one argument; a path with spaces is quoted.
                List<string> args = new List<string> { "--api" };
                args.AddRange(ModelPathsShared.GenerateModelPathArgumentsList());
                // For example, the list "--api", "D:\sd models" becomes --api "D:\sd models"; only
                // spaces trigger quoting.
                string argLine = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));

                try
                {
                    // Throwing here sends a missing script through the same catch, so it gets the
                    // same error message and status line as a failed start.
                    if (!File.Exists(script))
                    {
                        throw new FileNotFoundException("Start script not found: " + script);
                    }
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = windows ? "cmd.exe" : "bash",
                        // The script is named relative to the web UI folder, its working directory.
                        Arguments = (windows ? "/c " : "") + Path.GetFileName(script) + " " + argLine,
                        WorkingDirectory = sdFolder,
                        UseShellExecute = false
                    };
                    // The process is not waited on and keeps running after the solve; each solve
                    // with Launch true starts another one.
                    Process webuiProcess = Process.Start(startInfo);
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Stable Diffusion launched");
                    status.Add($"Launched {Path.GetFileName(script)} (process {webuiProcess.Id}): {argLine}");
                }
                catch (Exception ex)
                {
                    // Any exception becomes both a runtime error and a status line, so the Status
                    // output is still set below.
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to launch Stable Diffusion: " + ex.Message);
                    status.Add("Launch failed: " + ex.Message);
                }
            }
            else
            {
                status.Add("Not launched (set 'Launch' to true)");
            }

            DA.SetData(0, string.Join(Environment.NewLine, status));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Resources.portCmd_icon1_24;
        public override Guid ComponentGuid
        {
            get { return new Guid("68b12232-231c-43ee-9caf-257a3cbc31cd"); }
        }
    }
}
