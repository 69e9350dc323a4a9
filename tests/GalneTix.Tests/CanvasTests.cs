/*
 * Tests GalneTix canvas components: each test builds a fresh document with TestHost.New, places
 * components by name, sets or wires inputs, solves, and then checks outputs, document objects,
 * files or the titles of windows the component raised. Closing wraps any step that raises a modal
 * window, so the test does not block, and records which titles appeared. Click turns a named spot
 * on a component into a press and release on the canvas. Order matters inside each test: a solve
 * must run before a button or value list reflects new inputs, and Pump lets scheduled work run
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GHHost;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Xunit;

namespace GalneTix.Tests
{
    /// <summary>The canvas and document components: canvas buttons, dialogs, wiring and value lists.</summary>
    public class CanvasTests
    {
        /// <summary>Runs the action with every window it opens closed after a short while; returns their titles.</summary>
        private static List<string> Closing(Action action)
        {
            // Titles are appended in the order the callback reports them; an action that opens no
            // window returns an empty list, and tests compare the result against exact arrays.
            var titles = new List<string>();
            using (Host.CloseDialogsAfter(0.2, titles.Add)) action();
            return titles;
        }

        /// <summary>
        /// Presses and releases at the same point, so a canvas button sees a complete click; the
        /// spec string goes to ClickPoint unchanged.
        /// </summary>
        private static void Click(Host host, IGH_DocumentObject obj, string spec)
        {
            // A frame is drawn and discarded first, so the point is taken from the object as it is
            // currently drawn; CanvasButtonRunsOnlyWhenReleasedOnIt repeats this step before its
            // own split press.
            host.Canvas.RenderToBitmap().Dispose();
            var p = host.ClickPoint(obj, spec);
            host.Canvas.SendMouseDown(p);
            host.Canvas.SendMouseUp(p);
        }

        private static GH_Component PlaceWireX(Host host, string param, bool connect, bool disconnect)
        {
            // Reuses the WireX already in the document when one has nickname LA_WireX, so repeated
            // calls reconfigure one component instead of stacking new ones; only the first call
            // places it.
            var wirex = host.Document.Objects.OfType<GH_Component>().FirstOrDefault(c => c.NickName == "LA_WireX") ?? host.Place("WireX");
            // All four inputs are set on every call, so a later call fully replaces the earlier
            // flags; the booleans go in as their ToString text, True or False.
            Host.SetInput(wirex, "IN_OUT", "true");
            Host.SetInput(wirex, "Param", param);
            Host.SetInput(wirex, "Connect", connect.ToString());
            Host.SetInput(wirex, "Disconnect", disconnect.ToString());
            return wirex;
        }

        /// <summary>
        /// Three passes on one WireX: Connect true wires a generic dummy to input slot 0 of both
        /// selected components, Disconnect true unwires it, and the bottom button deletes the dummy
        /// while raising the WireX window.
        /// </summary>
        [Fact]
        public void WireXConnectsADummyToTheSelectedInputsDisconnectsItAndCleanRemovesIt()
        {
            var host = TestHost.New();
            var wirex = PlaceWireX(host, "0", true, false);
            var a = host.Place("LA_SeriesAdv");
            var b = host.Place("LA_Randomizer");
            // Only selected components are targeted, so selection has to be set before the solve.
            a.Attributes.Selected = b.Attributes.Selected = true;
            host.Solve();
            // Single fails if the connect pass created no dummy, or more than one.
            var dummy = host.Document.Objects.OfType<Param_GenericObject>().Single();
            Assert.Equal("WireXdataIN", dummy.NickName);
            Assert.Same(dummy, a.Params.Input[0].Sources.Single());
            Assert.Same(dummy, b.Params.Input[0].Sources.Single());

            PlaceWireX(host, "0", false, true);
            host.Solve();
            // Both flags off followed by a pump lets the disconnect take effect before the source
            // counts are read.
            PlaceWireX(host, "0", false, false);
            host.Pump(0.2);
            Assert.Equal(0, a.Params.Input[0].SourceCount + b.Params.Input[0].SourceCount);

            Assert.Equal(new[] { "GalneTix | WireX" }, Closing(() => Click(host, wirex, "bottom")));
            Assert.DoesNotContain(dummy, host.Document.Objects);
        }

        /// <summary>
        /// Keys red, green and Items r, g with Quotes true become list items red="r" and green="g";
        /// choosing index 1 must send g out of output 0.
        /// </summary>
        [Fact]
        public void ValueListPopulateFillsTheWiredListWithQuotedItemsAndOutputsTheSelection()
        {
            var host = TestHost.New();
            var comp = host.Place("ValueListPopulator");
            host.WireData(comp, "Keys", "red", "green");
            host.WireData(comp, "Items", "r", "g");
            host.WireData(comp, "Quotes", "true");
            host.Solve();
            var list = host.WireValueList(comp, "VL");
            Assert.Equal(new[] { "red=\"r\"", "green=\"g\"" }, list.ListItems.Select(i => i.Name + "=" + i.Expression));
            list.SelectItem(1);
            // Marks the list expired without solving, so the following Solve recomputes the list
            // and the populator downstream of it with the new selection.
            list.ExpireSolution(false);
            host.Solve();
            Assert.Equal(new[] { "g" }, TestHost.Out(comp, 0));
        }

        [Fact]
        public void SwitchGradLibraryActivatesOneLibraryThenAnotherAndResetRestoresTheFiles()
        {
            // The component keeps state in this file under the user's Personal folder; its text is
            // saved first and written back in finally, so the test neither depends on nor leaves
            // behind a user's real state.
            string storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SwitchGHGradLib.zallenia");
            string kept = File.Exists(storage) ? File.ReadAllText(storage) : null;
            // Deleting it up front makes the run start as if no library had been switched before.
            File.Delete(storage);
            try
            {
                string dir = TestHost.TempDir();
                // Two libraries, grasshopper_gradients.blue and .red, each hold a tag with their
                // own name, so the active file's content shows which one it came from.
                foreach (var name in new[] { "blue", "red" }) File.WriteAllText(Path.Combine(dir, "grasshopper_gradients." + name), "<" + name + "/>");
                var host = TestHost.New();
                var comp = host.Place("SwitchGradLibrary");
                Host.SetInput(comp, "Folder", dir);
                // Run true with Activate false only scans the folder and wires a value list to
                // input 2; Run goes back to false before the loop.
                Host.SetInput(comp, "Run", "true");
                Host.SetInput(comp, "Activate", "false");
                host.Solve();
                host.Pump(0.2);
                Host.SetInput(comp, "Run", "false");
                // The cast and Single fail unless exactly one value list was wired to input 2.
                var list = (Grasshopper.Kernel.Special.GH_ValueList)comp.Params.Input[2].Sources.Single();

                // Trace: activating Red turns .red into .xml holding <red/>; activating Blue then
                // puts the red file back as .red and turns .blue into .xml, which leaves exactly
                // .red and .xml.
                foreach (var lib in new[] { "Red", "Blue" })
                {
                    list.SelectItem(list.ListItems.FindIndex(i => i.Name == lib));
                    list.ExpireSolution(false);
                    Host.SetInput(comp, "Activate", "true");
                    host.Solve();
                    Assert.Equal(new[] { lib }, TestHost.Out(comp, 1));
                    Assert.Equal("<" + lib.ToLower() + "/>", File.ReadAllText(Path.Combine(dir, "grasshopper_gradients.xml")));
                }
                Assert.Equal(new[] { "grasshopper_gradients.red", "grasshopper_gradients.xml" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));

                Host.SetInput(comp, "Activate", "false");
                // Reset restores both library files under their own extensions, deletes the
                // storage file and removes the value list, raising a window whose title is
                // checked; Reset is switched back off before the pump.
                host.WireData(comp, "Reset", "true");
                Assert.Contains("GalneTix | SwitchGradientLibrary", Closing(host.Solve));
                host.WireData(comp, "Reset", "false");
                host.Pump(0.2);
                Assert.Equal(new[] { "grasshopper_gradients.blue", "grasshopper_gradients.red" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
                Assert.False(File.Exists(storage));
                Assert.DoesNotContain(list, host.Document.Objects);
            }
            finally
            {
                // Restores the user's saved state if there was one; otherwise removes what the
                // test created.
                if (kept != null) File.WriteAllText(storage, kept);
                else File.Delete(storage);
            }
        }

        /// <summary>
        /// Branch {0} holds alpha and beta and {1} holds gamma; row 1 is the second branch, so
        /// copying it puts gamma on the clipboard and the summary reads 2 branches with 1 of 2
        /// copied.
        /// </summary>
        [Fact]
        public void DataTreeViewerButtonOpensTheViewerAndCopyingABranchPutsItOnTheClipboard()
        {
            var host = TestHost.New();
            var comp = host.Place("LA_TreeView");
            Host.SetInput(comp, "Tree", "{0}=alpha", "{0}=beta", "{1}=gamma");
            host.Solve();
            Click(host, comp, "bottom");
            // Single fails unless the bottom button opened exactly one viewer form; it is closed
            // in finally because CanvasButtonRunsOnlyWhenReleasedOnIt asserts that no forms are
            // open.
            var form = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "DataTreeViewerForm");
            try
            {
                Assert.True(Host.SelectFormRow(1));
                Assert.True(Host.ClickFormButton("Copy Selected"));
                Assert.Equal("gamma", Clipboard.GetText());
                Assert.Equal(new[] { "Branches: 2 | Copied: 1/2" }, TestHost.Out(comp, 0));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void BuyMeACoffeeDrawsItsBannerAndOpensTheThankYouAndPendingCoffeeDialogs()
        {
            var host = TestHost.New();
            var comp = host.Place("BuyMeACoffeeComponent");
            host.Solve();
            // The pixel at the middle of the content box must be pure white once the component has
            // been solved and drawn.
            using (var bmp = host.Canvas.RenderToBitmap())
            {
                var box = ((Grasshopper.Kernel.Attributes.GH_ComponentAttributes)comp.Attributes).ContentBox;
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel((int)(box.X + box.Width / 2), (int)(box.Y + box.Height / 2)).ToArgb());
            }
            var titles = Closing(() =>
            {
                // The support page opens after the dialog; this Mono has no program that opens links.
                try { host.Canvas.SendMouseDoubleClick(host.ClickPoint(comp, "20,20")); }
                catch (Win32Exception) { }
            });
            Assert.Equal(new[] { "GalneTix" }, titles);
            // The menu item raises a second dialog with the same title.
            Assert.Equal(new[] { "GalneTix" }, Closing(() => Host.RunMenu(comp, "Pending Coffee meaning")));
        }

        [Fact]
        public void ATkImagePreviewDrawsTheImageOnTheCanvasAndAnEmptyPathShowsTheDefault()
        {
            // A 200 by 100 solid blue PNG makes any blue pixel inside the component's bounds proof
            // that the image was drawn.
            string png = Path.Combine(TestHost.TempDir(), "blue.png");
            using (var bmp = new Bitmap(200, 100))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Blue);
                bmp.Save(png);
            }
            var host = TestHost.New();
            var comp = host.Place("ATkImagePreview");
            Host.SetInput(comp, "Path", png);
            host.Solve();
            // The new path's pass is scheduled, not expired inside the running solution.
            Assert.False(comp.Expired);
            // The pump lets the scheduled pass run; only after it does output 0 carry the path.
            host.Pump(0.1);
            Assert.Equal(new[] { png }, TestHost.Out(comp, 0));
            using (var canvas = host.Canvas.RenderToBitmap())
            {
                var b = comp.Attributes.Bounds;
                // Sampled at the horizontal middle, 20 pixels above the bottom edge of the
                // component bounds, where the preview picture is expected.
                Assert.Equal(Color.Blue.ToArgb(), canvas.GetPixel((int)(b.X + b.Width / 2), (int)(b.Bottom - 20)).ToArgb());
            }

            // An empty path falls back to the default image, whose 200x200 size the message
            // reports.
            Host.SetInput(comp, "Path", "");
            host.Solve();
            Assert.StartsWith("Default Image (200x200)", comp.Message);
        }

        #region Rules and error paths the components rest on

        /// <summary>
        /// Keys is wired to a data source but Items only holds a typed value; wiring a list to VL
        /// then disconnects Keys (input 0), and the list keeps its default first item, One, instead
        /// of being filled.
        /// </summary>
        [Fact]
        public void ValueListWiredWithoutKeysAndItemsSourcesIsUnwired()
        {
            var host = TestHost.New();
            var comp = host.Place("ValueListPopulator");
            host.WireData(comp, "Keys", "a");
            Host.SetInput(comp, "Items", "1");
            host.Solve();
            var list = host.WireValueList(comp, "VL");
            Assert.Equal(0, comp.Params.Input[0].SourceCount);
            Assert.Equal("One", list.ListItems[0].Name);
        }

        /// <summary>
        /// Slot 9 is an input index LA_SeriesAdv is expected not to have: the solve raises the
        /// WireX window, and after a pump no generic parameter is left in the document.
        /// </summary>
        [Fact]
        public void WireXOnAMissingSlotReportsItAndRemovesTheDummy()
        {
            var host = TestHost.New();
            PlaceWireX(host, "9", true, false);
            host.Place("LA_SeriesAdv").Attributes.Selected = true;
            Assert.Equal(new[] { "GalneTix | WireX" }, Closing(host.Solve));
            host.Pump(0.2);
            Assert.Empty(host.Document.Objects.OfType<Param_GenericObject>());
        }

        [Fact]
        public void CanvasButtonRunsOnlyWhenReleasedOnIt()
        {
            // A press on the bottom button released at the center is not a click, so no form may
            // open.
            var host = TestHost.New();
            var comp = host.Place("LA_TreeView");
            host.Canvas.RenderToBitmap().Dispose();
            var down = host.ClickPoint(comp, "bottom");
            host.Canvas.SendMouseDown(down);
            host.Canvas.SendMouseUp(host.ClickPoint(comp, "center"));
            Assert.Empty(Application.OpenForms.Cast<Form>());
            // Released on the button, with nothing solved yet: the viewer warns instead of opening.
            Assert.Equal(new[] { "DataTree Viewer" }, Closing(() => Click(host, comp, "bottom")));
        }

        #endregion
    }
}
