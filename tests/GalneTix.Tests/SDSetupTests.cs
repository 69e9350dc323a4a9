using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GHHost;
using Xunit;

namespace GalneTix.Tests
{
    /// <summary>
    /// Local Stable Diffusion set-up: launcher, model paths, checkpoint and VAE (against the AI services
    /// stand-in on 127.0.0.1:7860), styles and image info.
    /// </summary>
    public class SDSetupTests
    {
        /// <summary>
        /// The same endpoint answers a GET with every option and takes a POST to change them;
        /// Option and SetOption both use it.
        /// </summary>
        private const string OptionsUrl = "http://127.0.0.1:7860/sdapi/v1/options";
        /// <summary>
        /// With this name the tests expect the info component to report H 512, W 768, Strength
        /// 0.35, Cfg scale 7.0, engine stable-diffusion-v1-5, sampler K_EULER, seed 123456 and clip
        /// guidance NONE.
        /// </summary>
        private const string St1Name = "St1_house_1700000000_H512xW768_Str0.35_Cfg7.0_Stp30_N1_EngSDv15_Smplrk-euler_Seed123456_ClipGNONE";

        private static string WebUiFolder()
        {
            // Starts at the folder of the test binaries and moves up one parent at a time, so the
            // lookup works wherever the build output sits. The loop ends when Parent returns null
            // at the root.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string webui = Path.Combine(dir.FullName, "stubs", "webui");
                if (Directory.Exists(webui)) return webui;
            }
            throw new DirectoryNotFoundException("stubs/webui");
        }

        private static string Option(string key)
        {
            // Pulls one string value out of the options JSON with a regex. If the key is missing
            // or its value is not a quoted string, the match fails and Groups[1].Value is an empty
            // string, so no exception is thrown.
            using (var wc = new WebClient()) return Regex.Match(wc.DownloadString(OptionsUrl), "\"" + key + "\":\"([^\"]*)\"").Groups[1].Value;
        }

        private static void SetOption(string key, string value)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Posts a JSON object with one key, its value written between quotes, so a value
                // read earlier by Option can be posted back as it was.
                wc.UploadString(OptionsUrl, "{\"" + key + "\":\"" + value + "\"}");
            }
        }

        private static GH_Component Launcher(Host host, string folder, bool launch)
        {
            // With Launch set to false, a test can set the SD folder for other components without
            // starting any script.
            var launcher = host.Place("LaunchSD_loc");
            Host.SetInput(launcher, "SDfolder", folder);
            Host.SetInput(launcher, "Launch", launch ? "true" : "false");
            return launcher;
        }

        private static GH_NumberSlider SeedSlider(Host host)
        {
            // SD info components find the seed slider by this nickname; without it they warn, as
            // the last test checks.
            var slider = new GH_NumberSlider { NickName = "SAI-Seed" };
            // A maximum of 10 and a value of 5 give a known start: a slider still at 5 after a
            // solve means no seed was reinstated.
            slider.Slider.Maximum = 10;
            slider.SetSliderValue(5);
            host.Document.AddObject(slider, false);
            return slider;
        }

        /// <summary>An St1 image in OUT/IMGs with its 20-line settings file in OUT/TXTs.</summary>
        private static string St1Image(string name = St1Name)
        {
            // Each call gets a new GUID folder, so a second St1 image in the same test never
            // shares the first one's TXTs folder.
            string dir = TestHost.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "IMGs"));
            Directory.CreateDirectory(Path.Combine(dir, "TXTs"));
            var lines = Enumerable.Range(1, 20).Select(i => "line " + i).ToArray();
            lines[4] = "Base img: base.png";
            lines[6] = "Mask img: mask.png";
            // The settings file shares the image's name, so it can be found in the sibling TXTs
            // folder from the image path alone.
            File.WriteAllLines(Path.Combine(dir, "TXTs", name + ".txt"), lines);
            string image = Path.Combine(dir, "IMGs", name + ".png");
            // The image is empty; only its name and location are used.
            File.WriteAllText(image, "");
            return image;
        }

        /// <summary>
        /// The plugin is loaded at run time from GalneTix.gha, so its types are reached by name
        /// from the component's assembly; GetType returns null if no such type exists.
        /// </summary>
        private static Type StyleManager(GH_Component comp) => comp.GetType().Assembly.GetType("SDStyleManager");

        [Fact]
        public void LaunchSdSetsTheFolderAndStartsTheScriptWithTheModelPaths()
        {
            string dir = TestHost.TempDir();
            // The space in "my models" checks how the path is quoted in the launch arguments.
            string ckpt = Directory.CreateDirectory(Path.Combine(dir, "my models")).FullName;
            // The script echoes all its arguments into args.txt beside itself, which shows how the
            // launcher's command line was split.
            File.WriteAllText(Path.Combine(dir, "webui.sh"), "echo \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
            var host = TestHost.New();
            var paths = host.Place("ModelPaths");
            Host.SetInput(paths, "CkptDir", ckpt);
            // Placed in the same document as ModelPaths, whose --ckpt-dir argument shows up after
            // --api in the launch.
            var launcher = Launcher(host, dir, true);
            host.Solve();

            string status = TestHost.Out(launcher, 0).Single();
            Assert.Contains("SD folder: " + dir, status);
            Assert.Contains($"Launched webui.sh (process ", status);
            // The status shows the path in double quotes, while ModelPaths' own argument output
            // uses single quotes, as the next test shows.
            Assert.EndsWith($"--api --ckpt-dir \"{ckpt}\"", status);
            string args = Path.Combine(dir, "args.txt");
            // The script runs in its own process, so the file is polled up to 100 times at 100 ms,
            // about 10 seconds in all.
            for (int i = 0; i < 100 && !File.Exists(args); i++) System.Threading.Thread.Sleep(100);
            // No quotes appear here because the shell passed the quoted path as a single argument.
            Assert.Equal("--api --ckpt-dir " + ckpt, File.ReadAllText(args).Trim());
        }

        [Fact]
        public void ModelPathsSetsTheFoundFoldersAndWarnsOfTheMissingOne()
        {
            string dir = TestHost.TempDir();
            string ckpt = Directory.CreateDirectory(Path.Combine(dir, "ckpt")).FullName;
            string lora = Directory.CreateDirectory(Path.Combine(dir, "lora")).FullName;
            var host = TestHost.New();
            var comp = host.Place("ModelPaths");
            Host.SetInput(comp, "CkptDir", ckpt);
            Host.SetInput(comp, "LoraDir", lora);
            // VaeDir names a folder that is never created, so only the checkpoint and Lora folders
            // produce arguments.
            Host.SetInput(comp, "VaeDir", Path.Combine(dir, "vae"));
            host.Solve();

            Assert.Equal(new[] { $"VAE directory not found: {Path.Combine(dir, "vae")}" }, comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            // Output 1 holds one argument per folder that exists, in input order, with the paths
            // in single quotes.
            Assert.Equal(new[] { $"--ckpt-dir '{ckpt}'", $"--lora-dir '{lora}'" }, TestHost.Out(comp, 1));
            // Output 0 is a single text: one status line per input, then the arguments numbered
            // from 0 and indented by two spaces.
            Assert.Equal(string.Join(Environment.NewLine, "✓ Checkpoints path set successfully", "✓ Lora path set successfully",
                "⚠ VAE path is invalid or does not exist", "Generated arguments:", $"  0: --ckpt-dir '{ckpt}'", $"  1: --lora-dir '{lora}'"),
                TestHost.Out(comp, 0).Single());
        }

        [Fact]
        public void CheckpointComponentListsTheModelsAndSetsOne()
        {
            // All tests share the options server, so the current checkpoint is saved here and
            // restored in the finally block even if an assertion fails.
            string before = Option("sd_model_checkpoint");
            try
            {
                var host = TestHost.New();
                var comp = host.Place("SDchkp_loc");
                Host.SetInput(comp, "ChkModels", "true");
                // A slider value of 1 in the range 0..2 picks the second title from the list that
                // ChkModels fetches in the same solve.
                host.WireSlider(comp, "idMods", 1, 0, 2);
                Host.SetInput(comp, "SetMods", "true");
                host.Solve();

                var titles = TestHost.Out(comp, 0);
                Assert.Equal("v1-5-pruned-emaonly.safetensors [6ce0161689]", titles[0]);
                Assert.Equal(3, titles.Length);
                // SetMods writes the chosen title to sd_model_checkpoint on the server.
                Assert.Equal(titles[1], Option("sd_model_checkpoint"));
            }
            finally
            {
                SetOption("sd_model_checkpoint", before);
            }
        }

        [Fact]
        public void VaeComponentListsTheVaesAndSetsOne()
        {
            string before = Option("sd_vae");
            try
            {
                var host = TestHost.New();
                var comp = host.Place("SDvae_loc");
                Host.SetInput(comp, "ChkVae", "true");
                // A value of 2 picks index 2 of the list below, sdxl_vae.safetensors; index 0 is
                // Automatic.
                host.WireSlider(comp, "idVae", 2, 0, 2);
                Host.SetInput(comp, "SetVae", "true");
                host.Solve();

                var names = TestHost.Out(comp, 0);
                Assert.Equal(new[] { "Automatic", "vae-ft-mse-840000-ema-pruned.safetensors", "sdxl_vae.safetensors" }, names);
                Assert.Equal("sdxl_vae.safetensors", Option("sd_vae"));
                Assert.Contains("VAE set to: sdxl_vae.safetensors", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            }
            finally
            {
                SetOption("sd_vae", before);
            }
        }

        [Fact]
        public void SdStyleFillsTheChecklistFromTheFolderAndHandsTheStylesOn()
        {
            var host = TestHost.New();
            // Launch false only records the stubs/webui folder. The styles component reads
            // styles.csv from the folder the launcher set, so this solve comes first.
            Launcher(host, WebUiFolder(), false);
            host.Solve();
            var comp = host.Place("SDStyles_loc");
            // Wiring a value list to SetSty fills it with one item per style row of styles.csv and
            // puts it in checklist mode.
            var list = host.WireValueList(comp, "SetSty");
            Assert.Equal(new[] { "Cinematic", "Watercolor", "Architectural sketch", "Night render" }, list.ListItems.Select(i => i.Name));
            Assert.Equal(GH_ValueListMode.CheckList, list.ListMode);
            Host.Input(comp, "Sty").AddSource(list);
            // Items 0 and 3 are Cinematic and Night render. With the header on row 1, list index i
            // is row i + 2, so the message reads 2 and 5.
            list.SelectItem(0);
            list.SelectItem(3);
            // Expiring the list makes the next solve pick up the new selection.
            list.ExpireSolution(false);
            host.Solve();

            string info = TestHost.Out(comp, 0)[0];
            Assert.Contains("Prompt: cinematic still of {prompt}, shallow depth of field, film grain", info);
            Assert.Contains("Negative Prompt: overexposed, noisy", info);
            Assert.Equal("2\n5", comp.Message);
            var manager = StyleManager(comp);
            // Both methods are static, since they are invoked with a null target, and they report
            // the selection the component made last.
            var api = (Dictionary<string, string>)manager.GetMethod("GetStylesForAPI").Invoke(null, null);
            Assert.Equal(new[] { "Cinematic", "Night render" }, api.Values);
            Assert.Equal("2 > Cinematic, 5 > Night render", manager.GetMethod("GetFormattedStylesForInfoText").Invoke(null, null));
        }

        [Fact]
        public void SdInfoDecodesAnSt1NameAndReinstatesTheSeed()
        {
            string image = St1Image();
            var host = TestHost.New();
            var slider = SeedSlider(host);
            var comp = host.Place("SdINinfoV2Component");
            // Takes the full image path; the component decodes the file name and reads the Base
            // and Mask lines from the matching settings file.
            Host.SetInput(comp, "output", image);
            Host.SetInput(comp, "hideLinks", "false");
            // With reinstate true, the decoded seed is written into the SAI-Seed slider.
            Host.SetInput(comp, "reinstate", "true");
            host.Solve();

            string info = TestHost.Out(comp, 0).Single();
            Assert.Contains("H: 512\nW: 768\nMode: Image-to-Image\nBase img: base.png\nStrength: 0.35\nMask img: mask.png\nCfg scale: 7.0", info);
            Assert.Contains("Engine: stable-diffusion-v1-5\nSampler: K_EULER\nSeed: 123456\nClip Guidance: NONE", info);
            // Output 1 holds the seed. The slider is compared as a decimal because slider values
            // are decimals.
            Assert.Equal(new[] { "123456" }, TestHost.Out(comp, 1));
            Assert.Equal(123456m, slider.Slider.Value);

            // A seed above the 32-bit range, as the web UI draws them, reaches the slider only.
            Host.SetInput(comp, "output", St1Image(St1Name.Replace("Seed123456", "Seed3000000000")));
            host.Solve();
            Assert.Contains("Seed: 3000000000", TestHost.Out(comp, 0).Single());
            // The info text above still shows the full value; 3000000000 is above int.MaxValue,
            // which is 2147483647.
            Assert.Empty(TestHost.Out(comp, 1));
            Assert.Equal(3000000000m, slider.Slider.Value);
        }

        [Fact]
        public void ObsoleteSdInfoDecodesTheOlderName()
        {
            var host = TestHost.New();
            var slider = SeedSlider(host);
            var comp = host.Place("SdINinfoComponent_OBSOLETE");
            // The older SAI_ name has no strength, mask or clip fields, and the file is never
            // created, so decoding works from the name alone.
            Host.SetInput(comp, "output", Path.Combine(TestHost.TempDir(), "SAI_1700000000_H512xW640_Cfg7.5_Stp25_N2_EngSD768v21_Smplrk-lms_Seed987654.png"));
            Host.SetInput(comp, "reinstate", "true");
            host.Solve();

            // N2 becomes Image number 2, EngSD768v21 becomes stable-diffusion-768-v2-1 and
            // Smplrk-lms becomes K_LMS; the text ends with an empty line.
            Assert.EndsWith("H: 512\nW: 640\nCfg scale: 7.5\nStep: 25\nImage number: 2\nEngine: stable-diffusion-768-v2-1\nSampler: K_LMS\nSeed: 987654\n\n", TestHost.Out(comp, 0).Single());
            Assert.Equal(new[] { "987654" }, TestHost.Out(comp, 1));
            Assert.Equal(987654m, slider.Slider.Value);
        }

        [Fact]
        public void LaunchSdReportsAMissingFolderOrScript()
        {
            string dir = TestHost.TempDir();
            var host = TestHost.New();
            // A folder that does not exist is rejected before any start script is looked for.
            var launcher = Launcher(host, Path.Combine(dir, "nowhere"), true);
            host.Solve();
            Assert.Contains("Stable Diffusion folder not found: " + Path.Combine(dir, "nowhere"), launcher.RuntimeMessages(GH_RuntimeMessageLevel.Error));

            // An existing folder without webui.sh gets as far as the launch step and fails there.
            Host.SetInput(launcher, "SDfolder", dir);
            host.Solve();
            Assert.Contains("Failed to launch Stable Diffusion: Start script not found: " + Path.Combine(dir, "webui.sh"), launcher.RuntimeMessages(GH_RuntimeMessageLevel.Error));

            // A short-lived script, so the launched process ends soon after the test.
            File.WriteAllText(Path.Combine(dir, "webui.sh"), "sleep 3\n");
            // The inputs are unchanged, so a new solution that expires every object is what makes
            // the launcher run again.
            host.Document.NewSolution(true);
            Assert.Contains("Launched webui.sh", TestHost.Out(launcher, 0).Single());
        }

        [Fact]
        public void VaeNeedsAFreshListForAnIdAndFallsBackToAutomatic()
        {
            string before = Option("sd_vae");
            try
            {
                // A known starting value, so the test can show that the first solve leaves the
                // option untouched.
                SetOption("sd_vae", "sdxl_vae.safetensors");
                var host = TestHost.New();
                var comp = host.Place("SDvae_loc");
                Host.SetInput(comp, "ChkVae", "false");
                // Index 9 on a 0..10 slider is past the three VAEs the server lists.
                host.WireSlider(comp, "idVae", 9, 0, 10);
                Host.SetInput(comp, "SetVae", "true");
                host.Solve();
                Assert.Contains("Please run 'ChkVae' before selecting a VAE!", comp.RuntimeMessages(GH_RuntimeMessageLevel.Error));
                // Without a fresh list, the set step is refused and the server keeps the value set
                // above.
                Assert.Equal("sdxl_vae.safetensors", Option("sd_vae"));

                Host.SetInput(comp, "ChkVae", "true");
                host.Solve();
                // Once the list exists, the out-of-range index falls back to index 0, Automatic,
                // and that name is sent to the server.
                Assert.Contains("Index 9 is out of range. Using 'Automatic' instead.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
                Assert.Equal("Automatic", Option("sd_vae"));
            }
            finally
            {
                SetOption("sd_vae", before);
            }
        }

        [Fact]
        public void SdStyleWithoutAStylesFileFallsBackToNoStyleAndRejectsABadRow()
        {
            var host = TestHost.New();
            // A new temporary folder, which has no styles.csv.
            var launcher = Launcher(host, TestHost.TempDir(), false);
            host.Solve();
            var comp = host.Place("SDStyles_loc");
            host.Solve();
            // Even without the file, the component gives one entry, row 2 named No Style, and the
            // API selection is empty.
            Assert.Contains("Row in styles.csv: 2\nStyle name: No Style", TestHost.Out(comp, 0).Single());
            Assert.Contains(comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("styles.csv not found at: "));
            Assert.Empty((Dictionary<string, string>)StyleManager(comp).GetMethod("GetStylesForAPI").Invoke(null, null));

            Host.SetInput(launcher, "SDfolder", WebUiFolder());
            var other = host.Place("SDStyles_loc");
            // Rows 5 and 9 are requested. Valid rows for the four styles run from 2 to 5, so 9
            // gets a warning and only row 5 is described.
            Host.SetInput(other, "Sty", "5", "9");
            host.Solve();
            Assert.Contains("Row index 9 is out of range. Valid range is 2-5.", other.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal("Row in styles.csv: 5\nStyle name: Night render\n\nPrompt: {prompt} at night with warm interior lights under a deep blue sky\n\nNegative Prompt: overexposed, noisy\n", TestHost.Out(other, 0).Single());
        }

        [Fact]
        public void SdInfoKeepsItsOutputsWithoutASliderAndOnlyTintsWhenNotReinstating()
        {
            string image = St1Image();
            var host = TestHost.New();
            var comp = host.Place("SdINinfoV2Component");
            Host.SetInput(comp, "output", image);
            // With hideLinks true, the base image path in the info text is replaced with
            // **hidden**.
            Host.SetInput(comp, "hideLinks", "true");
            Host.SetInput(comp, "reinstate", "true");
            host.Solve();
            // There is no SAI-Seed slider yet, so reinstating only warns; the seed output is still
            // filled.
            Assert.Contains("Please, assign to LA_StabilityAI-GH component\na Seed-slider with 'SAI-Seed' as its name!", comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Contains("Base img: **hidden**", TestHost.Out(comp, 0).Single());
            Assert.Equal(new[] { "123456" }, TestHost.Out(comp, 1));

            // The slider is added after the first solve. With reinstate false its value stays at 5
            // and only its back colour turns gold.
            var slider = SeedSlider(host);
            Host.SetInput(comp, "reinstate", "false");
            host.Solve();
            Assert.Equal(5m, slider.Slider.Value);
            Assert.Equal(Color.Gold.ToArgb(), slider.Slider.ControlBackColour.ToArgb());

            // render_001.png does not follow the St1 naming, so no info is produced and the
            // component asks for the image path instead.
            Host.SetInput(comp, "output", Path.Combine(Path.GetDirectoryName(image), "render_001.png"));
            host.Solve();
            Assert.Empty(TestHost.Out(comp, 0));
            Assert.Contains("Please, run the latest StabilityAI component and give its image-full-path output as input!", comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }
    }
}
