// Stand-in for Grasshopper.Kernel.Special (Grasshopper SDK): the number slider members that set its domain, its value and its colours.
using System.Drawing;

namespace Grasshopper.Kernel.Special
{
    public partial class GH_SliderBase
    {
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

    public partial class GH_NumberSlider
    {
        /// <summary>Sets the value, clamped to the domain; false when the value had to be clamped.</summary>
        public bool TrySetSliderValue(decimal value)
        {
            bool inside = value >= Slider.Minimum && value <= Slider.Maximum;
            SetSliderValue(value);
            return inside;
        }
    }
}
