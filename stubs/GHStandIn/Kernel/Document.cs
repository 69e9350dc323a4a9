// Stand-in for Grasshopper's document, component server and plug-in loading types (Grasshopper SDK).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string Version => string.Empty;
    }

    public abstract partial class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public enum GH_SolutionState { Idle, Process }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    /// <summary>
    /// Holds the objects on the canvas and solves them: each solution computes every expired object,
    /// upstream first.
    /// </summary>
    public partial class GH_Document
    {
        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly List<KeyValuePair<DateTime, GH_ScheduleDelegate>> m_schedule = new List<KeyValuePair<DateTime, GH_ScheduleDelegate>>();

        public List<IGH_DocumentObject> Objects => m_objects.ToList();
        public int ObjectCount => m_objects.Count;
        public GH_SolutionState SolutionState { get; private set; } = GH_SolutionState.Idle;

        public event EventHandler SolutionEnd;

        /// <summary>The host takes no keyboard input, so Escape is never held down.</summary>
        public static bool IsEscapeKeyDown() => false;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, m_objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || m_objects.Contains(obj)) return false;
            m_objects.Insert(Math.Min(index, m_objects.Count), obj);
            if (obj is GH_DocumentObject d) d.m_document = this;
            obj.Attributes.PerformLayout();
            obj.AddedToDocument(this);
            if (update) obj.ExpireSolution(true);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!m_objects.Remove(obj)) return false;
            if (obj is IGH_Param p) { p.RemoveAllSources(); foreach (var r in p.Recipients.ToList()) r.RemoveSource(p); }
            if (obj is IGH_Component c)
            {
                foreach (var i in c.Params.Input) i.RemoveAllSources();
                foreach (var o in c.Params.Output) foreach (var r in o.Recipients.ToList()) r.RemoveSource(o);
            }
            obj.RemovedFromDocument(this);
            if (obj is GH_DocumentObject d) d.m_document = null;
            if (update) NewSolution(false);
            return true;
        }

        public List<IGH_DocumentObject> SelectedObjects() => m_objects.Where(o => o.Attributes.Selected).ToList();

        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // A scheduled callback only runs once the host calls ProcessScheduledSolutions,
            // whereas Grasshopper itself starts the scheduled solution after the delay.
            lock (m_schedule) m_schedule.Add(new KeyValuePair<DateTime, GH_ScheduleDelegate>(DateTime.Now.AddMilliseconds(delay), callback));
        }

        /// <summary>Runs the scheduled callbacks that are due, then a new solution. Called by the host's UI loop.</summary>
        public bool ProcessScheduledSolutions()
        {
            List<KeyValuePair<DateTime, GH_ScheduleDelegate>> due;
            lock (m_schedule)
            {
                due = m_schedule.Where(s => s.Key <= DateTime.Now).ToList();
                foreach (var s in due) m_schedule.Remove(s);
            }
            if (due.Count == 0) return false;
            foreach (var s in due) s.Value?.Invoke(this);
            NewSolution(false);
            return true;
        }

        /// <summary>Marks the object and everything downstream of it as expired; recomputes when asked.</summary>
        internal void ExpireObject(IGH_DocumentObject obj, bool recompute)
        {
            ExpireDownstream(obj, new HashSet<IGH_DocumentObject>());
            if (recompute && SolutionState == GH_SolutionState.Idle) NewSolution(false);
        }

        private void ExpireDownstream(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> seen)
        {
            var top = TopLevel(obj);
            if (!seen.Add(top)) return;
            if (top is GH_ActiveObject a) a.Expired = true;
            foreach (var output in Outputs(top))
                foreach (var r in output.Recipients) ExpireDownstream(r, seen);
        }

        private static IGH_DocumentObject TopLevel(IGH_DocumentObject obj)
        {
            return (obj as IGH_ParamRecipients)?.Owner ?? obj;
        }

        private static IEnumerable<IGH_Param> Outputs(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component c) return c.Params.Output;
            if (obj is IGH_Param p) return new[] { p };
            return Enumerable.Empty<IGH_Param>();
        }

        private static IEnumerable<IGH_Param> Inputs(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component c) return c.Params.Input;
            if (obj is IGH_Param p) return new[] { p };
            return Enumerable.Empty<IGH_Param>();
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (SolutionState == GH_SolutionState.Process) return;
            if (expireAllObjects) foreach (var o in m_objects.OfType<GH_ActiveObject>()) o.Expired = true;
            SolutionState = GH_SolutionState.Process;
            try
            {
                var done = new HashSet<IGH_DocumentObject>();
                foreach (var obj in m_objects.ToList()) Solve(obj, done);
            }
            finally
            {
                SolutionState = GH_SolutionState.Idle;
            }
            SolutionEnd?.Invoke(this, EventArgs.Empty);
            Instances.RedrawCanvas();
        }

        private void Solve(IGH_DocumentObject obj, HashSet<IGH_DocumentObject> done)
        {
            if (!done.Add(obj) || !m_objects.Contains(obj)) return;
            foreach (var input in Inputs(obj))
                foreach (var source in input.Sources) Solve(TopLevel(source), done);
            if (obj is GH_ActiveObject a && a.Expired) a.ComputeData();
        }
    }

    public partial class GH_ComponentServer
    {
        private readonly Dictionary<string, string> m_shortNames = new Dictionary<string, string>();
        private readonly Dictionary<string, char> m_symbols = new Dictionary<string, char>();
        private readonly Dictionary<string, Bitmap> m_icons = new Dictionary<string, Bitmap>();

        public void AddCategoryShortName(string name, string shortname) => m_shortNames[name] = shortname;
        public void AddCategorySymbolName(string name, char symbol) => m_symbols[name] = symbol;
        public void AddCategoryIcon(string name, Bitmap icon) => m_icons[name] = icon;
        public string GetCategoryShortName(string name) => m_shortNames.TryGetValue(name, out var s) ? s : name;
        public char GetCategorySymbolName(string name) => m_symbols.TryGetValue(name, out var s) ? s : ' ';
        public Bitmap GetCategoryIcon(string name) => m_icons.TryGetValue(name, out var s) ? s : null;

        /// <summary>Every registered object proxy, by ComponentGuid.</summary>
        public List<IGH_ObjectProxy> ObjectProxies { get; } = new List<IGH_ObjectProxy>();
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        GH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; }
        Type Type { get; }
        IGH_DocumentObject CreateInstance();
    }

    public partial class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject sample)
        {
            Type = sample.GetType();
            Guid = sample.ComponentGuid;
            Exposure = sample.Exposure;
            Desc = new GH_InstanceDescription(sample.Name, sample.NickName, sample.Description, sample.Category, sample.SubCategory);
        }
        public Guid Guid { get; }
        public GH_InstanceDescription Desc { get; }
        public GH_Exposure Exposure { get; }
        public Type Type { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }
}

namespace Grasshopper
{
    using Grasshopper.GUI.Canvas;
    using Grasshopper.Kernel;

    public static partial class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static void RedrawCanvas() => ActiveCanvas?.Invalidate();
    }

    public partial class GH_DocumentServer : List<GH_Document>
    {
    }
}
