/*
 * Presents a two-pane folder browser confined to one root folder: a lazily filled directory tree
 * on the left drives a detail list on the right, and both follow a single current path. Every
 * change of folder goes through NavigateToAsync. Back and forward history live in two stacks that
 * only that method, GoBack, GoForward and a root change push or clear. Folder listing and name
 * search run on worker threads and post results back to the UI, dropping results that no longer
 * match the current path or whose search was cancelled. Deletion and the per-user reset call
 * ForceDeleteHelper for each item, stream outcomes into a log panel, then reload the current
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PortabilityMGT
{
    /// <summary>
    /// Owns all browsing state for one window. Closing through Select Folder sets DialogResult.OK
    /// and fills SelectedPath, while Close sets Cancel and leaves SelectedPath empty.
    /// </summary>
    public class ExplorerForm : Form
    {
        // ── State ────────────────────────────────────────────────────────────
        private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase) { ".7z", ".louzip", ".lou" };
        /// <summary>
        /// Looks only at the last extension and ignores case, so "a.LOU" counts but "a.7z.bak" does
        /// not. Archive rows get their own colour and open in ArchiveViewForm instead of through
        /// the shell.
        /// </summary>
        internal static bool IsArchive(string name) => ArchiveExts.Contains(Path.GetExtension(name));

        /// <summary>
        /// Boundary for all navigation: IsWithinRoot refuses any path outside it, and Up is
        /// disabled when the current path equals it. Only ChangeRootAsync replaces it after
        /// construction.
        /// </summary>
        private string _rootPath;
        /// <summary>
        /// Folder shown in the list. LoadListAsync snapshots it before scanning and compares it
        /// again afterwards to drop stale results.
        /// </summary>
        private string _currentPath;
        /// <summary>
        /// When non-null, the window title uses the bracketed form with this label instead of the
        /// plain "Browse Portability" form.
        /// </summary>
        private string? _techLabel;
        /// <summary>
        /// Also decides which folder enables Reset User in UpdateNavButtons: the root itself when
        /// true, a direct child of the root when false.
        /// </summary>
        private bool   _techRootIsProfile;   // true when env+user was chosen (so "Reset User" is valid)
        /// <summary>
        /// Holds previously shown paths. NavigateToAsync pushes the old path only when history is
        /// requested and the path actually changes, and every such push clears the forward stack.
        /// </summary>
        private readonly Stack<string> _backStack    = new();
        private readonly Stack<string> _forwardStack = new();

        // ── Controls ─────────────────────────────────────────────────────────
        private ToolStrip _toolStrip = null!;
        private ToolStripButton _btnBack = null!;
        private ToolStripButton _btnForward = null!;
        private ToolStripButton _btnUp = null!;
        private ToolStripTextBox _addressBar = null!;
        private ToolStripButton _btnRefresh = null!;
        private ToolStripButton _btnDelete = null!;
        private ToolStripButton _btnChangeRoot = null!;
        private ToolStripButton _btnSizes = null!;
        private ToolStripButton _btnRollback = null!;
        private ToolStripButton _btnReport = null!;
        private ToolStripButton _btnResetUser = null!;
        private ToolStripButton _btnTheme = null!;
        private ToolStripButton _btnSelect = null!;
        private ToolStripButton _btnCancel = null!;
        private Panel _searchPanel = null!;
        private TextBox _searchBox = null!;
        private ComboBox _cmbSearchScope = null!;
        private Button _btnSearch = null!;
        private Button _btnClearSearch = null!;
        private Label _searchStatusLabel = null!;
        private SplitContainer _split = null!;
        private TreeView _tree = null!;
        private ListView _list = null!;
        private Panel _logPanel = null!;
        private RichTextBox _rtbLog = null!;
        private StatusStrip _statusBar = null!;
        private ToolStripStatusLabel _statusLabel = null!;

        /// <summary>
        /// Reflects the root after any change made with the Environment button, not only the
        /// constructor argument.
        /// </summary>
        public string CurrentRootPath => _rootPath;

        /// <summary>
        /// Stays empty unless SelectCurrent ran.
        /// </summary>
        public string SelectedPath { get; private set; } = string.Empty;
        /// <summary>
        /// Both reflect the last environment pick, so they can differ from the constructor
        /// arguments once the root has been changed.
        /// </summary>
        public string? CurrentTechLabel => _techLabel;
        public bool CurrentTechRootIsProfile => _techRootIsProfile;

        // ── Constructor ──────────────────────────────────────────────────────
        public ExplorerForm(string rootPath, string? techLabel = null, bool techRootIsProfile = false)
        {
            // The root and the starting folder both begin at rootPath, so the first view is the
            // root itself.
            _rootPath           = rootPath;
            _currentPath        = rootPath;
            _techLabel          = techLabel;
            _techRootIsProfile  = techRootIsProfile;
            // BuildUI must run before ApplyTheme, because ApplyTheme writes colours into controls
            // that BuildUI creates.
            if (Program.AppIcon != null) Icon = Program.AppIcon;
            BuildUI();
            ApplyTheme();

            // The event is static, so the FormClosed handler unsubscribes. Otherwise the closed
            // form would stay referenced and keep getting theme updates.
            ThemeManager.ThemeChanged += OnThemeChanged;
            FormClosed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;

            // Sizing waits for Load because the docked split container has its real width only
            // then. The splitter goes to a quarter of that width but never below 120 pixels: a
            // width of 1000 gives 250, and a width of 400 gives 120.
            Load += async (_, _) =>
            {
                _split.SplitterDistance = Math.Max(120, _split.Width * 25 / 100);
                LoadTree();
                // addToHistory is false, so the first view never enters the back stack.
                await NavigateToAsync(_currentPath, addToHistory: false);
            };
        }

        /// <summary>
        /// The list is reloaded because PopulateList bakes theme colours into each row. During a
        /// search the rows keep their old colours, because a reload would replace the search
        /// results with the folder listing.
        /// </summary>
        private void OnThemeChanged(object? s, EventArgs e)
        {
            ApplyTheme();
            if (!_inSearchMode)
                _ = LoadListAsync();
        }

        // ── UI builder ───────────────────────────────────────────────────────
        private void BuildUI()
        {
            Text = "Browse Portability";
            Size = new Size(1100, 680);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 480);

            BuildToolStrip();
            BuildSearchPanel();
            BuildSplitContent();
            BuildLogAndStatus();

            // Docked controls added later are laid out first. So the toolstrip takes the top edge,
            // then the search panel sits below it; the status bar takes the bottom, with the log
            // panel above it; the split fills the remaining space.
            Controls.Add(_split);
            Controls.Add(_logPanel);
            Controls.Add(_statusBar);
            Controls.Add(_searchPanel);
            Controls.Add(_toolStrip);
        }

        private void BuildToolStrip()
        {
            _toolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding   = new Padding(4, 2, 4, 2),
                RenderMode = ToolStripRenderMode.System
            };

            // Back and Forward start disabled because history is empty. UpdateNavButtons keeps
            // these three buttons in step after each navigation.
            _btnBack    = new ToolStripButton("◀") { ToolTipText = "Back (Alt+Left)",    Enabled = false };
            _btnForward = new ToolStripButton("▶") { ToolTipText = "Forward (Alt+Right)", Enabled = false };
            _btnUp      = new ToolStripButton("⬆ Up") { ToolTipText = "Go up one level (Alt+Up)" };
            _btnBack.Click    += (_, _) => GoBack();
            _btnForward.Click += (_, _) => GoForward();
            _btnUp.Click      += (_, _) => NavigateUp();

            _addressBar = new ToolStripTextBox { Width = 340, ToolTipText = "Current path — press Enter to navigate" };
            // Enter navigates only to an existing directory. NavigateToAsync still refuses paths
            // outside the root and then puts the current path back into the bar.
            _addressBar.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter && Directory.Exists(_addressBar.Text))
                    NavigateTo(_addressBar.Text);
            };

            _btnRefresh   = new ToolStripButton("🔄 Refresh")    { ToolTipText = "Reload current folder" };
            _btnDelete    = new ToolStripButton("🗑 Delete")      { ToolTipText = "Force-delete selected items (Del)", Enabled = false };
            _btnChangeRoot= new ToolStripButton("🌐 Environment"){ ToolTipText = "Switch environment or user profile" };
            _btnSizes     = new ToolStripButton("📊 Sizes")      { ToolTipText = "Size breakdown for current folder" };
            _btnRollback  = new ToolStripButton("↩ Rollback")   { ToolTipText = "Rollback from Retention folder", Enabled = false };
            _btnReport    = new ToolStripButton("📋 Report")     { ToolTipText = "Summary report for root" };
            // Starts disabled; UpdateNavButtons enables it only on the folder that counts as a
            // user folder for the current root.
            _btnResetUser = new ToolStripButton("⚠ Reset User") { ToolTipText = "Delete all portability items for this user, keeping Retention intact", ForeColor = Color.OrangeRed, Enabled = false };
            _btnTheme     = new ToolStripButton()                 { ToolTipText = "Toggle dark / light theme" };
            _btnSelect    = new ToolStripButton("✅ Select Folder"){ ToolTipText = "Use current folder in next step" };

            // The tree is refreshed first, then the list reloads without touching history. Because
            // NavigateToAsync ends search mode, Refresh also leaves any search results.
            _btnRefresh.Click    += (_, _) => { RefreshTree(); NavigateTo(_currentPath, addToHistory: false); };
            _btnDelete.Click     += async (_, _) => await DeleteSelectedAsync();
            _btnChangeRoot.Click += async (_, _) => await ChangeRootAsync();
            // Each dialog is modal and is disposed by using once ShowDialog returns. Sizes and
            // Rollback get the current folder; Report gets the root.
            _btnSizes.Click      += (_, _) => { using var dlg = new SizeBreakdownForm(_currentPath); dlg.ShowDialog(this); };
            _btnRollback.Click   += (_, _) => { using var dlg = new RollbackForm(_currentPath);      dlg.ShowDialog(this); };
            _btnReport.Click     += (_, _) => { using var dlg = new SummaryReportForm(_rootPath);   dlg.ShowDialog(this); };
            _btnResetUser.Click  += async (_, _) => await ResetUserAsync();
            // This form repaints through OnThemeChanged whenever ThemeManager raises ThemeChanged.
            _btnTheme.Click      += (_, _) => ThemeManager.Toggle();

            _btnSelect.Click += (_, _) => SelectCurrent();
            _btnCancel = new ToolStripButton("✖ Close");
            // Sets Cancel before closing, so callers that check DialogResult can tell this apart
            // from Select Folder.
            _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            _toolStrip.Items.AddRange(new ToolStripItem[]
            {
                _btnBack, _btnForward, _btnUp, new ToolStripSeparator(),
                new ToolStripLabel("  Path: "), _addressBar, new ToolStripSeparator(),
                _btnRefresh, _btnDelete, _btnChangeRoot, new ToolStripSeparator(),
                _btnSizes, _btnRollback, _btnReport, new ToolStripSeparator(),
                _btnResetUser, new ToolStripSeparator(), _btnTheme, new ToolStripSeparator(),
                _btnSelect, _btnCancel
            });
        }

        private void BuildSearchPanel()
        {
            _searchPanel = new Panel { Height = 34, Dock = DockStyle.Top };

            var lbl = new Label { Text = "🔍 Search:", AutoSize = true, Location = new Point(6, 8), Font = new Font("Segoe UI", 9F) };

            _searchBox = new TextBox
            {
                Location = new Point(80, 6),
                Width = 300,
                Font = new Font("Segoe UI", 9F)
            };
            // Enter's key press is suppressed so the single-line box does not beep. Escape clears
            // the search and returns to the folder listing.
            _searchBox.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await DoSearchAsync(); }
                if (e.KeyCode == Keys.Escape) ClearSearch();
            };

            _cmbSearchScope = new ComboBox
            {
                Location = new Point(388, 6),
                Width = 185,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F)
            };
            // DoSearchAsync reads only SelectedIndex: index 0 lists matching directories directly
            // under the root, and index 1 recurses and also matches files. The order of these two
            // items therefore matters.
            _cmbSearchScope.Items.AddRange(new object[] { "📁 Top-level folders (fast)", "🌳 Everything (deep)" });
            _cmbSearchScope.SelectedIndex = 0;

            _btnSearch = new Button
            {
                Text = "Search",
                Location = new Point(581, 5),
                Width = 70,
                Height = 24,
                Font = new Font("Segoe UI", 9F)
            };
            _btnSearch.Click += async (_, _) => await DoSearchAsync();

            // Hidden until a search runs. DoSearchAsync shows it; ClearSearch and NavigateToAsync
            // hide it again.
            _btnClearSearch = new Button
            {
                Text = "✖ Clear",
                Location = new Point(657, 5),
                Width = 70,
                Height = 24,
                Font = new Font("Segoe UI", 9F),
                Visible = false
            };
            _btnClearSearch.Click += (_, _) => ClearSearch();

            _searchStatusLabel = new Label
            {
                Location = new Point(735, 8),
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Italic)
            };

            _searchPanel.Controls.AddRange(new Control[] { lbl, _searchBox, _cmbSearchScope, _btnSearch, _btnClearSearch, _searchStatusLabel });
        }

        private void BuildSplitContent()
        {
            _split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 5 };

            // HideSelection false keeps the highlighted folder visible while the list has focus.
            _tree = new TreeView
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9F),
                HideSelection = false,
                ShowRootLines = true,
                ShowPlusMinus = true
            };
            // Subfolders are read only when a node is first expanded, and selecting a node
            // navigates the list.
            _tree.BeforeExpand += OnTreeBeforeExpand;
            _tree.AfterSelect  += OnTreeAfterSelect;
            _split.Panel1.Controls.Add(_tree);

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = true,
                Font = new Font("Segoe UI", 9F),
                GridLines = false
            };
            // Column index 4 (Location) is referenced by number elsewhere, so the column order
            // must stay fixed.
            _list.Columns.Add("Name",          340);
            _list.Columns.Add("Type",          110);
            _list.Columns.Add("Size",           90, HorizontalAlignment.Right);
            _list.Columns.Add("Date Modified", 155);
            // Width 0 keeps Location hidden during normal browsing. DoSearchAsync widens it to
            // 280, and NavigateToAsync and ClearSearch shrink it again.
            _list.Columns.Add("Location",        0);
            _list.DoubleClick      += (_, _) => TryOpenSelected();
            _list.KeyDown          += OnListKeyDown;
            // Delete is enabled whenever at least one row is selected, whatever its kind.
            _list.SelectedIndexChanged += (_, _) => UpdateDeleteButton();
            _split.Panel2.Controls.Add(_list);
        }

        private void BuildLogAndStatus()
        {
            _rtbLog = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = Color.White,
                Font = new Font("Consolas", 9F),
                BorderStyle = BorderStyle.None
            };

            // Hidden until the first delete or reset. Nothing hides it again, so it stays visible
            // for the rest of the window's life.
            _logPanel = new Panel { Height = 130, Dock = DockStyle.Bottom, Visible = false };
            _logPanel.Controls.Add(_rtbLog);

            _statusBar   = new StatusStrip();
            // Spring lets the single label stretch across the whole status strip, so long paths
            // have room.
            _statusLabel = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleLeft, Spring = true };
            _statusBar.Items.Add(_statusLabel);
        }

        // ── Theme ────────────────────────────────────────────────────────────
        private void ApplyTheme()
        {
            // Runs at construction and on every theme change, so any colour that depends on the
            // theme must be set here rather than only at build time.
            BackColor = ThemeManager.FormBack;
            _split.BackColor        = ThemeManager.FormBack;
            _split.Panel1.BackColor = ThemeManager.FormBack;
            _split.Panel2.BackColor = ThemeManager.FormBack;

            _toolStrip.BackColor = ThemeManager.PanelBack;
            foreach (ToolStripItem item in _toolStrip.Items)
            {
                item.BackColor = ThemeManager.PanelBack;
                item.ForeColor = ThemeManager.LabelFore;
            }
            // These two overrides must come after the loop, which resets every toolstrip item and
            // would otherwise overwrite them.
            _btnSelect.ForeColor    = ThemeManager.IsDark ? Color.LimeGreen : Color.Green;
            _btnResetUser.ForeColor = Color.OrangeRed;
            _btnTheme.Text          = ThemeManager.ThemeButtonText;

            _searchPanel.BackColor       = ThemeManager.PanelBack;
            _searchBox.BackColor         = ThemeManager.InputBack;
            _searchBox.ForeColor         = ThemeManager.InputFore;
            _cmbSearchScope.BackColor    = ThemeManager.InputBack;
            _cmbSearchScope.ForeColor    = ThemeManager.InputFore;
            _btnSearch.BackColor         = ThemeManager.PanelBack;
            _btnSearch.ForeColor         = ThemeManager.LabelFore;
            _btnClearSearch.BackColor    = ThemeManager.PanelBack;
            _btnClearSearch.ForeColor    = ThemeManager.LabelFore;
            _searchStatusLabel.ForeColor = ThemeManager.SummaryFore;
            _searchStatusLabel.BackColor = ThemeManager.PanelBack;
            // Catches only the fixed "Search:" label. The status label is excluded because it got
            // the summary colour above.
            foreach (Control c in _searchPanel.Controls)
            {
                if (c is Label lbl && c != _searchStatusLabel)
                {
                    lbl.ForeColor = ThemeManager.LabelFore;
                    lbl.BackColor = ThemeManager.PanelBack;
                }
            }

            _tree.BackColor = ThemeManager.GridBack;
            _tree.ForeColor = ThemeManager.RowFore;
            _list.BackColor = ThemeManager.GridBack;
            _list.ForeColor = ThemeManager.RowFore;

            _statusBar.BackColor   = ThemeManager.PanelBack;
            _statusLabel.ForeColor = ThemeManager.LabelFore;
            // The log area stays dark in both themes, matching the fixed colours given to _rtbLog.
            _logPanel.BackColor    = Color.FromArgb(20, 20, 20);
        }

        // ── Tree loading ─────────────────────────────────────────────────────
        private void LoadTree()
        {
            // Rebuilds the tree with one root node. Expanding it raises OnTreeBeforeExpand, which
            // replaces the placeholder with the root's real subfolders.
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            var rootNode = MakeTreeNode(_rootPath);
            _tree.Nodes.Add(rootNode);
            rootNode.Expand();
            _tree.EndUpdate();
        }

        private static TreeNode MakeTreeNode(string path)
        {
            // GetFileName returns an empty string for a drive root such as C:\, so the full path
            // is used as the label instead.
            string name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) name = path;
            // Placeholder child (Tag == null) makes the node expandable until it is loaded
            return new TreeNode(name)
            {
                Tag = path,
                Nodes = { new TreeNode("…") { Tag = null } }
            };
        }

        /// <summary>
        /// Loads children only on first expansion. A node whose single child has a null Tag still
        /// holds the placeholder; any other shape means it was already filled, and it is left
        /// alone.
        /// </summary>
        private void OnTreeBeforeExpand(object? sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            if (node == null) return;
            if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null) return;

            // The placeholder is removed before the disk is read, so an unreadable or empty folder
            // ends up with no children and loses its expand glyph.
            node.Nodes.Clear();
            string? path = node.Tag?.ToString();
            if (string.IsNullOrEmpty(path)) return;

            _tree.BeginUpdate();
            try
            {
                // Each subfolder gets its own placeholder, so one expansion reads only one level.
                // An access error keeps whatever nodes were added before it.
                foreach (var dir in Directory.GetDirectories(path).OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                    node.Nodes.Add(MakeTreeNode(dir));
            }
            catch { }
            _tree.EndUpdate();
        }

        /// <summary>
        /// The comparison stops a selection made by navigation from starting another navigation.
        /// Placeholder nodes have no Tag, so selecting one does nothing.
        /// </summary>
        private void OnTreeAfterSelect(object? sender, TreeViewEventArgs e)
        {
            string? path = e.Node?.Tag?.ToString();
            if (path != null && !string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase))
                NavigateTo(path);
        }

        // ── Navigation ───────────────────────────────────────────────────────
        private void NavigateTo(string path, bool addToHistory = true) => _ = NavigateToAsync(path, addToHistory);

        /// <summary>
        /// Returns true when <paramref name="path"/> is the root or a descendant of it.
        /// </summary>
        private bool IsWithinRoot(string path)
        {
            try
            {
                string candidate = Path.GetFullPath(path).TrimEnd('\\', '/');
                string root      = Path.GetFullPath(_rootPath).TrimEnd('\\', '/');
                return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Missing folders are ignored silently, and folders outside the root are refused with a
        /// status message. Otherwise history, the address bar, search state and buttons are
        /// updated, then the list reloads and the tree follows.
        /// </summary>
        private async Task NavigateToAsync(string path, bool addToHistory = true)
        {
            if (!Directory.Exists(path)) return;

            // Technician mode: block navigation outside the assigned root.
            if (!IsWithinRoot(path))
            {
                _statusLabel.Text = "  ⛔ Navigation outside the assigned user profile is disabled in technician mode.";
                _addressBar.Text  = _currentPath;
                return;
            }

            // Going to the folder already shown leaves history untouched.
            if (addToHistory && !string.Equals(path, _currentPath, StringComparison.OrdinalIgnoreCase))
            {
                _backStack.Push(_currentPath);
                _forwardStack.Clear();
            }

            _currentPath = path;
            _addressBar.Text = path;
            // Any navigation ends search mode and cancels a running search, which is why
            // ClearSearch, Refresh and deletion all return to a plain folder listing.
            _inSearchMode = false;
            _searchCts?.Cancel();
            _list.Columns[4].Width = 0;
            _btnClearSearch.Visible = false;
            _searchStatusLabel.Text = string.Empty;

            // Must follow the _currentPath assignment, because every button state is computed from
            // the new path.
            UpdateNavButtons();
            await LoadListAsync();
            // Runs after the list is loaded, so the tree highlights the folder that the list now
            // shows.
            SyncTreeSelection();
        }

        private void NavigateUp()
        {
            // GetParent returns null for a drive root, and then nothing happens. At the assigned
            // root the Up button is disabled, and the parent would be refused as outside the root
            // anyway.
            string? parent = Directory.GetParent(_currentPath)?.FullName;
            if (parent != null) NavigateTo(parent);
        }

        private void GoBack()
        {
            if (_backStack.Count == 0) return;
            // The current path moves onto the forward stack before popping. addToHistory is false
            // so that NavigateToAsync does not push it onto the back stack again.
            _forwardStack.Push(_currentPath);
            string prev = _backStack.Pop();
            NavigateTo(prev, addToHistory: false);
        }

        private void GoForward()
        {
            if (_forwardStack.Count == 0) return;
            // Mirror of GoBack: the current path moves to the back stack, and the popped path is
            // shown without further history changes.
            _backStack.Push(_currentPath);
            string next = _forwardStack.Pop();
            NavigateTo(next, addToHistory: false);
        }

        private async Task ChangeRootAsync()
        {
            string newRoot;
            using (var dlg = new TechProfilePickerForm())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
                newRoot             = dlg.SelectedPath;
                // An empty Username means an environment root was picked, so Reset User then
                // applies to direct child folders. The label and flag are updated as soon as the
                // picker returns OK, even when the same root is chosen and the method returns
                // early below.
                _techRootIsProfile  = dlg.Username.Length > 0;
                _techLabel          = _techRootIsProfile ? $"{dlg.EnvironmentName} — {dlg.Username}" : dlg.EnvironmentName;
            }

            if (string.Equals(newRoot, _rootPath, StringComparison.OrdinalIgnoreCase)) return;

            // A new root invalidates history and any running search. Both stacks are cleared and
            // the search is cancelled before the tree is rebuilt for the new root.
            _rootPath = newRoot;
            _backStack.Clear();
            _forwardStack.Clear();
            _searchCts?.Cancel();
            _searchBox.Clear();
            LoadTree();
            await NavigateToAsync(_rootPath, addToHistory: false);
        }

        private void UpdateNavButtons()
        {
            _btnBack.Enabled    = _backStack.Count > 0;
            _btnForward.Enabled = _forwardStack.Count > 0;
            _btnUp.Enabled      = !string.Equals(_currentPath, _rootPath, StringComparison.OrdinalIgnoreCase);
            _btnRollback.Enabled = Directory.Exists(Path.Combine(_currentPath, "Retention"));

            // When a profile was pre-selected, only enabled when sitting on that profile folder.
            // When root is an environment path, only enabled on a direct child of the root (a user folder).
            _btnResetUser.Enabled = _techRootIsProfile
                ? string.Equals(_currentPath, _rootPath, StringComparison.OrdinalIgnoreCase)
                : string.Equals(Path.GetDirectoryName(_currentPath), _rootPath, StringComparison.OrdinalIgnoreCase);
        }

        // ── List loading ─────────────────────────────────────────────────────
        private async Task LoadListAsync()
        {
            // The path is captured first. The worker then scans a fixed folder, and the result can
            // be checked against whatever folder is current when it returns.
            string scanPath = _currentPath;
            _statusLabel.Text = "  Loading  " + scanPath + " …";
            // Clearing at once keeps the previous folder's rows from showing while the scan runs.
            _list.Items.Clear();

            // Collect entries off the UI thread
            var entries = await Task.Run(() =>
            {
                // Folders and files are read in separate try blocks, so a failure listing files
                // still keeps the folders. Either failure yields a partial or empty list instead
                // of an error. Both groups are sorted by name ignoring case, with folders first.
                var list = new List<ListEntry>();
                try
                {
                    foreach (var dir in Directory.GetDirectories(scanPath).OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                    {
                        var di = new DirectoryInfo(dir);
                        // Folder rows get no size, so listing stays quick on large trees.
                        list.Add(new ListEntry(dir, di.Name, "📁 Folder", "", di.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), true, false));
                    }
                }
                catch { }
                try
                {
                    foreach (var file in Directory.GetFiles(scanPath).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                    {
                        var fi = new FileInfo(file);
                        bool isArc = IsArchive(fi.Name);
                        list.Add(new ListEntry(file, fi.Name, isArc ? "📦 Archive" : "📄 File", FormatSize(fi.Length), fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), false, isArc));
                    }
                }
                catch { }
                return list;
            });

            // Ignore stale results if user already navigated away
            if (!string.Equals(scanPath, _currentPath, StringComparison.OrdinalIgnoreCase)) return;

            PopulateList(entries);

            // folderCount counts folder entries and fileCount the rest. For example, 3 folders and
            // 5 files show as "3 folder(s) · 5 file(s)" followed by the path.
            int folderCount = entries.Count(e => e.IsFolder);
            int fileCount = entries.Count - folderCount;
            _statusLabel.Text = $"  {folderCount} folder(s)   ·   {fileCount} file(s)   —   {_currentPath}";
            // Trailing separators are trimmed so that a path ending in a separator still yields
            // its last folder name for the title.
            string folderName = Path.GetFileName(_currentPath.TrimEnd('\\', '/'));
            Text = _techLabel == null
                ? "Browse Portability  —  " + folderName
                : "Portability [" + _techLabel + "]  —  " + folderName;
            // No rows are selected after repopulating, so this disables Delete.
            UpdateDeleteButton();
        }

        /// <summary>
        /// Shared by folder listing and search. Colours come from the current theme at fill time,
        /// which is why a theme change reloads the list. The full path goes in Tag, where opening
        /// and deleting read it back.
        /// </summary>
        private void PopulateList(IEnumerable<ListEntry> entries)
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var entry in entries)
            {
                var item = new ListViewItem(entry.Name);
                item.SubItems.Add(entry.Type);
                item.SubItems.Add(entry.Size);
                item.SubItems.Add(entry.Modified);
                item.SubItems.Add(entry.Location);
                item.Tag = entry.FullPath;
                item.BackColor = entry.IsFolder ? ThemeManager.FolderRowBack : ThemeManager.GridBack;
                item.ForeColor = entry.IsFolder ? ThemeManager.LabelFore : entry.IsArchive ? ThemeManager.ArchiveFore : ThemeManager.FileFore;
                if (entry.IsFolder) item.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                _list.Items.Add(item);
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// Binary units, with one decimal below a gigabyte and two from there on. For example, 512
        /// gives "512 B", 1536 gives "1.5 KB", 5242880 gives "5.0 MB" and 3221225472 gives "3.00
        /// GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024L)          return $"{bytes} B";
            if (bytes < 1048576L)       return $"{bytes / 1024.0:0.0} KB";
            if (bytes < 1073741824L)    return $"{bytes / 1048576.0:0.0} MB";
            return $"{bytes / 1073741824.0:0.00} GB";
        }

        // ── Search ───────────────────────────────────────────────────────────
        private bool _inSearchMode;
        /// <summary>
        /// Replaced on each search. Cancelling the previous source makes that search's results be
        /// dropped when they arrive. Any navigation, and so ClearSearch and a root change, cancels
        /// it too.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        /// <summary>
        /// Empty or whitespace-only queries are ignored. The search always starts at the root, not
        /// at the current folder.
        /// </summary>
        private async Task DoSearchAsync()
        {
            string query = _searchBox.Text.Trim();
            if (string.IsNullOrEmpty(query)) return;

            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            var ct = _searchCts.Token;

            bool deep = _cmbSearchScope.SelectedIndex == 1;

            _inSearchMode = true;
            _btnClearSearch.Visible = true;
            // Show Location column — meaningful in both search modes.
            _list.Columns[4].Width = 280;
            _searchStatusLabel.Text = $"Searching for '{query}' in {_rootPath} …";
            _statusLabel.Text = "  Searching for '" + query + "' …";
            _list.Items.Clear();

            var results = await Task.Run(() =>
            {
                var list = new List<ListEntry>();
                try
                {
                    // Inaccessible folders are skipped instead of ending the enumeration, and
                    // entries with the System attribute are excluded. Simple matching treats only
                    // * and ? as wildcards.
                    var opts = new EnumerationOptions
                    {
                        RecurseSubdirectories = deep,
                        IgnoreInaccessible    = true,
                        MatchType             = MatchType.Simple,
                        AttributesToSkip      = FileAttributes.System
                    };
                    // The query is wrapped in wildcards to match names that contain it, so "abc"
                    // becomes "*abc*". A * or ? typed into the query keeps its wildcard meaning.
                    var pattern = $"*{query}*";
                    // The fast scope lists only directories directly under the root. The deep
                    // scope recurses and returns files and folders alike.
                    var entries = deep
                        ? Directory.EnumerateFileSystemEntries(_rootPath, pattern, opts)
                        : (IEnumerable<string>)Directory.EnumerateDirectories(_rootPath, pattern, opts);

                    foreach (var path in entries)
                    {
                        // Checked once per entry, so a search replaced by a newer one stops early
                        // and returns what it has.
                        if (ct.IsCancellationRequested) break;
                        // Entries come back as plain strings, so the disk is checked again to tell
                        // folders from files.
                        bool isDir = Directory.Exists(path);
                        bool isArc = !isDir && IsArchive(path);
                        string size = "";
                        string modified = "";
                        // Stored for the Location column, because search results can come from any
                        // depth.
                        string location = Path.GetDirectoryName(path) ?? string.Empty;
                        // A metadata failure leaves size and date blank but still lists the entry.
                        try
                        {
                            if (isDir)
                            {
                                var di = new DirectoryInfo(path);
                                modified = di.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                            }
                            else
                            {
                                var fi = new FileInfo(path);
                                size = FormatSize(fi.Length);
                                modified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                            }
                        }
                        catch { }
                        list.Add(new ListEntry(path, Path.GetFileName(path),
                                               isDir ? "📁 Folder" : isArc ? "📦 Archive" : "📄 File",
                                               size, modified, isDir, isArc, location));
                        if (list.Count >= 1000) break; // cap at 1000
                    }
                }
                catch { }
                return list;
            }, ct);

            // A cancelled search leaves the list alone; whatever cancelled it, a newer search or a
            // navigation, fills the list instead.
            if (ct.IsCancellationRequested) return;

            PopulateList(results);
            // Shallow searches return only top-level folders, so their count is labelled as
            // folders; deep results mix files and folders.
            string scope = deep ? "result(s)" : "profile folder(s)";
            _searchStatusLabel.Text = $"  {results.Count} {scope} for '{query}'";
            _statusLabel.Text = $"  {results.Count} {scope} for '{query}' in {_rootPath}";
            Text = $"Search: {query}  —  {results.Count} {scope}";
            UpdateDeleteButton();
        }

        private void ClearSearch()
        {
            // Returns to the folder shown before the search without adding history. Cancelling
            // first stops a running search from overwriting the listing.
            _searchCts?.Cancel();
            _inSearchMode = false;
            _btnClearSearch.Visible = false;
            _searchBox.Clear();
            _searchStatusLabel.Text = string.Empty;
            _list.Columns[4].Width = 0;
            NavigateTo(_currentPath, addToHistory: false);
        }

        // ── Tree helpers ─────────────────────────────────────────────────────
        private void RefreshTree()
        {
            // BeginUpdate and EndUpdate suspend repainting while expanded branches are rebuilt.
            _tree.BeginUpdate();
            RefreshTreeNodes(_tree.Nodes);
            _tree.EndUpdate();
        }

        /// <summary>
        /// Re-reads only expanded nodes, recursively. Collapsed branches keep their placeholder or
        /// their earlier children until they are expanded. Deleted folders disappear from expanded
        /// branches, and new folders appear in them.
        /// </summary>
        private void RefreshTreeNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (!node.IsExpanded) continue;
                string? path = node.Tag?.ToString();
                // A node whose folder has vanished is skipped and keeps its old children.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;

                // Preserve which child nodes were expanded before refreshing
                var expandedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (TreeNode child in node.Nodes)
                    if (child.IsExpanded && child.Tag?.ToString() is { } childPath)
                        expandedPaths.Add(childPath);

                // The old child nodes are dropped entirely. Each child is rebuilt from disk with a
                // fresh placeholder.
                node.Nodes.Clear();
                try
                {
                    foreach (var dir in Directory.GetDirectories(path).OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                    {
                        var child = MakeTreeNode(dir);
                        node.Nodes.Add(child);
                        // Expand raises OnTreeBeforeExpand on the fresh placeholder, which loads
                        // that child's folders. The recursive call below then re-reads them,
                        // because the child now counts as expanded.
                        if (expandedPaths.Contains(dir)) child.Expand();
                    }
                }
                catch { }
                RefreshTreeNodes(node.Nodes);
            }
        }

        /// <summary>
        /// Selecting a node in code raises AfterSelect, so the handler is detached around the
        /// assignment to avoid a second navigation. When no node matches the current folder, the
        /// old selection stays.
        /// </summary>
        private void SyncTreeSelection()
        {
            var node = FindOrExpandTreeNode(_tree.Nodes, _currentPath);
            if (node == null) return;
            _tree.AfterSelect -= OnTreeAfterSelect;
            _tree.SelectedNode = node;
            node.EnsureVisible();
            _tree.AfterSelect += OnTreeAfterSelect;
        }

        /// <summary>
        /// Descends only into the branch whose path is a prefix of the target, expanding
        /// placeholder nodes along the way so that deeper levels exist. For root R and target
        /// R\a\b, it expands R, then R\a, then returns R\a\b. Matching ignores case and accepts
        /// either separator after the node path.
        /// </summary>
        private TreeNode? FindOrExpandTreeNode(TreeNodeCollection nodes, string path)
        {
            foreach (TreeNode node in nodes)
            {
                string? np = node.Tag?.ToString();
                if (np is null) continue;
                if (string.Equals(np, path, StringComparison.OrdinalIgnoreCase)) return node;
                if (!path.StartsWith(np + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWith(np + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;

                // Expand raises BeforeExpand, which loads the real children synchronously before
                // the recursive search runs.
                if (node.Nodes.Count == 1 && node.Nodes[0].Tag == null) node.Expand();
                var found = FindOrExpandTreeNode(node.Nodes, path);
                if (found != null) return found;
            }
            return null;
        }

        // ── Event handlers ───────────────────────────────────────────────────
        private void TryOpenSelected()
        {
            // Acts only on a single selection. The row kind is read back from the Type column
            // text, so the labels in LoadListAsync and DoSearchAsync must keep "Folder" and
            // "Archive" in them.
            if (_list.SelectedItems.Count != 1) return;
            var item   = _list.SelectedItems[0];
            string path = item.Tag?.ToString() ?? string.Empty;
            string type = item.SubItems[1].Text;

            if (type.Contains("Folder"))
            {
                // A search result can lie anywhere under the root, so opening a folder leaves
                // search mode and goes straight to that folder, with history recorded.
                if (_inSearchMode) ClearSearch();
                NavigateTo(path);
            }
            else if (type.Contains("Archive"))
            {
                using var dlg = new ArchiveViewForm(path);
                dlg.ShowDialog(this);
            }
            else if (File.Exists(path))
            {
                // Other files open in their associated program through the shell. Failures, such
                // as a file type with no association, are ignored.
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch { }
            }
        }

        private void OnListKeyDown(object? sender, KeyEventArgs e)
        {
            // Delete acts only with a selection. Handled stops the key from being processed
            // further by the list.
            if (e.KeyCode == Keys.Delete && _list.SelectedItems.Count > 0)
            {
                e.Handled = true;
                _ = DeleteSelectedAsync();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                TryOpenSelected();
            }
            else if (e.KeyCode == Keys.Escape && _inSearchMode)
            {
                ClearSearch();
            }
            else if (e.KeyCode == Keys.Back || (e.Alt && e.KeyCode == Keys.Left))
            {
                // Backspace and Alt+Left both go back. Handled keeps Backspace and the arrow keys
                // from also being processed by the list.
                e.Handled = true;
                GoBack();
            }
            else if (e.Alt && e.KeyCode == Keys.Right)
            {
                e.Handled = true;
                GoForward();
            }
            else if (e.Alt && e.KeyCode == Keys.Up)
            {
                e.Handled = true;
                NavigateUp();
            }
        }

        private void SelectCurrent()
        {
            // Returns the folder being shown, not any row selected in the list.
            SelectedPath = _currentPath;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void UpdateDeleteButton()
            => _btnDelete.Enabled = _list.SelectedItems.Count > 0;

        private async Task DeleteSelectedAsync()
        {
            // Paths are sorted longest first. A descendant's path is always longer than its
            // ancestor's, so when search results hold both a folder and something inside it, the
            // inner item is deleted before its parent.
            var selected = _list.SelectedItems
                .Cast<ListViewItem>()
                .Select(i => i.Tag?.ToString() ?? string.Empty)
                .Where(p => !string.IsNullOrEmpty(p))
                .OrderByDescending(p => p.Length)
                .ToList();

            if (selected.Count == 0) return;

            // Shows at most eight names. For example, 11 items list eight names followed by "… and
            // 3 more".
            string preview = string.Join("\n", selected.Take(8).Select(p => "  • " + Path.GetFileName(p)));
            if (selected.Count > 8) preview += $"\n  … and {selected.Count - 8} more";

            // No is the default button, so pressing Enter cancels the deletion.
            if (MessageBox.Show(
                $"Permanently delete {selected.Count} item(s)?\n\n{preview}\n\nThis cannot be undone.",
                "Confirm Deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            _logPanel.Visible = true;
            _btnDelete.Enabled = false;
            _rtbLog.Clear();

            // Items are deleted one by one on a worker thread. A failure logs its message and
            // moves on to the next item.
            await Task.Run(() =>
            {
                foreach (var path in selected)
                {
                    var (ok, msg) = ForceDeleteHelper.Delete(path);
                    if (ok) AppendLog("[SUCCESS] " + path, Color.LimeGreen);
                    else   { AppendLog("[FAILED]  " + path, Color.Red); AppendLog("          " + msg, Color.Gray); }
                }
            });

            // Reloading also ends search mode, so deleting from search results returns to the
            // folder listing.
            await NavigateToAsync(_currentPath, addToHistory: false);
        }

        private void AppendLog(string message, Color color)
        {
            // Invoke blocks the worker until the line is written, so the log keeps the order in
            // which items were processed.
            if (InvokeRequired) { Invoke(new Action<string, Color>(AppendLog), message, color); return; }
            // The caret moves to the end with an empty selection, so SelectionColor applies only
            // to the text appended next.
            _rtbLog.SelectionStart  = _rtbLog.TextLength;
            _rtbLog.SelectionLength = 0;
            _rtbLog.SelectionColor  = color;
            _rtbLog.AppendText(message + Environment.NewLine);
            _rtbLog.ScrollToCaret();
        }

        // ── Reset User ───────────────────────────────────────────────────────
        /// <summary>
        /// Deletes all files and subfolders inside the current user folder,
        /// preserving any folder named "Retention" at any depth.
        /// </summary>
        private async Task ResetUserAsync()
        {
            string userName = Path.GetFileName(_currentPath);

            // Quick pre-scan so the user knows the scope
            bool hasSomethingToDelete = false;
            // Only the top level is checked: any entry not named Retention counts. If the folder
            // cannot be read, the flag stays false and the nothing-to-delete message appears.
            try
            {
                hasSomethingToDelete = Directory.GetFileSystemEntries(_currentPath)
                    .Any(p => !string.Equals(Path.GetFileName(p), "Retention", StringComparison.OrdinalIgnoreCase));
            }
            catch { }

            if (!hasSomethingToDelete)
            {
                MessageBox.Show("Nothing to delete — only the Retention folder exists (or the folder is already empty).",
                    "Reset User", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(
                $"Reset portability data for user:  {userName}\n\n" +
                "All files and subfolders will be deleted recursively.\n" +
                "Any folder named \"Retention\" — at any depth — will be preserved.\n\n" +
                "This cannot be undone.",
                "Confirm User Reset",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            _logPanel.Visible = true;
            // Reset User is turned back on only by the navigation at the end, through
            // UpdateNavButtons.
            _btnResetUser.Enabled = false;
            _btnDelete.Enabled    = false;
            _rtbLog.Clear();

            // The recursive walk runs off the UI thread. Its log lines reach the panel through
            // AppendLog's Invoke.
            await Task.Run(() => ResetFolderContents(_currentPath));

            AppendLog($"── Reset complete for user: {userName} ──", Color.Cyan);
            // Reloads the user folder so the list shows what survived, typically just Retention
            // folders.
            await NavigateToAsync(_currentPath, addToHistory: false);
        }

        /// <summary>
        /// Deletes every file and subfolder under <paramref name="path"/> except
        /// any folder named "Retention". Recurses into sub-directories to
        /// protect nested Retention folders at any depth.
        /// </summary>
        private void ResetFolderContents(string path)
        {
            // Deletes the files at this level first, then empties each non-Retention subfolder
            // recursively and removes it only if nothing is left. For example, with
            // u1\a\Retention\x and u1\a\f.txt, f.txt is deleted while Retention and a are kept;
            // u1\b holding only files is emptied and then removed.
            try
            {
                foreach (var file in Directory.GetFiles(path))
                {
                    var (ok, msg) = ForceDeleteHelper.Delete(file);
                    if (ok) AppendLog("[SUCCESS] " + file, Color.LimeGreen);
                    else  { AppendLog("[FAILED]  " + file, Color.Red); AppendLog("          " + msg, Color.Gray); }
                }
            }
            catch { }

            try
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    // Matches the exact folder name, ignoring case: "retention" is kept, but
                    // "Retention_old" is not.
                    if (string.Equals(Path.GetFileName(dir), "Retention", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog("[KEPT]    " + dir, Color.Yellow);
                        continue;
                    }
                    // Recurse — picks up Retention folders nested deeper in the tree
                    ResetFolderContents(dir);
                    // Remove the subfolder only once it is empty (a nested Retention keeps it alive)
                    try
                    {
                        // Emptiness is checked only after the recursive call. A folder that still
                        // holds a kept Retention folder, or an item that failed to delete, stays
                        // in place.
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        {
                            var (ok, msg) = ForceDeleteHelper.Delete(dir);
                            if (ok) AppendLog("[SUCCESS] " + dir, Color.LimeGreen);
                            else   { AppendLog("[FAILED]  " + dir, Color.Red); AppendLog("          " + msg, Color.Gray); }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ── List entry ───────────────────────────────────────────────────────
        private record ListEntry(
            string FullPath,
            string Name,
            string Type,
            string Size,
            string Modified,
            bool IsFolder,
            bool IsArchive,
            string Location = "");
    }
}
