using System.IO;
using System.Windows;
using PdfSharp.Fonts;
using System.Threading;
using System.Runtime.InteropServices;
using RigCheck.Licensing;

namespace RigCheck;

/// <summary>
/// Supplies installed Windows fonts to PDF export.
/// </summary>
internal sealed class AppFontResolver : IFontResolver
{
    private const string Regular = "RigCheck-Regular", Bold = "RigCheck-Bold", Italic = "RigCheck-Italic", BoldItalic = "RigCheck-BoldItalic";

    public byte[] GetFont(string faceName)
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // Each face tries Segoe UI, then Arial, then Calibri; unknown face names fall back to the
        // regular set.
        string[] names = faceName switch
        {
            Bold => ["segoeuib.ttf", "arialbd.ttf", "calibrib.ttf"],
            Italic => ["segoeuii.ttf", "ariali.ttf", "calibrii.ttf"],
            BoldItalic => ["segoeuiz.ttf", "arialbi.ttf", "calibriz.ttf"],
            _ => ["segoeui.ttf", "arial.ttf", "calibri.ttf"]
        };
        foreach (var name in names)
        {
            var path = Path.Combine(fonts, name);
            if (File.Exists(path)) return File.ReadAllBytes(path);
        }
        // Thrown only when none of the three candidates exists in the Windows fonts folder.
        throw new FileNotFoundException(
            $"{AppIdentity.Name} could not find a supported Windows font for PDF export. Repair the Segoe UI or Arial Windows fonts and try again.");
    }

    /// <summary>
    /// The family name is ignored: every family maps to one of four faces, so a report asking for
    /// any font gets the installed Windows font.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(GetFaceName(isBold, isItalic));

    private static string GetFaceName(bool isBold, bool isItalic) =>
        (isBold, isItalic) switch
        {
            (true, true) => BoldItalic,
            (true, false) => Bold,
            (false, true) => Italic,
            _ => Regular
        };
}

public partial class App : Application
{
    private const string InstanceId = AppIdentity.InstanceId;

    private Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    private RegisteredWaitHandle? _showWait;
    private bool _ownsInstanceMutex;

    private bool _errorDialogOpen;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public App()
    {
        // PDF export needs an explicit font resolver.
        GlobalFontSettings.FontResolver ??= new AppFontResolver();

        DispatcherUnhandledException += (_, args) =>
        {
            AppLogger.Fatal("Unhandled UI exception", args.Exception);
            // Marked handled so WPF does not end the process; the count below decides whether to
            // exit.
            args.Handled = true;
            var now = DateTime.UtcNow;
            // Errors older than one minute are dropped, so three within a minute close the app;
            // ones spread further apart only warn.
            _recentErrors.Enqueue(now);
            while (_recentErrors.Count > 0 && now - _recentErrors.Peek() > TimeSpan.FromMinutes(1))
                _recentErrors.Dequeue();
            // A second exception while the dialog is open is logged but not shown, which avoids a
            // stack of nested message boxes.
            if (_errorDialogOpen || IsExiting) return;
            _errorDialogOpen = true;
            try
            {
                if (_recentErrors.Count >= 3)
                {
                    MessageBox.Show(
                        $"{AppIdentity.Name} hit several unexpected errors and will close. Details were written to the log in {AppIdentity.LocalDataDirectory}\\Logs.",
                        AppIdentity.Name, MessageBoxButton.OK, MessageBoxImage.Error);
                    ExitNow(-1);
                    return;
                }
                MessageBox.Show(
                    $"Something went wrong in {AppIdentity.Name}. It will keep running; if anything looks wrong, close and reopen it." +
                    $"\n\nDetails were written to the log in {AppIdentity.LocalDataDirectory}\\Logs.",
                    AppIdentity.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { _errorDialogOpen = false; }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) AppLogger.Fatal("Unhandled background exception", exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLogger.Fatal("Unobserved task exception", args.Exception);
            // Marked observed so an unobserved task fault is only logged.
            args.SetObserved();
        };
        // Set during a Windows sign-out or shutdown so no error dialog appears while the session
        // ends.
        SessionEnding += (_, _) => IsExiting = true;
    }

    public static bool IsExiting { get; private set; }

    public static void ExitNow(int exitCode)
    {
        IsExiting = true;
        Current?.Shutdown(exitCode);
    }

    private readonly Queue<DateTime> _recentErrors = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        // A quick command is not a second copy of the app waiting behind a dialog.  It scans,
        // saves and exits, so it deliberately bypasses the GUI activation/tray lifecycle.
        if (ProCommandLine.IsCommand(e.Args))
        {
            // Set before the command runs so nothing it shows or closes ends the process early.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Runs on the thread pool and blocks here, so the command's awaits do not need the UI
            // dispatcher this thread would otherwise block.
            var exitCode = Task.Run(() => ProCommandLine.RunAsync(e.Args)).GetAwaiter().GetResult();
            Shutdown(exitCode);
            return;
        }

        bool isFirstInstance;
        try
        {
            _instanceMutex = new Mutex(true, InstanceId, out isFirstInstance);
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(
                $"{AppIdentity.Name} is already open.",
                AppIdentity.Name,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (!isFirstInstance)
        {
            try
            {
                // Lets the running copy bring its window to the front, which Windows would
                // otherwise refuse to a background process.
                AllowSetForegroundWindow(-1);
                // Signals the running copy to show itself; its wait below calls
                // BringMainWindowForward.
                using var activateRequest = EventWaitHandle.OpenExisting(InstanceId + ".Show");
                activateRequest.Set();
            }
            catch (Exception exception) when (exception is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
            {
                MessageBox.Show(
                    $"{AppIdentity.Name} is already open.",
                    AppIdentity.Name,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        _ownsInstanceMutex = true;
        // Auto-reset, so each signal from a later launch raises the window once.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceId + ".Show");
        _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
        {
            Dispatcher.BeginInvoke(BringMainWindowForward);
        }, null, Timeout.Infinite, false);
        base.OnStartup(e);

        var hidden = e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
        // The licence window may close before any main window exists; without this the process
        // would exit then.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;   // dialogs must not end the process

        // The first window a new person sees must be the licence screen, not a tool they might use.
        if (!LicenceGate.EnsureLicensed(hidden))
        {
            // A background start shows a sign-in notice in the tray; a deliberate launch closes outright.
            if (hidden) ShowSignInNotice();
            else { IsExiting = true; Shutdown(0); }
            return;
        }
        // Switched only after licensing succeeds, so closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;    // the app runs until the user closes it

        var main = new MainWindow();
        MainWindow = main;
        if (hidden)
        {
            main.StartHidden = true;
            // Minimized and out of the taskbar until a later launch's show request raises it.
            main.ShowActivated = false;  // --tray launches in background; SingleInstance still raises via Show
            main.ShowInTaskbar = false;
            main.WindowState = WindowState.Minimized;
        }
        main.Show();
        LicenceGate.StartBackgroundChecks(this);
    }

    /// <summary>
    /// A human-readable notice in place of the hidden main window when the tray start is refused.
    /// It is an ownerless tray icon with no window of its own: the person opens the full licence
    /// window from it, which is the same screen a deliberate launch would have shown.
    /// </summary>
    private void ShowSignInNotice()
    {
        var tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application : System.Drawing.SystemIcons.Application,
            Text = AppIdentity.Name,
            Visible = true,
        };
        // Without a click within 30 seconds the notice removes itself and the process exits.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

        void Open()
        {
            timer.Stop();
            tray.Visible = false;
            tray.Dispose();
            // The lock is released before starting the new process, so that launch becomes the
            // first instance and shows the licence window.
            ReleaseInstanceLock();
            try
            {
                if (Environment.ProcessPath is { } exe)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception exception) { AppLogger.Error("Open from sign-in notice", exception); }
            IsExiting = true;
            Shutdown(0);
        }

        // NotifyIcon events are marshalled to the dispatcher because Open touches the timer and
        // the application.
        tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(Open);
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(Open);
        timer.Tick += (_, _) => { timer.Stop(); tray.Visible = false; tray.Dispose(); IsExiting = true; Shutdown(0); };
        timer.Start();

        // A tray start that the licence refused would otherwise look like one that started normally.
        var detail = LicenceGate.LastStatus?.Message ?? "The licence needs attention.";
        // The balloon lasts 25 seconds, shorter than the 30-second timer, so it is gone before the
        // process exits.
        tray.ShowBalloonTip(
            25000,
            $"{AppIdentity.Name} is not watching this PC",
            detail + " Click here to open " + AppIdentity.Name + ".",
            System.Windows.Forms.ToolTipIcon.Warning);
    }

    private void ReleaseInstanceLock()
    {
        // The show-request wait is dropped first, then the instance lock. Both handles are closed
        // too: a named mutex or event lives on while any handle is open, and a fresh launch that
        // found them would take itself for a second copy and exit.
        _showWait?.Unregister(null);
        _showWait = null;
        _showEvent?.Dispose();
        _showEvent = null;
        if (_instanceMutex is not null && _ownsInstanceMutex)
        {
            // ReleaseMutex throws ApplicationException if this thread does not own it; that is
            // ignored.
            try { _instanceMutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            _ownsInstanceMutex = false;
        }
        _instanceMutex?.Dispose();
        _instanceMutex = null;
    }

    private void BringMainWindowForward()
    {
        if (MainWindow is not { } window) return;

        if (!window.IsVisible)
            window.Show();

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        // Toggling Topmost pushes the window above others when Activate alone does not bring it
        // forward.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _showWait?.Unregister(null);
        _showEvent?.Dispose();

        if (_instanceMutex is not null)
        {
            // Only the copy that created the mutex as owner releases it; a second copy only
            // disposes it.
            if (_ownsInstanceMutex)
            {
                try { _instanceMutex.ReleaseMutex(); }
                catch (ApplicationException) { }
            }

            _instanceMutex.Dispose();
        }

        base.OnExit(e);
    }
}
