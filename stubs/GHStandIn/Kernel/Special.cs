// Stand-in for Grasshopper.Kernel.Special (Grasshopper SDK): the value list and number slider objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { CheckList, DropDown }

    public partial class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The expression evaluated: a quoted text, a number, a boolean, or the text itself.</summary>
        public IGH_Goo Value
        {
            // Only a quoted text, an invariant-culture integer or real number, or true/false is
            // recognised here; any other expression, such as 1+2, comes back as its own trimmed
            // text, whereas Grasshopper evaluates the expression and would give 3.
            get
            {
                string e = (Expression ?? string.Empty).Trim();
                if (e.Length >= 2 && e.StartsWith("\"") && e.EndsWith("\"")) return new GH_String(e.Substring(1, e.Length - 2));
                if (int.TryParse(e, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return new GH_Integer(i);
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new GH_Number(d);
                if (bool.TryParse(e, out bool b)) return new GH_Boolean(b);
                return new GH_String(e);
            }
        }
        public override string ToString() => $"{Name} = {Expression}";
    }

    /// <summary>A list of named expressions; outputs the selected items' values.</summary>
    public partial class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input"), GH_ParamAccess.list)
        {
            ListItems.Add(new GH_ValueListItem("One", "1"));
            ListItems.Add(new GH_ValueListItem("Two", "2"));
            ListItems.Add(new GH_ValueListItem("Three", "3"));
            ListItems.Add(new GH_ValueListItem("Four", "4"));
            ListItems[0].Selected = true;
        }

        public override Guid ComponentGuid => new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();

        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            if (ListMode != GH_ValueListMode.CheckList) foreach (var i in ListItems) i.Selected = false;
            ListItems[index].Selected = true;
        }

        protected override void CollectVolatileData_Custom()
        {
            var path = new GH_Path(0);
            m_data.EnsurePath(path);
            var selected = SelectedItems;
            if (selected.Count == 0 && ListItems.Count > 0 && ListMode != GH_ValueListMode.CheckList) selected = new List<GH_ValueListItem> { ListItems[0] };
            foreach (var item in selected) m_data.Append(item.Value, path);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ListMode", (int)ListMode);
            writer.SetInt32("ListCount", ListItems.Count);
            for (int i = 0; i < ListItems.Count; i++)
            {
                writer.SetString("ListItemName" + i, ListItems[i].Name);
                writer.SetString("ListItemExpression" + i, ListItems[i].Expression);
                writer.SetBoolean("ListItemSelected" + i, ListItems[i].Selected);
            }
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            base.Read(reader);
            if (!reader.ItemExists("ListCount")) return true;
            ListMode = (GH_ValueListMode)reader.GetInt32("ListMode");
            ListItems.Clear();
            int count = reader.GetInt32("ListCount");
            for (int i = 0; i < count; i++)
                ListItems.Add(new GH_ValueListItem(reader.GetString("ListItemName" + i), reader.GetString("ListItemExpression" + i)) { Selected = reader.GetBoolean("ListItemSelected" + i) });
            return true;
        }
    }

    public partial class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0;
        public decimal Maximum { get; set; } = 1;
        public decimal Value { get; set; } = 0.25m;
        public bool DrawControlBackground { get; set; }
        public bool DrawControlBorder { get; set; }
        public Color ControlEdgeColour { get; set; } = Color.Black;
        public Color ControlBackColour { get; set; } = Color.White;

        /// <summary>Puts Minimum below Maximum and the value inside the domain.</summary>
        public void FixDomain()
        {
            if (Minimum > Maximum) { decimal t = Minimum; Minimum = Maximum; Maximum = t; }
            if (Value < Minimum) Value = Minimum;
            if (Value > Maximum) Value = Maximum;
        }
    }

    /// <summary>A number slider; outputs its value.</summary>
    public partial class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base(new GH_InstanceDescription("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input"), GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        public bool SetSliderValue(decimal value)
        {
            if (value < Slider.Minimum) value = Slider.Minimum;
            if (value > Slider.Maximum) value = Slider.Maximum;
            Slider.Value = value;
            return true;
        }

        /// <summary>Sets the value, clamped to the domain; false when the value had to be clamped.</summary>
        public bool TrySetSliderValue(decimal value)
        {
            bool inside = value >= Slider.Minimum && value <= Slider.Maximum;
            SetSliderValue(value);
            return inside;
        }

        protected override void CollectVolatileData_Custom()
        {
            m_data.Append(new GH_Number((double)Slider.Value), new GH_Path(0));
        }
    }
}
