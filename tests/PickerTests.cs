/*
 * Tests the environment picker and the path picker. The environment picker reads environments.txt
 * beside the executable and checks the user name, the share and the profile before closing with
 * OK. It also restores the last choice. The path picker refuses bad paths and remembers the
 * accepted one. Errors are read from each form's error label.
 */
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class PickerTests
{
    static string Error(Form form) => Ui.Get<Label>(form, "_lblError").Text;

    [Fact]
    public void Environments_come_from_the_file_beside_the_exe_else_from_the_defaults()
    {
        // Dropped lines: comments starting with # or ;, blank lines, a nameless entry, a line with
        // no = and an empty value. Names and values are trimmed. Only the first = splits, so
        // /srv/p=q keeps its second one.
        Ui.WriteEnvironments("# comment\n; comment\n\n Dev = /srv/dev \n=nameless\nno equals sign\nQA=   \nProd=/srv/p=q\n");
        using (var picker = new TechProfilePickerForm())
        {
            Assert.Equal(new[] { "Dev", "Prod" }, Ui.Get<RadioButton[]>(picker, "_radios").Select(r => r.Text));
            Assert.Equal(new[] { "/srv/dev", "/srv/p=q" }, Ui.Get<Label[]>(picker, "_shareLabels").Select(l => l.Text));
        }

        // With the file gone, the picker falls back to its three built-in environments.
        File.Delete(Path.Combine(Ui.ExeDir, "environments.txt"));
        using var defaults = new TechProfilePickerForm();
        Assert.Equal(new[] { "Dev", "QA", "Prod" }, Ui.Get<RadioButton[]>(defaults, "_radios").Select(r => r.Text));
    }

    [Fact]
    public void Open_checks_username_share_and_profile_then_opens_and_is_restored_next_time()
    {
        var share = Ui.Tree("alice/");
        Ui.WriteEnvironments($"Gone={share}-missing\nDev={share}\n");
        using var picker = Ui.Show(new TechProfilePickerForm());
        var radios = Ui.Get<RadioButton[]>(picker, "_radios");
        var user = Ui.Get<TextBox>(picker, "_txtUser");

        // A user name holding a path segment fails before any share is checked.
        user.Text = "../alice";
        Ui.Click(picker, "_btnOk");
        Assert.Contains("invalid characters", Error(picker));

        radios[0].Checked = true;
        user.Text = "";
        Ui.Click(picker, "_btnOk");
        // The first environment's share path doesn't exist, so it is reported as unreachable.
        Assert.Contains("Gone share is not reachable", Error(picker));

        radios[1].Checked = true;
        user.Text = "bob";
        Ui.Click(picker, "_btnOk");
        Assert.Contains("No profile found for 'bob' in Dev", Error(picker));
        // A user name with no folder on the share leaves the picker open with an error.
        Assert.True(picker.Visible);

        // Surrounding spaces are trimmed before the profile folder is looked up and reported.
        user.Text = " alice ";
        Ui.Click(picker, "_btnOk");
        Assert.Equal(DialogResult.OK, picker.DialogResult);
        Assert.Equal((Path.Combine(share, "alice"), "Dev", "alice"), (picker.SelectedPath, picker.EnvironmentName, picker.Username));

        // A fresh picker restores the last environment and user name.
        using var next = new TechProfilePickerForm();
        Assert.True(Ui.Get<RadioButton[]>(next, "_radios")[1].Checked);
        Assert.Equal("alice", Ui.Get<TextBox>(next, "_txtUser").Text);
    }

    [Fact]
    public void Path_picker_refuses_empty_unc_server_alone_and_missing_folders_then_keeps_the_path()
    {
        var root = Ui.TempDir();
        using var picker = Ui.Show(new PathPickerForm());
        var box = Ui.Get<TextBox>(picker, "_txtPath");

        // Each bad path keeps the dialog open, including a UNC server with no share name.
        foreach (var (text, error) in new[] { ("", "Please enter a path."), (@"\\server", @"at least \\server\share"), (root + "-missing", "Path not found") })
        {
            box.Text = text;
            Ui.Click(picker, "_btnOk");
            Assert.Contains(error, Error(picker));
            Assert.True(picker.Visible);
        }

        box.Text = root;
        Ui.Click(picker, "_btnOk");
        Assert.Equal((DialogResult.OK, root), (picker.DialogResult, picker.SelectedPath));
        using var next = new PathPickerForm();
        Assert.Equal(root, Ui.Get<TextBox>(next, "_txtPath").Text);
    }
}
