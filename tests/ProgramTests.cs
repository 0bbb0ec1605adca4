/*
 * Runs the application's entry point with a timer acting as the user. On each tick it finds the
 * newest visible form, records its type when that form changes and clicks through it. The test
 * then checks the order in which forms appeared until the browser was cancelled and Main returned.
 */
using System.Reflection;
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class ProgramTests
{
    [Fact]
    public void Main_goes_picker_browser_delete_form_and_back_to_the_browser_until_Close()
    {
        var share = Ui.Tree("alice/Office/a.ini");
        Ui.WriteEnvironments($"Dev={share}\n");
        var steps = new List<string>();
        Form? last = null;
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            // Once more than 200 steps are recorded, every open form is closed, so a looping flow
            // can't hang the test.
            if (steps.Count > 200) { foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); return; }
            if (form is null || form == last) return;
            last = form;
            steps.Add(form.GetType().Name);
            switch (form)
            {
                case TechProfilePickerForm picker:
                    Ui.Get<TextBox>(picker, "_txtUser").Text = "alice";
                    Ui.Click(picker, "_btnOk");
                    break;
                case ExplorerForm explorer:
                    // The first browser, at step two, selects the profile. The browser shown after
                    // the delete form cancels, which ends the run.
                    Ui.Get<ToolStripButton>(explorer, steps.Count < 3 ? "_btnSelect" : "_btnCancel").PerformClick();
                    break;
                case ItemDeleteForm delete:
                    Assert.Contains(Path.Combine(share, "alice"), Ui.Get<Label>(delete, "_lblTarget").Text);
                    Ui.Click(delete, "_btnBack");
                    break;
            }
        };
        timer.Start();

        // Main is not public, so it is found and invoked by reflection. The call blocks while its
        // forms run.
        typeof(ThemeManager).Assembly.GetType("PortabilityMGT.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        timer.Dispose();

        Assert.Equal(new[] { "TechProfilePickerForm", "ExplorerForm", "ItemDeleteForm", "ExplorerForm" }, steps);
    }
}
