/*
 * Runs the GalneTix web UI image generators against a local server and checks the saved PNGs, the
 * output paths and the info text. Inputs are set with Set from name=value strings, or by wiring
 * value lists and sliders; persistent values stay between solves, so a later Set call changes only
 * the names it lists. Drawing and Mask build known images, which gives pixel checks fixed
 * expectations. SetStatic changes plug-in statics that components share, and both tests that use
 * it restore the value in finally. Generator solves finish before Solve returns; SetPreProcessor
 * is polled with Pump.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GHHost;
using Xunit;

namespace GalneTix.Tests
{
    /// <summary>
    /// The Stable Diffusion web UI generators against the AI services stand-in on 127.0.0.1:7860
    /// (started by .ci/run).
    /// </summary>
    public class StableDiffusionTests
    {
        /// <summary>
        /// Each pair is split at its first '=', so a value may itself contain '='; a pair without
        /// '=' makes Substring throw.
        /// </summary>
        private static void Set(GH_Component comp, params string[] pairs)
        {
            foreach (var pair in pairs)
            {
                int eq = pair.IndexOf('=');
                Host.SetInput(comp, pair.Substring(0, eq), pair.Substring(eq + 1));
            }
        }

        /// <summary>White picture with a black outline, as a user's line drawing.</summary>
        private static string Drawing(string dir)
        {
            string path = Path.Combine(dir, "base.png");
            using (var bmp = new Bitmap(512, 384))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // The 6-pixel pen draws the outline from (100, 80) over 300 by 220, so (20, 20)
                // stays white and (100, 150) lies on the left edge; the preprocessor test samples
                // both points.
                g.DrawRectangle(new Pen(Color.Black, 6), 100, 80, 300, 220);
                bmp.Save(path);
            }
            return path;
        }

        /// <summary>
        /// A 512x384 black mask with one white square spanning 200 to 350 across and 150 to 300
        /// down, the same size as Drawing, so (20, 300) falls outside the masked area.
        /// </summary>
        private static string Mask(string dir)
        {
            string path = Path.Combine(dir, "mask.png");
            using (var bmp = new Bitmap(512, 384))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                g.FillRectangle(Brushes.White, 200, 150, 150, 150);
                bmp.Save(path);
            }
            return path;
        }

        /// <summary>Sets a static of the plug-in (a value the launcher or the user sets in Grasshopper).</summary>
        private static void SetStatic(GH_Component comp, string type, string member, object value)
        {
            // Looks the type up in the component's own assembly and sets a public static field if
            // one exists, otherwise a public static property of that name; if neither exists, the
            // call throws.
            var t = comp.GetType().Assembly.GetType(type);
            var field = t.GetField(member);
            if (field != null) field.SetValue(null, value);
            else t.GetProperty(member).SetValue(null, value);
        }

        private static string[] Pngs(string dir) => Directory.GetFiles(dir, "*.png");

        private static Color Pixel(string file, int x, int y)
        {
            // The bitmap is disposed after reading so the file is not left open; Color is a
            // struct, so the returned value survives the dispose.
            using (var bmp = new Bitmap(file)) return bmp.GetPixel(x, y);
        }

        [Fact]
        public void TxtToImgV3WithControlNet11SavesTwoImagesAndShowsItsProgress()
        {
            var dir = TestHost.TempDir();
            // Builds a webui folder with the ControlNet extension's version file; with SDBasePath
            // pointed at it, the info text reports version 1.1.455.
            var webui = Path.Combine(dir, "webui", "extensions", "sd-webui-controlnet", "scripts");
            Directory.CreateDirectory(webui);
            File.WriteAllText(Path.Combine(webui, "controlnet_version.py"), "version_flag = 'v1.1.455'\n");
            var output = Path.Combine(dir, "out");
            var host = TestHost.New();
            var comp = host.Place("AItxtToimgV3_loc");
            // SDBasePath is static and shared across components, so it is cleared in finally.
            SetStatic(comp, "GalneTix.Utils.SDwebuiGlobalPath", "SDBasePath", Path.Combine(dir, "webui"));
            try
            {
                // Selecting item 1, CN v1.1.X, and solving before the Mode list is wired gives
                // Mode the v1.1 names checked below.
                var version = host.WireValueList(comp, "CNvers");
                version.SelectItem(1);
                host.Solve();
                var mode = host.WireValueList(comp, "Mode");
                var sampler = host.WireValueList(comp, "Sampler");
                // The N list is wired with a single item named two, so the component receives 2
                // and must save two images.
                var count = host.WireValueList(comp, "N", "two=2");
                mode.SelectItem(1);
                sampler.SelectItem(6);
                Assert.Equal(new[] { "CN v1.0", "CN v1.1.X" }, version.ListItems.Select(i => i.Name));
                Assert.Equal("T2I CN_canny", mode.SelectedItems[0].Name);
                Assert.Equal("Euler a", sampler.SelectedItems[0].Name);
                Assert.Equal(new[] { "two" }, count.ListItems.Select(i => i.Name));

                host.WireValueList(comp, "BaseIMG", Drawing(dir));
                host.WireSlider(comp, "Seed", 1234, 0, 99999);
                Set(comp, "DirPath=" + output, "Prompt=a wooden house", "CtrlMode=0", "Resize=0", "Steps=150", "Start=true");
                // Solve blocks this thread, so a background thread polls the open forms every 10
                // ms, up to 300 times, for the progress window; enumerating OpenForms while
                // another thread changes it throws InvalidOperationException, which is ignored and
                // retried.
                bool seen = false;
                var watch = new Thread(() =>
                {
                    for (int i = 0; i < 300 && !seen; i++)
                    {
                        try { seen = Application.OpenForms.Cast<Form>().Any(f => f.Text.EndsWith("SD Progress Monitor")); } catch (InvalidOperationException) { }
                        Thread.Sleep(10);
                    }
                }) { IsBackground = true };
                watch.Start();
                host.Solve();
                // Joining after Solve makes seen final before it is asserted.
                watch.Join();

                Assert.True(seen);
                Assert.Equal(2, Pngs(output).Length);
                Assert.Equal(Pngs(output).OrderBy(f => f), TestHost.Out(comp, 0).OrderBy(f => f));
                Assert.All(TestHost.Out(comp, 0), f => Assert.StartsWith("T2I_CN-cny_img_", Path.GetFileName(f)));
                string info = TestHost.Out(comp, 1).Single();
                // Info carries the slider's seed, the version read from the file and the names of
                // the selected list items.
                Assert.Contains("Seed: 1234", info);
                Assert.Contains("ControlNet version: 1.1.455", info);
                Assert.Contains("ATk CN Mode: T2I CN_canny", info);
                Assert.Contains("Sampler: Euler a", info);
            }
            finally
            {
                SetStatic(comp, "GalneTix.Utils.SDwebuiGlobalPath", "SDBasePath", null);
            }
        }

        [Fact]
        public void ImgToImgV3RunsOnABaseImageThenWithAMaskThenWithControlNet()
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place("AIimgToimgV3_loc");
            host.WireValueList(comp, "BaseIMG", Drawing(dir));
            // These values persist for the later passes, which change only the output folder, the
            // mask and the ControlNet inputs.
            Set(comp, "CNvers=0", "Mode=0", "DirPath=" + Path.Combine(dir, "plain"), "Prompt=a stone house", "Denoise=0.9",
                "CtrlMode=0", "Resize=0", "Sampler=6", "Start=true");
            host.Solve();
            string plain = Pngs(Path.Combine(dir, "plain")).Single();
            Assert.Contains("ATk Process: I2I Basic", TestHost.Out(comp, 1).Single());

            // Wiring a mask switches the run to inpainting of the masked area.
            host.WireValueList(comp, "MskIMG", Mask(dir));
            Set(comp, "DirPath=" + Path.Combine(dir, "masked"));
            host.Solve();
            string masked = Pngs(Path.Combine(dir, "masked")).Single();
            Assert.Contains("Mask mode: Inpaint masked", TestHost.Out(comp, 1).Single());
            // Outside the mask the base image stays; without a mask the whole picture changes.
            Assert.Equal(Color.White.ToArgb(), Pixel(masked, 20, 300).ToArgb());
            Assert.NotEqual(Color.White.ToArgb(), Pixel(plain, 20, 300).ToArgb());

            // CNvers 1 with Mode 1 turns on ControlNet; the file prefix and the mode name in the
            // info are checked.
            Set(comp, "CNvers=1", "Mode=1", "DirPath=" + Path.Combine(dir, "cn"));
            host.Solve();
            Assert.StartsWith("I2I_CN-cny_img_", Path.GetFileName(Pngs(Path.Combine(dir, "cn")).Single()));
            Assert.Contains("ATk CN Mode: I2I CN_canny", TestHost.Out(comp, 1).Single());
        }

        /// <summary>
        /// Both outpaint versions run twice, TypeGen 0 then 1, each into its own folder; each file
        /// must be 768 pixels wide to match W and be the only item on output 0.
        /// </summary>
        [Theory]
        [InlineData("AIoutpaintV1_loc")]
        [InlineData("AIoutpaintV3_loc")]
        public void OutpaintRunsTextToImageAndImageToImageOnABaseImage(string name)
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place(name);
            Set(comp, "Mode=1", "BaseIMG=" + Drawing(dir), "Prompt=a garden around", "W=768", "CtrlMode=0", "Sampler=6", "Start=true");
            foreach (var type in new[] { "t2i", "i2i" })
            {
                Set(comp, "TypeGen=" + (type == "t2i" ? 0 : 1), "DirPath=" + Path.Combine(dir, type));
                host.Solve();
                string file = Pngs(Path.Combine(dir, type)).Single();
                Assert.StartsWith("outPNT" + type, Path.GetFileName(file));
                Assert.Equal(new[] { file }, TestHost.Out(comp, 0));
                using (var bmp = new Bitmap(file)) Assert.Equal(768, bmp.Width);
                Assert.Contains("v1.10.1", TestHost.Out(comp, 1).Single());
            }
        }

        [Fact]
        public void TwoControlNetUnitsDriveTheMultiUnitGenerator()
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place("AImultiCN T2I");
            // The multi-unit generator takes one ControlNet unit per CNunit[i] input; each unit
            // gets the drawing, its own mode and a weight of 1 for unit 0 and 0.6 for unit 1.
            Set(comp, "Start=true", "DirPath=" + Path.Combine(dir, "out"), "Prompt=two units", "Sampler=6");
            for (int i = 0; i < 2; i++)
            {
                var unit = host.Place("CN-Unit");
                Set(unit, "Mode=" + (i == 0 ? 1 : 20), "BaseIMG=" + Drawing(dir), "CtrlMode=" + i, "Resize=0", "Weight=" + (i == 0 ? "1" : "0.6"));
                Host.Input(comp, $"CNunit[{i}]").AddSource(unit.Params.Output[0]);
            }
            host.Solve();

            // Units are found again by nickname; each must output a CNParameters object, and the
            // info text must list the depth_zoe module and the 0.6 weight.
            var units = host.Document.Objects.OfType<GH_Component>().Where(c => c.NickName == "LA_CNunit_loc").ToList();
            Assert.All(units, u => Assert.Equal("GalneTix.Utils.CNParameters", TestHost.Out(u, 0).Single()));
            Assert.Single(Pngs(Path.Combine(dir, "out")));
            string info = TestHost.Out(comp, 1).Single();
            Assert.Contains("CNunit[0] Parameters:", info);
            Assert.Contains("Module: depth_zoe", info);
            Assert.Contains("Weight: 0.6", info);
        }

        /// <summary>
        /// Each InlineData row names a hidden generator and its own extra name=value inputs, which
        /// Set applies after the shared ones and which may override them.
        /// </summary>
        [Theory]
        [InlineData("AIoutpaintV2_loc", "TypeGen=1", "Mode=1", "W=768", "CtrlMode=0")]
        [InlineData("AItxtToimgV2_loc", "CNvers=1", "Mode=0", "Resize=0")]
        public void HiddenGeneratorsGenerateOnce(string name, params string[] inputs)
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place(name);
            Set(comp, "DirPath=" + Path.Combine(dir, "out"), "BaseIMG=" + Drawing(dir), "Prompt=a castle", "Sampler=6", "Start=true");
            Set(comp, inputs);
            host.Solve();
            // Exactly one saved PNG, listed on output 0, and the prompt echoed in the info.
            Assert.Equal(Pngs(Path.Combine(dir, "out")), TestHost.Out(comp, 0));
            Assert.Single(TestHost.Out(comp, 0));
            Assert.Contains("Prompt: a castle", TestHost.Out(comp, 1).Single());
        }

        [Fact]
        public void SetPreProcessorRunsADetectorAndAnInvertAndOutputsTheMaskPath()
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place("SetPreProcessor");
            Set(comp, "ImgPath=" + Drawing(dir), "Type=1", "Run=true");
            // Polls up to 100 pumps of 0.1 s, about 10 seconds, until the last item on output 0 is
            // a .png path, then returns that last item whether or not one came.
            string Result()
            {
                for (int i = 0; i < 100 && !(TestHost.Out(comp, 0).LastOrDefault()?.EndsWith(".png") ?? false); i++) host.Pump(0.1);
                return TestHost.Out(comp, 0).Last();
            }
            host.Solve();
            string canny = Result();
            Assert.StartsWith("canny - ", TestHost.Out(comp, 1).Last());
            // Results go to an ATk_TEMP folder beside the input image.
            Assert.Equal(Path.Combine(dir, "ATk_TEMP"), Path.GetDirectoryName(canny));

            // Type 2 runs again with invert and must give a different file.
            Set(comp, "Type=2");
            host.Solve();
            string inverted = Result();
            Assert.NotEqual(canny, inverted);
            Assert.StartsWith("canny_invert - ", TestHost.Out(comp, 1).Last());
            // White background turns black, black lines turn white.
            Assert.Equal(Color.Black.ToArgb(), Pixel(inverted, 20, 20).ToArgb());
            Assert.Equal(Color.White.ToArgb(), Pixel(inverted, 100, 150).ToArgb());

            // Another image with the same settings is processed anew.
            string dir2 = TestHost.TempDir();
            // Only the image path changes; the output must move into the new folder's ATk_TEMP.
            Set(comp, "ImgPath=" + Drawing(dir2));
            host.Solve();
            Assert.Equal(Path.Combine(dir2, "ATk_TEMP"), Path.GetDirectoryName(Result()));

            // A failure after the request started reaches what is wired to Info.
            var info = new Grasshopper.Kernel.Parameters.Param_GenericObject();
            // A generic parameter wired to output 1 sees the error only if the component pushes it
            // downstream, so it is polled for up to 10 seconds.
            host.Document.AddObject(info, false);
            info.AddSource(comp.Params.Output[1]);
            // A path that does not exist makes the request fail after it has started.
            Set(comp, "ImgPath=" + Path.Combine(dir2, "missing.png"));
            host.Solve();
            Assert.True(TestHost.PumpUntil(host, () => info.VolatileData.AllData(false).Select(Host.Describe).SingleOrDefault() == "Error: Image processing failed: Image file not found", 10));
        }

        [Fact]
        public void GeneratorReportsItsOwnErrorWhenTheWebUiIsDown()
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place("AItxtToimgV3_loc");
            // Port 9 serves as a port where no web UI answers; CustPort is static, so finally sets
            // it back to 7860.
            SetStatic(comp, "GalneTix.Utils.ListenIPport", "CustPort", "9");
            try
            {
                Set(comp, "CNvers=0", "Mode=0", "DirPath=" + dir, "Prompt=nothing", "CtrlMode=0", "Resize=0", "Sampler=0", "Start=true");
                host.Solve();
                // The failure shows up as a progress-monitoring error, with no images and the info
                // output left at its not-yet-run text.
                Assert.Contains(comp.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("Progress monitoring error:"));
                Assert.Empty(TestHost.Out(comp, 0));
                Assert.Equal("Not yet run...", TestHost.Out(comp, 1).Single());
            }
            finally
            {
                SetStatic(comp, "GalneTix.Utils.ListenIPport", "CustPort", "7860");
            }
        }

        [Fact]
        public void ValueListsAndInfoFollowTheControlNetVersion()
        {
            // img2img under CN v1.0 names its mode from the v1.0 list.
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place("AIimgToimgV3_loc");
            host.WireValueList(comp, "BaseIMG", Drawing(dir));
            Set(comp, "CNvers=0", "Mode=1", "DirPath=" + dir, "Prompt=p", "CtrlMode=0", "Resize=0", "Sampler=0", "Start=true");
            host.Solve();
            // Under CN v1.0 the mode name takes the v1.0 form T2ICN-canny, not the v1.1 form T2I
            // CN_canny.
            Assert.Contains("ATk CN Mode: T2ICN-canny", TestHost.Out(comp, 1).Single());

            // SetPreProcessor's menu fills the list wired to its "Type" input.
            var pre = host.Place("SetPreProcessor");
            var list = host.WireValueList(pre, "Type");
            // The menu fills the wired list with 49 types, and item 1 is in the v1.1 form.
            Assert.True(Host.RunMenu(pre, "Autopopulate Preprocessor Types"));
            Assert.Equal(49, list.ListItems.Count);
            Assert.Equal("T2I CN_canny", list.ListItems[1].Name);

            // A v1.0 Mode list on txt2img gets the v1.0 keys.
            var t2i = host.Place("AItxtToimgV3_loc");
            // The CNvers list is wired with its default selection and solved before Mode is wired,
            // so Mode is filled from the v1.0 list.
            host.WireValueList(t2i, "CNvers");
            host.Solve();
            Assert.Equal("T2ICN-canny", host.WireValueList(t2i, "Mode").ListItems[1].Name);
        }
    }
}
