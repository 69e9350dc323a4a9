using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace GalneTix.CustomUI
{
    /// <summary>
    /// Component attributes with one button drawn under the component body, in the
    /// DropDownColours colours. A left click released on the button runs the given action.
    /// </summary>
    public class ButtonUIbasicAttributes : GH_ComponentAttributes
    {
        private const int ButtonHeight = 22;
        private readonly string buttonText;
        private readonly Action clickAction;
        private readonly string buttonTooltip;
        private bool mouseDown = false;

        /// <summary>
        /// buttonTooltip is shown as the tooltip's description while the mouse is over the
        /// button; an empty text keeps the component's own tooltip.
        /// </summary>
        public ButtonUIbasicAttributes(GH_Component owner, string buttonText, Action clickAction, string buttonTooltip) : base(owner)
        {
            this.buttonText = buttonText;
            this.clickAction = clickAction;
            this.buttonTooltip = buttonTooltip;
        }

        public RectangleF ButtonBounds { get; private set; }

        protected override void Layout()
        {
            base.Layout();
            // The body keeps its width and grows by one button row at the bottom.
            RectangleF bounds = Bounds;
            bounds.Height += ButtonHeight;
            Bounds = bounds;
            RectangleF button = new RectangleF(bounds.X, bounds.Bottom - ButtonHeight, bounds.Width, ButtonHeight);
            button.Inflate(-3, -3);
            ButtonBounds = button;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;

            // The fill brushes are new for each read and disposed here; the text brush is shared.
            using (GraphicsPath path = GH_CapsuleRenderEngine.CreateRoundedRectangle(ButtonBounds, 3))
            using (Brush fill = mouseDown ? DropDownColours.ClickedButtonColor : DropDownColours.ButtonColor)
            using (Pen edge = new Pen(mouseDown ? DropDownColours.ClickedBorderColour : DropDownColours.BorderColour))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(edge, path);
            }
            graphics.DrawString(buttonText, GH_FontServer.StandardBold, DropDownColours.AnnotationTextBright, ButtonBounds, GH_TextRenderingConstants.CenterCenter);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button == MouseButtons.Left && ButtonBounds.Contains(e.CanvasLocation))
            {
                mouseDown = true;
                sender.Refresh();
                return GH_ObjectResponse.Capture;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (mouseDown)
            {
                mouseDown = false;
                sender.Refresh();
                // Releasing outside the button cancels the click.
                if (ButtonBounds.Contains(e.CanvasLocation))
                {
                    clickAction?.Invoke();
                }
                return GH_ObjectResponse.Release;
            }
            return base.RespondToMouseUp(sender, e);
        }

        public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
        {
            base.SetupTooltip(point, e);
            if (ButtonBounds.Contains(point) && !string.IsNullOrEmpty(buttonTooltip))
            {
                e.Description = buttonTooltip;
            }
        }
    }
}
