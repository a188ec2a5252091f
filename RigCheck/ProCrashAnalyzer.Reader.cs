using System.Diagnostics.Eventing.Reader;

namespace RigCheck;

public sealed partial class ProCrashAnalyzer
{
    /// <summary>
    /// Reads one query's records, newest first and at most max of them. A log that cannot be read
    /// is logged and skipped, so one closed log never hides the others.
    /// </summary>
    private static void Read(string log, string query, int max, List<CrashRecord> records, CancellationToken ct)
    {
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, query) { ReverseDirection = true });
            for (var count = 0; count < max; count++)
            {
                ct.ThrowIfCancellationRequested();
                using var record = reader.ReadEvent();
                if (record is null) break;
                if (ToCrashRecord(record.ProviderName, record.Id, record.Level, record.TimeCreated,
                        () => BugcheckCode(record), () => FirstProperty(record), () => SafeDescription(record)) is { } crash)
                    records.Add(crash);
            }
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            AppLogger.Error("Read " + log + " log", exception);
        }
    }

    /// <summary>
    /// A Kernel-Power 41 record that carries a bugcheck code is the blue screen's own trace, so it
    /// becomes a BugCheck with event id "41", which MergeShutdownBugchecks drops beside its 1001
    /// record.
    /// </summary>
    internal static CrashRecord? ToCrashRecord(string provider, int id, byte? level, DateTime? created,
        Func<long> bugcheckCode, Func<string?> firstProperty, Func<string> description)
    {
        if (Classify(provider, id, level) is not { } kind) return null;
        if (kind == CrashKind.UnexpectedShutdown && bugcheckCode() != 0) kind = CrashKind.BugCheck;
        var source = kind is CrashKind.AppCrash or CrashKind.AppHang ? firstProperty() ?? provider : provider;
        return new CrashRecord(created is { } time ? new DateTimeOffset(time) : DateTimeOffset.Now,
            source, id.ToString(System.Globalization.CultureInfo.InvariantCulture), kind, Summary(kind), description());
    }
}
