/*
 * Runs the cloud image components against HTTP endpoints taken from the GEMINI_API_BASE_URL and
 * OPENAI_API_BASE_URL environment variables, and refuses to start unless both are loopback
 * addresses. Place builds a fresh host, the component and an empty temporary output folder.
 * Generate starts a run by solving or by a menu item, checks that the status shows it in progress,
 * and pumps the host until the status output reads the completed text. RepliedModel reads the
 * reply file the Gemini client leaves in the temp folder to learn which model answered. The DALL-E
 * component is checked straight after Solve, without pumping.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using GHHost;
using Xunit;

namespace GalneTix.Tests
{
    /// <summary>
    /// GeminiImageGen, NanoBananaImageEditor and OpenAIDallEreq against the AI services stand-in
    /// (GEMINI_API_BASE_URL / OPENAI_API_BASE_URL point at it; the keys are fake).
    /// </summary>
    public class CloudImageTests
    {
        /// <summary>
        /// The exact status text Generate waits for; any other final status makes PumpUntil time
        /// out.
        /// </summary>
        private const string Completed = "Generation completed";

        /// <summary>
        /// Returns the host, the placed component and a new empty folder for its output.
        /// </summary>
        private static (Host host, GH_Component comp, string dir) Place(string name)
        {
            // Never send the fake keys anywhere but the local stand-in.
            Assert.StartsWith("http://127.0.0.1:", Environment.GetEnvironmentVariable("GEMINI_API_BASE_URL"));
            Assert.StartsWith("http://127.0.0.1:", Environment.GetEnvironmentVariable("OPENAI_API_BASE_URL"));
            var host = TestHost.New();
            return (host, host.Place(name), TestHost.TempDir());
        }

        /// <summary>
        /// Pumps for up to 60 seconds; if the condition is still false then, the assertion fails
        /// with its message.
        /// </summary>
        private static void PumpUntil(Host host, Func<bool> done) =>
            Assert.True(TestHost.PumpUntil(host, done, 60), "background work did not finish");

        /// <summary>
        /// Null when output 0 is empty, which no status comparison matches.
        /// </summary>
        private static string Status(GH_Component comp) => TestHost.Out(comp, 0).FirstOrDefault();

        /// <summary>Solves (or clicks the menu item) and waits for the run it starts; files are named by the second, so each run starts in a new one.</summary>
        private static void Generate(Host host, GH_Component comp, string menu = null)
        {
            // Sleeps to the start of the next second: at 12.300 s it waits 700 ms, so this run's
            // files carry a different second than the previous run's.
            System.Threading.Thread.Sleep(1000 - DateTime.Now.Millisecond);
            if (menu == null) host.Solve();
            else Assert.True(Host.RunMenu(comp, menu));
            // Checked right after the solve or menu click, so the run must continue in the
            // background instead of finishing inside the call.
            Assert.StartsWith("Generation in progress", Status(comp));
            PumpUntil(host, () => Status(comp) == Completed);
        }

        private static string[] Pngs(string dir) => Directory.GetFiles(dir, "*.png");

        /// <summary>The model the stand-in answered for, from the reply the client keeps.</summary>
        private static string RepliedModel() =>
            Regex.Match(File.ReadAllText(Path.Combine(Path.GetTempPath(), "gemini_response.json")), "\"modelVersion\":\"([^\"]*)\"").Groups[1].Value;

        /// <summary>
        /// Writes a solid-colour PNG of the given size and returns its path; the size sets the
        /// shape the edit components receive.
        /// </summary>
        private static string MakePng(string dir, string name, int width, int height, Color color)
        {
            string path = Path.Combine(dir, name);
            using (var bmp = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Sets every input a successful generation needs, Generate included, so a test only has to
        /// call Generate.
        /// </summary>
        private static (Host, GH_Component, string) GeminiReady(string prompt)
        {
            var (host, comp, dir) = Place("LA_GeminiImg");
            Host.SetInput(comp, "Prompt", prompt);
            Host.SetInput(comp, "SaveDir", dir);
            Host.SetInput(comp, "API Key", "fake-gemini-key");
            Host.SetInput(comp, "Generate", "true");
            return (host, comp, dir);
        }

        [Fact]
        public void GeminiImageGenGeneratesFromPromptThenNewPromptThenTwoImages()
        {
            var (host, comp, dir) = GeminiReady("a red house by a teal lake");
            // First run: one 1024x1024 image, and output 2 lists exactly the PNGs now in the
            // folder.
            Generate(host, comp);
            Assert.Equal(new[] { "Image: 1024x1024px" }, TestHost.Out(comp, 1));
            Assert.Equal(Pngs(dir), TestHost.Out(comp, 2));

            // A new prompt after a completed run starts a new generation.
            Host.SetInput(comp, "Prompt", "a blue tower at night");
            Generate(host, comp);
            Assert.Equal(2, Pngs(dir).Length);

            // Two images per run add two files and two size lines on output 1.
            Host.SetInput(comp, "NumImages", "2");
            Generate(host, comp);
            Assert.Equal(4, Pngs(dir).Length);
            Assert.Equal(2, TestHost.Out(comp, 1).Length);
        }

        [Fact]
        public void GeminiImageGenSendsBaseAndAssetImagesAndTheModelInput()
        {
            var (host, comp, dir) = GeminiReady("furnish the room");
            // A 640x480 base and a 200x200 asset; the returned image size is checked against the
            // base image's landscape shape.
            Host.SetInput(comp, "BaseImagePath", MakePng(TestHost.TempDir(), "room.png", 640, 480, Color.Navy));
            Host.SetInput(comp, "AssetImagePaths", MakePng(TestHost.TempDir(), "chair.png", 200, 200, Color.Yellow));
            Host.SetInput(comp, "Model", "gemini-2.0-flash-exp");
            Generate(host, comp);
            // The edit keeps the base image's landscape shape (1184x864, fitted into 1024x1024).
            Assert.Equal(new[] { "Image: 1024x747px" }, TestHost.Out(comp, 1));
            Assert.Equal("gemini-2.0-flash-exp", RepliedModel());

            // A change of model alone starts a new run with that model.
            Host.SetInput(comp, "Model", "gemini-2.0-flash-exp-image-generation");
            Generate(host, comp);
            Assert.Equal(2, Pngs(dir).Length);
            Assert.Equal("gemini-2.0-flash-exp-image-generation", RepliedModel());
        }

        [Fact]
        public void GeminiImageGenMenusSelectModelCancelAndReset()
        {
            var (host, comp, dir) = GeminiReady("a yellow bridge");
            Generate(host, comp);

            // A model's menu item selects that model and starts a run; the chosen item is then
            // marked with [x].
            Generate(host, comp, "gemini-2.0-flash-exp");
            Assert.Equal(2, Pngs(dir).Length);
            Assert.Equal("gemini-2.0-flash-exp", RepliedModel());
            Assert.Contains("  gemini-2.0-flash-exp [x]", Host.MenuTexts(comp));

            Host.SetInput(comp, "Prompt", "a green bridge");
            // The new prompt starts a run; cancelling it must leave the folder at two images.
            host.Solve();
            Assert.True(Host.RunMenu(comp, "Cancel generation"));
            PumpUntil(host, () => Status(comp) == "Generation cancelled");
            Assert.Equal(2, Pngs(dir).Length);

            Host.SetInput(comp, "Prompt", "a purple bridge");
            // Reset during a run drops the Cancel item and falls back to the status of the last
            // image.
            host.Solve();
            Assert.StartsWith("Generation in progress", Status(comp));
            Assert.True(Host.RunMenu(comp, "Reset Component State"));
            Assert.DoesNotContain("Cancel generation", Host.MenuTexts(comp));
            Assert.Equal("Using previously generated image", Status(comp));
            host.Pump(1);
        }

        [Fact]
        public void GeminiImageGenWithoutKeyReportsTheMissingKey()
        {
            var (host, comp, dir) = Place("LA_GeminiImg");
            Host.SetInput(comp, "Prompt", "a cat");
            Host.SetInput(comp, "SaveDir", dir);
            Host.SetInput(comp, "Generate", "true");
            // With no key input the message also names GEMINI_API_KEY as a source, so this test
            // relies on that variable being unset.
            host.Solve();
            Assert.Equal("Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.", Status(comp));
            Assert.Empty(Pngs(dir));

            // A key read from an older definition is not written back when the definition is saved.
            Host.Load(comp, "string\tApiKey\tkey-from-an-old-file");
            Assert.DoesNotContain("key-from-an-old-file", Host.Save(comp));
        }

        [Fact]
        public void NanoBananaEditsAt16By9SavesAndRunFalseShowsTheLastOutput()
        {
            var (host, comp, dir) = Place("LA_NanoBanana");
            Host.SetInput(comp, "API Key", "fake-gemini-key");
            Host.SetInput(comp, "Dir Path", dir);
            Host.SetInput(comp, "Prompt", "add a glass facade");
            Host.SetInput(comp, "Img Path", MakePng(TestHost.TempDir(), "facade.png", 600, 600, Color.Brown));
            Host.SetInput(comp, "Aspect Ratio", "16:9");
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            // The edit is awaited through output 1, which reads Edit completed when done; output 0
            // then holds the one saved path.
            PumpUntil(host, () => TestHost.Out(comp, 1).FirstOrDefault() == "Edit completed");
            string saved = TestHost.Out(comp, 0).Single();
            Assert.Equal(Pngs(dir), new[] { saved });
            // A 600x600 input edited at 16:9 must come back as 1344x768.
            using (var img = Image.FromFile(saved)) Assert.Equal(new Size(1344, 768), img.Size);
            Assert.DoesNotContain("fake-gemini-key", Host.Save(comp));

            // Run false keeps the last path on output 0 and resets the status to Ready to edit.
            Host.SetInput(comp, "Run", "false");
            host.Solve();
            Assert.Equal(new[] { saved }, TestHost.Out(comp, 0));
            Assert.Equal("Ready to edit", TestHost.Out(comp, 1).Single());
        }

        [Fact]
        public void NanoBananaWithoutKeyGivesTheMissingKeyMessage()
        {
            var (host, comp, dir) = Place("LA_NanoBanana");
            Host.SetInput(comp, "Dir Path", dir);
            Host.SetInput(comp, "Prompt", "add a roof garden");
            Host.SetInput(comp, "Img Path", MakePng(TestHost.TempDir(), "roof.png", 100, 100, Color.Gray));
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            // A half-second pump lets the component report; the message must appear both as an
            // error and on output 1, and nothing may be saved.
            host.Pump(0.5);
            const string message = "Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.";
            Assert.Contains(message, comp.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(message, TestHost.Out(comp, 1).Single());
            Assert.Empty(Pngs(dir));
        }

        [Fact]
        public void OpenAIDallEMakesTwoImagesSavesThePromptAndListsTheFolder()
        {
            var (host, comp, dir) = Place("LA_DALLEfromGH");
            Host.SetInput(comp, "APIkey", "fake-openai-key");
            Host.SetInput(comp, "DirPath", dir);
            Host.SetInput(comp, "Prompt", "a white cat on a red sofa");
            Host.SetInput(comp, "N", "2");
            Host.SetInput(comp, "Size", "256");
            Host.SetInput(comp, "start", "true");
            // No pumping: the DALL-E component finishes inside Solve, so its outputs and files are
            // checked at once.
            host.Solve();
            var listed = TestHost.Out(comp, 0);
            Assert.Equal(2, listed.Length);
            // Output 0 lists the folder; both sides are sorted so the test does not depend on
            // listing order.
            Assert.Equal(Pngs(dir).OrderBy(p => p), listed.OrderBy(p => p));
            foreach (var png in listed)
                using (var img = Image.FromFile(png)) Assert.Equal(new Size(256, 256), img.Size);
            // The prompt is saved as one text file beside the images.
            Assert.Equal("Prompt:\na white cat on a red sofa", File.ReadAllText(Directory.GetFiles(dir, "*.txt").Single()));
        }

        [Fact]
        public void OpenAIDallEWithoutKeyWarnsAndSendsNothing()
        {
            var (host, comp, dir) = Place("LA_DALLEfromGH");
            Host.SetInput(comp, "DirPath", dir);
            Host.SetInput(comp, "start", "true");
            host.Solve();
            // Without a key the component warns and writes nothing into the folder, not even the
            // prompt file.
            Assert.Contains("There is some issues with API key and/or authentication process", comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
