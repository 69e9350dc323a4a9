/*
 * Defines the public face of a Grasshopper component: its name, category and description, four
 * inputs (a language index and three text fields), fifteen outputs (integers and text lists), a
 * status message and two extra context-menu entries. Grasshopper calls the two registration
 * methods when the component is created. It calls BeforeSolveInstance ahead of each solution. Each
 * added menu entry's handler flips its own public flag and, depending on the new value, opens a
 * web page in the default browser through the shell.
 */
using System;
using System.Timers;

using Rhino;
using Rhino.Geometry;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace GalneTix.ExtraComps
{
    public partial class AlkemycKaballahV1Component : GH_Component
    {
        /// <summary>
        /// Flipped by Menu_info_DoClick on each click; its current value decides whether that click
        /// opens the page.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;

        /// <summary>
        /// The base arguments are, in order, name, nickname, description, ribbon tab and panel, so
        /// the last two decide where the component appears in the toolbar.
        /// </summary>
        public AlkemycKaballahV1Component()
            : base("AlkemycKaballah", "LA_Kaballah",
                "The name and surname of a person and his date of birth can be translated through numerical techniques that Alkemyca Kaballah performs, to recognize the energy of the individual at the various levels of his being. This component is an experiment in numerology inspired by the tradition of Kaballah. Don't believe it, but check it!\nby Marco Verdi",
                "Zallenia", "9.Extra")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Language has no default, so Grasshopper flags the component until it gets a value,
            // while the three text inputs default to an empty string and may be left unconnected.
            pManager.AddIntegerParameter("Language", "Lang", "Select the output texts language (ITA=0; ENG=1)", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "Name", "Input a name as text", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Surname", "Surname", "Input a surname as text", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Birthdate", "Birth", "Input a birthdate as text", GH_ParamAccess.item, "");
            // Indices follow the order of the Add calls above, so reordering or inserting inputs
            // changes which parameter each line locks against renaming.
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
            pManager[3].MutableNickName = false;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {

            // Output indices are fixed by this registration order, and any code writing results by
            // index must stay in step with it; Lottery and the five text outputs are lists, the
            // other nine single integers.
            pManager.AddIntegerParameter("Lottery", "Lot", "The Auspicious Numbers (Have you ever thought about playing the lottery?)", GH_ParamAccess.list); //L0
            pManager.AddIntegerParameter("Sky", "Sky", "Creative energies of the Sky", GH_ParamAccess.item); //L1
            pManager.AddIntegerParameter("Earth", "Earth", "Creative energies of the Earth", GH_ParamAccess.item); //L2
            pManager.AddIntegerParameter("Life", "Life", "Creative energies of the Life level", GH_ParamAccess.item); //L3
            pManager.AddIntegerParameter("Mental", "Mental", "Energies of the Mental body", GH_ParamAccess.item);    //L4
            pManager.AddIntegerParameter("Emotional", "Emotional", "Energies of the Emotional body", GH_ParamAccess.item); //L5
            pManager.AddIntegerParameter("PhysicalEtheric", "PhyEtheric", "Energies of the Physical-Etheric body", GH_ParamAccess.item); //L6
            pManager.AddIntegerParameter("DebitKarmic", "DbtKarmic", "Totality of impersonal Karmic debt remaining", GH_ParamAccess.item);  //L7
            pManager.AddIntegerParameter("LifeKarmic", "LifKarmic", "Energies that represent the Karmic situation encountered in this life in the family and social context", GH_ParamAccess.item); //L8 
            pManager.AddIntegerParameter("ResidualKarma", "RsdlKarma", "Energies that represent the part of the total remaining Karma that is faced in this life", GH_ParamAccess.item);  //L9
            pManager.AddTextParameter("OracleOfLife", "OracleLife", "The Supreme synthesis of Life", GH_ParamAccess.list); //OraLi
            pManager.AddTextParameter("OracleOfPersonality", "OraclePers", "The Supreme synthesis of Personality", GH_ParamAccess.list);  //OraPe
            pManager.AddTextParameter("OracleOfKarma", "OracleKarm", "The Supreme synthesis of Karma", GH_ParamAccess.list);   //OraKa
            pManager.AddTextParameter("ProfileEvolution", "ProfilEvo", "The major evolutionary line", GH_ParamAccess.list); //LiEv
            pManager.AddTextParameter("VirtueFlaw", "VirtueFlaw", "The minor evolutionary line", GH_ParamAccess.list);   //LiEvMi
            // Locks all fifteen output nicknames, indices 0 through 14 matching the Add order
            // above.
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
            pManager[3].MutableNickName = false;
            pManager[4].MutableNickName = false;
            pManager[5].MutableNickName = false;
            pManager[6].MutableNickName = false;
            pManager[7].MutableNickName = false;
            pManager[8].MutableNickName = false;
            pManager[9].MutableNickName = false;
            pManager[10].MutableNickName = false;
            pManager[11].MutableNickName = false;
            pManager[12].MutableNickName = false;
            pManager[13].MutableNickName = false;
            pManager[14].MutableNickName = false;
        }
        protected override void BeforeSolveInstance()
        {
            // Runs before every solution pass, so the status text under the component is reset
            // each time and the component's own nickname stays locked.
            base.BeforeSolveInstance();
            Message = "Alkemyc Kaballah v1.0";
            MutableNickName = false;
        }
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Calling the base first keeps Grasshopper's standard entries ahead of the two added
            // here; each added entry pairs a label, a click handler and an embedded icon resource.
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_A_DoClick, Properties.Resources.AboutComp_icon1_24);
        }
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment flips the flag and then tests its new value, so starting from false
            // the page opens on the first, third and later odd clicks only.
            if (myMenu_info = !myMenu_info)
            {
                // Passing a URL to Process.Start hands it to the shell, which opens it in the
                // default browser.
                System.Diagnostics.Process.Start("https://toolkit-blog.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            // Same toggle pattern as above, using its own flag, so clicks on one entry do not
            // affect the other.
            if (myMenu_A = !myMenu_A)
            {
                System.Diagnostics.Process.Start("https://toolkit-blog.example/blog/numerology-experiment-alkemyc-kaballah-whats-in-a-name");
            }
        }
    }
}
