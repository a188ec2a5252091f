/*
 * Finds crash-related Windows events from within ProAnalysisEngine.CrashWindow, classifies them
 * and gives each kind a short summary. AnalyzeAsync runs every Queries entry on a background
 * thread, passing it to Read with the XPath built by QueryFor, and all results go into one shared
 * list. MergeShutdownBugchecks then drops matching records near a 1001 bugcheck, and the rest are
 * sorted newest first. Classify and Summary map providers and IDs to kinds and text, and the
 * helpers read event data with log errors turned into fallback values.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace RigCheck;

public sealed partial class ProCrashAnalyzer
{
    /// <summary>
    /// Computed once in milliseconds because XPath timediff works in milliseconds; the cast drops
    /// any fractional part.
    /// </summary>
    private static readonly long WindowMilliseconds =
        (long)ProAnalysisEngine.CrashWindow.TotalMilliseconds;

    internal static string QueryFor(string filter) =>
        $"*[System[({filter}) and TimeCreated[timediff(@SystemTime) <= {WindowMilliseconds}]]]";

    /// <summary>
    /// Max caps each query separately. The WHEA Level 3/4 (warning or informational) query allows
    /// 2000 events, while the Level 1/2 (critical or error) query allows 200.
    /// </summary>
    internal static readonly (string Log, string Filter, int Max)[] Queries =
    {
        ("System", "Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41", 200),
        ("System", "Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001", 200),
        ("System", "Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2)", 200),
        ("System", "Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=3 or Level=4)", 2000),
        ("System", "Provider[@Name='Display'] and EventID=4101", 200),
        ("Application", "Provider[@Name='Application Error'] and EventID=1000", 500),
        ("Application", "Provider[@Name='Application Hang'] and EventID=1002", 500)
    };

    public Task<IReadOnlyList<CrashRecord>> AnalyzeAsync(CancellationToken ct = default)
    {
        // The token only prevents the task from starting; after that, cancellation depends on Read
        // receiving ct.
        return Task.Run<IReadOnlyList<CrashRecord>>(() =>
        {
            List<CrashRecord> records = new();
            foreach (var query in Queries)
                Read(query.Log, QueryFor(query.Filter), query.Max, records, ct);
            // Merging runs on the full list before ordering because each record is compared
            // against every 1001 timestamp.
            return MergeShutdownBugchecks(records)
                .OrderByDescending(x => x.Timestamp)
                .ToList();
        }, ct);
    }

    internal static IEnumerable<CrashRecord> MergeShutdownBugchecks(List<CrashRecord> records)
    {
        // Duration makes the 30-minute test symmetric, so a record 20 minutes before or after a
        // 1001 event both match.
        List<DateTimeOffset> bugchecks = records.Where(r => r.Kind == CrashKind.BugCheck && r.EventId == "1001")
            .Select(r => r.Timestamp).ToList();
        foreach (CrashRecord r in records)
        {
            if (r.Kind == CrashKind.BugCheck && r.EventId == "41" &&
                bugchecks.Any(t => (t - r.Timestamp).Duration() <= TimeSpan.FromMinutes(30)))
                continue;
            yield return r;
        }
    }

    internal static CrashKind? Classify(string provider, int id, byte? level)
    {
        return provider switch
        {
            "Microsoft-Windows-Kernel-Power" when id == 41 => CrashKind.UnexpectedShutdown,
            "Microsoft-Windows-WER-SystemErrorReporting" when id == 1001 => CrashKind.BugCheck,
            "Microsoft-Windows-WHEA-Logger" when level is 1 or 2 => CrashKind.HardwareError,
            "Microsoft-Windows-WHEA-Logger" => CrashKind.CorrectedHardwareError,
            "Display" when id == 4101 => CrashKind.DisplayDriverReset,
            "Application Error" when id == 1000 => CrashKind.AppCrash,
            "Application Hang" when id == 1002 => CrashKind.AppHang,
            _ => null
        };
    }

    internal static string Summary(CrashKind kind)
    {
        // The discard arm covers AppHang and any other value.
        return kind switch
        {
            CrashKind.UnexpectedShutdown => "Unexpected shutdown or restart",
            CrashKind.BugCheck => "Blue-screen crash (bugcheck)",
            CrashKind.HardwareError => "Fatal hardware error (WHEA)",
            CrashKind.CorrectedHardwareError => "Corrected hardware error (WHEA)",
            CrashKind.DisplayDriverReset => "Graphics driver stopped responding and recovered",
            CrashKind.AppCrash => "App crashed",
            _ => "App stopped responding"
        };
    }

    private static long BugcheckCode(EventRecord r)
    {
        try
        {
            object? value = r.Properties.Count > 0 ? r.Properties[0].Value : null;
                // A null value gives 0, and a non-numeric string throws FormatException and also
                // yields 0.
                return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is EventLogException or FormatException
                                or InvalidCastException or OverflowException)
        {
            return 0;
        }
    }

    private static string? FirstProperty(EventRecord r)
    {
        // Only EventLogException is caught, so other failures propagate.
        try { return r.Properties.Count > 0 ? r.Properties[0].Value?.ToString() : null; }
        catch (EventLogException) { return null; }
    }

    private static string SafeDescription(EventRecord r)
    {
        string? text = null;
        try { text = r.FormatDescription(); }
        catch (EventLogException) { }
        // Text that is blank or missing gets the fallback; anything else is trimmed and capped, so
        // a 620-character text becomes 500 characters plus "...".
        text = string.IsNullOrWhiteSpace(text)
            ? "Windows recorded this event without a readable description."
            : text.Trim();
        return text.Length <= 500 ? text : text[..500] + "...";
    }
}
