/*
 * Checks that the item delete form lists each entry under a target by its path relative to that
 * target. It deletes only the ticked rows, removing children before their folder, and logs one
 * success line for each.
 */
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class ItemDeleteTests
{
    [Fact]
    public void Ticked_items_are_deleted_deepest_first_and_the_rest_stay()
    {
        var target = Ui.Tree("a/b/c.txt", "a/keep.txt");
        using var form = Ui.Show(new ItemDeleteForm(target));
        var grid = Ui.Get<DataGridView>(form, "_grid");
        Assert.Equal(new[] { "/a", "/a/b", "/a/b/c.txt", "/a/keep.txt" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["RelativePath"].Value));

        foreach (DataGridViewRow row in grid.Rows)
            row.Cells["Select"].Value = ((string)row.Cells["RelativePath"].Value).StartsWith("/a/b");
        Ui.Answer("Yes");
        Ui.Call(form, "DeleteSelectedAsync");

        Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(Path.Combine(target, "a")).Select(Path.GetFileName));
        Assert.Equal(new[] { "[SUCCESS] Deleted: " + Path.Combine(target, "a/b/c.txt"), "[SUCCESS] Deleted: " + Path.Combine(target, "a/b") },
                     Ui.Get<RichTextBox>(form, "_rtbLog").Lines.Where(l => l.Length > 0));
    }
}
