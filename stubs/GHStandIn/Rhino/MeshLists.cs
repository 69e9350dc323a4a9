// Stand-in for RhinoCommon's mesh texture coordinates (Rhino.Geometry.Collections.MeshTextureCoordinateList) and Point2f, as a plain list.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
    }

    public partial class Mesh
    {
        public Collections.MeshTextureCoordinateList TextureCoordinates { get; } = new Collections.MeshTextureCoordinateList();
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class MeshTextureCoordinateList : List<Point2f>
    {
        public int Add(float s, float t)
        {
            Add(new Point2f(s, t));
            return Count - 1;
        }
    }
}
