using System.Runtime.CompilerServices;

namespace RigCheck.Tests;

/// <summary>Builders for the records the tests feed the engines, and the run-wide setup.</summary>
internal static class Make
{
    /// <summary>Every log line a test provokes goes to a temp folder, never the user profile.</summary>
    [ModuleInitializer]
    internal static void LogToTemp() => AppLogger.DirectoryOverride = TempDir();

    public static string TempDir() => Directory.CreateTempSubdirectory("rigcheck-tests-").FullName;

    public static LiveMetricCard Card(string key, double? max, params double[] history) =>
        new(key, key, "°C", history.Length > 0 ? history[^1] : max, max, history);

    /// <summary>A usage card holding the same reading <paramref name="samples"/> times.</summary>
    public static LiveMetricCard Usage(string key, double value, int samples = 6) =>
        Card(key, value, Enumerable.Repeat(value, samples).ToArray());

    public static CrashRecord Crash(CrashKind kind, DateTimeOffset at, string source = "System", string id = "1") =>
        new(at, source, id, kind, ProCrashAnalyzer.Summary(kind), "");

    public static ProFinding Finding(string title, ProFindingKind kind, DiagnosticLevel level) =>
        new(title, title + ".", "", "Act on it.", kind, level, DiagnosticConfidence.High, []);

    public static ProTestResult Test(string name, ProTestStatus status, Dictionary<string, double>? metrics = null) =>
        new(name, status, TimeSpan.FromSeconds(30), name + " finished.", metrics ?? [], []);

    public static SensorValue Sensor(string category, string hardware, string name, string type, double value, string? id = null) =>
        new(category, hardware, name, type, value, id);
}
