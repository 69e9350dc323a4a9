// Stand-in for Grasshopper.Kernel (Grasshopper SDK): the members that edit a document object's wiring and place
// (IsolateObject, RemoveObject by attributes), its icon display mode and preview state, and untyped reads of a
// parameter's data (get_Branch by index).
using System.Linq;

namespace Grasshopper.Kernel
{
    public partial interface IGH_DocumentObject
    {
        GH_IconDisplayMode IconDisplayMode { get; set; }
        void IsolateObject();
    }

    public partial interface IGH_Component
    {
        bool Hidden { get; set; }
    }

    public abstract partial class GH_DocumentObject
    {
        /// <summary>Removes every wire into and out of the object.</summary>
        public virtual void IsolateObject()
        {
            var own = this is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : this is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();
            foreach (var param in own.ToList())
            {
                param.RemoveAllSources();
                foreach (var r in param.Recipients.ToList()) r.RemoveSource(param);
            }
        }
    }

    public partial class GH_Document
    {
        public bool RemoveObject(IGH_Attributes att, bool update) => RemoveObject(att.DocObject, update);
    }
}

namespace Grasshopper.Kernel.Data
{
    using System.Collections;
    using System.Collections.Generic;
    using Grasshopper.Kernel.Types;

    /// <summary>A parameter's volatile data read without knowing its type: a branch by index.</summary>
    public partial interface IGH_Structure
    {
        IList get_Branch(int index);
    }

    public partial class GH_Structure<T>
    {
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);
    }
}
