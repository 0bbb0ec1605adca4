/*
 * Tests the rollback form on a profile with live settings and two Retention snapshots whose folder
 * names are timestamps. The first test checks which versions each scope node lists, and that all
 * checked settings must appear in one snapshot. The second test rolls the older snapshot back over
 * the live files and checks the result on disk.
 */
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class RollbackTests
{
    const string January = "Retention/20260101120000/", February = "Retention/20260201120000/";

    /// <summary>
    /// The earlier snapshot holds Office and Teams.7z. The later one holds Office.1, Chrome.lou and
    /// a Teams.7z manifest, but not Teams.7z itself.
    /// </summary>
    static string Settings() => Ui.Tree("Office/new.ini", "Teams.7z", "Chrome.lou",
        January + "Office/old.ini", January + "Teams.7z", February + "Office.1/x.ini", February + "Chrome.lou", February + "Teams.7z.manifest");

    static TreeNode Node(TreeView tree, string text) =>
        tree.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).First(n => n.Text == text);

    static string[] Versions(RollbackForm form) => Ui.Get<ListBox>(form, "_lstVersions").Items.Cast<object>().Select(v => v.ToString()!).ToArray();

    [Fact]
    public void Scopes_list_the_versions_holding_them_and_checked_parts_must_share_one_snapshot()
    {
        using var form = Ui.Show(new RollbackForm(Settings()));
        var tree = Ui.Get<TreeView>(form, "_treeScope");
        Assert.Equal(new[] { "🌐 Entire Profile (all settings)", "Chrome", "📦 Office", "Teams" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
        // Office groups its live folder and the Office.1 copy as two children.
        Assert.Equal(new[] { "Office", "1" }, Node(tree, "📦 Office").Nodes.Cast<TreeNode>().Select(n => n.Text));

        tree.SelectedNode = Node(tree, "Teams");
        // Teams appears only in the earlier snapshot; the later one's manifest doesn't count as
        // Teams.
        Assert.Equal(new[] { "2026-01-01  12:00:00" }, Versions(form));
        tree.SelectedNode = Node(tree, "📦 Office");
        // Each snapshot holds one of Office's two children, so both are listed, newest first, with
        // a partial count.
        Assert.Equal(new[] { "2026-02-01  12:00:00    (1 of 2 settings)", "2026-01-01  12:00:00    (1 of 2 settings)" }, Versions(form));

        Node(tree, "Teams").Checked = true;
        Node(tree, "Chrome").Checked = true;
        Assert.Empty(Versions(form));
        // Teams and Chrome share no snapshot, so the version list empties.
        Assert.Contains("No single date contains all 2 checked setting(s).", Ui.Get<Label>(form, "_lblInfo").Text);
        Node(tree, "Chrome").Checked = false;
        Assert.Equal(new[] { "2026-01-01  12:00:00    (all 1 selected)" }, Versions(form));
    }

    [Fact]
    public void Rollback_copies_the_chosen_versions_folders_and_archives_over_the_live_ones()
    {
        var settings = Settings();
        File.WriteAllText(Path.Combine(settings, January + "Teams.7z"), "old");
        using var form = Ui.Show(new RollbackForm(settings));
        var tree = Ui.Get<TreeView>(form, "_treeScope");
        tree.SelectedNode = tree.Nodes[0];
        // Index 1 is the older snapshot, because versions are listed newest first.
        Ui.Get<ListBox>(form, "_lstVersions").SelectedIndex = 1;

        Ui.Answer("Yes");
        var rollback = Ui.Start(form, "RollbackAsync");
        // While it runs, another version can't be rolled back and the form stays open.
        Ui.Get<ListBox>(form, "_lstVersions").SelectedIndex = 0;
        // Picking another version during the rollback leaves the button disabled, and the close
        // request does not dispose the form.
        Assert.False(Ui.Get<Button>(form, "_btnRollback").Enabled);
        form.Close();
        Assert.False(form.IsDisposed);
        Ui.Until(() => rollback.IsCompleted);

        // new.ini is gone, so the snapshot's Office folder replaces the live one instead of
        // merging into it. Chrome.lou survives because the chosen snapshot has no copy of it.
        Assert.Equal(new[] { "old.ini" }, Directory.GetFiles(Path.Combine(settings, "Office")).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(settings, "Teams.7z")));
        Assert.True(File.Exists(Path.Combine(settings, "Chrome.lou")));
        Assert.Contains("Rollback complete. 2 setting(s) restored", Ui.Get<Label>(form, "_lblInfo").Text);
    }
}
