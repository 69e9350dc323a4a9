// Stand-in for members of Grasshopper.Kernel.GH_DocumentObject and GH_Document (Grasshopper SDK) that the cloud image components call.
using System;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_DocumentObject
    {
        /// <summary>The stand-in keeps no undo stack: the event gets an id and nothing is stored.</summary>
        public Guid RecordUndoEvent(string name) => Guid.NewGuid();
    }

    public partial class GH_Document
    {
        /// <summary>The host takes no keyboard input, so Escape is never held down.</summary>
        public static bool IsEscapeKeyDown() => false;
    }
}
