/*
 * Tests the archive viewer on real archive files. Each test writes an archive to a temporary
 * folder and opens it in the viewer. It then drives the form's private handlers and reads the
 * archive back from disk, to check that previews, saves, renames and removals were written to the
 * file. Zip files are made with System.IO.Compression and 7z files with the 7z command line tool.
 * A registry export packed in a zip covers the registry view.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using SharpCompress.Archives;

namespace PortabilityMGT.Tests;

public class ArchiveTests
{
    static string Zip(string path, params (string Name, string Text)[] entries)
    {
        // The using declaration disposes the archive when the method ends, which finishes the
        // file, so the returned path names a complete archive.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each entry is written as UTF-8 with no byte order mark.
        foreach (var (name, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        return path;
    }

    static string SevenZip(string path, params (string Name, string Text)[] entries)
    {
        var dir = Ui.TempDir();
        foreach (var (name, text) in entries)
        {
            // The files are first laid out in a scratch folder under their relative names, so
            // names with slashes get their subfolders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name))!);
            File.WriteAllText(Path.Combine(dir, name), text);
        }
        // 7z runs in that folder with relative names as arguments, so entries keep folder paths
        // such as cfg/sub/readme.txt. The -bd switch turns off the progress indicator.
        using var p = Process.Start(new ProcessStartInfo("7z", $"a -bd \"{path}\" " + string.Join(" ", entries.Select(e => e.Name)))
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true })!;
        // Standard output is read to the end before waiting, so a full pipe can't stall the tool
        // before it exits.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return path;
    }

    /// <summary>Each file entry of the archive on disk, by key with slashes, and its text.</summary>
    static Dictionary<string, string> Entries(string path)
    {
        using var archive = ArchiveFactory.Open(path);
        // Keys are turned to forward slashes so that assertions compare the same names whatever
        // separator the format stores.
        return archive.Entries.Where(e => !e.IsDirectory).ToDictionary(
            e => e.Key!.Replace('\\', '/'), e => new StreamReader(e.OpenEntryStream()).ReadToEnd());
    }

    static ArchiveViewForm Open(string path) =>
        Ui.Show(new ArchiveViewForm(path), f => Summary(f).Contains("(s)"));

    static string Summary(ArchiveViewForm f) => Ui.Get<Label>(f, "_lblSummary").Text;

    static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
        nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

    static TreeNode Node(ArchiveViewForm f, string name) =>
        All(Ui.Get<TreeView>(f, "_tree").Nodes).First(n => n.Text.StartsWith("📄 " + name) || n.Text == "📁 " + name);

    /// <summary>
    /// Three files under two nested folders, cfg and cfg/sub. The ini file has LF line ends, which
    /// lets the test check line-end conversion in the preview.
    /// </summary>
    static readonly (string, string)[] Content = { ("cfg/app.ini", "a\nb\n"), ("cfg/sub/readme.txt", "r"), ("data.json", "{}") };

    [Theory]
    [InlineData("app.louzip")]
    [InlineData("Teams.7z")]
    [InlineData("Chrome.lou")]
    public void Archive_is_listed_previewed_and_edited_on_disk(string name)
    {
        var path = Path.Combine(Ui.TempDir(), name);
        // The same content is packed as 7z for the .7z name and as zip for the other two names.
        if (name.EndsWith(".7z")) SevenZip(path, Content); else Zip(path, Content);
        using var form = Open(path);
        Assert.Contains("3 file(s)", Summary(form));
        Assert.Contains("✏ editable", Summary(form));
        Assert.Equal(new[] { "📁 cfg", "📁 sub" }, All(Ui.Get<TreeView>(form, "_tree").Nodes).Where(n => n.ImageKey == "folder").Select(n => n.Text));

        var preview = Ui.Get<TextBox>(form, "_txtPreview");
        Ui.Call(form, "OnFileNodeDoubleClick", null, new TreeNodeMouseClickEventArgs(Node(form, "app.ini"), MouseButtons.Left, 2, 0, 0));
        Ui.Until(() => preview.Text != "Loading…");
        // The stored LF line ends show as CRLF in the preview. Saving turns CRLF back into LF, as
        // the check on disk shows.
        Assert.Equal("a\r\nb\r\n", preview.Text);
        Assert.True(Ui.Get<Button>(form, "_btnSavePreview").Visible);

        preview.Text = "a\r\nsaved\r\n";
        Ui.Answer("Yes");
        Ui.Call(form, "SavePreviewAsync");
        Assert.Equal("a\nsaved\n", Entries(path)["cfg/app.ini"]);

        Ui.Get<TreeView>(form, "_tree").SelectedNode = Node(form, "data.json");
        Ui.When(f => f.Text == "Rename 'data.json'", prompt =>
        {
            Ui.Find<TextBox>(prompt, _ => true)!.Text = "renamed.json";
            Ui.Find<Button>(prompt, b => b.Text == "OK")!.PerformClick();
        });
        Ui.Call(form, "RenameSelectedAsync");
        // The rename is checked in the archive itself: the entry keeps its content under the new
        // key and the other keys stay.
        Assert.Equal(new[] { "cfg/app.ini", "cfg/sub/readme.txt", "renamed.json" }, Entries(path).Keys.OrderBy(k => k));
        Assert.Equal("{}", Entries(path)["renamed.json"]);

        Ui.Get<TreeView>(form, "_tree").SelectedNode = Node(form, "cfg");
        Ui.Answer("Yes");
        Ui.Call(form, "RemoveSelectedAsync");
        // Removing the cfg folder node takes both files below it out of the archive.
        Assert.Equal(new[] { "renamed.json" }, Entries(path).Keys);
        Assert.Contains("1 file(s)", Summary(form));
    }

    [Fact]
    public void Registry_archive_shows_its_keys_and_each_keys_values()
    {
        // A registry export with two keys and four values: one value is the default value written
        // as @, and the binary value sits in the subkey.
        var reg = "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\Software\\Demo]\r\n\"Name\"=\"Hello\"\r\n" +
                  "\"Count\"=dword:0000000a\r\n@=\"default\"\r\n\r\n[HKEY_CURRENT_USER\\Software\\Demo\\Sub]\r\n\"Bin\"=hex:01,02\r\n";
        var path = Path.Combine(Ui.TempDir(), "Office.lbr.lou");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("Office.reg").Open(), Encoding.Unicode)) w.Write(reg);
        // This form counts as loaded once its summary reports keys rather than files.
        using var form = Ui.Show(new ArchiveViewForm(path), f => Summary(f).Contains("key(s)"));
        Assert.StartsWith("  2 key(s)  ·  4 value(s)", Summary(form));

        var keys = All(Ui.Get<TreeView>(form, "_regTree").Nodes).ToList();
        Assert.Equal(new[] { "Office.lbr.lou", "🗂 HKEY_CURRENT_USER", "🗂 Software", "🗂 Demo", "🗂 Sub" }, keys.Select(n => n.Text));
        // keys[3] is the Demo key. Its list holds three values, not the subkey's binary one, and @
        // is shown as (Default).
        Ui.Get<TreeView>(form, "_regTree").SelectedNode = keys[3];
        var values = Ui.Get<ListView>(form, "_regValues").Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(2).Select(s => s.Text)));
        Assert.Equal(new[] { "Name|REG_SZ", "Count|REG_DWORD", "(Default)|REG_SZ" }, values);
        Assert.Equal("Hello", Ui.Get<ListView>(form, "_regValues").Items[0].SubItems[2].Text);
    }
}
