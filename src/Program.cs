/*
 * Runs the application as a chain of modal dialogs: the saved theme is loaded, a profile picker
 * supplies the root path and label (in the plain edition a path picker supplies the root alone),
 * then a loop alternates between the history explorer and the delete form. The history form's
 * current root, label and profile flag are carried into the next pass, so going back reopens where
 * the technician left off. Any cancel, or a delete result other than Retry, ends Main.
 */
using System;
using System.Windows.Forms;

namespace PortabilityMGT;

internal static class Program
{
    /// <summary>True when running as PortabilityMGT-Tech.</summary>
#if PLAIN_EDITION
    public const bool TechnicianMode = false;
#else
    public const bool TechnicianMode = true;
#endif

    /// <summary>
    /// Extracted once from the running executable; null on failure, and forms only set their icon
    /// when it is not null.
    /// </summary>
    public static System.Drawing.Icon? AppIcon { get; } = LoadIcon();

    private static System.Drawing.Icon? LoadIcon()
    {
        try { return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty); }
        catch { return null; }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.ToString(), "Unhandled Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            MessageBox.Show(e.ExceptionObject?.ToString(), "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

        // Loaded before any form is built, so the first constructor already reads the saved theme.
        ThemeManager.Load();

        // Step 1 — profile picker, or the root path picker in the plain edition
        string currentRoot;
        string? techLabel = null;
        bool profileMode = false;
        if (TechnicianMode)
        {
            using (var profilePicker = new TechProfilePickerForm())
            {
                if (profilePicker.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(profilePicker.SelectedPath))
                    return;
                currentRoot = profilePicker.SelectedPath;
                // A non-empty Username means profile mode, and the label then joins environment and
                // username.
                profileMode = profilePicker.Username.Length > 0;
                techLabel = profileMode
                    ? $"{profilePicker.EnvironmentName} — {profilePicker.Username}"
                    : profilePicker.EnvironmentName;
            }
        }
        else
        {
            // Plain edition: the technician browses to any root folder, with no label and profile
            // mode off.
            using var pathPicker = new PathPickerForm();
            if (pathPicker.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(pathPicker.SelectedPath))
                return;
            currentRoot = pathPicker.SelectedPath;
        }

        // Step 2 outer loop — returns here while the delete form asks to go back
        while (true)
        {
            // The using declarations dispose both forms at the end of each pass, before the next
            // history form is created.
            using var historyForm = new ExplorerForm(currentRoot, techLabel, profileMode);
            if (historyForm.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(historyForm.SelectedPath)) break;

            // Read back so returning from the delete form reopens the history on whatever root the
            // technician last switched to.
            currentRoot = historyForm.CurrentRootPath;
            techLabel = historyForm.CurrentTechLabel;
            profileMode = historyForm.CurrentTechRootIsProfile;

            using var deleteForm = new ItemDeleteForm(historyForm.SelectedPath);
            // Retry = back to history; anything else ends the program
            if (deleteForm.ShowDialog() != DialogResult.Retry) break;
        }
    }
}
