/*
 * Turns the components selected on the Grasshopper canvas into targets for bulk wiring: each solve
 * reads a direction flag, a parameter index and Connect/Disconnect toggles, then acts on every
 * selected component. Connect creates one generic "dummy" Data parameter, tagged by nickname and
 * stacked beside the selection, and wires that index of each component to it. Disconnect is
 * deferred through ScheduleSolution to a callback that rereads the inputs and strips wires from
 * the same index. The "Clean" button on the component finds dummies by the same nicknames and
 * deletes them, so the nickname strings are the shared state linking creation, stacking and
 * cleanup.
 */
using GalneTix.CustomUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GalneTix.ManageComps
{
    public class WireXComponent : GH_Component
    {
        /// <summary>
        /// Flipped by the first menu handler; a link opens only on clicks that turn the flag to
        /// true.
        /// </summary>
        public bool myMenu_info = false;
        /// <summary>
        /// Flipped the same way by the "About" menu handler.
        /// </summary>
        public bool myMenu_A = false;
        /// <summary>
        /// Initializes a new instance of the WireX class.
        /// </summary>
        public WireXComponent() : base("WireX", "LA_WireX", "Smart multiple wire connector/disconnector. This component lets the user select one or more components and establish how to connect a specific input/output parameter to a dummy Data component. Pressing \"Clean\" button removes all the \"dummy\" components from canvas\nby Alex Rowan", "Zallenia", "4.Manage")
        {
        }

        public override void CreateAttributes()
        {
            // Replaces the default attributes with a button captioned "Clean" whose click runs
            // FunctionToRunOnClick.
            m_attributes = new ButtonUIbasicAttributes(this, "Clean", FunctionToRunOnClick, "");
        }

        public void FunctionToRunOnClick()
        {
            GH_Document doc = OnPingDocument();
            // Runs outside any solution, straight from the button click, and reports whether at
            // least one dummy was found and removed.
            Boolean toremove = this.RemoveObjALLCallback(doc);
            if (toremove)
            {
                MessageBox.Show("All \"dummy\" components have been removed!", "GalneTix | WireX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("None \"dummy\" components to remove!", "GalneTix | WireX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("IN_OUT", "IN_OUT", "If \"True\" refers to Input parameters, if \"False\" refers to Output parameters", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Param", "Param", "Index of the Input/Output parameter to connect", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Connect", "Connect", "Connect the selected Input/Output parameter to a dummy Data component", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Disconnect", "Disconnect", "Disconnect the selected Input/Output parameter from components", GH_ParamAccess.item);
            // All four inputs keep fixed nicknames so the user cannot rename them.
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
            pManager[3].MutableNickName = false;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

       

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locks the component's own nickname before every solve.
            MutableNickName = false;
        }

         
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_A_DoClick, Properties.Resources.AboutComp_icon1_24);
        }




        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            if (myMenu_info = !myMenu_info)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start("https://toolkit-docs.example/blog/wirex-smart-grasshopper-connector/");
            }
        }




        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool p0 = false;
            // Each input is required: if any of the four values cannot be read, the solve ends
            // with nothing changed.
            if (!DA.GetData<bool>(0, ref p0)) return;
            bool bInOut = p0;
            int p1 = 0;
            if (!DA.GetData<int>(1, ref p1)) return;
            bool p2 = false;
            if (!DA.GetData<bool>(2, ref p2)) return;
            bool p3 = false;
            if (!DA.GetData<bool>(3, ref p3)) return;



            // The message under the component shows the current direction: True targets inputs,
            // False targets outputs.
            if (bInOut)
            {
                Message = "Dummy←IN";
            }
            else
            {
                Message = "OUT→Dummy";
            }

            List<GH_Component> SelObjSearch = new List<GH_Component>();
            double XcoordPivot = 0;
            double YcoordPivot = 0;

            GH_Document thisDoc = OnPingDocument();

            Param_GenericObject dataComp = null;
           

            // Targets come from the canvas selection, not from inputs; OfType keeps only
            // GH_Component objects, so selected parameters or other objects are ignored.
            List<IGH_DocumentObject> ManageCompsSel = thisDoc.SelectedObjects();
            if (ManageCompsSel.Count > 0)
            {
               SelObjSearch = ManageCompsSel.OfType<GH_Component>().ToList();
                
            }
            else
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No components selected!");
                return;
            }


            List<Param_GenericObject> DataSearch = new List<Param_GenericObject>();


            // Counts existing dummies of the matching direction only; that count stacks the new
            // dummy below earlier ones.
            for (int i = 0; i < thisDoc.ObjectCount; i++)
            {
                IGH_DocumentObject obj = thisDoc.Objects[i];
                if (bInOut)
                {
                    if (obj.NickName.Equals("WireXdataIN", StringComparison.Ordinal))
                    {
                        if (obj != null && typeof(Param_GenericObject).IsAssignableFrom(obj.GetType()))
                        {
                            DataSearch.Add((Param_GenericObject)obj);
                        }
                    }
                }
                else
                {
                    if (obj.NickName.Equals("WireXdataOUT", StringComparison.Ordinal))
                    {
                        if (obj != null && typeof(Param_GenericObject).IsAssignableFrom(obj.GetType()))
                        {
                            DataSearch.Add((Param_GenericObject)obj);
                        }
                    }
                }
            }


           
            try
            {
                // Average throws on an empty list, which happens when the selection held no
                // components, so that case is reported as an error and the solve stops.
                YcoordPivot = SelObjSearch.Average(c => c.Attributes.Pivot.Y);

            }
            catch (Exception)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid component selected!");
                return;
            }
               


            // Connect creates a single dummy per solve, placed 100 units left of the selection's
            // average left edge so it sits on the input side.
            if (bInOut && p2)
            {
                //positioning X
                XcoordPivot = SelObjSearch.Average(c => c.Attributes.Bounds.Left);
                

                if (DataSearch.Count() < 0)
                {
                    dataComp = CreateDummyData(thisDoc, bInOut);
                }
                else
                {
                    // Each existing dummy shifts the new one 40 units down: with 3 found, ADD is
                    // 120 and the pivot is (average left − 100, average pivot Y + 120).
                    float ADD = DataSearch.Count() * 40;
                    dataComp = CreateDummyData(thisDoc, bInOut);
                    dataComp.Attributes.Pivot = new PointF((float)XcoordPivot - 100, (float)YcoordPivot + ADD);
                }
               

            }
            else if (!bInOut && p2)
            {

                //positioning X
                XcoordPivot = SelObjSearch.Average(c => c.Attributes.Bounds.Right);


                if (DataSearch.Count() < 0)
                {
                    dataComp = CreateDummyData(thisDoc, bInOut);
                }
                else
                {
                    float ADD = DataSearch.Count() * 40;
                    dataComp = CreateDummyData(thisDoc, bInOut);
                    // Output dummies mirror the input case on the right: average right edge plus
                    // 100, with the same 40-unit stacking.
                    dataComp.Attributes.Pivot = new PointF((float)XcoordPivot + 100, (float)YcoordPivot + ADD);
                }
            }

            // When Connect and Disconnect are both true, only Connect runs. One dummy serves all
            // selected components: for inputs it becomes a source of each Input[p1]; for outputs
            // it takes each Output[p1] as a source. An index outside any component's parameter
            // list throws and lands in the catch.
            if (SelObjSearch.Count >= 1 && p2)
            {
                
                try
                {
                    foreach (GH_Component itemSelected in SelObjSearch)
                    {
                        if (bInOut)
                        {
                            // AddSource adds the dummy to whatever sources Input[p1] already has.
                            itemSelected.Params.Input[p1].AddSource(dataComp);
                        }
                        else
                        {

                            dataComp.AddSource(itemSelected.Params.Output[p1]);
                        }
                    }



                }
                catch (Exception)
                {
                    // Only "Input" or "Output" enters the error text; it names the index that
                    // failed.
                    string ParamInOut = InOutMessage(bInOut);
                    MessageBox.Show(string.Format("Some Params index not exist at {0}[{1}] !\nPlease. check \"Param\" value", ParamInOut, p1), "GalneTix | WireX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Document edits are deferred through ScheduleSolution so they happen after
                    // the current solution ends, not while it is running. The callback removes
                    // only the dummy created in this run, together with its wires.
                    thisDoc.ScheduleSolution(5, d => { dataComp.IsolateObject(); d.RemoveObject(dataComp, false); });
                }
                


            }else if (SelObjSearch.Count >= 1 && p3)
            {
                // Wire removal waits until the current solution ends; the callback has no data
                // access object, so it reads the inputs again itself.
                thisDoc.ScheduleSolution(5, RemoveConnectionsCallback);
            }




        }

        /// <summary>
        /// Maps the direction flag to the label used in error messages.
        /// </summary>
        public string InOutMessage(bool LeftRight)
        {
            return LeftRight ? "Input" : "Output";
        }

        /// <summary>
        /// Returns the smallest Bounds.Bottom among the given dummies, or 0 when the list is empty.
        /// </summary>
        public double RetrieveMinYcoord(List<Param_GenericObject> ListOfDataComp)
        {
            List<double> FindMinYcoord = new List<double>();
            double CompareY = 0;
            if (ListOfDataComp.Count() > 0)
            {
                
                foreach (Param_GenericObject item in ListOfDataComp)
                {
                    FindMinYcoord.Add(item.Attributes.Bounds.Bottom);
                }

                CompareY = FindMinYcoord.Min();

            }

            return CompareY;
           
        }


        public Param_GenericObject CreateDummyData(GH_Document doc, bool LeftRight)

        {
            // NickName is what later searches and the Clean button match on, so it must stay
            // "WireXdataIN" or "WireXdataOUT".
            Param_GenericObject dataDummy = new Param_GenericObject();
            dataDummy = new Param_GenericObject();
            dataDummy.Name = "WireX \"dummy\" Data component";
            // Attributes are created before the object is added so the caller can set
            // Attributes.Pivot straight after the call.
            dataDummy.CreateAttributes();
            if (LeftRight)
            {
                dataDummy.Name = "WireX \"dummy IN\" Data component";
                dataDummy.NickName = "WireXdataIN";
            }
            else
            {
                dataDummy.Name = "WireX \"dummy OUT\" Data component";
                dataDummy.NickName = "WireXdataOUT";
            }
            dataDummy.Description = "This \"dummy\" has been generated by WireX component (GalneTix)";
            // Added to the document without recording undo; the caller sets the position
            // afterwards.
            doc.AddObject(dataDummy, false);
            return dataDummy;
        }


        /// <summary>
        /// Any object with either dummy nickname is removed, whatever created it, and the return
        /// value reports whether any matched.
        /// </summary>
        private Boolean RemoveObjALLCallback(GH_Document doc)
        {
            List<IGH_DocumentObject> RemoveData = new List<IGH_DocumentObject>();
            foreach (IGH_DocumentObject objRemoveGUID in doc.Objects)
            {
                if (objRemoveGUID.NickName == "WireXdataIN" || objRemoveGUID.NickName == "WireXdataOUT")
                {
                    RemoveData.Add(objRemoveGUID);
                }
            }
            // Removal runs in a second loop, so doc.Objects is not changed while the first loop
            // enumerates it; IsolateObject drops the object's wires before it leaves the document.
            foreach (IGH_DocumentObject obj in RemoveData)
            {
                obj.IsolateObject();
                doc.RemoveObject(obj, false);
                
            }

            return RemoveData.Count > 0;
        }

        /// <summary>
        /// Runs as a scheduled callback after the solve that requested it and rereads the
        /// selection, which may have changed in between.
        /// </summary>
        private void RemoveConnectionsCallback(GH_Document doc)
        {
            List<GH_Component> SelObjSearch = new List<GH_Component>();
            List<IGH_DocumentObject> ManageCompsSel = doc.SelectedObjects();
            if (ManageCompsSel.Count > 0)
            {
                SelObjSearch = ManageCompsSel.OfType<GH_Component>().ToList();

            }
            else
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No components selected!");
                return;
            }

            //get IN/OUT parameter
            IGH_Goo inputParam1 = (IGH_Goo)Params.Input[0].VolatileData.get_Branch(0)[0];
            // Takes the first item of the first branch of inputs 0 and 1 and casts it to the
            // direction flag and the parameter index.
            bool typeIN_OUT = false;
            inputParam1.CastTo(out typeIN_OUT);

            //get Param Index
            IGH_Goo inputParam2 = (IGH_Goo)Params.Input[1].VolatileData.get_Branch(0)[0];
            int indexCompParam = 0;
            inputParam2.CastTo(out indexCompParam);

            
            string ParamInOut=string.Empty;
            foreach (GH_Component itemSelected in SelObjSearch)
            {
                
                try
                {
                    if (typeIN_OUT)
                    {
                        ParamInOut = "Input";
                        // RemoveAllSources clears every wire into that input, not only wires from
                        // dummies.
                        if (itemSelected.Params.Input[indexCompParam].SourceCount >0)
                        {
                            itemSelected.Params.Input[indexCompParam].RemoveAllSources();
                        }
                        else
                        {
                            MessageBox.Show(string.Format("No connection/s detected at {0}[{1}] !\nPlease, check it", ParamInOut, indexCompParam), "GalneTix | WireX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // This return ends the whole loop, so components after the first one
                            // without a connection are left untouched.
                            return;
                        }
                        
                    }
                    else
                    {
                        ParamInOut = "Output";
                        // The count check keeps the index in range on the output side; on the
                        // input side a bad index throws and is caught below.
                        if (itemSelected.Params.Output.Count() >= indexCompParam + 1 && itemSelected.Params.Output[indexCompParam].Recipients.Count() != 0)
                        {
                            //I have to do this longer procedure because IGH_Params.Remove method automatically shrink the collection!!!
                            IGH_Param paramOUT = itemSelected.Params.Output[indexCompParam];
                            List<IGH_Param> recipientOUT = new List<IGH_Param>();
                            foreach (IGH_Param dataSourceReceiver in paramOUT.Recipients)
                            {
                                recipientOUT.Add(dataSourceReceiver);
                            }
                            // Recipients are copied first because each RemoveSource changes
                            // paramOUT's recipient list during the loop.
                            foreach (IGH_Param Recipient in recipientOUT)
                            {
                                Recipient.RemoveSource(paramOUT);
                            }
                            
                        }
                        else
                        {
                            MessageBox.Show(string.Format("No connection/s detected at {0}[{1}] !\nPlease, check it", ParamInOut, indexCompParam), "GalneTix | WireX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Unlike the returns above, an exception only reports the error, and the loop
                    // goes on to the next selected component.
                    MessageBox.Show(string.Format("No connection/s detected at {0}[{1}] !\nPlease, check it", ParamInOut, indexCompParam), "GalneTix | WireX", MessageBoxButtons.OK, MessageBoxIcon.Error);

                }

                
            }
            


        }


        /// <summary>
        /// Puts the component in the primary section of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // 24-pixel icon shown on the toolbar and on the canvas.
                return (Properties.Resources.WireX_icon1_24);
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("38A291F4-776C-4158-A86E-7F5CCA3209B4"); }
        }
    }
}
