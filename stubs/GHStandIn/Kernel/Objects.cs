// Stand-in for Grasshopper.Kernel document objects (Grasshopper SDK): names, runtime messages, menus, archive.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    [Flags]
    public enum GH_Exposure
    {
        /// <summary>
        /// This stub has no senary or septenary members, which Grasshopper's GH_Exposure has
        /// between quinary and obscure.
        /// </summary>
        hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, obscure = 65536
    }

    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_IconDisplayMode { application, icon, name }
    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }

    public partial interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        bool MutableNickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; set; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        bool Obsolete { get; }
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void CreateAttributes();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
        event EventHandler<GH_ObjectChangedEventArgs> ObjectChanged;
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ComputeData();
        void ClearData();
    }

    public partial class GH_InstanceDescription
    {
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public abstract partial class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document m_document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        protected GH_DocumentObject(GH_InstanceDescription tag)
            : this(tag.Name, tag.NickName, tag.Description, tag.Category, tag.SubCategory) { }

        public string Name { get; set; }
        public virtual string NickName { get; set; }
        public bool MutableNickName { get; set; } = true;
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        public GH_IconDisplayMode IconDisplayMode { get; set; } = GH_IconDisplayMode.application;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public IGH_Attributes Attributes
        {
            get { if (m_attributes == null) CreateAttributes(); return m_attributes; }
            set { m_attributes = value; }
        }

        public virtual void CreateAttributes() { m_attributes = new Attributes.GH_ObjectAttributes(this); }

        public virtual GH_Document OnPingDocument() => m_document;
        public void OnDisplayExpired(bool redraw)
        {
            if (redraw) Instances.RedrawCanvas();
        }
        /// <summary>The stand-in keeps no undo stack: the event gets an id and nothing is stored.</summary>
        public Guid RecordUndoEvent(string name) => Guid.NewGuid();
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void ExpireSolution(bool recompute)
        {
            OnPingDocument()?.ExpireObject(this, recompute);
        }

        public event EventHandler<GH_ObjectChangedEventArgs> ObjectChanged;
        protected void OnObjectChanged() => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs());

        #region Menus
        /// <summary>Fills the object's right-click menu: the base items, then the object's own.</summary>
        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            // Only a nickname item and a separator come before the object's own items; Grasshopper
            // adds further standard items to an object's menu.
            Menu_AppendItem(menu, NickName, null, false);
            Menu_AppendSeparator(menu);
            AppendAdditionalMenuItems(menu);
            return true;
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, null, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked) => Menu_AppendItem(menu, text, click, null, enabled, @checked);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon) => Menu_AppendItem(menu, text, click, icon, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, object tag)
        {
            var item = Menu_AppendItem(menu, text, click, icon, true, false);
            item.Tag = tag;
            return item;
        }
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text, icon) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu?.Items.Add(item);
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var separator = new ToolStripSeparator();
            menu?.Items.Add(separator);
            return separator;
        }
        #endregion

        #region Archive
        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetGuid("InstanceGuid", InstanceGuid);
            return true;
        }

        /// <summary>
        /// Only NickName is restored here; Name and InstanceGuid are written but not read back, so
        /// an object keeps the fresh InstanceGuid it was created with. Grasshopper restores the
        /// InstanceGuid on read.
        /// </summary>
        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            return true;
        }
        #endregion

        public override string ToString() => $"{Name} ({NickName})";
    }

    public partial class GH_ObjectChangedEventArgs : EventArgs
    {
    }

    public abstract partial class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
        protected GH_ActiveObject(GH_InstanceDescription tag) : base(tag) { }

        public bool Locked { get; set; }
        public bool Hidden { get; set; }
        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
        /// <summary>True between ExpireSolution and the next ComputeData.</summary>
        public bool Expired { get; internal set; } = true;

        public GH_RuntimeMessageLevel RuntimeMessageLevel => m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.Key);
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }
        public virtual void ClearRuntimeMessages() => m_messages.Clear();
        public abstract void ComputeData();
        public virtual void ClearData() { }
    }
}
