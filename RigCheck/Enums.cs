/*
 * Enumerations for classifying crashes, diagnostics, findings, test runs and spec checks; each
 * member has an explicit value, so numbers already stored or compared stay the same if members are
 * reordered.
 */
namespace RigCheck;

public enum CrashKind
{
    UnexpectedShutdown = 0,
    BugCheck = 1,
    HardwareError = 2,
    CorrectedHardwareError = 3,
    DisplayDriverReset = 4,
    AppCrash = 5,
    AppHang = 6,
}

public enum DiagnosticConfidence
{
    Low = 0,
    Medium = 1,
    High = 2,
}

public enum DiagnosticLevel
{
    Healthy = 0,
    Information = 1,
    Attention = 2,
    ActionRequired = 3,
}

public enum ProFindingKind
{
    Information = 0,
    Performance = 1,
    Stability = 2,
    Thermal = 3,
    Storage = 4,
    Driver = 5,
    Crash = 6,
    Configuration = 7,
    Network = 8,
    Power = 9,
    Battery = 10,
    Noise = 11,
    Upgrade = 12,
}

public enum ProTestStatus
{
    /// <summary>
    /// Zero, so a default or uninitialised status reads as NotRun.
    /// </summary>
    NotRun = 0,
    Running = 1,
    Passed = 2,
    Warning = 3,
    Failed = 4,
    Cancelled = 5,
}

public enum SpecSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2,
}
