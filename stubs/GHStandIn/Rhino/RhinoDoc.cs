// Stand-in for Rhino.RhinoDoc and its view tables (RhinoCommon): one document with one active view of a fixed size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public partial class RhinoDoc
    {
        public RhinoDoc() { NamedViews = new NamedViewTable(this); }

        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ViewTable Views { get; } = new ViewTable();
        public NamedViewTable NamedViews { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public partial class ViewTable
    {
        /// <summary>The one view: a Top view of 1000 x 700 pixels.</summary>
        public RhinoView ActiveView { get; set; } = new RhinoView(new Size(1000, 700));

        public void Redraw() => ActiveView?.Redraw();
    }

    public partial class NamedViewTable : IEnumerable<ViewInfo>
    {
        private readonly RhinoDoc m_doc;
        private readonly List<ViewInfo> m_views = new List<ViewInfo>();
        internal NamedViewTable(RhinoDoc doc) { m_doc = doc; }

        public int Count => m_views.Count;
        public ViewInfo this[int index] => m_views[index];

        /// <summary>Saves the camera of the document's viewport with that Id under the name; returns its index, or -1.</summary>
        public int Add(string name, Guid viewportId)
        {
            var vp = m_doc.Views.ActiveView?.ActiveViewport;
            if (vp == null || vp.Id != viewportId) return -1;
            m_views.Add(new ViewInfo { Name = name });
            return m_views.Count - 1;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => m_views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    public partial class ViewInfo
    {
        public string Name { get; set; }
    }
}
