/*
 * Shows a fixed-size dialog where the technician types or browses to a root folder, validates it
 * and exposes it through SelectedPath once OK succeeds. The constructor builds the controls,
 * applies the theme colours, then pre-fills the box from a small text file in the roaming
 * application data folder, which OkClick rewrites on every accepted path. The text box shows its
 * own gray placeholder as real Text, so PathValue maps that text to empty and every reader of the
 * path goes through it. Colours come from ThemeManager and are re-applied whenever ThemeChanged
 * fires, until the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PortabilityMGT;

public class PathPickerForm : Form
{
    /// <summary>
    /// Because the placeholder is stored in Text itself, comparing against this constant is how
    /// every handler tells the placeholder apart from user input.
    /// </summary>
    private const string PlaceholderText = "Browse to your Portability files location…";

    // remember last used
    private static readonly string LastPathFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PortabilityMGT", "lastpath.txt");

    private PictureBox? _banner;
    private PictureBox? _logo;
    private Panel? _controlPanel;
    private Label? _lblInstruction;
    private TextBox? _txtPath;
    private Button? _btnBrowse;
    private Button? _btnOk;
    private Button? _btnCancel;
    private Button? _btnTheme;
    private Label? _lblError;

    /// <summary>
    /// Returns empty when the file is absent or cannot be read, so a first run just keeps the
    /// placeholder; Trim drops a trailing newline or spaces.
    /// </summary>
    private static string LoadLastPath()
    {
        try { return File.Exists(LastPathFile) ? File.ReadAllText(LastPathFile).Trim() : string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// The folder is created first because WriteAllText does not create directories; any failure is
    /// swallowed so saving never stops the dialog from closing.
    /// </summary>
    private static void SaveLastPath(string path)
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(LastPathFile)!); File.WriteAllText(LastPathFile, path); }
        catch { /* ignore */ }
    }

    public string SelectedPath { get; private set; } = string.Empty;

    public PathPickerForm()
    {
        if (Program.AppIcon != null) Icon = Program.AppIcon;
        // BuildUI must run before ApplyTheme, which dereferences every control with the
        // null-forgiving operator.
        BuildUI();
        ApplyTheme();

        // pre-fill with last used path
        var last = LoadLastPath();
        if (!string.IsNullOrEmpty(last))
        {
            // ApplyTheme already ran while the placeholder was showing and left the text gray, so
            // the normal input colour is set here explicitly.
            _txtPath!.Text = last;
            _txtPath.ForeColor = ThemeManager.InputFore;
        }

        // The handler is kept in a variable so the same delegate can be removed on close;
        // otherwise the static event would keep the closed form alive and keep calling ApplyTheme.
        EventHandler themeHandler = (_, _) => ApplyTheme();
        ThemeManager.ThemeChanged += themeHandler;
        FormClosed += (_, _) => ThemeManager.ThemeChanged -= themeHandler;
        // A PictureBox does not dispose its image, and Image.FromFile keeps the file open until the
        // image is disposed, so both images go with the form.
        Disposed += (_, _) => { _banner?.Image?.Dispose(); _logo?.Image?.Dispose(); };
    }

    private void BuildUI()
    {
        Text = "PortabilityMGT — Select Root Path";
        Size = new Size(700, 440);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // banner image
        _banner = new PictureBox
        {
            Dock = DockStyle.Top,
            Height = 240,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(20, 50, 100)
        };
        // Images are looked up in a media folder beside the executable; a missing file leaves the
        // banner showing only its dark blue background.
        var bannerPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty,
             "media",
             "background.png");
        if (File.Exists(bannerPath))
            _banner.Image = Image.FromFile(bannerPath);

        _controlPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16, 12, 16, 12)
        };

        // instruction label
        _lblInstruction = new Label
        {
            Text = "Enter the root Portability folder (local path or UNC):",
            Left = 12,
            Top = 14,
            Width = 630,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            AutoSize = false
        };

        // textbox
        _txtPath = new TextBox
        {
            Left = 12,
            Top = 40,
            Width = 548,
            Font = new Font("Segoe UI", 10F)
        };

        SetPlaceholder();

        // Only the placeholder is cleared on focus, so a real path stays in place for editing.
        _txtPath.Enter += (_, _) =>
        {
            if (_txtPath.Text == PlaceholderText)
            {
                _txtPath.Text = string.Empty;
                _txtPath.ForeColor = ThemeManager.InputFore;
            }
        };
        // An empty or whitespace-only box gets the placeholder back when focus leaves it.
        _txtPath.Leave += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_txtPath.Text))
                SetPlaceholder();
        };
        // Any user edit clears an earlier error, but restoring the placeholder does not, so
        // "Please enter a path." stays visible after focus leaves an empty box.
        _txtPath.TextChanged += (_, _) =>
        {
            if (_txtPath.Text != PlaceholderText)
                ClearError();
        };

        _btnBrowse = new Button { Text = "Browse…", Left = 568, Top = 38, Width = 86, Height = 28 };
        _btnBrowse.Click += BrowseClick;

        _lblError = new Label
        {
            Left = 12,
            Top = 76,
            Width = 640,
            Font = new Font("Segoe UI", 8F),
            Text = string.Empty
        };

        // theme button
        _btnTheme = new Button { Left = 12, Top = 116, Width = 105, Height = 30 };
        _btnTheme.Click += (_, _) => ThemeManager.Toggle();

        _btnOk = new Button
        {
            Text = "OK",
            Left = 494,
            Top = 116,
            Width = 80,
            Height = 30,
            BackColor = Color.FromArgb(60, 140, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        _btnOk.Click += OkClick;
        // With AcceptButton and CancelButton set, Enter runs OkClick and Escape runs the cancel
        // handler from anywhere in the dialog.
        AcceptButton = _btnOk;

        _btnCancel = new Button { Text = "Cancel", Left = 582, Top = 116, Width = 80, Height = 30 };
        _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        CancelButton = _btnCancel;

        // tech logo bottom-right
        _logo = new PictureBox { Width = 52, Height = 52, Left = 610, Top = 100, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        var logoPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty, "media", "logo.jpg");
        if (File.Exists(logoPath))
            _logo.Image = Image.FromFile(logoPath);

        _controlPanel.Controls.AddRange(new Control[] { _lblInstruction, _txtPath, _btnBrowse, _lblError, _btnTheme, _btnOk, _btnCancel, _logo });

        // The Fill panel is added before the Top banner so it sits at the front of the z-order and
        // is docked last, taking only the space left below the 240-pixel banner.
        Controls.Add(_controlPanel);
        Controls.Add(_banner);
    }

    private void ApplyTheme()
    {
        BackColor = ThemeManager.FormBack;
        _controlPanel!.BackColor = ThemeManager.FormBack;
        _lblInstruction!.BackColor = ThemeManager.FormBack;
        _lblInstruction.ForeColor = ThemeManager.LabelFore;
        _txtPath!.BackColor = ThemeManager.InputBack;
        // The placeholder stays gray in both themes; only real text uses the theme input colour.
        _txtPath.ForeColor = _txtPath.Text == PlaceholderText
            ? Color.Gray
            : ThemeManager.InputFore;
        _lblError!.BackColor = ThemeManager.FormBack;
        _lblError.ForeColor = ThemeManager.ErrorFore;
        _btnBrowse!.BackColor = ThemeManager.PanelBack;
        _btnBrowse.ForeColor = ThemeManager.LabelFore;
        // The OK button is left out here and keeps its fixed green flat style in both themes.
        _btnBrowse.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
        _btnCancel!.BackColor = ThemeManager.PanelBack;
        _btnCancel.ForeColor = ThemeManager.LabelFore;
        _btnCancel.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
        _btnTheme!.Text = ThemeManager.ThemeButtonText;
        _btnTheme.BackColor = ThemeManager.PanelBack;
        _btnTheme.ForeColor = ThemeManager.LabelFore;
        _btnTheme.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
    }

    private void SetPlaceholder()
    {
        _txtPath!.Text = PlaceholderText;
        _txtPath.ForeColor = Color.Gray;
    }

    /// <summary>
    /// For example "  D:\Files " gives "D:\Files", and the placeholder gives an empty string.
    /// </summary>
    private string PathValue =>
        _txtPath!.Text == PlaceholderText ? string.Empty : _txtPath.Text.Trim();

    private void BrowseClick(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Select the root Portability folder",
            ShowNewFolderButton = false,
            SelectedPath = Directory.Exists(PathValue) ? PathValue : string.Empty
        };
        // Setting Text fires TextChanged, which clears any error shown.
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _txtPath!.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Checks run in order: empty, UNC shape, then existence; the first failure shows its message
    /// and leaves the dialog open.
    /// </summary>
    private void OkClick(object? sender, EventArgs e)
    {
        var path = PathValue;
        if (string.IsNullOrEmpty(path))
        {
            ShowError("Please enter a path.");
            return;
        }
        if (path.StartsWith(@"\\"))
        {
            // "\\server\share" becomes "server\share" and splits into two non-empty parts and
            // passes; "\\server" gives one part and "\\server\" gives an empty second part, and
            // both fail.
            var parts = path.TrimStart('\\').Split('\\');
            if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
            {
                ShowError(@"UNC path must be at least \\server\share.");
                return;
            }
        }
        // Directory.Exists returns false both for a missing folder and for one that cannot be
        // reached, so the message covers both.
        if (!Directory.Exists(path))
        {
            ShowError($"Path not found or not accessible: {path}");
            return;
        }

        SelectedPath = path;
        // Saved only after validation, so the file always holds the last accepted folder.
        SaveLastPath(path);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void ShowError(string message)
    {
        _lblError!.Text = "⚠  " + message;
        // The tinted background stays until ClearError resets it to the theme input colour.
        _txtPath!.BackColor = ThemeManager.IsDark
            ? Color.FromArgb(80, 30, 30)
            : Color.FromArgb(255, 235, 235);
    }

    private void ClearError()
    {
        _lblError!.Text = string.Empty;
        _txtPath!.BackColor = ThemeManager.InputBack;
    }
}
