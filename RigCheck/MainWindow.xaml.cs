using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace RigCheck;

/// <summary>
/// One entry per tool the services offer. The window only hands its inputs to the services and
/// writes their results out in full; every rule lives in the services, where it is tested.
/// </summary>
public partial class MainWindow : Window
{
    private const string NoLiveReading = "The live monitor has not taken a reading yet. Try again in a few seconds.";

    private readonly ProHistoryStore _history = new();
    private readonly ProCrashAnalyzer _crashAnalyzer = new();
    private readonly ProBenchmarkService _benchmarks = new();
    private readonly ProWindowsAuditService _audit = new();
    private readonly ProTechnicianService _technician = new();
    private readonly ProEvidenceAssistant _assistant = new();
    private readonly ProGamingSessionService _gaming = new();
    // One monitor for the whole session: its strikes build up across successive readings.
    private readonly ProAlertMonitor _alerts = new();
    private readonly LiveSensorReader _reader = new();
    private readonly LiveMetricTracker _tracker = new();
    private readonly ProSensorRecorder _recorder = new();
    /// <summary>
    /// A read that takes longer than this interval makes the next tick return early rather than
    /// queue.
    /// </summary>
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// The crash logs are read this often for alerts.
    /// </summary>
    private readonly DispatcherTimer _crashTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Created in the constructor and disposed in OnClosed.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _tray;

    // The last results, so one tool can build on another (Ask reads the last diagnosis and plan).
    private IReadOnlyList<SpecItem>? _specs;
    private DiagnosticSummary? _summary;
    private HealthSnapshot? _snapshot;
    private IReadOnlyList<CrashRecord>? _crashes;
    private RootCauseResult? _diagnosis;
    private UpgradePlan? _plan;
    private ProTestResult? _gamingResult;
    private LiveSensorSnapshot? _live;
    // Crashes from before this start are the Crash Detective's business, not an alert's.
    private DateTimeOffset _crashesCheckedAt = DateTimeOffset.Now;
    /// <summary>
    /// Non-null exactly while a tool runs; RunTool uses it to allow one tool at a time.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// _liveFailed limits logging to one entry per run of failing reads.
    /// </summary>
    private bool _reading, _liveFailed;

    public MainWindow()
    {
        InitializeComponent();
        // Falls back to the stock application icon when the process path is unknown or carries no
        // icon.
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application : System.Drawing.SystemIcons.Application,
            Text = AppIdentity.Name,
            Visible = true,
        };
        // NotifyIcon events are marshalled to the dispatcher because opening touches the window.
        _tray.DoubleClick += (_, _) => Dispatcher.Invoke(OpenFromTray);
        _tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(OpenFromTray);
        _liveTimer.Tick += async (_, _) => await ReadLiveAsync();
        _crashTimer.Tick += async (_, _) => await CheckCrashesAsync();
        // The tray start leaves the window out of the taskbar; once raised it belongs there again.
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) ShowInTaskbar = true; };
        // The first health scan runs once the window has loaded, whether or not it starts hidden.
        Loaded += async (_, _) =>
        {
            // The tray start lives in the tray icon alone; the monitor and alerts run all the same.
            if (StartHidden) Hide();
            _recorder.Start();
            _liveTimer.Start();
            _crashTimer.Start();
            await RunTool("Health", HealthAsync);
        };
    }

    public bool StartHidden { get; set; }

    /// <summary>
    /// Show comes first, since a hidden window is not activated.
    /// </summary>
    private void OpenFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }

    protected override void OnClosed(EventArgs e)
    {
        _liveTimer.Stop();
        _crashTimer.Stop();
        // Only signals the running tool. The source is disposed by RunTool's own finally.
        _running?.Cancel();
        // Without this the icon stays in the tray until the mouse passes over it.
        _tray.Visible = false;
        _tray.Dispose();
        base.OnClosed(e);
    }

    // ----- live monitor and alerts ---------------------------------------------------------------

    private async Task ReadLiveAsync()
    {
        // A slow read is not overlapped by the next tick.
        if (_reading) return;
        // Set and cleared only on the UI thread, so the flag needs no lock.
        _reading = true;
        try
        {
            // The read runs on the thread pool. Everything after the await runs back on the UI
            // thread and may touch controls.
            var snapshot = await Task.Run(_reader.Read);
            // Taken after the read, so the recorder and the alerts stamp the moment the snapshot
            // arrived.
            var now = DateTimeOffset.Now;
            _live = snapshot;
            // A good read ends the outage, so the next failure is logged again.
            _liveFailed = false;
            var cards = _tracker.Update(snapshot);
            _recorder.Record(snapshot, now);
            Chart.Show(_recorder.Samples);
            // The analyzer ignores snapshots while it is not recording.
            _gaming.Capture(snapshot);
            ShowAlerts(_alerts.Evaluate(snapshot, now, ProAlertMonitor.SystemDriveFreePercent()));
            LiveText.Text = string.Join(Environment.NewLine, cards.Select(c => $"{c.Label}: {c.DisplayValue}\n{c.RangeText}\n{c.Detail}\n"));
        }
        catch (Exception exception)
        {
            // Logged once per outage, not on every tick, so a reader that keeps failing cannot fill
            // the log.
            if (!_liveFailed) AppLogger.Error("Live monitor", exception);
            _liveFailed = true;
            LiveText.Text = "Live readings are unavailable: " + exception.Message;
        }
        finally { _reading = false; }
    }

    private async Task CheckCrashesAsync()
    {
        try
        {
            // Taken before the read, so a record written while the logs are read is not missed
            // next time.
            var now = DateTimeOffset.Now;
            // Refreshing _crashes here also hands Diagnose and Ask this read.
            var records = _crashes = await _crashAnalyzer.AnalyzeAsync();
            ShowAlerts(_alerts.EvaluateCrashes(records, _crashesCheckedAt, now));
            // Moved forward only after a successful check. A failed check leaves the start in
            // place, so the next check still covers the gap.
            _crashesCheckedAt = now;
        }
        catch (Exception exception) { AppLogger.Error("Crash check", exception); }
    }

    private void ShowAlerts(IReadOnlyList<ProAlert> alerts)
    {
        foreach (var alert in alerts)
        {
            // The newest alert goes on top.
            AlertsBox.Text = $"{DateTime.Now:t} [{alert.Level}] {alert.Title}\n{alert.Message}\n\n" + AlertsBox.Text;
            // While the window is out of sight the balloon is the only place the alert is seen.
            if (!IsVisible || WindowState == WindowState.Minimized)
                _tray.ShowBalloonTip(15000, alert.Title, alert.Message,
                    alert.Level == DiagnosticLevel.ActionRequired ? System.Windows.Forms.ToolTipIcon.Error : System.Windows.Forms.ToolTipIcon.Warning);
        }
    }

    // ----- running a tool ------------------------------------------------------------------------

    /// <summary>
    /// One tool at a time: the tools share the last scan and results, and the one Cancel button
    /// belongs to the tool that is running. Buttons must never crash silently, so a failure is
    /// logged and written into the window.
    /// </summary>
    private async Task RunTool(string name, Func<CancellationToken, Task<string>> tool)
    {
        // A second tool is refused, not queued.
        if (_running is not null)
        {
            StatusText.Text = $"Another tool is still running. Wait for it or press Cancel, then start {name} again.";
            return;
        }
        // Kept in a local so the finally disposes this tool's own source after _running is
        // cleared.
        var running = _running = new CancellationTokenSource();
        CancelButton.IsEnabled = true;
        Output.Text = StatusText.Text = name + " is running...";
        try
        {
            // The output is replaced only when the tool returns. On failure or cancel it holds
            // that message instead.
            Output.Text = name.ToUpperInvariant() + Environment.NewLine + Environment.NewLine + await tool(running.Token);
            StatusText.Text = $"{name} finished at {DateTime.Now:t}.";
        }
        catch (OperationCanceledException)
        {
            Output.Text = StatusText.Text = name + " was cancelled.";
        }
        catch (Exception exception)
        {
            AppLogger.Error(name, exception);
            StatusText.Text = name + " failed.";
            Output.Text = $"{name} failed: {exception.Message}\n\nThe details were written to the log in {Path.Combine(AppIdentity.LocalDataDirectory, "Logs")}.";
        }
        finally
        {
            // Cleared first, so a late press of Cancel finds no source.
            _running = null;
            running.Dispose();
            CancelButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Cancelling only signals the token; the tool stops where it next checks it.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _running?.Cancel();

    private async void Health_Click(object sender, RoutedEventArgs e) => await RunTool("Health", HealthAsync);
    private async void Details_Click(object sender, RoutedEventArgs e) => await RunTool("Technical details", DetailsAsync);
    private async void SupportReport_Click(object sender, RoutedEventArgs e) => await RunTool("Support report", SupportReportAsync);
    private async void Diagnose_Click(object sender, RoutedEventArgs e)
    {
        // Read on the UI thread before the tool starts, so later edits do not change the input of
        // the running tool.
        var problem = ProblemBox.Text.Trim();
        await RunTool("Diagnose a problem", ct => DiagnoseAsync(problem, ct));
    }
    private async void Ask_Click(object sender, RoutedEventArgs e)
    {
        var question = QuestionBox.Text.Trim();
        await RunTool("Ask", ct => AskAsync(question, ct));
    }
    private async void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        var workload = WorkloadBox.Text;
        await RunTool("Upgrade Intelligence", ct => UpgradeAsync(workload, ct));
    }
    private async void Benchmark_Click(object sender, RoutedEventArgs e) => await RunTool("Benchmark Suite", BenchmarkAsync);
    /// <summary>
    /// The token is ignored: stopping and analysing the recording runs to the end.
    /// </summary>
    private async void GamingStop_Click(object sender, RoutedEventArgs e) => await RunTool("Gaming Session Analyzer", _ => Task.FromResult(StopGaming()));
    private async void Crashes_Click(object sender, RoutedEventArgs e) => await RunTool("Crash Detective", CrashesAsync);
    private async void Audit_Click(object sender, RoutedEventArgs e) => await RunTool("Windows Performance Audit", AuditAsync);
    private async void Laptop_Click(object sender, RoutedEventArgs e) => await RunTool("Laptop Health", LaptopAsync);
    private async void Storage_Click(object sender, RoutedEventArgs e) => await RunTool("Storage Life", _ => Task.FromResult(StorageLife()));
    /// <summary>
    /// Without a live reading there are no fan or power sensors to analyse.
    /// </summary>
    private async void Power_Click(object sender, RoutedEventArgs e) =>
        await RunTool("Power Analysis", _ => Task.FromResult(_live is null ? NoLiveReading : ProHardwareInsights.FormatFansAndPower(FansAndPower())));
    private async void Timeline_Click(object sender, RoutedEventArgs e) => await RunTool("Health Timeline", TimelineAsync);
    private async void SetBaseline_Click(object sender, RoutedEventArgs e) => await RunTool("Health Timeline", SetBaselineAsync);
    private async void CompareBaseline_Click(object sender, RoutedEventArgs e) => await RunTool("Health Timeline", CompareBaselineAsync);
    private async void ClearBaseline_Click(object sender, RoutedEventArgs e) =>
        await RunTool("Health Timeline", async ct => { await _history.ClearBaselineAsync(ct); return "The baseline was cleared."; });
    private async void Changes_Click(object sender, RoutedEventArgs e) => await RunTool("Hardware Changes", ChangesAsync);

    private async void Technician_Click(object sender, RoutedEventArgs e)
    {
        var job = new TechnicianJob(JobBox.Text.Trim(), CustomerBox.Text.Trim(), TechnicianBox.Text.Trim(), NotesBox.Text.Trim(), DateTimeOffset.Now);
        var logo = LogoBox.Text.Trim();
        // An empty logo box means no logo (null), not an empty path.
        var shop = new ShopBranding(ShopNameBox.Text.Trim(), ShopContactBox.Text.Trim(), logo.Length == 0 ? null : logo);
        await RunTool("Technician report", ct => TechnicianAsync(job, shop, ct));
    }

    private void Logo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Choose the shop logo", Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog(this) == true) LogoBox.Text = dialog.FileName;
    }

    /// <summary>
    /// Not run through RunTool: starting a recording is instant and may go on while other tools
    /// run.
    /// </summary>
    private void GamingStart_Click(object sender, RoutedEventArgs e)
    {
        _gaming.Start();
        Output.Text = StatusText.Text = "Gaming Session Analyzer is recording. Play for at least a minute, then press Stop and analyse.";
    }

    // ----- the tools -----------------------------------------------------------------------------

    /// <summary>The last scan, or a new one when nothing has been scanned yet.</summary>
    private async Task<IReadOnlyList<SpecItem>> SpecsAsync(CancellationToken ct) => _specs ??= await SystemInfoService.ScanAsync(ct);

    /// <summary>
    /// Always scans again and replaces the shared scan, summary and snapshot, then adds the
    /// snapshot to the history.
    /// </summary>
    private async Task<string> HealthAsync(CancellationToken ct)
    {
        var specs = await SystemInfoService.ScanAsync(ct);
        var summary = DiagnosticEngine.Analyze(specs, _tracker.Cards);
        var snapshot = ProCommandLine.CreateSnapshot(summary, specs, DateTimeOffset.Now);
        (_specs, _summary, _snapshot) = (specs, summary, snapshot);
        await _history.SaveHealthSnapshotAsync(snapshot, ct);

        var b = new StringBuilder();
        b.AppendLine($"RigCheck Score: {summary.OverallScore}/100 - {summary.OverallStatus}");
        b.AppendLine(summary.OverallSummary).AppendLine().AppendLine("HEALTH CARDS");
        foreach (var card in summary.HealthCards) b.AppendLine($"• {card.Name}: {card.Status} ({card.Score}/100). {card.Summary}");
        b.AppendLine().AppendLine("ISSUES");
        if (summary.Issues.Count == 0) b.AppendLine("None found.");
        foreach (var issue in summary.Issues)
        {
            b.AppendLine($"[{issue.ActionPriority}] {issue.Title} ({issue.Confidence} confidence)");
            b.AppendLine(issue.WhatItMeans);
            b.AppendLine("Why it matters: " + issue.WhyItMatters);
            b.AppendLine("What to do: " + issue.RecommendedAction);
            b.AppendLine("Evidence: " + issue.Evidence);
            if (issue.TechnicalDetails.Length > 0) b.AppendLine("Technical details: " + issue.TechnicalDetails);
            b.AppendLine();
        }
        b.AppendLine("UPGRADE RECOMMENDATIONS");
        foreach (var upgrade in summary.UpgradeRecommendations)
        {
            b.AppendLine($"[{(upgrade.IsRecommended ? "Recommended" : "No need to buy")}] {upgrade.Title} ({upgrade.Confidence} confidence)");
            b.AppendLine(upgrade.Recommendation);
            b.AppendLine("Evidence: " + upgrade.Evidence);
            b.AppendLine("Expected benefit: " + upgrade.ExpectedBenefit).AppendLine();
        }
        return b.ToString();
    }

    private async Task<string> DetailsAsync(CancellationToken ct)
    {
        var b = new StringBuilder();
        foreach (var group in (await SpecsAsync(ct)).GroupBy(s => s.Category))
        {
            b.AppendLine(group.Key);
            foreach (var spec in group)
                b.AppendLine($"  {spec.Name}: {spec.Value}{(spec.Severity == SpecSeverity.Information ? "" : $" ({spec.Severity})")}");
            b.AppendLine();
        }
        return b.ToString();
    }

    private async Task<string> SupportReportAsync(CancellationToken ct)
    {
        // Without an earlier health run, one runs first to produce the summary and scan. Its text
        // is discarded.
        if (_summary is null || _specs is null) await HealthAsync(ct);
        var items = DiagnosticEngine.CreateSupportReportItems(_summary!, _specs!, _tracker.Cards);
        Directory.CreateDirectory(AppIdentity.DocumentsDirectory);
        var path = Path.Combine(AppIdentity.DocumentsDirectory, $"{AppIdentity.FilePrefix}-Support-Report-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
        // Serial numbers are left out: a support report is meant to be sent to someone else.
        await ReportExporter.ExportAsync(items, path, new ExportOptions(false, AppIdentity.Name + " Support Report"), ct);
        OpenPath(path);
        return "The support report was saved to " + path;
    }

    private async Task<string> DiagnoseAsync(string problem, CancellationToken ct)
    {
        var specs = await SpecsAsync(ct);
        // Crash records are read once, then reused until Crash Detective, the crash timer or a
        // technician report reads them again.
        _crashes ??= await _crashAnalyzer.AnalyzeAsync(ct);
        // Stored so Ask can answer from this diagnosis.
        var diagnosis = _diagnosis = ProAnalysisEngine.Diagnose(problem, specs, _tracker.Cards, _crashes);
        var b = new StringBuilder($"Problem: {diagnosis.Problem}\n");
        b.AppendLine($"Conclusion: {diagnosis.Conclusion} ({diagnosis.ConfidencePercent}% confidence)").AppendLine().AppendLine("FINDINGS");
        Append(b, diagnosis.Findings);
        b.AppendLine("SUGGESTED TESTS");
        foreach (var test in diagnosis.SuggestedTests) b.AppendLine("• " + test);
        return b.ToString();
    }

    private async Task<string> AskAsync(string question, CancellationToken ct)
    {
        var specs = await SpecsAsync(ct);
        _crashes ??= await _crashAnalyzer.AnalyzeAsync(ct);
        // The last diagnosis answers best; without one, the question itself is diagnosed.
        var diagnosis = _diagnosis ?? ProAnalysisEngine.Diagnose(question, specs, _tracker.Cards, _crashes);
        var extra = ProAnalysisEngine.AnalyzeConfiguration(specs, ProWindowsAuditService.GetActivePowerPlan())
            .Concat(FansAndPower().Findings).ToList();
        return $"Question: {question}\n\n" + _assistant.Answer(question, diagnosis, extra, _tracker.Cards, _plan);
    }

    private async Task<string> UpgradeAsync(string workload, CancellationToken ct)
    {
        var specs = await SpecsAsync(ct);
        // Stored so Ask can take the plan into account.
        var plan = _plan = ProAnalysisEngine.CreateUpgradePlan(workload, specs, _tracker.Cards);
        var b = new StringBuilder($"Workload: {plan.Workload}\n\n");
        foreach (var item in plan.Items)
            b.AppendLine($"{item.Priority}. {item.Component}: {item.Verdict}\n{item.Reason}\nExpected benefit: {item.ExpectedBenefit}\n");
        b.AppendLine("CONFIGURATION");
        Append(b, ProAnalysisEngine.AnalyzeConfiguration(specs, ProWindowsAuditService.GetActivePowerPlan()));
        return b.ToString();
    }

    /// <summary>Runs the benchmarks, compares them with this PC's history and adds them to it.</summary>
    private async Task<IReadOnlyList<BenchmarkResult>> RunBenchmarksAsync(CancellationToken ct)
    {
        // The history is loaded before the new results are saved, so this run is never compared
        // with itself.
        var results = await _benchmarks.RunAsync(ct);
        var compared = ProBenchmarkService.CompareToHistory(results, await _history.LoadBenchmarksAsync(ct));
        await _history.SaveBenchmarksAsync(results, ct);
        return compared;
    }

    private async Task<string> BenchmarkAsync(CancellationToken ct)
    {
        var results = await RunBenchmarksAsync(ct);
        var b = new StringBuilder();
        foreach (var r in results)
        {
            var range = r.ExpectedLow is { } low && r.ExpectedHigh is { } high ? $" (normal {low:0.##} to {high:0.##})" : "";
            b.AppendLine($"• {r.Name}: {r.Score:0.##} {r.Unit}{range}. {r.Verdict}");
        }
        return b.AppendLine().AppendLine("FIX CHECK").Append(FixCheck(ProFixCheck.FromBenchmarks(results))).ToString();
    }

    private string StopGaming()
    {
        // Null when no recording was started.
        if (_gaming.Stop() is not { } result) return "No session is being recorded. Press Start recording first.";
        _gamingResult = result;
        var b = new StringBuilder($"{result.Name}: {result.Status.Label()} after {result.Duration.TotalMinutes:0.#} minutes\n{result.Summary}\n\n");
        foreach (var (key, value) in result.Metrics) b.AppendLine($"• {key}: {value:0.#}");
        b.AppendLine().AppendLine("FINDINGS");
        Append(b, result.Findings);
        return b.AppendLine("FIX CHECK").Append(FixCheck(ProFixCheck.FromTest(result))).ToString();
    }

    /// <summary>
    /// The values stored by the last run against this run's, then this run's values stored for the
    /// next one.
    /// </summary>
    private static string FixCheck(IEnumerable<KeyValuePair<string, double>> values)
    {
        // Loaded before Record, so the comparison is against the previous run, not this one.
        var before = ProFixCheck.Load().ToDictionary(entry => entry.Key, entry => entry.Value);
        var after = new Dictionary<string, double>();
        // A repeated key keeps its last value.
        foreach (var (key, value) in values) after[key] = value;
        var lines = ProFixCheck.Compare(before, after);
        ProFixCheck.Record(after);
        var b = new StringBuilder();
        foreach (var line in lines) b.AppendLine("• " + line.Text);
        return b.AppendLine(ProFixCheck.Verdict(lines)).ToString();
    }

    private async Task<string> CrashesAsync(CancellationToken ct)
    {
        var records = _crashes = await _crashAnalyzer.AnalyzeAsync(ct);
        // The window is shown in whole days, with any part of a day dropped.
        var b = new StringBuilder($"{records.Count} record(s) in the last {(int)ProAnalysisEngine.CrashWindow.TotalDays} days.\n\n");
        foreach (var r in records)
            b.AppendLine($"{r.Timestamp.LocalDateTime:g} - {r.Summary}\nSource: {r.Source}, event {r.EventId}\n{r.Detail}\n");
        return b.ToString();
    }

    private async Task<string> AuditAsync(CancellationToken ct)
    {
        var b = new StringBuilder();
        Append(b, await _audit.AuditAsync(await SpecsAsync(ct), ct));
        b.AppendLine("DRIVERS");
        foreach (var d in await _audit.AnalyzeDriversAsync(ct))
            b.AppendLine($"• {d.Device}: {d.Driver} {d.Version} - {d.Status}\n  {d.Advice}");
        return b.ToString();
    }

    private async Task<string> LaptopAsync(CancellationToken ct)
    {
        var b = new StringBuilder();
        Append(b, await _audit.AnalyzeLaptopAsync(ct));
        return b.ToString();
    }

    private string StorageLife()
    {
        if (_live is null) return NoLiveReading;
        // A snapshot without the full sensor inventory counts as having no sensors.
        var drives = ProHardwareInsights.AnalyzeDrives(_live.AllSensors ?? []);
        if (drives.Count == 0) return "No drive wear or temperature readings were reported.";
        var b = new StringBuilder();
        foreach (var d in drives)
        {
            b.AppendLine($"[{d.Level}] {d.Drive}: {d.Summary}");
            foreach (var reading in d.Readings) b.AppendLine("  • " + reading);
            b.AppendLine();
        }
        return b.ToString();
    }

    /// <summary>
    /// Without a live cpu-temperature reading, 0 is passed.
    /// </summary>
    private FansAndPowerReport FansAndPower() => ProHardwareInsights.AnalyzeFansAndPower(_live?.AllSensors ?? [],
        _live?.Metrics.FirstOrDefault(m => m.Key == "cpu-temperature")?.Value ?? 0);

    private async Task<string> TimelineAsync(CancellationToken ct)
    {
        var b = new StringBuilder();
        // Newest first.
        foreach (var snapshot in (await _history.LoadHealthHistoryAsync(ct)).OrderByDescending(s => s.RecordedAt))
            b.AppendLine(SnapshotLine(snapshot));
        var baseline = await _history.LoadBaselineAsync(ct);
        return b.AppendLine().AppendLine(baseline is null ? "No baseline is set." : "Baseline: " + SnapshotLine(baseline)).ToString();
    }

    private async Task<string> SetBaselineAsync(CancellationToken ct)
    {
        // HealthAsync sets _snapshot, which makes the null-forgiving uses below hold.
        if (_snapshot is null) await HealthAsync(ct);
        await _history.SaveBaselineAsync(_snapshot!, ct);
        return "Baseline set: " + SnapshotLine(_snapshot!);
    }

    private async Task<string> CompareBaselineAsync(CancellationToken ct)
    {
        // Checked before any scan, so with no baseline no health run is started.
        if (await _history.LoadBaselineAsync(ct) is not { } baseline) return "No baseline is set. Press Set current as baseline first.";
        if (_snapshot is null) await HealthAsync(ct);
        var current = _snapshot!;
        var b = new StringBuilder($"Baseline {baseline.RecordedAt.LocalDateTime:g}, now {current.RecordedAt.LocalDateTime:g}\n\n");
        b.AppendLine($"Overall score: {baseline.OverallScore} -> {current.OverallScore}");
        // Only components in the current snapshot are listed. A component found only in the
        // baseline is not shown.
        foreach (var (name, score) in current.ComponentScores)
            b.AppendLine($"{name}: {(baseline.ComponentScores.TryGetValue(name, out var before) ? before.ToString() : "-")} -> {score}");
        foreach (var (name, value) in current.Metrics)
            b.AppendLine($"{name}: {(baseline.Metrics.TryGetValue(name, out var before) ? before.ToString("0.#") : "-")} -> {value:0.#}");
        b.AppendLine().AppendLine("HARDWARE SINCE THE BASELINE");
        var changes = ProHardwareChangeDetector.Compare(baseline.HardwareFingerprints, current.HardwareFingerprints);
        if (changes.Count == 0) b.AppendLine("No changes.");
        foreach (var c in changes) b.AppendLine($"{c.Category}: {c.PreviousValue ?? "-"} -> {c.CurrentValue}");
        return b.ToString();
    }

    private static string SnapshotLine(HealthSnapshot s) =>
        $"{s.RecordedAt.LocalDateTime:g}: {s.OverallScore}/100 ({string.Join(", ", s.ComponentScores.Select(c => $"{c.Key} {c.Value}"))})";

    private async Task<string> ChangesAsync(CancellationToken ct)
    {
        var current = ProHardwareChangeDetector.Fingerprint(await SpecsAsync(ct));
        var stored = await _history.LoadHardwareFingerprintAsync(ct);
        var changes = ProHardwareChangeDetector.Compare(stored, current);
        // Saved whatever the comparison found, so the next check compares against today's
        // hardware.
        await _history.SaveHardwareFingerprintAsync(current, ct);
        // With nothing stored every part would read as added, which is no change at all.
        if (stored.Count == 0) return "No earlier record of this PC's hardware was saved, so there is nothing to compare yet. It is saved now for the next check.";
        if (changes.Count == 0) return "No hardware changes since the last check.";
        var b = new StringBuilder();
        foreach (var c in changes) b.AppendLine($"{c.Category}\n  Before: {c.PreviousValue ?? "-"}\n  Now: {c.CurrentValue}\n  {c.Advice}\n");
        return b.ToString();
    }

    private async Task<string> TechnicianAsync(TechnicianJob job, ShopBranding shop, CancellationToken ct)
    {
        // Always scans again and replaces the shared scan, summary and crash list.
        var specs = _specs = await SystemInfoService.ScanAsync(ct);
        var summary = _summary = DiagnosticEngine.Analyze(specs, _tracker.Cards);
        var audit = await _audit.AuditAsync(specs, ct);
        var crashes = _crashes = await _crashAnalyzer.AnalyzeAsync(ct);
        var config = ProAnalysisEngine.AnalyzeConfiguration(specs, ProWindowsAuditService.GetActivePowerPlan());
        // The benchmarks run as part of the report and join the history like a Benchmark Suite
        // run.
        var benchmarks = await RunBenchmarksAsync(ct);
        // This session's test results: the gaming session's, when one was recorded.
        IReadOnlyList<ProTestResult> tests = _gamingResult is null ? [] : [_gamingResult];
        var verdict = ProTechnicianService.VerdictFor(tests, audit, config, crashes);
        var result = new TechnicianSuiteResult(job, verdict, summary.OverallScore, tests, audit, crashes, config, benchmarks, DateTimeOffset.Now);
        var folder = await _technician.ExportBundleAsync(result, specs, ct, shop);
        OpenPath(folder);
        return $"The report was saved to {folder}\n\n" + ProTechnicianService.BuildText(result);
    }

    // ----- writing results -----------------------------------------------------------------------

    private static void Append(StringBuilder b, IReadOnlyList<ProFinding> findings)
    {
        // An empty list still writes a line, so a section heading is never left bare.
        if (findings.Count == 0) b.AppendLine("None found.").AppendLine();
        foreach (var f in findings)
        {
            b.AppendLine($"[{f.PriorityText}] {f.Title} ({f.ConfidenceText})");
            b.AppendLine(f.Summary);
            b.AppendLine("Why it matters: " + f.WhyItMatters);
            b.AppendLine("What to do: " + f.RecommendedAction);
            foreach (var evidence in f.Evidence) b.AppendLine($"Evidence: {evidence.Source}: {evidence.Observation}");
            b.AppendLine();
        }
    }

    private static void Append(StringBuilder b, IReadOnlyList<AuditItem> items)
    {
        if (items.Count == 0) b.AppendLine("Nothing to report.").AppendLine();
        foreach (var item in items) b.AppendLine($"[{item.Level}] {item.Area}: {item.Status}\n{item.Detail}\nWhat to do: {item.Action}\n");
    }

    private static void OpenPath(string path)
    {
        // Shell execution opens the file or folder with its associated program. A failure is only
        // logged, because the file is already saved.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose(); }
        catch (Exception exception) { AppLogger.Error("Open " + Path.GetFileName(path), exception); }
    }
}
