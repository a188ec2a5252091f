using System.IO;

namespace RigCheck;

/// <summary>
/// An alert worth interrupting for. These are produced and checked entirely on this machine and
/// persist nowhere.
/// </summary>
/// <param name="Key">Stable identity ("cpu-hot", "crash"...) so the same condition is not raised twice in a row.</param>
public sealed record ProAlert(string Key, string Title, string Message, DiagnosticLevel Level);

/// <summary>
/// Watches the things RigCheck already reads and raises an alert only when one comes out of its range.
/// Most checks need more than one reading -- a fan spinning up for a second should not wake anyone --
/// and once an alert is raised the same one is held back for a while.
/// </summary>
public sealed class ProAlertMonitor
{
    // Quiet time before the same alert may come back.
    internal static readonly TimeSpan SensorQuiet = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan SlowQuiet = TimeSpan.FromHours(24);

    /// <summary>
    /// Keys are shared by Evaluate and EvaluateCrashes. A drive key or a sensor key must never
    /// equal "crash".
    /// </summary>
    private readonly Dictionary<string, int> _strikes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastShown = new(StringComparer.Ordinal);

    /// <summary>Read the snapshot and return whatever is newly worth an alert.</summary>
    /// <remarks>
    /// A strike builds up across successive checks, so the same monitor has to be asked again on each
    /// reading for a condition to be raised.
    /// </remarks>
    public IReadOnlyList<ProAlert> Evaluate(
        LiveSensorSnapshot snapshot, DateTimeOffset now, double? systemDriveFreePercent = null)
    {
        var alerts = new List<ProAlert>();

        // A missing or non-finite reading counts as absent.
        static double? Degrees(LiveSensorSnapshot values, string key)
        {
            // The first metric with an exact ordinal key match is used, and later duplicates are
            // ignored.
            var value = values.Metrics.FirstOrDefault(m => m.Key == key)?.Value;
            return value is { } reading && double.IsFinite(reading) ? reading : null;
        }

        // An absent reading becomes -1, so every threshold below compares false and that key's
        // strikes reset rather than carry over.
        double cpuTemp = Degrees(snapshot, "cpu-temperature") ?? -1;
        double gpuTemp = Degrees(snapshot, "gpu-temperature") ?? -1;
        double driveTemp = Degrees(snapshot, "drive-temperature") ?? -1;

        // -- Temperature -------------------------------------------------
        Strike(alerts, key: "cpu-hot", bad: cpuTemp >= ProAnalysisEngine.CpuLimit,
            "CPU is at its temperature limit",
            $"The CPU has been at {cpuTemp:0} °C for a while and is slowing itself down. If this happens in everyday use, check the cooler and fans.",
            DiagnosticLevel.Attention, SensorQuiet, needed: 3);

        Strike(alerts, key: "gpu-hot", bad: gpuTemp >= ProAnalysisEngine.GpuLimit,
            "Graphics card is overheating", $"The graphics card is at {gpuTemp:0} °C. Check its fans and the case airflow.",
            DiagnosticLevel.ActionRequired, SensorQuiet, needed: 2);

        Strike(alerts, key: "drive-hot", bad: driveTemp >= ProAnalysisEngine.DriveHot,
            "A drive is running hot",
            $"A drive is at {driveTemp:0} °C and may slow down to protect itself. Improve airflow around it.",
            DiagnosticLevel.Attention, SensorQuiet, needed: 2);

        // -- Fans --------------------------------------------------------
        // The same rule the fan analysis uses, with the readings already on this snapshot, so the
        // watcher and the analysis cannot disagree about whether this is an issue.
        var fans = ProHardwareInsights.AnalyzeFansAndPower(snapshot.AllSensors, cpuTemp);
        var stoppedFan = fans.Findings.FirstOrDefault(f => f.Kind == ProFindingKind.Thermal);
        // A liquid cooler can report no fan speed, so the message says this can be normal.
        Strike(alerts, key: "fan-stopped", bad: stoppedFan is not null && cpuTemp >= 80,
            stoppedFan?.Title ?? string.Empty, (stoppedFan?.Summary ?? string.Empty) + " With a liquid cooler this can be normal.",
            DiagnosticLevel.Attention, SensorQuiet, needed: 3);

        // -- Drives ------------------------------------------------------
        foreach (var drive in ProHardwareInsights.AnalyzeDrives(snapshot.AllSensors)
                     .Where(d => d.Level == DiagnosticLevel.ActionRequired))
        {
            // Each drive gets its own key, so drives keep separate strikes and quiet times. With
            // needed 1, the first check that reports the drive raises it, then at most once per 24
            // hours.
            Strike(alerts, key: "drive-health:" + drive.Drive, bad: true, drive.Drive + " may fail soon",
                drive.Readings.FirstOrDefault() ?? "Back up your files now.",
                DiagnosticLevel.ActionRequired, SlowQuiet, needed: 1);
        }

        // -- Disk --------------------------------------------------------
        if (systemDriveFreePercent is { } free)
        {
            // Exactly 5% free still counts as low.
            Strike(alerts, key: "low-space", bad: free <= 5,
                "Windows drive is almost full",
                $"Only {free:0.#}% of the Windows drive is free. Windows updates and apps can fail. Free up space.",
                DiagnosticLevel.Attention, SlowQuiet, needed: 1);
        }

        return alerts;

        void Strike(List<ProAlert> alerts, string key, bool bad, string title, string message,
            DiagnosticLevel level, TimeSpan quiet, int needed = 2)
        {
            // A single reading back in range clears the count, so the strikes needed must come
            // from consecutive checks.
            if (!bad)
            {
                _strikes[key] = 0;
                return;
            }

            // Strikes keep growing while an alert is held back. Once the quiet time passes, the
            // next bad reading raises it at once. With needed 3 and 30 minutes, bad readings at
            // checks 1–3 raise it at check 3. If readings stay bad, the first check 30 minutes
            // after that raises it again.
            _strikes[key] = _strikes.GetValueOrDefault(key) + 1;
            if (_strikes[key] < needed) return;
            if (_lastShown.TryGetValue(key, out var last) && now - last < quiet) return;

            // Quiet time runs from when the alert was last shown, not from when the condition
            // began.
            _lastShown[key] = now;
            alerts.Add(new ProAlert(key, title, message, level));
        }
    }

    /// <summary>Turn crashes seen since the last check into one alert.</summary>
    /// <remarks>
    /// Several crashes in one sitting are one event, not several. <paramref name="since"/> is the time
    /// of the previous check, so only records newer than it are considered.
    /// </remarks>
    public IReadOnlyList<ProAlert> EvaluateCrashes(IEnumerable<CrashRecord> records, DateTimeOffset since, DateTimeOffset now)
    {
        var recent = records.Where(r => r.Timestamp > since &&
            r.Kind is CrashKind.BugCheck or CrashKind.HardwareError).ToList();

        // With no qualifying records, the crash quiet hour is neither started nor extended.
        if (recent.Count == 0) return Array.Empty<ProAlert>();

        // One alert per hour at most, however many records the event wrote.
        if (_lastShown.TryGetValue("crash", out var lastCrash) && now - lastCrash < TimeSpan.FromHours(1))
            return Array.Empty<ProAlert>();

        // Crashes that fall inside the quiet hour are dropped here, not saved for a later alert.
        _lastShown["crash"] = now;

        // Title and message describe only the newest qualifying record, whatever the others were.
        var newest = recent.OrderByDescending(r => r.Timestamp).First();
        var title = newest.Kind == CrashKind.BugCheck ? "Windows had a blue-screen crash" : "Windows logged a hardware error";
        return [new ProAlert("crash", title, $"{newest.Summary} at {newest.Timestamp.LocalDateTime:t}. Open RigCheck Pro > Crash Detective for details.", DiagnosticLevel.ActionRequired)];
    }

    /// <summary>Free space on the system drive as a percentage, or null when it cannot be read.</summary>
    public static double? SystemDriveFreePercent()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (root is null) return null;
            var drive = new DriveInfo(root);
            // The TotalSize guard avoids dividing by zero. For example, 50 GB free of 500 GB gives
            // 10.
            return drive.TotalSize <= 0 ? null : drive.AvailableFreeSpace * 100d / drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A drive that is not ready, or one that cannot be read.
            return null;
        }
    }
}
