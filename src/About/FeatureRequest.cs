/*
 * A component that works as a link: placing it on the canvas opens the tool-request page in the
 * browser and then deletes the component from the active document. It has no parameters or solving
 * logic, and its attributes class adds nothing beyond the default.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;

namespace GalneTix.About
{
    public class FeatureRequest : GH_Component
    {

        public FeatureRequest()
          : base("ATk FeatureRequest", "Request",
            "Request a new ATk tool/feature",
            "Zallenia", "0.About")
        {
        }

        public override void CreateAttributes()
        {
            m_attributes = new FeatureRequestAttributes(this);
        }

        public override void AddedToDocument(GH_Document document)
        {
            // The page opens before the base class finishes adding the object.
            Process.Start("https://repo.example/toolkit/issues/new/choose");
            base.AddedToDocument(document);
            // The component is removed from the active canvas's document rather than from the
            // document passed in, right after the base call has added it.
            GH_Document doc = Instances.ActiveCanvas.Document;
            doc.RemoveObject(base.Attributes, true);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {

        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ATk_req_icons3_24;
        public override Guid ComponentGuid => new Guid("75E69CC4-9AE3-44D3-BF1B-348EFD55BA26");
        
        public class FeatureRequestAttributes : GH_ComponentAttributes
        {
            public FeatureRequestAttributes(IGH_Component FeatureRequest) : base(FeatureRequest) { }
        }
    }
}
