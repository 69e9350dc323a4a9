// Host example: the command line of the stand-in Grasshopper host (syntax in the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;

namespace GHHost
{
    public static class Program
    {
        private const string Usage =
@"GHHost [--plugin FILE.gha] list
GHHost [--plugin FILE.gha] run NAME [steps...]
  steps run in order; the component solves (and prints) before the first step that needs results and at the end:
  --in INPUT=VALUE        set an input's own data (repeat for a list; VALUE may be {0;1}=value for a tree branch,
                          a point x,y,z, or line:p;p  polyline:p;p;...  box:min;max[|o;x;y]  circle:c|r  mesh:v;v;...|a,b,c[,d];...)
  --valuelist INPUT[=a,b] wire a new value list (items given, or filled by the component) into INPUT
  --select INPUT=ITEM     select the item (by name or index) in the value list wired to INPUT
  --slider INPUT=V[,MIN,MAX]  wire a new number slider into INPUT
  --namedslider NAME=V[,MIN,MAX]  place a number slider nicknamed NAME, wired to nothing
  --place NAME            place another component (selected), e.g. for components that act on a selection
  --target NAME           send the steps after it to the component NAME (placed now unless already there)
  --wire INPUT=FROM       wire the source of input FROM (e.g. a value list) into INPUT too
  --set INPUT=VALUE       set an input's own data on the component placed last with --place
  --connect OUTPUT=INPUT  wire that placed component's OUTPUT into INPUT
  --solve                 solve now and print
  --menu TEXT             click the right-click menu item with that text, then solve and print
  --menus                 print the right-click menu
  --feed INPUT=a,b        wire a Data parameter holding these values into INPUT, as a panel would (again: new values)
  --click X,Y|center|bottom  mouse down and up at that point of the component's attributes (bottom: its button row)
  --dblclick X,Y|center   double-click there
  --close-dialogs SECONDS from now on, close each dialog or window open that long, printing its title
  --form-select N         select row N of the list in an open window
  --form-click TEXT       click the button with that text in an open window, then solve and print
  --clipboard             print the clipboard's text
  --wait SECONDS          keep the UI thread alive so scheduled solutions and background work settle, then print
  --render FILE.png       render the canvas with its objects to a PNG
  --viewshot FILE.png     save what Rhino's active view shows (grid and display conduits) to a PNG; list named views
  --save FILE             save the component's settings (Write)
  --load FILE             load settings (Read) into the component (use before the first solve)";

        [STAThread]
        public static int Main(string[] args)
        {
            var list = args.ToList();
            string plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalneTix.gha");
            int pluginArg = list.IndexOf("--plugin");
            if (pluginArg >= 0) { plugin = list[pluginArg + 1]; list.RemoveRange(pluginArg, 2); }
            if (list.Count == 0) { Console.WriteLine(Usage); return 2; }

            var host = new Host();
            host.Load(plugin);
            foreach (var line in host.LoadReport) Console.WriteLine(line);

            try
            {
                switch (list[0])
                {
                    case "list": PrintList(host); return 0;
                    case "run" when list.Count > 1: return Run(host, list[1], list.Skip(2).ToList());
                    default: Console.WriteLine(Usage); return 2;
                }
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Thrown by Process.Start of a link, which this Mono can't open.
                Console.WriteLine($"Error: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                return 1;
            }
        }

        private static void PrintList(Host host)
        {
            if (host.Info != null) Console.WriteLine($"{host.Info.Name} {host.Info.Version} ({host.Info.Id}): {host.Info.Description}");
            var server = Instances.ComponentServer;
            foreach (var tab in server.ObjectProxies.GroupBy(p => p.Desc.Category).OrderBy(g => g.Key))
            {
                Console.WriteLine($"Tab {tab.Key} [{server.GetCategoryShortName(tab.Key)}] symbol '{server.GetCategorySymbolName(tab.Key)}' icon {(server.GetCategoryIcon(tab.Key) != null ? "yes" : "no")}");
                foreach (var sub in tab.GroupBy(p => p.Desc.SubCategory).OrderBy(g => g.Key))
                {
                    Console.WriteLine("  " + sub.Key);
                    foreach (var p in sub.OrderBy(p => p.Desc.Name))
                        Console.WriteLine($"    {p.Desc.Name} ({p.Desc.NickName}){(p.Exposure == GH_Exposure.hidden ? " [hidden]" : "")}");
                }
            }
        }

        /// <summary>
        /// Runs a click or menu handler; an exception it throws is printed, as Grasshopper reports one from
        /// an object's handler, and the run goes on.
        /// </summary>
        private static void Report(Action action)
        {
            try { action(); }
            catch (Exception ex) when (!(ex is ArgumentException)) { Console.WriteLine($"-- exception: {ex.GetType().Name}: {ex.Message}"); }
        }

        private static int Run(Host host, string name, List<string> steps)
        {
            var comp = host.Place(name);
            var main = comp;
            GH_Component placed = null;
            bool solved = false;
            void SolveAndPrint()
            {
                host.Solve();
                solved = true;
                foreach (var obj in Others()) Console.Write(Host.Format(obj));
                if (host.Document.Objects.Contains(main)) Console.Write(Host.Format(main));
            }
            void EnsureSolved() { if (!solved) SolveAndPrint(); }
            IEnumerable<IGH_ActiveObject> Others() => host.Document.Objects.OfType<IGH_ActiveObject>()
                .Where(o => o != main && (o is IGH_Component || o is IGH_Param));

            var pendingIn = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            void FlushInputs()
            {
                foreach (var kv in pendingIn) Host.SetInput(comp, kv.Key, kv.Value.ToArray());
                pendingIn.Clear();
            }

            for (int i = 0; i < steps.Count; i++)
            {
                string step = steps[i];
                string arg = i + 1 < steps.Count ? steps[i + 1] : null;
                string key = null, value = null;
                if (arg != null && arg.Contains("=")) { key = arg.Substring(0, arg.IndexOf('=')); value = arg.Substring(arg.IndexOf('=') + 1); }
                switch (step)
                {
                    case "--in":
                        if (key == null) throw new ArgumentException("--in needs INPUT=VALUE");
                        if (solved && !pendingIn.ContainsKey(key)) solved = false;
                        if (!pendingIn.TryGetValue(key, out var values)) pendingIn[key] = values = new List<string>();
                        values.Add(value);
                        i++;
                        break;
                    case "--valuelist":
                        FlushInputs();
                        host.WireValueList(comp, key ?? arg, value == null ? new string[0] : value.Split(','));
                        solved = false;
                        i++;
                        break;
                    case "--select":
                        {
                            FlushInputs();
                            var vl = Host.Input(comp, key).Sources.OfType<Grasshopper.Kernel.Special.GH_ValueList>().FirstOrDefault()
                                     ?? throw new ArgumentException($"No value list wired to {key}");
                            int index = int.TryParse(value, out int n) ? n : vl.ListItems.FindIndex(it => string.Equals(it.Name, value, StringComparison.OrdinalIgnoreCase));
                            if (index < 0) throw new ArgumentException($"The value list has no item '{value}'");
                            vl.SelectItem(index);
                            vl.ExpireSolution(false);
                            solved = false;
                            i++;
                            break;
                        }
                    case "--slider":
                    case "--namedslider":
                        {
                            FlushInputs();
                            var n = value.Split(',').Select(s => decimal.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                            var slider = host.WireSlider(comp, step == "--slider" ? key : null, n[0], n.Length > 1 ? n[1] : Math.Min(0, n[0]), n.Length > 2 ? n[2] : Math.Max(100, n[0]));
                            if (step == "--namedslider") slider.NickName = key;
                            i++;
                            break;
                        }
                    case "--feed":
                        FlushInputs();
                        host.WireData(comp, key, value.Split(','));
                        solved = false;
                        i++;
                        break;
                    case "--close-dialogs":
                        Host.CloseDialogsAfter(double.Parse(arg, CultureInfo.InvariantCulture), title => Console.WriteLine($"-- closed window \"{title}\""));
                        i++;
                        break;
                    case "--form-select":
                        if (!Host.SelectFormRow(int.Parse(arg))) throw new ArgumentException($"No open window has a list row {arg}");
                        i++;
                        break;
                    case "--form-click":
                        Console.WriteLine($"-- window button \"{arg}\"");
                        if (!Host.ClickFormButton(arg)) throw new ArgumentException($"No open window has a button '{arg}'");
                        host.Pump(0.2);
                        SolveAndPrint();
                        i++;
                        break;
                    case "--clipboard":
                        Console.WriteLine("-- clipboard: " + System.Windows.Forms.Clipboard.GetText().Replace("\r", "").Replace("\n", "\\n"));
                        break;
                    case "--place":
                        {
                            placed = host.Place(arg);
                            placed.Attributes.Selected = true;
                            i++;
                            break;
                        }
                    case "--set":
                        Host.SetInput(placed ?? throw new ArgumentException("--set needs a component placed with --place"), key, value);
                        solved = false;
                        i++;
                        break;
                    case "--connect":
                        {
                            FlushInputs();
                            var output = placed?.Params.Output.FirstOrDefault(o => string.Equals(o.Name, key, StringComparison.OrdinalIgnoreCase) || string.Equals(o.NickName, key, StringComparison.OrdinalIgnoreCase))
                                         ?? throw new ArgumentException($"No placed component with output '{key}'");
                            Host.Input(comp, value).AddSource(output);
                            solved = false;
                            i++;
                            break;
                        }
                    case "--target":
                        FlushInputs();
                        comp = host.Document.Objects.OfType<GH_Component>().FirstOrDefault(o => host.Find(arg)?.Guid == o.ComponentGuid) ?? host.Place(arg);
                        i++;
                        break;
                    case "--wire":
                        FlushInputs();
                        Host.Input(comp, key).AddSource(Host.Input(comp, value).Sources.FirstOrDefault() ?? throw new ArgumentException($"Nothing is wired to {value}"));
                        solved = false;
                        i++;
                        break;
                    case "--load":
                        Host.Load(comp, File.ReadAllText(arg));
                        i++;
                        break;
                    case "--solve":
                        FlushInputs();
                        SolveAndPrint();
                        break;
                    case "--menu":
                        FlushInputs();
                        EnsureSolved();
                        Console.WriteLine($"-- menu \"{arg}\"");
                        bool found = false;
                        Report(() => found = Host.RunMenu(comp, arg));
                        if (!found) throw new ArgumentException($"No menu item '{arg}'");
                        SolveAndPrint();
                        i++;
                        break;
                    case "--menus":
                        FlushInputs();
                        EnsureSolved();
                        foreach (var t in Host.MenuTexts(comp)) Console.WriteLine("  menu: " + t);
                        break;
                    case "--click":
                    case "--dblclick":
                        {
                            FlushInputs();
                            EnsureSolved();
                            host.Canvas.RenderToBitmap().Dispose();
                            var p = host.ClickPoint(comp, arg);
                            Console.WriteLine($"-- {step.Substring(2)} at {p.X},{p.Y}");
                            Report(() =>
                            {
                                if (step == "--click") { host.Canvas.SendMouseDown(p); host.Canvas.SendMouseUp(p); }
                                else host.Canvas.SendMouseDoubleClick(p);
                            });
                            host.Pump(0.2);
                            SolveAndPrint();
                            i++;
                            break;
                        }
                    case "--wait":
                        FlushInputs();
                        EnsureSolved();
                        host.Pump(double.Parse(arg, CultureInfo.InvariantCulture));
                        Console.WriteLine($"-- after waiting {arg} s");
                        foreach (var obj in Others()) Console.Write(Host.Format(obj));
                        if (host.Document.Objects.Contains(main)) Console.Write(Host.Format(main));
                        i++;
                        break;
                    case "--render":
                        FlushInputs();
                        EnsureSolved();
                        host.RenderCanvas(arg);
                        Console.WriteLine($"-- canvas rendered to {arg}");
                        i++;
                        break;
                    case "--viewshot":
                        {
                            FlushInputs();
                            EnsureSolved();
                            var doc = Rhino.RhinoDoc.ActiveDoc;
                            using (var bmp = doc.Views.ActiveView.CaptureToBitmap()) bmp.Save(arg, System.Drawing.Imaging.ImageFormat.Png);
                            Console.WriteLine($"-- active view saved to {arg}; named views: {string.Join(", ", doc.NamedViews.Select(v => v.Name))}");
                            i++;
                            break;
                        }
                    case "--save":
                        FlushInputs();
                        EnsureSolved();
                        File.WriteAllText(arg, Host.Save(comp));
                        Console.WriteLine($"-- settings saved to {arg}");
                        i++;
                        break;
                    default:
                        throw new ArgumentException($"Unknown step '{step}'");
                }
            }
            FlushInputs();
            if (!solved) SolveAndPrint();
            if (!host.Document.Objects.Contains(main)) Console.WriteLine($"-- {main.Name} is no longer in the document");
            return 0;
        }
    }
}
