/*
 * Fills a value list wired to the ValueList input with keys and items from two text lists,
 * optionally wrapping each item in double quotes, and outputs the list's current value.
 * SolveInstance copies the Keys and Items inputs into the keys and items fields.
 * ParamSourcesChanged runs when a wire to the ValueList input changes and refills every connected
 * value list from those fields. The refill therefore uses the data of the last solve, so Keys and
 * Items need solved data before the value list is connected.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using System.Windows.Forms;
using System.Diagnostics;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace GalneTix.ManageComps
{
    public class ValueListPopulateComponent : GH_Component
    {
        /// <summary>
        /// Filled by SolveInstance and read by ParamSourcesChanged. They persist between solves so
        /// the event handler can use them without solving.
        /// </summary>
        List<string> keys = new List<string>();
        List<string> items = new List<string>();
        public bool myMenu_info = false;
        public bool myMenu_A = false;

        /// <summary>
        /// Initializes a new instance of the ValueListPopulateComponent class.
        /// </summary>
        public ValueListPopulateComponent()
          : base("ValueListPopulator", "LA_ValueListPopulator",
              "Build your custom Value list setting a keys list and its value items. You can add quotes to the value items.\n" +
            "by Jane Doe",
              "Zallenia", "4.Manage")
        {
            // Subscribed once in the constructor, so the handler runs on every wire change of any
            // parameter and filters for input 0 itself.
            Params.ParameterSourcesChanged += ParamSourcesChanged;
        }

        /// <summary>
        /// This function is called when an input parameter has been changed
        /// </summary>
        private void ParamSourcesChanged(object sender, GH_ParamServerEventArgs e)
        {
            //if it's the value list parameter that has changed
            if (e.ParameterSide == GH_ParameterSide.Input && e.ParameterIndex == 0)
            {
                // A value list is accepted only when Keys and Items each have exactly one wire.
                // Otherwise every source of ValueList is removed again, undoing the connection
                // just made.
                if (!(Params.Input[1].SourceCount == 1) | !(Params.Input[2].SourceCount == 1)) //if not have 2 sources as on inputs 1 & 2
                    e.Parameter.RemoveAllSources();
                else
                {
                    //ADDED QUOTES HERE
                    bool isInputActive = false;
                    // Quotes is read directly from the data its first source already holds; if
                    // that source holds several booleans, the last one decides.
                    if (Params.Input[3].SourceCount > 0)
                    {
                        foreach (IGH_Goo gh in Params.Input[3].Sources[0].VolatileData.AllData(false))
                        {
                            gh.CastTo<bool>(out isInputActive);
                        }
                    }
                    foreach (IGH_Param source in e.Parameter.Sources)
                    {
                        if (source is GH_ValueList)
                        {
                            GH_ValueList valueList = source as GH_ValueList;
                            // The old key, if any is selected, is kept
                            // so the same key can be reselected after the refill.
                            string previousValue = valueList.SelectedItems.Count > 0 ? valueList.SelectedItems[0].Name : null;
                            // The items are rebuilt from scratch. indexList defaults to 0, so the
                            // first item is selected when the old key is no longer present.
                            valueList.ListItems.Clear();
                            int indexList = 0;
                            if (isInputActive)
                            {
                                string itemsString;
                                // The loop runs over the shorter of the Keys and Items counts.
                                for (int i = 0; i < Math.Min(items.Count, keys.Count); i++)
                                {
                                    // With Quotes on, an item Red becomes the expression "Red" in
                                    // quotes, so the value list outputs the text rather than
                                    // evaluating it.
                                    itemsString = "\"" + items[i] + "\"";
                                    valueList.ListItems.Add(new GH_ValueListItem(keys[i], itemsString));
                                    if (previousValue == keys[i]) { indexList = i; }
                                }
                            }
                            else
                            {
                                string itemsString;
                                for (int i = 0; i < Math.Min(items.Count, keys.Count); i++)
                                {
                                    // Without quotes the item text is used as the expression as it
                                    // stands.
                                    itemsString = items[i];
                                    valueList.ListItems.Add(new GH_ValueListItem(keys[i], itemsString));
                                    if (previousValue == keys[i]) { indexList = i; }
                                }
                            }

                            // If several keys equal the old one, the last of them is selected.
                            valueList.SelectItem(indexList);
                            valueList.ListMode = GH_ValueListMode.DropDown;
                            // ExpireSolution(false) marks the value list for re-solving without
                            // starting a new solution at once.
                            valueList.ExpireSolution(false);
                        }
                    }
                }
            }
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_A_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // Flips the flag and opens the page only when the flag ends up true.
            if (myMenu_info = !myMenu_info)
            {
                Process.Start("https://blog.example/toolkit/");
            }
        }

        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            // Same toggle as Menu_info_DoClick, with its own flag.
            if (myMenu_A = !myMenu_A)
            {
                Process.Start("https://blog.example/toolkit-v1-2-9-fix-and-small-updates/#vl_popul");
            }
        }

        /// <summary>
        /// All four inputs are optional, so SolveInstance still runs and reports each missing input
        /// itself.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("ValueList", "VL", "Connect a Value List to populate with keys and items values", GH_ParamAccess.item);
            pManager.AddTextParameter("Keys", "K", "Value List Keys", GH_ParamAccess.list);
            pManager.AddTextParameter("Items", "I", "Value List Items", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Quotes", "Q", "Adds quotes to Value List items", GH_ParamAccess.item);
            Params.Input[0].Optional = true;
            Params.Input[1].Optional = true;
            Params.Input[2].Optional = true;
            Params.Input[3].Optional = true;
            Params.Input[0].MutableNickName = false;
            Params.Input[1].MutableNickName = false;
            Params.Input[2].MutableNickName = false;
            Params.Input[3].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Selected value", "V", "Selected Item value", GH_ParamAccess.item);
            Params.Output[0].MutableNickName = false;
        }

        /// <summary>
        /// Refreshes keys and items from the inputs on every solve and passes the ValueList text
        /// through to the output. The fields are cleared first, so a failed read leaves them empty
        /// instead of holding the previous solve's data.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Clear previous list
            keys.Clear();
            items.Clear();

            //Input
            bool hasMissingInput = false;
            string valueList = string.Empty;
            // Input 0 receives the connected value list's current value as text.
            if (!DA.GetData(0, ref valueList))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter Value List failed to collect data.");
                // This flag turns true when any input fails, and then the component skips
                // output.
                hasMissingInput = true;
            }
            if (!DA.GetDataList(1, keys))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter Keys failed to collect data.");
                hasMissingInput = true;
            }
            if (!DA.GetDataList(2, items))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter Items failed to collect data.");
                hasMissingInput = true;
            }
            bool isInputActive = false;
            // Quotes is read only when wired; unwired, it counts as false and a remark says so.
            if (Params.Input[3].SourceCount == 0) //if quotes input is not active add a remark
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Quotes is false by default!");
            }
            else
            {
                DA.GetData(3, ref isInputActive); //else collect it
            }

            if (hasMissingInput) { return; } //if keys or items list are empty then exit
            else
            {
                // Output
                DA.SetData(0, valueList);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.valuelistPop_icons2_24;

        public override Guid ComponentGuid
        {
            get { return new Guid("72017D7D-C13F-458A-BADF-762CFFCBB630"); }
        }
    }
}
