/*
 * Checks plugin loading and menu persistence. One test reads the loaded plugin's info and its
 * Zallenia category; the other saves a component's menu choices to an archive and loads them into
 * a second copy.
 */
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Xunit;

namespace GalneTix.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadNamesThePluginAndRegistersTheTab()
        {
            // Loaded loads GalneTix.gha once and hands back the same host on later calls.
            var host = TestHost.Loaded;
            Assert.Equal("GalneTix", host.Info.Name);
            Assert.Equal("1.3.4", host.Info.Version);
            Assert.NotNull(host.Info.Icon);
            var server = Instances.ComponentServer;
            Assert.Equal("AL", server.GetCategoryShortName("Zallenia"));
            Assert.Equal('A', server.GetCategorySymbolName("Zallenia"));
            Assert.NotNull(server.GetCategoryIcon("Zallenia"));
            Assert.DoesNotContain(host.LoadReport, l => l.StartsWith("Failed") || l.StartsWith("Duplicate"));
            Assert.All(server.ObjectProxies, p => Assert.Equal("Zallenia", p.Desc.Category));
            Assert.Contains(server.ObjectProxies, p => p.Desc.SubCategory == "6.Data" && p.Desc.NickName == "LA_Randomizer");
        }

        [Fact]
        public void MenuSettingsSavedWithWriteLoadBackWithRead()
        {
            var host = TestHost.New();
            var comp = host.Place("LA_SeriesAdv");
            Assert.True(GHHost.Host.RunMenu(comp, "Generate Letters"));
            Assert.True(GHHost.Host.RunMenu(comp, "Reverse ↓ (Descending)"));
            // The archive holds both menu choices. Load applies them to a new copy that had no
            // menu changes of its own.
            string archive = GHHost.Host.Save(comp);

            var copy = host.Place("LA_SeriesAdv");
            GHHost.Host.Load(copy, archive);
            GHHost.Host.SetInput(copy, "Start", "2");
            GHHost.Host.SetInput(copy, "Count", "3");
            host.Solve();
            // Letters count from A at 0, so Start 2 gives C, and descending order with Count 3
            // gives C, B, A.
            Assert.Equal(new[] { "C", "B", "A" }, TestHost.Out(copy, 0));
        }
    }
}
