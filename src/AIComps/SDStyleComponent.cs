/*
 * Reads style rows (name, prompt, negative prompt) from the CSV file whose path SDwebuiGlobalPath
 * supplies, and fills any value list wired to the first input with them. Each value-list item
 * carries its CSV row number as its value, and the header is row 1. SolveInstance maps numeric
 * inputs back to entries, passes the resulting names to SDStyleManager.SetStyles and outputs a
 * text block describing each style. The parsed rows are cached in _styleEntries and loaded only
 * while that cache is empty, either by the input-change handler or by the first solve. A
 * context-menu toggle, saved with the document, chooses whether the component message shows names
 * or row numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GalneTix.Properties; // Used for accessing icon resources.
using GalneTix.Utils;    // Used for SDStyleManager & SDwebuiGlobalPath.

namespace GalneTix.AIComps
{
    /// <summary>
    /// Allows the selection of one or more styles from a predefined list (loaded from CSV).
    /// The chosen styles are then returned and stored in SDStyleManager.
    /// </summary>
    public class SDStyleComponent : GH_Component
    {
        // List of all styles loaded from the CSV
        private List<StyleEntry> _styleEntries = new List<StyleEntry>();

        // Current styles applied
        private List<string> _currentStyles = new List<string>();

        // Toggle for showing style name or index
        private bool _showStyleName = false;

        /// <summary>
        /// Registers the display name, nickname and description, plus the tab and panel the
        /// component appears under.
        /// </summary>
        public SDStyleComponent() : base(
            "SDStyles_loc",
            "LA_SDstyles_loc",
            "This component takes advantage of the Automatic1111 project for adding \"Styles\" to your T2I generative prompts.\n" +
            "\"SDstyle\" component works only the \"AItxtToimg\" component.\n" +
            "It requires a previous installation of the ATk provided \"stile.csv\" with a specific syntax.\n" +
            "Right click on this component for more info.\n" +
            "by Jane Doe",
            "Zallenia",
            "3.AI")
        {
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // Whenever the first input's wiring or state changes, any value list feeding it is
            // rebuilt from the cached styles.
            Params.Input[0].ObjectChanged += (sender, e) => OnStyleListChanged();
        }

        private void OnStyleListChanged()
        {
            // Sources that are not value lists are left untouched.
            var sources = Params.Input[0].Sources;
            foreach (var source in sources)
            {
                if (source is GH_ValueList valueList)
                {
                    if (_styleEntries.Count == 0)
                        LoadStylesFromCSV();

                    // Existing items are discarded, so hand-made entries in the list are replaced
                    // by the CSV contents.
                    valueList.ListItems.Clear();
                    for (int i = 0; i < _styleEntries.Count; i++)
                    {
                        // For example, i = 0 gives "2", because the first style sits on CSV row 2
                        // below the header.
                        string rowNumber = (i + 2).ToString(); // +2 to account for header
                        valueList.ListItems.Add(new GH_ValueListItem(_styleEntries[i].Name, rowNumber));
                    }
                    // Check-list mode lets several styles be ticked at once, and each ticked value
                    // arrives as a separate row-number string.
                    valueList.ListMode = GH_ValueListMode.CheckList;
                    valueList.NickName = "Styles";
                    ExpireSolution(true);
                }
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Serves only as the attachment point for the value list; SolveInstance never reads
            // this input.
            pManager.AddIntegerParameter("SetStyle", "SetSty", "Connect a value list here to populate available styles", GH_ParamAccess.item);
            // Strings that parse as integers are treated as CSV row numbers, and any other strings
            // are treated as style names.
            pManager.AddTextParameter("Style", "Sty", "Selected styles to apply", GH_ParamAccess.list);

            pManager[0].Optional = true;
            pManager[1].Optional = true;

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("StylesInfo", "Info", "Detailed information about selected styles", GH_ParamAccess.item);
            pManager[0].MutableNickName = false;
        }

        /// <summary>
        /// Skips the first line as a header and splits every later line into at most three fields,
        /// then trims quotes and whitespace from each field. A missing file or a read error leaves
        /// a single "No Style" placeholder, which keeps the cache non-empty, so later calls do not
        /// retry the load.
        /// </summary>
        private void LoadStylesFromCSV()
        {
            string csvPath = Utils.SDwebuiGlobalPath.GetStylesPath();

            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"styles.csv not found at: {csvPath}");
                _styleEntries = new List<StyleEntry> { new StyleEntry { Name = "No Style", Prompt = "", NegativePrompt = "" } };
                return;
            }

            try
            {
                // Clearing first keeps a reload from appending duplicates.
                _styleEntries.Clear();
                using (var reader = new StreamReader(csvPath))
                {
                    bool isHeader = true;
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        if (isHeader)
                        {
                            isHeader = false;
                            continue;
                        }
                        // A limit of 3 parts means any unquoted commas after the second separator
                        // stay inside the third field, so they end up in the negative prompt.
                        var values = SplitCsvLine(line, 3); 
                        // SplitCsvLine always returns at least one part, so every non-header line
                        // becomes an entry, and a blank line gives an entry with an empty name.
                        if (values.Length >= 1)
                        {
                            _styleEntries.Add(new StyleEntry
                            {
                                Name = values[0].Trim('"').Trim(),
                                Prompt = values.Length > 1 ? values[1].Trim('"').Trim() : "",
                                NegativePrompt = values.Length > 2 ? values[2].Trim('"').Trim() : ""
                            });
                        }
                    }
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, $"Loaded {_styleEntries.Count} styles from CSV");
            }
            catch (Exception ex)
            {
                // Entries parsed before the failure are thrown away and replaced by the
                // placeholder.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error reading styles.csv: " + ex.Message);
                _styleEntries = new List<StyleEntry> { new StyleEntry { Name = "No Style", Prompt = "", NegativePrompt = "" } };
            }
        }

        /// <summary>
        /// Splits on commas outside double quotes and stops splitting once maxParts - 1 separators
        /// are used. Tracing "a,\"b, c\",d,e" with maxParts 3 gives "a", then "b, c", then "d,e":
        /// the quoted comma is kept, and the last comma is kept because two parts already exist.
        /// </summary>
        private static string[] SplitCsvLine(string line, int maxParts)
        {
            var parts = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside a quoted field, a doubled quote yields one literal quote, and i++
                    // skips its second half.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // Quote characters that open or close a field are dropped, not copied.
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes && parts.Count < maxParts - 1)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // The field after the last separator is always added, even when it is empty.
            parts.Add(current.ToString());
            return parts.ToArray();
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> selectedStyles = new List<string>();

            // With nothing connected, the name "No Style" is used; it is then looked up like any
            // other name.
            if (!DA.GetDataList(1, selectedStyles))
            {
                selectedStyles = new List<string> { "No Style" };
            }

            // Make sure we have the styles loaded
            if (_styleEntries.Count == 0)
            {
                LoadStylesFromCSV();
            }

            // Convert any index numbers to style names
            _currentStyles = new List<string>();
            foreach (var styleInput in selectedStyles)
            {
                // For example, "4" selects _styleEntries[2], the third style. With 5 entries the
                // valid range is 2 to 6, so "7" only raises a warning and is skipped.
                if (int.TryParse(styleInput, out int rowIndex))
                {
                    if (rowIndex >= 2 && rowIndex < _styleEntries.Count + 2)  // +2 because index starts at 2
                    {
                        _currentStyles.Add(_styleEntries[rowIndex - 2].Name);
                    }
                    else
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Row index {rowIndex} is out of range. Valid range is 2-{_styleEntries.Count + 1}.");
                    }
                }
                else
                {
                    // Names are passed through without checking; an unknown name still reaches
                    // SDStyleManager and is reported only in the info text.
                    _currentStyles.Add(styleInput);
                }
            }

            // Update component message
            if (_showStyleName)
            {
                // Names appear in input order, one per line.
                Message = string.Join("\n", _currentStyles);
            }
            else
            {
                Message = string.Join("\n", _currentStyles.Select((style, index) => {
                    // Matches the first entry whose trimmed name equals the trimmed input, so
                    // duplicate names always show the earlier row. Unmatched names are shown as
                    // given.
                    var entry = _styleEntries.FirstOrDefault(s => s.Name.Trim() == style.Trim());
                    return entry != null ? (_styleEntries.IndexOf(entry) + 2).ToString() : style;
                }));
            }

            // Update style manager
            SDStyleManager.SetStyles(_currentStyles);

            // Create detailed style information
            var infoList = new List<string>();
            // Builds one block per selected style, in selection order and including repeats.
            foreach (var styleName in _currentStyles)
            {
                // Uses the same trimmed, first-match lookup as the message, so the reported row
                // agrees with it.
                var styleEntry = _styleEntries.FirstOrDefault(s => s.Name.Trim() == styleName.Trim());
                if (styleEntry != null)
                {
                    var rowIndex = _styleEntries.IndexOf(styleEntry) + 2; // +2 for CSV row number
                    var infoString = new List<string>
                    {
                        $"Row in styles.csv: {rowIndex}",
                        $"Style name: {styleEntry.Name}",
                        "",
                        $"Prompt: {styleEntry.Prompt}",
                        "",
                        $"Negative Prompt: {styleEntry.NegativePrompt}",
                        ""
                    };
                    // Each block ends with an empty element, so joined blocks are separated by a
                    // blank line.
                    infoList.Add(string.Join("\n", infoString));
                }
                else
                {
                    infoList.Add($"Style '{styleName}' not found in database. Total styles in database: {_styleEntries.Count}");
                }
            }

            string combinedInfo = string.Join("\n", infoList);
            // All blocks leave as one string on the single output.
            DA.SetData(0, combinedInfo);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Only the toggle is saved; styles are reread from the CSV on the first solve after
            // the document opens.
            writer.SetBoolean("ShowStyleName", _showStyleName);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // If the key is absent, _showStyleName keeps its current value, which is false on a
            // freshly created component.
            reader.TryGetBoolean("ShowStyleName", ref _showStyleName);
            return base.Read(reader);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // The check mark mirrors the current toggle state.
            Menu_AppendItem(menu, "Show Style Name", Menu_ShowStyleNameClick, true, _showStyleName);
            Menu_AppendSeparator(menu);

            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Resources.AboutComp_icon1_24);
        }

        private void Menu_ShowStyleNameClick(Object sender, EventArgs e)
        {
            _showStyleName = !_showStyleName;
            // Re-solving is needed because the message text is only rebuilt inside SolveInstance.
            ExpireSolution(true);
        }

        /// <summary>
        /// This handler and the two after it each open a fixed web page through the system's
        /// default handler.
        /// </summary>
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");
        }

        private void Menu_A_DoClick(Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devblog.example/blog/research-project/");
        }

        private void Menu_D_DoClick(Object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devblog.example/blog/release-notes/");
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Resources.sdstyle_icon1_24;
        /// <summary>
        /// This GUID identifies the component in saved files, so changing it breaks loading of
        /// existing documents.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A7B86543-C8D1-4A9B-9D23-1B4E158745F9");

        /// <summary>
        /// Represents a styleentry containing name, prompt and negative prompt
        /// </summary>
        private class StyleEntry
        {
            /// <summary>
            /// Name is what inputs and value-list items are matched against after trimming; Prompt
            /// and NegativePrompt are only echoed into the info output.
            /// </summary>
            public string Name { get; set; }
            public string Prompt { get; set; }
            public string NegativePrompt { get; set; }
        }
    }
}
