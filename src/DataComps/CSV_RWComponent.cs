/*
 * Reads delimited text files into Grasshopper outputs, or writes a tree of values out to one. Five
 * persisted fields, set from the context menu, choose its behaviour: branch orientation,
 * delimiter, create/append/read mode, and whether to back up before appending. SolveInstance
 * gathers the inputs and only touches the disk when Run is true. Reading parses the file with
 * ParseCSV into a header list and a string tree. Writing turns the value tree into rows, checks
 * them against the existing file when appending, may first copy a timestamped backup, then writes
 * quoted fields. Each menu handler changes a field and expires the solution, so
 * BeforeSolveInstance refreshes the mode label and the solve runs again; Write and Read carry the
 * fields through saved documents.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using GalneTix.Properties;

namespace GalneTix.DataComps
{
    /// <summary>
    /// Grasshopper component whose behaviour is driven by the private fields below rather than by
    /// extra inputs, so the same inputs mean different things in each mode.
    /// </summary>
    public class CSV_RWComponent : GH_Component
    {
     
        /// <summary>
        /// True means each input branch is one column when writing, and each output branch holds
        /// one column when reading; false means branches are rows. When appending to an existing
        /// file, true appends rows and false appends columns.
        /// </summary>
        private bool writeAsColumn = true;
        /// <summary>
        /// Separator used both for parsing and for writing; any string works, because IsDelimiter
        /// and ParseCSV compare it character by character and skip its full length.
        /// </summary>
        private string delimiter = ",";
        /// <summary>
        /// Append mode flag; the menu handlers clear it whenever read mode is chosen, and the state
        /// with neither flag set is create mode.
        /// </summary>
        private bool updateMode = false;
        /// <summary>
        /// Read mode flag; it takes precedence over updateMode in BeforeSolveInstance and
        /// SolveInstance, which test it first.
        /// </summary>
        private bool readMode = false;
        /// <summary>
        /// Consulted only when appending to a file that already exists.
        /// </summary>
        private bool saveBackup = true;

        /// <summary>
        /// Passes display name, nickname, description and panel placement to the base component;
        /// all mode state lives in the fields, which keep their initial values until Read restores
        /// saved ones.
        /// </summary>
        public CSV_RWComponent()
          : base("CSV Reader/Writer", "LA_CSVreadwrite",
              "Read from or write to CSV files with extra features such as column/row mode and update/append options\nby Marco Rossi",
              "Zallenia", "6.Data")
        {
        }
        /// <summary>
        /// Input indices 0 to 4 registered here are the indices SolveInstance reads through DA, so
        /// their order must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Path is the only required input: its meaning changes with mode, a directory when
            // writing and a full file path when reading.
            pManager.AddTextParameter("FilePath", "Path", "Directory path for CSV file or full file path for READ mode", GH_ParamAccess.item);
            pManager.AddTextParameter("FileName", "Name", "CSV file name (without extension) - Not used in READ mode", GH_ParamAccess.item);
            pManager.AddTextParameter("Headers", "Headers", "Column headers as list - Not used in READ mode", GH_ParamAccess.list);
            pManager.AddGenericParameter("Values", "Values", "Data values as tree - Not used in READ mode", GH_ParamAccess.tree);
            // Run defaults to false, so a freshly placed component never reads or writes until the
            // user switches it on.
            pManager.AddBooleanParameter("Run", "Run", "Set to true to execute reading/writing", GH_ParamAccess.item, false);

            // Name, Headers and Values are optional so read mode can solve with them disconnected;
            // write mode checks them itself in SolveInstance instead.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;

            // Locks every input nickname so the canvas labels keep matching the descriptions and
            // remarks that refer to them.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Adds a Remark describing how inputs are used in the current mode; SolveInstance calls it
        /// right after clearing messages, so the remark always matches the mode of this solve.
        /// </summary>
        private void AddModeSpecificRemarks()
        {
            if (readMode)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "READ MODE: Provide full file path (including .csv filename) in 'Path' input. Inputs 'Name', 'Headers', and 'Values' are ignored.");
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "WRITE MODE: Provide directory path in 'Path', filename in 'Name', headers in 'Headers', and data in 'Values'. All inputs are required.");

                // The append remark also states backup status, because a backup is only ever taken
                // in append mode.
                if (updateMode)
                {
                    string backupStatus = saveBackup ? "enabled" : "disabled";
                    // In append mode column orientation adds rows and row orientation adds
                    // columns, matching how SolveInstance interprets branches in each case.
                    string appendDescription = writeAsColumn ?
                        "APPEND NEW ROWS - Headers must match existing columns, new data rows will be added" :
                        "APPEND NEW COLUMNS - Provide new headers, values must match existing row count";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "APPEND MODE: " + appendDescription + ". Backup: " + backupStatus + ".");
                }
            }
        }

        /// <summary>
        /// Copies the target file beside itself before an append, named as the original name,
        /// "_backup_", the current Unix time in seconds, then the original extension; for
        /// "data.csv" that gives "data_backup_&lt;seconds&gt;.csv".
        /// </summary>
        private void CreateBackupFile(string originalFilePath)
        {
            // A missing file is skipped silently; the caller only calls this when the file existed
            // at validation time.
            if (!File.Exists(originalFilePath)) return;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            long unixTimestamp = now.ToUnixTimeSeconds();
            string directory = Path.GetDirectoryName(originalFilePath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(originalFilePath);
            string extension = Path.GetExtension(originalFilePath);
            string backupFileName = string.Format("{0}_backup_{1}{2}", fileNameWithoutExt, unixTimestamp, extension);
            string backupFilePath = Path.Combine(directory, backupFileName);
            // Overwrite is true, so two backups taken within the same second replace each other
            // instead of failing; any IO exception propagates to SolveInstance, which reports it
            // and aborts the write.
            File.Copy(originalFilePath, backupFilePath, true);
        }

        /// <summary>
        /// Single-pass character state machine: inQuotes decides whether delimiters and line breaks
        /// end a field or are kept as text, and rows are returned with whatever field counts they
        /// have, unpadded. Trace for the line a,"b,""c""" : "a" ends at the comma, the opening
        /// quote enters quoted mode, the comma is kept, each doubled quote yields one literal
        /// quote, and the final quote leaves quoted mode, giving the fields "a" and b,"c".
        /// </summary>
        private List<List<string>> ParseCSV(string content, string delimiter)
        {
            var rows = new List<List<string>>();
            var currentRow = new List<string>();
            bool inQuotes = false;
            string currentField = "";

            for (int i = 0; i < content.Length; i++)
            {
                char c = content[i];

                // Quote characters are never copied into the field except as an escaped pair
                // inside quotes; a lone quote anywhere toggles quoted mode.
                if (c == '\"')
                {
                    // Inside quotes, two quotes in a row stand for one literal quote; the extra
                    // increment skips the second one so it is not read as a closing quote.
                    if (inQuotes && i + 1 < content.Length && content[i + 1] == '\"')
                    {
                        currentField += "\"";
                        i++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (!inQuotes && IsDelimiter(content, i, delimiter))
                {
                    currentRow.Add(currentField);
                    currentField = "";
                    // Moves past the remaining characters of a multi-character delimiter; the loop
                    // increment supplies the last step, so a one-character delimiter adds nothing
                    // here.
                    i += delimiter.Length - 1;
                }
                else if (!inQuotes && (c == '\r' || c == '\n'))
                {
                    // A row is emitted only if it has content, so blank lines between or after
                    // rows produce no empty rows.
                    if (currentField.Length > 0 || currentRow.Count > 0)
                    {
                        currentRow.Add(currentField);
                        if (currentRow.Count > 0)
                        {
                            // A copy is stored because currentRow is cleared and reused for the
                            // next line.
                            rows.Add(new List<string>(currentRow));
                        }
                        currentRow.Clear();
                        currentField = "";
                    }
                    // Treats CR LF as one break so Windows line endings don't yield an extra row
                    // break; a lone CR or LF also ends a row.
                    if (c == '\r' && i + 1 < content.Length && content[i + 1] == '\n')
                    {
                        i++;
                    }
                }
                else
                {
                    currentField += c;
                }
            }

            // Flushes the last row when the text does not end with a line break; no copy is needed
            // because currentRow is not reused afterwards.
            if (currentField.Length > 0 || currentRow.Count > 0)
            {
                currentRow.Add(currentField);
                if (currentRow.Count > 0)
                {
                    rows.Add(currentRow);
                }
            }

            return rows;
        }

        /// <summary>
        /// Returns true when the delimiter occurs at position with an exact, case-sensitive
        /// character match; near the end of the text it returns false rather than reading past the
        /// end.
        /// </summary>
        private bool IsDelimiter(string content, int position, string delimiter)
        {
            if (position + delimiter.Length > content.Length) return false;
            for (int i = 0; i < delimiter.Length; i++)
            {
                if (content[position + i] != delimiter[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Output indices 0 to 4 are those SolveInstance sets; on several write errors only Status
        /// is set.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Status", "Operation status message", GH_ParamAccess.item);
            pManager.AddTextParameter("Headers", "Headers", "Column headers from CSV file", GH_ParamAccess.list);
            pManager.AddGenericParameter("Values", "Values", "Data values from CSV file as tree", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("RowsProcessed", "Rows", "Number of rows processed", GH_ParamAccess.item);
            pManager.AddIntegerParameter("ColumnsProcessed", "Cols", "Number of columns processed", GH_ParamAccess.item);

            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }

        /// <summary>
        /// Runs before each solve to show the mode under the component, for example "APPEND | Row"
        /// or "READ | Col"; read mode is tested first so it wins if both flags were set.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locks the component's own nickname, matching the locked parameter nicknames.
            MutableNickName = false;

            string orientation = writeAsColumn ? "Col" : "Row";
            if (readMode)
                Message = "READ | " + orientation;
            else if (updateMode)
                Message = "APPEND | " + orientation;
            else
                Message = "CREATE | " + orientation;
        }

        /// <summary>
        /// Builds the context menu each time it opens, so every check mark reflects the current
        /// field values; handlers below change the fields.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            Menu_AppendSeparator(menu);

            ToolStripMenuItem columnItem = Menu_AppendItem(menu, "Process as Columns", Menu_WriteAsColumnsClicked, true, writeAsColumn);
            columnItem.ToolTipText = "Each branch represents a column";

            ToolStripMenuItem rowItem = Menu_AppendItem(menu, "Process as Rows", Menu_WriteAsRowsClicked, true, !writeAsColumn);
            rowItem.ToolTipText = "Each branch represents a row";

            Menu_AppendSeparator(menu);

            // The delimiter items are checked by comparing strings, so a delimiter restored from a
            // file that matches none of them leaves all five unchecked.
            var commaItem = Menu_AppendItem(menu, "Comma (,)", Menu_CommaClicked, true, delimiter == ",");
            var semicolonItem = Menu_AppendItem(menu, "Semicolon (;)", Menu_SemicolonClicked, true, delimiter == ";");
            var colonItem = Menu_AppendItem(menu, "Colon (:)", Menu_ColonClicked, true, delimiter == ":");
            var tabItem = Menu_AppendItem(menu, "Tab", Menu_TabClicked, true, delimiter == "\t");
            var pipeItem = Menu_AppendItem(menu, "Pipe (|)", Menu_PipeClicked, true, delimiter == "|");

            Menu_AppendSeparator(menu);

            // Create is shown checked only when neither append nor read is set, which is how
            // create mode is represented.
            ToolStripMenuItem createItem = Menu_AppendItem(menu, "Create New File", Menu_CreateModeClicked, true, !updateMode && !readMode);
            createItem.ToolTipText = "Overwrite existing file or create new";

            ToolStripMenuItem appendItem = Menu_AppendItem(menu, "Append to File", Menu_AppendModeClicked, true, updateMode && !readMode);
            appendItem.ToolTipText = "Add data to existing file";

            ToolStripMenuItem readItem = Menu_AppendItem(menu, "Read File", Menu_ReadModeClicked, true, readMode);
            readItem.ToolTipText = "Read data from existing CSV file";

            // The backup toggle appears only in append mode, the only mode that consults
            // saveBackup.
            if (updateMode && !readMode)
            {
                Menu_AppendSeparator(menu);
                ToolStripMenuItem backupItem = Menu_AppendItem(menu, "Save CSV Backup", Menu_BackupClicked, true, saveBackup);
                backupItem.ToolTipText = "Create backup copy before appending (APPEND MODE only)";
            }

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", new EventHandler(this.Menu_Info_DoClick), Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", new EventHandler(this.Menu_About_DoClick), Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// Each handler from here on sets a field and calls ExpireSolution(true), which reruns
        /// SolveInstance and, through BeforeSolveInstance, refreshes the mode label.
        /// </summary>
        private void Menu_WriteAsColumnsClicked(Object sender, EventArgs e)
        {
            writeAsColumn = true;
            ExpireSolution(true);
        }

        private void Menu_WriteAsRowsClicked(Object sender, EventArgs e)
        {
            writeAsColumn = false;
            ExpireSolution(true);
        }

        /// <summary>
        /// Delimiter handlers each assign one fixed separator; the choice applies to reading as
        /// well as writing.
        /// </summary>
        private void Menu_CommaClicked(Object sender, EventArgs e)
        {
            delimiter = ",";
            ExpireSolution(true);
        }

        private void Menu_SemicolonClicked(Object sender, EventArgs e)
        {
            delimiter = ";";
            ExpireSolution(true);
        }

        private void Menu_ColonClicked(Object sender, EventArgs e)
        {
            delimiter = ":";
            ExpireSolution(true);
        }

        private void Menu_TabClicked(Object sender, EventArgs e)
        {
            delimiter = "\t";
            ExpireSolution(true);
        }

        private void Menu_PipeClicked(Object sender, EventArgs e)
        {
            delimiter = "|";
            ExpireSolution(true);
        }

        /// <summary>
        /// Mode handlers set both flags together so append and read are never both true after a
        /// menu click.
        /// </summary>
        private void Menu_CreateModeClicked(Object sender, EventArgs e)
        {
            updateMode = false;
            readMode = false;
            ExpireSolution(true);
        }

        private void Menu_AppendModeClicked(Object sender, EventArgs e)
        {
            updateMode = true;
            readMode = false;
            ExpireSolution(true);
        }

        private void Menu_ReadModeClicked(Object sender, EventArgs e)
        {
            readMode = true;
            updateMode = false;
            ExpireSolution(true);
        }

        /// <summary>
        /// Flips the backup setting; since the item is only listed in append mode, this is
        /// reachable only there.
        /// </summary>
        private void Menu_BackupClicked(Object sender, EventArgs e)
        {
            saveBackup = !saveBackup;
            ExpireSolution(true);
        }

        /// <summary>
        /// Opens a web page in the default browser through Process.Start with the shell.
        /// </summary>
        private void Menu_Info_DoClick(Object sender, EventArgs e)
        {
            // SI APRE LA PAGINA SUL BLOG
            System.Diagnostics.Process.Start("https://toolkit-blog.example/blog/toolkit/");
        }

        /// <summary>
        /// Opens the same web page as the item above.
        /// </summary>
        private void Menu_About_DoClick(Object sender, EventArgs e)
        {
            // SI APRE LA PAGINA SUL BLOG
            System.Diagnostics.Process.Start("https://toolkit-blog.example/blog/toolkit/");
        }

        /// <summary>
        /// Gathers inputs, then branches three ways: idle (Run false) only validates and reports
        /// readiness; read parses a file into outputs; write builds rows, validates, optionally
        /// backs up, and writes.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clears messages left by the previous solve before adding the mode remark, so
            // warnings don't pile up across runs.
            ClearRuntimeMessages();
            AddModeSpecificRemarks();

            string filePath = "";
            string fileName = "";
            List<string> headers = new List<string>();
            GH_Structure<IGH_Goo> values = new GH_Structure<IGH_Goo>();
            bool runIt = false;

            // A missing Path ends the solve with no outputs set; in write mode a missing Name does
            // the same, while Headers and Values are simply left empty and checked later.
            if (!DA.GetData(0, ref filePath)) return;
            if (!readMode && !DA.GetData(1, ref fileName)) return;
            if (!readMode) DA.GetDataList(2, headers);
            if (!readMode) DA.GetDataTree(3, out values);
            DA.GetData(4, ref runIt);

            // Captured once so parsing and writing in this solve all use the same separator.
            string currentDelimiter = delimiter;

            // Idle path: issues warnings for missing or malformed inputs, and emits empty headers,
            // an empty tree and zero counts, so no stale results from an earlier run stay on the
            // outputs.
            if (!runIt)
            {
                if (readMode)
                {
                    if (string.IsNullOrEmpty(filePath))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "READ MODE: Please provide full file path (e.g., 'C:\\Data\\myfile.csv') in Path input.");
                    }
                    else if (!filePath.ToLower().EndsWith(".csv"))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "READ MODE: Path should include .csv filename (e.g., 'C:\\Data\\myfile.csv').");
                    }
                    DA.SetData(0, "Ready to READ CSV file. Set Run to True to execute.");
                    DA.SetDataList(1, new List<string>());
                    DA.SetDataTree(2, new GH_Structure<GH_String>());
                    DA.SetData(3, 0);
                    DA.SetData(4, 0);
                }
                else
                {
                    if (string.IsNullOrEmpty(filePath))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "WRITE MODE: Please provide directory path (e.g., 'C:\\Data\\') in Path input.");
                    }
                    if (string.IsNullOrEmpty(fileName))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "WRITE MODE: Please provide filename in Name input.");
                    }
                    // These checks only warn while idle; at run time, empty headers stop the write
                    // but an empty Values tree is handled by the count checks of each orientation.
                    if (headers.Count == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "WRITE MODE: Please provide column headers in Headers input.");
                    }
                    if (values.DataCount == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "WRITE MODE: Please provide data in Values input.");
                    }
                    string orientationText = writeAsColumn ? "columns" : "rows";
                    string appendText = updateMode ? "append" : "create new";
                    // Maps the delimiter to a readable name for the status line; any string
                    // outside the five menu choices shows as "unknown".
                    string delimiterName = delimiter == "," ? "comma" :
                                         delimiter == ";" ? "semicolon" :
                                         delimiter == ":" ? "colon" :
                                         delimiter == "\t" ? "tab" :
                                         delimiter == "|" ? "pipe" : "unknown";
                    DA.SetData(0, "Ready: " + fileName + " as " + orientationText + " (" + appendText + ", " + delimiterName + "). Set Run to True to execute.");
                    DA.SetDataList(1, new List<string>());
                    DA.SetDataTree(2, new GH_Structure<GH_String>());
                    DA.SetData(3, 0);
                    DA.SetData(4, 0);
                }
            }
            else
            {
                // Outer try: anything not handled by the inner catches resets all five outputs
                // with a generic error status.
                try
                {
                    if (readMode)
                    {
                        string fullFilePath = filePath;

                        // A missing file is reported through Status with empty outputs instead of
                        // as a runtime error.
                        if (!File.Exists(fullFilePath))
                        {
                            DA.SetData(0, "Error: File does not exist: " + fullFilePath);
                            DA.SetDataList(1, new List<string>());
                            DA.SetDataTree(2, new GH_Structure<GH_String>());
                            DA.SetData(3, 0);
                            DA.SetData(4, 0);
                            return;
                        }

                        try
                        {
                            // The whole file is loaded into memory and parsed with the menu
                            // delimiter, so reading a semicolon-separated file with comma selected
                            // yields one field per line.
                            string fileContent = File.ReadAllText(fullFilePath);
                            var allRows = ParseCSV(fileContent, currentDelimiter);

                            // Text with no non-blank rows counts as empty.
                            if (allRows.Count == 0)
                            {
                                DA.SetData(0, "Error: CSV file is empty");
                                DA.SetDataList(1, new List<string>());
                                DA.SetDataTree(2, new GH_Structure<GH_String>());
                                DA.SetData(3, 0);
                                DA.SetData(4, 0);
                                return;
                            }

                            // The first parsed row is always taken as headers and every later row
                            // as data, so a file with only a header line reads as zero data rows.
                            var csvHeaders = allRows[0];
                            var dataRows = new List<List<string>>();

                            for (int i = 1; i < allRows.Count; i++)
                            {
                                dataRows.Add(allRows[i]);
                            }

                            var resultTree = new GH_Structure<GH_String>();

                            // Row orientation: data row i becomes branch {i} holding its cells as
                            // parsed, so branches may differ in length.
                            if (!writeAsColumn)
                            {
                                for (int rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
                                {
                                    GH_Path rowPath = new GH_Path(rowIndex);
                                    for (int colIndex = 0; colIndex < dataRows[rowIndex].Count; colIndex++)
                                    {
                                        resultTree.Append(new GH_String(dataRows[rowIndex][colIndex]), rowPath);
                                    }
                                }
                            }
                            else
                            {
                                // Column orientation: one branch per header; rows shorter than the
                                // header get "" and cells past the header count are dropped.
                                // Headers [x, y] with rows [1, 2] and [3] give {0}: "1", "3" and
                                // {1}: "2", "".
                                for (int colIndex = 0; colIndex < csvHeaders.Count; colIndex++)
                                {
                                    GH_Path colPath = new GH_Path(colIndex);
                                    for (int rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
                                    {
                                        string cellValue = (colIndex < dataRows[rowIndex].Count) ? dataRows[rowIndex][colIndex] : "";
                                        resultTree.Append(new GH_String(cellValue), colPath);
                                    }
                                }
                            }

                            // The reported column count is the header count, whatever the data
                            // rows contain.
                            DA.SetData(0, string.Format("Successfully read {0} rows and {1} columns", dataRows.Count, csvHeaders.Count));
                            DA.SetDataList(1, csvHeaders);
                            DA.SetDataTree(2, resultTree);
                            DA.SetData(3, dataRows.Count);
                            DA.SetData(4, csvHeaders.Count);

                        }
                        catch (Exception ex)
                        {
                            DA.SetData(0, "Error reading CSV: " + ex.Message);
                            DA.SetDataList(1, new List<string>());
                            DA.SetDataTree(2, new GH_Structure<GH_String>());
                            DA.SetData(3, 0);
                            DA.SetData(4, 0);
                            return;
                        }
                    }
                    else
                    {
                        // Write path: every failure here sets only Status and returns, leaving the
                        // other outputs unset for this solve.
                        string fullFilePath;
                        try
                        {
                            // Adds ".csv" unless the name already ends with it in any case: "data"
                            // becomes "data.csv", "Data.CSV" is kept; Path.Combine can throw on
                            // invalid path characters, which the catch reports.
                            if (!fileName.ToLower().EndsWith(".csv"))
                            {
                                fileName += ".csv";
                            }
                            fullFilePath = Path.Combine(filePath, fileName);
                        }
                        catch (Exception ex)
                        {
                            DA.SetData(0, "Error creating file path: " + ex.Message);
                            return;
                        }

                        // The directory must already exist; it is never created.
                        if (!Directory.Exists(filePath))
                        {
                            DA.SetData(0, "Error: Directory does not exist: " + filePath);
                            return;
                        }

                        // Headers are required at run time in both create and append modes.
                        if (headers.Count == 0)
                        {
                            DA.SetData(0, "Error: No headers provided");
                            return;
                        }

                        // existingRows counts data rows only, one less than the parsed rows
                        // because the first is the header line; all three stay at zero unless
                        // appending to an existing file.
                        bool fileExists = File.Exists(fullFilePath);
                        List<string> existingHeaders = new List<string>();
                        int existingRows = 0;
                        int existingCols = 0;

                        // In create mode the existing file is neither read nor backed up, and is
                        // overwritten below.
                        if (updateMode && fileExists)
                        {
                            try
                            {
                                string fileContent = File.ReadAllText(fullFilePath);
                                var allRows = ParseCSV(fileContent, currentDelimiter);
                                if (allRows.Count > 0)
                                {
                                    existingHeaders = allRows[0];
                                    existingCols = existingHeaders.Count;
                                    existingRows = allRows.Count - 1;
                                }
                            }
                            catch (Exception ex)
                            {
                                DA.SetData(0, "Error reading existing file: " + ex.Message);
                                return;
                            }
                        }

                        var newRows = new List<List<string>>();

                        // Column orientation: each branch, in the order of values.Paths, becomes
                        // one column of strings; null items become "" and other items use their
                        // ToString text. Max and min lengths are tracked for the checks and the
                        // transpose below.
                        if (writeAsColumn)
                        {
                            var tempColumns = new List<List<string>>();
                            int maxValueCount = 0;
                            int minValueCount = int.MaxValue;

                            foreach (var path in values.Paths)
                            {
                                var value = values.get_Branch(path);
                                var column = new List<string>();
                                foreach (var item in value)
                                {
                                    column.Add(item?.ToString() ?? "");
                                }
                                tempColumns.Add(column);
                                maxValueCount = Math.Max(maxValueCount, column.Count);
                                minValueCount = Math.Min(minValueCount, column.Count);
                            }

                            // Appending rows to an existing file requires the headers to equal the
                            // file's headers in the same order with ordinal, case-sensitive
                            // comparison, one branch per header, and all branches the same length.
                            if (updateMode && fileExists)
                            {
                                if (!headers.SequenceEqual(existingHeaders))
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        "APPEND ROWS: Headers must match existing file structure exactly.");
                                    DA.SetData(0, "Error in APPEND ROWS mode: Headers must match " +
                                        "existing file headers exactly.\nExpected: [" +
                                        string.Join(", ", existingHeaders) + "]\nProvided: [" +
                                        string.Join(", ", headers) +
                                        "]\n\nTIP: To add NEW COLUMNS instead, switch to 'Process as Rows' mode.");
                                    return;
                                }

                                if (tempColumns.Count != headers.Count)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        string.Format("Column count mismatch: Expected {0}, got {1}",
                                        headers.Count, tempColumns.Count));
                                    DA.SetData(0, string.Format("Error: Header count ({0}) doesn't match column count ({1})",
                                        headers.Count, tempColumns.Count));
                                    return;
                                }

                                if (minValueCount != maxValueCount)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        "All columns must have the same number of values.");
                                    DA.SetData(0, string.Format("Error in APPEND ROWS mode: All columns must " +
                                        "have the same number of values. Found columns with {0} to {1} values.",
                                        minValueCount, maxValueCount));
                                    return;
                                }

                                // This remark reports the planned append; the write itself happens
                                // after the optional backup.
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                    string.Format("Ready to append {0} new rows to existing {1} rows " +
                                    "across {2} columns.", maxValueCount, existingRows, existingCols));
                            }
                            else
                            {
                                // When creating a file only the branch count is checked; uneven
                                // columns are allowed and padded with "" by the transpose below.
                                if (tempColumns.Count != headers.Count)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        string.Format("Column count mismatch: Expected {0}, got {1}",
                                        headers.Count, tempColumns.Count));
                                    DA.SetData(0, string.Format("Error: Header count ({0}) doesn't match column count ({1})",
                                        headers.Count, tempColumns.Count));
                                    return;
                                }
                            }

                            // Transposes columns into rows: row r takes item r of each column, or
                            // "" when a column is shorter. Columns [a, b, c] and [d] give rows [a,
                            // d], [b, ""], [c, ""].
                            for (int rowIndex = 0; rowIndex < maxValueCount; rowIndex++)
                            {
                                var newRow = new List<string>();
                                for (int colIndex = 0; colIndex < tempColumns.Count; colIndex++)
                                {
                                    newRow.Add(colIndex < tempColumns.Count &&
                                              rowIndex < tempColumns[colIndex].Count ? tempColumns[colIndex][rowIndex] : "");
                                }
                                newRows.Add(newRow);
                            }
                        }
                        else
                        {
                            // Row orientation: each branch becomes one list of strings. When
                            // creating a file each list is a row; when appending to an existing
                            // file each list is read as a new column, one value per existing data
                            // row.
                            foreach (var path in values.Paths)
                            {
                                var value = values.get_Branch(path);
                                var newRow = new List<string>();
                                foreach (var item in value)
                                {
                                    newRow.Add(item?.ToString() ?? "");
                                }
                                newRows.Add(newRow);
                            }

                            // Appending columns requires every new column to have the same length,
                            // equal to the file's data-row count, no new header already present in
                            // the file, and one header per branch.
                            if (updateMode && fileExists)
                            {
                                int valueCount = newRows.Min(r => r.Count);
                                int maxValueCount = newRows.Max(r => r.Count);

                                if (valueCount != maxValueCount)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        "All new columns must have the same number of values.");
                                    DA.SetData(0, string.Format("Error in APPEND COLUMNS mode: All new columns " +
                                        "must have the same number of values. Found {0} to {1} values per column.",
                                        valueCount, maxValueCount));
                                    return;
                                }

                                if (maxValueCount != existingRows)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        "New column values must match existing row count.");
                                    DA.SetData(0, string.Format("Error in APPEND COLUMNS mode: New column values ({0}) must " +
                                        "match existing row count ({1}).\n", maxValueCount, existingRows) +
                                        string.Format("The existing CSV has {0} data rows, so each new column must provide " +
                                        "exactly {1} values.\n\n", existingRows, existingRows) +
                                        "DEBUG INFO:\n" + string.Format("- Existing: {0} columns × {1} rows\n",
                                        existingCols, existingRows) + string.Format("- New data: {0} columns × {1} rows\n",
                                        newRows.Count, maxValueCount) + "- New headers: [" + string.Join(", ", headers) +
                                        "]\n\nTIP: To add NEW ROWS instead, switch to 'Process as Columns' mode.");
                                    return;
                                }

                                foreach (string newHeader in headers)
                                {
                                    // Contains uses ordinal, case-sensitive matching, so "Width"
                                    // and "width" count as different headers.
                                    if (existingHeaders.Contains(newHeader))
                                    {
                                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                            "Column '" + newHeader + "' already exists in the file.");
                                        DA.SetData(0, "Error: Column '" + newHeader + "' already exists in the CSV file. " +
                                            "Use unique header names for new columns.");
                                        return;
                                    }
                                }

                                if (headers.Count != newRows.Count)
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        "Header count must match number of new columns.");
                                    DA.SetData(0, string.Format("Error: Header count ({0}) doesn't match number of new columns ({1})",
                                        headers.Count, newRows.Count));
                                    return;
                                }
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                    string.Format("Ready to append {0} new columns to existing {1} columns with {2} rows.",
                                    headers.Count, existingCols, existingRows));
                            }
                            else
                            {
                                // When creating a file in row orientation every row must have
                                // exactly as many items as there are headers; the first
                                // mismatching row index is reported.
                                for (int i = 0; i < newRows.Count; i++)
                                {
                                    if (newRows[i].Count != headers.Count)
                                    {
                                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                            string.Format("Row {0} value count doesn't match header count.", i));
                                        DA.SetData(0, string.Format("Error: Row {0} has {1} items but {2} headers expected",
                                            i, newRows[i].Count, headers.Count));
                                        return;
                                    }
                                }
                            }
                        }

                        // The backup is taken only after all validation has passed, so rejected
                        // input leaves no backup behind, and a failed backup stops the write
                        // before the file is changed.
                        if (updateMode && fileExists && saveBackup)
                        {
                            try
                            {
                                CreateBackupFile(fullFilePath);
                            }
                            catch (Exception ex)
                            {
                                DA.SetData(0, "Error creating backup: " + ex.Message);
                                return;
                            }
                        }

                        try
                        {
                            // Appending columns cannot be done by appending text, so the file is
                            // re-read, merged in memory and rewritten whole.
                            if (updateMode && fileExists && !writeAsColumn)
                            {
                                string fileContent = File.ReadAllText(fullFilePath);
                                var allRows = ParseCSV(fileContent, currentDelimiter);

                                // New headers go after the existing ones, matching the order in
                                // which values are added to each row below.
                                var combinedHeaders = new List<string>(existingHeaders);
                                combinedHeaders.AddRange(headers);

                                var combinedDataRows = new List<List<string>>();
                                // Row i keeps its existing cells and then gets item i of each new
                                // column. Existing rows [1, 2] and [3, 4] with new columns [a, b]
                                // and [c, d] become [1, 2, a, c] and [3, 4, b, d].
                                for (int i = 0; i < existingRows; i++)
                                {
                                    var combinedRow = new List<string>();
                                    // The offset of one skips the header line in allRows.
                                    if (i + 1 < allRows.Count)
                                    {
                                        combinedRow.AddRange(allRows[i + 1]);
                                    }

                                    for (int j = 0; j < newRows.Count; j++)
                                    {
                                        if (i < newRows[j].Count)
                                        {
                                            combinedRow.Add(newRows[j][i]);
                                        }
                                    }
                                    combinedDataRows.Add(combinedRow);
                                }

                                // Opened with append set to false, so the merged content replaces
                                // the file entirely.
                                using (var writer = new StreamWriter(fullFilePath, false, Encoding.UTF8))
                                {
                                    var processedHeaders = new List<string>();
                                    foreach (string header in combinedHeaders)
                                    {
                                        string processedHeader = header;
                                        // Quoting rule shared by all four writing loops: a field
                                        // containing the delimiter, a quote or a line feed is
                                        // wrapped in quotes with inner quotes doubled, so say "hi"
                                        // is written as "say ""hi""", which ParseCSV reads back
                                        // unchanged.
                                        if (processedHeader.Contains(currentDelimiter) ||
                                            processedHeader.Contains("\"") ||
                                            processedHeader.Contains("\n"))
                                        {
                                            processedHeader = "\"" + processedHeader.Replace("\"", "\"\"") + "\"";
                                        }
                                        processedHeaders.Add(processedHeader);
                                    }
                                    writer.WriteLine(string.Join(currentDelimiter, processedHeaders));

                                    foreach (var row in combinedDataRows)
                                    {
                                        var processedRow = new List<string>();
                                        foreach (string item in row)
                                        {
                                            string processedItem = item;
                                            if (processedItem.Contains(currentDelimiter) ||
                                                processedItem.Contains("\"") ||
                                                processedItem.Contains("\n"))
                                            {
                                                processedItem = "\"" + processedItem.Replace("\"", "\"\"") + "\"";
                                            }
                                            processedRow.Add(processedItem);
                                        }
                                        writer.WriteLine(string.Join(currentDelimiter, processedRow));
                                    }
                                }

                                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                    string.Format("Successfully appended {0} new columns!", headers.Count));
                                DA.SetData(0, string.Format("Successfully appended {0} new columns to existing {1} " +
                                    "columns (total: {2} columns × {3} rows)",
                                    headers.Count, existingCols, combinedHeaders.Count, existingRows));
                                DA.SetDataList(1, combinedHeaders);
                                // After a write the Values output is an empty tree; only headers
                                // and counts describe the result.
                                DA.SetDataTree(2, new GH_Structure<GH_String>());
                                DA.SetData(3, existingRows);
                                DA.SetData(4, combinedHeaders.Count);
                            }
                            else
                            {
                                // Appends only when adding rows to an existing file; otherwise the
                                // file is created or truncated.
                                using (var writer = new StreamWriter(fullFilePath, updateMode && fileExists, Encoding.UTF8))
                                {
                                    // The header line is written only for a new or overwritten
                                    // file, since an appended file already has one.
                                    if (!updateMode || !fileExists)
                                    {
                                        var processedHeaders = new List<string>();
                                        foreach (string header in headers)
                                        {
                                            string processedHeader = header;
                                            if (processedHeader.Contains(currentDelimiter) ||
                                                processedHeader.Contains("\"") ||
                                                processedHeader.Contains("\n"))
                                            {
                                                processedHeader = "\"" + processedHeader.Replace("\"", "\"\"") + "\"";
                                            }
                                            processedHeaders.Add(processedHeader);
                                        }
                                        writer.WriteLine(string.Join(currentDelimiter, processedHeaders));
                                    }

                                    // Rows go out in branch order (or transposed order for
                                    // columns) with the same quoting as the header line.
                                    foreach (var row in newRows)
                                    {
                                        var processedRow = new List<string>();
                                        foreach (string item in row)
                                        {
                                            string processedItem = item;
                                            if (processedItem.Contains(currentDelimiter) ||
                                                processedItem.Contains("\"") ||
                                                processedItem.Contains("\n"))
                                            {
                                                processedItem = "\"" + processedItem.Replace("\"", "\"\"") + "\"";
                                            }
                                            processedRow.Add(processedItem);
                                        }
                                        writer.WriteLine(string.Join(currentDelimiter, processedRow));
                                    }
                                }

                                string orientationText = writeAsColumn ? "columns" : "rows";
                                string statusMessage = "";

                                // Totals add the new rows to the data-row count read before
                                // writing; the column count reported is the file's existing one.
                                if (updateMode && fileExists)
                                {
                                    int totalRows = existingRows + newRows.Count;
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                        string.Format("Successfully appended {0} new rows!", newRows.Count));
                                    statusMessage = string.Format("Successfully appended {0} new rows (total: {1} columns × {2} rows)",
                                        newRows.Count, existingCols, totalRows);
                                }
                                else
                                {
                                    statusMessage = string.Format("Successfully created CSV with {0} rows and {1} columns ({2} mode)",
                                        newRows.Count, headers.Count, orientationText);
                                }

                                DA.SetData(0, statusMessage);
                                // Outputs echo the input headers and the number of rows just
                                // written, not the file's totals.
                                DA.SetDataList(1, headers);
                                DA.SetDataTree(2, new GH_Structure<GH_String>());
                                DA.SetData(3, newRows.Count);
                                DA.SetData(4, headers.Count);
                            }
                        }
                        catch (Exception ex)
                        {
                            DA.SetData(0, "Error writing to file: " + ex.Message);
                            return;
                        }
                    }

                }
                catch (Exception ex)
                {
                    DA.SetData(0, "Error: " + ex.Message);
                    DA.SetDataList(1, new List<string>());
                    DA.SetDataTree(2, new GH_Structure<GH_String>());
                    DA.SetData(3, 0);
                    DA.SetData(4, 0);
                }
            }
        }

        /// <summary>
        /// Saves the five settings with the document before the base data, under the keys Read
        /// looks up.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("WriteAsColumn", writeAsColumn);
            writer.SetString("Delimiter", delimiter);
            writer.SetBoolean("UpdateMode", updateMode);
            writer.SetBoolean("ReadMode", readMode);
            writer.SetBoolean("SaveBackup", saveBackup);
            return base.Write(writer);
        }

        /// <summary>
        /// Each key is checked before reading, so documents saved without a setting keep that
        /// field's initial value.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("WriteAsColumn"))
                writeAsColumn = reader.GetBoolean("WriteAsColumn");
            if (reader.ItemExists("Delimiter"))
                delimiter = reader.GetString("Delimiter");
            if (reader.ItemExists("UpdateMode"))
                updateMode = reader.GetBoolean("UpdateMode");
            if (reader.ItemExists("ReadMode"))
                readMode = reader.GetBoolean("ReadMode");
            if (reader.ItemExists("SaveBackup"))
                saveBackup = reader.GetBoolean("SaveBackup");
            return base.Read(reader);
        }

        /// <summary>
        /// Places the component in the third group of its panel section.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Resources.csvRW_icons1_24;

        /// <summary>
        /// Identifies this component type in saved documents; changing it stops existing
        /// definitions from finding the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("1fb1eba2-339f-4265-864d-06233cf25884"); }
        }
    }
}
