global using Xunit;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(PortabilityMGT.Tests.Isolated))]

namespace PortabilityMGT.Tests;

/// <summary>
/// Runs before any test: settings go to a fresh config folder, no form installs a
/// synchronization context of its own (Ui.Show installs one that Ui.Until pumps), and the thread
/// pool has idle workers, so that two background jobs of a form run side by side as on a desktop.
/// </summary>
public sealed class Isolated
{
    public Isolated()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ui.TempDir());
        WindowsFormsSynchronizationContext.AutoInstall = false;
        ThreadPool.SetMinThreads(8, 8);
    }
}

/// <summary>Drives the forms as a user would: pumps messages, reaches private members, answers boxes.</summary>
static class Ui
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static string ExeDir => Path.GetDirectoryName(Application.ExecutablePath)!;

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pmgt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Creates the files (content = their own name) and folders (ending in /) under a new root, and returns it.</summary>
    public static string Tree(params string[] paths)
    {
        var root = TempDir();
        foreach (var p in paths)
        {
            var full = Path.Combine(root, p.TrimEnd('/'));
            if (p.EndsWith("/")) Directory.CreateDirectory(full);
            else { Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllText(full, p); }
        }
        return root;
    }

    public static void WriteEnvironments(string text) => File.WriteAllText(Path.Combine(ExeDir, "environments.txt"), text);

    public static object? Call(object target, string method, params object?[] args)
    {
        var result = target.GetType().GetMethod(method, Any)!.Invoke(target, args);
        if (result is Task task) Until(() => task.IsCompleted);
        return result;
    }

    /// <summary>Starts an async method without waiting for it.</summary>
    public static Task Start(object target, string method, params object?[] args) => (Task)target.GetType().GetMethod(method, Any)!.Invoke(target, args)!;

    public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    public static void Click(object target, string field) => Get<Button>(target, field).PerformClick();

    public static void Until(Func<bool> done, int timeoutMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Shows the form with awaits in its code resuming on this thread, and pumps messages until it
    /// is ready and idle.
    /// </summary>
    public static T Show<T>(T form, Func<T, bool>? ready = null) where T : Form
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        Until(() => ready?.Invoke(form) ?? true);
        for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(5); }
        return form;
    }

    /// <summary>Runs the action on the first visible open form that matches, from a timer.</summary>
    public static void When(Func<Form, bool> match, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f)) is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>Answers the next message box with the button of that caption.</summary>
    public static void Answer(string button = "Yes") =>
        When(f => f.GetType().Name.Contains("MessageBox"),
             box => Find<Button>(box, b => b.Text.Replace("&", "") == button)!.PerformClick());

    public static T? Find<T>(Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control c in parent.Controls)
        {
            if (c is T t && match(t)) return t;
            if (Find(c, match) is { } inner) return inner;
        }
        return null;
    }
}
