/*
 * Drives the file browser form through navigation, search, deletion, profile reset and environment
 * switching on temporary folder trees. Each test opens the form at a root and waits until the
 * status bar ends with that root. It then calls the form's private handlers and checks the
 * listing, status text, log box and what is left on disk.
 */
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class ExplorerTests
{
    static ExplorerForm Open(string root, string? label = null, bool profile = false) =>
        Ui.Show(new ExplorerForm(root, label, profile), f => Shown(f).EndsWith("—   " + root));

    static string Shown(ExplorerForm f) => Ui.Get<ToolStripStatusLabel>(f, "_statusLabel").Text;

    static string Current(ExplorerForm f) => Ui.Get<string>(f, "_currentPath");

    static ListView List(ExplorerForm f) => Ui.Get<ListView>(f, "_list");

    static string[] Rows(ExplorerForm f) => List(f).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();

    static void Select(ExplorerForm f, params string[] names)
    {
        foreach (ListViewItem item in List(f).Items) item.Selected = names.Contains(item.Text);
    }

    /// <summary>
    /// A navigation counts as finished only when both the current-path field and the status text
    /// show the target.
    /// </summary>
    static void WaitFor(ExplorerForm f, string path) => Ui.Until(() => Current(f) == path && Shown(f).EndsWith("—   " + path));

    [Fact]
    public void Browsing_stays_inside_the_root_and_keeps_back_and_forward_history()
    {
        var root = Ui.Tree("a/b/x.txt", "c.txt");
        string a = Path.Combine(root, "a"), b = Path.Combine(a, "b");
        using var f = Open(root);
        Assert.Equal(new[] { "a", "c.txt" }, Rows(f));

        Select(f, "a");
        Ui.Call(f, "TryOpenSelected");
        WaitFor(f, a);
        // History now holds root, a and b, with b current.
        Ui.Call(f, "NavigateToAsync", b, true);
        Assert.Equal(new[] { "x.txt" }, Rows(f));

        // Backspace acts as Back here. That is why a second Back reaches root, and Forward stays
        // enabled afterwards with b still ahead.
        Ui.Call(f, "OnListKeyDown", null, new KeyEventArgs(Keys.Back));
        WaitFor(f, a);
        Ui.Call(f, "GoBack");
        WaitFor(f, root);
        Ui.Call(f, "GoForward");
        WaitFor(f, a);
        Assert.True(Ui.Get<ToolStripButton>(f, "_btnForward").Enabled);

        // A step above the root is refused: the current folder stays a and the status bar gives
        // the reason.
        Ui.Call(f, "NavigateToAsync", Path.GetDirectoryName(root), true);
        Assert.Equal(a, Current(f));
        Assert.Contains("outside the assigned user profile", Shown(f));

        Ui.Call(f, "NavigateUp");
        WaitFor(f, root);
        // At the root the Up button is disabled.
        Assert.False(Ui.Get<ToolStripButton>(f, "_btnUp").Enabled);
    }

    [Fact]
    public void Search_finds_top_level_folders_or_everything_and_Clear_returns_to_the_folder()
    {
        var root = Ui.Tree("alice/", "alfred/x/", "bob/alpha.txt", "bob/deep/al.ini", "carl/");
        using var f = Open(root);
        Ui.Get<TextBox>(f, "_searchBox").Text = "al";

        Ui.Call(f, "DoSearchAsync");
        // The default scope matches only folders directly under the root, so neither alpha.txt nor
        // the deep al.ini is found.
        Assert.Equal(new[] { "alfred", "alice" }, Rows(f).OrderBy(n => n));

        Ui.Get<ComboBox>(f, "_cmbSearchScope").SelectedIndex = 1;
        Ui.Call(f, "DoSearchAsync");
        // The second scope searches every depth and lists files as well as folders. Column 4 holds
        // the folder of each hit.
        Assert.Equal(new[] { "al.ini", "alfred", "alice", "alpha.txt" }, Rows(f).OrderBy(n => n));
        var deep = List(f).Items.Cast<ListViewItem>().Single(i => i.Text == "al.ini");
        Assert.Equal(Path.Combine(root, "bob", "deep"), deep.SubItems[4].Text);

        Ui.Call(f, "ClearSearch");
        Ui.Until(() => Rows(f).Length == 4 && Rows(f).Contains("carl"));
        // Clearing relists the folder and hides the location column by setting its width to zero.
        Assert.Equal(0, List(f).Columns[4].Width);

        // A folder opened while a deep search runs stays listed when the search ends.
        System.Diagnostics.Process.Start("sh", $"-c \"seq -f '{root}/carl/d%g' 3000 | xargs mkdir\"")!.WaitForExit();
        Ui.Get<TextBox>(f, "_searchBox").Text = "al";
        // The search is started without waiting for it. The 3000 empty folders under carl keep it
        // running while the list moves to bob.
        var search = Ui.Start(f, "DoSearchAsync");
        Ui.Call(f, "NavigateToAsync", Path.Combine(root, "bob"), true);
        Ui.Until(() => search.IsCompleted);
        // When the search ends, bob's own listing remains in place of the search hits.
        Assert.Equal(new[] { "deep", "alpha.txt" }, Rows(f));
    }

    [Fact]
    public void Delete_force_deletes_the_selected_file_and_folder_logs_them_and_reloads()
    {
        var root = Ui.Tree("f.txt", "d/sub/g.txt", "keep.txt", "old/d/");
        // A read-only folder elsewhere with the deleted folder's name keeps its flag.
        var namesake = Path.Combine(root, "old", "d");
        File.SetAttributes(namesake, FileAttributes.ReadOnly);
        using var f = Open(root);
        Select(f, "f.txt", "d");

        Ui.Answer("Yes");
        Ui.Call(f, "DeleteSelectedAsync");

        // The file is gone from disk, and so is the folder with its contents.
        Assert.Equal(new[] { "keep.txt", "old" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(n => n));
        // The reloaded list shows folders before files.
        Assert.Equal(new[] { "old", "keep.txt" }, Rows(f));
        Assert.True(File.GetAttributes(namesake).HasFlag(FileAttributes.ReadOnly));
        var log = Ui.Get<RichTextBox>(f, "_rtbLog").Text;
        // Each deleted path gets its own success line in the log.
        Assert.Contains("[SUCCESS] " + Path.Combine(root, "f.txt"), log);
        Assert.Contains("[SUCCESS] " + Path.Combine(root, "d"), log);
    }

    [Fact]
    public void Reset_user_deletes_everything_but_Retention_folders_at_any_depth()
    {
        // Retention folders are kept both at the top and nested in Docs. Docs stays only as their
        // parent. Office, Only and the top-level archive, which contain no Retention, all go.
        var user = Ui.Tree("a.7z", "Office/s.ini", "Retention/2026/x.lou", "Docs/f.txt", "Docs/Retention/y.txt", "Only/files.txt");
        using var f = Open(user, "Dev — u1", profile: true);
        // Reset is enabled because the form is opened as a profile root.
        Assert.True(Ui.Get<ToolStripButton>(f, "_btnResetUser").Enabled);

        Ui.Answer("Yes");
        Ui.Call(f, "ResetUserAsync");

        var left = Directory.GetFileSystemEntries(user, "*", SearchOption.AllDirectories).Select(p => p.Substring(user.Length + 1));
        Assert.Equal(new[] { "Docs", "Docs/Retention", "Docs/Retention/y.txt", "Retention", "Retention/2026", "Retention/2026/x.lou" },
                     left.OrderBy(p => p, StringComparer.Ordinal));
        Assert.Contains("── Reset complete for user:", Ui.Get<RichTextBox>(f, "_rtbLog").Text);
    }

    [Fact]
    public void Environment_button_switches_root_clears_history_and_rebuilds_the_tree()
    {
        var dev = Ui.Tree("u1/a/");
        var qa = Ui.Tree("u2/");
        Ui.WriteEnvironments($"Dev={dev}\nQA={qa}\n");
        using var f = Open(dev);
        // One navigation puts an entry in history, so Back is enabled before the switch.
        Ui.Call(f, "NavigateToAsync", Path.Combine(dev, "u1"), true);
        Assert.True(Ui.Get<ToolStripButton>(f, "_btnBack").Enabled);

        Ui.When(form => form is TechProfilePickerForm, form =>
        {
            var picker = (TechProfilePickerForm)form;
            Ui.Get<RadioButton[]>(picker, "_radios")[1].Checked = true;
            // With an empty user name the new root is the QA share itself, which the form reports
            // as not being a profile.
            Ui.Get<TextBox>(picker, "_txtUser").Text = "";
            Ui.Click(picker, "_btnOk");
        });
        Ui.Call(f, "ChangeRootAsync");

        Assert.Equal((qa, "QA", false), (f.CurrentRootPath, f.CurrentTechLabel, f.CurrentTechRootIsProfile));
        Assert.Equal(new[] { "u2" }, Rows(f));
        // The switch clears history. The folder tree is rebuilt with the new root as its single
        // top node.
        Assert.False(Ui.Get<ToolStripButton>(f, "_btnBack").Enabled);
        var tree = Ui.Get<TreeView>(f, "_tree");
        Assert.Equal(qa, tree.Nodes.Cast<TreeNode>().Single().Tag);
    }
}
