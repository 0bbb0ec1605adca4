/*
 * Summarises a root folder with one row per profile: how many archives it holds, how much space
 * its live data and its Retention folder take, how many snapshots Retention keeps and which one is
 * newest. A profile is each direct subfolder of the root, or the root itself when it holds a
 * Retention folder of its own. The constructor builds the controls and subscribes to theme
 * changes; OnShown scans the root on a worker thread and fills the grid once the scan returns.
 */
using System.Drawing;

namespace PortabilityMGT
{
    public class SummaryReportForm : Form
    {
        readonly string _rootPath;

        Label        _lblTitle;
        DataGridView _grid;
        Label        _lblTotal;
        Button       _btnClose;
        Button       _btnTheme;
        Panel        _btnPanel;

        public SummaryReportForm(string rootPath)
        {
            _rootPath = rootPath;
            if (Program.AppIcon != null)
                Icon = Program.AppIcon;
            BuildUI();
            ApplyTheme();
            ThemeManager.ThemeChanged += OnThemeChanged;
            FormClosed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object? s, EventArgs e) => ApplyTheme();

        void BuildUI()
        {
            Text          = $"Summary Report — {Path.GetFileName(_rootPath)}";
            Size          = new Size(900, 520);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize   = new Size(640, 380);

            _lblTitle = new Label
            {
                Dock      = DockStyle.Top,
                Height    = 32,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
                Padding   = new Padding(6, 0, 0, 0)
            };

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
            var right = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Profile",   HeaderText = "Profile",   Width = 220 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Archives",  HeaderText = "Archives",  Width = 80,  DefaultCellStyle = right });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Active",    HeaderText = "Active",    Width = 100, DefaultCellStyle = right });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Retention", HeaderText = "Retention", Width = 100, DefaultCellStyle = right });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Versions",  HeaderText = "Versions",  Width = 80,  DefaultCellStyle = right });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Latest",    HeaderText = "Latest version", Width = 170 });
            // Counts and sizes are text in the cells, which a header click would sort as text
            // ("900 B" above "2.0 KB"), so those columns don't sort.
            foreach (var name in new[] { "Archives", "Active", "Retention", "Versions" })
                _grid.Columns[name].SortMode = DataGridViewColumnSortMode.NotSortable;

            _lblTotal = new Label
            {
                Dock      = DockStyle.Bottom,
                Height    = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 8.5f),
                Padding   = new Padding(8, 0, 0, 0)
            };

            _btnTheme = new Button { Width = 105, Height = 30 };
            _btnTheme.Click += (_, _) => ThemeManager.Toggle();

            _btnClose = new Button { Text = "Close", Width = 80, Height = 30 };
            _btnClose.Click += (_, _) => Close();

            _btnPanel = new Panel { Height = 44, Dock = DockStyle.Bottom };
            _btnPanel.Controls.AddRange(new Control[] { _btnTheme, _btnClose });
            _btnTheme.Location = new Point(5, 7);
            _btnClose.Location = new Point(116, 7);

            // The Fill grid is added first so the docked labels and panel claim their edges before
            // it takes the rest.
            Controls.Add(_grid);
            Controls.Add(_lblTotal);
            Controls.Add(_btnPanel);
            Controls.Add(_lblTitle);
        }

        private void ApplyTheme()
        {
            BackColor           = ThemeManager.FormBack;
            _lblTitle.BackColor = ThemeManager.BannerBlue;
            _lblTitle.ForeColor = ThemeManager.LabelFore;
            _lblTotal.BackColor = ThemeManager.PanelBack;
            _lblTotal.ForeColor = ThemeManager.LabelFore;
            _btnPanel.BackColor = ThemeManager.PanelBack;
            ThemeManager.ApplyToGrid(_grid);
            _btnTheme.Text      = ThemeManager.ThemeButtonText;
            foreach (var b in new[] { _btnTheme, _btnClose })
            {
                b.BackColor = ThemeManager.PanelBack;
                b.ForeColor = ThemeManager.LabelFore;
                b.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
            }
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _lblTitle.Text = $"  Calculating summary for {_rootPath}…";
            var rows = await Task.Run(() => ProfileFolders(_rootPath).Select(Summarise).ToList());
            if (IsDisposed) return;

            foreach (var r in rows)
                _grid.Rows.Add(r.Name, r.Archives, FormatSize(r.Active), FormatSize(r.Retention), r.Versions,
                               r.Latest is null ? string.Empty : RollbackForm.FormatTimestamp(r.Latest));

            long active = rows.Sum(r => r.Active), retention = rows.Sum(r => r.Retention);
            _lblTitle.Text = $"  Summary Report — {_rootPath}";
            _lblTotal.Text = $"  {rows.Count} profile(s)   |   Active: {FormatSize(active)}   |   Retention: {FormatSize(retention)}   |   Total: {FormatSize(active + retention)}";
        }

        /// <summary>
        /// The root alone when it holds its own Retention folder (one user's profile), otherwise
        /// each of its direct subfolders, by name. An unreadable root gives no profiles.
        /// </summary>
        static IEnumerable<string> ProfileFolders(string root)
        {
            try
            {
                var dirs = Directory.GetDirectories(root);
                return dirs.Any(IsRetention)
                    ? new[] { root }
                    : dirs.OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase);
            }
            catch { return Array.Empty<string>(); }
        }

        static bool IsRetention(string dir) =>
            string.Equals(Path.GetFileName(dir), "Retention", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Everything outside the top-level Retention folder is active data; snapshots are the
        /// folders directly under Retention. Unreadable parts are skipped and the rest still counts.
        /// </summary>
        static ProfileRow Summarise(string profile)
        {
            var active = new List<string>();
            string? retention = null;
            try { active.AddRange(Directory.GetFiles(profile)); } catch { }
            try
            {
                foreach (var dir in Directory.GetDirectories(profile))
                    if (IsRetention(dir)) retention = dir;
                    else active.AddRange(AllFiles(dir));
            }
            catch { }

            string[] snapshots = Array.Empty<string>();
            long retentionBytes = 0;
            try
            {
                if (retention != null)
                {
                    snapshots = Directory.GetDirectories(retention).Select(d => Path.GetFileName(d)).ToArray();
                    retentionBytes = AllFiles(retention).Sum(FileSize);
                }
            }
            catch { }

            return new ProfileRow(
                Path.GetFileName(profile.TrimEnd('\\', '/')),
                active.Count(ExplorerForm.IsArchive),
                active.Sum(FileSize),
                retentionBytes,
                snapshots.Length,
                snapshots.OrderByDescending(s => s, StringComparer.OrdinalIgnoreCase).FirstOrDefault());
        }

        static IEnumerable<string> AllFiles(string dir) =>
            Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });

        static long FileSize(string file)
        {
            try { return new FileInfo(file).Length; } catch { return 0; }
        }

        static string FormatSize(long bytes)
        {
            if (bytes < 1_024)               return $"{bytes} B";
            if (bytes < 1_048_576)           return $"{bytes / 1_024.0:F1} KB";
            if (bytes < 1_073_741_824)       return $"{bytes / 1_048_576.0:F1} MB";
            return $"{bytes / 1_073_741_824.0:F2} GB";
        }

        private sealed record ProfileRow(string Name, int Archives, long Active, long Retention, int Versions, string? Latest);
    }
}
