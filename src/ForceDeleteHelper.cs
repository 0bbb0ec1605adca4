/*
 * Deletes one file or folder by running the Windows takeown, icacls and attrib tools against it
 * and then calling the .NET delete API. It reports the outcome as a success flag plus error text
 * instead of throwing. Each tool runs through RunCmd, which waits for its process to exit. That
 * makes the steps strictly ordered: ownership is taken, then full control is granted, then the
 * read-only flag is cleared, and only then is the item deleted.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace PortabilityMGT
{
    public static class ForceDeleteHelper
    {
        [SupportedOSPlatform("windows")]
        public static string CurrentAdmin => WindowsIdentity.GetCurrent().Name;

        [SupportedOSPlatform("windows")]
        public static (bool Success, string? Error) Delete(string itemPath)
        {
            if (!System.IO.File.Exists(itemPath) && !System.IO.Directory.Exists(itemPath))
                return (true, null); // already gone – not an error

            try
            {
                if (System.IO.Directory.Exists(itemPath))
                {
                    // For folders, /R and /S /D extend each step to everything beneath the item,
                    // and the grant uses (OI)(CI) so it is inherited by contained files and
                    // subfolders before the recursive delete runs. attrib clears the folder itself,
                    // then with \* everything inside it; /S alone would look for the folder's name
                    // under its parent.
                    RunCmd("takeown.exe", $"/F \"{itemPath}\" /A /R /D Y");
                    RunCmd("icacls.exe", $"\"{itemPath}\" /grant \"{CurrentAdmin}:(OI)(CI)F\" /t /c /q");
                    RunCmd("attrib.exe", $"-R \"{itemPath}\"");
                    RunCmd("attrib.exe", $"-R \"{itemPath}\\*\" /S /D");
                    System.IO.Directory.Delete(itemPath, true);
                }
                else
                {
                    RunCmd("takeown.exe", $"/F \"{itemPath}\" /A");
                    RunCmd("icacls.exe", $"\"{itemPath}\" /grant \"{CurrentAdmin}:F\" /c /q");
                    RunCmd("attrib.exe", $"-R \"{itemPath}\"");
                    System.IO.File.Delete(itemPath);
                }
                // The tools' exit codes are not inspected, so success here means only that the
                // final delete call did not throw.
                return (true, null);
            }
            catch (Exception ex)
            {
                // Any exception from the tools or the delete is returned as false plus its
                // message, which the caller writes to the log.
                return (false, ex.Message);
            }
        }

        public static void RunCmd(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            if (p == null) return;
            // Both redirected streams are read asynchronously with no handlers attached, which
            // keeps the pipes drained so WaitForExit is not held up by a full output buffer.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
        }
    }
}
