/*
 * Keeps one process-wide light/dark flag, stored as the word "dark" or "light" in a per-user
 * settings file, and derives every UI colour from it on each property read. Load reads the flag,
 * and Toggle flips it, saves it and raises ThemeChanged so that open forms reread their colours.
 * The ApplyTo helpers push the current colours onto a grid or list view once, so callers must
 * apply them again after a change. Until Load runs, the flag is false and every colour is its
 * light variant.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PortabilityMGT
{
    public static class ThemeManager
    {
        private static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PortabilityMGT", "theme.txt");

        /// <summary>
        /// False means light; only Load and Toggle change it.
        /// </summary>
        private static bool _isDark;
        public static bool IsDark => _isDark;
        /// <summary>
        /// Raised with a null sender after every Toggle. The static event holds its handlers, so
        /// subscribers must remove themselves.
        /// </summary>
        public static event EventHandler? ThemeChanged;

        /// <summary>
        /// Values are computed on each access rather than cached, so a colour read before Toggle is
        /// stale afterwards. Light values mostly come from SystemColors.
        /// </summary>
        public static Color FormBack      => _isDark ? C(28,  28,  28)  : SystemColors.Control;
        public static Color PanelBack     => _isDark ? C(37,  37,  38)  : SystemColors.Control;
        public static Color GridBack      => _isDark ? C(28,  28,  28)  : SystemColors.Window;
        public static Color InputBack     => _isDark ? C(37,  37,  38)  : SystemColors.Window;
        public static Color GridLine      => _isDark ? C(62,  62,  66)  : C(220, 220, 220);
        public static Color ColHeaderBack => _isDark ? C(45,  45,  48)  : C(240, 240, 240);
        public static Color ColHeaderFore => _isDark ? C(200, 200, 200) : SystemColors.ControlText;
        public static Color RowBack       => _isDark ? C(28,  28,  28)  : SystemColors.Window;
        public static Color AltRowBack    => _isDark ? C(33,  33,  33)  : C(248, 248, 248);
        public static Color RowFore       => _isDark ? C(212, 212, 212) : SystemColors.WindowText;
        public static Color SelectBack    => _isDark ? C(0,   100, 200) : SystemColors.Highlight;
        public static Color SelectFore    => Color.White;
        public static Color FolderRowBack => _isDark ? C(55,  48,  0)   : C(255, 252, 220);
        public static Color ArchiveFore   => _isDark ? C(100, 180, 255) : C(0,   100, 160);
        public static Color FileFore      => _isDark ? C(205, 205, 205) : C(80,  80,  80);
        public static Color LabelFore     => _isDark ? C(212, 212, 212) : SystemColors.ControlText;
        public static Color SummaryFore   => _isDark ? C(180, 180, 180) : Color.DimGray;
        public static Color ErrorFore     => _isDark ? C(255, 100, 100) : Color.Crimson;
        public static Color InputFore     => _isDark ? C(212, 212, 212) : SystemColors.WindowText;
        public static Color BannerBlue    => _isDark ? C(20,  40,  65)  : C(230, 240, 255);
        public static Color BannerOrange  => _isDark ? C(65,  38,  10)  : C(255, 235, 200);
        public static Color BannerArchive => _isDark ? C(20,  35,  55)  : C(220, 235, 255);
        public static string ThemeButtonText => _isDark ? "☀\uFE0F  Light" : "🌙  Dark";

        public static void Load()
        {
            // If the file exists, any content other than "dark" after trimming sets light. A
            // missing or unreadable file leaves the current value.
            try { if (File.Exists(SettingsFile)) _isDark = File.ReadAllText(SettingsFile).Trim() == "dark"; }
            catch { }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
                File.WriteAllText(SettingsFile, _isDark ? "dark" : "light");
            }
            catch { }
        }

        /// <summary>
        /// Saves before raising the event, so the stored setting is already updated if a handler
        /// throws.
        /// </summary>
        public static void Toggle()
        {
            _isDark = !_isDark;
            Save();
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void ApplyToGrid(DataGridView grid)
        {
            grid.BackgroundColor = GridBack;
            grid.GridColor = GridLine;
            // WinForms ignores custom header colours while header visual styles are enabled, so
            // they are switched off before the header colours are set.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor          = ColHeaderBack;
            grid.ColumnHeadersDefaultCellStyle.ForeColor          = ColHeaderFore;
            // The selection colour matches the normal header colour, so a selected column's header
            // keeps the same shade.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ColHeaderBack;
            grid.RowsDefaultCellStyle.BackColor                   = RowBack;
            grid.RowsDefaultCellStyle.ForeColor                   = RowFore;
            // Alternating rows get their own back colour but share RowFore.
            grid.AlternatingRowsDefaultCellStyle.BackColor        = AltRowBack;
            grid.AlternatingRowsDefaultCellStyle.ForeColor        = RowFore;
            // The row styles above set no selection colours, so every row uses these.
            grid.DefaultCellStyle.SelectionBackColor              = SelectBack;
            grid.DefaultCellStyle.SelectionForeColor              = SelectFore;
        }

        public static void ApplyToListView(ListView list)
        {
            list.BackColor = GridBack;
            list.ForeColor = RowFore;
            if (list.View == View.Details && list.Columns.Count > 0)
                foreach (ColumnHeader col in list.Columns) col.Width = col.Width;
        }

        /// <summary>
        /// Builds an opaque colour from red, green and blue components.
        /// </summary>
        private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);
    }
}
