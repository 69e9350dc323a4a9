// Stand-in for Rhino.Geometry (RhinoCommon): the members the display stand-in and the view-capture files need.
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }
}
