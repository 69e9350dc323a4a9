// Stand-in for Rhino.RhinoDoc (RhinoCommon): the active document's model tolerance, as the geometry components read it.
namespace Rhino
{
    public partial class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}
