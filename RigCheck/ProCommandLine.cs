using RigCheck.Licensing;

namespace RigCheck;

/// <summary>
/// The quick command, <c>RigCheckPro.exe --scan</c>: it scans, saves the health snapshot and exits
/// with no window. Exit codes: 0 saved, 1 failed (see the log), 2 not licensed.
/// </summary>
internal static class ProCommandLine
{
    // Measured rows the snapshot keeps as numbers, by category and the end of the row's name.
    private static readonly (string Category, string Suffix)[] MeasuredRows =
    [
        ("Memory", "Memory Use at Scan"), ("Drives", "Free Space"),
        ("Storage Health", "Estimated Life Remaining"), ("Storage Health", "Temperature"),
    ];

    public static bool IsCommand(string[] args) => args.Contains("--scan", StringComparer.OrdinalIgnoreCase);

    public static Task<int> RunAsync(string[] args) => RunAsync(new LicenceClient(), new ProHistoryStore());

    internal static async Task<int> RunAsync(LicenceClient licence, ProHistoryStore store)
    {
        try
        {
            // The same rules as the gate, with no window to ask for a key.
            var status = await LicenceGate.CheckAsync(licence);
            if (!status.IsActive)
            {
                AppLogger.Warning("Quick scan", $"Not run ({status.State}): {status.Message}");
                return 2;
            }

            var specs = await SystemInfoService.ScanAsync();
            var snapshot = CreateSnapshot(DiagnosticEngine.Analyze(specs), specs, DateTimeOffset.Now);
            await store.SaveHealthSnapshotAsync(snapshot);
            await store.SaveHardwareFingerprintAsync(snapshot.HardwareFingerprints);
            return 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Quick scan", ex);
            return 1;
        }
    }

    /// <summary>The snapshot a scan saves, built here for the quick command and the main window alike.</summary>
    public static HealthSnapshot CreateSnapshot(DiagnosticSummary summary, IReadOnlyList<SpecItem> specs, DateTimeOffset recordedAt)
    {
        // Keyed by row name ("C: Free Space"), the first number of each value; a repeated name keeps its first row.
        var metrics = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in specs.Where(s => MeasuredRows.Any(m => s.Category.Equals(m.Category, StringComparison.OrdinalIgnoreCase) && s.Name.EndsWith(m.Suffix, StringComparison.OrdinalIgnoreCase))))
        {
            if (DiagnosticEngine.TryReadNumber(spec.Value, out var value)) metrics.TryAdd(spec.Name, value);
        }
        return new HealthSnapshot(recordedAt, summary.OverallScore,
            summary.HealthCards.ToDictionary(card => card.Name, card => card.Score),
            metrics, ProHardwareChangeDetector.Fingerprint(specs));
    }
}
