// Stand-in for Grasshopper.Kernel.GH_Component (Grasshopper SDK): parameters, the solution loop and data access.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public partial interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public partial class GH_ParamServerEventArgs : EventArgs
    {
        public GH_ParamServerEventArgs(GH_ParameterSide side, int index, IGH_Param parameter)
        {
            ParameterSide = side; ParameterIndex = index; Parameter = parameter;
        }
        public GH_ParameterSide ParameterSide { get; }
        public int ParameterIndex { get; }
        public IGH_Param Parameter { get; }
    }

    public partial class GH_ComponentParamServer
    {
        private readonly GH_Component m_owner;
        internal GH_ComponentParamServer(GH_Component owner) { m_owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public delegate void ParameterSourcesChangedEventHandler(object sender, GH_ParamServerEventArgs e);
        public event ParameterSourcesChangedEventHandler ParameterSourcesChanged;

        internal void OnParameterSourcesChanged(IGH_Param param)
        {
            int index = Input.IndexOf(param);
            var side = index >= 0 ? GH_ParameterSide.Input : GH_ParameterSide.Output;
            if (index < 0) index = Output.IndexOf(param);
            ParameterSourcesChanged?.Invoke(this, new GH_ParamServerEventArgs(side, index, param));
        }

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterInputParam(IGH_Param param, int index)
        {
            SetOwner(param);
            Input.Insert(Math.Min(index, Input.Count), param);
            return true;
        }
        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);
        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            SetOwner(param);
            Output.Insert(Math.Min(index, Output.Count), param);
            return true;
        }

        private void SetOwner(IGH_Param param)
        {
            if (param is IGH_ParamRecipients p) p.Owner = m_owner;
        }
    }

    public abstract partial class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        /// <summary>Whether the component draws a viewport preview (none is drawn here).</summary>
        public virtual bool IsPreviewCapable => false;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() { Attributes = new Attributes.GH_ComponentAttributes(this); }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
        }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, NickName, null, false);
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Preview", null, true, true);
            Menu_AppendItem(menu, "Enabled", (s, e) => { Locked = !Locked; ExpireSolution(true); }, true, !Locked);
            Menu_AppendSeparator(menu);
            AppendAdditionalMenuItems(menu);
            return true;
        }

        /// <summary>
        /// Collects each input, skips the solution with a warning when a required input has no data,
        /// then runs SolveInstance once per iteration (the longest item input sets the count).
        /// </summary>
        public override void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Output) p.ClearData();
            Phase = GH_SolutionPhase.Collecting;
            foreach (var p in Params.Input) p.CollectData();
            Expired = false;
            if (Locked) { Phase = GH_SolutionPhase.Blank; return; }

            foreach (var p in Params.Input)
            {
                if (!p.Optional && p.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                    Phase = GH_SolutionPhase.Failed;
                    return;
                }
            }

            int iterations = 1;
            foreach (var p in Params.Input)
                if (p.Access == GH_ParamAccess.item) iterations = Math.Max(iterations, p.VolatileDataCount);

            Phase = GH_SolutionPhase.Computing;
            BeforeSolveInstance();
            var access = new GH_DataAccess(this, iterations);
            for (int i = 0; i < iterations; i++)
            {
                access.Iteration = i;
                try
                {
                    SolveInstance(access);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                    break;
                }
            }
            AfterSolveInstance();
            Phase = GH_SolutionPhase.Computed;
        }

        public override void ClearData()
        {
            foreach (var p in Params.Input) p.ClearData();
            foreach (var p in Params.Output) p.ClearData();
        }

        #region Parameter managers
        public abstract partial class GH_ParamManager
        {
            protected readonly GH_Component m_owner;
            protected GH_ParamManager(GH_Component owner) { m_owner = owner; }
            protected abstract List<IGH_Param> List { get; }
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];

            protected int Add<P>(P param, string name, string nickname, string description, GH_ParamAccess access, object[] defaults) where P : IGH_Param
            {
                param.Name = name;
                param.NickName = nickname;
                param.Description = description;
                param.Access = access;
                if (defaults != null && defaults.Length > 0 && param.GetType().GetMethod("SetPersistentData") is var m && m != null)
                    m.Invoke(param, new object[] { defaults });
                Register(param);
                return List.Count - 1;
            }
            protected abstract void Register(IGH_Param param);

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
                => Add(param, name, nickname, description, access, null);
            public int AddParameter(IGH_Param param) { Register(param); return List.Count - 1; }

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_GenericObject(), name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_String(), name, nickname, description, access, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
                => Add(new Param_String(), name, nickname, description, access, new object[] { @default });
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Number(), name, nickname, description, access, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default)
                => Add(new Param_Number(), name, nickname, description, access, new object[] { @default });
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Integer(), name, nickname, description, access, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
                => Add(new Param_Integer(), name, nickname, description, access, new object[] { @default });
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Boolean(), name, nickname, description, access, null);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
                => Add(new Param_Boolean(), name, nickname, description, access, new object[] { @default });
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Colour(), name, nickname, description, access, null);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default)
                => Add(new Param_Colour(), name, nickname, description, access, new object[] { @default });
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Interval(), name, nickname, description, access, null);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, Interval @default)
                => Add(new Param_Interval(), name, nickname, description, access, new object[] { @default });
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Point(), name, nickname, description, access, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default)
                => Add(new Param_Point(), name, nickname, description, access, new object[] { @default });
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Vector(), name, nickname, description, access, null);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Curve(), name, nickname, description, access, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Plane(), name, nickname, description, access, null);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Geometry(), name, nickname, description, access, null);
        }

        public partial class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> List => m_owner.Params.Input;
            protected override void Register(IGH_Param param) => m_owner.Params.RegisterInputParam(param);
        }

        public partial class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner) { }
            protected override List<IGH_Param> List => m_owner.Params.Output;
            protected override void Register(IGH_Param param) => m_owner.Params.RegisterOutputParam(param);
        }
        #endregion
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_Structure tree);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_owner;
        private readonly int m_iterations;
        internal GH_DataAccess(GH_Component owner, int iterations) { m_owner = owner; m_iterations = iterations; }
        public int Iteration { get; internal set; }

        private IGH_Param Input(int index) => m_owner.Params.Input[index];
        private int InputIndex(string name)
        {
            int i = m_owner.Params.Input.FindIndex(p => p.Name == name);
            return i >= 0 ? i : m_owner.Params.Input.FindIndex(p => p.NickName == name);
        }

        private static bool Cast<T>(object goo, out T value)
        {
            value = default(T);
            if (goo == null) return false;
            if (goo is T t) { value = t; return true; }
            if (GH_Convert.TryCast(goo, typeof(T), out object v)) { value = (T)v; return true; }
            return false;
        }

        private List<IGH_Goo> Items(IGH_Param param) => param.VolatileData.AllData(false).ToList();

        public bool GetData<T>(int index, ref T destination)
        {
            var items = Items(Input(index));
            if (items.Count == 0) return false;
            var goo = items[Math.Min(Iteration, items.Count - 1)];
            if (!Cast(goo, out T value))
            {
                if (goo != null)
                    m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.TypeName} » {typeof(T).Name}");
                return false;
            }
            destination = value;
            return true;
        }
        public bool GetData<T>(string name, ref T destination) => GetData(InputIndex(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = Items(Input(index));
            if (items.Count == 0) return false;
            foreach (var goo in items)
                if (Cast(goo, out T value)) list.Add(value);
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            var data = Input(index).VolatileData;
            foreach (var path in data.Paths)
            {
                tree.EnsurePath(path);
                foreach (var item in data.get_Branch(path))
                    if (Cast(item, out T value)) tree.Append(value, path);
            }
            return true;
        }

        public bool SetData(int paramIndex, object data)
        {
            if (paramIndex < 0 || paramIndex >= m_owner.Params.Output.Count) return false;
            m_owner.Params.Output[paramIndex].AddVolatileData(new GH_Path(0), Iteration, data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= m_owner.Params.Output.Count) return false;
            var path = m_iterations > 1 ? new GH_Path(0, Iteration) : new GH_Path(0);
            m_owner.Params.Output[paramIndex].AddVolatileDataList(path, data ?? new object[0]);
            return true;
        }

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            if (paramIndex < 0 || paramIndex >= m_owner.Params.Output.Count) return false;
            foreach (var path in tree.Paths)
                m_owner.Params.Output[paramIndex].AddVolatileDataList(path, tree.get_Branch(path));
            return true;
        }

    }
}
