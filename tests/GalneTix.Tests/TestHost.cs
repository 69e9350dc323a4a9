using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using GHHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneTix.Tests
{
    /// <summary>One load of GalneTix.gha for the whole run, and a new document for each test.</summary>
    public static class TestHost
    {
        private static Host s_loaded;

        public static Host Loaded
        {
            get
            {
                if (s_loaded == null)
                {
                    s_loaded = new Host();
                    s_loaded.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalneTix.gha"));
                }
                return s_loaded;
            }
        }

        public static Host New()
        {
            var _ = Loaded;
            return new Host();
        }

        public static string[] Out(GH_Component comp, int output) =>
            comp.Params.Output[output].VolatileData.AllData(false).Select(Host.Describe).ToArray();

        /// <summary>Keeps the host's UI thread alive until done() holds or the time runs out; returns done().</summary>
        public static bool PumpUntil(Host host, Func<bool> done, double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) host.Pump(0.05);
            return done();
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "galnetix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
