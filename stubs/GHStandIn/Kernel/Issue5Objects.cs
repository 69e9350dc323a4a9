// Stand-in for GH_DocumentObject.OnDisplayExpired (Grasshopper SDK): asks the canvas to redraw.
namespace Grasshopper.Kernel
{
    public abstract partial class GH_DocumentObject
    {
        public void OnDisplayExpired(bool redraw)
        {
            if (redraw) Instances.RedrawCanvas();
        }
    }
}
