/*
 * Removes the installed program: after an optional confirmation it closes running copies, deletes
 * the install folder, the Start menu and desktop shortcuts, then the Installed Apps registry key.
 * Main runs these helpers in that order inside one try, so the first exception skips every later
 * step. A failure is reported by a dialog, or by a log line when silent. The exit code is 0 on
 * success or when the user declines, and 1 on failure. DeleteInstalledFiles and the shortcut steps
 * both remove the Publisher folder only when it is empty.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace RigCheckUninstall
{
    /// <summary>Undoes what RigCheckSetup's Install did, with the same paths and names.</summary>
    internal static class Program
    {
        private const string ProductName = "RigCheck Pro";
        private const string Publisher = "Zalbefen Studios";

        private static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Publisher, ProductName);
        /// <summary>
        /// This key is the Installed Apps entry. Deleting it is the last step, so any earlier
        /// exception leaves it in place.
        /// </summary>
        private const string RegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalbefenStudios.RigCheckPro";

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // "--silent" or "/S", in any case and at any position, hides every dialog, including
            // the confirmation below.
            bool silent = args.Any(static arg => arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                                                 arg.Equals("/S", StringComparison.OrdinalIgnoreCase));
            // Any answer but Yes, including closing the box, returns 0, so declining counts as
            // success.
            if (!silent && MessageBox.Show("Remove RigCheck Pro and its shortcuts from this PC?", ProductName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;
            try
            {
                CloseRunningRigCheck();
                // The files go first: if a locked file stops the removal, the Installed Apps entry
                // stays so the uninstall can be run again.
                DeleteInstalledFiles();
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Publisher);
                DeleteFile(Path.Combine(folder, "RigCheck Pro.lnk"));
                DeleteFile(Path.Combine(folder, "Uninstall RigCheck Pro.lnk"));
                DeleteFolderIfEmpty(folder);
                DeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "RigCheck Pro.lnk"));
                // Passing false means a missing key does not throw, so a run after a partial
                // removal can still finish.
                Registry.LocalMachine.DeleteSubKeyTree(RegPath, false);
                if (!silent) MessageBox.Show("RigCheck Pro has been removed from this PC.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception ex)
            {
                // Silent failures log the whole exception text, not just its message.
                if (!silent) MessageBox.Show("RigCheck Pro could not be removed.\n\n" + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                else WriteSetupLog("Uninstall failed: " + ex);
                return 1;
            }
        }

        private static void WriteSetupLog(string message)
        {
            // The setup's log, so silent installs and removals report to one place.
            try
            {
                // Entries are appended under the Windows folder's Temp with an invariant
                // timestamp; a failed write is swallowed so it cannot replace the exit code 1.
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "RigCheckPro-Setup.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (Exception ex) { Debug.WriteLine("Setup log write failed: " + ex.Message); }
        }

        private static void CloseRunningRigCheck()
        {
            // Each process gets a close request and four seconds to exit, then is killed and
            // waited on for up to four more. Errors are caught per process, so one stubborn copy
            // does not stop the removal.
            foreach (var process in Process.GetProcessesByName("RigCheckPro"))
            {
                using (process)
                    try
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(4000)) { process.Kill(); process.WaitForExit(4000); }
                    }
                    catch (Exception ex) { Debug.WriteLine("Could not close running RigCheck Pro: " + ex.Message); }
            }
        }

        private static void DeleteInstalledFiles()
        {
            // A missing folder returns at once, so a repeat run still reaches the shortcut and
            // registry steps.
            if (!Directory.Exists(InstallDir)) return;
            string parent = Path.GetDirectoryName(InstallDir);
            // The running uninstaller cannot delete its own file, so it is matched by full path,
            // ignoring case, and skipped. Files in subfolders are left to the recursive delete.
            string self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            foreach (string file in Directory.GetFiles(InstallDir))
                if (!string.Equals(Path.GetFullPath(file), self, StringComparison.OrdinalIgnoreCase))
                    File.Delete(file);
            try { Directory.Delete(InstallDir, true); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Windows frees this running uninstaller's own file only after it exits, so a
                // hidden PowerShell waits for this process and then removes the folder, and the
                // maker's folder when it is left empty. It starts outside the folder, which the
                // shortcuts make the working folder.
                string quotedParent = "'" + parent.Replace("'", "''") + "'";
                string script = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; " +
                                "Remove-Item -LiteralPath '" + InstallDir.Replace("'", "''") + "' -Recurse -Force; " +
                                "if (-not (Get-ChildItem -LiteralPath " + quotedParent + " -Force)) { Remove-Item -LiteralPath " + quotedParent + " -Force }";
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                    "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + script + "\"")
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory });
                return;
            }
            // This line is reached only when the install folder was removed, so the Publisher
            // folder may now be empty.
            DeleteFolderIfEmpty(parent);
        }

        // The maker's folders are shared: other Zalbefen Studios apps may be installed in, or keep
        // their shortcuts in, the same one.
        private static void DeleteFolderIfEmpty(string folder)
        {
            // Any file or subfolder keeps the folder; the delete is not recursive.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
