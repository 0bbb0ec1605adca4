/*
 * Shows one archive in a window: zip, 7z and .lou archives appear as a file tree with a text
 * preview, and .lbr.lou archives appear as a registry key tree with a value list. The constructor
 * picks an edit backend once, from the file name, the file's leading bytes and which external
 * tools exist. Every later save, rename or remove dispatches on that backend. Each edit writes a
 * complete new archive and then reloads the tree, so the keys stored in node tags always come from
 * the latest listing. Listing and extraction run on worker tasks that fill plain locals, and
 * controls are only touched after the await returns to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace PortabilityMGT;

/// <summary>
/// Displays the contents of a portability archive (.lou / .zip / .louzip / .7z) as a hierarchical tree.
/// Double-clicking a text-based file shows its contents in the embedded text preview panel, and —
/// when the archive can be modified — you can edit that content and save it back,
/// rename file entries or remove entries outright.
///
/// Modification capability depends on how the archive is encoded:
///  • Plain .zip (and .louzip) — editable in place with the managed SharpCompress library.
///  • .7z — edited with the 7z.exe command line tool, when it can be located:
///      https://www.7-zip.org/download.html
///    Install it system-wide, or place 7z.exe in a 7-Zip subfolder next to this
///    application. Without it, a 7z archive is shown read-only.
///  • Liquidware .lou — extracted, modified and repacked with LouZip.exe when it is present
///    next to this application. Registry archives (.lbr.lou) are shown read-only as keys and values.
/// </summary>
public class ArchiveViewForm : Form
{
    // ── Controls ──────────────────────────────────────────────
    private Label _lblArchive, _lblSummary;
    private Panel _btnPanel;
    private Button _btnTheme, _btnClose;
    private TreeView _tree;
    private TextBox _txtPreview;
    private Panel _previewPanel, _previewHeader;
    private Button _btnHidePreview, _btnSavePreview, _btnRename, _btnRemove;
    private SplitContainer _regSplit;
    private TreeView _regTree;
    private ListView _regValues;
    private Panel _fileArchiveHost;

    // ── State ─────────────────────────────────────────────────
    private readonly string _archivePath;
    /// <summary>
    /// True for .lbr.lou files. This mode never gets an edit backend and builds the registry
    /// key/value view instead of the file tree.
    /// </summary>
    private readonly bool _isRegistry;
    /// <summary>
    /// Chosen once in the constructor. It decides whether editing is offered and which tool
    /// performs every save, rename and remove.
    /// </summary>
    private readonly EditBackend _backend;
    private readonly string? _sevenZipExe;          // non-null when _backend == SevenZipCli
    private readonly bool _canEdit;
    /// <summary>
    /// Null when nothing is loaded or the last preview failed. SavePreviewAsync returns early on
    /// null, so a failed preview can never be written back.
    /// </summary>
    private string? _previewEntryKey;               // entry key currently shown in the preview box
    /// <summary>
    /// Set when the loaded text had LF breaks but no CRLF pair. The text box shows CRLF, so
    /// SavePreviewAsync uses this flag to turn breaks back into LF and keep the file's original
    /// style.
    /// </summary>
    private bool _previewUsedLf;                    // true when loaded content used bare LF line endings

    /// <summary>
    /// None means read-only. ZipManaged rewrites the zip in process through SharpCompress.
    /// SevenZipCli and LouZipCli run 7z.exe and LouZip.exe as child processes.
    /// </summary>
    private enum EditBackend { None, ZipManaged, SevenZipCli, LouZipCli }

    /// <summary>
    /// Extensions whose entries may be previewed and edited, compared case-insensitively. A name
    /// with no extension never matches.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".xml", ".json", ".ini", ".cfg", ".log", ".csv", ".reg",
        ".ps1", ".bat", ".cmd", ".yaml", ".yml", ".toml"
    };

    public ArchiveViewForm(string archivePath)
    {
        _archivePath = archivePath;
        // This test must come before the plain .lou test below, because every .lbr.lou name also
        // ends in .lou.
        _isRegistry  = archivePath.EndsWith(".lbr.lou", StringComparison.OrdinalIgnoreCase);

        if (!_isRegistry)
        {
            // Order matters: a .lou name decides the backend before the zip-signature and
            // 7z-signature probes run. A .lou file whose contents happen to be a zip is still
            // handled through LouZip.exe.
            if (archivePath.EndsWith(".lou", StringComparison.OrdinalIgnoreCase))
            {
                // Liquidware archives are edited by extracting and repacking with LouZip.exe.
                if (LouZipExePath() != null)
                    _backend = EditBackend.LouZipCli;
            }
            else if (IsZipBased(archivePath)) _backend = EditBackend.ZipManaged;
            else if (Is7zFile(archivePath))
            {
                // Only a 7z file whose tool can be found becomes editable. Otherwise the backend
                // stays None and the summary later suggests installing the tool.
                _sevenZipExe = Find7zExe();
                if (_sevenZipExe != null) _backend = EditBackend.SevenZipCli;
            }
        }
        _canEdit  = _backend != EditBackend.None;
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        BuildUI();
        ApplyTheme();
        // The theme event outlives this form, so the handler is detached on close. This keeps the
        // closed form from being repainted or held by the event.
        ThemeManager.ThemeChanged += OnThemeChanged;
        FormClosed += (_, _) => ThemeManager.ThemeChanged -= OnThemeChanged;
    }

    private void OnThemeChanged(object? s, EventArgs e) => ApplyTheme();

    // ─────────────────────────────────────────────────────────
    // UI CONSTRUCTION
    // ─────────────────────────────────────────────────────────
    private void BuildUI()
    {
        // Builds the shared chrome (banner, summary and bottom button strip) and then either the
        // file view or the registry view.
        Text          = "Archive Contents  —  " + Path.GetFileName(_archivePath);
        Size          = new Size(980, 640);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize   = new Size(600, 420);

        _lblArchive = new Label
        {
            Dock = DockStyle.Top, Height = 30,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Padding = new Padding(6, 0, 0, 0)
        };
        _lblSummary = new Label
        {
            Dock = DockStyle.Top, Height = 22,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8f),
            Padding = new Padding(8, 0, 0, 0)
        };

        _btnTheme = new Button { Width = 105, Height = 30 };
        _btnTheme.Click += (_, _) => ThemeManager.Toggle();
        _btnClose = new Button { Text = "Close", Width = 80, Height = 30 };
        _btnClose.Click += (_, _) => Close();

        _btnPanel = new Panel { Height = 44, Dock = DockStyle.Bottom };

        if (!_isRegistry)
        {
            // Rename and Remove start disabled. UpdateEditButtons enables them later, based on the
            // selected node and on whether editing is possible.
            _btnRename = new Button { Text = "✎ Rename", Width = 100, Height = 30, Enabled = false };
            _btnRename.Click += async (_, _) => await RenameSelectedAsync();
            _btnRemove = new Button { Text = "🗑 Remove", Width = 100, Height = 30, Enabled = false };
            _btnRemove.Click += async (_, _) => await RemoveSelectedAsync();
            _btnPanel.Controls.AddRange(new Control[] { _btnRename, _btnRemove });
            _btnRename.Location = new Point(5, 7);
            _btnRemove.Location = new Point(111, 7);
        }

        _btnPanel.Controls.AddRange(new Control[] { _btnTheme, _btnClose });
        // Without the two edit buttons, the theme and close buttons shift left into the first two
        // 100-pixel slots, with a 6-pixel gap between them.
        _btnTheme.Location = new Point(_isRegistry ? 5 : 222, 7);
        _btnClose.Location = new Point(_isRegistry ? 116 : 333, 7);

        if (_isRegistry) BuildRegistryUI();
        else             BuildFileArchiveUI();

        // The Fill control is added first and the Top labels last. Docking lays out later-added
        // controls first, so the banner takes the very top, the summary sits under it, the button
        // strip takes the bottom, and the content fills what remains.
        Controls.Add(_isRegistry ? (Control)_regSplit : _fileArchiveHost);
        Controls.Add(_btnPanel);
        Controls.Add(_lblSummary);
        Controls.Add(_lblArchive);
    }

    private void BuildFileArchiveUI()
    {
        _tree = new TreeView
        {
            Dock          = DockStyle.Fill,
            Font          = new Font("Segoe UI", 9f),
            HideSelection = false,
            ShowRootLines = true,
            ShowPlusMinus = true,
            FullRowSelect = true,
            BorderStyle   = BorderStyle.None
        };
        // Both the double-click preview and the selection-driven button state depend on the node
        // kind stored in ImageKey, either "file" or "folder".
        _tree.NodeMouseDoubleClick += OnFileNodeDoubleClick;
        _tree.AfterSelect += (_, _) => UpdateEditButtons();

        // Pin the editor colours to a dark console look in both themes.
        _txtPreview = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("Consolas", 9f),
            BackColor = Color.FromArgb(0x1E, 0x1E, 0x1E),
            ForeColor = Color.FromArgb(0xDC, 0xDC, 0xDC)
        };

        _btnHidePreview = new Button
        {
            Text = "✕  Hide Preview",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 60),
            ForeColor = Color.White,
        };
        _btnHidePreview.Click += (_, _) => _previewPanel.Visible = false;

        // Hidden until a preview turns out to be editable. ExtractPreviewAsync toggles it on every
        // load.
        _btnSavePreview = new Button
        {
            Text      = "💾 Save Changes to Archive",
            Dock      = DockStyle.Left,
            Width     = 200,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 110, 50),
            ForeColor = Color.White,
            Visible   = false,
        };
        _btnSavePreview.Click += async (_, _) => await SavePreviewAsync();

        _previewHeader = new Panel { Dock = DockStyle.Top, Height = 26 };
        // The Fill button is added before the Left-docked save button, so the save button claims
        // its 200 pixels on the left and Hide Preview fills the rest of the header.
        _previewHeader.Controls.Add(_btnHidePreview);
        _previewHeader.Controls.Add(_btnSavePreview);

        // Starts hidden and only opens when a preview loads. Rename, remove and the Hide button
        // close it again.
        _previewPanel = new Panel
        {
            Dock    = DockStyle.Bottom,
            Height  = 220,
            Visible = false,
        };
        _previewPanel.Controls.Add(_txtPreview);
        _previewPanel.Controls.Add(_previewHeader);

        _fileArchiveHost = new Panel { Dock = DockStyle.Fill };
        _fileArchiveHost.Controls.Add(_tree);
        // The tree fills the space above the bottom-docked preview panel. When the panel is
        // hidden, the tree takes the whole host.
        _fileArchiveHost.Controls.Add(_previewPanel);
    }

    private void BuildRegistryUI()
    {
        _regTree = new TreeView
        {
            Dock          = DockStyle.Fill,
            Font          = new Font("Segoe UI", 9f),
            HideSelection = false,
            ShowRootLines = true,
            ShowPlusMinus = true,
            FullRowSelect = true,
            BorderStyle   = BorderStyle.None
        };
        // Each tree node's Tag holds the full key path, which OnRegKeySelected uses to look up the
        // values in _regData.
        _regTree.AfterSelect += OnRegKeySelected;

        _regValues = new ListView
        {
            Dock         = DockStyle.Fill,
            View         = View.Details,
            FullRowSelect = true,
            MultiSelect  = false,
            Font         = new Font("Segoe UI", 9f),
            GridLines    = false,
            BorderStyle  = BorderStyle.None
        };
        _regValues.Columns.Add("Name", 200);
        _regValues.Columns.Add("Type", 100);
        _regValues.Columns.Add("Data", 550);

        _regSplit = new SplitContainer
        {
            Dock          = DockStyle.Fill,
            SplitterWidth = 4
        };
        _regSplit.Panel1.Controls.Add(_regTree);
        _regSplit.Panel2.Controls.Add(_regValues);
    }

    // ─────────────────────────────────────────────────────────
    // THEME
    // ─────────────────────────────────────────────────────────
    private void ApplyTheme()
    {
        // Re-runs on every theme change, so it only sets colours and styles and never rebuilds
        // controls. The preview text box keeps its fixed dark colours in both themes.
        BackColor = ThemeManager.FormBack;
        _lblArchive.BackColor = ThemeManager.BannerArchive; _lblArchive.ForeColor = ThemeManager.LabelFore;
        _lblSummary.BackColor = ThemeManager.FormBack;      _lblSummary.ForeColor = ThemeManager.SummaryFore;
        _btnPanel.BackColor   = ThemeManager.PanelBack;
        _btnTheme.Text        = ThemeManager.ThemeButtonText;
        _btnTheme.BackColor   = ThemeManager.PanelBack; _btnTheme.ForeColor = ThemeManager.LabelFore;
        _btnTheme.FlatStyle   = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
        _btnClose.BackColor   = ThemeManager.PanelBack; _btnClose.ForeColor = ThemeManager.LabelFore;
        _btnClose.FlatStyle   = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;

        if (_isRegistry)
        {
            _regSplit.BackColor = ThemeManager.FormBack;
            _regSplit.Panel1.BackColor = ThemeManager.FormBack;
            _regSplit.Panel2.BackColor = ThemeManager.FormBack;
            _regTree.BackColor   = ThemeManager.GridBack;
            _regTree.ForeColor   = ThemeManager.RowFore;
            _regTree.LineColor   = ThemeManager.IsDark ? Color.Gray : Color.DarkGray;
            ThemeManager.ApplyToListView(_regValues);
        }
        else
        {
            // Only the controls built for the current view are recoloured. The registry and file
            // views never both exist on one form.
            if (_tree is not null)
            {
                _tree.BackColor = ThemeManager.GridBack;
                _tree.ForeColor = ThemeManager.RowFore;
                _tree.LineColor = ThemeManager.IsDark ? Color.Gray : Color.DarkGray;
            }
            foreach (var b in new[] { _btnRename, _btnRemove })
                if (b is not null)
                {
                    b.BackColor = ThemeManager.PanelBack; b.ForeColor = ThemeManager.LabelFore;
                    b.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
                }
        }
    }

    // ─────────────────────────────────────────────────────────
    // LOAD
    // ─────────────────────────────────────────────────────────
    protected override async void OnShown(EventArgs e)
    {
        // The splitter distance is set once the form is shown and sized: 30% of the split width,
        // never below 180 pixels. For example, a 900-pixel split gives 270. Loading starts after
        // the window is visible, so "Loading…" shows while the work runs.
        base.OnShown(e);
        if (_isRegistry)
        {
            _regSplit.SplitterDistance = Math.Max(180, _regSplit.Width * 30 / 100);
            await LoadRegistryArchiveAsync();
        }
        else await LoadFileArchiveAsync();
    }

    private async Task LoadFileArchiveAsync()
    {
        // Also called after every successful edit, so it clears the tree and rebuilds the summary
        // text from scratch.
        _lblArchive.Text = "  " + _archivePath;
        _lblSummary.Text = "  Loading archive…";
        _tree.Nodes.Clear();

        // .lou archives are not opened with SharpCompress. Their listing comes from LouZip.exe's
        // text output instead.
        if (Path.GetExtension(_archivePath).Equals(".lou", StringComparison.OrdinalIgnoreCase))
        {
            await LoadLouFileEntriesAsync();
            return;
        }

        // Filled on the worker task and only read after the await, so the UI thread never reads it
        // while it is being written. A failed open leaves loadError set and the tree empty.
        List<(bool isDir, string key, long size, long compressed, DateTime? mtime)> entries = new();
        string? loadError = null;

        await Task.Run(() =>
        {
            try
            {
                using var archive = OpenArchive();
                foreach (var e in archive.Entries)
                    entries.Add((e.IsDirectory, e.Key ?? string.Empty, e.Size, e.CompressedSize, e.LastModifiedTime));
            }
            catch (Exception ex) { loadError = ex.Message; }
        });

        if (loadError is not null) { _lblSummary.Text = "  ⚠  " + loadError; return; }

        var root = MakeRootNode();
        // Sorting by key gives a stable, case-insensitive order. Directory entries and the folder
        // parts of file paths share one node through FindOrAddFolderNode, so "a/" and "a/x.txt"
        // land in the same "a" folder.
        foreach (var (isDir, key, size, _, mtime) in entries.OrderBy(x => x.key, StringComparer.OrdinalIgnoreCase))
        {
            // Both separators are accepted and empty segments are dropped. For example,
            // "cfg//app.ini" becomes the parts ["cfg", "app.ini"].
            var parts = key.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var node  = root;
            for (int i = 0; i < parts.Length; i++)
            {
                bool isLast = i == parts.Length - 1;
                // Every segment before the last is a folder, and so is the last segment of a
                // directory entry. Only the last segment of a file entry becomes a file node.
                if (!isLast || isDir) { node = FindOrAddFolderNode(node, parts[i]); continue; }

                string datePart = mtime.HasValue ? "  |  " + mtime.Value.ToString("yyyy-MM-dd HH:mm") : "";
                // The Tag keeps the entry's full, unmodified key. Preview, rename, remove and save
                // all locate the entry through it.
                var fileNode = new TreeNode($"📄 {parts[i]}   ({FormatSize(size)}{datePart})")
                              { Tag = key, ImageKey = "file" };
                if (IsTextFile(parts[i])) fileNode.ForeColor = ThemeManager.ArchiveFore;
                node.Nodes.Add(fileNode);
            }
        }

        PopulateTree(_tree, root);

        long totalUncompressed = entries.Where(x => !x.isDir).Sum(x => x.size);
        long totalCompressed   = entries.Where(x => !x.isDir).Sum(x => x.compressed);
        // Percentage saved, computed over files only. For example, 1000 bytes uncompressed and 400
        // compressed give 100 − 40 = 60.0%. With nothing uncompressed, the ratio is 0 rather than
        // a division by zero.
        double ratio = totalUncompressed > 0 ? 100.0 - (totalCompressed * 100.0 / totalUncompressed) : 0;

        // The compressed part is left out when the compressed total is 0.
        string compTxt = totalCompressed > 0
            ? $"·  {FormatSize(totalCompressed)} compressed  ({ratio:F1}% saved)  "
            : "";

        // A 7z archive with no 7z.exe found gets its own hint. Any other read-only archive just
        // shows the lock marker.
        string editTxt = _canEdit
            ? "— double-click a 📄 text file to preview/edit  ·  ✏ editable"
            : _backend == EditBackend.None && Is7zFile(_archivePath)
                ? "— double-click a 📄 text file to preview  ·  🔒 read-only — install 7-Zip (7z.exe) to enable editing"
                : "— double-click a 📄 text file to preview  ·  🔒 read-only";

        _lblSummary.Text = $"  {entries.Count(x => x.isDir)} folder(s)  ·  " +
                           $"{entries.Count(x => !x.isDir)} file(s)  " +
                           $"·  {FormatSize(totalUncompressed)} uncompressed  {compTxt}{editTxt}";
        UpdateEditButtons();
    }

    private async Task LoadLouFileEntriesAsync()
    {
        string? louZip = LouZipExePath();
        // Without LouZip.exe a .lou archive cannot even be listed, so the tree stays empty and
        // only the warning shows.
        if (louZip is null) { _lblSummary.Text = "  ⚠  LouZip.exe not found."; return; }

        string output = string.Empty;
        string? error = null;
        await Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo(louZip, $"/list \"{_archivePath}\"")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                };
                using var proc = Process.Start(psi)!;
                output = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                // When stdout is empty, stderr is used instead, so the parser below sees whatever
                // the tool printed.
                if (string.IsNullOrWhiteSpace(output)) output = stderr;
            }
            catch (Exception ex) { error = ex.Message; }
        });

        if (error is not null) { _lblSummary.Text = "  ⚠  " + error; return; }

        var root = MakeRootNode();
        int fileCount = 0;
        int folderCount = 0;
        long totalBytes = 0;

        // Each line is either a folder path or a file path followed by a size token. No other line
        // shapes are recognised.
        foreach (var rawLine in output.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Detect data entries by a trailing "<digits>KB" size marker — folders never carry one.
            long fileBytes = 0;
            bool isFile = false;
            string pathPart = line;
            // Only the text after the last space is tested as the size token. A folder name
            // containing spaces stays whole, because its last word does not end in digits plus
            // "KB".
            int lastSpace = line.LastIndexOf(' ');
            if (lastSpace > 0)
            {
                string token = line[(lastSpace + 1)..];
                if (token.EndsWith("KB", StringComparison.OrdinalIgnoreCase))
                {
                    // Trims the two-letter unit. For example, "Data\app.ini 4KB" gives the token
                    // "4KB", the digits "4", 4096 bytes and the path "Data\app.ini". A token like
                    // "xKB" fails to parse and leaves the whole line as a folder path.
                    string digits = token[..^2];
                    if (long.TryParse(digits, out long kb))
                    {
                        isFile = true;
                        fileBytes = kb * 1024;
                        pathPart = line[..lastSpace].TrimEnd();
                    }
                }
            }

            bool isFolder = !isFile;
            var parts = pathPart.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var node = root;
            for (int i = 0; i < parts.Length; i++)
            {
                bool isLast = i == parts.Length - 1;
                if (!isLast || isFolder)
                {
                    node = FindOrAddFolderNode(node, parts[i]);
                    // Only a line that lists a folder itself is counted. Folders that exist only
                    // as parents of files are created in the tree but not counted.
                    if (isFolder && isLast) folderCount++;
                    continue;
                }

                // A 0KB file still counts as a file but shows no size suffix.
                string sizeSuffix = fileBytes > 0 ? $"   ({FormatSize(fileBytes)})" : "";
                var fileNode = new TreeNode($"📄 {parts[i]}{sizeSuffix}")
                              { Tag = pathPart, ImageKey = "file" };
                node.Nodes.Add(fileNode);
                totalBytes += fileBytes;
                fileCount++;
            }
        }

        PopulateTree(_tree, root);
        string srcState = _canEdit ? "  ·  ✏ editable" : "  ·  🔒 read-only (LouZip.exe not found)";
        _lblSummary.Text = $"  {folderCount} folder(s)  ·  {fileCount} file(s)  ·  " +
                           $"{FormatSize(totalBytes)} total   — Liquidware .lou archive{srcState}";
        UpdateEditButtons();
    }

    // ── Liquidware registry archives (.lbr.lou) ─────────────
    private readonly Dictionary<string, List<(string name, string type, string data)>> _regData =
        new(StringComparer.OrdinalIgnoreCase);

    private async Task LoadRegistryArchiveAsync()
    {
        _lblArchive.Text = "  " + _archivePath;
        _lblSummary.Text = "  Loading registry archive…";

        string? louZip = LouZipExePath();
        if (louZip is null) { _lblSummary.Text = "  ⚠  LouZip.exe not found."; return; }

        // LouZip.exe /list prints a key header line (starting with HKEY_) followed by
        // tab-indented value lines (value name, type, data).
        string output = string.Empty;
        string? error = null;
        await Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo(louZip, $"/list \"{_archivePath}\"")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                };
                using var proc = Process.Start(psi)!;
                output = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                if (string.IsNullOrWhiteSpace(output)) output = stderr;
            }
            catch (Exception ex) { error = ex.Message; }
        });

        if (error is not null) { _lblSummary.Text = "  ⚠  " + error; return; }

        string? currentKey = null;
        foreach (var rawLine in output.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Value lines start with a tab and belong to the last HKEY_ header seen. Value lines
            // before any header are dropped, and lines matching neither shape are ignored.
            if (rawLine.StartsWith("\t"))
            {
                // Indented line = a value belonging to the most recent key
                if (currentKey is null) continue;
                // Only the one indent tab is dropped, so the empty name of a default value stays
                // the first field.
                var p = rawLine.Substring(1).Split('\t');

                if (!_regData.ContainsKey(currentKey))
                    _regData[currentKey] = new List<(string, string, string)>();

                var name = p.Length > 0 ? p[0] : string.Empty;
                var typ  = p.Length > 1 ? p[1] : string.Empty;
                // Fields after the second are joined back with tabs, so data that itself contains
                // tabs stays whole. For example, "\tPath\tREG_SZ\ta\tb" gives the data "a\tb".
                var decodedData = p.Length > 2
                    ? string.Join("\t", p.Skip(2))
                    : string.Empty;

                _regData[currentKey].Add((name, typ, decodedData));
            }
            else if (rawLine.StartsWith("HKEY_"))
            {
                // Key header line (no leading tab)
                currentKey = rawLine.Trim();
                // A key listed with no value lines still gets an empty list, so it appears in the
                // tree and shows "(No values)".
                if (!_regData.ContainsKey(currentKey))
                    _regData[currentKey] = new List<(string, string, string)>();
            }
        }

        // Build tree — split backslash paths into levels
        var rootNode = new TreeNode(Path.GetFileName(_archivePath))
        {
            NodeFont = new Font("Segoe UI", 9f, FontStyle.Bold),
            Tag      = string.Empty,
        };

        // Each level's Tag is the backslash path accumulated so far. For example, "HKEY_X\A\B"
        // creates nodes tagged "HKEY_X", "HKEY_X\A" and "HKEY_X\A\B". Keys that share a prefix
        // reuse the same nodes, and an intermediate level is also a valid _regData lookup key.
        foreach (var key in _regData.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            var parts = key.Split('\\');
            TreeNode cur = rootNode;
            string built = string.Empty;

            foreach (var part in parts)
            {
                built = built.Length == 0 ? part : built + "\\" + part;
                TreeNode? existing = null;
                foreach (TreeNode n in cur.Nodes)
                    if (string.Equals(n.Tag?.ToString(), built, StringComparison.OrdinalIgnoreCase))
                        { existing = n; break; }

                if (existing is null)
                {
                    var child = new TreeNode($"🗂 {part}") { Tag = built };
                    cur.Nodes.Add(child);
                    cur = child;
                }
                else cur = existing;
            }
        }

        _regTree.BeginUpdate();
        _regTree.Nodes.Clear();
        _regTree.Nodes.Add(rootNode);
        rootNode.Expand();               // expand root node to show top-level keys
        _regTree.EndUpdate();

        // The counts cover listed keys only. Intermediate tree levels that were never listed as
        // keys are not included.
        int keyCount = _regData.Count;
        int valueCount = _regData.Values.Sum(v => v.Count);
        _lblSummary.Text = $"  {keyCount} key(s)  ·  {valueCount} value(s)   — click a key to view its values";
    }

    private void OnRegKeySelected(object? sender, TreeViewEventArgs e)
    {
        // The root node's Tag is empty, and intermediate levels may have no entry in _regData.
        // Both fall into the "(No values)" row below.
        string key = e.Node?.Tag?.ToString() ?? string.Empty;
        _regValues.Items.Clear();

        if (!_regData.TryGetValue(key, out var values) || values.Count == 0)
        {
            var empty = new ListViewItem("(No values)");
            empty.SubItems.Add(string.Empty);
            empty.SubItems.Add(string.Empty);
            empty.ForeColor = Color.Gray;
            _regValues.Items.Add(empty);
            return;
        }

        _regValues.BeginUpdate();
        foreach (var (name, type, data) in values)
        {
            // An empty value name is the key's default value, so it is shown as "(Default)".
            var item = new ListViewItem(string.IsNullOrEmpty(name) ? "(Default)" : name);
            item.SubItems.Add(type);
            item.SubItems.Add(data);
            _regValues.Items.Add(item);
        }
        _regValues.EndUpdate();
    }

    // ─────────────────────────────────────────────────────────
    // PREVIEW
    // ─────────────────────────────────────────────────────────
    private void OnFileNodeDoubleClick(object? sender, TreeNodeMouseClickEventArgs e)
    {
        var node = e.Node;
        // Only file nodes whose name has a listed text extension are previewed. Folders, the root
        // and binary files do nothing.
        if (node?.ImageKey != "file") return;
        string key = node.Tag?.ToString() ?? string.Empty;
        if (!IsTextFile(key)) return;
        // The load runs without awaiting the double-click handler. A second double-click simply
        // starts another load, and the last one to finish decides the panel's content.
        _ = ExtractPreviewAsync(key);
    }

    private async Task ExtractPreviewAsync(string entryKey)
    {
        _previewPanel.Visible = true;
        _txtPreview.Text = "Loading…";

        string content = string.Empty;
        string? error = null;
        bool truncated = false;

        await Task.Run(() =>
        {
            try
            {
                // LouZip.exe cannot extract a single entry here, so the whole archive is unpacked
                // into a unique temp folder and deleted in the finally block, even on failure.
                if (_archivePath.EndsWith(".lou", StringComparison.OrdinalIgnoreCase))
                {
                    string? louZip = LouZipExePath();
                    if (louZip is null) { error = "LouZip.exe not found."; return; }

                    string tempDir = Path.Combine(Path.GetTempPath(), "PortabilityMGT_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        Directory.CreateDirectory(tempDir);
                        var (ok, msg) = RunCli(louZip, $"/unzip \"{_archivePath}\" \"{tempDir}\"");
                        if (!ok) { error = "Extract failed: " + msg; return; }

                        // PathInside returns null when the stored key would resolve outside the
                        // temp folder. That case is reported the same way as a missing entry.
                        string? filePath = PathInside(tempDir, NormKey(entryKey).Replace('/', '\\'));
                        if (filePath is null || !File.Exists(filePath)) { error = "Entry not found."; return; }

                        using var fileReader = new StreamReader(filePath);
                        // At most 512000 characters are read. A larger file is shown with a
                        // truncation marker appended.
                        var fileBuffer = new char[512000];
                        int fileRead = fileReader.ReadBlock(fileBuffer, 0, fileBuffer.Length);
                        content = new string(fileBuffer, 0, fileRead);
                        if (!fileReader.EndOfStream)
                        {
                            content += "\n\n… (truncated at 500 KB) …";
                            truncated = true;
                        }
                    }
                    finally { try { Directory.Delete(tempDir, true); } catch { } }
                    return;
                }

                using var archive = OpenArchive();
                // The lookup compares the raw stored key case-insensitively, without NormKey,
                // because the Tag holds the key exactly as listed.
                var entry = archive.Entries.FirstOrDefault(x =>
                    string.Equals(x.Key, entryKey, StringComparison.OrdinalIgnoreCase));
                if (entry is null) { error = "Entry not found."; return; }

                using var stream = entry.OpenEntryStream();
                using var reader = new StreamReader(stream);
                var buffer = new char[512000];
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                content = new string(buffer, 0, read);
                if (!reader.EndOfStream)
                {
                    content += "\n\n… (truncated at 500 KB) …";
                    truncated = true;
                }
            }
            catch (Exception ex) { error = ex.Message; }
        });

        // A truncated preview is never editable. Saving writes the text box back as the whole
        // entry, so it would replace the file with the cut-off text plus the marker.
        bool editable = _canEdit && error is null && !truncated;
        _previewEntryKey = error is null ? entryKey : null;
        // Mixed content that contains any CRLF keeps CRLF on save. Only pure-LF text is converted
        // back.
        _previewUsedLf   = content.Contains('\n') && !content.Contains("\r\n");
        _txtPreview.ReadOnly    = !editable;
        _btnSavePreview.Visible = editable;
        // Breaks are normalised to CRLF for the multiline text box. For example, "a\nb" shows as
        // "a\r\nb", and with _previewUsedLf set it is saved back as "a\nb".
        _txtPreview.Text = error is not null
            ? "⚠  " + error
            : content.Replace("\r\n", "\n").Replace("\n", "\r\n");
        _txtPreview.SelectionStart = 0;
        _txtPreview.ScrollToCaret();
    }

    // ─────────────────────────────────────────────────────────
    // ARCHIVE DETECTION / TOOLS
    // ─────────────────────────────────────────────────────────
    private static bool IsZipBased(string path)
    {
        // .lou files are excluded before any bytes are read. A missing or locked file makes the
        // probe return false rather than throw.
        if (path.EndsWith(".lou", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var fs = File.OpenRead(path);
            return ZipArchive.IsZipFile(fs);
        }
        catch { return false; }
    }

    private IArchive OpenArchive()
    {
        // Zip-backed archives and .louzip files are opened directly as zip. Everything else goes
        // through ArchiveFactory, which picks a reader from the file's contents.
        if (_backend != EditBackend.ZipManaged
            && !Path.GetExtension(_archivePath).Equals(".louzip", StringComparison.OrdinalIgnoreCase))
            return ArchiveFactory.Open(_archivePath);
        return ZipArchive.Open(_archivePath);
    }

    private static bool Is7zFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Compares the first six bytes with a fixed signature. A file shorter than six bytes,
            // or one that cannot be opened, counts as not 7z.
            Span<byte> sig = stackalloc byte[6];
            return fs.Read(sig) == 6
                && sig[0] == 0x37 && sig[1] == 0x7A && sig[2] == 0xBC
                && sig[3] == 0xAF && sig[4] == 0x27 && sig[5] == 0x1C;
        }
        catch { return false; }
    }

    private static string? Find7zExe()
    {
        // Candidates are tried in this order: next to the executable, a 7-Zip subfolder next to
        // it, both Program Files folders, then each PATH directory. The first existing file wins.
        var candidates = new List<string>();
        string appDir = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
        candidates.Add(Path.Combine(appDir, "7z.exe"));
        candidates.Add(Path.Combine(appDir, "7-Zip", "7z.exe"));

        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string dir = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(dir)) candidates.Add(Path.Combine(dir, "7-Zip", "7z.exe"));
        }

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(';'))
            if (!string.IsNullOrWhiteSpace(dir)) candidates.Add(Path.Combine(dir.Trim(), "7z.exe"));

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Runs a tool without a window and waits for it to exit. Success means exit code 0. The
    /// returned text is stderr when it has content, otherwise stdout, so failure messages usually
    /// carry the tool's error output.
    /// </summary>
    private static (bool ok, string output) RunCli(string exe, string args, string? workingDir = null)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        if (workingDir != null) psi.WorkingDirectory = workingDir;

        using var proc = Process.Start(psi)!;
        string stdout = proc.StandardOutput.ReadToEnd();
        string stderr = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        return (proc.ExitCode == 0, string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
    }

    // ─────────────────────────────────────────────────────────
    // MODIFICATION BACKENDS
    // ─────────────────────────────────────────────────────────
    private async Task<bool> Modify7zAsync(string args, string? workingDir = null)
    {
        string? error = null;
        await Task.Run(() =>
        {
            var (ok, msg) = RunCli(_sevenZipExe!, args, workingDir);
            if (!ok) error = msg;
        });

        if (error is not null)
        {
            MessageBox.Show("7-Zip could not modify the archive:\n\n" + error, "Archive Edit",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // The tree is reloaded before returning true, so callers that append to the summary label
        // add to the fresh summary.
        await LoadFileArchiveAsync();
        return true;
    }

    /// <summary>
    /// The callback receives the folder the archive was extracted into and changes files there.
    /// Returning false skips repacking and the reload, with no message shown. Exceptions thrown by
    /// the callback are shown to the user as the error text.
    /// </summary>
    private async Task<bool> ModifyLouAsync(Func<string, bool> mutate)
    {
        string? louZip = LouZipExePath();
        if (louZip is null) return false;

        string? error = null;
        bool changed = false;
        await Task.Run(() =>
        {
            string tempDir     = Path.Combine(Path.GetTempPath(), "PortabilityMGT_" + Guid.NewGuid().ToString("N"));
            // The new archive is built beside the original and only moved over it after a
            // successful repack. A failed run leaves the original file untouched.
            string tempArchive = _archivePath + ".tmp.lou";
            try
            {
                Directory.CreateDirectory(tempDir);
                var (ok, msg) = RunCli(louZip, $"/unzip \"{_archivePath}\" \"{tempDir}\"");
                if (!ok) { error = "Extract failed: " + msg; return; }

                changed = mutate(tempDir);
                if (!changed) return;

                var (packed, packMsg) = RunCli(louZip, $"/zip \"{tempArchive}\" \"{tempDir}\"");
                // Both the exit code and the file's existence are checked before the original is
                // replaced.
                if (!packed || !File.Exists(tempArchive)) { error = "Repack failed: " + packMsg; return; }

                File.Move(tempArchive, _archivePath, true);
            }
            catch (Exception ex) { error = ex.Message; }
            finally
            {
                try { Directory.Delete(tempDir, true); } catch { }
                try { if (File.Exists(tempArchive)) File.Delete(tempArchive); } catch { }
            }
        });

        if (error is not null)
        {
            MessageBox.Show("LouZip could not modify the archive:\n\n" + error, "Archive Edit",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // A callback that found nothing to change returns false without reloading.
        if (changed) await LoadFileArchiveAsync();
        return changed;
    }

    /// <summary>
    /// Turns backslashes into slashes and drops leading slashes, so keys from different sources
    /// compare equally. For example, "\cfg\app.ini" becomes "cfg/app.ini".
    /// </summary>
    private static string NormKey(string key) => key.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Resolves relative under root and returns null when the result is not strictly inside it. For
    /// example, root "C:\t" with "..\x" resolves to "C:\x", which fails the "C:\t\" prefix test. An
    /// empty relative path resolves to root itself and also returns null.
    /// </summary>
    private static string? PathInside(string root, string relative)
    {
        string baseFull = Path.GetFullPath(root);
        string full     = Path.GetFullPath(Path.Combine(baseFull, relative));
        string prefix   = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Returns the first entry whose normalised key matches case-insensitively, or null.
    /// </summary>
    private static ZipArchiveEntry? FindEntry(ZipArchive archive, string key) =>
        archive.Entries.FirstOrDefault(e =>
            string.Equals(NormKey(e.Key ?? string.Empty), NormKey(key), StringComparison.OrdinalIgnoreCase));

    private void UpdateEditButtons()
    {
        // Rename needs a file node. Remove accepts a file or a folder node. The root matches
        // neither, so both buttons stay disabled for it.
        var node = _tree.SelectedNode;
        bool isFile   = node?.ImageKey == "file";
        bool isFolder = node?.ImageKey == "folder";
        _btnRename.Enabled = _canEdit && isFile;
        _btnRemove.Enabled = _canEdit && (isFile || isFolder);
    }

    /// <summary>
    /// Rebuilds a folder's path by walking up through folder nodes, whose Tag holds just their own
    /// name. For example, "b" under "a" gives "a/b". The walk stops at the root because the root's
    /// ImageKey is not "folder", and a non-folder start returns null.
    /// </summary>
    private static string? FolderKey(TreeNode node)
    {
        var parts = new List<string>();
        var cur = node;
        while (cur is not null && cur.ImageKey == "folder")
        {
            if (cur.Tag is not string name) break;
            parts.Insert(0, name);
            cur = cur.Parent;
        }
        return parts.Count != 0 ? string.Join("/", parts) : null;
    }

    /// <summary>
    /// The callback changes the opened zip in memory and returns whether it changed anything. Only
    /// then is the archive written to a temp file with Deflate and moved over the original. The
    /// move waits until the using block has closed the source archive, which still holds the
    /// original file open.
    /// </summary>
    private async Task<bool> ModifyArchiveAsync(Func<ZipArchive, bool> mutate)
    {
        string? error = null;
        bool changed = false;
        await Task.Run(() =>
        {
            string tempPath = _archivePath + ".tmp~";
            try
            {
                using (var archive = ZipArchive.Open(_archivePath))
                {
                    changed = mutate(archive);
                    if (changed)
                        archive.SaveTo(tempPath, new WriterOptions(CompressionType.Deflate));
                }
                if (changed) File.Move(tempPath, _archivePath, true);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // A failure removes any partly written temp file. The original archive is only
                // replaced after a complete save.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        });

        if (error is not null)
        {
            MessageBox.Show("Could not modify the archive:\n\n" + error, "Archive Edit",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        if (changed) await LoadFileArchiveAsync();
        return changed;
    }

    // ─────────────────────────────────────────────────────────
    // EDIT ACTIONS
    // ─────────────────────────────────────────────────────────
    private async Task RenameSelectedAsync()
    {
        var node = _tree.SelectedNode;
        // Works only on file nodes. The Tag is the key as loaded, with its original separators.
        if (node?.ImageKey != "file" || node.Tag is not string key) return;

        // Splits the normalised key into a folder prefix and a name. For example, "cfg/app.ini"
        // gives folder "cfg/" and name "app.ini", and renaming to "app2.ini" gives "cfg/app2.ini".
        string norm    = NormKey(key);
        int slash      = norm.LastIndexOf('/');
        string oldName = slash < 0 ? norm : norm[(slash + 1)..];
        string folder  = slash >= 0 ? norm[..(slash + 1)] : string.Empty;

        string? newName = PromptForName("Rename '" + oldName + "'", oldName);
        // Cancel, an empty name or an identical name (compared ordinally) does nothing.
        if (newName is null || string.Equals(newName, oldName, StringComparison.Ordinal)) return;
        // Slashes and backslashes are among the rejected characters, so a rename can never move
        // the file into another folder.
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show("The new name contains invalid characters.", "Rename",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string newKey = folder + newName;
        bool ok;
        switch (_backend)
        {
            case EditBackend.SevenZipCli:
                // 7z's "rn" command takes the old and new paths with backslash separators.
                ok = await Modify7zAsync(
                    $"rn \"{_archivePath}\" \"{key.Replace('/', '\\')}\" \"{newKey.Replace('/', '\\')}\"");
                break;

            case EditBackend.LouZipCli:
                ok = await ModifyLouAsync(root =>
                {
                    string src = PathInside(root, NormKey(key).Replace('/', '\\'))
                        ?? throw new IOException("File not found in the extracted archive.");
                    // The destination is built in the source's own folder and checked to stay
                    // inside the extraction root.
                    string dst = PathInside(root, Path.Combine(Path.GetDirectoryName(src)!, newName))
                        ?? throw new IOException("The new name is not valid in this folder.");
                    if (!File.Exists(src))
                        throw new IOException("File not found in the extracted archive.");
                    // On a case-insensitive disk a change of case alone finds the source itself.
                    if (File.Exists(dst) && !string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("'" + newName + "' already exists in this folder.");
                    File.Move(src, dst);
                    return true;
                });
                break;

            default:
                ok = await ModifyArchiveAsync(archive =>
                {
                    var entry = FindEntry(archive, key);
                    if (entry is null) return false;
                    // The lookup ignores case, so a change of case alone finds the entry itself.
                    if (FindEntry(archive, newKey) is { } existing && existing != entry)
                        throw new IOException("'" + newName + "' already exists in this folder.");

                    // A zip entry cannot be renamed in place. The data is copied out, the old
                    // entry is removed and the copy is added under the new key with the original
                    // modification time. The duplicate check runs before anything is removed.
                    var data = new MemoryStream();
                    using (var src = entry.OpenEntryStream()) src.CopyTo(data);
                    data.Position = 0;
                    DateTime? modified = entry.LastModifiedTime;
                    archive.RemoveEntry(entry);
                    archive.AddEntry(newKey, data, true, data.Length, modified);
                    return true;
                });
                break;
        }

        if (ok)
        {
            // The preview is hidden because the entry it shows may no longer exist under its old
            // key.
            _previewPanel.Visible = false;
            _lblSummary.Text += "   ·   renamed to '" + newName + "'";
        }
    }

    private async Task RemoveSelectedAsync()
    {
        var node = _tree.SelectedNode;
        if (node is null) return;

        string? fileKey   = node.ImageKey == "file" ? node.Tag as string : null;
        // A file uses its stored key. A folder gets its slash-joined path rebuilt from the tree,
        // because a folder node's Tag holds only its own name.
        string? folderKey = node.ImageKey == "folder" ? FolderKey(node) : null;
        if (fileKey is null && folderKey is null) return;

        string what = fileKey is not null
            ? "file:\n\n  " + NormKey(fileKey)
            : "folder and everything in it:\n\n  " + folderKey;
        // The confirmation defaults to No, so pressing Enter does not remove anything.
        if (MessageBox.Show($"Permanently remove this {what}\n\nfrom {Path.GetFileName(_archivePath)}?\n\nThis cannot be undone.",
                "Confirm Remove", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        if (_backend == EditBackend.SevenZipCli)
        {
            // For a folder, both the folder path and a "folder\*" pattern are passed with -r, so
            // the folder and everything below it are deleted.
            string args = fileKey is not null
                ? $"d \"{_archivePath}\" \"{fileKey.Replace('/', '\\')}\""
                : $"d \"{_archivePath}\" \"{folderKey!.Replace('/', '\\')}\" \"{folderKey.Replace('/', '\\')}\\*\" -r";
            if (await Modify7zAsync(args))
            {
                _previewPanel.Visible = false;
                _lblSummary.Text += "   ·   removed";
            }
            return;
        }

        if (_backend == EditBackend.LouZipCli)
        {
            if (await ModifyLouAsync(root =>
            {
                // Deletes the file or the whole directory inside the extracted tree. A path that
                // escapes the root, or that exists as neither, returns false, so nothing is
                // repacked.
                string? target = PathInside(root, NormKey(fileKey ?? folderKey!).Replace('/', '\\'));
                if (target is null) return false;
                if (File.Exists(target)) File.Delete(target);
                else if (Directory.Exists(target)) Directory.Delete(target, true);
                else return false;
                return true;
            }))
            {
                _previewPanel.Visible = false;
                _lblSummary.Text += "   ·   removed";
            }
            return;
        }

        int removed = 0;
        if (await ModifyArchiveAsync(archive =>
        {
            // A file removes every entry whose normalised key equals it. A folder removes its own
            // entry and everything under "folder/". For example, "cfg" matches "cfg/" and
            // "cfg/app.ini" but not "cfg2/x".
            var targets = fileKey is not null
                ? archive.Entries
                    .Where(e => string.Equals(NormKey(e.Key ?? ""), NormKey(fileKey), StringComparison.OrdinalIgnoreCase))
                    .ToList()
                : archive.Entries
                    .Where(e =>
                    {
                        string k = NormKey(e.Key ?? "");
                        return k.StartsWith(folderKey + "/", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(k, folderKey, StringComparison.OrdinalIgnoreCase);
                    })
                    .ToList();
            foreach (var entry in targets) archive.RemoveEntry(entry);
            // Captured inside the callback and read after the await, to report how many entries
            // went.
            removed = targets.Count;
            return removed > 0;
        }))
        {
            _previewPanel.Visible = false;
            _lblSummary.Text += $"   ·   {removed} entr(ies) removed";
        }
    }

    /// <summary>
    /// Writes the preview text back as the entry's whole content through the current backend, after
    /// a confirmation that defaults to No.
    /// </summary>
    private async Task SavePreviewAsync()
    {
        if (_previewEntryKey is null) return;
        if (MessageBox.Show("Save the edited content back into the archive?\n\n  " + NormKey(_previewEntryKey) +
                            "\n\nThe file is written as UTF-8. This cannot be undone.",
                "Save to Archive", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        string key  = _previewEntryKey;
        string text = _txtPreview.Text;
        // Undoes the CRLF normalisation done for display when the original file used LF only.
        if (_previewUsedLf) text = text.Replace("\r\n", "\n");

        bool saved;
        if (_backend == EditBackend.SevenZipCli)
        {
            // 7z.exe adds files by path, so the text is written to the same relative path under a
            // fresh temp root. The update then runs with that root as the working directory, so
            // the stored path matches the entry key.
            string relPath  = key.Replace('/', '\\');
            string tempRoot = Path.Combine(Path.GetTempPath(), "PortabilityMGT_" + Guid.NewGuid().ToString("N"));
            string? filePath = PathInside(tempRoot, relPath);
            // A key that would resolve outside the temp root is refused before anything is
            // written.
            if (filePath is null)
            {
                MessageBox.Show("The entry path cannot be written:\n\n  " + key, "Archive Edit",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                // Encoding.UTF8.GetBytes emits no byte-order mark, so the saved file is UTF-8
                // without a BOM whatever its original encoding was.
                File.WriteAllBytes(filePath, Encoding.UTF8.GetBytes(text));
                saved = await Modify7zAsync($"u \"{_archivePath}\" \"{relPath}\"", tempRoot);
            }
            finally { try { Directory.Delete(tempRoot, true); } catch { } }
        }
        else if (_backend == EditBackend.LouZipCli)
        {
            saved = await ModifyLouAsync(root =>
            {
                // Overwrites or creates the file in the extracted tree. ModifyLouAsync then
                // repacks the whole folder.
                string filePath = PathInside(root, NormKey(key).Replace('/', '\\'))
                    ?? throw new IOException("The entry path cannot be written.");
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                File.WriteAllBytes(filePath, Encoding.UTF8.GetBytes(text));
                return true;
            });
        }
        else
        {
            saved = await ModifyArchiveAsync(archive =>
            {
                var entry = FindEntry(archive, key);
                // The entry may have been removed since the preview loaded. Throwing makes
                // ModifyArchiveAsync show this message and write nothing.
                if (entry is null) throw new IOException("Entry no longer exists in the archive.");
                var data = new MemoryStream(Encoding.UTF8.GetBytes(text));
                archive.RemoveEntry(entry);
                // Unlike rename, the replaced entry is stamped with the current time.
                archive.AddEntry(key, data, true, data.Length, DateTime.Now);
                return true;
            });
        }

        if (saved)
            _lblSummary.Text += "   ·   '" + Path.GetFileName(NormKey(key)) + "' saved";
    }

    /// <summary>
    /// Shows a small modal dialog. Returns the trimmed text on OK, or null on Cancel, Escape or
    /// input that trims to nothing.
    /// </summary>
    private string? PromptForName(string title, string current)
    {
        using var dlg = new Form
        {
            Text            = title,
            Size            = new Size(420, 130),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition   = FormStartPosition.CenterParent,
            MaximizeBox     = false,
            MinimizeBox     = false,
            BackColor       = ThemeManager.FormBack
        };
        var txt = new TextBox
        {
            Left = 12, Top = 12, Width = 380,
            Font = new Font("Segoe UI", 10f),
            Text = current,
            BackColor = ThemeManager.InputBack, ForeColor = ThemeManager.InputFore
        };
        var btnOk = new Button
        {
            Text = "OK", DialogResult = DialogResult.OK,
            Left = 226, Top = 48, Width = 80, Height = 28,
            BackColor = Color.FromArgb(60, 140, 60), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        var btnCancel = new Button
        {
            Text = "Cancel", DialogResult = DialogResult.Cancel,
            Left = 312, Top = 48, Width = 80, Height = 28,
            BackColor = ThemeManager.PanelBack, ForeColor = ThemeManager.LabelFore
        };
        dlg.Controls.AddRange(new Control[] { txt, btnOk, btnCancel });
        // Enter confirms and Escape cancels through the Accept and Cancel buttons.
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        // The current name is preselected, so typing replaces it.
        txt.SelectAll();

        string? result = dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
        return string.IsNullOrEmpty(result) ? null : result;
    }

    // ── Tree helpers ──────────────────────────────────────────
    private TreeNode MakeRootNode() =>
        new TreeNode(Path.GetFileName(_archivePath))
        {
            NodeFont = new Font("Segoe UI", 9f, FontStyle.Bold),
            Tag      = null
        };

    /// <summary>
    /// Reuses an existing folder child whose Tag equals name, compared case-insensitively. A file
    /// node with the same name never matches because its ImageKey differs. Colours are taken from
    /// the theme when the node is created.
    /// </summary>
    private static TreeNode FindOrAddFolderNode(TreeNode parent, string name)
    {
        foreach (TreeNode child in parent.Nodes)
            if (child.ImageKey == "folder"
                && string.Equals(child.Tag?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return child;

        var folder = new TreeNode("📁 " + name)
        {
            Tag      = name,
            ImageKey = "folder",
            NodeFont = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        folder.ForeColor = ThemeManager.LabelFore;
        folder.BackColor = ThemeManager.FolderRowBack;
        parent.Nodes.Add(folder);
        return folder;
    }

    private static void PopulateTree(TreeView tree, TreeNode root)
    {
        // Redraw is paused while the whole tree is swapped in, and only the root is expanded.
        tree.BeginUpdate();
        tree.Nodes.Clear();
        tree.Nodes.Add(root);
        root.Expand();
        tree.EndUpdate();
    }

    // ── LouZip.exe resolver ──────────────────────────────────
    private static string? LouZipExePath()
    {
        // LouZip.exe is only looked for in a LouZip subfolder next to the executable. Any other
        // location counts as missing.
        string candidate = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty,
            "LouZip", "LouZip.exe");
        return System.IO.File.Exists(candidate) ? candidate : null;
    }

    private static bool IsTextFile(string name) =>
        TextExtensions.Contains(Path.GetExtension(name));

    /// <summary>
    /// Uses binary units. For example, 1536 bytes gives "1.5 KB" and 5 MiB gives "5.0 MB". Values
    /// of 1 GiB and above get two decimals.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)             return $"{bytes} B";
        if (bytes < 1024 * 1024)      return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:F2} GB";
    }
}
