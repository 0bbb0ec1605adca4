using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class ThemeTests
{
    [Fact]
    public void Toggle_recolours_open_forms_and_is_saved_for_the_next_start()
    {
        bool wasDark = ThemeManager.IsDark;
        using var form = Ui.Show(new SummaryReportForm(Ui.TempDir()));
        Ui.Click(form, "_btnTheme");

        Assert.Equal(!wasDark, ThemeManager.IsDark);
        Assert.Equal(ThemeManager.FormBack, form.BackColor);
        Assert.Equal(ThemeManager.ThemeButtonText, Ui.Get<Button>(form, "_btnTheme").Text);

        ThemeManager.Toggle();
        ThemeManager.Load();
        Assert.Equal(wasDark, ThemeManager.IsDark);
    }
}
