/*
 * Installs a desktop app from files embedded in its own assembly, either through a small WinForms
 * dialog or silently from the command line. Main first checks the OS and the embedded payload,
 * then either runs Install directly or builds the dialog, whose Install button runs the same steps
 * on a worker thread. Install extracts every "payload." resource into the install folder through a
 * temporary file, writes Start Menu and desktop shortcuts through the WScript.Shell COM object,
 * and then records an uninstall entry under HKLM. The dialog's handlers coordinate through one
 * captured flag, which blocks closing while files are written.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RigCheckSetup
{
    internal static class Program
    {
        private const string ProductName = "RigCheck Pro";
        private const string Publisher = "Zalbefen Studios";
        private const string Website = "https://zalbefenstudios.co.uk/";

        /// <summary>
        /// Program Files, then a publisher folder, then a product folder. The shortcuts, the
        /// registry entry and the launch all derive their paths from this value.
        /// </summary>
        private static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Publisher, ProductName);
        /// <summary>
        /// One fixed key name, so reinstalling overwrites the values of the same entry rather than
        /// adding a second one to the installed apps list.
        /// </summary>
        private const string RegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalbefenStudios.RigCheckPro";

        /// <summary>
        /// Falls back to 2.1.0 when the assembly carries no version. Major and Minor are also
        /// written to the registry as DWORDs.
        /// </summary>
        private static readonly Version AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(2, 1, 0);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint directoryFlags);

        /// <summary>
        /// Calls SetDefaultDllDirectories with a fixed flag before any other work, so later DLL
        /// loads in the process follow it. Any exception is swallowed and setup continues.
        /// </summary>
        private static void LockDllSearch()
        {
            try { SetDefaultDllDirectories(0x00000800); } catch (Exception) { }
        }

        private static readonly string DisplayVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
            AssemblyVersion.Major, AssemblyVersion.Minor, Math.Max(0, AssemblyVersion.Build));

        /// <summary>
        /// Files that must be embedded before setup will start. Install itself extracts every
        /// payload resource, so extra embedded files are copied too but are not required.
        /// </summary>
        private static readonly string[] Payload = { "RigCheckPro.exe", "RigCheckPro-Uninstall.exe", "PRIVACY.md", "LICENCE.md", "THIRD-PARTY-NOTICES.txt" };

        [STAThread]
        private static int Main(string[] args)
        {
            LockDllSearch();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Either switch, in any letter case and any argument position, selects the silent
            // path, which shows no UI and reports only through the log and the exit code.
            bool silent = args.Any(static arg => arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                                                 arg.Equals("/S", StringComparison.OrdinalIgnoreCase));
            // The OS and payload are checked before the silent/interactive split, so both paths
            // refuse in the same way. Exit code 2 means nothing was attempted.
            string blockingProblem = GetBlockingProblem();
            if (blockingProblem != null)
            {
                if (!silent) MessageBox.Show(blockingProblem, "RigCheck Pro Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else WriteSetupLog("Not installed: " + blockingProblem);
                return 2;
            }
            if (silent)
            {
                try
                {
                    CloseRunningRigCheck();
                    // In silent mode the desktop shortcut is kept only if one already exists, so
                    // an upgrade preserves the earlier choice. When no shortcut exists, passing
                    // false makes CreateShortcuts look for one to remove and find nothing.
                    Install(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "RigCheck Pro.lnk")));
                    WriteSetupLog("Installed RigCheck Pro " + DisplayVersion + " silently.");
                    return 0;
                }
                catch (Exception ex)
                {
                    // The full exception text, including the stack, goes to the log. Exit code 1
                    // distinguishes a failed attempt from a blocked one.
                    WriteSetupLog("Silent install failed: " + ex);
                    return 1;
                }
            }
            // The interactive path always returns 0 once the window closes, whether the user
            // installed, cancelled or saw an error.
            using (var form = CreateForm())
            {
                Application.Run(form);
                return 0;
            }
        }

        /// <summary>
        /// Appends one timestamped line per call to a fixed log in the Windows Temp folder. A
        /// failed write goes only to debug output, so logging never throws into the caller.
        /// </summary>
        private static void WriteSetupLog(string message)
        {
            try
            {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp", "RigCheckPro-Setup.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (Exception ex) { Debug.WriteLine("Setup log write failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns the first problem found, checking bitness, then OS version, then payload, or
        /// returns null when setup may proceed.
        /// </summary>
        private static string GetBlockingProblem()
        {
            if (!Environment.Is64BitOperatingSystem)
                return "RigCheck Pro requires 64-bit Windows 10 or Windows 11.";
            // The two tests are independent, so any build number below 18362 blocks setup whatever
            // the major version. For example, 10.0.17763 is refused and 10.0.19045 passes.
            if (Environment.OSVersion.Version.Major < 10 || Environment.OSVersion.Version.Build < 18362)
                return "RigCheck Pro requires Windows 10 (version 1903 or later) or Windows 11.";
            // All missing names are collected so that one message reports every one of them, for
            // example "missing: PRIVACY.md, LICENCE.md".
            var missing = Payload.Where(file => FindResource(file) == null).ToList();
            if (missing.Count != 0)
                return "This copy of RigCheck Pro Setup is incomplete (missing: " +
                       string.Join(", ", missing) + "). Download it again from " + Website;
            return null;
        }

        /// <summary>
        /// Builds the install dialog and wires its handlers. Nothing is installed until the user
        /// ticks the licence box and presses Install.
        /// </summary>
        private static Form CreateForm()
        {
            var form = new Form();
            form.SuspendLayout();
            // Layout coordinates are written for 96 DPI, and Dpi scaling enlarges them on
            // higher-DPI screens.
            form.AutoScaleDimensions = new SizeF(96f, 96f);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.Text = "RigCheck Pro Setup";
            form.StartPosition = FormStartPosition.CenterScreen;
            form.ClientSize = new Size(620, 400);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = true;
            form.Font = new Font("Segoe UI", 10f);
            form.BackColor = Color.White;
            // If extraction fails, the form keeps its default icon.
            try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label
            {
                Text = "Install RigCheck Pro " + DisplayVersion,
                Font = new Font("Segoe UI", 20f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(28, 22)
            };
            var subtitle = new Label
            {
                Text = "Find it, prove it, fix it: PC diagnosis, stress tests and customer reports from Zalbefen Studios. Needs a RigCheck Pro licence key.",
                AutoSize = false,
                Size = new Size(560, 44),
                Location = new Point(31, 70)
            };
            var folderLabel = new Label
            {
                Text = "Install location",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(31, 120)
            };
            // Read-only, because the install location is fixed and only shown.
            var folderBox = new TextBox
            {
                Text = InstallDir,
                ReadOnly = true,
                Size = new Size(558, 28),
                Location = new Point(31, 143),
                BackColor = Color.WhiteSmoke,
                TabStop = false
            };

            var licence = new CheckBox
            {
                Text = "I agree to the RigCheck Pro licence terms",
                AutoSize = true,
                Location = new Point(32, 196)
            };
            var openLicence = new LinkLabel
            {
                Text = "View licence",
                AutoSize = true,
                Location = new Point(340, 198)
            };
            var openPrivacy = new LinkLabel
            {
                Text = "Privacy notice",
                AutoSize = true,
                Location = new Point(450, 198)
            };
            var desktop = new CheckBox
            {
                Text = "Create a desktop shortcut",
                Checked = true,
                AutoSize = true,
                Location = new Point(32, 230)
            };
            var launch = new CheckBox
            {
                Text = "Launch RigCheck Pro after installation",
                Checked = true,
                AutoSize = true,
                Location = new Point(32, 262)
            };

            var status = new Label
            {
                Text = "Ready to install.",
                AutoSize = false,
                Size = new Size(556, 24),
                Location = new Point(32, 300)
            };
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Size = new Size(556, 10),
                Location = new Point(32, 328)
            };

            var cancel = new ZalbefenSetupUi.ZalbefenButton(false)
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new Size(100, 34),
                Location = new Point(378, 352)
            };
            // Starts disabled; only the licence checkbox handler and the restore paths below
            // enable it.
            var install = new ZalbefenSetupUi.ZalbefenButton(true)
            {
                Text = "Install",
                Size = new Size(110, 34),
                Location = new Point(486, 352),
                Enabled = false
            };

            form.Controls.AddRange(new Control[] { title, subtitle, folderLabel, folderBox, licence, openLicence, openPrivacy, desktop, launch, status, progress, cancel, install });
            form.CancelButton = cancel;
            // The FormClosing handler still vetoes this while installing is set.
            cancel.Click += (_, _) => form.Close();
            form.AcceptButton = install;
            form.ResumeLayout(false);
            form.PerformLayout();
            // Shared by all the handlers below. While it is true, the window cannot be closed and
            // the licence handler keeps Install disabled.
            bool installing = false;
            licence.CheckedChanged += (_, _) => install.Enabled = licence.Checked && !installing;
            openLicence.LinkClicked += (_, _) => ShowEmbeddedText(form, "LICENCE.md", "RigCheck Pro Licence");
            openPrivacy.LinkClicked += (_, _) => ShowEmbeddedText(form, "PRIVACY.md", "RigCheck Pro Privacy Notice");
            // Blocks the title bar close button, Alt+F4 and Escape while files are being written.
            form.FormClosing += (_, e) => { if (installing) e.Cancel = true; };
            install.Click += async (_, _) =>
            {
                installing = true;
                install.Enabled = cancel.Enabled = licence.Enabled = desktop.Enabled = launch.Enabled = false;
                status.Text = "Checking for a running copy of RigCheck Pro...";
                // Progress values here are fixed milestones, not measured progress.
                progress.Value = 10;
                try
                {
                    // Checked on the UI thread so the confirmation box can be owned by the form.
                    // Declining throws OperationCanceledException so the restore path below is
                    // reused.
                    var running = Process.GetProcessesByName("RigCheckPro");
                    if (running.Length != 0 && MessageBox.Show(form,
                        "RigCheck Pro is currently running. Close it now and continue?",
                        ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        throw new OperationCanceledException();
                    status.Text = "Installing files...";
                    progress.Value = 30;
                    // Read now because controls may only be touched on the UI thread; the worker
                    // lambda captures the copied bool instead.
                    bool createDesktopShortcut = desktop.Checked;
                    // Closing and installing run on a worker thread so the dialog keeps painting.
                    // After the await, the code resumes on the UI thread and can update controls
                    // again.
                    await Task.Run(() => { CloseRunningRigCheck(); Install(createDesktopShortcut); });
                    progress.Value = 100;
                    status.Text = "RigCheck Pro " + DisplayVersion + " installed successfully.";
                    install.Text = "Installed";
                    // Cleared before the Close call below, otherwise the FormClosing handler would
                    // cancel it.
                    installing = false;
                    MessageBox.Show(form, "RigCheck Pro " + DisplayVersion + " has been installed successfully.",
                        ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The app is launched only after the success message box is dismissed.
                    if (launch.Checked)
                        LaunchAsCurrentUser(Path.Combine(InstallDir, "RigCheckPro.exe"));
                    form.Close();
                }
                catch (OperationCanceledException)
                {
                    // Restores every control that was disabled. Install is re-enabled only if the
                    // licence box is still ticked.
                    installing = false;
                    progress.Value = 0;
                    status.Text = "Close RigCheck Pro and try again.";
                    cancel.Enabled = licence.Enabled = desktop.Enabled = launch.Enabled = true;
                    install.Enabled = licence.Checked;
                }
                catch (Exception ex)
                {
                    // Same restore as above, plus a message box showing the exception message,
                    // such as the in-use error from ExtractResource.
                    installing = false;
                    progress.Value = 0;
                    status.Text = "Installation failed.";
                    cancel.Enabled = licence.Enabled = desktop.Enabled = launch.Enabled = true;
                    install.Enabled = licence.Checked;
                    MessageBox.Show(form, "RigCheck Pro could not be installed.\n\n" + ex.Message,
                        ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            return form;
        }

        /// <summary>Starts the installed app in the desktop user's session.</summary>
        private static void LaunchAsCurrentUser(string exePath)
        {
            // This installer stays elevated. Ask explorer.exe, which still runs
            // in the foreground desktop user's session, to start the app so it
            // does not inherit unnecessary administrator rights.
            try
            {
                // The path is quoted so a Program Files path with spaces reaches explorer.exe as
                // one argument. Failures go only to debug output, so a successful install is not
                // reported as failed.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + exePath + "\"") { UseShellExecute = false });
            }
            catch (Exception ex) { Debug.WriteLine("Non-elevated launch failed: " + ex.Message); }
        }

        /// <summary>
        /// Each matching process is first asked to close its main window and given 4 seconds, then
        /// killed and given another 4 seconds. Errors for one process are logged and the loop moves
        /// on, leaving any still-open file to ExtractResource's retries.
        /// </summary>
        private static void CloseRunningRigCheck()
        {
            foreach (var process in Process.GetProcessesByName("RigCheckPro"))
            {
                // Disposes each Process handle whether or not closing succeeds.
                using (process)
                    try
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(4000)) { process.Kill(); process.WaitForExit(4000); }
                    }
                    catch (Exception ex) { Debug.WriteLine("Could not close running RigCheck Pro: " + ex.Message); }
            }
        }

        /// <summary>
        /// The order matters: the folder must exist before extraction, the shortcuts point at the
        /// extracted exe, and the registry step runs last so EstimatedSize counts the extracted
        /// files. Any exception stops the later steps and propagates to the caller.
        /// </summary>
        private static void Install(bool desktopShortcut)
        {
            Directory.CreateDirectory(InstallDir);
            foreach (string file in AllPayloadFiles())
                ExtractResource(file, Path.Combine(InstallDir, file));
            CreateShortcuts(desktopShortcut);
            RegisterInstalledApp();
        }

        /// <summary>Every file embedded from the build payload folder.</summary>
        private static string[] AllPayloadFiles() =>
            Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Where(static name => name.StartsWith("payload.", StringComparison.OrdinalIgnoreCase))
                .Select(static name => name.Substring("payload.".Length))
                .Where(static name => name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                .ToArray();

        /// <summary>Finds a payload file by name, ignoring case.</summary>
        private static string FindResource(string fileName)
        {
            // Matches the whole name after the prefix, ignoring case, so "licence.md" finds
            // "payload.LICENCE.md". Returns null when nothing matches.
            string expected = "payload." + fileName;
            return Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .FirstOrDefault(name => name.Equals(expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Copies the resource to the destination name plus ".new", then swaps that file in place
        /// of the old one.
        /// </summary>
        private static void ExtractResource(string fileName, string destination)
        {
            string resourceName = FindResource(fileName) ?? throw new InvalidOperationException("Missing installer payload: " + fileName);
            // FileMode.Create below truncates any leftover .new file from an earlier run.
            string temp = destination + ".new";
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("Missing installer payload: " + fileName))
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                source.CopyTo(output);

            // A running previous copy can briefly keep its executable open and
            // Windows may still be scanning the fresh file. Retry transient
            // locks instead of treating them as a corrupt installation.
            for (int attempt = 1; ; attempt++)
            {
                // Makes up to 10 attempts with 500 ms pauses. Attempts 1 to 9 that hit IOException
                // or UnauthorizedAccessException sleep and retry, so the tenth failure comes after
                // about 4.5 seconds and ends in the in-use IOException. Other exception types are
                // not caught here.
                try
                {
                    // The old file is deleted first because File.Move throws when the destination
                    // already exists.
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(temp, destination);
                    break;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 10)
                {
                    Thread.Sleep(500);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Never leave the half-written replacement behind on failure.
                    try { File.Delete(temp); } catch (Exception cleanup) { Debug.WriteLine("Failed to remove temporary installer payload: " + cleanup.Message); }
                    // Wraps the last error so that the dialog shows a message naming the file.
                    throw new IOException(fileName + " is in use. Close RigCheck Pro and try again.", ex);
                }
            }
        }


        /// <summary>Creates Start Menu and optional desktop shortcuts through WScript.Shell.</summary>
        private static void CreateShortcuts(bool desktopShortcut)
        {
            // All-users Start Menu folder named after the publisher. CreateDirectory does nothing
            // when the folder already exists.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), Publisher);
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(InstallDir, "RigCheckPro.exe");
            string startShortcut = Path.Combine(folder, "RigCheck Pro.lnk");
            CreateShortcut(startShortcut, exe, exe, "Diagnose, stress-test and certify PCs");
            // The uninstaller shortcut borrows the main exe's icon.
            CreateShortcut(Path.Combine(folder, "Uninstall RigCheck Pro.lnk"),
                Path.Combine(InstallDir, "RigCheckPro-Uninstall.exe"), exe,
                "Remove RigCheck Pro from this PC");
            // When the box is unticked, a desktop shortcut left by an earlier install is removed.
            // Failing to remove it is only logged.
            string desktopShortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "RigCheck Pro.lnk");
            if (desktopShortcut)
                CreateShortcut(desktopShortcutPath, exe, exe, "Diagnose, stress-test and certify PCs");
            else if (File.Exists(desktopShortcutPath))
                try { File.Delete(desktopShortcutPath); } catch (Exception ex) { Debug.WriteLine("Could not remove old desktop shortcut: " + ex.Message); }
        }

        /// <summary>
        /// Creates one .lnk file through late-bound COM, and throws if the WScript.Shell ProgID is
        /// not registered. The finally block releases both COM objects even when Save fails.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string iconPath, string description)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("The Windows shortcut service is unavailable.");
            object shell = null;
            object link = null;
            try
            {
                shell = Activator.CreateInstance(shellType);
                link = ((dynamic)shell).CreateShortcut(shortcutPath);
                dynamic shortcut = link;
                shortcut.TargetPath = targetPath;
                shortcut.WorkingDirectory = InstallDir;
                // ",0" selects the first icon in the file.
                shortcut.IconLocation = iconPath + ",0";
                shortcut.Description = description;
                shortcut.Save();
            }
            finally
            {
                if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Writes or overwrites the installed apps entry under HKLM, which needs administrator
        /// rights. A null result from CreateSubKey is turned into an exception.
        /// </summary>
        private static void RegisterInstalledApp()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(RegPath, true) ??
                throw new InvalidOperationException("Could not create the Windows Installed Apps entry."))
            {
                string uninstallerPath = Path.Combine(InstallDir, "RigCheckPro-Uninstall.exe");
                key.SetValue("DisplayName", ProductName);
                key.SetValue("DisplayVersion", DisplayVersion);
                key.SetValue("Publisher", Publisher);
                key.SetValue("InstallLocation", InstallDir);
                key.SetValue("DisplayIcon", Path.Combine(InstallDir, "RigCheckPro.exe") + ",0");
                // Quoted so the path containing spaces stays one command. The quiet variant adds
                // --silent.
                key.SetValue("UninstallString", "\"" + uninstallerPath + "\"");
                key.SetValue("QuietUninstallString", "\"" + uninstallerPath + "\" --silent");
                key.SetValue("URLInfoAbout", Website);
                key.SetValue("HelpLink", Website);
                // Eight digits in year, month, day order, formatted with the invariant culture.
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                // Tells Windows that this entry has no Modify or Repair action.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("VersionMajor", AssemblyVersion.Major, RegistryValueKind.DWord);
                key.SetValue("VersionMinor", AssemblyVersion.Minor, RegistryValueKind.DWord);
                // Windows expects EstimatedSize in KB; clamp it to the DWORD range.
                long sizeBytes = Directory.EnumerateFiles(InstallDir).Sum(static file => new FileInfo(file).Length);
                // Only files directly in InstallDir are counted. For example, 5,242,880 bytes
                // gives 5120 KB, and anything under 1024 bytes gives 0, which is raised to 1.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Math.Max(1L, sizeBytes / 1024L)), RegistryValueKind.DWord);
            }
        }

        /// <summary>Shows an embedded licence, privacy notice or other UTF-8 text document.</summary>
        private static void ShowEmbeddedText(IWin32Window owner, string fileName, string title)
        {
            // A missing document is ignored rather than reported.
            string resourceName = FindResource(fileName);
            if (resourceName == null) return;

            string text;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
                text = reader.ReadToEnd();
            // These two steps turn mixed line endings into CRLF without doubling any: a CRLF b LF
            // c first becomes a LF b LF c, then a CRLF b CRLF c. The multiline TextBox needs CRLF
            // to break lines.
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

            using (var textForm = new Form())
            {
                textForm.SuspendLayout();
                textForm.AutoScaleDimensions = new SizeF(96f, 96f);
                textForm.AutoScaleMode = AutoScaleMode.Dpi;
                textForm.Text = title;
                textForm.StartPosition = FormStartPosition.CenterParent;
                textForm.ClientSize = new Size(680, 500);
                textForm.MinimizeBox = false;
                textForm.ShowInTaskbar = false;
                textForm.Font = new Font("Segoe UI", 9.5f);
                // The owner's icon, when there is one, else the setup's own.
                try { textForm.Icon = (owner as Form)?.Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                // Strips a leading byte order mark, removes leading # heading markers and the
                // whitespace after them on each line, then drops ** and backticks, so the Markdown
                // reads as plain text.
                var textBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    Text = System.Text.RegularExpressions.Regex.Replace(text.TrimStart('\uFEFF'), @"(?m)^#+\s*", "").Replace("**", "").Replace("`", ""),
                    BackColor = Color.White,
                    WordWrap = true
                };
                // Used as both the accept and the cancel button, so Enter and Escape both close
                // the dialog.
                var close = new ZalbefenSetupUi.ZalbefenButton(true)
                {
                    Text = "Close",
                    Dock = DockStyle.Bottom,
                    Height = 38,
                    DialogResult = DialogResult.OK
                };
                textForm.Controls.Add(textBox);
                textForm.Controls.Add(close);
                textForm.AcceptButton = close;
                textForm.CancelButton = close;
                // Moves the caret to the start once the form is shown, so the document opens at
                // its top with nothing selected.
                textForm.Shown += (_, _) => { textBox.SelectionStart = 0; textBox.SelectionLength = 0; textBox.ScrollToCaret(); };
                textForm.ResumeLayout(false);
                // Modal over the owner; the using block disposes the form once it closes.
                textForm.ShowDialog(owner);
            }
        }

    }
}
