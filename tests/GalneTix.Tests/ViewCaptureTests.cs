/*
 * Exercises the viewport capture and image components against a new Rhino document in each test,
 * checking saved files, pixel content, messages and viewport state. Helpers create the document,
 * count frame-coloured pixels along an image's centre lines, and write a 120 x 80 black PNG with a
 * white circle as a source image. Capture file names count up within each test's ViewsCaptured
 * folder. Some components finish outside the solve, so those tests pump the host's UI loop until
 * the component's message shows completion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using GHHost;
using Grasshopper.Kernel;
using Xunit;

namespace GalneTix.Tests
{
    /// <summary>Viewport capture and image components: ARimg, ViewCapture v2/v3, ViewCapture_Ztrigger, GrayGaussMask.</summary>
    public class ViewCaptureTests
    {
        /// <summary>
        /// The colour the custom aspect ratio frame is drawn in; only pixels with exactly this ARGB
        /// value count as frame.
        /// </summary>
        private static readonly Color FrameColor = Color.FromArgb(255, 230, 0, 91);

        /// <summary>A new host with a new Rhino document (one 1000 x 700 view, no named views).</summary>
        private static Host NewHost()
        {
            // Replacing the active document keeps views and named views from earlier tests out of
            // this one.
            Rhino.RhinoDoc.ActiveDoc = new Rhino.RhinoDoc();
            return TestHost.New();
        }

        /// <summary>Pixels of the frame colour on the middle row and middle column.</summary>
        private static int FramePixels(Bitmap bmp)
        {
            int n = 0;
            // Only the centre row and column are scanned, so a zero count means neither line
            // crosses the frame.
            for (int x = 0; x < bmp.Width; x++) if (bmp.GetPixel(x, bmp.Height / 2).ToArgb() == FrameColor.ToArgb()) n++;
            for (int y = 0; y < bmp.Height; y++) if (bmp.GetPixel(bmp.Width / 2, y).ToArgb() == FrameColor.ToArgb()) n++;
            return n;
        }

        private static string SamplePng(string dir)
        {
            string path = Path.Combine(dir, "src.png");
            using (var bmp = new Bitmap(120, 80))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Black);
                    // A circle of radius 30 centred on (60, 40), the image centre; the corners
                    // stay black, which the mask test relies on.
                    g.FillEllipse(Brushes.White, 30, 10, 60, 60);
                }
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        [Fact]
        public void ARimgGivesSizeForFrameTypesFromItsValueListAndTheViewport()
        {
            var host = NewHost();
            var comp = host.Place("ARatioImg");
            Host.SetInput(comp, "Path", SamplePng(TestHost.TempDir()));
            Host.SetInput(comp, "MaxPx", "1000");
            var list = host.WireValueList(comp, "FType");
            // Twenty frame types, with index 5 being 16:9.
            Assert.Equal(20, list.ListItems.Count);
            Assert.Equal("Widescreen (16:9)", list.ListItems[5].Name);

            list.SelectItem(5);
            host.Solve();
            // Outputs 0 to 2 are width, height and aspect ratio; with MaxPx 1000, the 16:9 height
            // is 562, just under 1000 / (16/9) = 562.5.
            Assert.Equal(new[] { "999", "562", (16.0 / 9).ToString(CultureInfo.InvariantCulture) }, new[] { TestHost.Out(comp, 0)[0], TestHost.Out(comp, 1)[0], TestHost.Out(comp, 2)[0] });

            list.SelectItem(1);
            // ExpireSolution(true) recomputes at once, so the outputs can be read without a
            // separate Solve.
            list.ExpireSolution(true);
            // Item 1 is portrait at 0.8, so the height takes the 1000-pixel cap and the width is
            // 1000 x 0.8 = 800.
            Assert.Equal(new[] { "800", "1000", "0.8" }, new[] { TestHost.Out(comp, 0)[0], TestHost.Out(comp, 1)[0], TestHost.Out(comp, 2)[0] });

            list.SelectItem(18);
            list.ExpireSolution(true);
            // Item 18 takes the viewport size; 1000 / 700 = 1.428..., shown as 1.43 in the remark.
            Assert.Equal(new[] { "1000", "700" }, new[] { TestHost.Out(comp, 0)[0], TestHost.Out(comp, 1)[0] });
            Assert.Contains("Using active viewport dimensions: 1000x700 (AR: 1.43)", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        }

        [Fact]
        public void ViewCaptureV2SavesPngAndJpgThenTheCustomFrameAndANamedView()
        {
            var host = NewHost();
            string dir = TestHost.TempDir();
            var comp = host.Place("ViewCapture v2");
            Host.SetInput(comp, "DirPath", dir);
            Host.SetInput(comp, "ImgName", "shot");
            // SaveNView false keeps the first two captures from adding named views, so the only
            // named view comes from the third.
            Host.SetInput(comp, "SaveNView", "false");
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            // ImgFormat 1 switches to JPEG; each run writes a new file, numbered _1 and then _2.
            Host.SetInput(comp, "ImgFormat", "1");
            host.Solve();

            var saved = TestHost.Out(comp, 1);
            Assert.Equal(2, saved.Length);
            Assert.Contains(Path.Combine(dir, "ViewsCaptured", "shot_x1_1.png"), saved);
            Assert.Contains(Path.Combine(dir, "ViewsCaptured", "shot_x1_2.jpg"), saved);
            using (var png = new Bitmap(Path.Combine(dir, "ViewsCaptured", "shot_x1_1.png")))
                Assert.Equal(new Size(1000, 700), png.Size);

            Host.SetInput(comp, "ImgFormat", "0");
            Host.SetInput(comp, "AR", (16.0 / 9).ToString(CultureInfo.InvariantCulture));
            Host.SetInput(comp, "SaveNView", "true");
            // Toggling the frame menu runs a capture by itself, producing file _3 without a Solve
            // call.
            Assert.True(Host.RunMenu(comp, "Show Custom AR Frame"));

            string framed = TestHost.Out(comp, 0)[0];
            Assert.EndsWith("shot_x1_3.png", framed);
            using (var img = new Bitmap(framed))
            {
                // The captured image keeps the 16:9 ratio to two decimals and has no frame pixels,
                // while the live view below does draw the frame.
                Assert.Equal(16.0 / 9, (double)img.Width / img.Height, 2);
                Assert.Equal(0, FramePixels(img));
            }
            using (var view = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap())
                Assert.True(FramePixels(view) > 0);
            // The named view takes the image name and the capture number, 3.
            Assert.Equal("shot_3", Rhino.RhinoDoc.ActiveDoc.NamedViews.Single().Name);
        }

        [Fact]
        public void ViewCaptureV3SavesATransparentPngAndChecksItsFrameMenu()
        {
            var host = NewHost();
            string dir = TestHost.TempDir();
            var comp = host.Place("ViewCapture v3");
            Host.SetInput(comp, "DirPath", dir);
            Host.SetInput(comp, "ImgName", "clear");
            Host.SetInput(comp, "SaveNView", "false");
            Host.SetInput(comp, "TranspBG", "true");
            // One earlier capture left in the folder holds the name its file count gives next.
            string views = Directory.CreateDirectory(Path.Combine(dir, "ViewsCaptured")).FullName;
            string kept = Path.Combine(views, "clear_x1_2.png");
            File.Move(SamplePng(dir), kept);
            Host.SetInput(comp, "Run", "false");
            host.Solve();
            Host.SetInput(comp, "Run", "true");
            host.Solve();

            Assert.Equal(Path.Combine(views, "clear_x1_3.png"), TestHost.Out(comp, 0)[0]);
            // The earlier file still has the sample's 120 x 80 size, so it was not overwritten.
            using (var earlier = new Bitmap(kept)) Assert.Equal(new Size(120, 80), earlier.Size);
            using (var img = new Bitmap(TestHost.Out(comp, 0)[0]))
            {
                Assert.Equal(new Size(1000, 700), img.Size);
                // A transparent background gives a 32-bit ARGB image whose pixel at (5, 5) is
                // fully transparent.
                Assert.Equal(PixelFormat.Format32bppArgb, img.PixelFormat);
                Assert.Equal(0, img.GetPixel(5, 5).A);
            }

            Host.SetInput(comp, "Run", "false");
            Assert.True(Host.RunMenu(comp, "Show Custom AR Frame"));
            // The menu text gains [x] while the frame is shown.
            Assert.Contains("Show Custom AR Frame [x]", Host.MenuTexts(comp));
        }

        [Fact]
        public void ZtriggerZoomsToEachFrameAndPulsesTriggerWithItsNameAndAR()
        {
            var host = NewHost();
            var comp = host.Place("ViewCapture_Ztrigger");
            // The first rectangle is 40 x 20 centred at (20, 10), so AR 2; the second is 10 x 20
            // centred at (15, 40), so AR 0.5. These are the expected pulse values.
            Host.SetInput(comp, "Frames", "polyline:0,0,0;40,0,0;40,20,0;0,20,0;0,0,0", "polyline:10,30,0;20,30,0;20,50,0;10,50,0;10,30,0");
            Host.SetInput(comp, "Names", "wide", "tall");
            Host.SetInput(comp, "D", "0");
            Host.SetInput(comp, "Run", "true");

            var viewport = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            var start = viewport.CameraTarget;
            var pulses = new List<string>();
            // At each solution end where output 2 is True, records the name, the AR and the camera
            // target; Distinct below merges repeated solves of the same frame.
            host.Document.SolutionEnd += (s, e) =>
            {
                if (TestHost.Out(comp, 2).FirstOrDefault() == "True")
                    pulses.Add($"{TestHost.Out(comp, 0)[0]} {TestHost.Out(comp, 1)[0]} {viewport.CameraTarget}");
            };
            host.Solve();
            // Frames are stepped through outside the solve, so the UI loop is pumped until the
            // message reads Completed!, for at most 30 seconds.
            TestHost.PumpUntil(host, () => comp.Message == "Completed!", 30);

            Assert.Equal(new[] { "wide 2 20,10,0", "tall 0.5 15,40,0" }, pulses.Distinct().ToArray());
            // After the last frame, the camera target is back where it started.
            Assert.Equal(start, viewport.CameraTarget);

            Host.SetInput(comp, "Run", "false");
            host.Solve();
        }

        [Fact]
        public void GrayGaussMaskWritesTheGreyAndBlurredMasks()
        {
            var host = NewHost();
            string dir = TestHost.TempDir();
            var comp = host.Place("GrayGaussMask");
            Host.SetInput(comp, "BaseIMG", SamplePng(dir));
            Host.SetInput(comp, "MaskPath", Path.Combine(dir, "masks"));
            Host.SetInput(comp, "MaskName", "m");
            Host.SetInput(comp, "Ksize", "5");
            Host.SetInput(comp, "Sigma", "3");
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            // The message right after Solve shows the work is still running; the wait below ends
            // at Ready with both paths in output 1.
            Assert.Equal("Processing...", comp.Message);
            TestHost.PumpUntil(host, () => comp.Message == "Ready" && TestHost.Out(comp, 1).Length == 2, 30);

            // The name holds the mask name m, two further values, then Ksize 5 and Sigma 3.
            string grey = Path.Combine(dir, "masks", "GrayMsk_m_150_0.2_5_3.png");
            string blur = Path.Combine(dir, "masks", "BlurMsk_m_150_0.2_5_3.png");
            Assert.Equal(new[] { grey, blur }, TestHost.Out(comp, 1));
            Assert.Equal("Processing completed successfully", TestHost.Out(comp, 0).Last());
            using (var mask = new Bitmap(grey))
            {
                // The black corner of the source comes out as 204 in the grey mask, and the white
                // circle's centre as 255.
                Assert.Equal(204, mask.GetPixel(0, 0).R);
                Assert.Equal(255, mask.GetPixel(60, 40).R);
            }
            Assert.True(File.Exists(blur));
        }

        [Fact]
        public void OnlyOneViewCaptureShowsItsFrameAtATime()
        {
            var host = NewHost();
            var first = host.Place("ViewCapture v2");
            var second = host.Place("ViewCapture v2");
            Assert.True(Host.RunMenu(first, "Show Custom AR Frame"));
            Assert.True(Host.RunMenu(second, "Show Custom AR Frame"));

            // Turning on the second component's frame turns the first one's off.
            Assert.Equal("Custom AR disabled", first.Message);
            Assert.Equal("Custom AR enabled", second.Message);
            Assert.Contains("Show Custom AR Frame", Host.MenuTexts(first));
            Assert.Contains("Show Custom AR Frame [x]", Host.MenuTexts(second));
        }

        [Fact]
        public void BadInputsAreReportedWithoutOutputs()
        {
            var host = NewHost();

            var ar = host.Place("ARatioImg");
            // Frame type 17 needs the image's aspect ratio, and no Path is given.
            Host.SetInput(ar, "FType", "17");
            var zt = host.Place("ViewCapture_Ztrigger");
            // One rectangle but two names, a mismatch that is reported and keeps the trigger
            // False.
            Host.SetInput(zt, "Frames", "polyline:0,0,0;4,0,0;4,2,0;0,2,0;0,0,0");
            Host.SetInput(zt, "Names", "a", "b");
            Host.SetInput(zt, "Run", "true");
            string dir = TestHost.TempDir();
            var mask = host.Place("GrayGaussMask");
            Host.SetInput(mask, "BaseIMG", SamplePng(dir));
            Host.SetInput(mask, "MaskPath", Path.Combine(dir, "masks"));
            // Ksize 4 is even and Sigma 60 is above 50, so both are rejected before any file is
            // written and the masks folder is never created.
            Host.SetInput(mask, "Ksize", "4");
            Host.SetInput(mask, "Sigma", "60");
            Host.SetInput(mask, "Run", "true");
            host.Solve();

            Assert.Contains("Cannot use image aspect ratio without an input image", ar.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Empty(TestHost.Out(ar, 0));
            Assert.Contains("ERROR: Number of rectangles (1) != number of filenames (2)", zt.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal("False", TestHost.Out(zt, 2).Single());
            Assert.Equal(new[] { "KernelSize value not supported (odd values 1-101)", "Sigma value not supported (1-50)" }, TestHost.Out(mask, 0));
            Assert.False(Directory.Exists(Path.Combine(dir, "masks")));
        }
    }
}
