/*
 * Lists the parts backed up in a Retention subfolder of a settings path, lets the user pick a
 * scope in a check-box tree and a snapshot from a list, then copies that snapshot's parts over the
 * live ones. LoadSettings scans every snapshot folder once to build the tree. Each selection or
 * check change calls LoadVersions, which rescans the snapshots and keeps those holding matching
 * parts. RollbackAsync restores the chosen VersionItem's parts on a worker thread through
 * RestorePart, and its log lines reach the RichTextBox through AppendLog, which marshals to the UI
 * thread. Part names are compared without regard to case throughout.
 */
namespace PortabilityMGT;

/// <summary>
/// Restores a settings folder (or archive) from a Retention version.
/// Retained parts are grouped by base name ('name', 'name.1', ...), either as folders
/// or as single archive files ('name.7z', 'name.1.lou', 'name.1.louzip').
/// A group's versions are pooled together, so rolling back 'name' restores every part
/// of that group found in one backup snapshot.
/// </summary>
public class RollbackForm : Form
{
    /// <summary>
    /// Extensions that mark a file as a retained archive; any other file in a snapshot folder,
    /// including .manifest files, is not treated as a part. Matching ignores case, so '.7Z' counts
    /// too.
    /// </summary>
    private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
        { ".lou", ".louzip", ".7z" };

    /// <summary>
    /// Live folder whose direct children, both folders and archive files, are replaced on restore;
    /// snapshots sit under its Retention subfolder, one folder per backup run.
    /// </summary>
    private readonly string _settingsPath;
    private readonly string _retentionPath;
    private Label _lblTitle = null!;
    private Label _lblSettings = null!;
    private Label _lblVersions = null!;
    private TreeView _treeScope = null!;
    private ListBox _lstVersions = null!;
    private Label _lblInfo = null!;
    private Button _btnRollback = null!;
    private Button _btnClose = null!;
    private Button _btnTheme = null!;
    private Panel _btnPanel = null!;
    private SplitContainer _split = null!;
    private RichTextBox _rtbLog = null!;
    private Panel _logPanel = null!;
    /// <summary>
    /// Set while OnTreeAfterCheck changes Checked on other nodes, because each such change raises
    /// AfterCheck again; without it the cascade would re-enter itself and recurse.
    /// </summary>
    private bool _suppressCheckEvents;
    /// <summary>
    /// Set while RollbackAsync's worker restores parts: the Rollback button stays disabled and the
    /// form stays open until it is done, so no second restore and no closed form's log cut it off.
    /// </summary>
    private bool _restoring;

    public RollbackForm(string settingsPath)
    {
        _settingsPath = settingsPath;
        _retentionPath = Path.Combine(settingsPath, "Retention");
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        BuildUI();
        ApplyTheme();
        LoadSettings();

        // ThemeManager's event is static, so the handler is removed on FormClosed; otherwise the
        // event would keep referencing the closed form and keep restyling it.
        ThemeManager.ThemeChanged += OnThemeChanged;
        FormClosed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
        FormClosing += (_, e) => { if (_restoring) e.Cancel = true; };
    }

    private void OnThemeChanged(object? s, EventArgs e) => ApplyTheme();

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Absolute values — ratio sizing throws on small windows.
        _split.Panel1MinSize = 140;
        _split.Panel2MinSize = 200;
        // Splitter starts at 35% of the width but never below Panel1MinSize; e.g. a width of 800
        // gives 280, and a width of 380 gives 133, raised to 140.
        _split.SplitterDistance = Math.Max(140, _split.Width * 35 / 100);
    }

    private void BuildUI()
    {
        Text = "Rollback / Restore";
        Size = new Size(820, 580);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(620, 440);

        _lblTitle = new Label
        {
            Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold), Padding = new Padding(6, 0, 0, 0),
        };

        _lblSettings = new Label
        {
            Text = "Restore Scope  —  ✓ check items to combine", Dock = DockStyle.Top, Height = 24,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 0, 0),
        };
        _treeScope = new TreeView
        {
            Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f),
            HideSelection = false, ShowRootLines = true,
            CheckBoxes = true,
        };
        // Highlighting a node only matters while nothing is checked, because EffectiveSelection
        // prefers checked items.
        _treeScope.AfterSelect += (_, _) => LoadVersions();
        _treeScope.AfterCheck += OnTreeAfterCheck;
        var treePanel = new Panel { Dock = DockStyle.Fill };
        // The Fill tree is added before the Top label, so the label docks first and the tree takes
        // the space left under it.
        treePanel.Controls.Add(_treeScope);
        treePanel.Controls.Add(_lblSettings);

        _lblVersions = new Label
        {
            Text = "Available Versions (newest first)", Dock = DockStyle.Top, Height = 24,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(4, 0, 0, 0),
        };
        _lstVersions = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f) };
        _lstVersions.SelectedIndexChanged += (_, _) => UpdateRollbackButton();

        var versionsPanel = new Panel { Dock = DockStyle.Fill };
        // Same order as the tree panel: the Fill list is added first so the Top label claims its
        // strip before the list fills the rest.
        versionsPanel.Controls.Add(_lstVersions);
        versionsPanel.Controls.Add(_lblVersions);

        _split = new SplitContainer { Dock = DockStyle.Fill };
        _split.Panel1.Controls.Add(treePanel);
        _split.Panel2.Controls.Add(versionsPanel);

        _lblInfo = new Label
        {
            Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8f), Padding = new Padding(6, 0, 0, 0),
        };

        // restore progress log (hidden until a rollback runs)
        _rtbLog = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true,
            BackColor = Color.FromArgb(20, 20, 20), ForeColor = Color.White,
            Font = new Font("Consolas", 9f), BorderStyle = BorderStyle.None,
        };
        _logPanel = new Panel { Height = 120, Dock = DockStyle.Bottom, Visible = false };
        _logPanel.Controls.Add(_rtbLog);

        _btnRollback = new Button
        {
            Text = "↩  Rollback to Selected Version",
            Width = 220, Height = 30,
            BackColor = Color.FromArgb(60, 140, 60), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Enabled = false,
        };
        // Async handler, so the form keeps pumping messages while RollbackAsync awaits the restore
        // loop.
        _btnRollback.Click += async (_, _) => await RollbackAsync();

        _btnTheme = new Button { Width = 105, Height = 30 };
        _btnTheme.Click += (_, _) => ThemeManager.Toggle();

        _btnClose = new Button { Text = "Close", Width = 80, Height = 30 };
        _btnClose.Click += (_, _) => Close();

        _btnPanel = new Panel { Height = 44, Dock = DockStyle.Bottom };
        _btnPanel.Controls.AddRange(new Control[] { _btnRollback, _btnTheme, _btnClose });
        _btnRollback.Location = new Point(5, 7);
        _btnTheme.Location    = new Point(232, 7);
        _btnClose.Location    = new Point(344, 7);

        // Fill added first → docked last, claims remaining space
        Controls.Add(_split);
        Controls.Add(_lblInfo);
        Controls.Add(_logPanel);
        Controls.Add(_btnPanel);
        Controls.Add(_lblTitle);
    }

    private void ApplyTheme()
    {
        BackColor = ThemeManager.FormBack;
        _lblTitle.BackColor   = ThemeManager.BannerOrange;
        _lblTitle.ForeColor   = ThemeManager.LabelFore;
        _lblInfo.BackColor    = ThemeManager.FormBack;
        _lblInfo.ForeColor    = ThemeManager.SummaryFore;
        _btnPanel.BackColor   = ThemeManager.PanelBack;
        // The log panel stays dark under either theme to match the fixed colours of the log box.
        _logPanel.BackColor   = Color.FromArgb(20, 20, 20);
        _split.BackColor              = ThemeManager.FormBack;
        _split.Panel1.BackColor       = ThemeManager.FormBack;
        _split.Panel2.BackColor       = ThemeManager.FormBack;

        foreach (var l in new[] { _lblSettings, _lblVersions })
        { l.BackColor = ThemeManager.FormBack; l.ForeColor = ThemeManager.LabelFore; }

        _treeScope.BackColor = ThemeManager.InputBack;
        _treeScope.ForeColor = ThemeManager.LabelFore;
        _lstVersions.BackColor = ThemeManager.InputBack;
        _lstVersions.ForeColor = ThemeManager.LabelFore;
        _btnTheme.Text      = ThemeManager.ThemeButtonText;
        _btnTheme.BackColor = ThemeManager.PanelBack;
        _btnTheme.ForeColor = ThemeManager.LabelFore;
        _btnTheme.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
        _btnClose.BackColor = ThemeManager.PanelBack;
        _btnClose.ForeColor = ThemeManager.LabelFore;
        _btnClose.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
    }

    // Group a retention file under its base setting name:
    //  "x.7z","x.lou","x.louzip"                → "x"     (single-file archive)
    //  "x.1.lou","x.1.louzip"                   → "x.1"   (numbered part)
    //  "x.7z.manifest" / "*.manifest"           → null    (ignore)
    private static string? GroupNameFromFile(string filePath)
    {
        // The .manifest test runs before the extension test so 'x.7z.manifest' is dropped. Only
        // the last extension is stripped, so 'x.1.louzip' yields 'x.1', while 'x.tar' yields null.
        string name = Path.GetFileName(filePath);
        if (name.EndsWith(".manifest", StringComparison.OrdinalIgnoreCase)) return null;
        string ext = Path.GetExtension(name);
        if (!ArchiveExts.Contains(ext)) return null;
        return Path.GetFileNameWithoutExtension(name);
    }

    // Part names for one timestamp dir: archive-stem part names + dir part names
    private static List<string> PartsInTimestamp(string tsDir)
    {
        // A set, because one part can appear as both a folder and an archive, or as both '.lou'
        // and '.louzip', in the same snapshot.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var f in Directory.GetFiles(tsDir))
            {
                var g = GroupNameFromFile(f);
                if (g != null) set.Add(g);
            }
            foreach (var d in Directory.GetDirectories(tsDir))
                set.Add(Path.GetFileName(d));
        }
        catch { }
        // Sorted output. After a read error the list holds only the parts collected before it, so
        // an unreadable folder yields an empty list instead of aborting the caller.
        return set.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void LoadSettings()
    {
        _lblTitle.Text   = "  Rollback — " + _settingsPath;
        _treeScope.Nodes.Clear();
        _lstVersions.Items.Clear();
        _btnRollback.Enabled = false;

        // Without the Retention folder the tree stays empty, so no versions can ever load.
        if (!Directory.Exists(_retentionPath))
        {
            _lblInfo.Text = "  No Retention folder found.";
            return;
        }

        try
        {
            // 1. Collect every retained part across all backup runs
            var allParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Parts from every snapshot are pooled, so the tree offers any part that was ever
            // backed up, even when the newest snapshot lacks it.
            foreach (var tsDir in Directory.GetDirectories(_retentionPath))
                foreach (var p in PartsInTimestamp(tsDir))
                    allParts.Add(p);

            if (allParts.Count == 0)
            {
                _lblInfo.Text = "  No backed-up settings found in Retention.";
                return;
            }

            // 2. Group parts by base setting name: "x" → "x", "x.1" → "x"
            var groups = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in allParts)
            {
                // The base name is everything before the last dot: 'x.1' gives 'x' and 'x' stays
                // 'x'. The test i > 0 keeps a name that starts with a dot whole, and a folder
                // named 'a.b' lands in group 'a'.
                int i = part.LastIndexOf('.');
                string b = i > 0 ? part[..i] : part;
                if (!groups.TryGetValue(b, out var list)) groups[b] = list = new List<string>();
                list.Add(part);
            }

            // Node additions are batched between BeginUpdate and EndUpdate. The Profile node
            // carries an empty part list because LoadVersions takes every part of a snapshot for
            // that scope.
            _treeScope.BeginUpdate();
            // Entire profile — restores every setting in one go
            _treeScope.Nodes.Add(new TreeNode("🌐 Entire Profile (all settings)")
                { Tag = new Selection(Scope.Profile, "Entire Profile", new List<string>()) });

            foreach (var (name, parts) in groups)
            {
                // Sorting puts 'x' before 'x.1' before 'x.2' among a group's children.
                parts.Sort(StringComparer.OrdinalIgnoreCase);

                // Lone part with no siblings → show flat
                if (parts.Count == 1 && string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase))
                {
                    // A group holding only 'x.1' fails the test above and still gets a group node,
                    // with the child '1'.
                    _treeScope.Nodes.Add(new TreeNode(name)
                        { Tag = new Selection(Scope.Part, name, parts) });
                }
                else
                {
                    var node = new TreeNode("📦 " + name)
                        { Tag = new Selection(Scope.Group, name, parts) };
                    foreach (var part in parts)
                    {
                        // A child label drops the group name and its dot: in group 'x', 'x.1'
                        // shows as '1', while 'x' itself is no longer than the name and shows as
                        // 'x'.
                        string sub = part.Length > name.Length ? part.Substring(name.Length + 1) : part;
                        node.Nodes.Add(new TreeNode(sub)
                            { Tag = new Selection(Scope.Part, part, new List<string> { part }) });
                    }
                    _treeScope.Nodes.Add(node);
                }
            }
            _treeScope.ExpandAll();
            _treeScope.EndUpdate();

            _lblInfo.Text = "  Click a scope to see versions — or check ✓ multiple settings to restore them together from one date.";
        }
        catch (Exception ex)
        {
            _lblInfo.Text = "⚠  Could not load settings: " + ex.Message;
        }
    }

    private void OnTreeAfterCheck(object? sender, TreeViewEventArgs e)
    {
        // Ignores the AfterCheck events raised by the cascade below; the flag is cleared in
        // finally, so an exception cannot leave later clicks ignored.
        if (_suppressCheckEvents || e.Node == null) return;
        _suppressCheckEvents = true;
        try
        {
            // "Entire Profile" → check/uncheck the whole tree
            if (e.Node.Tag is Selection sel && sel.Scope == Scope.Profile)
            {
                // Every other root and its children take on the profile node's new state.
                foreach (TreeNode root in _treeScope.Nodes)
                    if (root != e.Node) SetCheckedRecursive(root, e.Node.Checked);
            }
            else
            {
                SetCheckedRecursive(e.Node, e.Node.Checked);
                var parent = e.Node.Parent;
                if (parent != null)
                    parent.Checked = parent.Nodes.Cast<TreeNode>().All(n => n.Checked);
            }
        }
        finally { _suppressCheckEvents = false; }
        // Runs after the flag is cleared, once per user click, to refresh the version list for the
        // new set of checks.
        LoadVersions();
    }

    private static void SetCheckedRecursive(TreeNode node, bool value)
    {
        node.Checked = value;
        foreach (TreeNode child in node.Nodes) SetCheckedRecursive(child, value);
    }

    // Gather every checked Part leaf → compound selection
    private List<string> CheckedParts()
    {
        // Only Part nodes contribute, so a checked group or profile node counts through its
        // checked children. A Part node's Parts list has one entry, so Parts[0] is the part name.
        var parts = new List<string>();
        void Walk(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Checked && n.Tag is Selection s && s.Scope == Scope.Part)
                    parts.Add(s.Parts[0]);
                Walk(n.Nodes);
            }
        }
        Walk(_treeScope.Nodes);
        // Distinct keeps one copy of a part that was reached more than once.
        return parts.Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private Selection? EffectiveSelection()
    {
        var parts = CheckedParts();
        // Any checked part overrides the highlighted node: the selection becomes a Custom scope of
        // exactly the checked parts. For example, checking 'x.1' and 'y' gives the name '2
        // selected setting(s)'. With nothing checked, the highlighted node's Tag is used, or null.
        if (parts.Count > 0)
            return new Selection(Scope.Custom, $"{parts.Count} selected setting(s)", parts);
        return _treeScope.SelectedNode?.Tag as Selection;
    }

    private void LoadVersions()
    {
        _lstVersions.Items.Clear();
        _btnRollback.Enabled = false;

        var sel = EffectiveSelection();
        if (sel == null) return;

        try
        {
            var versions = new List<VersionItem>();
            // Snapshot names sort as text, so names in yyyyMMddHHmmss form come out newest first.
            foreach (var tsDir in Directory.GetDirectories(_retentionPath)
                                       .OrderByDescending(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase))
            {
                var partsInTs = PartsInTimestamp(tsDir);

                // parts in this timestamp that belong to the selection
                var include = sel.Scope == Scope.Profile
                                ? partsInTs
                                : partsInTs.Where(p => sel.Parts.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
                // A snapshot holding none of the wanted parts is not listed.
                if (include.Count == 0) continue;

                // Custom: only versions taken on that exact date that contain ALL checked settings
                if (sel.Scope == Scope.Custom && include.Count < sel.Parts.Count) continue;

                string tsDisplay = FormatTimestamp(Path.GetFileName(tsDir));
                // For group 'x' with parts x, x.1 and x.2, a snapshot holding only x.1 shows '(1
                // of 3 settings)'. Part scope adds no suffix.
                if (sel.Scope == Scope.Group)
                    tsDisplay += $"    ({include.Count} of {sel.Parts.Count} settings)";
                else if (sel.Scope == Scope.Profile)
                    tsDisplay += $"    ({include.Count} setting(s))";
                else if (sel.Scope == Scope.Custom)
                    tsDisplay += $"    (all {include.Count} selected)";
                // include is stored with the item, so a rollback restores only the parts that this
                // snapshot actually holds.
                versions.Add(new VersionItem(tsDisplay, tsDir, include));
            }

            foreach (var v in versions) _lstVersions.Items.Add(v);
            _lblInfo.Text = versions.Count == 0
                ? (sel.Scope == Scope.Custom
                    ? $"  No single date contains all {sel.Parts.Count} checked setting(s)."
                    : "  No retention versions found for '" + sel.Name + "'.")
                : $"  {versions.Count} version(s) available for '{sel.Name}'.  Select one and click Rollback.";
        }
        catch (Exception ex)
        {
            _lblInfo.Text = "⚠  Error reading versions: " + ex.Message;
        }
    }

    private void UpdateRollbackButton()
        => _btnRollback.Enabled = !_restoring && _lstVersions.SelectedItem is VersionItem;

    private async Task RollbackAsync()
    {
        // Recomputed at click time from the current checks or highlighted node. It only chooses
        // the wording of the confirmation; the parts restored come from the selected VersionItem.
        var sel = EffectiveSelection();
        if (sel == null) return;
        if (_lstVersions.SelectedItem is not VersionItem version) return;

        string target = sel.Scope switch
        {
            Scope.Profile => "the ENTIRE profile",
            Scope.Group   => "all settings in group '" + sel.Name + "'",
            Scope.Custom  => $"the {sel.Parts.Count} checked setting(s)",
            _             => "setting '" + sel.Name + "'",
        };

        // The dialog lists at most 10 parts; for example, 13 parts show 10 lines plus '… and 3
        // more'.
        string partList = string.Join("\n", version.Parts.Take(10).Select(p => "  • " + p));
        if (version.Parts.Count > 10) partList += $"\n  … and {version.Parts.Count - 10} more";

        // Button2 (No) is the default, so pressing Enter does not start a rollback.
        var confirm = MessageBox.Show(
            $"Roll back {target} to:\n\n  {version.Display}\n\n" +
            $"The following will be replaced with the backup:\n{partList}\n" +
            (sel.Scope is Scope.Group or Scope.Profile
                ? "\nSettings not present in this backup are left untouched."
                : "") +
            "\nThis cannot be undone.",
            "Confirm Rollback", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

        if (confirm != DialogResult.Yes) return;

        _logPanel.Visible = true;
        _btnRollback.Enabled = false;
        _restoring = true;
        _rtbLog.Clear();
        // The counters are updated inside Task.Run and read after the await, which resumes on the
        // UI thread.
        int ok = 0, failed = 0;

        await Task.Run(() =>
        {
            foreach (var part in version.Parts)
            {
                AppendLog("── " + part + " ──", Color.Cyan);
                try
                {
                    // A failure on one part is counted and logged, and the loop then moves on to
                    // the next part.
                    if (RestorePart(version.TimestampDir, part)) ok++; else failed++;
                }
                catch (Exception ex)
                {
                    AppendLog("⚠  Restore failed: " + ex.Message, Color.Red);
                    failed++;
                }
            }
            AppendLog($"── Done — {ok} restored, {failed} failed ──",
                      failed == 0 ? Color.LimeGreen : Color.Orange);
        });

        _lblInfo.Text = failed == 0
            ? $"  Rollback complete. {ok} setting(s) restored to {version.Display}."
            : $"⚠  Rollback finished with errors: {ok} restored, {failed} failed. See log.";
        // Re-enabled whatever the outcome, so the same or another version can be restored again.
        _restoring = false;
        _btnRollback.Enabled = true;
    }

    // Restore ONE part (folder or archive) from a specific timestamp dir.
    private bool RestorePart(string tsDir, string part)
    {
        // A folder of that name in the snapshot takes precedence; archives are only looked at when
        // no such folder exists.
        string sourceDir = Path.Combine(tsDir, part);

        // ── Restore as folder ──────────────────────────────────────────────
        if (Directory.Exists(sourceDir))
        {
            string livePath = Path.Combine(_settingsPath, part);
            // The live folder is deleted before copying so that files absent from the backup do
            // not survive. If the delete fails, nothing is copied and the part counts as failed.
            if (Directory.Exists(livePath))
            {
                AppendLog("Deleting live folder: " + livePath, Color.Yellow);
                var (ok, err) = ForceDeleteHelper.Delete(livePath);
                if (!ok) { AppendLog("⚠  Delete failed: " + err, Color.Red); return false; }
            }
            AppendLog("Copying from retention: " + sourceDir, Color.Gray);
            CopyDirectory(sourceDir, livePath);
            AppendLog("Restored.", Color.LimeGreen);
            return true;
        }

        // ── Restore as archive ─────────────────────────────────────────────
        // Restore whatever archive(s) this part was backed up as.
        var archives = Directory.GetFiles(tsDir)
            .Where(f => { string? g = GroupNameFromFile(f); return g != null && string.Equals(g, part, StringComparison.OrdinalIgnoreCase); })
            .ToList();
        // Files match only when their stem equals the part exactly: for 'x.1', 'x.1.lou' and
        // 'x.1.louzip' match but 'x.lou' does not.
        if (archives.Count == 0)
        {
            AppendLog("⚠  Nothing found in backup for this setting.", Color.Red);
            return false;
        }

        // Every live archive with the same stem is removed first, so a live 'x.7z' does not remain
        // beside a restored 'x.lou'. A failed delete is only logged, and the copy still runs.
        foreach (var old in Directory.GetFiles(_settingsPath)
            .Where(f => { string? g = GroupNameFromFile(f); return g != null && string.Equals(g, part, StringComparison.OrdinalIgnoreCase); }))
        {
            AppendLog("Deleting: " + Path.GetFileName(old), Color.Yellow);
            var (ok, err) = ForceDeleteHelper.Delete(old);
            if (!ok) AppendLog("⚠  Delete failed: " + err, Color.Red);
        }

        foreach (var backup in archives)
        {
            string dest = Path.Combine(_settingsPath, Path.GetFileName(backup));
            AppendLog("Restoring: " + Path.GetFileName(backup), Color.Gray);
            // Overwrite also replaces a live file whose delete failed above.
            File.Copy(backup, dest, overwrite: true);
        }
        AppendLog("Restored.", Color.LimeGreen);
        return true;
    }

    private static void CopyDirectory(string source, string destination)
    {
        // Creates the target tree and copies recursively, overwriting files with the same name.
        // Existing files that are not in the source stay, which is why RestorePart deletes the
        // live folder first.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    internal static string FormatTimestamp(string ts)
    {
        // Only the first 14 characters are parsed, so any suffix after the stamp is dropped from
        // the display; names that are shorter or not in yyyyMMddHHmmss form are shown raw.
        if (ts.Length >= 14 && DateTime.TryParseExact(ts[..14], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
            return dt.ToString("yyyy-MM-dd  HH:mm:ss");
        return ts;
    }

    private void AppendLog(string message, Color color)
    {
        // Called from the restore worker thread. Invoke blocks until the UI thread has appended
        // the line, which keeps the log in order.
        if (InvokeRequired) { Invoke(new Action<string, Color>(AppendLog), message, color); return; }
        // The caret moves to the end with an empty selection, so SelectionColor applies to the
        // text appended next.
        _rtbLog.SelectionStart  = _rtbLog.TextLength;
        _rtbLog.SelectionLength = 0;
        _rtbLog.SelectionColor  = color;
        _rtbLog.AppendText(message + Environment.NewLine);
        _rtbLog.ScrollToCaret();
    }

    /// <summary>
    /// Payload of a tree node: Name appears in messages, and Parts lists the part names the node
    /// covers, empty for Profile.
    /// </summary>
    private sealed record Selection(Scope Scope, string Name, List<string> Parts);
    /// <summary>
    /// ToString returns Display because the ListBox shows items through ToString; TimestampDir and
    /// Parts drive the restore.
    /// </summary>
    private sealed record VersionItem(string Display, string TimestampDir, List<string> Parts)
    {
        public override string ToString() => Display;
    }
    /// <summary>
    /// Part is one retained part, Group is all parts sharing a base name, Profile is every part in
    /// a snapshot, and Custom is the checked parts, which must all be in one snapshot.
    /// </summary>
    private enum Scope { Part, Group, Profile, Custom }
}
