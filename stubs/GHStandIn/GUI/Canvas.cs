// Stand-in for Grasshopper's canvas and object attributes (Grasshopper SDK): layout, channel rendering, mouse events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups = 10, Wires = 20, Objects = 30, Overlay = 40 }

    public partial class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(PointF canvasLocation, MouseButtons button)
        {
            CanvasLocation = canvasLocation; Button = button;
        }
        public PointF CanvasLocation { get; }
        public MouseButtons Button { get; }
    }

    /// <summary>A WinForms control that lays out and draws the document's objects channel by channel.</summary>
    public partial class GH_Canvas : Control
    {
        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public GH_Document Document { get; set; }
        public Graphics Graphics { get; private set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            RenderTo(e.Graphics);
        }

        public void RenderTo(Graphics g)
        {
            if (Document == null) return;
            Graphics = g;
            foreach (var obj in Document.Objects) obj.Attributes.ExpireLayout();
            foreach (var obj in Document.Objects) obj.Attributes.PerformLayout();
            foreach (GH_CanvasChannel channel in new[] { GH_CanvasChannel.Groups, GH_CanvasChannel.Wires, GH_CanvasChannel.Objects, GH_CanvasChannel.Overlay })
                foreach (var obj in Document.Objects) obj.Attributes.RenderToCanvas(this, channel);
            Graphics = null;
        }

        /// <summary>Draws the canvas with its objects into a bitmap of the control's size.</summary>
        public Bitmap RenderToBitmap()
        {
            var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(BackColor);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                RenderTo(g);
            }
            return bmp;
        }

        private IGH_Attributes Hit(PointF p) => Document?.Objects.Select(o => o.Attributes).LastOrDefault(a => a.Bounds.Contains(p));

        /// <summary>Passes a mouse press at a canvas point to the object under it.</summary>
        public GH_ObjectResponse SendMouseDown(PointF p, MouseButtons button = MouseButtons.Left)
        {
            var a = Hit(p);
            return a == null ? GH_ObjectResponse.Ignore : a.RespondToMouseDown(this, new GH_CanvasMouseEvent(p, button));
        }
        public GH_ObjectResponse SendMouseUp(PointF p, MouseButtons button = MouseButtons.Left)
        {
            var a = Hit(p);
            return a == null ? GH_ObjectResponse.Ignore : a.RespondToMouseUp(this, new GH_CanvasMouseEvent(p, button));
        }
        public GH_ObjectResponse SendMouseDoubleClick(PointF p, MouseButtons button = MouseButtons.Left)
        {
            var a = Hit(p);
            return a == null ? GH_ObjectResponse.Ignore : a.RespondToMouseDoubleClick(this, new GH_CanvasMouseEvent(p, button));
        }
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public abstract partial class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private bool m_layoutExpired = true;
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public virtual RectangleF Bounds { get; set; }
        public virtual PointF Pivot { get; set; }
        public bool Selected { get; set; }

        public void ExpireLayout() { m_layoutExpired = true; }
        public void PerformLayout()
        {
            if (!m_layoutExpired) return;
            Layout();
            m_layoutExpired = false;
        }
        protected virtual void Layout()
        {
            Bounds = new RectangleF(Pivot, new SizeF(100, 24));
        }

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            if (canvas.Graphics != null) Render(canvas, canvas.Graphics, channel);
        }
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires && Owner is IGH_Param param) GH_Canvas.RenderIncomingWires(graphics, param);
            if (channel != GH_CanvasChannel.Objects) return;
            var r = Rectangle.Round(Bounds);
            using (var fill = new SolidBrush(Color.FromArgb(200, 200, 200))) graphics.FillRectangle(fill, r);
            graphics.DrawRectangle(Pens.Black, r);
            using (var font = new Font(FontFamily.GenericSansSerif, 7f))
                graphics.DrawString(Owner.NickName ?? string.Empty, font, Brushes.Black, r, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }

    public partial class GH_ObjectAttributes : GH_Attributes<IGH_DocumentObject>
    {
        public GH_ObjectAttributes(IGH_DocumentObject owner) : base(owner) { }
    }

    /// <summary>A component's box: inputs on the left, outputs on the right, its name in the middle.</summary>
    public partial class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        protected override void Layout()
        {
            m_innerBounds = LayoutComponentBox(Owner);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires) foreach (var input in Owner.Params.Input) GH_Canvas.RenderIncomingWires(graphics, input);
            if (channel != GH_CanvasChannel.Objects) return;
            RenderComponentCapsule(canvas, graphics, true, true, true, true, true, true);
        }

        protected void RenderComponentCapsule(GH_Canvas canvas, Graphics graphics, bool drawComponentBaseBox, bool drawComponentNameBox, bool drawJaggedEdges, bool drawParameterGrips, bool drawParameterNames, bool drawZuiElements)
        {
            var palette = GH_CapsuleRenderEngine.GetImpliedPalette(Owner);
            var style = GH_CapsuleRenderEngine.GetImpliedStyle(palette, Selected, Owner.Locked, Owner.Hidden);
            if (drawComponentBaseBox)
                using (var capsule = GH_Capsule.CreateCapsule(Bounds, palette, 4, 0)) capsule.Render(graphics, style);
            if (drawComponentNameBox)
            {
                var icon = Owner.IconDisplayMode == GH_IconDisplayMode.icon ? Owner.Icon_24x24 : null;
                using (var box = GH_Capsule.CreateTextCapsule(m_innerBounds, m_innerBounds, GH_Palette.Black, icon == null ? Owner.NickName : null, 2, 0))
                {
                    box.Font = GH_FontServer.Small;
                    box.Render(graphics, Selected, Owner.Locked, false);
                }
                if (icon != null) graphics.DrawImage(icon, m_innerBounds.X + (m_innerBounds.Width - icon.Width) / 2, m_innerBounds.Y + (m_innerBounds.Height - icon.Height) / 2);
            }
            using (var text = new SolidBrush(style.Text))
            using (var edge = new Pen(style.Edge))
            {
                foreach (var side in new[] { Owner.Params.Input, Owner.Params.Output })
                    foreach (var p in side)
                    {
                        var b = p.Attributes.Bounds;
                        bool input = side == Owner.Params.Input;
                        if (drawParameterNames)
                            graphics.DrawString(p.NickName, GH_FontServer.Small, text, RectangleF.Inflate(b, -4, 0), input ? GH_TextRenderingConstants.NearCenter : GH_TextRenderingConstants.FarCenter);
                        if (drawParameterGrips)
                        {
                            float x = input ? b.Left : b.Right, y = b.Top + b.Height / 2;
                            graphics.FillEllipse(Brushes.White, x - 3, y - 3, 6, 6);
                            graphics.DrawEllipse(edge, x - 3, y - 3, 6, 6);
                        }
                    }
                if (!string.IsNullOrEmpty(Owner.Message))
                    graphics.DrawString(Owner.Message, GH_FontServer.Small, Brushes.Black, new RectangleF(Bounds.X - 40, Bounds.Bottom + 2, Bounds.Width + 80, 30),
                        new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near });
            }
        }
    }
}
