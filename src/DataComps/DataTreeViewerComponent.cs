/*
 * Shows a Grasshopper text data tree as a list of branches that can be browsed and copied to the
 * clipboard, and tracks which branches have been copied. DataTreeViewerComponent flattens each
 * branch into one string held in a BranchData record, and it outputs a status line with branch and
 * copied counts. DataTreeViewerForm is a non-modal window that lists those records, copies one or
 * all of them and marks them as copied. The form holds the same list object the component owns, so
 * flags it sets are seen by the component. After each change the form calls NotifyBranchCopied,
 * which expires the component; SolveInstance then rebuilds the list, keeps the flags and pushes
 * the list back into the form through SetData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using GalneTix.CustomUI;
using GalneTix.Properties;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;

namespace GalneTix.DataComps
{
    /// <summary>
    /// Keeps the branch list between solutions and owns at most one viewer window; the canvas
    /// button, the context menu and the viewer all act on the same list.
    /// </summary>
    public class DataTreeViewerComponent : GH_Component
    {
        /// <summary>
        /// Each successful solve clears and refills this list in place rather than replacing it, so
        /// the viewer's reference keeps pointing at the live list.
        /// </summary>
        private List<BranchData> _branchDataList = new List<BranchData>();
        /// <summary>
        /// Stays null until the viewer is first opened; a closed form is disposed, so callers check
        /// IsDisposed before using it.
        /// </summary>
        private DataTreeViewerForm _viewerForm = null;

        public DataTreeViewerComponent()
          : base("DataTree Viewer", "LA_TreeView",
              "Interactive DataTree viewer with copy-to-clipboard functionality.\nClick 'Open Viewer' button to browse and copy branches.\nby Dana Whitfield",
              "Zallenia", "6.Data")
        {
        }

        /// <summary>
        /// Custom attributes with button to open viewer
        /// </summary>
        public override void CreateAttributes()
        {
            // Replaces the default attributes with a button labeled "Open Viewer" whose click runs
            // OpenViewerOnClick.
            m_attributes = new ButtonUIbasicAttributes(
                this,
                "Open Viewer",
                OpenViewerOnClick,
                ""
            );
        }

        /// <summary>
        /// Opens the interactive viewer window
        /// </summary>
        public void OpenViewerOnClick()
        {
            // Before any successful solve the list is empty, so the button shows a warning instead
            // of opening an empty window.
            if (_branchDataList.Count == 0)
            {
                MessageBox.Show("No data available. Connect a DataTree first.", "DataTree Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A form shown with Show is disposed when the user closes it, so a new one is built in
            // that case; otherwise the open window is reused and brought to the front.
            if (_viewerForm == null || _viewerForm.IsDisposed)
            {
                // Passing the component lets the form call NotifyBranchCopied after every copy or
                // reset.
                _viewerForm = new DataTreeViewerForm(_branchDataList, this);
            }
            _viewerForm.Show();
            _viewerForm.BringToFront();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access gives SolveInstance the whole structure with every path in one run,
            // rather than one item per run.
            pManager.AddTextParameter("DataTree", "Tree", "DataTree of text to view and copy", GH_ParamAccess.tree);
            pManager[0].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "Status", "Current status and copy information", GH_ParamAccess.item);
            pManager.AddIntegerParameter("BranchCount", "Count", "Total number of branches", GH_ParamAccess.item);
            pManager.AddIntegerParameter("CopiedCount", "Copied", "Number of branches copied", GH_ParamAccess.item);

            // Locks the nicknames of all three outputs so they keep the names set here.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Locks the component's own nickname on every solve, alongside the parameter nicknames
            // locked at registration.
            MutableNickName = false;
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Menu counterpart of the viewer's Copy All button, usable without opening the window.
            var copyAllItem = GH_DocumentObject.Menu_AppendItem(menu, "Copy All to Clipboard", OnCopyAllClicked, true, false);
            copyAllItem.ToolTipText = "Copy all branches content to clipboard";

            var resetItem = GH_DocumentObject.Menu_AppendItem(menu, "Reset Copied Status", OnResetClicked, true, false);
            resetItem.ToolTipText = "Reset the copied status for all branches";

            GH_DocumentObject.Menu_AppendSeparator(menu);
            // Each of these two entries passes a fixed web address to Process.Start from its click
            // handler.
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_Info_DoClick, Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", Menu_About_DoClick, Resources.AboutComp_icon1_24);
        }

        private void OnCopyAllClicked(object sender, EventArgs e)
        {
            if (_branchDataList.Count == 0)
            {
                MessageBox.Show("No data available. Connect a DataTree first.", "DataTree Viewer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each branch is followed by a line holding "**" as a separator. With branches "a" and
            // "b", the clipboard gets a, **, b and ** on four lines.
            var allContent = new StringBuilder();
            foreach (var branch in _branchDataList)
            {
                allContent.AppendLine(branch.BranchContent);
                allContent.AppendLine("**");
                // Flags are set on the shared records, so an open viewer shows them after its next
                // refill.
                branch.HasBeenCopied = true;
            }

            Clipboard.SetText(allContent.ToString());
            MessageBox.Show($"All {_branchDataList.Count} branches copied to clipboard!", "DataTree Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Re-runs the solution; SolveInstance then recounts the copied outputs and, if the
            // viewer is open, refreshes it through SetData.
            ExpireSolution(true);
        }

        private void OnResetClicked(object sender, EventArgs e)
        {
            foreach (var branch in _branchDataList)
            {
                branch.HasBeenCopied = false;
            }
            // The open form is refreshed directly here, and again through the solve that follows.
            if (_viewerForm != null && !_viewerForm.IsDisposed)
            {
                _viewerForm.RefreshListView();
            }
            ExpireSolution(true);
        }

        private void Menu_Info_DoClick(object sender, EventArgs e)
        {
            Process.Start("https://toolkit-docs.example/blog/toolkit/");
        }

        private void Menu_About_DoClick(object sender, EventArgs e)
        {
            Process.Start("https://links.example/toolkit-update");
        }

        /// <summary>
        /// The viewer calls this after a single copy, a copy-all or a reset; expiring the component
        /// makes the Status and Copied outputs reflect the flags the form just changed.
        /// </summary>
        public void NotifyBranchCopied()
        {
            ExpireSolution(true);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_String> tree;
            // When no tree is available the outputs report zero, but the stored list keeps the
            // branches of the last successful solve, so the viewer can still show them.
            if (!DA.GetDataTree(0, out tree))
            {
                DA.SetData(0, "No data connected");
                DA.SetData(1, 0);
                DA.SetData(2, 0);
                return;
            }

            // Store copy status before clearing
            var copyStatus = new Dictionary<int, bool>();
            // Flags are keyed by a branch's position in path order, not by its path, so a flag
            // stays with the position if branches are added, removed or reordered upstream.
            foreach (var branch in _branchDataList)
            {
                copyStatus[branch.BranchIndex] = branch.HasBeenCopied;
            }

            _branchDataList.Clear();
            int branchIndex = 0;

            // Paths are walked in the structure's own order, and branchIndex counts them from
            // zero; this number becomes the [n] label shown in the viewer.
            foreach (var path in tree.Paths)
            {
                var branch = tree.get_Branch(path);
                var sb = new StringBuilder();

                foreach (GH_String item in branch)
                {
                    // Null items are skipped, so they leave no blank line in the branch text.
                    if (item != null)
                    {
                        sb.AppendLine(item.Value);
                    }
                }

                // Each item ends with a line break, and TrimEnd drops the last one plus any
                // trailing whitespace; items "a" and "b" become "a", a line break, then "b". An
                // empty branch yields an empty string.
                string content = sb.ToString().TrimEnd();
                var branchData = new BranchData(branchIndex, path.ToString(), content);

                // Restore copy status
                if (copyStatus.ContainsKey(branchIndex))
                {
                    // If the new tree has more branches than the previous one, the extra branches
                    // start as not copied.
                    branchData.HasBeenCopied = copyStatus[branchIndex];
                }

                _branchDataList.Add(branchData);
                branchIndex++;
            }

            // Update viewer if open
            if (_viewerForm != null && !_viewerForm.IsDisposed)
            {
                // Because the form shares this list, this call refills its rows from the rebuilt
                // records so its labels match the outputs.
                _viewerForm.SetData(_branchDataList);
            }

            int copiedCount = 0;
            foreach (var b in _branchDataList)
            {
                if (b.HasBeenCopied) copiedCount++;
            }

            // For 5 branches with 2 copied this reads "Branches: 5 | Copied: 2/5".
            string status = $"Branches: {_branchDataList.Count} | Copied: {copiedCount}/{_branchDataList.Count}";
            DA.SetData(0, status);
            DA.SetData(1, _branchDataList.Count);
            DA.SetData(2, copiedCount);
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// The viewer window reuses this same bitmap for its own icon.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.expTreePanel_icons2_24;

        /// <summary>
        /// Grasshopper identifies this component type in saved documents by this value, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2ac3fba3-440f-5376-975e-17344df36995");

        /// <summary>
        /// Stores the data of a single branch
        /// </summary>
        public class BranchData
        {
            /// <summary>
            /// The index is the branch's position in path order and serves as the key that carries
            /// the copied flag across solves; the path holds the branch path's text form.
            /// </summary>
            public int BranchIndex { get; set; }
            public string BranchPath { get; set; }
            public string BranchContent { get; set; }
            public string BranchPreview { get; set; }
            public bool HasBeenCopied { get; set; }

            public BranchData(int index, string path, string content)
            {
                BranchIndex = index;
                BranchPath = path;
                BranchContent = content;
                // Previews keep the first 50 characters and add "..."; a 120-character branch
                // gives a 53-character preview, while text of 50 characters or fewer is kept
                // whole. The content comes from a StringBuilder, so it is never null here.
                BranchPreview = content.Length > 50 ? content.Substring(0, 50) + "..." : content;
                HasBeenCopied = false;
            }
        }
    }

    /// <summary>
    /// Form for interactive DataTree viewing
    /// </summary>
    public class DataTreeViewerForm : Form
    {
        /// <summary>
        /// This is the same list object the component owns, received at construction and again in
        /// SetData; the form changes flags on its records but never adds or removes records.
        /// </summary>
        private List<DataTreeViewerComponent.BranchData> _data;
        /// <summary>
        /// Used only to call NotifyBranchCopied so the component re-solves after a change.
        /// </summary>
        private DataTreeViewerComponent _parent;
        private ListView _listView;
        private TextBox _previewBox;
        private Button _btnCopySelected;
        private Button _btnCopyAll;
        private Button _btnReset;
        private CheckBox _chkAlwaysOnTop;
        private Label _lblStatus;
        private Label _lblCopyCount;

        public DataTreeViewerForm(List<DataTreeViewerComponent.BranchData> data, DataTreeViewerComponent parent)
        {
            _data = data;
            _parent = parent;
            BuildForm();
            FillListView();
        }

        private void BuildForm()
        {
            Text = "DataTree Viewer | GalneTix";
            Size = new Size(750, 550);
            MinimumSize = new Size(550, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9F);

            // Try to set icon
            try
            {
                // The icon is built from the component's bitmap; any failure is swallowed and the
                // form keeps its default icon.
                var bitmap = Resources.expTreePanel_icons2_24;
                var hIcon = bitmap.GetHicon();
                var icon = Icon.FromHandle(hIcon);
                Icon = icon;
            }
            catch { }

            // Main layout
            var mainPanel = new TableLayoutPanel();
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.RowCount = 4;
            mainPanel.ColumnCount = 1;
            // The list and the preview split the free height 50 to 35, while the button row and
            // the status row keep fixed heights of 45 and 30 pixels.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            mainPanel.Padding = new Padding(10);

            // ListView for branches
            _listView = new ListView();
            _listView.Dock = DockStyle.Fill;
            _listView.View = View.Details;
            _listView.FullRowSelect = true;
            _listView.GridLines = true;
            // With single selection, SelectedItems[0] is the only selected branch read by the
            // preview and copy handlers.
            _listView.MultiSelect = false;
            _listView.Columns.Add("Branch", 60);
            _listView.Columns.Add("Status", 80);
            _listView.Columns.Add("Preview", 550);
            _listView.SelectedIndexChanged += OnListViewSelectionChanged;
            // A right-click copies the branch under the cursor directly, handled in
            // OnListViewMouseClick.
            _listView.MouseClick += OnListViewMouseClick;
            mainPanel.Controls.Add(_listView, 0, 0);

            // Preview box
            _previewBox = new TextBox();
            _previewBox.Dock = DockStyle.Fill;
            _previewBox.Multiline = true;
            _previewBox.ReadOnly = true;
            _previewBox.ScrollBars = ScrollBars.Both;
            _previewBox.Font = new Font("Consolas", 9F);
            _previewBox.BackColor = Color.FromArgb(250, 250, 250);
            mainPanel.Controls.Add(_previewBox, 0, 1);

            // Buttons panel
            var buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            buttonPanel.FlowDirection = FlowDirection.LeftToRight;
            buttonPanel.Padding = new Padding(0, 5, 0, 0);

            _btnCopySelected = new Button();
            _btnCopySelected.Text = "Copy Selected";
            _btnCopySelected.Size = new Size(110, 30);
            _btnCopySelected.Click += OnCopySelectedClick;
            buttonPanel.Controls.Add(_btnCopySelected);

            _btnCopyAll = new Button();
            _btnCopyAll.Text = "Copy All";
            _btnCopyAll.Size = new Size(90, 30);
            _btnCopyAll.Click += OnCopyAllClick;
            buttonPanel.Controls.Add(_btnCopyAll);

            _btnReset = new Button();
            _btnReset.Text = "Reset Status";
            _btnReset.Size = new Size(100, 30);
            _btnReset.Click += OnResetClick;
            buttonPanel.Controls.Add(_btnReset);

            var separator = new Label();
            separator.Text = "|";
            separator.Size = new Size(20, 30);
            separator.TextAlign = ContentAlignment.MiddleCenter;
            buttonPanel.Controls.Add(separator);

            _chkAlwaysOnTop = new CheckBox();
            _chkAlwaysOnTop.Text = "Always on Top";
            _chkAlwaysOnTop.Size = new Size(120, 30);
            _chkAlwaysOnTop.TextAlign = ContentAlignment.MiddleLeft;
            _chkAlwaysOnTop.CheckedChanged += OnAlwaysOnTopChanged;
            buttonPanel.Controls.Add(_chkAlwaysOnTop);

            mainPanel.Controls.Add(buttonPanel, 0, 2);

            // Status panel
            var statusPanel = new TableLayoutPanel();
            statusPanel.Dock = DockStyle.Fill;
            statusPanel.ColumnCount = 2;
            statusPanel.RowCount = 1;
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));

            _lblStatus = new Label();
            _lblStatus.Dock = DockStyle.Fill;
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            _lblStatus.Text = "Right-click a branch to copy, or select and click 'Copy Selected'";
            statusPanel.Controls.Add(_lblStatus, 0, 0);

            _lblCopyCount = new Label();
            _lblCopyCount.Dock = DockStyle.Fill;
            _lblCopyCount.TextAlign = ContentAlignment.MiddleRight;
            _lblCopyCount.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _lblCopyCount.ForeColor = Color.FromArgb(80, 80, 80);
            _lblCopyCount.Text = "0/0 Copied";
            statusPanel.Controls.Add(_lblCopyCount, 1, 0);

            mainPanel.Controls.Add(statusPanel, 0, 3);

            Controls.Add(mainPanel);
        }

        private void FillListView()
        {
            // Clears and rebuilds every row from _data and then updates the counter, so the
            // current selection is dropped.
            _listView.Items.Clear();
            foreach (var branch in _data)
            {
                // Each row stores its record in Tag, and the handlers read the record back from
                // there rather than by row position.
                var item = new ListViewItem($"[{branch.BranchIndex}]");
                item.SubItems.Add(branch.HasBeenCopied ? "Copied" : "Pending");
                // Line breaks are flattened so a multi-line preview fits on one row: CR is dropped
                // and LF becomes a space.
                item.SubItems.Add(branch.BranchPreview.Replace("\n", " ").Replace("\r", ""));
                item.Tag = branch;

                // Only copied rows are tinted; pending rows keep the default colors because every
                // refill creates new items.
                if (branch.HasBeenCopied)
                {
                    item.BackColor = Color.FromArgb(220, 255, 220);
                    item.ForeColor = Color.DarkGreen;
                }
                _listView.Items.Add(item);
            }
            RefreshCopyCount();
        }

        public void RefreshListView()
        {
            FillListView();
        }

        public void SetData(List<DataTreeViewerComponent.BranchData> newData)
        {
            _data = newData;
            FillListView();
        }

        private void OnListViewSelectionChanged(object sender, EventArgs e)
        {
            // The event also fires on deselection with nothing selected, and in that case the
            // preview keeps its previous text.
            if (_listView.SelectedItems.Count > 0)
            {
                var branch = (DataTreeViewerComponent.BranchData)_listView.SelectedItems[0].Tag;
                _previewBox.Text = branch.BranchContent;
            }
        }

        private void OnListViewMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var item = _listView.GetItemAt(e.X, e.Y);
                if (item != null)
                {
                    // Selecting the item raises SelectedIndexChanged, so the preview shows the
                    // branch before it is copied; with single selection, any earlier selection is
                    // cleared.
                    item.Selected = true;
                    CopyCurrentSelection();
                }
            }
        }

        private void OnCopySelectedClick(object sender, EventArgs e)
        {
            CopyCurrentSelection();
        }

        private void CopyCurrentSelection()
        {
            if (_listView.SelectedItems.Count == 0)
            {
                _lblStatus.Text = "No branch selected";
                return;
            }

            var branch = (DataTreeViewerComponent.BranchData)_listView.SelectedItems[0].Tag;
            // Clipboard.SetText rejects an empty string, so an empty branch clears the clipboard
            // instead and is still marked as copied.
            if (string.IsNullOrEmpty(branch.BranchContent))
                Clipboard.Clear();
            else
                Clipboard.SetText(branch.BranchContent);
            branch.HasBeenCopied = true;

            // The row is updated in place so feedback shows at once; a later solve refills the
            // whole list through SetData.
            var item = _listView.SelectedItems[0];
            item.SubItems[1].Text = "Copied";
            item.BackColor = Color.FromArgb(220, 255, 220);
            item.ForeColor = Color.DarkGreen;

            _lblStatus.Text = $"Branch [{branch.BranchIndex}] copied to clipboard!";
            RefreshCopyCount();
            _parent.NotifyBranchCopied();
        }

        private void OnCopyAllClick(object sender, EventArgs e)
        {
            // Uses the same format as the component's menu copy: each branch followed by a "**"
            // line.
            var allContent = new StringBuilder();
            foreach (var branch in _data)
            {
                allContent.AppendLine(branch.BranchContent);
                allContent.AppendLine("**");
                branch.HasBeenCopied = true;
            }

            Clipboard.SetText(allContent.ToString());
            // The list is rebuilt from the records because every row's status changed.
            FillListView();
            _lblStatus.Text = $"All {_data.Count} branches copied to clipboard!";
            _parent.NotifyBranchCopied();
        }

        private void OnResetClick(object sender, EventArgs e)
        {
            foreach (var branch in _data)
            {
                branch.HasBeenCopied = false;
            }
            FillListView();
            _lblStatus.Text = "Status reset";
            // Reuses the copy callback only to expire the component, so its Copied output drops
            // back to zero.
            _parent.NotifyBranchCopied();
        }

        private void OnAlwaysOnTopChanged(object sender, EventArgs e)
        {
            // Keeps the window above other windows, including the Grasshopper canvas, while
            // checked.
            TopMost = _chkAlwaysOnTop.Checked;
        }

        private void RefreshCopyCount()
        {
            // Counts the flags over the form's list. The label turns dark green when all branches
            // are copied, orange when only some are, and gray when none are or the list is empty;
            // for example, 3 of 3 is green, 1 of 3 is orange and 0 of 0 is gray.
            int copied = 0;
            foreach (var b in _data)
            {
                if (b.HasBeenCopied) copied++;
            }
            _lblCopyCount.Text = $"{copied}/{_data.Count} Copied";

            if (copied == _data.Count && _data.Count > 0)
            {
                _lblCopyCount.ForeColor = Color.DarkGreen;
            }
            else if (copied > 0)
            {
                _lblCopyCount.ForeColor = Color.DarkOrange;
            }
            else
            {
                _lblCopyCount.ForeColor = Color.FromArgb(80, 80, 80);
            }
        }
    }
}
