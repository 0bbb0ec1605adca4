/*
 * Checks the size breakdown and summary report forms against roots of zero-filled files with known
 * sizes. Each form counts as loaded once its total label has text. A header click on a count or
 * size column confirms that the rows keep their order, and each cell is read as a string.
 */
using System.Windows.Forms;

namespace PortabilityMGT.Tests;

public class ReportTests
{
    /// <summary>A new root holding files of the given sizes.</summary>
    static string Sized(params (string Path, int Bytes)[] files)
    {
        var root = Ui.TempDir();
        foreach (var (path, bytes) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, new byte[bytes]);
        }
        return root;
    }

    static string[][] Rows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value?.ToString() ?? "").ToArray()).ToArray();

    static DataGridView ClickHeader(DataGridView grid, int column)
    {
        // The click goes through the grid's protected header-click handler, with row -1 marking
        // the header.
        Ui.Call(grid, "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
        return grid;
    }

    [Fact]
    public void Size_breakdown_lists_folders_then_files_by_size_with_Retention_apart_and_totals()
    {
        // Active data is 100 + 3000 + 1000 = 4100 bytes, shown as 4.0 KB. Adding Retention's 500
        // gives 4600, or 4.5 KB. The 3000 bytes show as 2.9 KB, while 1000 stays in bytes because
        // it is below 1024.
        var root = Sized(("small/a.bin", 100), ("big/deep/b.bin", 3000), ("f.txt", 1000), ("Retention/2026/x.lou", 500));
        using var form = Ui.Show(new SizeBreakdownForm(root), f => Ui.Get<Label>(f, "_lblTotal").Text.Length > 0);

        // A click on the Size header keeps the rows in this order.
        var grid = ClickHeader(Ui.Get<DataGridView>(form, "_grid"), 1);
        var rows = Rows(grid);
        Assert.Equal(new[] { "big", "small", "── Files ──", "f.txt", "── Retention ──", "Retention" }, rows.Select(r => r[0]));
        Assert.Equal(new[] { "2.9 KB", "100 B", "", "1000 B", "", "500 B" }, rows.Select(r => r[1]));
        // The largest folder gets a bar of 28 blocks, and the Retention row gets none.
        Assert.Equal(new string('█', 28), rows[0][2]);
        Assert.Equal("", rows[5][2]);
        Assert.Equal("  Active: 4.0 KB   |   Retention: 500 B   |   Total: 4.5 KB", Ui.Get<Label>(form, "_lblTotal").Text);
    }

    static SummaryReportForm Summary(string root) =>
        Ui.Show(new SummaryReportForm(root), f => Ui.Get<Label>(f, "_lblTotal").Text.Length > 0);

    [Fact]
    public void Summary_report_gives_one_row_per_profile_with_archives_sizes_versions_and_totals()
    {
        // The first profile's live files total 1000 + 500 + 24 + 524 = 2048 bytes, shown as 2.0
        // KB. Its two snapshots hold 900 + 2000 = 2900 bytes, or 2.8 KB. The archive count of 3
        // leaves out notes.txt, and the newer snapshot name becomes the latest version.
        var root = Sized(("alice/Teams.7z", 1000), ("alice/Office/a.LOU", 500), ("alice/Chrome.louzip", 24), ("alice/notes.txt", 524),
                         ("alice/Retention/20260101120000/Teams.7z", 900), ("alice/Retention/20260301093000/Teams.7z", 2000));
        Directory.CreateDirectory(Path.Combine(root, "bob"));
        using var form = Summary(root);

        // A click on the Active header keeps the rows in this order.
        Assert.Equal(new[]
        {
            new[] { "alice", "3", "2.0 KB", "2.8 KB", "2", "2026-03-01  09:30:00" },
            new[] { "bob", "0", "0 B", "0 B", "0", "" },
        }, Rows(ClickHeader(Ui.Get<DataGridView>(form, "_grid"), 2)));
        // The empty bob folder adds nothing, so the totals are the first profile's: 4948 bytes is
        // 4.8 KB.
        Assert.Equal("  2 profile(s)   |   Active: 2.0 KB   |   Retention: 2.8 KB   |   Total: 4.8 KB", Ui.Get<Label>(form, "_lblTotal").Text);
    }

    [Fact]
    public void Summary_report_of_one_users_profile_is_that_profile_alone_and_of_an_empty_root_is_empty()
    {
        using (var empty = Summary(Ui.TempDir()))
            Assert.StartsWith("  0 profile(s)", Ui.Get<Label>(empty, "_lblTotal").Text);

        // A lower-case retention folder still marks the root as one user's profile. The root is
        // then the only row, named after its own folder.
        var user = Sized(("Office/a.lou", 10), ("retention/manual-copy/a.lou", 10));
        using var form = Summary(user);

        // A snapshot name that isn't a timestamp is shown as it stands.
        Assert.Equal(new[] { new[] { Path.GetFileName(user), "1", "10 B", "10 B", "1", "manual-copy" } },
                     Rows(Ui.Get<DataGridView>(form, "_grid")));
        Assert.StartsWith("  1 profile(s)", Ui.Get<Label>(form, "_lblTotal").Text);
    }
}
