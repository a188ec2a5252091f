/*
 * Immutable records that carry test, benchmark, health, hardware-change and crash data; they only
 * hold values, and the one computed member is the crash record's system-level flag.
 */
namespace RigCheck;

public sealed record ProTestResult(
    string Name,
    ProTestStatus Status,
    TimeSpan Duration,
    string Summary,
    IReadOnlyDictionary<string, double> Metrics,
    IReadOnlyList<ProFinding> Findings
);

/// <summary>
/// Either expected bound may be null, so readers must handle a missing low or high end.
/// </summary>
public sealed record BenchmarkResult(
    string Name,
    double Score,
    string Unit,
    double? ExpectedLow,
    double? ExpectedHigh,
    string Verdict,
    DateTimeOffset RecordedAt
);

public sealed record HealthSnapshot(
    DateTimeOffset RecordedAt,
    int OverallScore,
    IReadOnlyDictionary<string, int> ComponentScores,
    IReadOnlyDictionary<string, double> Metrics,
    IReadOnlyList<string> HardwareFingerprints
);

public sealed record HardwareChange(
    string Category,
    string? PreviousValue,
    string CurrentValue,
    string Advice
);

public sealed record CrashRecord(
    DateTimeOffset Timestamp,
    string Source,
    string EventId,
    CrashKind Kind,
    string Summary,
    string Detail
)
{
    /// <summary>
    /// True only for these four kinds; any other CrashKind yields false.
    /// </summary>
    public bool IsSystemLevel => Kind is CrashKind.UnexpectedShutdown
        or CrashKind.BugCheck
        or CrashKind.HardwareError
        or CrashKind.DisplayDriverReset;
}
