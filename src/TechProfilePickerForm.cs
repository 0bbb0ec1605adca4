/*
 * Shows a dialog that lists the network profile environments, checks the technician's choice
 * against the file system, and exposes the resulting path, environment name and username through
 * read-only properties. The environment list comes from a text file beside the executable or from
 * built-in defaults. It is read once per form instance when the field initializer runs, before the
 * constructor builds one radio button and share label per entry. OkClick is the only route to
 * DialogResult.OK: it sets the three properties, saves the choice for LoadLast to restore next
 * time, and closes. Colours are read from ThemeManager on construction and again on every
 * ThemeChanged event until the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PortabilityMGT
{
    /// <summary>
    /// Welcome screen for the Technician Mode build.
    ///
    /// Each environment has its own /profiles folder on a network share.
    /// Pick an environment, optionally type a username, and either open that one
    /// user's profile (Username path) or the whole /profiles folder of the chosen
    /// environment (empty Username path).
    /// </summary>
    public class TechProfilePickerForm : Form
    {
        // Default environments — used only when no environments.txt sits next to the
        // exe. Format of environments.txt, one per line:  Name=\\server\share\profiles
        // Empty lines and lines starting with # or ; are ignored.
        private static string EnvironmentsFile
            => Path.Combine(Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty,
                            "environments.txt");

        /// <summary>
        /// Parses the environments file into name/path pairs, keeping file order and any
        /// duplicates. Each line is split at its first '=', so a path may itself contain '='. A
        /// missing file, any I/O error, or a file with no usable lines returns DefaultEnvironments,
        /// so the result is never empty.
        /// </summary>
        private static (string Name, string Path)[] LoadEnvironments()
        {
            try
            {
                if (File.Exists(EnvironmentsFile))
                {
                    var list = new List<(string, string)>();
                    foreach (var raw in File.ReadAllLines(EnvironmentsFile))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                            continue;
                        int eq = line.IndexOf('=');
                        // eq <= 0 skips lines with no '=' and lines that start with '=', which
                        // would have an empty name.
                        if (eq <= 0) continue;
                        string name = line.Substring(0, eq).Trim();
                        string path = line.Substring(eq + 1).Trim();
                        // Entries whose name or path is blank after trimming are dropped, e.g.
                        // "QA=   ".
                        if (name.Length > 0 && path.Length > 0) list.Add((name, path));
                    }
                    if (list.Count > 0) return list.ToArray();
                }
            }
            catch { /* fall through to defaults */ }
            return DefaultEnvironments;
        }

        /// <summary>
        /// Static fields are initialised before any instance exists, so this fallback is ready when
        /// the _environments initializer calls LoadEnvironments, even though it is declared later.
        /// </summary>
        private static readonly (string Name, string Path)[] DefaultEnvironments =
        {
            ("Dev",  @"\\fileserver.example\Shares\FS1105\profiles"),
            ("QA",   @"\\fileserver.example\Shares\FS3427\profiles"),
            ("Prod", @"\\fileserver.example\Shares\FS3425\profiles"),
        };

        /// <summary>
        /// This is an instance field, so every new form rereads the file. BuildUI, ApplyTheme,
        /// LoadLast and OkClick all index it in parallel with _radios and _shareLabels.
        /// </summary>
        private readonly (string Name, string Path)[] _environments = LoadEnvironments();
        /// <summary>
        /// Per-user file in roaming AppData holding the last environment name and username;
        /// SaveLast writes it and LoadLast reads it.
        /// </summary>
        private static readonly string LastFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PortabilityMGT", "techlast.txt");

        /// <summary>
        /// These are set only by OkClick on success, so they stay empty when the dialog is
        /// cancelled or closed another way.
        /// </summary>
        public string SelectedPath { get; private set; } = string.Empty;
        public string EnvironmentName { get; private set; } = string.Empty;
        public string Username { get; private set; } = string.Empty;

        private Label      _lblTitle   = null!;
        private Label      _lblEnv     = null!;
        private Label      _lblUser    = null!;
        private Label      _lblError   = null!;
        private Label      _lblHint    = null!;
        private RadioButton[] _radios  = null!;
        private Label[]    _shareLabels = null!;
        private TextBox    _txtUser    = null!;
        private Button     _btnOk      = null!;
        private Button     _btnCancel  = null!;
        private Button     _btnTheme   = null!;

        public TechProfilePickerForm()
        {
            if (Program.AppIcon != null) Icon = Program.AppIcon;
            // BuildUI must run first, because ApplyTheme and LoadLast both dereference the
            // controls it creates, which are null until then.
            BuildUI();
            ApplyTheme();
            LoadLast();
            // The handler is kept in a local so the same delegate can be removed on close.
            // ThemeManager's event is static and would otherwise keep calling ApplyTheme on this
            // form after it has closed.
            EventHandler themeHandler = (_, _) => ApplyTheme();
            ThemeManager.ThemeChanged += themeHandler;
            FormClosed += (_, _) => ThemeManager.ThemeChanged -= themeHandler;
        }

        private void BuildUI()
        {
            Text          = "PortabilityMGT — Technician";
            // The dialog grows 32 pixels per environment beyond three, matching the row step
            // below; e.g. 5 environments give 400 + 2 * 32 = 464 pixels of height.
            Size          = new Size(560, 400 + Math.Max(0, _environments.Length - 3) * 32);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox   = false;
            MinimizeBox   = false;

            _radios      = new RadioButton[_environments.Length];
            _shareLabels = new Label[_environments.Length];

            _lblTitle = new Label
            {
                Text      = "  Technician Mode — manage one user profile at a time",
                Dock      = DockStyle.Top,
                Height    = 40,
                TextAlign = ContentAlignment.MiddleLeft,
                Font      = new Font("Segoe UI", 10f, FontStyle.Bold),
            };

            _lblEnv = new Label
            {
                Text   = "Environment:",
                Left   = 24, Top = 56, Width = 200,
                Font   = new Font("Segoe UI", 9f, FontStyle.Bold),
            };

            // y tracks the next row's top. After the loop it equals 84 + 32 * count, and every
            // later control is placed relative to it.
            int y = 84;
            for (int i = 0; i < _environments.Length; i++)
            {
                _radios[i] = new RadioButton
                {
                    Text  = _environments[i].Name,
                    Left  = 32, Top = y, Width = 90,
                    Font  = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                };
                // The share label sits 3 pixels below its radio's top and starts at x = 130, just
                // past the 90-pixel-wide radio.
                _shareLabels[i] = new Label
                {
                    Text  = _environments[i].Path,
                    Left  = 130, Top = y + 3, Width = 390,
                    Font  = new Font("Segoe UI", 8.5f),
                    AutoSize = false,
                };
                Controls.Add(_radios[i]);
                Controls.Add(_shareLabels[i]);
                y += 32;
            }
            // Index 0 always exists because LoadEnvironments never returns an empty array;
            // LoadLast may move the check afterwards.
            _radios[0].Checked = true;

            _lblUser = new Label
            {
                Text  = "Username (optional — leave empty to open the whole environment):",
                Left  = 24, Top = y + 12, Width = 480,
                Font  = new Font("Segoe UI", 9f, FontStyle.Bold),
            };

            _txtUser = new TextBox
            {
                Left  = 24, Top = y + 38, Width = 380,
                Font  = new Font("Segoe UI", 10f),
            };
            // Any edit, including the one LoadLast makes when it restores the username, clears a
            // shown error and the tinted input background.
            _txtUser.TextChanged += (_, _) => ClearError();

            _lblError = new Label
            {
                Left = 24, Top = y + 70, Width = 500, Height = 34,
                Font = new Font("Segoe UI", 8f),
                Text = string.Empty,
            };

            _btnTheme = new Button { Left = 24, Top = y + 110, Width = 105, Height = 30 };
            // This only flips the shared setting; the form repaints through its ThemeChanged
            // subscription like every other subscriber.
            _btnTheme.Click += (_, _) => ThemeManager.Toggle();

            _btnOk = new Button
            {
                Text      = "Open Profile",
                Left      = 318, Top = y + 110, Width = 110, Height = 30,
                BackColor = Color.FromArgb(60, 140, 60), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            _btnOk.Click += OkClick;
            // AcceptButton makes Enter in the username box run OkClick, and CancelButton below
            // maps Escape to the Cancel handler.
            AcceptButton = _btnOk;

            _btnCancel = new Button
            {
                Text = "Cancel", Left = 436, Top = y + 110, Width = 86, Height = 30,
            };
            _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            CancelButton = _btnCancel;

            // The hint is chosen by File.Exists alone, once, when the form is built.
            _lblHint = new Label
            {
                Text  = File.Exists(EnvironmentsFile)
                    ? "Environments loaded from: " + EnvironmentsFile
                    : "Admins: define environments in " + EnvironmentsFile
                        + "  (one  Name=\\\\server\\share  per line)",
                Left  = 24, Top = y + 148, Width = 510, Height = 28,
                Font  = new Font("Segoe UI", 7.5f, FontStyle.Italic),
            };

            Controls.AddRange(new Control[] { _lblEnv, _lblUser, _txtUser, _lblError,
                                              _btnTheme, _btnOk, _btnCancel, _lblHint, _lblTitle });
        }

        /// <summary>
        /// Reads every colour from ThemeManager's current mode, so calling it again after a toggle
        /// repaints the whole form. _btnOk keeps its fixed green and white in both modes.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = ThemeManager.FormBack;
            _lblTitle.BackColor = ThemeManager.BannerOrange;
            _lblTitle.ForeColor = ThemeManager.LabelFore;

            foreach (var lbl in new[] { _lblEnv, _lblUser })
            { lbl.BackColor = ThemeManager.FormBack; lbl.ForeColor = ThemeManager.LabelFore; }
            foreach (var r in _radios)
            { r.BackColor = ThemeManager.FormBack; r.ForeColor = ThemeManager.LabelFore; }
            foreach (var l in _shareLabels)
            { l.BackColor = ThemeManager.FormBack; l.ForeColor = ThemeManager.SummaryFore; }
            _lblHint.BackColor = ThemeManager.FormBack;
            _lblHint.ForeColor = ThemeManager.SummaryFore;
            _txtUser.BackColor = ThemeManager.InputBack;
            _txtUser.ForeColor = ThemeManager.InputFore;
            _lblError.BackColor = ThemeManager.FormBack;
            _lblError.ForeColor = ThemeManager.ErrorFore;
            _btnTheme.Text = ThemeManager.ThemeButtonText;
            foreach (var b in new[] { _btnTheme, _btnCancel })
            {
                b.BackColor = ThemeManager.PanelBack;
                b.ForeColor = ThemeManager.LabelFore;
                b.FlatStyle = ThemeManager.IsDark ? FlatStyle.Flat : FlatStyle.Standard;
            }
        }

        /// <summary>Lines: line 0 = environment name, line 1 = username. Unknown/old lines fall back silently.</summary>
        private void LoadLast()
        {
            // On any read error, the selection and text from BuildUI stay as they are.
            try
            {
                if (!File.Exists(LastFile)) return;
                var lines = File.ReadAllLines(LastFile);
                if (lines.Length >= 1)
                {
                    // Matching is case-insensitive and stops at the first hit. An unknown or
                    // renamed environment leaves the first radio selected.
                    for (int i = 0; i < _environments.Length; i++)
                        if (string.Equals(_environments[i].Name, lines[0].Trim(),
                                          StringComparison.OrdinalIgnoreCase))
                        { _radios[i].Checked = true; break; }
                }
                // The username is restored even when the environment name no longer matches any
                // entry.
                if (lines.Length >= 2) _txtUser.Text = lines[1].Trim();
            }
            catch { }
        }

        /// <summary>
        /// Creates the PortabilityMGT folder when it is missing. Failures are swallowed, so a
        /// failed save never stops OkClick from closing with OK.
        /// </summary>
        private static void SaveLast(string env, string user)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LastFile)!);
                // Writes the environment, then the username: the two-line layout LoadLast expects.
                // An empty username writes an empty second line.
                File.WriteAllLines(LastFile, new[] { env, user });
            }
            catch { }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which shows one message and leaves
        /// the dialog open. Only full success sets the properties, saves and closes with OK.
        /// </summary>
        private void OkClick(object? sender, EventArgs e)
        {
            // idx is -1 only if no radio is checked.
            int idx = Array.FindIndex(_radios, r => r.Checked);
            if (idx < 0) { ShowError("Select an environment."); return; }
            var (envName, share) = _environments[idx];

            string user = _txtUser.Text.Trim();
            if (user.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || user.Contains(".."))
            { ShowError("The username contains invalid characters."); return; }

            // Reachability is checked before the profile folder, so an offline share is reported
            // as such rather than as a missing profile.
            if (!Directory.Exists(share))
            { ShowError(envName + " share is not reachable: " + share); return; }

            // An empty username selects the profiles folder itself.
            if (user.Length == 0)
            {
                SelectedPath = share;
            }
            else
            {
                string profile = Path.Combine(share, user);
                if (!Directory.Exists(profile))
                { ShowError($"No profile found for '{user}' in {envName}."); return; }
                SelectedPath = profile;
            }

            EnvironmentName = envName;
            Username        = user;
            SaveLast(envName, user);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Tints the username box red in a shade suited to the current mode; ClearError restores
        /// InputBack.
        /// </summary>
        private void ShowError(string message)
        {
            _lblError.Text = "⚠  " + message;
            _txtUser.BackColor = ThemeManager.IsDark
                ? Color.FromArgb(80, 30, 30) : Color.FromArgb(255, 235, 235);
        }

        private void ClearError()
        {
            _lblError.Text = string.Empty;
            _txtUser.BackColor = ThemeManager.InputBack;
        }
    }
}
