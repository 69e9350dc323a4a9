/*
 * Draws a frame of the chosen aspect ratio centred in one Rhino viewport. It darkens everything
 * outside the frame with four mask rectangles and labels the frame with a title, a format name,
 * the target pixel size and a fraction for the ratio. InitializeFrame must run before anything is
 * drawn, because it sets the target size and marks the conduit initialized. DrawForeground then
 * recomputes the frame from the current viewport size on every redraw. ForceDisable and
 * SetCapturing stop drawing, UpdateTargetSize replaces the size and ratio and redraws, and
 * GetSafeFrame exposes the frame in viewport pixels.
 */
using System;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using GalneTix.Utils;
using System.Windows.Forms;

public class AspectRatioFrameConduit : DisplayConduit
{
    private int _targetWidth;
    private int _targetHeight;
    /// <summary>
    /// Set only by InitializeFrame and cleared by ForceDisable; DrawForeground draws nothing while
    /// it is false.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// Frame in viewport pixel coordinates. It stays the default empty rectangle until
    /// UpdateSafeFrame first runs, which GetSafeFrame reports as null.
    /// </summary>
    private Rectangle _safeFrame;
    private bool _isCapturing = false;
    /// <summary>
    /// Cleared only by InitializeFrame, so after ForceDisable the frame stays hidden until the
    /// conduit is initialized again.
    /// </summary>
    private bool _forceDisabled = false;
    private readonly Color _frameColor = Color.FromArgb(255, 230, 0, 91);
    private readonly Color _maskColor = Color.FromArgb(220, 10, 10, 10);

    /// <summary>
    /// DrawForeground draws only in the viewport whose Id equals this value.
    /// </summary>
    public Guid ActiveViewportId { get; set; }
    public bool IsViewportAR { get; set; } = false;

    /// <summary>
    /// Width divided by height; values of 1 or more take the landscape branches. Set this before
    /// InitializeFrame, because the target size is derived from it.
    /// </summary>
    public double AspectRatio { get; set; } = 1.0;
    public int MaxPixels { get; set; }

    public void ForceDisable()
    {
        _forceDisabled = true;
        Enabled = false;
        _initialized = false;
    }

    public void InitializeFrame(RhinoViewport viewport, int baseWidth, int baseHeight, int maxPx = 0)
    {
        if (viewport == null) return;

        _initialized = true;
        _forceDisabled = false;
        MaxPixels = maxPx;

        // The long side is capped at maxPx and the other side rounded, then the long side is
        // recomputed from the rounded side. Example: maxPx 1000 and ratio 2.35 give height
        // round(425.53) = 426, then width round(1001.1) = 1001, so the long side can differ
        // slightly from maxPx.
        if (maxPx > 0)
        {
            if (AspectRatio >= 1)
            {
                _targetWidth = maxPx;
                _targetHeight = (int)Math.Round(maxPx / AspectRatio);

                // Ensure exact aspect ratio
                _targetWidth = (int)Math.Round(_targetHeight * AspectRatio);
            }
            else
            {
                _targetHeight = maxPx;
                _targetWidth = (int)Math.Round(maxPx * AspectRatio);

                // Ensure exact aspect ratio
                _targetHeight = (int)Math.Round(_targetWidth / AspectRatio);
            }
        }
        else
        {
            // With no cap, the base size is used as given and the ratio is not checked against it.
            _targetWidth = baseWidth;
            _targetHeight = baseHeight;
        }

        UpdateSafeFrame(viewport);
    }
    /// <summary>
    /// Fits the largest rectangle of AspectRatio inside the viewport and centres it. Example: a
    /// 1000x500 viewport at 16/9 gives height min(500, 562.5) = 500, width 888.9, left (1000 -
    /// 888.9) / 2 = 55 and top 0, so the frame is (55, 0, 888, 500).
    /// </summary>
    private void UpdateSafeFrame(RhinoViewport viewport)
    {
        var viewportSize = viewport.Size;
        double frameWidth, frameHeight;

        double availableWidth = viewportSize.Width;
        double availableHeight = viewportSize.Height;

        // Determine frame dimensions based on aspect ratio
        if (AspectRatio >= 1) // Landscape
        {
            frameHeight = Math.Min(availableHeight, availableWidth / AspectRatio);
            frameWidth = frameHeight * AspectRatio;
        }
        else // Portrait
        {
            frameWidth = Math.Min(availableWidth, availableHeight * AspectRatio);
            frameHeight = frameWidth / AspectRatio;
        }

        // Calculate centered position
        int left = (int)((viewportSize.Width - frameWidth) / 2);
        int top = (int)((viewportSize.Height - frameHeight) / 2);

        // Position and size are truncated to int, so the frame may fall up to a pixel short of the
        // viewport edge.
        _safeFrame = new Rectangle(left, top, (int)frameWidth, (int)frameHeight);
    }
    protected override void DrawForeground(DrawEventArgs e)
    {
        // Drawing is skipped if the conduit is disabled or uninitialized, if this is another
        // viewport, or while the capturing flag is set.
        if (_forceDisabled || !_initialized || e.Viewport.Id != ActiveViewportId || _isCapturing)
            return;

        var viewport = e.Viewport;
        if (viewport == null) return;

        // Turning off depth writing and testing keeps the 2D overlay from being hidden by scene
        // geometry. The pops in finally restore the pipeline state even if drawing throws.
        e.Display.PushDepthWriting(false);
        e.Display.PushDepthTesting(false);

        try
        {
            // Recomputed on each draw so the frame follows viewport resizes.
            UpdateSafeFrame(viewport);
            // The top and bottom masks span the full width, while the side masks cover only the
            // frame's height, so the four regions do not overlap.
            var viewportSize = viewport.Size;

            // Top mask
            e.Display.Draw2dRectangle(
                new Rectangle(0, 0, viewportSize.Width, _safeFrame.Top),
                _maskColor, 1, _maskColor);

            // Bottom mask
            e.Display.Draw2dRectangle(
                new Rectangle(0, _safeFrame.Bottom,
                    viewportSize.Width,
                    viewportSize.Height - _safeFrame.Bottom),
                _maskColor, 1, _maskColor);

            // Left mask
            e.Display.Draw2dRectangle(
                new Rectangle(0, _safeFrame.Top,
                    _safeFrame.Left, _safeFrame.Height),
                _maskColor, 1, _maskColor);

            // Right mask
            e.Display.Draw2dRectangle(
                new Rectangle(_safeFrame.Right, _safeFrame.Top,
                    viewportSize.Width - _safeFrame.Right, _safeFrame.Height),
                _maskColor, 1, _maskColor);

            // Frame border
            e.Display.Draw2dRectangle(_safeFrame,
                _frameColor, 3, Color.Transparent);

            DrawDimensionsText(e);
        }
        finally
        {
            e.Display.PopDepthTesting();
            e.Display.PopDepthWriting();
        }
    }

    /// <summary>
    /// Returns the near end of the frustum line through the given pixel, a world point on the near
    /// clipping plane.
    /// </summary>
    private Point3d ConvertToWorld(RhinoViewport viewport, int x, int y)
    {
        viewport.GetFrustumLine(x, y, out var frustumLine);
        return frustumLine.From;
    }
    /// <summary>
    /// Four lines are stacked 10 px inside the frame's top-left corner at 16, 30 and 44 px below
    /// the title. Any exception is written to the command line, so the frame itself still draws.
    /// </summary>
    private void DrawDimensionsText(DrawEventArgs e)
    {
        try
        {
            string titleText = "ATk ViewCapture";
            string dimensionsText = $"W {_targetWidth} x H {_targetHeight}";

            int numerator, denominator;
            GetAspectRatioFraction(AspectRatio, out numerator, out denominator);
            string aspectRatioText = $"AR {numerator}:{denominator}";

            string formatName = DetermineFormatName(AspectRatio);
            string formatText = $"Format: {formatName}";

            var titlePosition = new Point2d(_safeFrame.Left + 10, _safeFrame.Top + 10);
            var formatPosition = new Point2d(_safeFrame.Left + 10, _safeFrame.Top + 10 + 16);
            var dimensionsPosition = new Point2d(_safeFrame.Left + 10, _safeFrame.Top + 10 + 30);
            var aspectRatioPosition = new Point2d(_safeFrame.Left + 10, _safeFrame.Top + 10 + 44);

            int TitleHeight = 12;
            int TextHeight = 10;

            e.Display.Draw2dText(titleText, _frameColor, titlePosition, false, TitleHeight);
            e.Display.Draw2dText(formatText, _frameColor, formatPosition, false, TextHeight);
            e.Display.Draw2dText(dimensionsText, _frameColor, dimensionsPosition, false, TextHeight);
            e.Display.Draw2dText(aspectRatioText, _frameColor, aspectRatioPosition, false, TextHeight);
        }
        catch (Exception ex)
        {
            Rhino.RhinoApp.WriteLine("Error in DrawDimensionsText: " + ex.Message);
        }
    }


    /// <summary>
    /// The viewport-AR flags win first. Otherwise each "w:h" entry is parsed and compared to the
    /// ratio within 0.01, and on a match the FrameTypes entry at the same index is returned.
    /// Example: "16:9" gives 1.7778, so a ratio of 1.78 matches. Entries that are not two numbers
    /// are skipped.
    /// </summary>
    private string DetermineFormatName(double aspectRatio)
    {
        if ((AspectRatioManager.GlobalARSettings.IsViewportAR || IsViewportAR) &&
            AspectRatioManager.GlobalARSettings.SelectedPostType == "Viewport (active)")
        {
            return "Viewport (active)";
        }

        var manager = AspectRatioManager.Instance;

        for (int i = 0; i < manager.PostTypeValues.Count; i++)
        {
            var parts = manager.PostTypeValues[i].Split(':');
            if (parts.Length == 2 && double.TryParse(parts[0], out double w) && double.TryParse(parts[1], out double h))
            {
                double ratio = w / h;
                if (Math.Abs(ratio - aspectRatio) < 0.01)
                {
                    // A matching entry is still reported as the viewport format when either
                    // viewport flag is set.
                    if (IsViewportAR || AspectRatioManager.GlobalARSettings.IsViewportAR)
                    {
                        return "Viewport (active)";
                    }
                    return manager.FrameTypes[i];
                }
            }
        }

        if (Math.Abs(aspectRatio - 1.0) < 0.01)
            return "Square";

        return aspectRatio > 1.0 ? "Custom Landscape" : "Custom Portrait";
    }


    /// <summary>
    /// Brute-force search of numerators and denominators from 1 to 100 for the fraction closest to
    /// the ratio's absolute value. A pair replaces the current one only when strictly better, and
    /// the search stops at the first error under 0.001. Because numerators rise, the lowest terms
    /// come first: 1.5 gives 3:2, never 6:4. If nothing is within tolerance, every pair is checked
    /// and the closest is kept.
    /// </summary>
    private void GetAspectRatioFraction(double ratio, out int numerator, out int denominator)
    {
        double tolerance = 0.001;
        double absRatio = Math.Abs(ratio);

        int n = 1;
        int d = 1;
        double error = Math.Abs((double)n / d - absRatio);

        for (int i = 1; i <= 100; i++)
        {
            for (int j = 1; j <= 100; j++)
            {
                double newError = Math.Abs((double)i / j - absRatio);
                if (newError < error)
                {
                    error = newError;
                    n = i;
                    d = j;
                }
                if (error < tolerance) break;
            }
            if (error < tolerance) break;
        }

        numerator = n;
        denominator = d;
    }


    /// <summary>
    /// Euclid's algorithm. Example: GCD(1920, 1080) steps through remainders 840, 240, 120 and 0,
    /// then returns 120.
    /// </summary>
    private int GCD(int a, int b)
    {
        while (b != 0)
        {
            int temp = b;
            b = a % b;
            a = temp;
        }
        return a;
    }


    /// <summary>
    /// Builds the same four mask regions, here as corner pairs (x1, y1, x2, y2) rather than
    /// position and size. Each corner is turned into a world point and then pulled in towards the
    /// camera.
    /// </summary>
    private void DrawMaskRectangles(DrawEventArgs e)
    {
        var viewportSize = e.Viewport.Size;
        var cameraLocation = e.Viewport.CameraLocation;
        var cameraTarget = e.Viewport.CameraTarget;
        var direction = cameraTarget - cameraLocation;
        direction.Unitize();

        double distance = (cameraTarget - cameraLocation).Length * 0.1;
        var projectionPoint = cameraLocation + direction * distance;

        var maskRects = new[]
        {
        (0, 0, viewportSize.Width, _safeFrame.Top),
        (0, _safeFrame.Bottom, viewportSize.Width, viewportSize.Height),
        (0, _safeFrame.Top, _safeFrame.Left, _safeFrame.Bottom),
        (_safeFrame.Right, _safeFrame.Top, viewportSize.Width, _safeFrame.Bottom)
    };

        foreach (var rect in maskRects)
        {
            var p1 = ConvertToWorld(e.Viewport, rect.Item1, rect.Item2);
            var p2 = ConvertToWorld(e.Viewport, rect.Item3, rect.Item2);
            var p3 = ConvertToWorld(e.Viewport, rect.Item3, rect.Item4);
            var p4 = ConvertToWorld(e.Viewport, rect.Item1, rect.Item4);

            var points = new[] { p1, p2, p3, p4 };

            // Each corner is placed on a sphere around the camera whose radius is a tenth of the
            // camera-to-target distance. The filled polygon then sits just in front of the camera
            // along the corner's own ray.
            for (int i = 0; i < points.Length; i++)
            {
                var vector = points[i] - cameraLocation;
                vector.Unitize();
                points[i] = cameraLocation + vector * distance;
            }

            e.Display.DrawPolygon(points, _maskColor, true);
        }
    }

    /// <summary>
    /// The first corner is repeated at the end to close the polyline, and its points are pulled
    /// towards the camera in the same way as the masks.
    /// </summary>
    private void DrawFrameOutline(DrawEventArgs e)
    {
        var cameraLocation = e.Viewport.CameraLocation;
        var cameraTarget = e.Viewport.CameraTarget;
        var direction = cameraTarget - cameraLocation;
        direction.Unitize();

        double distance = (cameraTarget - cameraLocation).Length * 0.1;

        var points = new[]
        {
        ConvertToWorld(e.Viewport, _safeFrame.Left, _safeFrame.Top),
        ConvertToWorld(e.Viewport, _safeFrame.Right, _safeFrame.Top),
        ConvertToWorld(e.Viewport, _safeFrame.Right, _safeFrame.Bottom),
        ConvertToWorld(e.Viewport, _safeFrame.Left, _safeFrame.Bottom),
        ConvertToWorld(e.Viewport, _safeFrame.Left, _safeFrame.Top)
    };

        for (int i = 0; i < points.Length; i++)
        {
            var vector = points[i] - cameraLocation;
            vector.Unitize();
            points[i] = cameraLocation + vector * distance;
        }

        e.Display.DrawPolyline(points, _frameColor, 2);
    }
    /// <summary>Null while no frame has been set, so callers fall back to the full viewport.</summary>
    public Rectangle? GetSafeFrame() => _safeFrame.IsEmpty ? (Rectangle?)null : _safeFrame;

    /// <summary>
    /// While the flag is true, DrawForeground returns before drawing anything.
    /// </summary>
    public void SetCapturing(bool capturing)
    {
        _isCapturing = capturing;
    }
    /// <summary>
    /// The ratio is derived from the new size, so 1920x1080 gives 1.7778. The frame is recomputed
    /// against the active viewport of the active document only.
    /// </summary>
    public void UpdateTargetSize(int width, int height)
    {
        _targetWidth = width;
        _targetHeight = height;
        AspectRatio = (double)width / height;

        var doc = Rhino.RhinoDoc.ActiveDoc;
        // With no active document, view or viewport, the frame is not recomputed and no redraw is
        // requested. DrawForeground still recomputes the frame on its next call.
        if (doc?.Views?.ActiveView?.ActiveViewport != null)
        {
            UpdateSafeFrame(doc.Views.ActiveView.ActiveViewport);
            doc.Views.Redraw();
        }
    }
}
