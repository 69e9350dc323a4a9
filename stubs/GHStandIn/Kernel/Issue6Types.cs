// Stand-in for Grasshopper's plane goo and parameter (GH_Plane, Param_Plane, AddPlaneParameter) and the
// geometric goo's ReferenceID (the id of a referenced Rhino object; Guid.Empty for geometry made in Grasshopper).
using System;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public partial class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override string TypeName => "Plane";
    }

    public partial class GH_Point { public Guid ReferenceID { get; set; } }
    public partial class GH_GeometricGoo<T> { public Guid ReferenceID { get; set; } }
    public partial class GH_GeometryGoo { public Guid ReferenceID { get; set; } }
}

namespace Grasshopper.Kernel.Parameters
{
    using Grasshopper.Kernel.Types;

    public partial class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("4f8984c4-7c7a-4d69-b0a2-183cbb330d20");
    }
}

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        public abstract partial class GH_ParamManager
        {
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Plane(), name, nickname, description, access, null);
        }
    }
}
