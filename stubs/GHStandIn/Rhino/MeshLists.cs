// Stand-in for RhinoCommon's mesh lists (Rhino.Geometry.Collections: MeshVertexList, MeshFaceList, MeshTextureCoordinateList) and Point2f, as plain lists.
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
    public partial class MeshVertexList : List<Point3d>
    {
        public int Add(float x, float y, float z) => Add((double)x, y, z);
        public int Add(double x, double y, double z)
        {
            Add(new Point3d(x, y, z));
            return Count - 1;
        }
    }

    public partial class MeshFaceList : List<int[]>
    {
        public int AddFace(int vertex1, int vertex2, int vertex3) { Add(new[] { vertex1, vertex2, vertex3 }); return Count - 1; }
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { Add(new[] { vertex1, vertex2, vertex3, vertex4 }); return Count - 1; }
    }

    public partial class MeshTextureCoordinateList : List<Point2f>
    {
        public int Add(float s, float t)
        {
            Add(new Point2f(s, t));
            return Count - 1;
        }
    }
}
