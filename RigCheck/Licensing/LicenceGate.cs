using System.Windows.Threading;

namespace RigCheck.Licensing;

internal static class LicenceGate
{
    /// <summary>
    /// Leases last fourteen days, so a check every few hours notices a revoked or moved licence
    /// within the day without troubling the server.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    public static LicenceStatus? LastStatus { get; private set; }

    /// <summary>The stored status, refreshed once when it needs the server; sets LastStatus.</summary>
    public static async Task<LicenceStatus> CheckAsync(LicenceClient client)
    {
        var status = client.StoredStatus();
        if (status.State == LicenceState.NeedsConnection)
        {
            // Offline, the stored status stands: the window or the command says the server is needed.
            try { status = await client.RefreshAsync(); }
            catch (Exception exception) when (LicenceClient.IsUnreachable(exception)) { AppLogger.Error("Licence check", exception); }
        }
        return LastStatus = status;
    }

    public static bool EnsureLicensed(bool hidden)
    {
        var client = new LicenceClient();
        // Run off the UI thread and waited for, since no window exists yet to keep responsive.
        var status = Task.Run(() => CheckAsync(client)).GetAwaiter().GetResult();
        if (status.IsActive) return true;
        if (hidden) return false;
        return Ask(client, status);
    }

    public static void StartBackgroundChecks(App app)
    {
        var client = new LicenceClient();
        var timer = new DispatcherTimer(DispatcherPriority.Background, app.Dispatcher) { Interval = CheckInterval };
        timer.Tick += async (_, _) =>
        {
            LicenceStatus status;
            try { status = await client.RefreshAsync(); }
            catch (Exception exception) when (LicenceClient.IsUnreachable(exception))
            {
                AppLogger.Error("Background licence check", exception);
                return;
            }
            LastStatus = status;
            if (status.IsActive) return;
            // Stopped while the window is open, so a second tick cannot open another one.
            timer.Stop();
            if (!Ask(client, status)) { App.ExitNow(0); return; }
            timer.Start();
        };
        timer.Start();
    }

    private static bool Ask(LicenceClient client, LicenceStatus status)
    {
        var window = new ActivationWindow(client, status);
        window.ShowDialog();
        LastStatus = client.StoredStatus();
        return window.Licensed;
    }
}
