// Stand-in for Rhino.Display (RhinoCommon): a view with a parallel camera, drawn with System.Drawing when captured
// (background, construction grid, then every enabled DisplayConduit's DrawForeground).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>A parallel camera: location, unit direction, distance to the target, up, and world units per pixel.</summary>
    public partial class RhinoViewport
    {
        private Point3d m_location = new Point3d(0, 0, 100);
        private Vector3d m_direction = new Vector3d(0, 0, -1);
        private double m_distance = 100;
        private Vector3d m_up = Vector3d.YAxis;
        private double m_unitsPerPixel = 0.1;

        public RhinoViewport(Size size) { Size = size; }

        public Guid Id { get; } = Guid.NewGuid();
        public Size Size { get; set; }

        public Point3d CameraLocation => m_location;
        public Point3d CameraTarget => m_location + m_direction * m_distance;
        public Vector3d CameraDirection => m_direction;
        public Vector3d CameraUp
        {
            get => m_up;
            set
            {
                var up = value - m_direction * (value * m_direction);
                if (up.Unitize()) m_up = up;
            }
        }
        private Vector3d Right => Vector3d.CrossProduct(m_direction, m_up);

        /// <summary>Moves the camera; with updateTargetLocation the target moves along, else the camera turns to the target.</summary>
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            if (updateTargetLocation) m_location = cameraLocation;
            else SetCameraLocations(CameraTarget, cameraLocation);
        }

        /// <summary>Moves the target; with updateCameraLocation the camera moves along, else the camera turns to it.</summary>
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (updateCameraLocation) m_location = targetLocation - m_direction * m_distance;
            else SetCameraLocations(targetLocation, m_location);
        }

        /// <summary>Turns the camera; with updateTargetLocation it stays put, else it moves so the target stays.</summary>
        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            var target = CameraTarget;
            if (!cameraDirection.Unitize()) return;
            m_direction = cameraDirection;
            if (!updateTargetLocation) m_location = target - m_direction * m_distance;
            CameraUp = m_up;
            if (Math.Abs(m_up * m_direction) > 1e-9) CameraUp = Math.Abs(m_direction.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis;
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            var direction = targetLocation - cameraLocation;
            if (direction.Length <= 0) return;
            m_location = cameraLocation;
            m_distance = direction.Length;
            SetCameraDirection(direction, true);
        }

        /// <summary>Centres the target on the box, keeping the direction, and scales so the box just fills the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            var center = box.Center;
            m_location = center - m_direction * m_distance;
            double halfWidth = 0, halfHeight = 0;
            foreach (var corner in box.GetCorners())
            {
                halfWidth = Math.Max(halfWidth, Math.Abs((corner - center) * Right));
                halfHeight = Math.Max(halfHeight, Math.Abs((corner - center) * m_up));
            }
            double units = Math.Max(2 * halfWidth / Size.Width, 2 * halfHeight / Size.Height);
            if (units > 0) m_unitsPerPixel = units;
            return true;
        }

        /// <summary>The world line (near to far) that projects to the screen point.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            var onTarget = CameraTarget + Right * ((screenX - Size.Width / 2.0) * m_unitsPerPixel)
                                        - m_up * ((screenY - Size.Height / 2.0) * m_unitsPerPixel);
            worldLine = new Line(onTarget - m_direction * m_distance, onTarget + m_direction * m_distance);
            return true;
        }

        internal PointF WorldToScreen(Point3d point)
        {
            var d = point - CameraTarget;
            return new PointF((float)(Size.Width / 2.0 + d * Right / m_unitsPerPixel), (float)(Size.Height / 2.0 - d * m_up / m_unitsPerPixel));
        }

        /// <summary>The same camera seen through a viewport of another pixel size (as a capture sees it).</summary>
        internal RhinoViewport Resized(Size size)
        {
            var copy = (RhinoViewport)MemberwiseClone();
            copy.Size = size;
            copy.m_unitsPerPixel = m_unitsPerPixel * Size.Width / Math.Max(1, size.Width);
            return copy;
        }
    }

    public partial class RhinoView
    {
        public RhinoView(Size size) { ActiveViewport = new RhinoViewport(size); }

        public RhinoViewport ActiveViewport { get; }
        public Color BackgroundColor { get; set; } = Color.FromArgb(160, 160, 160);

        /// <summary>The stand-in draws a view only when it is captured.</summary>
        public void Redraw() { }

        public Bitmap CaptureToBitmap() => CaptureToBitmap(ActiveViewport.Size);
        public Bitmap CaptureToBitmap(Size size) => Draw(size, false, true, true);

        internal Bitmap Draw(Size size, bool transparentBackground, bool drawGrid, bool drawGridAxes)
        {
            var viewport = ActiveViewport.Resized(size);
            var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(transparentBackground ? Color.Transparent : BackgroundColor);
                if (drawGrid) DrawGrid(g, viewport, drawGridAxes);
                var e = new DrawEventArgs(viewport, new DisplayPipeline(g, viewport));
                foreach (var conduit in DisplayConduit.EnabledConduits()) conduit.OnDrawForeground(e);
            }
            return bitmap;
        }

        /// <summary>World XY grid: a line every unit from -50 to 50, every fifth darker, the X and Y axes red and green.</summary>
        private static void DrawGrid(Graphics g, RhinoViewport viewport, bool drawAxes)
        {
            using (var thin = new Pen(Color.FromArgb(140, 140, 140)))
            using (var thick = new Pen(Color.FromArgb(115, 115, 115)))
            {
                for (int i = -50; i <= 50; i++)
                {
                    var pen = i % 5 == 0 ? thick : thin;
                    g.DrawLine(pen, viewport.WorldToScreen(new Point3d(i, -50, 0)), viewport.WorldToScreen(new Point3d(i, 50, 0)));
                    g.DrawLine(pen, viewport.WorldToScreen(new Point3d(-50, i, 0)), viewport.WorldToScreen(new Point3d(50, i, 0)));
                }
            }
            if (!drawAxes) return;
            using (var x = new Pen(Color.FromArgb(150, 75, 75), 2)) g.DrawLine(x, viewport.WorldToScreen(Point3d.Origin), viewport.WorldToScreen(new Point3d(50, 0, 0)));
            using (var y = new Pen(Color.FromArgb(75, 150, 75), 2)) g.DrawLine(y, viewport.WorldToScreen(Point3d.Origin), viewport.WorldToScreen(new Point3d(0, 50, 0)));
        }
    }

    /// <summary>Captures a view at a given size, with or without grid and background.</summary>
    public partial class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>Kept as set; the stand-in draws no screen-sized items to scale.</summary>
        public bool ScaleScreenItems { get; set; }
        /// <summary>Kept as set; the stand-in draws no world axes icon.</summary>
        public bool DrawAxes { get; set; } = true;
        public bool DrawGrid { get; set; } = true;
        public bool DrawGridAxes { get; set; } = true;
        public bool TransparentBackground { get; set; }

        public Bitmap CaptureToBitmap(RhinoView sourceView) =>
            sourceView.Draw(new Size(Width, Height), TransparentBackground, DrawGrid, DrawGridAxes);
    }

    /// <summary>Draws into every view while Enabled.</summary>
    public partial class DisplayConduit
    {
        private static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get { lock (s_enabled) return s_enabled.Contains(this); }
            set
            {
                lock (s_enabled)
                {
                    s_enabled.Remove(this);
                    if (value) s_enabled.Add(this);
                }
            }
        }

        protected virtual void DrawForeground(DrawEventArgs e) { }

        internal void OnDrawForeground(DrawEventArgs e) => DrawForeground(e);
        internal static List<DisplayConduit> EnabledConduits() { lock (s_enabled) return s_enabled.ToList(); }
    }

    public partial class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    /// <summary>Draws on the captured bitmap: 2D items in its pixels, 3D points projected through the viewport.</summary>
    public partial class DisplayPipeline
    {
        private readonly Graphics m_graphics;
        private readonly RhinoViewport m_viewport;
        internal DisplayPipeline(Graphics graphics, RhinoViewport viewport) { m_graphics = graphics; m_viewport = viewport; }

        // Everything is drawn in order on one bitmap: there is no depth buffer to switch.
        public void PushDepthWriting(bool enable) { }
        public void PopDepthWriting() { }
        public void PushDepthTesting(bool enable) { }
        public void PopDepthTesting() { }

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor)
        {
            if (fillColor.A > 0)
                using (var brush = new SolidBrush(fillColor)) m_graphics.FillRectangle(brush, rectangle);
            if (strokeColor.A > 0 && thickness > 0)
                using (var pen = new Pen(strokeColor, thickness)) m_graphics.DrawRectangle(pen, rectangle);
        }

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, height, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            {
                var format = middleJustified ? new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center } : new StringFormat();
                m_graphics.DrawString(text, font, brush, (float)screenCoordinate.X, (float)screenCoordinate.Y, format);
            }
        }

        public void DrawPolygon(IEnumerable<Point3d> polygon, Color color, bool filled)
        {
            var points = polygon.Select(m_viewport.WorldToScreen).ToArray();
            if (points.Length < 2) return;
            if (filled)
                using (var brush = new SolidBrush(color)) m_graphics.FillPolygon(brush, points);
            else
                using (var pen = new Pen(color)) m_graphics.DrawPolygon(pen, points);
        }

        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness)
        {
            var points = polyline.Select(m_viewport.WorldToScreen).ToArray();
            if (points.Length < 2) return;
            using (var pen = new Pen(color, thickness)) m_graphics.DrawLines(pen, points);
        }
    }
}
