/*
 * Shows every file and folder beneath one target folder in a checkbox grid and force-deletes the
 * ticked ones as a batch. LoadItems fills the grid at start and per batch; a hidden column keeps
 * each row's absolute path. DeleteSelectedAsync reads the ticked paths, orders them deepest first
 * and asks for a single confirmation. It then passes each path to ForceDeleteHelper.Delete on a
 * background thread. Results come back through AppendLog, which marshals onto the UI thread to
 * write coloured lines. Theme colours come from ThemeManager and are reapplied whenever its static
 * ThemeChanged event fires, including the per-row folder shading.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace PortabilityMGT
{
    // ─── Item Delete Form ─────────────────────────────────────────────────────────
    // Lists all files and folders under the chosen target folder with a
    // checkbox per row. Select All / Deselect All buttons let you
    // tick everything quickly. The user ticks what they want, then clicks
    // "Delete Selected". One confirmation covers the whole batch – no per-item confirms.

    public class ItemDeleteForm : Form
    {
        /// <summary>
        /// Root of the listed subtree; its text is also cut out of each full path to build the
        /// Relative Path column.
        /// </summary>
        private readonly string _targetFolder;

        // ── Controls ──────────────────────────────────────────────────────────────
        private DataGridView _grid = null!;
        private Button _btnSelectAll = null!;
        private Button _btnDeselectAll = null!;
        private Button _btnDelete = null!;
        private Button _btnBack = null!;
        private Button _btnTheme = null!;
        private Label _lblTarget = null!;
        private Label _lblStatus = null!;
        private RichTextBox _rtbLog = null!;
        /// <summary>
        /// Hidden until a deletion batch is confirmed, then shown with the log box filling it.
        /// </summary>
        private Panel _logPanel = null!;
        private Panel _btnPanel = null!;

        /// <summary>
        /// Controls must exist before ApplyTheme and LoadItems touch them. The subscription is to a
        /// static event, so it is removed on close; otherwise the event would keep the closed form
        /// alive and call into disposed controls.
        /// </summary>
        public ItemDeleteForm(string targetFolder)
        {
            _targetFolder = targetFolder;

            if (Program.AppIcon is not null)
                Icon = Program.AppIcon;

            BuildUI();
            ApplyTheme();
            LoadItems();
            ThemeManager.ThemeChanged += OnThemeChanged;
            FormClosed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        /// <summary>
        /// Row colours are set per row rather than by the grid style, so a theme switch has to
        /// repaint them explicitly after ApplyTheme.
        /// </summary>
        private void OnThemeChanged(object? s, EventArgs e) { ApplyTheme(); RecolourRows(); }

        // ── UI builder ────────────────────────────────────────────────────────────

        private void BuildUI()
        {
            Text = "Select Items to Force Delete";
            Size = new Size(960, 640);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(700, 480);

            _lblTarget = new Label
            {
                Dock = DockStyle.Top,
                Height = 32,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
                Padding = new Padding(6, 0, 0, 0)
            };

            _lblStatus = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0),
                Font = new System.Drawing.Font("Segoe UI", 8f)
            };

            // DataGridView
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                ReadOnly = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                Font = new System.Drawing.Font("Segoe UI", 9f),
                ColumnHeadersHeight = 28
            };

            // Although the grid itself is editable, every other column is read-only, so this
            // checkbox is the only cell a user can change.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Select",
                HeaderText = "✔",
                Width = 40,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Type",
                HeaderText = "Type",
                Width = 65,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Automatic
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "RelativePath",
                HeaderText = "Relative Path",
                Width = 480,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Automatic
            });
            // The absolute path lives in this hidden column so deletion never has to rebuild it
            // from the displayed relative text.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "FullPath", ReadOnly = true, Visible = false });

            // Log panel
            _rtbLog = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BackColor = System.Drawing.Color.FromArgb(20, 20, 20),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Consolas", 9f),
                BorderStyle = BorderStyle.None
            };
            _logPanel = new Panel { Height = 160, Dock = DockStyle.Bottom, Visible = false };
            _logPanel.Controls.Add(_rtbLog);

            _btnPanel = new Panel { Height = 44, Dock = DockStyle.Bottom };

            _btnSelectAll = new Button { Text = "Select All", Width = 100, Height = 30 };
            _btnDeselectAll = new Button { Text = "Deselect All", Width = 100, Height = 30 };
            _btnBack = new Button { Text = "← Back", Width = 80, Height = 30 };

            _btnDelete = new Button
            {
                Text = "Delete Selected",
                Width = 135,
                Height = 30,
                BackColor = System.Drawing.Color.FromArgb(190, 40, 40),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };

            _btnTheme = new Button { Width = 105, Height = 30 };
            _btnTheme.Click += (_, _) => ThemeManager.Toggle();

            _btnSelectAll.Click += (_, _) => SetAllChecked(true);
            _btnDeselectAll.Click += (_, _) => SetAllChecked(false);
            // The handler awaits the batch, so the window keeps repainting and logging while
            // deletions run on another thread.
            _btnDelete.Click += async (_, _) => await DeleteSelectedAsync();
            // Back closes the form with Retry, which Program reads as going back to the browser.
            _btnBack.Click += (_, _) => { DialogResult = DialogResult.Retry; Close(); };

            _btnPanel.Controls.AddRange(new Control[] { _btnSelectAll, _btnDeselectAll, _btnDelete, _btnTheme, _btnBack });
            _btnSelectAll.Location = new System.Drawing.Point(5, 7);
            _btnDeselectAll.Location = new System.Drawing.Point(110, 7);
            _btnDelete.Location = new System.Drawing.Point(216, 7);
            _btnTheme.Location = new System.Drawing.Point(358, 7);
            _btnBack.Location = new System.Drawing.Point(470, 7);

            // Docked controls are laid out from the last added to the first. So the target banner
            // takes the top edge, the status label sits under it, the button panel takes the
            // bottom edge with the log panel above it, and the grid fills what is left.
            Controls.Add(_grid);
            Controls.Add(_logPanel);
            Controls.Add(_btnPanel);
            Controls.Add(_lblStatus);
            Controls.Add(_lblTarget);
        }

        // ── Theme ─────────────────────────────────────────────────────────────────

        private void ApplyTheme()
        {
            BackColor = ThemeManager.FormBack;
            _lblTarget.BackColor = ThemeManager.BannerOrange;
            _lblTarget.ForeColor = ThemeManager.LabelFore;
            _lblStatus.BackColor = ThemeManager.FormBack;
            _lblStatus.ForeColor = ThemeManager.SummaryFore;

            ThemeManager.ApplyToGrid(_grid);

            // The log area stays dark in both themes to match the fixed dark background and white
            // text given to the log box in BuildUI.
            _logPanel.BackColor = System.Drawing.Color.FromArgb(20, 20, 20);
            _btnPanel.BackColor = ThemeManager.PanelBack;

            // The delete button is left out so it keeps its red flat style whichever theme is
            // active.
            foreach (Button b in new[] { _btnSelectAll, _btnDeselectAll, _btnBack })
            {
                b.BackColor = ThemeManager.PanelBack;
                b.ForeColor = ThemeManager.LabelFore;
                b.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
            }

            _btnTheme.Text = ThemeManager.ThemeButtonText;
            _btnTheme.BackColor = ThemeManager.PanelBack;
            _btnTheme.ForeColor = ThemeManager.LabelFore;
            _btnTheme.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
        }

        // ── Load ──────────────────────────────────────────────────────────────────

        [SupportedOSPlatform("windows")]
        private void LoadItems()
        {
            _lblTarget.Text = "  Target: " + _targetFolder;
            _lblStatus.Text = "  Loading items…";
            // Lets the loading text paint before the recursive scan, which blocks the UI thread.
            Application.DoEvents();

            List<System.IO.FileSystemInfo> items;
            try
            {
                // Sorting by full name places each folder immediately before its contents. If any
                // part of the recursive scan throws, for example on a folder the user cannot read,
                // the catch below leaves the grid empty instead of partly filled.
                items = new System.IO.DirectoryInfo(_targetFolder)
                            .GetFileSystemInfos("*", System.IO.SearchOption.AllDirectories)
                            .OrderBy(f => f.FullName)
                            .ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading items:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                items = new List<System.IO.FileSystemInfo>();
            }

            _grid.Rows.Clear();
            foreach (var item in items)
            {
                bool isDir = item is System.IO.DirectoryInfo;
                // For example, target C:\Data and item C:\Data\sub\a.txt give \sub\a.txt.
                string relative = item.FullName.Replace(_targetFolder, string.Empty);
                // Values follow column order: unticked box, type text, relative path, then the
                // hidden full path.
                int idx = _grid.Rows.Add(false, isDir ? "Folder" : "File", relative, item.FullName);
                if (isDir)
                    _grid.Rows[idx].DefaultCellStyle.BackColor = ThemeManager.FolderRowBack;
            }

            _lblStatus.Text = $"  {items.Count} items found under {_targetFolder}  —  tick items, then click Delete Selected";
        }

        private void RecolourRows()
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Folders are recognised by the Type text, so this string must stay identical to
                // the one LoadItems writes.
                bool isFolder = row.Cells["Type"].Value?.ToString() == "Folder";
                row.DefaultCellStyle.BackColor = isFolder ? ThemeManager.FolderRowBack : ThemeManager.RowBack;
            }
        }
        /// <summary>Tick or untick all checkboxes.</summary>
        private void SetAllChecked(bool value)
        {
            // Writes the cell values directly, so rows ticked this way are picked up by
            // DeleteSelectedAsync just like clicked ones.
            foreach (DataGridViewRow row in _grid.Rows)
                row.Cells["Select"].Value = value;
        }

        // ── Deletion ──────────────────────────────────────────────────────────────

        [SupportedOSPlatform("windows")]
        private async Task DeleteSelectedAsync()
        {
            // Convert.ToBoolean turns a null cell value into false. Ordering by descending length
            // processes children before their parents. For example, C:\Data\sub\a.txt (17
            // characters) is handled before C:\Data\sub (11), and a path already removed along
            // with a parent still counts as a success.
            var paths = _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => Convert.ToBoolean(r.Cells["Select"].Value))
                .Select(r => r.Cells["FullPath"].Value?.ToString() ?? string.Empty)
                .Where(p => !string.IsNullOrEmpty(p))
                .OrderByDescending(p => p.Length)
                .ToList();

            if (paths.Count == 0)
            {
                MessageBox.Show("No items selected.", "Nothing to delete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // No is the default button, so pressing Enter on this dialog does not start the
            // deletion.
            var confirm = MessageBox.Show(
                $"Permanently delete {paths.Count} item(s)?\n\nThis cannot be undone.",
                "Confirm Deletion", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            _logPanel.Visible = true;
            // Blocks a second batch or changed selections while this one runs; Back and the theme
            // toggle remain usable.
            _btnDelete.Enabled = _btnSelectAll.Enabled = _btnDeselectAll.Enabled = false;
            _rtbLog.Clear();
            _lblStatus.Text = "  Deleting…";

            // Items are deleted one after another on a thread-pool thread. A failed item is logged
            // and the loop moves on to the next path rather than stopping.
            await Task.Run(() =>
            {
                foreach (var path in paths)
                {
                    var (ok, err) = ForceDeleteHelper.Delete(path);
                    if (ok)
                        AppendLog("[SUCCESS] Deleted: " + path, System.Drawing.Color.LimeGreen);
                    else
                    {
                        AppendLog("[FAILED]  " + path, System.Drawing.Color.Red);
                        AppendLog("          " + err, System.Drawing.Color.Gray);
                    }
                }
            });

            // After the await this runs back on the UI thread, so the grid and label can be updated
            // directly. The grid is read again without the deleted items, and the buttons come back
            // for the next batch.
            LoadItems();
            _btnDelete.Enabled = _btnSelectAll.Enabled = _btnDeselectAll.Enabled = true;
            _lblStatus.Text = $"  Done — {paths.Count} item(s) processed. Review the log below.";
        }

        private void AppendLog(string message, System.Drawing.Color color)
        {
            // When called from the worker thread this re-runs itself through Invoke, which blocks
            // the worker until the line is written, so log lines stay in processing order.
            if (InvokeRequired) { Invoke(new Action<string, System.Drawing.Color>(AppendLog), message, color); return; }
            // Putting an empty selection at the end makes SelectionColor apply to the text
            // appended next, giving each line its own colour.
            _rtbLog.SelectionStart = _rtbLog.TextLength;
            _rtbLog.SelectionLength = 0;
            _rtbLog.SelectionColor = color;
            _rtbLog.AppendText(message + Environment.NewLine);
            _rtbLog.ScrollToCaret();
        }
    }
}
