/*
 * Shows where disk space goes under a folder: a tree that fills in as nodes are expanded lets the
 * user pick a folder, and a grid lists that folder's subfolders and loose files, largest first,
 * each with a text bar. Any subfolder named "Retention" is listed last without a bar and counted
 * in its own total. The constructor builds the controls and subscribes to theme changes; OnShown
 * loads the tree, and selecting the root starts the first size scan. Tree nodes and grid rows both
 * use Tag the same way: a path string marks a real entry, and null marks a placeholder, separator
 * or retention row. A load counter throws away a scan that a newer selection has overtaken.
 */
using System.Drawing;

namespace PortabilityMGT
{
    public class SizeBreakdownForm : Form
    {
        /// <summary>
        /// Fixed folder that becomes the tree root; its last name segment also goes in the window
        /// title.
        /// </summary>
        readonly string _rootPath;

        Label      _lblTitle;
        SplitContainer _split;
        TreeView        _tree;
        DataGridView    _grid;
        Label           _lblTotal;
        Button          _btnClose;
        Button          _btnTheme;
        Panel           _btnPanel;
        /// <summary>
        /// Raised on every load; a finished background scan whose captured id no longer matches is
        /// dropped, so only the latest selection fills the grid.
        /// </summary>
        int             _loadId;

        public SizeBreakdownForm(string folderPath)
        {
            _rootPath = folderPath;
            if (Program.AppIcon != null)
        Icon = Program.AppIcon;
            BuildUI();
            ApplyTheme();
            ThemeManager.ThemeChanged += OnThemeChanged;
            // ThemeManager.ThemeChanged is reached through the type, so its delegate keeps a
            // reference to this form; removing the handler on close stops theme changes from
            // restyling a closed form.
            FormClosed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object? s, EventArgs e)
        {
            ApplyTheme();
            // Grid rows get their colours one by one at load time, so they are set again here,
            // going by each row's Tag.
            RecolourGrid();
        }

        void BuildUI()
        {
            Text          = $"Size Breakdown — {Path.GetFileName(_rootPath)}";
            Size          = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize   = new Size(640, 420);

            _lblTitle = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 32,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                Padding   = new Padding(6, 0, 0, 0)
            };

            _tree = new TreeView
            {
                Dock         = DockStyle.Fill,
                Font         = new Font("Segoe UI", 9f),
                HideSelection = false,
                ShowRootLines = true,
                ShowPlusMinus = true
            };
            _tree.BeforeExpand   += OnTreeBeforeExpand;
            _tree.AfterSelect    += OnTreeAfterSelect;

            _grid = new DataGridView
            {
                Dock               = DockStyle.Fill,
                SelectionMode      = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect        = false,
                ReadOnly           = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible  = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                Font               = new Font("Segoe UI", 9f),
                ColumnHeadersHeight = 28
            };

            // Rows come in their order already, largest first in each section. A header click
            // would sort the cells' text, so "900 B" would rank above "2.0 KB" and the separator
            // and Retention rows would mix with the entries; no column sorts.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Name", HeaderText = "Name", Width = 180,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Size", HeaderText = "Size", Width = 100,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Bar", HeaderText = "", Width = 260,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            _lblTotal = new Label
            {
                Dock      = DockStyle.Bottom,
                Height    = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                Padding   = new Padding(8, 0, 0, 0)
            };

            var rightPanel = new Panel { Dock = DockStyle.Fill };
            rightPanel.Controls.Add(_grid);
            // The grid is added before the bottom label because WinForms docks the last-added
            // controls first, so the Fill grid only takes the space that is left.
            rightPanel.Controls.Add(_lblTotal);

            _split = new SplitContainer
            {
                Dock         = DockStyle.Fill,
                SplitterWidth = 5
            };
            _split.Panel1.Controls.Add(_tree);
            _split.Panel2.Controls.Add(rightPanel);

            _btnTheme = new Button { Width = 105, Height = 30 };
            // The caption comes from ApplyTheme, so it always names the theme the button switches
            // to.
            _btnTheme.Click += (_, _) => ThemeManager.Toggle();

            _btnClose = new Button { Text = "Close", Width = 80, Height = 30 };
            _btnClose.Click += (_, _) => Close();

            _btnPanel = new Panel { Height = 44, Dock = DockStyle.Bottom };
            _btnPanel.Controls.AddRange(new Control[] { _btnTheme, _btnClose });
            _btnTheme.Location = new Point(5, 7);
            // The Close button starts 6 px past the theme button, which runs from x 5 to 110.
            _btnClose.Location = new Point(116, 7);

            Controls.Add(_split);
            Controls.Add(_btnPanel);
            Controls.Add(_lblTitle);
        }

        private void ApplyTheme()
        {
            BackColor              = ThemeManager.FormBack;
            _lblTitle.BackColor    = ThemeManager.BannerBlue;
            _lblTitle.ForeColor    = ThemeManager.LabelFore;
            _lblTotal.BackColor    = ThemeManager.PanelBack;
            _lblTotal.ForeColor    = ThemeManager.LabelFore;
            _btnPanel.BackColor    = ThemeManager.PanelBack;
            _split.BackColor       = ThemeManager.FormBack;
            _split.Panel1.BackColor = ThemeManager.FormBack;
            _split.Panel2.BackColor = ThemeManager.FormBack;
            _tree.BackColor        = ThemeManager.GridBack;
            _tree.ForeColor        = ThemeManager.RowFore;
            ThemeManager.ApplyToGrid(_grid);
            _btnTheme.Text         = ThemeManager.ThemeButtonText;
            _btnTheme.BackColor    = ThemeManager.PanelBack;
            _btnTheme.ForeColor    = ThemeManager.LabelFore;
            _btnTheme.FlatStyle    = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
            _btnClose.BackColor    = ThemeManager.PanelBack;
            _btnClose.ForeColor    = ThemeManager.LabelFore;
            _btnClose.FlatStyle    = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
        }

        private void RecolourGrid()
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Retention rows also have a null Tag, so they keep the summary colour they were
                // loaded with.
                bool isSummary = row.Tag == null; // separators have no tag
                row.DefaultCellStyle.ForeColor = isSummary
                    ? ThemeManager.SummaryFore : ThemeManager.LabelFore;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Set here rather than in BuildUI because the split has its real width only once the
            // form is shown; for example, a width of 880 gives 880 * 28 / 100 = 246 px, and narrow
            // widths are held at 140.
            _split.SplitterDistance = Math.Max(140, _split.Width * 28 / 100);
            LoadTree();
        }

        // ── Tree ──────────────────────────────────────────────────────────────

        void LoadTree()
        {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            var root = MakeTreeNode(_rootPath);
            _tree.Nodes.Add(root);
            root.Expand();

            _tree.EndUpdate();
            // Set after EndUpdate, this raises AfterSelect and starts the size load for the root;
            // Expand above has already raised BeforeExpand and listed the root's subfolders.
            _tree.SelectedNode = root;
        }

        static TreeNode MakeTreeNode(string path)
        {
            var name = Path.GetFileName(path);
            // Path.GetFileName returns an empty string for a drive root such as "C:\", so the
            // whole path is shown instead.
            if (string.IsNullOrEmpty(name)) name = path;

            var node = new TreeNode(name) { Tag = path };

            try
            {
                // Only whether subfolders exist is checked here; a placeholder child with a null
                // Tag makes the expand sign appear without listing deeper levels. If access fails,
                // the node has no children and no expand sign.
                var subDirs = Directory.GetDirectories(path);
                if (subDirs.Length > 0)
                    node.Nodes.Add(new TreeNode("…") { Tag = null }); // lazy placeholder
            }
            catch { }

            return node;
        }

        void OnTreeBeforeExpand(object? sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            if (node == null) return;

            // Replace placeholder with real children
            if (node.Nodes.Count == 1 && node.Nodes[0].Tag == null)
            {
                // The placeholder is removed first, so a node whose path is missing or unreadable
                // ends up with no children at all.
                node.Nodes.Clear();
                var path = node.Tag?.ToString();
                if (string.IsNullOrEmpty(path)) return;

                _tree.BeginUpdate();
                try
                {
                    // Each child made below runs its own GetDirectories to decide on a
                    // placeholder, so expanding a node costs one directory listing per child. If
                    // the listing fails, the catch lets EndUpdate still run.
                    var dirs = Directory.GetDirectories(path);
                    foreach (var dir in dirs.OrderBy(d =>
                        Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
                    {
                        node.Nodes.Add(MakeTreeNode(dir));
                    }
                }
                catch { }
                _tree.EndUpdate();
            }
        }

        void OnTreeAfterSelect(object? sender, TreeViewEventArgs e)
        {
            // The placeholder node has a null Tag, so selecting it loads nothing.
            var path = e.Node?.Tag?.ToString();
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                _ = LoadSizesAsync(path);
        }

        // ── Grid ──────────────────────────────────────────────────────────────

        async Task LoadSizesAsync(string folderPath)
        {
            int loadId = ++_loadId;
            _lblTitle.Text       = $"  Calculating sizes in {folderPath}…";
            // Cleared before the await so that rows from the earlier folder never stay on screen
            // during the scan.
            _grid.Rows.Clear();
            _lblTotal.Text       = string.Empty;

            // These lists are filled on a thread-pool thread and read back on the UI thread only
            // after the await, so the two never touch them at once.
            var active    = new List<(string name, long size, string path)>();
            var files     = new List<(string name, long size, string path)>();
            var retention = new List<(string name, long size, string path)>();

            await Task.Run(() =>
            {
                // Subdirectories
                try
                {
                    foreach (var dir in Directory.GetDirectories(folderPath))
                    {
                        var name = Path.GetFileName(dir);
                        // Each immediate subfolder is sized over its whole subtree; only a direct
                        // child whose name is "Retention" in any letter case goes to the retention
                        // list.
                        long size = GetFolderSize(dir);
                        if (name.Equals("Retention", StringComparison.OrdinalIgnoreCase))
                            retention.Add((name, size, dir));
                        else
                            active.Add((name, size, dir));
                    }
                }
                catch { }

                // Loose files in current folder
                try
                {
                    foreach (var file in Directory.GetFiles(folderPath))
                    {
                        long size = 0;
                        // A file whose length can't be read is still listed, with size 0.
                        try { size = new FileInfo(file).Length; } catch { }
                        files.Add((Path.GetFileName(file), size, file));
                    }
                }
                catch { }
            });

            // Stops if another selection started a newer load during the scan, or if the form was
            // closed.
            if (loadId != _loadId || IsDisposed) return;

            active    = active.OrderByDescending(x => x.size).ToList();
            files     = files.OrderByDescending(x => x.size).ToList();

            // Unified max so bars are comparable across all sections
            long maxBar = Math.Max(
                active.Count  > 0 ? active[0].size  : 0,
                files.Count   > 0 ? files[0].size   : 0);
            // When every entry is 0 bytes, a maximum of 1 gives empty bars instead of a division
            // by zero.
            if (maxBar == 0) maxBar = 1;

            // For example, folders of 3 MB and 0.5 MB plus 0.5 MB of loose files give 4 MB active;
            // retention is added only in the grand total.
            long totalActive    = active.Sum(x => x.size) + files.Sum(x => x.size);
            long totalRetention = retention.Sum(x => x.size);

            // Subdirectories
            foreach (var (name, size, path) in active)
            {
                int ri = _grid.Rows.Add(name, FormatSize(size), MakeBar(size, maxBar));
                _grid.Rows[ri].DefaultCellStyle.ForeColor = ThemeManager.LabelFore;
                // The path in Tag marks a real entry, which RecolourGrid uses to pick the normal
                // text colour.
                _grid.Rows[ri].Tag = path;
            }

            // Loose files
            if (files.Count > 0)
            {
                // The "Files" separator appears only when folder rows come before the files.
                if (active.Count > 0)
                {
                    int separator = _grid.Rows.Add("── Files ──", string.Empty, string.Empty);
                    _grid.Rows[separator].DefaultCellStyle.ForeColor = ThemeManager.SummaryFore;
                    _grid.Rows[separator].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Italic);
                    _grid.Rows[separator].Tag = null;
                }

                foreach (var (name, size, path) in files)
                {
                    int ri = _grid.Rows.Add(name, FormatSize(size), MakeBar(size, maxBar));
                    _grid.Rows[ri].DefaultCellStyle.ForeColor = ThemeManager.LabelFore;
                    _grid.Rows[ri].Tag = path;
                }
            }

            // Retention shown last with a divider and summary style
            if (retention.Count > 0)
            {
                int divider = _grid.Rows.Add("── Retention ──", string.Empty, string.Empty);
                _grid.Rows[divider].DefaultCellStyle.ForeColor = ThemeManager.SummaryFore;
                _grid.Rows[divider].DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Italic);
                _grid.Rows[divider].Tag = null;

                // Retention rows keep the order in which the folders were listed and are not
                // sorted by size.
                foreach (var (name, size, _) in retention)
                {
                    int ri = _grid.Rows.Add(name, FormatSize(size), string.Empty);
                    _grid.Rows[ri].DefaultCellStyle.ForeColor = ThemeManager.SummaryFore;
                    _grid.Rows[ri].Tag = null; // no drill-down into retention
                }
            }

            _lblTitle.Text    = $"  Size Breakdown — {folderPath}";
            _lblTotal.Text    = $"  Active: {FormatSize(totalActive)}   |   Retention: {FormatSize(totalRetention)}   |   Total: {FormatSize(totalActive + totalRetention)}";
        }

        static string MakeBar(long size, long max, int width = 28)
        {
            if (max == 0) return string.Empty;
            // Rounds to the nearest whole cell; for example, size 50 and max 200 give 0.25 * 28 =
            // 7 filled cells and 21 empty ones, and size equal to max fills all 28.
            int filled = (int)Math.Round((double)size / max * width);
            return new string('█', filled) + new string('░', width - filled);
        }

        static long GetFolderSize(string path)
        {
            long size = 0;
            try
            {
                // Walks every file in all nested folders. An access error while enumerating ends
                // the walk, and the sum reached so far is returned.
                foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { size += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return size;
        }

        static string FormatSize(long bytes)
        {
            // Uses steps of 1,024: 1,536 bytes shows as "1.5 KB", and exactly 1,073,741,824 bytes
            // as "1.00 GB", the only unit given with two decimals.
            if (bytes < 1_024)               return $"{bytes} B";
            if (bytes < 1_048_576)           return $"{bytes / 1_024.0:F1} KB";
            if (bytes < 1_073_741_824)       return $"{bytes / 1_048_576.0:F1} MB";
            return $"{bytes / 1_073_741_824.0:F2} GB";
        }
    }
}
