using System.Text.Json;

namespace RigCheck;

/// <summary>One compared measurement: its value before and after, a readable line and whether it improved.</summary>
public sealed record ProofLine(string Measure, double Before, double After, string Text, int Direction);

/// <summary>
/// Re-runs the local suite after a change and shows what actually improved, so the customer (or the
/// technician) can see whether the fix they tried made the PC faster, cooler or less error-prone.
/// </summary>
public static class ProFixCheck
{
    /// <summary>Prefixes that keep test measurements and benchmark scores apart.</summary>
    public const string TestPrefix = "Test: ";
    public const string BenchmarkPrefix = "Benchmark: ";

    /// <summary>Temperatures jitter a few degrees between short tests; anything inside this is "no real change".</summary>
    private const double TemperatureNoise = 2.0;
    /// <summary>Benchmark scores are stable, so only a clear difference counts as faster or slower.</summary>
    private const double BenchmarkNoise = 0.05;

    public static IEnumerable<KeyValuePair<string, double>> FromTest(ProTestResult test)
    {
        // Skipped or zero-length runs give no measurements, so they never overwrite a stored
        // earlier value.
        if (test.Status is ProTestStatus.NotRun or ProTestStatus.Cancelled || test.Duration <= TimeSpan.Zero) return [];
        return test.Metrics
            .Where(m => double.IsFinite(m.Value) && (IsTemperature(m.Key) || IsErrorCount(m.Key)))
            .Where(m => !test.Name.Contains("CPU", StringComparison.Ordinal) || !m.Key.Contains("GPU", StringComparison.Ordinal))
            .Select(m => new KeyValuePair<string, double>(TestPrefix + test.Name + ": " + m.Key, m.Value));
    }

    public static IEnumerable<KeyValuePair<string, double>> FromBenchmarks(IEnumerable<BenchmarkResult> results)
        => results
            .Where(b => b.Score > 0 && double.IsFinite(b.Score))
            .Select(b => new KeyValuePair<string, double>(BenchmarkPrefix + b.Name + " (" + b.Unit + ")", b.Score));

    /// <summary>
    /// What changed, in human terms. Direction is positive for an improvement, negative for a
    /// regression and zero when the change is within noise.
    /// </summary>
    public static IReadOnlyList<ProofLine> Compare(IReadOnlyDictionary<string, double> before, IReadOnlyDictionary<string, double> after)
    {
        var lines = new List<ProofLine>();
        // Only keys present in both sets are compared; measurements that appear on just one side
        // are silently left out.
        foreach (var key in before.Keys.Where(k => k.StartsWith(TestPrefix, StringComparison.Ordinal) || k.StartsWith(BenchmarkPrefix, StringComparison.Ordinal)))
        {
            if (!after.TryGetValue(key, out var afterValue) || !before.TryGetValue(key, out var beforeValue)) continue;
            // Strip the prefix so it's readable, but keep enough to tell measurements apart.
            var label = key.StartsWith(TestPrefix, StringComparison.Ordinal) ? key[TestPrefix.Length..] : key[BenchmarkPrefix.Length..];

            int direction;
            string text;
            if (key.StartsWith(BenchmarkPrefix, StringComparison.Ordinal))
            {
                // Relative change: 200 → 220 gives +0.10, i.e. +10%, beyond the 5% noise band and
                // so "faster".
                double delta = beforeValue > 0 ? (afterValue - beforeValue) / beforeValue : 0; // higher score is faster
                direction = Math.Abs(delta) < BenchmarkNoise ? 0 : (delta > 0 ? 1 : -1);
                text = $"{label}: {Fmt(beforeValue)} → {Fmt(afterValue)} ({delta * 100:+0;-0;0}%{(direction == 0 ? ", no real change" : direction > 0 ? ", faster" : ", slower")})";
            }
            else if (IsTemperature(key))
            {
                double delta = afterValue - beforeValue; // lower is cooler
                // Sign is flipped, since a drop in temperature is the improvement: 80 → 74 gives
                // -6, which reads "6 °C cooler".
                direction = Math.Abs(delta) < TemperatureNoise ? 0 : (delta < 0 ? 1 : -1);
                text = $"{label}: {beforeValue:0} → {afterValue:0} °C ({(direction == 0 ? "no real change" : direction > 0 ? $"{-delta:0} °C cooler" : $"{delta:0} °C hotter")})";
            }
            else
            {
                // Error counts have no noise band; any difference of one counts.
                direction = afterValue < beforeValue ? 1 : (afterValue > beforeValue ? -1 : 0); // fewer errors is better
                text = $"{label}: {beforeValue:N0} → {afterValue:N0}{(direction > 0 ? " (fewer errors)" : direction < 0 ? " (more errors)" : string.Empty)}";
            }

            lines.Add(new ProofLine(label, beforeValue, afterValue, text, direction));
        }
        // Lines that changed come first, then the unchanged ones, each group sorted by name.
        return lines.OrderBy(l => l.Direction == 0 ? 1 : 0).ThenBy(l => l.Measure, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string Verdict(IReadOnlyList<ProofLine> lines)
    {
        if (lines.Count == 0)
            return "No test results to compare yet. Run the same tests (CPU Stress Test, GPU Test, Benchmarks) before and after the fix.";
        int improved = lines.Count(l => l.Direction > 0), worse = lines.Count(l => l.Direction < 0);
        // Order matters: all-worse and all-better are checked before the mixed case; the last
        // branch is reached only when every line is within noise.
        return worse > 0 && improved == 0 ? $"Worse after the change: {worse} of {lines.Count} measurements got worse."
            : improved > 0 && worse == 0 ? $"The fix worked: {improved} of {lines.Count} measurements improved and none got worse."
            : worse > 0 ? $"Mixed result: {improved} improved, {worse} got worse."
            : "No real change in the tested measurements.";
    }

    // ----- persistence -------------------------------------------------------------------------

    private static readonly object Gate = new();

    public sealed record ProofEntry(string Key, double Value, DateTimeOffset At);

    public static string StorePath => Path.Combine(AppIdentity.LocalDataDirectory, "latest-results.json");

    /// <summary>Remembers the latest value of each measurement so the next run can be compared against it.</summary>
    public static void Record(IEnumerable<KeyValuePair<string, double>> values, string? path = null, DateTimeOffset? at = null)
    {
        var entries = values.ToList();
        if (entries.Count == 0) return;
        // Load takes the same lock; .NET locks are reentrant so the nested call is allowed and the
        // read-modify-write stays atomic.
        lock (Gate)
        {
            path ??= StorePath;
            // Existing entries are merged so measurements not in this run keep their last value.
            var latest = Load(path).ToDictionary(e => e.Key, StringComparer.Ordinal);
            foreach (var (key, value) in entries) latest[key] = new ProofEntry(key, value, at ?? DateTimeOffset.Now);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writes to a temporary file then moves it over the target, so an interrupted save
                // never leaves a half-written store.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(latest.Values.ToList()));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLogger.Error("Save latest results", ex); }
        }
    }

    public static IReadOnlyList<ProofEntry> Load(string? path = null)
    {
        lock (Gate)
        {
            try
            {
                path ??= StorePath;
                // A missing, unreadable or corrupt file yields an empty list, so the next
                // comparison simply has nothing to match.
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<List<ProofEntry>>(File.ReadAllText(path)) ?? []
                    : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                AppLogger.Error("Load latest results", ex);
                return [];
            }
        }
    }

    /// <summary>
    /// Temperatures are recognised only by the degree sign in the key, so a metric key must include
    /// "°C" to be compared as one.
    /// </summary>
    private static bool IsTemperature(string key) => key.Contains("°C", StringComparison.Ordinal);

    private static bool IsErrorCount(string key) =>
        key.Contains("error", StringComparison.OrdinalIgnoreCase) || key.Contains("wrong", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Small values keep one decimal (12.3) and larger ones none (1,234), using the current
    /// culture's separators.
    /// </summary>
    private static string Fmt(double v) => v < 100 ? v.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) : v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
