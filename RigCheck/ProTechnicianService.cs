/*
 * Turns the outcome of a technician test run into a verdict string and an export folder of report
 * files. VerdictFor ranks tests, audit items, configuration findings and recent crashes into one
 * of three verdicts, and failure conditions are checked before warning conditions.
 * ExportBundleAsync creates a timestamped folder named from the cleaned job number and writes
 * JSON, HTML, a certificate PDF, a plain-text summary and a hardware report there one after
 * another, then returns the folder path. BuildText and BuildHtml render the same sections from one
 * TechnicianSuiteResult. Both call SeriousCrashes, so they list the same crash entries.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RigCheck;

/// <summary>
/// Identifies a service job. JobNumber also names the export folder through SafeName and appears
/// unchanged in the hardware report title.
/// </summary>
public sealed record TechnicianJob(
    string JobNumber,
    string CustomerReference,
    string TechnicianName,
    string Notes,
    DateTimeOffset StartedAt);

/// <summary>
/// Full outcome of a run. It is serialized unchanged to technician-result.json and rendered by
/// BuildText and BuildHtml. CompletedAt is the reference time for choosing which crashes to report.
/// </summary>
public sealed record TechnicianSuiteResult(
    TechnicianJob Job,
    string Verdict,
    int OverallScore,
    IReadOnlyList<ProTestResult> Tests,
    IReadOnlyList<AuditItem> Audit,
    IReadOnlyList<CrashRecord> CrashRecords,
    IReadOnlyList<ProFinding> ConfigurationFindings,
    IReadOnlyList<BenchmarkResult> Benchmarks,
    DateTimeOffset CompletedAt);

public sealed class ProTechnicianService
{
    /// <summary>
    /// Writes camel-case property names and writes enums as camel-case strings. The false argument
    /// stops integer enum values from being accepted when reading.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };

    /// <summary>
    /// Limits the job-number part of folder names, so a 75-character job number is cut to its first
    /// 60 characters and trimmed again.
    /// </summary>
    const int MaximumJobNameLength = 60;

    public static string ReportsDirectory =>
        Path.Combine(AppIdentity.DocumentsDirectory, "Technician Reports");

    /// <summary>
    /// Failure outranks warning: a failed test, an action-required audit or configuration item, or
    /// a recent hardware error gives FAIL even when warnings are also present. Warnings come from
    /// warning or cancelled tests, attention items, a recent bug check or display driver reset, or
    /// two or more unexpected shutdowns. A single shutdown still passes, and all-empty inputs give
    /// PASS.
    /// </summary>
    public static string VerdictFor(
        IEnumerable<ProTestResult> tests,
        IEnumerable<AuditItem> audit,
        IEnumerable<ProFinding> config,
        IEnumerable<CrashRecord>? crashes = null,
        DateTimeOffset? now = null)
    {
        // The crashes are copied into an array, or null is passed when there are none. Passing now
        // fixes the reference time; otherwise the local clock is used.
        var recent = ProAnalysisEngine.RecentCrashes(
            crashes is null ? null : [.. crashes], now ?? DateTimeOffset.Now);

        if (tests.Any(x => x.Status == ProTestStatus.Failed)
            || audit.Any(x => x.Level == DiagnosticLevel.ActionRequired)
            || config.Any(x => x.Level == DiagnosticLevel.ActionRequired)
            || recent.Any(c => c.Kind == CrashKind.HardwareError))
        {
            return "FAIL / ACTION REQUIRED";
        }

        if (tests.Any(x => x.Status is ProTestStatus.Warning or ProTestStatus.Cancelled)
            || audit.Any(x => x.Level == DiagnosticLevel.Attention)
            || config.Any(x => x.Level == DiagnosticLevel.Attention)
            || recent.Any(c => c.Kind is CrashKind.BugCheck or CrashKind.DisplayDriverReset)
            || recent.Count(c => c.Kind == CrashKind.UnexpectedShutdown) >= 2)
        {
            return "PASS WITH WARNINGS";
        }

        return "PASS";
    }

    /// <summary>
    /// Writes the files in a fixed order. An IO, invalid-operation or argument failure while
    /// writing the certificate is logged and the export carries on. A failure in any other write
    /// propagates and leaves the files already written in place.
    /// </summary>
    public async Task<string> ExportBundleAsync(
        TechnicianSuiteResult result,
        IEnumerable<SpecItem> specs,
        CancellationToken ct,
        ShopBranding? shop = null,
        string? reportsRoot = null)
    {
        shop ??= ShopBranding.None;

        var safeName = SafeName(result.Job.JobNumber);
        // The local time to the second prefixes the folder name. Two exports of the same job
        // within one second therefore share a folder, and the later export overwrites the earlier
        // files.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // reportsRoot replaces the default Documents-based reports directory when given.
        var root = Path.Combine(reportsRoot ?? ReportsDirectory, $"{stamp}-{safeName}");
        Directory.CreateDirectory(root);

        await File.WriteAllTextAsync(
            Path.Combine(root, "technician-result.json"),
            JsonSerializer.Serialize(result, JsonOptions),
            Encoding.UTF8,
            ct);
        await File.WriteAllTextAsync(
            Path.Combine(root, "technician-report.html"),
            BuildHtml(result, shop),
            Encoding.UTF8,
            ct);

        try
        {
            // Runs synchronously and does not observe the cancellation token.
            ProCertificate.Write(Path.Combine(root, "service-certificate.pdf"), result, shop);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            AppLogger.Error("Service certificate", ex);
        }
        await File.WriteAllTextAsync(
            Path.Combine(root, "technician-summary.txt"),
            BuildText(result),
            Encoding.UTF8,
            ct);
        // Builds the hardware PDF from the separate spec list. Its title uses the raw job number,
        // not the cleaned folder name.
        await ReportExporter.ExportAsync(
            specs,
            Path.Combine(root, "hardware-report.pdf"),
            new ExportOptions(true, $"RigCheck Pro Technician Report - Job {result.Job.JobNumber}"),
            ct);

        return root;
    }

    /// <summary>
    /// Keeps only system-level crashes among those ProAnalysisEngine counts as recent relative to
    /// CompletedAt, not the current clock. At most the first 15 are kept, in the order
    /// RecentCrashes returns them.
    /// </summary>
    internal static IReadOnlyList<CrashRecord> SeriousCrashes(
        TechnicianSuiteResult r) =>
        [.. ProAnalysisEngine.RecentCrashes(r.CrashRecords, r.CompletedAt).Where(c => c.IsSystemLevel).Take(15)];

    /// <summary>
    /// Builds the summary section by section. Only the configuration section prints a placeholder
    /// line when empty; the other sections print just their heading.
    /// </summary>
    internal static string BuildText(TechnicianSuiteResult r)
    {
        var b = new StringBuilder();
        b.AppendLine("RIGCHECK PRO TECHNICIAN REPORT");
        b.AppendLine("==============================");
        b.AppendLine($"Job: {r.Job.JobNumber}");
        b.AppendLine($"Customer reference: {r.Job.CustomerReference}");
        b.AppendLine($"Technician: {r.Job.TechnicianName}");
        b.AppendLine($"Verdict: {r.Verdict}");
        b.AppendLine($"RigCheck score: {r.OverallScore}/100");
        // The embedded newline plus the newline AppendLine adds leaves a blank line before the
        // next section.
        b.AppendLine($"Completed: {r.CompletedAt:G}\n");
        if (!string.IsNullOrWhiteSpace(r.Job.Notes)) b.AppendLine("Job notes: " + r.Job.Notes + "\n");
        b.AppendLine("TESTS");
        foreach (var t in r.Tests)
            b.AppendLine($"• {t.Name}: {ProTestStatusText.Label(t.Status)} - {t.Summary}");
        b.AppendLine("\nWINDOWS AUDIT");
        foreach (var a in r.Audit)
            b.AppendLine($"• {a.Area}: {a.Status} - {a.Detail} Action: {a.Action}");
        b.AppendLine("\nCONFIGURATION");
        if (r.ConfigurationFindings.Count == 0) b.AppendLine("• No configuration problems found.");
        foreach (var f in r.ConfigurationFindings)
            b.AppendLine($"• [{f.PriorityText}] {f.Title}: {f.Summary} Action: {f.RecommendedAction}");
        var seriousCrashes = SeriousCrashes(r);
        // The heading shows the count after the 15-entry cap, and the window length is truncated
        // to whole days.
        b.AppendLine($"\nSYSTEM CRASHES AND HARDWARE ERRORS (last {(int)ProAnalysisEngine.CrashWindow.TotalDays} days): {seriousCrashes.Count}");
        foreach (var c in seriousCrashes)
            b.AppendLine($"• {c.Timestamp:g} - {c.Summary} ({c.Source}, event {c.EventId})");
        b.AppendLine("\nBENCHMARKS");
        foreach (var bm in r.Benchmarks) b.AppendLine($"• {bm.Name}: {bm.Score:0.##} {bm.Unit} - {bm.Verdict}");
        b.AppendLine("\nResults are diagnostic evidence at the time of testing, not a guarantee that intermittent faults cannot occur.");
        b.AppendLine("Generated by RigCheck Pro - Zalbefen Studios - zalbefenstudios.co.uk");
        return b.ToString();
    }

    /// <summary>
    /// Produces a single self-contained page. Text fields pass through Enc, while numeric score
    /// values are inserted directly.
    /// </summary>
    internal static string BuildHtml(TechnicianSuiteResult r, ShopBranding? shop = null)
    {
        shop ??= ShopBranding.None;

        var logo = string.Empty;
        // The whole logo file is embedded as base64 and labelled image/png whatever its real
        // format. Read errors are logged and the page is built without a logo.
        if (shop.LogoPath is not null && File.Exists(shop.LogoPath))
        {
            try
            {
                var base64 = Convert.ToBase64String(File.ReadAllBytes(shop.LogoPath));
                logo = "<img src='data:image/png;base64," + base64 +
                    "' alt='' style='max-height:70px;max-width:240px;float:right'>";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLogger.Error("Report logo", ex);
            }
        }

        // A shop with a name shows its name and contact details; otherwise a default credit line
        // appears next to any logo.
        var brand = shop.HasName
            ? $"{logo}<div class='shop'>{Enc(shop.Name)}</div><div class='brand'>{Enc(shop.Contact)}</div>"
            : logo + "<div class='brand'>Zalbefen Studios · zalbefenstudios.co.uk</div>";

        var tests = string.Join("", r.Tests.Select(x => $"<tr><td>{Enc(x.Name)}</td><td>{Enc(ProTestStatusText.Label(x.Status))}</td><td>{Enc(x.Summary)}</td></tr>"));
        var audit = string.Join("", r.Audit.Select(x => $"<tr><td>{Enc(x.Area)}</td><td>{Enc(x.Status)}</td><td>{Enc(x.Detail)}</td><td>{Enc(x.Action)}</td></tr>"));
        var config = r.ConfigurationFindings.Count == 0
            ? "<tr><td colspan='4'>No configuration problems found.</td></tr>"
            : string.Join("", r.ConfigurationFindings.Select(x => $"<tr><td>{Enc(x.PriorityText)}</td><td>{Enc(x.Title)}</td><td>{Enc(x.Summary)}</td><td>{Enc(x.RecommendedAction)}</td></tr>"));
        var seriousCrashes = SeriousCrashes(r);
        // Timestamps are converted to local time before formatting, so the HTML shows the same
        // local clock times as the text summary's formatting of the offset value only when offsets
        // match.
        var crashes = seriousCrashes.Count == 0
            ? "<tr><td colspan='3'>None found.</td></tr>"
            : string.Join("", seriousCrashes.Select(c => $"<tr><td>{Enc(c.Timestamp.LocalDateTime.ToString("g"))}</td><td>{Enc(c.Summary)}</td><td>{Enc(c.Source)} (event {Enc(c.EventId)})</td></tr>"));
        var bench = string.Join("", r.Benchmarks.Select(x => $"<tr><td>{Enc(x.Name)}</td><td>{x.Score:0.##} {Enc(x.Unit)}</td><td>{Enc(x.Verdict)}</td></tr>"));
        return "<!doctype html><html><head><meta charset='utf-8'><title>RigCheck Pro Technician Report</title>" +
            "<style>body{font:14px Segoe UI,Arial;max-width:1100px;margin:32px auto;color:#0f172a}h1{margin-bottom:3px}.brand{color:#64748b}.shop{font-size:20px;font-weight:700}.verdict{font-size:26px;font-weight:800;padding:14px;background:#f1f5f9;border-radius:10px}table{width:100%;border-collapse:collapse;margin:8px 0 24px}th,td{border:1px solid #cbd5e1;padding:8px;text-align:left;vertical-align:top}th{background:#e2e8f0}@media print{body{margin:12mm} }</style></head>" +
            $"<body>{brand}<h1>PC Service Report</h1><p>Job <b>{Enc(r.Job.JobNumber)}</b> · Customer reference: {Enc(r.Job.CustomerReference)} · Technician: {Enc(r.Job.TechnicianName)}</p>" +
            $"<div class='verdict'>{Enc(r.Verdict)} · RigCheck {r.OverallScore}/100</div>" +
            $"<p style='white-space:pre-wrap'>{Enc(r.Job.Notes)}</p><h2>Tests</h2><table><tr><th>Test</th><th>Status</th><th>Result</th></tr>{tests}</table>" +
            $"<h2>Windows audit</h2><table><tr><th>Area</th><th>Status</th><th>Evidence</th><th>Action</th></tr>{audit}</table>" +
            $"<h2>Configuration</h2><table><tr><th>Priority</th><th>Finding</th><th>Evidence</th><th>Action</th></tr>{config}</table>" +
            $"<h2>System crashes and hardware errors (last {(int)ProAnalysisEngine.CrashWindow.TotalDays} days)</h2><table><tr><th>When</th><th>Event</th><th>Source</th></tr>{crashes}</table>" +
            $"<h2>Benchmarks</h2><table><tr><th>Benchmark</th><th>Result</th><th>Verdict</th></tr>{bench}</table>" +
            $"<small>Generated {r.CompletedAt.LocalDateTime:G} with RigCheck Pro by Zalbefen Studios. Results are diagnostic evidence at the time of testing, not a guarantee that intermittent faults cannot occur.</small></body></html>";
    }

    /// <summary>
    /// Worked example: "A/B:1." becomes "A-B-1." after replacing invalid characters, then "A-B-1"
    /// after trimming. Null, empty or all-dot input returns "job".
    /// </summary>
    internal static string SafeName(string value)
    {
        value ??= string.Empty;
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '-');
        value = value.Trim().Trim('.');
        // Trimming again after the cut removes any spaces the cut left at the end.
        if (value.Length > MaximumJobNameLength) value = value[..MaximumJobNameLength].Trim();
        return value.Length == 0 ? "job" : value;
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so a missing field renders as blank text
    /// rather than failing.
    /// </summary>
    internal static string Enc(string? s) =>
        System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}
