// Host example: stands in for Grasshopper's part of loading a .gha, placing a component, wiring, solving and menus.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GHHost
{
    /// <summary>Loads a plug-in as Grasshopper does and runs its components in one document.</summary>
    public class Host
    {
        public GH_Document Document { get; } = new GH_Document();
        public GH_Canvas Canvas { get; }
        public GH_AssemblyInfo Info { get; private set; }
        public List<string> LoadReport { get; } = new List<string>();

        public Host()
        {
            Rhino.RhinoApp.SetUiThread();
            Canvas = new GH_Canvas { Width = 800, Height = 600, Document = Document };
            Instances.ActiveCanvas = Canvas;
            if (!Instances.DocumentServer.Contains(Document)) Instances.DocumentServer.Add(Document);
        }

        /// <summary>Loads the .gha: PriorityLoad, GH_AssemblyInfo, then every component with a public parameterless constructor.</summary>
        public void Load(string path)
        {
            var asm = Assembly.LoadFrom(Path.GetFullPath(path));
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            // The result of PriorityLoad is only written to LoadReport, and loading goes on
            // whatever it returns. Grasshopper itself stops loading an assembly whose priority
            // loader returns Abort.
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var result = ((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad();
                LoadReport.Add($"PriorityLoad {t.Name}: {result}");
            }
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract);
            if (infoType != null) Info = (GH_AssemblyInfo)Activator.CreateInstance(infoType);

            var seen = new HashSet<Guid>(Instances.ComponentServer.ObjectProxies.Select(p => p.Guid));
            // Only public, non-abstract GH_Component types with a parameterless constructor are
            // registered here. Grasshopper also registers the other document objects a plug-in
            // defines, such as its own parameter types, so those cannot be found or placed through
            // this host.
            foreach (var t in types.Where(t => t.IsPublic && !t.IsAbstract && typeof(GH_Component).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
            {
                GH_Component sample;
                try { sample = (GH_Component)Activator.CreateInstance(t); }
                catch (Exception ex) { LoadReport.Add($"Failed to create {t.FullName}: {(ex.InnerException ?? ex).Message}"); continue; }
                if (!seen.Add(sample.ComponentGuid))
                {
                    LoadReport.Add($"Duplicate ComponentGuid {sample.ComponentGuid}: {t.FullName} not loaded");
                    continue;
                }
                Instances.ComponentServer.ObjectProxies.Add(new GH_ObjectProxy(sample));
            }
        }

        public IGH_ObjectProxy Find(string name)
        {
            // A hidden (obsolete) component sharing a name is not on the toolbar: the shown one comes first.
            var proxies = Instances.ComponentServer.ObjectProxies.OrderBy(p => p.Exposure == GH_Exposure.hidden).ToList();
            return proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? proxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, name, StringComparison.OrdinalIgnoreCase))
                ?? proxies.FirstOrDefault(p => string.Equals(p.Type.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Places a new instance of the named component in the document, next to the ones already there.</summary>
        public GH_Component Place(string name, bool solve = false)
        {
            var proxy = Find(name) ?? throw new ArgumentException($"No component named '{name}'");
            var comp = (GH_Component)proxy.CreateInstance();
            comp.Attributes.Pivot = new PointF(60 + 200 * (Document.ObjectCount % 3), 60 + 160 * (Document.ObjectCount / 3));
            Document.AddObject(comp, solve);
            return comp;
        }

        public static IGH_Param Input(GH_Component comp, string name)
        {
            var p = comp.Params.Input.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
                 ?? comp.Params.Input.FirstOrDefault(i => string.Equals(i.NickName, name, StringComparison.OrdinalIgnoreCase));
            if (p == null && int.TryParse(name, out int index) && index >= 0 && index < comp.Params.Input.Count) p = comp.Params.Input[index];
            return p ?? throw new ArgumentException($"{comp.Name} has no input '{name}'");
        }

        /// <summary>
        /// Sets an input's own data, as typed into it: each value is text (the parameter converts it), a point
        /// "x,y,z", or plain geometry "line:x,y,z;x,y,z", "polyline:p;p;...", "box:min;max", "mesh:v;v;...|a,b,c;...".
        /// A path "{0;1}" before "=" in the value puts it in that branch.
        /// </summary>
        public static void SetInput(GH_Component comp, string name, params string[] values)
        {
            var param = Input(comp, name);
            var persistent = param.GetType().GetProperty("PersistentData")?.GetValue(param);
            if (persistent == null) throw new ArgumentException($"Input '{name}' holds no data of its own");
            persistent.GetType().GetMethod("Clear").Invoke(persistent, null);
            var append = persistent.GetType().GetMethod("Append", new[] { param.Type, typeof(GH_Path) });
            var convert = param.GetType().GetMethod("Convert");
            foreach (var raw in values)
            {
                var path = new GH_Path(0);
                string text = raw;
                if (text.StartsWith("{") && text.IndexOf("}=", StringComparison.Ordinal) > 0)
                {
                    int end = text.IndexOf("}=", StringComparison.Ordinal);
                    path = new GH_Path(text.Substring(1, end - 1).Split(';').Select(int.Parse).ToArray());
                    text = text.Substring(end + 2);
                }
                var goo = (IGH_Goo)convert.Invoke(param, new[] { ParseValue(text) });
                if (goo == null) throw new ArgumentException($"'{text}' can't be converted for input '{name}' ({param.TypeName})");
                append.Invoke(persistent, new object[] { goo, path });
            }
            param.ExpireSolution(false);
        }

        public static object ParseValue(string text)
        {
            int colon = text.IndexOf(':');
            string kind = colon > 0 ? text.Substring(0, colon).ToLowerInvariant() : string.Empty;
            string body = colon > 0 ? text.Substring(colon + 1) : text;
            List<Point3d> Points(string s) => s.Split(';').Select(p => Point3d.TryParse(p, out Point3d pt) ? pt : throw new FormatException($"Bad point '{p}'")).ToList();
            switch (kind)
            {
                case "line": { var p = Points(body); return new LineCurve(p[0], p[1]); }
                case "polyline": return new PolylineCurve(Points(body));
                case "box":
                    {
                        // box:corners[|origin;x-axis;y-axis]: the corners' box, measured in the plane when one is given
                        var parts = body.Split('|');
                        var b = new BoundingBox(Points(parts[0]));
                        var pl = parts.Length > 1 ? Points(parts[1]) : null;
                        var plane = pl == null ? Plane.WorldXY : new Plane(pl[0], pl[1] - Point3d.Origin, pl[2] - Point3d.Origin);
                        return Brep.CreateFromBox(new Box(plane, new Interval(b.Min.X, b.Max.X), new Interval(b.Min.Y, b.Max.Y), new Interval(b.Min.Z, b.Max.Z)));
                    }
                case "circle": { var parts = body.Split('|'); return new ArcCurve(new Circle(Points(parts[0])[0], double.Parse(parts[1], CultureInfo.InvariantCulture))); }
                case "mesh":
                    {
                        var parts = body.Split('|');
                        var mesh = new Mesh();
                        mesh.Vertices.AddVertices(Points(parts[0]));
                        if (parts.Length > 1)
                            foreach (var f in parts[1].Split(';'))
                            {
                                var ix = f.Split(',').Select(int.Parse).ToArray();
                                if (ix.Length == 3) mesh.Faces.AddFace(ix[0], ix[1], ix[2]); else mesh.Faces.AddFace(ix[0], ix[1], ix[2], ix[3]);
                            }
                        return mesh;
                    }
            }
            return text;
        }

        /// <summary>Wires a new value list into the input; the component may fill it when it solves.</summary>
        public GH_ValueList WireValueList(GH_Component comp, string input, params string[] items)
        {
            var list = new GH_ValueList();
            if (items.Length > 0)
            {
                list.ListItems.Clear();
                foreach (var item in items)
                {
                    int eq = item.IndexOf('=');
                    list.ListItems.Add(eq > 0 ? new GH_ValueListItem(item.Substring(0, eq), item.Substring(eq + 1)) : new GH_ValueListItem(item, "\"" + item + "\""));
                }
                list.SelectItem(0);
            }
            list.Attributes.Pivot = new PointF(comp.Attributes.Pivot.X - 160, comp.Attributes.Pivot.Y);
            Document.AddObject(list, false);
            Input(comp, input).AddSource(list);
            return list;
        }

        /// <summary>Places a number slider beside the component and wires it into the input (none: left unwired).</summary>
        public GH_NumberSlider WireSlider(GH_Component comp, string input, decimal value, decimal min, decimal max)
        {
            var slider = new GH_NumberSlider();
            slider.Slider.Minimum = min;
            slider.Slider.Maximum = max;
            slider.SetSliderValue(value);
            slider.Attributes.Pivot = new PointF(comp.Attributes.Pivot.X - 160, comp.Attributes.Pivot.Y + 30);
            Document.AddObject(slider, false);
            if (input != null) Input(comp, input).AddSource(slider);
            return slider;
        }

        /// <summary>
        /// Wires a new floating Data parameter holding the values into the input, as a panel would;
        /// when the host wired one there before, sets its values instead.
        /// </summary>
        public Param_GenericObject WireData(GH_Component comp, string input, params string[] values)
        {
            var target = Input(comp, input);
            var data = target.Sources.OfType<Param_GenericObject>().FirstOrDefault(p => p.NickName == "HostData");
            if (data == null)
            {
                data = new Param_GenericObject { NickName = "HostData" };
                data.Attributes.Pivot = new PointF(comp.Attributes.Pivot.X - 160, comp.Attributes.Pivot.Y + 30 * comp.Params.Input.IndexOf(target));
                Document.AddObject(data, false);
                target.AddSource(data);
            }
            data.SetPersistentData(values.Cast<object>().ToArray());
            data.ExpireSolution(false);
            return data;
        }

        public void Solve() => Document.NewSolution(false);

        /// <summary>Finds a right-click menu item by its text (at any depth) and clicks it.</summary>
        public static bool RunMenu(IGH_DocumentObject obj, string text)
        {
            var menu = new ContextMenuStrip();
            obj.AppendMenuItems(menu);
            var item = FindItem(menu.Items, text);
            if (item == null) return false;
            item.PerformClick();
            return true;
        }

        public static List<string> MenuTexts(IGH_DocumentObject obj)
        {
            var menu = new ContextMenuStrip();
            obj.AppendMenuItems(menu);
            var texts = new List<string>();
            void Walk(ToolStripItemCollection items, string indent)
            {
                foreach (ToolStripItem i in items)
                {
                    if (i is ToolStripSeparator) continue;
                    texts.Add(indent + i.Text + (i is ToolStripMenuItem m && m.Checked ? " [x]" : ""));
                    if (i is ToolStripMenuItem mi) Walk(mi.DropDownItems, indent + "  ");
                }
            }
            Walk(menu.Items, "");
            return texts;
        }

        private static ToolStripItem FindItem(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripItem i in items)
            {
                if (string.Equals(i.Text?.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
                if (i is ToolStripMenuItem m && FindItem(m.DropDownItems, text) is ToolStripItem found) return found;
            }
            return null;
        }

        /// <summary>Keeps the UI thread alive: pumps messages, UI-thread work and scheduled solutions.</summary>
        public void Pump(double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            do
            {
                Application.DoEvents();
                Rhino.RhinoApp.ProcessUiQueue();
                Document.ProcessScheduledSolutions();
                System.Threading.Thread.Sleep(20);
            } while (DateTime.Now < end);
        }

        /// <summary>
        /// Closes each open form (a dialog, a message box, a viewer) once it has been open for the given time,
        /// reporting its title: under the host a modal dialog would otherwise wait forever. Dispose the timer to stop.
        /// </summary>
        public static Timer CloseDialogsAfter(double seconds, Action<string> closed)
        {
            var opened = new Dictionary<Form, DateTime>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!opened.ContainsKey(form)) opened[form] = DateTime.Now;
                    else if ((DateTime.Now - opened[form]).TotalSeconds >= seconds)
                    {
                        opened.Remove(form);
                        closed?.Invoke(form.Text);
                        form.Close();
                    }
                }
            };
            timer.Start();
            return timer;
        }

        private static IEnumerable<Control> OpenControls()
        {
            IEnumerable<Control> Walk(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Walk));
            return Application.OpenForms.Cast<Form>().ToList().SelectMany(Walk);
        }

        /// <summary>Selects a row of the list view in an open form, as a click on it does.</summary>
        public static bool SelectFormRow(int row)
        {
            var list = OpenControls().OfType<ListView>().FirstOrDefault(l => row >= 0 && row < l.Items.Count);
            if (list == null) return false;
            list.Items[row].Selected = true;
            return true;
        }

        /// <summary>Clicks the button with that text in an open form.</summary>
        public static bool ClickFormButton(string text)
        {
            var button = OpenControls().OfType<Button>().FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
            button?.PerformClick();
            return button != null;
        }

        /// <summary>Saves the component's settings (Write) to a text archive.</summary>
        public static string Save(IGH_DocumentObject obj)
        {
            var chunk = new GH_Chunk("Object");
            obj.Write(chunk);
            return chunk.Serialize();
        }

        /// <summary>Loads a text archive into the component (Read).</summary>
        public static void Load(IGH_DocumentObject obj, string archive)
        {
            obj.Read(GH_Chunk.Deserialize(archive));
        }

        public PointF ClickPoint(IGH_DocumentObject obj, string spec)
        {
            obj.Attributes.PerformLayout();
            var b = obj.Attributes.Bounds;
            if (spec == "center" || string.IsNullOrEmpty(spec)) return new PointF(b.X + b.Width / 2, b.Y + b.Height / 2);
            if (spec == "bottom") return new PointF(b.X + b.Width / 2, b.Bottom - 8);
            var xy = spec.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new PointF(b.X + xy[0], b.Y + xy[1]);
        }

        public void RenderCanvas(string file)
        {
            using (var bmp = Canvas.RenderToBitmap()) bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }

        #region Printing
        public static string Describe(IGH_Goo goo)
        {
            if (goo == null) return "<null>";
            object v = goo.ScriptVariable();
            switch (v)
            {
                case Color c: return GH_Convert.Format(c);
                case GeometryBase g:
                    return $"{goo.TypeName} [{v.GetType().Name}] box {g.GetBoundingBox(true)}";
                default: return goo.ToString();
            }
        }

        public static string Format(IGH_ActiveObject obj)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"== {obj.Name} ({obj.NickName})" + (obj is IGH_Component c0 && !string.IsNullOrEmpty(c0.Message) ? $"  Message: {c0.Message}" : ""));
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in obj.RuntimeMessages(level)) sb.AppendLine($"  {level}: {m}");
            if (obj is IGH_Param floating)
            {
                string Name(IGH_Param p) => (p.GetType().GetProperty("Owner")?.GetValue(p) is IGH_DocumentObject o ? o.NickName + "." : "") + p.NickName;
                if (floating.SourceCount > 0) sb.AppendLine($"  from: {string.Join(", ", floating.Sources.Select(Name))}");
                if (floating.Recipients.Count > 0) sb.AppendLine($"  to: {string.Join(", ", floating.Recipients.Select(Name))}");
            }
            if (obj is GH_ValueList list)
                foreach (var item in list.ListItems) sb.AppendLine($"  item {item.Name} = {item.Expression}{(item.Selected ? " (selected)" : "")}");
            if (obj is GH_NumberSlider slider)
                sb.AppendLine($"  value {slider.Slider.Value} ({slider.Slider.Minimum} to {slider.Slider.Maximum})");
            if (obj is IGH_Component comp)
            {
                foreach (var output in comp.Params.Output)
                {
                    var data = output.VolatileData;
                    sb.AppendLine($"  [{output.Name}] {data.DataCount} item(s)");
                    foreach (var path in data.Paths)
                    {
                        var branch = data.get_Branch(path);
                        for (int i = 0; i < branch.Count; i++)
                            sb.AppendLine($"    {path}[{i}] {Describe(branch[i] as IGH_Goo)}");
                    }
                }
            }
            return sb.ToString();
        }
        #endregion
    }
}
