/*
 * Registers the tab's short name, symbol and icon with Grasshopper during priority loading, and
 * builds a dotted version string from three static numbers.
 */
using System;
using Grasshopper.Kernel;

namespace GalneTix.Utils
{
    /// <summary>
    /// Defines the properties for the Zallenia tab
    /// </summary>
    public class TabProperties : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            Grasshopper.Instances.ComponentServer.AddCategoryShortName("Zallenia", "AL");
            Grasshopper.Instances.ComponentServer.AddCategorySymbolName("Zallenia", 'A');
            Grasshopper.Instances.ComponentServer.AddCategoryIcon("Zallenia", Properties.Resources.tab_icon_Zallenia);
            // Proceed lets Grasshopper carry on loading the assembly.
            return GH_LoadingInstruction.Proceed;
        }
    }

    public class ToolkitVersionProperties
    {
        #region Version
        public static int MAJOR_VERSION = 1;
        public static int MINOR_VERSION = 3;
        public static int PATCH_VERSION = 4;

        /// <summary>
        /// Rebuilt on every read from the mutable static fields, so 1, 3 and 4 give "1.3.4".
        /// </summary>
        public string Version { get => MAJOR_VERSION.ToString() + "." + MINOR_VERSION.ToString() + "." + PATCH_VERSION.ToString() ; }
        #endregion
    }
}
