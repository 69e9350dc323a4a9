// Stands in for Grasshopper SDK members the Stable Diffusion components call: GH_Component.IsPreviewCapable
// and IGH_Structure.AllData.
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        /// <summary>Whether the component draws a viewport preview (none is drawn here).</summary>
        public virtual bool IsPreviewCapable => false;
    }
}

namespace Grasshopper.Kernel.Data
{
    public partial interface IGH_Structure
    {
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public partial class GH_Structure<T>
    {
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();
    }
}
