using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;
using System.Drawing;
using Grasshopper.Kernel;
using System.Drawing.Drawing2D;
using RhinoCommon = Rhino.Geometry;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;

namespace GalneTix.CustomUI
{
    public class DropDownColours
    {
        /// <summary>
        /// Each read allocates a new SolidBrush, so the caller owns it and should dispose it once
        /// drawing is done.
        /// </summary>
        public static Brush ButtonColor => new SolidBrush(Primary); //background colour of buttons
        public static Brush ClickedButtonColor => new SolidBrush(Primary_light); //background colour of hovered buttons
        public static Color BorderColour => Primary_dark; //outline of buttons shape
        public static Color ClickedBorderColour => Primary; //outline of hovered buttons shape
        public static Color SpacerColour => System.Drawing.Color.DarkGray; // colour of the spacers between buttons
        /// <summary>
        /// These return shared system brushes, unlike the button fills; callers must not dispose
        /// them.
        /// </summary>
        public static Brush AnnotationTextDark => Brushes.Black; //colour of button text on a bright shape
        public static Brush AnnotationTextBright => Brushes.White; //colour of button text on a dark shape
        /// <summary>
        /// Alpha 255 keeps all three shades fully opaque.
        /// </summary>
        private static readonly Color Primary = System.Drawing.Color.FromArgb(255, 0xE5, 0x1B, 0x24);
        private static readonly Color Primary_light = System.Drawing.Color.FromArgb(255, 255, 93, 78);
        private static readonly Color Primary_dark = System.Drawing.Color.FromArgb(255, 170, 0, 00);
    }
}
