// Stand-in for Grasshopper.Kernel parameters (Grasshopper SDK): wiring between objects and data collection.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        string TypeName { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void AddSource(IGH_Param source, int index);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void CollectData();
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list);
    }

    public abstract partial class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamRecipients where T : class, IGH_Goo
    {
        protected GH_Structure<IGH_Goo> m_data = new GH_Structure<IGH_Goo>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        internal readonly List<IGH_Param> m_recipients = new List<IGH_Param>();

        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) { Access = access; }
        protected GH_Param(GH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(GH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { Access = access; }

        /// <summary>The component that holds this parameter; null for a floating one.</summary>
        public GH_Component Owner { get; internal set; }
        List<IGH_Param> IGH_ParamRecipients.RecipientList => m_recipients;
        GH_Component IGH_ParamRecipients.Owner { get => Owner; set => Owner = value; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public Type Type => typeof(T);
        public virtual string TypeName => typeof(T).IsAbstract || typeof(T).IsInterface ? "Data" : ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName;
        public IList<IGH_Param> Sources => m_sources.AsReadOnly();
        public IList<IGH_Param> Recipients => m_recipients.AsReadOnly();
        public int SourceCount => m_sources.Count;
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override GH_Document OnPingDocument() => Owner != null ? Owner.OnPingDocument() : base.OnPingDocument();

        #region Wiring
        public void AddSource(IGH_Param source) => AddSource(source, m_sources.Count);
        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || m_sources.Contains(source)) return;
            m_sources.Insert(Math.Min(index, m_sources.Count), source);
            (source as IGH_ParamRecipients)?.RecipientList.Add(this);
            SourcesChanged();
        }
        public void RemoveSource(IGH_Param source)
        {
            if (!m_sources.Remove(source)) return;
            (source as IGH_ParamRecipients)?.RecipientList.Remove(this);
            SourcesChanged();
        }
        public void RemoveAllSources()
        {
            if (m_sources.Count == 0) return;
            foreach (var s in m_sources) (s as IGH_ParamRecipients)?.RecipientList.Remove(this);
            m_sources.Clear();
            SourcesChanged();
        }
        private void SourcesChanged()
        {
            Owner?.Params.OnParameterSourcesChanged(this);
            ExpireSolution(false);
            OnObjectChanged();
        }
        #endregion

        #region Data
        public override void ClearData() => m_data = new GH_Structure<IGH_Goo>();

        /// <summary>
        /// Fills the volatile data from the sources, or from the parameter's own data when it has none,
        /// converting every item to this parameter's type.
        /// </summary>
        public virtual void CollectData()
        {
            // Collection here only copies and converts items; Grasshopper's CollectData also
            // applies the parameter's data mapping (flatten or graft), reverse and simplify, which
            // this stub does not have.
            ClearData();
            ClearRuntimeMessages();
            if (m_sources.Count > 0)
            {
                foreach (var source in m_sources)
                {
                    var structure = source.VolatileData;
                    foreach (var path in structure.Paths)
                        foreach (var item in structure.get_Branch(path))
                            AddConverted(path, item);
                }
            }
            else
            {
                CollectVolatileData_Custom();
            }
        }

        /// <summary>Data that a parameter without sources produces itself (persistent data, a slider's value...).</summary>
        protected virtual void CollectVolatileData_Custom() { }

        protected void AddConverted(GH_Path path, object item)
        {
            if (item == null) { m_data.Append(null, path); return; }
            var converted = Convert(item);
            if (converted == null)
            {
                string from = item is IGH_Goo g ? g.TypeName : item.GetType().Name;
                string message = $"Data conversion failed from {from} to {TypeName}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
                Owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{NickName}: {message}");
                return;
            }
            m_data.Append(converted, path);
        }

        /// <summary>Converts any value to this parameter's goo type; null when no cast exists.</summary>
        public virtual IGH_Goo Convert(object item)
        {
            if (item is T t) return t;
            if (typeof(T).IsAbstract || typeof(T).IsInterface)
            {
                var goo = GH_Convert.ToGoo(item is IGH_Goo g ? g.ScriptVariable() : item);
                return goo is T ? goo : (item as IGH_Goo) ?? goo;
            }
            return GH_Convert.TryCast(item, typeof(T), out object v) ? (IGH_Goo)v : null;
        }

        /// <summary>Sets the item at that index of the branch (a second call for the same index replaces it).</summary>
        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var branch = m_data.EnsurePath(path);
            while (branch.Count <= index) branch.Add(null);
            branch[index] = ToOwnGoo(data);
        }
        public void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list)
        {
            m_data.EnsurePath(path);
            foreach (var item in list) m_data.Append(ToOwnGoo(item), path);
        }
        private IGH_Goo ToOwnGoo(object data)
        {
            var goo = data as IGH_Goo ?? GH_Convert.ToGoo(data);
            return goo == null ? null : Convert(goo) ?? goo;
        }

        /// <summary>A floating parameter collects its data when the document solves it.</summary>
        public override void ComputeData()
        {
            CollectData();
            Phase = GH_SolutionPhase.Computed;
            Expired = false;
        }
        #endregion
    }

    /// <summary>Gives the stand-in access to the list that Recipients reads and to the owning component.</summary>
    internal interface IGH_ParamRecipients
    {
        List<IGH_Param> RecipientList { get; }
        GH_Component Owner { get; set; }
    }

    public abstract partial class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item) { }
        protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }

        /// <summary>Values typed into the parameter (or set by the host), used when it has no sources.</summary>
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values)
            {
                var goo = Convert(v);
                if (goo is T t) PersistentData.Append(t, new GH_Path(0));
            }
        }

        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in PersistentData.Paths)
            {
                m_data.EnsurePath(path);
                foreach (var item in PersistentData[path]) AddConverted(path, item);
            }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    using Grasshopper.Kernel.Types;

    public partial class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data", "Data", "Contains a collection of generic data", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("8ec86459-bf01-4409-baee-174d0d2b13d0");
    }

    public partial class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }

    public partial class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
    }

    public partial class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("2e3ab970-8545-46bb-836c-1c11e5610bce");
    }

    public partial class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }

    public partial class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of RGB colours", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("203a91c3-287a-43b6-a9c5-ebb96240a650");
    }

    public partial class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Contains a collection of numeric domains", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("15b7afe5-d0d0-43e1-b894-34fcfe3be384");
    }

    public partial class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("fbac3e32-f100-4292-8692-77240a42fd1a");
    }

    public partial class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("16ef3e75-e315-4899-b531-d3166b42dac9");
    }

    public partial class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5");
    }

    public partial class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of three-dimensional axis-systems", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("4f8984c4-7c7a-4d69-b0a2-183cbb330d20");
    }

    public partial class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278");
        public override IGH_Goo Convert(object item)
        {
            if (item is IGH_GeometricGoo g) return g;
            var goo = new GH_GeometryGoo();
            return goo.CastFrom(item) ? goo : null;
        }
    }
}
