/*
 * Switches which gradient library file in a folder is active by renaming files named
 * grasshopper_gradients.<ext>: the chosen one takes the .xml extension and the previously active
 * one gets its stored extension back. SolveInstance scans the folder and keeps a storage file in
 * the user's personal (Documents) folder. That file lists each library as an "Ext_checksum" line
 * and appends "_[XML-Active]" to the active one, and activation, reset and outputs all work from
 * it. When Run turns on, SolutionCallback builds a value list of the found extensions and wires it
 * into LibName. Reset restores extensions by checksum, deletes the storage file and removes that
 * value list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using System.Diagnostics;
using System.IO;
using GalneTix.Functions;
using System.Runtime.InteropServices;
using GalneTix.Utils;

namespace GalneTix.ManageComps
{
    public class SwitchGradLibraryV2Component : GH_Component
    {
        /// <summary>
        /// Results of the latest folder scan. FilesPathList, FilesExtList and Checksum are kept
        /// parallel by index, so entry i of each describes the same file. SolveInstance replaces
        /// the paths and clears the other two lists before refilling them on every run.
        /// </summary>
        GradLibraryFiles GradLib = new GradLibraryFiles
        {
            FilesPathList = new string[0],
            FilesNameList = new List<string>(),
            FilesExtList = new List<string>(),
            Checksum = new List<string>(),
        };

        /// <summary>
        /// One value list instance is reused for the whole life of the component: SolveInstance
        /// clears its items, and SolutionCallback refills it and adds it to the document.
        /// </summary>
        public GH_ValueList valueList = new GH_ValueList();
        /// <summary>
        /// Remembers whether Run was already true on the previous solve, so the value list is
        /// rebuilt only when Run goes from false to true; SolveInstance sets it back to false
        /// whenever Run is false.
        /// </summary>
        public bool oldstate = false;
        /// <summary>
        /// Toggle flags for the two context-menu entries, flipped by their click handlers.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;

        public SwitchGradLibraryV2Component()
          : base("SwitchGradLibrary", "LA_GHGradLib",
              "This component lets the User switch among different Grasshopper Gradient Libraries previously loaded with a custom extension name in the GH Settings Folder." +
            " Right-click on the component to read more about it.\n" +
            "by Jane Doe",
              "Zallenia", "4.Manage")
        {
        }

        /// <summary>
        /// The five inputs are read by index: 0 Folder, 1 Run, 2 LibName, 3 Activate, 4 Reset.
        /// SolveInstance, SolutionCallback and the wiring of the value list rely on this order, so
        /// inserting a parameter shifts every index. An unwired LibName falls back to its default
        /// "Default".
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Folder", "Folder", "Folder to search", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Run", "Run", "Run the component", GH_ParamAccess.item);
            pManager.AddTextParameter("LibName", "LibName", "Name of the XML library file", GH_ParamAccess.item, "Default");
            pManager.AddBooleanParameter("Activate", "Activate", "Activate the selected Gradient Library", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Reset", "Reset", "Reset curent settings to default. Delete the storage file (.zallenia) and reinstates the Grasshopper default library", GH_ParamAccess.item);
            Params.Input[0].MutableNickName = false;
            Params.Input[1].MutableNickName = false;
            Params.Input[2].MutableNickName = false;
            Params.Input[3].MutableNickName = false;
            Params.Input[4].MutableNickName = false;
            // Reset is optional so the component still solves without it; SolveInstance then
            // treats Reset as false.
            Params.Input[4].Optional = true;
        }

        /// <summary>
        /// Output 0 lists the libraries and output 1 the extension of the active one. Both are set
        /// only at the very end of SolveInstance, so every early return leaves them empty.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("LibList", "LibList", "List of the custom gradients libraries", GH_ParamAccess.list);
            pManager.AddTextParameter("LibSel", "LibSel", "Name of the XML library file activated", GH_ParamAccess.item);
            Params.Output[0].MutableNickName = false;
            Params.Output[1].MutableNickName = false;
        }

        /// <summary>
        /// Locks the component's own nickname before each solve, matching the locked parameter
        /// nicknames set at registration.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu); 
            // Both entries open a web page in the default browser through Process.Start.
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_A_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment flips the flag and the test uses the new value, so the page opens
            // only on clicks that set the flag to true.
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
                Process.Start("https://blog.example/grasshopper-gradients-management/");
            }
        }

        /// <summary>
        /// Runs in fixed stages: read the inputs, scan the folder, create the storage file on Run,
        /// activate the chosen library on Activate, reset on Reset, then build the outputs from the
        /// storage file. Each stage reads the storage file from disk again, so a later stage sees
        /// the renames and rewrites made by an earlier one in the same solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> LibListSelPath = new List<string>();
            string SelectedGradientLibrary = string.Empty;

            //Input
            string DirPath = string.Empty;
            // Folder and Run are required; without data the solve ends before anything is scanned
            // or renamed.
            if (!DA.GetData(0, ref DirPath)) { return; }
            bool BoolControl = false;
            if (!DA.GetData(1, ref BoolControl)) { return; }
            // Re-arms the rising-edge check, so the next time Run becomes true the value list is
            // rebuilt.
            if (BoolControl == false) { oldstate = false; }

            // Placeholder only; the GetData calls below overwrite it, and an unwired LibName
            // yields its default "Default".
            string LibName = "Connect the GHgradLib (Value List)";

            // With nothing wired to LibName and Run off, the component only warns and reads
            // LibName: no scan, no file changes and no outputs. Once Run is on, or a value list is
            // wired, the full path below runs.
            if (Params.Input[2].SourceCount <= 0 && BoolControl == false) //Connect GradLib (Default)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please, click on Run!");
                DA.GetData(2, ref LibName);
            }
            else
            {
                DA.GetData(2, ref LibName);

                bool MakeActivation = false;
                // Activate has no default, so it must be wired; without data the solve stops here
                // even when Run is on.
                if (!DA.GetData(3, ref MakeActivation)) { return; }

                bool ResetVar = false;
                // Reset is read only when wired; an unwired Reset stays false and a remark is
                // shown instead.
                if (Params.Input[4].SourceCount > 0)
                {
                    DA.GetData(4, ref ResetVar);
                }
                else
                {
                    ResetVar = false;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "If Reset is true will restore default settings!");
                }



                //Check if the path is a valid directory path, or exit
                if (!Directory.Exists(DirPath))
                {
                    // A missing folder stops the solve before the scan, so no storage file or
                    // library file is touched.
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Folder not exist!");
                    return;
                }
                else
                {


                    //FILE CHECK
                    string ReadFileValue = "grasshopper_gradients";
                    // Only files directly in the folder whose name starts with
                    // "grasshopper_gradients." are taken. The path array is replaced and the
                    // extension and checksum lists are cleared, so all three end up the same
                    // length and in the same order.
                    GradLib.FilesPathList = Directory.GetFiles(DirPath, ReadFileValue + ".*", SearchOption.TopDirectoryOnly);
                    GradLib.FilesExtList.Clear();
                    GradLib.Checksum.Clear();
                    foreach (String value in GradLib.FilesPathList)
                    {
                        // Takes the extension without its dot and upper-cases the first letter.
                        // For "grasshopper_gradients.warm", the extension ".warm" splits into ""
                        // and "warm", giving "Warm". This capitalised form is what the value list
                        // shows, what LibName carries and what the storage file records before the
                        // underscore.
                        String extActual = Path.GetExtension(value).Split(new char[] { '.' })[1];
                        string Ext = extActual.Substring(0, 1).ToUpper() + extActual.Substring(1);
                        GradLib.FilesExtList.Add(Ext);
                        // The checksum is stored next to the extension so that reset can recognise
                        // a file after its extension has changed.
                        GradLib.Checksum.Add(CustomFX.GetChecksum(value));
                    }

                    // With no matching files the solve stops with a warning and the outputs stay
                    // empty.
                    if (GradLib.FilesExtList.Count == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No files \"" + ReadFileValue + "\" found in the folder.");
                        return;
                    }
                    else
                    {
                        //STORAGE CHECK:
                        GH_Document gh_Doc = OnPingDocument();
                        // The storage file sits in the user's personal folder, not in the scanned
                        // folder, so one storage file serves whichever folder is wired.
                        string aumPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        string aumFile = "SwitchGHGradLib.zallenia";
                        int aumControl = 0;
                        bool XMLLoaded = false;
                        List<string> aumListSetup = new List<string>();
                        List<string> storageFile_AddLines = new List<string>();
                        string path = Path.Combine(aumPath, aumFile);
                        // Stays 0 unless a storage entry at index 6 or later matches LibName, so
                        // any value below 6 means no match.
                        int XMLIndex = 0;
                        string XML = "";
                        string FinalName = ""; //returns
                        string pathGrads = "";
                        string pathGradsOLD = "";
                        // Appended to the storage entry of the library that currently owns the
                        // .xml name. When the checksum holds no underscore, an active entry splits
                        // on '_' into three parts: the extension, the checksum and "[XML-Active]".
                        string checkIsActive = "_[XML-Active]";


                        // Re-set GradLib Value List
                        if (BoolControl == true)
                        {
                            // Only on the rising edge of Run: the value list is emptied and
                            // SolutionCallback is scheduled 5 ms later. The document runs that
                            // callback before its next solution.
                            if (oldstate == false)
                            {
                                valueList.ListItems.Clear();
                                OnPingDocument().ScheduleSolution(5, SolutionCallback);
                            }
                            oldstate = true;

                            // The storage file is written only when Run is on and no file exists
                            // yet. An existing file is kept as it is, so changes to the folder
                            // reach it only after a reset deletes it.
                            if (!File.Exists(path))
                            {
                                // This entry never reaches the output, because every output branch
                                // below clears the list first.
                                LibListSelPath.Add("Default");
                                XMLIndex = 0;
                                for (int i = 0; i < GradLib.FilesPathList.Count(); i++)
                                {
                                    // Each entry joins the capitalised extension and the checksum
                                    // with '_', in folder-scan order.
                                    aumListSetup.Add(GradLib.FilesExtList[i] + "_" + GradLib.Checksum[i]);
                                }
                                storageFile_AddLines.Add("STORAGE FILE FOR \"SwitchGradLibrary\" a Grasshopper component from GALNETIX (Jane Doe)");
                                storageFile_AddLines.Add("Here is the list of all the custom grasshopper_gradients.xml files (initially stored as .customExtension)");
                                storageFile_AddLines.Add("More info here: https://docs.example/gradients-management");
                                // The "\n" inside this entry makes WriteAllLines emit an extra
                                // blank line. The file then has six header lines (three text
                                // lines, the separator, the blank line and "YOUR LIST:"), and
                                // library entries start at index 6, which is why every loop over
                                // the file starts there.
                                storageFile_AddLines.Add("############################################>>--v.0.0.1--<<############################################\n");
                                storageFile_AddLines.Add("YOUR LIST:");
                                storageFile_AddLines.AddRange(aumListSetup); //add each item of whatever list to the list
                                File.WriteAllLines(path, storageFile_AddLines);
                            }
                        }

                        //STORAGE INPUT:
                        int libNameSourceCount = Params.Input[2].SourceCount; //get the current number of connections of LibName Input


                        // This block runs whenever Activate is true, whether or not LibName is
                        // wired.
                        if (
                            (MakeActivation == true && libNameSourceCount > 0)
                            || (MakeActivation == true && libNameSourceCount <= 0)
                            )
                        {
                            if (File.Exists(path))
                            {
                                // The whole storage file, header included, is loaded so it can be
                                // rewritten with the same indices.
                                string[] ReadFile = File.ReadAllLines(path);
                                LibListSelPath.Clear();
                                for (int i = 0; i < ReadFile.Length; i++)
                                {
                                    LibListSelPath.Add(ReadFile[i].ToString());
                                }

                                //get index of LibName
                                for (int i = 0; i < LibListSelPath.Count; i++)
                                {
                                    // Only entries after the header are compared, by their
                                    // extension field.
                                    if (i >= 6 && LibListSelPath[i].Split(new char[] { '_' })[0] == LibName)
                                    {
                                        // The loop does not stop at a match, so if two entries
                                        // share an extension the last one wins.
                                        XMLIndex = i;
                                    }
                                }

                                // No entry matched, so the swap and first-activation steps below,
                                // which both need an index of at least 6, are skipped and the
                                // files stay unchanged.
                                if (XMLIndex < 6)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "\"" + LibName + "\" is not in the storage file.");
                                }
                                // Finds the entry marked active and swaps: first the .xml file
                                // goes back to that entry's extension, then the chosen file takes
                                // the .xml name, which the first move has freed. Example: with
                                // "Cool" active and LibName "Warm", grasshopper_gradients.xml
                                // becomes grasshopper_gradients.cool, then
                                // grasshopper_gradients.warm becomes grasshopper_gradients.xml.
                                for (int i = 0; i < LibListSelPath.Count; i++)
                                {
                                    if (XMLIndex >= 6 && LibListSelPath[i].Contains(checkIsActive) == true) //si trova su un file attivo
                                    {
                                        //SORGENTE
                                        XMLLoaded = true;
                                        aumControl = i;
                                        //Toglie _[XML-Active] dal file XML correntemente attivo
                                        FinalName = LibListSelPath[i].Split(new char[] { '_' })[0] + "_" + LibListSelPath[i].Split(new char[] { '_' })[1];
                                        LibListSelPath[i] = FinalName;
                                        string tolowerName = FinalName.Split(new char[] { '_' })[0].ToLower();
                                        // The stored extension is lower-cased to form the file
                                        // name, so "Cool" gives grasshopper_gradients.cool.
                                        pathGradsOLD = Path.Combine(DirPath, ReadFileValue + "." + tolowerName);
                                        pathGrads = Path.Combine(DirPath, ReadFileValue + ".xml");
                                        //Cambiano le estensioni dei files
                                        File.Move(pathGrads, pathGradsOLD);

                                        // Marks the chosen entry active and moves its file to the
                                        // .xml name.
                                        int index = XMLIndex;
                                        XML = LibListSelPath[index] + checkIsActive;
                                        LibListSelPath[index] = XML;
                                        FinalName = LibListSelPath[index].Split(new char[] { '_' })[0];
                                        tolowerName = FinalName.ToLower();
                                        pathGrads = Path.Combine(DirPath, ReadFileValue + "." + tolowerName);
                                        pathGradsOLD = Path.Combine(DirPath, ReadFileValue + ".xml");
                                        //Cambiano le estensioni dei files
                                        File.Move(pathGrads, pathGradsOLD);
                                    }

                                    // The storage file is rewritten on every pass of the loop, so
                                    // afterwards it holds the updated markers.
                                    File.WriteAllLines(path, LibListSelPath);
                                }

                                // No entry was active yet, as right after the storage file is
                                // first created. The chosen entry is marked and its file takes the
                                // .xml name, with nothing to move back first.
                                if (XMLLoaded == false && XMLIndex >= 6) //non ci sono file attivi in lista
                                {
                                    FinalName = LibListSelPath[XMLIndex].Split(new char[] { '_' })[0];
                                    XML = LibListSelPath[XMLIndex] + checkIsActive;
                                    LibListSelPath[XMLIndex] = XML;
                                    File.WriteAllLines(path, LibListSelPath);

                                    pathGrads = Path.Combine(DirPath, ReadFileValue + "." + FinalName.ToLower());
                                    pathGradsOLD = Path.Combine(DirPath, ReadFileValue + ".xml");
                                    //Cambiano le estensioni dei files
                                    File.Move(pathGrads, pathGradsOLD);
                                }
                            }
                            else if(!File.Exists(path) && Params.Input[2].SourceCount <= 0)
                            {
                                // The storage file is missing while Activate is on and LibName is
                                // unwired, so a dialog asks the user to press Run again, which
                                // recreates it.
                                System.Windows.Forms.MessageBox.Show("\"" + aumFile + "\" storage-file not exist!" +
                                    "\nYou have already removed it. Now you should press \"Run\" again!",
                                     "GalneTix | SwitchGradientLibrary",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        

                        //RESET FUNCTION
                        List<string> ResultGradLibFiles = new List<string>();
                        // ListEqueals is reset for each scanned file and tells whether its
                        // checksum matched any storage entry. file_xml_ex records whether an
                        // active entry has been found. originalExt holds the extension the last
                        // renamed file received, for the dialogs below.
                        bool ListEqueals = false;
                        bool file_xml_ex = false;
                        List<string> ExceptionList = new List<string>();
                        string originalExt = string.Empty;

                        // Reset walks every scanned file, matches it to a storage entry by
                        // checksum and renames it back to that entry's extension, then deletes the
                        // storage file and schedules removal of the value list.
                        if (ResetVar == true)
                        {
                            //FILE CHECK
                            List<string> newNameList = new List<string>();
                            if (File.Exists(path))
                            {
                                foreach (String value in GradLib.FilesPathList)
                                {
                                    // The storage file is re-read for each scanned file because
                                    // the previous pass may have rewritten it.
                                    string[] ReadFile = File.ReadAllLines(path);
                                    string newGradLibChecksum = CustomFX.GetChecksum(value);
                                    ListEqueals = false;
                                    // Now the file is ready for reading, let's check:
                                    ResultGradLibFiles.Clear();
                                    for (int i = 0; i < ReadFile.Length; i++)
                                    {
                                        ResultGradLibFiles.Add(ReadFile[i].ToString());
                                    }
                                    for (int i = 6; i < ResultGradLibFiles.Count; i++) //6: start reading from the 7th line
                                    {
                                        // Field 1 of an entry is its checksum.
                                        string oldGradLibChecksum = ResultGradLibFiles[i].Split(new char[] { '_' })[1];
                                        if (newGradLibChecksum == oldGradLibChecksum) //if lists are equal...
                                        {
                                            ListEqueals = true;
                                            //CHECK ORIGINAL FILENAME
                                            string ChangeFilename = Path.Combine(DirPath, ReadFileValue + "." + ResultGradLibFiles[i].Split(new char[] { '_' })[0].ToLower());
                                            // A matching file is renamed only when the target name
                                            // is free, so a file that already has its stored
                                            // extension is left as it is.
                                            if (!File.Exists(ChangeFilename)) //check if exists the filename as in the list...
                                            {
                                                originalExt = ChangeFilename.Split(new char[] { '.' })[1];
                                                File.Move(value, ChangeFilename);
                                            }
                                        }
                                        else if (newGradLibChecksum != oldGradLibChecksum && Path.GetExtension(value) == ".xml")
                                        {
                                            //Path if not found
                                            int index = 0;
                                            string previousName = "";
                                            // A .xml file whose checksum differs from this entry
                                            // takes the extension of the entry marked active, if
                                            // there is one.
                                            for (int j = 6; j < ResultGradLibFiles.Count; j++) //6: start reading from the 7th line
                                            {
                                                //Check if the ResultGradLibFiles contain the last name XML selected
                                                if (ResultGradLibFiles[j].Contains(checkIsActive))
                                                {
                                                    file_xml_ex = true;
                                                    index = j;
                                                }
                                            }
                                            // With no active entry, the target is the first
                                            // extension in the storage file that is absent from
                                            // the current scan. Example: storage lists Warm and
                                            // Cool and the folder holds Warm and Xml, so Except
                                            // gives "Cool" and the .xml file becomes .cool.
                                            if (!file_xml_ex)
                                            {
                                                //Creting string Lists to compare extensions
                                                List<string> strings1 = new List<string>();
                                                List<string> strings2 = new List<string>();
                                                for (int j = 0; j < GradLib.FilesPathList.Count(); j++)
                                                {
                                                    strings1.Add(GradLib.FilesExtList[j]);
                                                }
                                                for (int j = 6; j < ResultGradLibFiles.Count; j++) //6: start reading from the 7th line
                                                {
                                                    strings2.Add(ResultGradLibFiles[j].Split(new char[] { '_' })[0]);
                                                }
                                                ExceptionList = strings2.Except(strings1).ToList();
                                                previousName = ExceptionList[0].ToLower();
                                            }

                                            string Filename = "";
                                            if (file_xml_ex)
                                            {
                                                Filename = Path.Combine(DirPath, ReadFileValue + "." + ResultGradLibFiles[index].Split(new char[] { '_' })[0].ToLower());
                                            }
                                            else
                                            {
                                                Filename = Path.Combine(DirPath, ReadFileValue + "." + previousName);
                                            }

                                            // This branch can run once per non-matching entry;
                                            // after the first move the .xml path no longer exists,
                                            // so the test keeps the file from being moved twice.
                                            if (File.Exists(value))
                                            {
                                                originalExt = Filename.Split(new char[] { '.' })[1];
                                                File.Move(value, Filename);
                                            }
                                        }

                                        //Storage check
                                        if (ResultGradLibFiles[i].Contains(checkIsActive))
                                        {
                                            // Every active marker is removed, so after reset no
                                            // entry is marked.
                                            string newString = ResultGradLibFiles[i].Split(new char[] { '_' })[0] + "_" + ResultGradLibFiles[i].Split(new char[] { '_' })[1];
                                            ResultGradLibFiles[i] = newString;
                                        }
                                    }
                                    // Writes the unmarked entries back, so the next scanned file
                                    // reads them without markers.
                                    File.WriteAllLines(path, ResultGradLibFiles);

                                    // newNameList collects the names of files whose checksum
                                    // matched no entry.
                                    if (ListEqueals == false)
                                    {
                                        //Show message dialog that one or more lists changed
                                        newNameList.Add(Path.GetFileName(value) + "\n");
                                    }

                                }
                                // ListEqueals here holds the result for the last scanned file
                                // only. Either branch reports the extension used by the last
                                // rename.
                                if (ListEqueals == false)
                                {
                                    var orText = "";
                                    orText = "Your \"grasshopper_gradients.xml\" file has been renamed according to the original extension: \"" + originalExt + "\".";
                                    var cap = "GalneTix | SwitchGradientLibrary";
                                    MessageBox.Show(orText, cap, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                }
                                else
                                {
                                    if (originalExt != "")
                                    {
                                        var orText = "Your \"grasshopper_gradients.xml\" file has been renamed according to the original extension: \"" + originalExt + "\".";
                                        var cap = "GalneTix | SwitchGradientLibrary";
                                        MessageBox.Show(orText, cap, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                    }
                                }
                                //DELETE STORAGE FILE
                                try
                                {
                                    // Deleting the storage file makes the next Run create a fresh
                                    // one from the current folder contents.
                                    File.Delete(path);
                                    BoolControl = true;
                                    System.Windows.Forms.MessageBox.Show("\"" + aumFile + "\" storage-file deleted successfully!",
                                    "GalneTix | SwitchGradientLibrary",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("An error occurred: " + ex.Message, 
                                        "GalneTix | SwitchGradientLibrary", 
                                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                                }
                            }
                            else if (!File.Exists(path) && Params.Input[2].SourceCount <= 0)
                            {
                                System.Windows.Forms.MessageBox.Show("\"" + aumFile + "\" storage-file not exist!" +
                                    "\nYou have already removed it. Now you should press \"Run\" again!",
                                     "GalneTix | SwitchGradientLibrary",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            
                            // Removal of every object nicknamed "GHgradLibVL" is scheduled on
                            // every reset, whether or not the storage file existed.
                            gh_Doc.ScheduleSolution(5, RemoveObjALLCallback);

                        }



                        
                        //OUTPUT
                        int aumResult = 0;
                        // Builds the outputs from the storage file as it stands after activation
                        // and reset: each entry contributes its extension, and the active one
                        // keeps its marker.
                        if (File.Exists(path))
                        {
                            // LibListSelPath may still hold the raw file lines from activation, so
                            // it is emptied before the entries are added.
                            LibListSelPath.Clear();
                            string[] ReadFile = File.ReadAllLines(path);
                            string finalName = "";
                            int loadIndex = 0;
                            bool XMLActive = false;
                            for (int i = 0; i < ReadFile.Length; i++)
                            {
                                ResultGradLibFiles.Add(ReadFile[i].ToString());
                            }

                            // Starting at index 6 skips the six header lines.
                            for (int i = 6; i < ResultGradLibFiles.Count; i++)
                            {
                                if (ResultGradLibFiles[i].Contains(checkIsActive) == true)
                                {
                                    XMLActive = true;
                                    loadIndex = i;

                                    string fileName = ResultGradLibFiles[i];
                                    finalName = fileName.Split(new char[] { '_' })[0];
                                    // For an active entry such as "Warm_<checksum>_[XML-Active]",
                                    // part 2 is the marker, so the list shows "Warm_[XML-Active]"
                                    // and finalName becomes "Warm".
                                    LibListSelPath.Add(finalName + "_" + fileName.Split(new char[] { '_' })[2]);
                                }
                                else
                                {
                                    LibListSelPath.Add(ResultGradLibFiles[i].Split(new char[] { '_' })[0]);
                                }
                            }

                            // If several entries are marked, the last one sets both the index and
                            // the selected name.
                            aumResult = loadIndex;
                            SelectedGradientLibrary = finalName;

                            // If nothing is active and LibName is unwired, the list falls back to
                            // the folder scan. IndexOf returns -1 for an unknown LibName, and then
                            // nothing is selected.
                            if (XMLActive == false && Params.Input[2].SourceCount <= 0) //Connect GradLib (Default)
                            {
                                LibListSelPath.Clear();
                                // LibListSelPath now refers to GradLib.FilesExtList itself, not a
                                // copy, so the output shows the folder scan in scan order.
                                LibListSelPath = GradLib.FilesExtList;
                                aumResult = LibListSelPath.IndexOf(LibName);
                                SelectedGradientLibrary = aumResult >= 0 ? LibListSelPath[aumResult] : string.Empty;
                            }
                        }
                        else if (File.Exists(path) && Params.Input[2].SourceCount <= 0) //Connect GradLib (Default)
                        {
                            LibListSelPath.Clear();
                            LibListSelPath.Add("Press \"Run\" again...");
                            SelectedGradientLibrary = "Press \"Run\" again...";
                        }
                        else //!File.Exists(path) && Params.Input[2].SourceCount <= 0 //Connect GradLib (Default)
                        {
                            LibListSelPath.Clear();
                            LibListSelPath.Add("Press \"Run\" again...");
                            SelectedGradientLibrary = "Press \"Run\" again...";
                        }

                        //Returns
                        DA.SetDataList(0, LibListSelPath);
                        // The selected name is empty when no entry is active and LibName is wired.
                        DA.SetData(1, SelectedGradientLibrary);
                    }
                }
            }
        }

        /// <summary>
        /// Runs from the schedule set when Run turns on. It configures the shared value list, fills
        /// it with one item per scanned extension, places it next to the component and wires it
        /// into LibName.
        /// </summary>
        private void SolutionCallback(GH_Document document)
        {
            //Re-create ValueList:
            valueList.CreateAttributes();
            // RemoveObjALLCallback finds the list by this nickname, so the two must stay the same.
            valueList.Name = "GH Gradient Library";
            valueList.NickName = "GHgradLibVL";
            valueList.ListMode = GH_ValueListMode.DropDown;
            // The pivot set next is the component's left edge minus the list's width plus 30, at
            // the Run input's height moved down 19 units per source wired to Run.
            valueList.Description = "Select one of your " + GradLib.FilesExtList.Count.ToString() + " Grasshopper Gradient Library files.";
            //ghInOut01
            valueList.Attributes.Pivot = new System.Drawing.PointF(
                 Attributes.DocObject.Attributes.Bounds.Left - valueList.Attributes.Bounds.Width + 30,
            Params.Input[1].Attributes.Bounds.Y + Params.Input[1].SourceCount * 19);
            valueList.ListItems.Clear();
            for (int i = 0; i < GradLib.FilesExtList.Count; i++)
            {
                // Each item uses the extension as its name and the quoted extension as its
                // expression, so LibName receives the text, e.g. Warm, rather than an expression
                // to evaluate.
                valueList.ListItems.Add(new GH_ValueListItem(GradLib.FilesExtList[i], "\"" + GradLib.FilesExtList[i] + "\""));
            }
            document.AddObject(valueList, false, Int32.MaxValue);
            // Once LibName has a source, later solves take the full path even with Run off.
            Params.Input[2].AddSource(valueList);
        }

        /// <summary>
        /// Removes every document object nicknamed "GHgradLibVL", including value lists placed by
        /// other instances of this component.
        /// </summary>
        private void RemoveObjALLCallback(GH_Document doc)
        {
            bool match = false;
            List<IGH_DocumentObject> components = new List<IGH_DocumentObject>();
            foreach (IGH_DocumentObject tempobj in doc.Objects)
            {
                if (tempobj.NickName == "GHgradLibVL")
                {
                    components.Add(tempobj);
                }
            }

            // Objects are collected first and removed afterwards, so doc.Objects is not changed
            // while it is being enumerated.
            foreach (IGH_DocumentObject obj in components)
            {
                // Detaches the object from the parameters it is wired to before it is removed.
                obj.IsolateObject();
                doc.RemoveObject(obj, false);
            }
            
            match = components.Count > 0;
        }
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.SwitchGradLib_icon2_24;

        /// <summary>
        /// The fixed GUID identifies this component in saved documents; a new value would stop them
        /// from finding it.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("17099FB2-85D7-4B4C-8A56-4CC66F28DA29"); }
        }
    }
}
