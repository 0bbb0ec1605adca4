/*
 * Tests that toggling the theme from one form recolours every open form and persists: after the
 * click both forms must match the new colours, and a reload from saved settings must restore the
 * flipped value.
 */
using System.Reflection;
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class ThemeTests
{
    [Fact]
    public void Toggle_recolours_open_forms_and_is_saved_for_the_next_start()
    {
        bool wasDark = ThemeManager.IsDark;
        using var report = Ui.Show(new SummaryReportForm(Ui.TempDir()));
        using var sizes = Ui.Show(new SizeBreakdownForm(Ui.TempDir()));
        // Only the report form is clicked; the sizes form must follow.
        Ui.Click(report, "_btnTheme");

        Assert.Equal(!wasDark, ThemeManager.IsDark);
        foreach (Form form in new Form[] { report, sizes })
        {
            Assert.Equal(ThemeManager.FormBack, form.BackColor);
            Assert.Equal(ThemeManager.ThemeButtonText, Ui.Get<Button>(form, "_btnTheme").Text);
        }

        // A new start begins light until Load reads the saved choice.
        typeof(ThemeManager).GetField("_isDark", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, wasDark);
        ThemeManager.Load();
        Assert.Equal(!wasDark, ThemeManager.IsDark);
        // Restores the starting theme for later tests.
        ThemeManager.Toggle();
    }
}
