using System;
using System.Drawing;
using Grasshopper.Kernel;
using GalneTix.Utils;

namespace GalneTix
{
    /// <summary>
    /// Names the plug-in for Grasshopper: name, description, tab icon, a fixed Id and the toolkit version.
    /// </summary>
    public class GalneTixInfo : GH_AssemblyInfo
    {
        public override string Name => "GalneTix";

        public override Bitmap Icon => Properties.Resources.tab_icon_Zallenia;

        public override string Description => "AI image generation (local Stable Diffusion web UI and cloud image APIs), viewport capture, image, data, geometry and manage tools on the Zallenia tab.";

        public override Guid Id => new Guid("6F1C2B7E-4D3A-4E8B-9C55-2A7D1E0B9F43");

        public override string Version => new ToolkitVersionProperties().Version;
    }
}
