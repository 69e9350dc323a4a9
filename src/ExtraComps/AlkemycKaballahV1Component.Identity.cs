/*
 * Supplies the Grasshopper identity of AlkemycKaballahV1Component: primary ribbon exposure, an
 * icon bitmap from the project resources, and a fixed GUID that Grasshopper uses to recognise the
 * component.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using System.Drawing;

namespace GalneTix.ExtraComps
{
    public partial class AlkemycKaballahV1Component : GH_Component
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Properties.Resources.alkemyc_kaballah_icons1_24;
        public override Guid ComponentGuid => new Guid("D5DC762F-248A-458C-9BE7-F12FC3BFD9C8");
    }
}
