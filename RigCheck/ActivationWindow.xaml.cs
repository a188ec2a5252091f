/*
 * Runs the licence dialog: it shows the current status, takes a key to activate or move to this
 * PC, and closes with a true DialogResult once a check reports an active licence. Activate and Run
 * both lock the inputs through SetBusy, await a LicenceClient call and hand any returned status to
 * Done, which decides between closing and showing a message; exceptions are logged and shown as a
 * warning.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using RigCheck.Licensing;

namespace RigCheck;

public partial class ActivationWindow : Window
{
    private readonly LicenceClient _client;
    /// <summary>
    /// True while a licence call is in flight; Activate returns early when it is set, so repeated
    /// clicks cannot start a second call.
    /// </summary>
    private bool _busy;

    internal ActivationWindow(LicenceClient client, LicenceStatus status)
    {
        InitializeComponent();
        BuyLink.NavigateUri = new Uri($"https://rigcheck.example/Apps/rigcheckpro/?utm_source={AppIdentity.UtmSource}&utm_medium=app&utm_campaign=activate");
        FindKeyLink.NavigateUri = new Uri("https://rigcheck.example/Apps/rigcheckpro/find-key/");
        _client = client;
        // Prefills any saved key, and the next line puts the caret after it so typing continues
        // from the end.
        KeyBox.Text = client.SavedKey ?? string.Empty;
        KeyBox.CaretIndex = KeyBox.Text.Length;
        // Only ClockWrong, NotActivated and UpdatesEnded open in the warning colour; every other
        // state uses the normal colour.
        ShowStatus(status.Message, status.State is LicenceState.ClockWrong or LicenceState.NotActivated or LicenceState.UpdatesEnded);
        RenewButton.Visibility = status.State == LicenceState.UpdatesEnded ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) =>
        {
            // We opened because the licence needs attention. Does it really? Confirm first, so a
            // brief connection problem never looks like a problem with the licence.
            if (status.State is LicenceState.NeedsConnection)
                await Run(() => _client.RefreshAsync(), "Connecting to confirm the licence...");
        };
    }

    internal bool Licensed { get; private set; }

    private void ShowStatus(string message, bool warning = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(warning ? Color.FromRgb(180, 83, 9) : Color.FromRgb(15, 23, 42));
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ActivateButton.IsEnabled = MoveButton.IsEnabled = RenewButton.IsEnabled = KeyBox.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    /// <summary>
    /// Runs a status-returning call, such as the Loaded refresh, with the inputs locked; it does
    /// not check _busy itself.
    /// </summary>
    private async Task Run(Func<Task<LicenceStatus>> action, string working)
    {
        SetBusy(true);
        ShowStatus(working);
        try
        {
            var status = await action();
            Done(status, status.Message);
        }
        catch (Exception exception)
        {
            AppLogger.Error("Licence check", exception);
            ShowStatus("Could not reach the Zalbefen licence server. Check this PC is online, then press Activate.", true);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// An active status sets Licensed and DialogResult, which closes the dialog; otherwise the
    /// message stays in the warning colour for every state except NotActivated.
    /// </summary>
    private void Done(LicenceStatus status, string message)
    {
        RenewButton.Visibility = status.State == LicenceState.UpdatesEnded ? Visibility.Visible : Visibility.Collapsed;
        if (status.IsActive)
        {
            Licensed = true;
            DialogResult = true;
            return;
        }
        ShowStatus(message, status.State != LicenceState.NotActivated);
    }

    private async Task Activate(bool move)
    {
        if (_busy) return;
        SetBusy(true);
        ShowStatus(move ? "Moving the licence to this PC..." : "Activating...");
        try
        {
            var result = await _client.ActivateAsync(KeyBox.Text, move);
            // Move is offered only when the key is reported InUse; a result without a status just
            // shows its message, in the warning colour unless it is the InUse case.
            MoveButton.Visibility = result.Kind == ActivationKind.InUse ? Visibility.Visible : Visibility.Collapsed;
            if (result.Status is { } status) Done(status, result.Message);
            else ShowStatus(result.Message, result.Kind != ActivationKind.InUse);
        }
        catch (Exception exception)
        {
            AppLogger.Error("Activation", exception);
            ShowStatus("Something went wrong while activating. Please try again, or contact support@rigcheck.example.", true);
        }
        finally { SetBusy(false); }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e) => await Activate(move: false);
    private async void Move_Click(object sender, RoutedEventArgs e) => await Activate(move: true);
    private void Renew_Click(object sender, RoutedEventArgs e) => Open(LicenceClient.RenewUrl(KeyBox.Text.Trim()));
    private void Quit_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    /// <summary>
    /// Any edit hides Move again, so moving only applies to the key that was just reported in use.
    /// </summary>
    private void KeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => MoveButton.Visibility = Visibility.Collapsed;

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        // Marks the request handled once the link has been opened here, so it does not route
        // further.
        e.Handled = true;
    }

    internal static void Open(string url) => SafeLinks.Open(url);
}
