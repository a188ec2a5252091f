/*
 * Turns a scan's spec items and optional live metric cards into a scored health report, upgrade
 * advice and a flattened support report. Analyze runs the issue rules first, then derives five
 * health cards from those issues by title keywords, then builds upgrade advice from the same specs
 * and live cards. The overall level is the worst issue level, and the overall score is the card
 * average capped by that level. CreateSupportReportItems takes a finished summary and flattens it,
 * with the raw specs, into category/name/value rows. The number readers at the bottom pull the
 * first number out of free-text spec values and are shared by every rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RigCheck;

public static partial class DiagnosticEngine
{
    internal const string Website = "https://studio.example/";

    /// <summary>
    /// Both inputs are materialized once so each rule can enumerate them repeatedly, and a null
    /// live-card set becomes an empty list. Issues must exist before health cards, because the
    /// cards are derived from them.
    /// </summary>
    public static DiagnosticSummary Analyze(IEnumerable<SpecItem> sourceSpecs, IEnumerable<LiveMetricCard>? liveMetricCards = null)
    {
        var specs = sourceSpecs.ToList();
        var liveCards = liveMetricCards?.ToList() ?? new List<LiveMetricCard>();
        var issues = BuildIssues(specs, liveCards);
        var healthCards = BuildHealthCards(specs, liveCards, issues);
        var upgrades = BuildUpgradeRecommendations(specs, liveCards);

        // The overall level is the most severe level found among all issues, or Healthy when there
        // are none.
        var overallLevel = issues.Any(issue => issue.Level == DiagnosticLevel.ActionRequired)
            ? DiagnosticLevel.ActionRequired
            : issues.Any(issue => issue.Level == DiagnosticLevel.Attention) ? DiagnosticLevel.Attention :
            issues.Any(issue => issue.Level == DiagnosticLevel.Information) ? DiagnosticLevel.Information : DiagnosticLevel.Healthy;
        // The average is rounded half away from zero, so 89.5 becomes 90 rather than the default
        // to-even 90 or 89 ambiguity.
        var averageScore = healthCards.Count == 0 ? 100 : (int)Math.Round(healthCards.Average(card => card.Score), MidpointRounding.AwayFromZero);
        // The score is capped so it can never look better than the worst issue allows. For
        // example, a single "low on free space" Attention issue gives card scores 90, 70, 100, 100
        // and 100 (cooling has no live temperature), an average of 92, capped to 79.
        var score = overallLevel switch
        {
            DiagnosticLevel.ActionRequired => Math.Min(averageScore, 49),
            DiagnosticLevel.Attention => Math.Min(averageScore, 79),
            DiagnosticLevel.Information => Math.Min(averageScore, 94),
            _ => averageScore
        };
        var status = overallLevel switch
        {
            DiagnosticLevel.ActionRequired => "Action required",
            DiagnosticLevel.Attention => "Attention needed",
            DiagnosticLevel.Information => "Healthy with limited information",
            _ => "Looking healthy"
        };
        var summary = overallLevel switch
        {
            DiagnosticLevel.ActionRequired => "RigCheck found a problem that should be dealt with soon. Start with the first item below.",
            DiagnosticLevel.Attention => "The computer is usable, but one or more items are worth checking.",
            DiagnosticLevel.Information => "No urgent problem was found, but some optional information was unavailable.",
            _ => "No urgent hardware-health problem was found in the available readings."
        };

        // The clamp keeps the score within 0–100 even if a card score were ever outside that
        // range.
        return new DiagnosticSummary(status, summary, overallLevel, Math.Clamp(score, 0, 100), healthCards, issues, upgrades);
    }

    /// <summary>
    /// Builds support-report rows in a fixed order: PC summary, health summary, one row per health
    /// card, problems, upgrade advice, live session, then the normalized specs.
    /// </summary>
    public static IReadOnlyList<SpecItem> CreateSupportReportItems(DiagnosticSummary summary, IEnumerable<SpecItem> specs, IEnumerable<LiveMetricCard>? liveMetricCards = null)
    {
        var source = specs.ToList();
        // The computer name prefers the "Computer Name" spec, then a plain "Name" spec in the same
        // category, and finally the local machine name, so this value is never null.
        var computer = FindReportValue(source, "Computer", "Computer Name") ?? FindReportValue(source, "Computer", "Name") ?? Environment.MachineName;
        // The operating system falls back through three spec names before using the literal
        // "Windows PC".
        var operatingSystem = FindReportValue(source, "Operating System", "Name") ?? FindReportValue(source, "Windows", "Edition") ?? FindReportValue(source, "Operating System", "Caption") ?? "Windows PC";

        var reportItems = new List<SpecItem>
        {
            new("PC Summary", "Computer", computer),
            new("PC Summary", "Operating system", operatingSystem),
            new("Health Summary", "RigCheck Score", $"{summary.OverallScore}/100 — {summary.OverallStatus}", severity: ToSeverity(summary.OverallLevel)),
            new("Health Summary", "Plain-English summary", summary.OverallSummary, severity: ToSeverity(summary.OverallLevel))
        };

        foreach (var card in summary.HealthCards)
        {
            reportItems.Add(new SpecItem("Health Summary", card.Name, $"{card.Status} ({card.Score}/100) — {card.Summary}", severity: ToSeverity(card.Level)));
        }

        // An empty issue list still produces one Problems row, so the section never disappears
        // from the report.
        if (summary.Issues.Count == 0)
        {
            reportItems.Add(new SpecItem("Problems", "Result", "No urgent problems were found in the available readings.", severity: SpecSeverity.Information));
        }
        else
        {
            foreach (var issue in summary.Issues)
            {
                // All issue fields are packed into one pipe-separated value so each problem fits a
                // single category/name/value row.
                reportItems.Add(new SpecItem("Problems", issue.Title, $"Priority: {issue.ActionPriority} | What it means: {issue.WhatItMeans} | Why it matters: {issue.WhyItMatters} | What to do: {issue.RecommendedAction} | Confidence: {issue.Confidence} | Evidence: {issue.Evidence}", severity: ToSeverity(issue.Level)));
            }
        }

        foreach (var recommendation in summary.UpgradeRecommendations)
        {
            // Recommended upgrades are shown as warnings and the "no need to buy" entries as
            // information.
            reportItems.Add(new SpecItem("Upgrade Advice", recommendation.Title, $"{recommendation.Recommendation} | Evidence: {recommendation.Evidence} | Expected benefit: {recommendation.ExpectedBenefit} | Confidence: {recommendation.Confidence}", severity: recommendation.IsRecommended ? SpecSeverity.Warning : SpecSeverity.Information));
        }

        // A null live-card set contributes no Live Session rows.
        foreach (var card in liveMetricCards ?? Array.Empty<LiveMetricCard>())
        {
            reportItems.Add(new SpecItem("Live Session", card.Label, $"Current: {card.DisplayValue} | {card.RangeText} | {card.Detail}", severity: SpecSeverity.Information));
        }

        // Hardware specs go near the end so they are included without pushing the health summary away.
        return reportItems.Where(item => !string.IsNullOrWhiteSpace(item.Value))
            .Concat(SystemInfoService.NormalizeSpecs(source))
            .ToList();
    }

    /// <summary>
    /// Returns the value of the first spec whose category and name both match ignoring case, or
    /// null when none matches.
    /// </summary>
    private static string? FindReportValue(IEnumerable<SpecItem> specs, string category, string name)
    {
        return specs.FirstOrDefault(spec => spec.Category.Equals(category, StringComparison.OrdinalIgnoreCase)
            && spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// Each rule appends to one shared list, so the same title can be added more than once, for
    /// example once per worn drive.
    /// </summary>
    private static IReadOnlyList<DiagnosticIssue> BuildIssues(IReadOnlyList<SpecItem> specs, IReadOnlyList<LiveMetricCard> liveCards)
    {
        var issues = new List<DiagnosticIssue>();
        AddProviderIssues(specs, issues);
        AddStorageIssues(specs, issues);
        AddCapacityIssues(specs, issues);
        AddMemoryIssues(specs, issues);
        AddLiveTemperatureIssues(liveCards, issues);

        // Issues with the same title, ignoring case, are merged into one. The merged issue keeps
        // the entry with the highest Level value.
        return issues
            .GroupBy(issue => issue.Title, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var strongest = group.OrderByDescending(issue => issue.Level).First();
                // If two drives both run hot, the merged issue's evidence becomes both "name:
                // value" strings joined with "; ". A single distinct evidence string leaves the
                // strongest issue unchanged.
                var evidence = group.Select(issue => issue.Evidence).Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return evidence.Count > 1 ? strongest with { Evidence = string.Join("; ", evidence) } : strongest;
            })
            .OrderByDescending(issue => issue.Level)
            .ThenBy(issue => issue.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Issues are routed to cards by keywords in their titles, so one issue can affect several
    /// cards. For example, "A storage drive is overheating" matches both the cooling and the
    /// storage keywords.
    /// </summary>
    private static IReadOnlyList<HealthCard> BuildHealthCards(IReadOnlyList<SpecItem> specs, IReadOnlyList<LiveMetricCard> liveCards, IReadOnlyList<DiagnosticIssue> issues)
    {
        var cooling = issues.Where(issue => issue.Title.Contains("temperature", StringComparison.OrdinalIgnoreCase) || issue.Title.Contains("overheating", StringComparison.OrdinalIgnoreCase) || issue.Title.Contains("running hot", StringComparison.OrdinalIgnoreCase)).ToList();
        var storage = issues.Where(issue => issue.Title.Contains("storage", StringComparison.OrdinalIgnoreCase) || issue.Title.Contains("drive", StringComparison.OrdinalIgnoreCase)).ToList();
        var memory = issues.Where(issue => issue.Title.Contains("memory", StringComparison.OrdinalIgnoreCase)).ToList();
        // "hardware" and "details" match the two provider titles; any new title containing these
        // words joins this card.
        var confidence = issues.Where(issue => issue.Title.Contains("hardware", StringComparison.OrdinalIgnoreCase) || issue.Title.Contains("details", StringComparison.OrdinalIgnoreCase)).ToList();
        // The fourth argument decides between Healthy and Information when a card has no related
        // issue. Cooling counts any live card whose key contains "temperature" and has a current
        // value, which is broader than the two exact keys the temperature rule checks.
        var cards = new List<HealthCard>
        {
            CreateHealthCard("Cooling", cooling, liveCards.Any(card => card.CurrentValue.HasValue && card.Key.Contains("temperature", StringComparison.OrdinalIgnoreCase)), "Temperatures are within the configured guidance levels.", "No supported live temperature reading is currently available; cooling was not assessed."),
            CreateHealthCard("Storage", storage, specs.Any(spec => spec.Category.Equals("Storage Health", StringComparison.OrdinalIgnoreCase) || spec.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase) || spec.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase)), "No urgent storage-health warning was found.", "Storage information was not exposed by this system; storage health was not assessed."),
            CreateHealthCard("Memory", memory, specs.Any(spec => spec.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase) || (spec.Category.Equals("Computer", StringComparison.OrdinalIgnoreCase) && spec.Name.Equals("Total Physical Memory", StringComparison.OrdinalIgnoreCase))), "The scan did not find a current memory-pressure warning.", "Memory information was not exposed by this system; memory health was not assessed."),
            CreateHealthCard("Scan confidence", confidence, specs.Count > 0, confidence.Count == 0 ? "The main hardware providers completed without a reported error." : "Some optional or required data was unavailable.", "The scan did not return enough information to assess confidence."),
            CreateHealthCard("Upgrade readiness", Array.Empty<DiagnosticIssue>(), specs.Count > 0, BuildUpgradeReadinessSummary(specs), "Upgrade readiness could not be assessed because hardware information was unavailable.")
        };

        return cards;
    }

    /// <summary>
    /// A card takes the worst level among its related issues. With no related issue it is Healthy
    /// when evidence exists and Information otherwise, so a missing reading lowers the score to 90
    /// rather than 100.
    /// </summary>
    private static HealthCard CreateHealthCard(string name, IReadOnlyList<DiagnosticIssue> relatedIssues, bool hasEvidence, string healthySummary, string unavailableSummary)
    {
        var level = relatedIssues.Any(issue => issue.Level == DiagnosticLevel.ActionRequired)
            ? DiagnosticLevel.ActionRequired
            : relatedIssues.Any(issue => issue.Level == DiagnosticLevel.Attention) ? DiagnosticLevel.Attention :
            relatedIssues.Any(issue => issue.Level == DiagnosticLevel.Information) ? DiagnosticLevel.Information :
            hasEvidence ? DiagnosticLevel.Healthy : DiagnosticLevel.Information;
        var score = level switch
        {
            DiagnosticLevel.ActionRequired => 35,
            DiagnosticLevel.Attention => 70,
            DiagnosticLevel.Information => 90,
            _ => 100
        };
        var status = level switch
        {
            DiagnosticLevel.ActionRequired => "Action required",
            DiagnosticLevel.Attention => "Check recommended",
            DiagnosticLevel.Information => "Limited information",
            _ => "Healthy"
        };
        // The summary text comes from the first related issue at the card's own level. Only when
        // no such issue exists does the card fall back to the healthy or unavailable text passed
        // in.
        var summary = relatedIssues.FirstOrDefault(issue => issue.Level == level)?.WhatItMeans ?? (hasEvidence ? healthySummary : unavailableSummary);
        return new HealthCard(name, status, summary, level, score);
    }

    /// <summary>
    /// Both Information and Healthy map to Information severity, because SpecSeverity has no
    /// separate healthy value here.
    /// </summary>
    private static SpecSeverity ToSeverity(DiagnosticLevel level) => level switch
    {
        DiagnosticLevel.ActionRequired => SpecSeverity.Error,
        DiagnosticLevel.Attention => SpecSeverity.Warning,
        _ => SpecSeverity.Information
    };

    /// <summary>
    /// Returns total memory in GB, or null when no usable value is found. The "Installed RAM"
    /// memory spec is preferred.
    /// </summary>
    internal static double? ReadTotalMemoryGb(IReadOnlyList<SpecItem> specs, out bool isUsableOnly)
    {
        isUsableOnly = false;
        var raw = specs.FirstOrDefault(spec => spec.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase) && spec.Name.Equals("Installed RAM", StringComparison.OrdinalIgnoreCase))?.Value;
        if (raw is null)
        {
            // The fallback is the computer-wide physical memory figure, and isUsableOnly reports
            // that this fallback was used.
            raw = specs.FirstOrDefault(spec => spec.Category.Equals("Computer", StringComparison.OrdinalIgnoreCase) && spec.Name.Equals("Total Physical Memory", StringComparison.OrdinalIgnoreCase))?.Value;
            isUsableOnly = raw is not null;
        }
        if (raw is null || !TryReadNumber(raw, out var value)) return null;
        // Units are read from the text: "TB" multiplies by 1024, "MB" divides by 1024 (8192 MB
        // gives 8), and anything else is taken as GB already. TB is tested first.
        return raw.Contains("TB", StringComparison.OrdinalIgnoreCase) ? value * 1024 : raw.Contains("MB", StringComparison.OrdinalIgnoreCase) ? value / 1024 : value;
    }

    /// <summary>
    /// Returns the first number in the matching spec's value as a percentage, or null when the spec
    /// is absent or has no number.
    /// </summary>
    internal static double? ReadSpecPercentage(IReadOnlyList<SpecItem> specs, string category, string name)
    {
        var value = specs.FirstOrDefault(spec => spec.Category.Equals(category, StringComparison.OrdinalIgnoreCase) && spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        return value is not null && TryReadPercentage(value, out var percentage) ? percentage : null;
    }

    /// <summary>
    /// The number is rounded with Math.Round's default to-even rule, so "2.5" gives 2 and "2.6"
    /// gives 3.
    /// </summary>
    internal static int? ReadSpecNumber(IReadOnlyList<SpecItem> specs, string category, string name)
    {
        var raw = specs.FirstOrDefault(spec => spec.Category.Equals(category, StringComparison.OrdinalIgnoreCase) && spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        return raw is not null && TryReadNumber(raw, out var number) ? (int)Math.Round(number) : null;
    }

    /// <summary>
    /// A missing card or an empty history yields 0, which the usage rules treat like an idle
    /// reading.
    /// </summary>
    internal static double GetHistoryAverage(IReadOnlyList<LiveMetricCard> cards, string key)
    {
        var card = cards.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        return card is null || card.History.Count == 0 ? 0 : card.History.Average();
    }

    /// <summary>
    /// Only the first number is parsed; no percent sign is required and no 0–100 range is enforced,
    /// so "45% free" reads as 45.
    /// </summary>
    internal static bool TryReadPercentage(string value, out double result)
    {
        return TryReadNumber(value, out result);
    }

    /// <summary>
    /// Takes the first regex match and turns a decimal comma into a point before an
    /// invariant-culture parse, so "12,5 %" reads as 12.5. It returns false when the text contains
    /// no digits.
    /// </summary>
    internal static bool TryReadNumber(string value, out double result)
    {
        result = 0;
        var match = NumberRegex().Match(value);
        return match.Success && double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Yields every number in the text, in order, using the same comma handling as TryReadNumber.
    /// It is evaluated lazily and skips any match that fails to parse.
    /// </summary>
    internal static IEnumerable<double> ExtractNumbers(string value)
    {
        foreach (Match match in NumberRegex().Matches(value))
        {
            if (double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                yield return number;
            }
        }
    }

    /// <summary>
    /// Matches an optional minus sign, digits, and at most one decimal part separated by a point or
    /// a comma.
    /// </summary>
    [GeneratedRegex(@"-?\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();

    /// <summary>
    /// A spec counts as provider-related when its name contains "Provider" or its value contains
    /// "provider". Error-severity entries outrank warnings, so at most one of the two issues is
    /// added.
    /// </summary>
    private static void AddProviderIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        var errors = specs.Where(spec => spec.Severity == SpecSeverity.Error && (spec.Name.Contains("Provider", StringComparison.OrdinalIgnoreCase) || spec.Value.Contains("provider", StringComparison.OrdinalIgnoreCase))).ToList();
        var unsupported = specs.Where(spec => spec.Severity == SpecSeverity.Warning && (spec.Name.Contains("Provider", StringComparison.OrdinalIgnoreCase) || spec.Value.Contains("provider", StringComparison.OrdinalIgnoreCase))).ToList();

        if (errors.Count > 0)
        {
            // The evidence lists each distinct "Category: Value" pair, joined with "; ", with
            // duplicates removed ignoring case.
            issues.Add(new DiagnosticIssue("Some hardware checks could not be completed", "Windows did not return all of the information RigCheck requested, so the health result is less complete than normal.", "Run RigCheck as administrator and scan again. If the same section still fails, repair Windows Management Instrumentation before relying on that result.", DiagnosticLevel.Attention, DiagnosticConfidence.High, string.Join("; ", errors.Select(item => item.Category + ": " + item.Value).Distinct(StringComparer.OrdinalIgnoreCase)), "One or more data providers returned an error."));
        }
        else if (unsupported.Count > 0)
        {
            issues.Add(new DiagnosticIssue("Some optional hardware details are unavailable", "The main scan completed, but Windows or the hardware did not expose every optional value.", "No immediate action is required. Run as administrator if you need the missing technical details.", DiagnosticLevel.Information, DiagnosticConfidence.High, string.Join("; ", unsupported.Select(item => item.Category + ": " + item.Value).Distinct(StringComparer.OrdinalIgnoreCase))));
        }
    }

    /// <summary>
    /// Each Storage Health spec is checked against every rule below independently, so one spec name
    /// could trigger more than one issue.
    /// </summary>
    private static void AddStorageIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        foreach (var spec in specs.Where(spec => spec.Category.Equals("Storage Health", StringComparison.OrdinalIgnoreCase)))
        {
            // Remaining life is tested against the lower bound first, so 4% gives ActionRequired,
            // 15% gives Attention, and 21% gives no issue.
            if (spec.Name.EndsWith("Estimated Life Remaining", StringComparison.OrdinalIgnoreCase) && TryReadPercentage(spec.Value, out var remaining))
            {
                if (remaining <= 5) issues.Add(new DiagnosticIssue("A storage drive is near its estimated wear limit", "The drive reports very little of its rated write life remaining. It may continue working, but the risk of failure is now more important.", "Back up important files now and plan to replace the drive.", DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
                else if (remaining <= 20) issues.Add(new DiagnosticIssue("A storage drive is becoming worn", "The drive has used most of its estimated write endurance.", "Keep a current backup and plan a replacement before the remaining-life figure becomes very low.", DiagnosticLevel.Attention, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
            }

            // Names containing "Supported" are excluded so that a support flag ending in
            // "Temperature" is not read as a reading. The hot threshold is checked before the warm
            // one.
            if (spec.Name.EndsWith("Temperature", StringComparison.OrdinalIgnoreCase) && !spec.Name.Contains("Supported", StringComparison.OrdinalIgnoreCase) && TryReadNumber(spec.Value, out var temperature))
            {
                if (temperature >= ProAnalysisEngine.DriveHot) issues.Add(new DiagnosticIssue("A storage drive is overheating", "Sustained high drive temperatures can shorten drive life and may cause performance or stability problems.", "Stop heavy disk activity, check airflow around the drive and make sure nearby fans and vents are clear.", DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
                else if (temperature >= ProAnalysisEngine.DriveWarm) issues.Add(new DiagnosticIssue("A storage drive is running hot", "The drive temperature is above the comfortable range for most desktop storage.", "Check case airflow and watch whether the temperature remains high during normal use.", DiagnosticLevel.Attention, DiagnosticConfidence.Medium, spec.Name + ": " + spec.Value));
            }

            // Any positive number anywhere in the value triggers the issue. For example, "0 read,
            // 2 write" yields 2.
            if (spec.Name.EndsWith("Uncorrected Errors", StringComparison.OrdinalIgnoreCase) && ExtractNumbers(spec.Value).Any(number => number > 0))
            {
                issues.Add(new DiagnosticIssue("A storage drive reported uncorrected errors", "The drive encountered data errors it could not correct itself. This can indicate a developing drive, cable or controller problem.", "Back up important data immediately, then check the drive connection and run the manufacturer's diagnostic test.", DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
            }

            // Any number above 10000 triggers the issue, and its message describes this as more
            // than ten seconds.
            if (spec.Name.EndsWith("Maximum Latency", StringComparison.OrdinalIgnoreCase) && ExtractNumbers(spec.Value).Any(number => number > 10000))
            {
                issues.Add(new DiagnosticIssue("A storage request took unusually long", "The drive or storage controller recorded a request lasting more than ten seconds.", "Check the drive health, cables and controller drivers. Repeat the scan to see whether the delay returns.", DiagnosticLevel.Attention, DiagnosticConfidence.Medium, spec.Name + ": " + spec.Value));
            }

            // This rule relies on the spec's own severity, set when the spec was produced, rather
            // than parsing the value.
            if (spec.Severity == SpecSeverity.Error && spec.Name.EndsWith("Health Summary", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new DiagnosticIssue("Windows reports an unhealthy storage device", "The Windows storage provider has marked a physical drive as unhealthy.", "Back up important files now and confirm the result with the drive manufacturer's diagnostic tool.", DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
            }
        }
    }

    private static void AddCapacityIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        // Only Drives specs whose names end in "Free Space" are checked, and values with no number
        // are skipped.
        foreach (var spec in specs.Where(spec => spec.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase) && spec.Name.EndsWith("Free Space", StringComparison.OrdinalIgnoreCase)))
        {
            if (!TryReadPercentage(spec.Value, out var freeSpace)) continue;
            // At 5% or less the issue is ActionRequired, from above 5% up to 15% it is Attention,
            // and above 15% there is no issue.
            if (freeSpace <= 5) issues.Add(new DiagnosticIssue("A drive is almost full", "Windows and applications may become slow or fail to update when a drive has almost no free space.", "Remove or move unneeded files now. Aim to keep at least 10–15% of the drive free.", DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
            else if (freeSpace <= 15) issues.Add(new DiagnosticIssue("A drive is low on free space", "Low free space can reduce update reliability and may reduce SSD performance.", "Remove or move files before the drive falls below 10% free space.", DiagnosticLevel.Attention, DiagnosticConfidence.High, spec.Name + ": " + spec.Value));
        }
    }

    private static void AddMemoryIssues(IReadOnlyList<SpecItem> specs, List<DiagnosticIssue> issues)
    {
        // Only the first "Memory Use at Scan" spec is used. A reading of 90% or more raises an
        // Attention issue.
        var pressure = specs.FirstOrDefault(spec => spec.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase) && spec.Name.Equals("Memory Use at Scan", StringComparison.OrdinalIgnoreCase));
        if (pressure is not null && TryReadPercentage(pressure.Value, out var use) && use >= 90)
        {
            issues.Add(new DiagnosticIssue("Memory use is very high", "The computer had little free memory when the scan ran, which can cause pauses as Windows moves data to disk.", "Close unused applications and scan again. Consider more memory only if usage regularly remains above 85–90% during your normal work.", DiagnosticLevel.Attention, DiagnosticConfidence.Medium, "Memory use at scan: " + pressure.Value));
        }
    }

    private static void AddLiveTemperatureIssues(IReadOnlyList<LiveMetricCard> liveCards, List<DiagnosticIssue> issues)
    {
        // The keys are compared exactly and case-sensitively here, unlike the case-insensitive
        // checks used elsewhere.
        foreach (var card in liveCards.Where(card => card.Key is "cpu-temperature" or "gpu-temperature"))
        {
            // The session maximum is used rather than the current value, so a brief spike earlier
            // in the session still counts. Cards without a maximum are skipped.
            if (card.MaximumValue is null) continue;
            var component = card.Key == "cpu-temperature" ? "CPU" : "GPU";
            var warning = card.Key == "cpu-temperature" ? ProAnalysisEngine.CpuHot : ProAnalysisEngine.GpuHot;
            var critical = card.Key == "cpu-temperature" ? ProAnalysisEngine.CpuLimit : ProAnalysisEngine.GpuLimit;
            // The critical limit is tested before the warning level. The evidence formats the
            // maximum with the current culture and at most one decimal place.
            if (card.MaximumValue.Value >= critical) issues.Add(new DiagnosticIssue($"The {component} reached a very high temperature", "The component may reduce its speed or become unstable to protect itself.", "Stop the heavy workload and check fans, dust, cooler mounting and case airflow.", DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, "Session maximum: " + card.MaximumValue.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C"));
            else if (card.MaximumValue.Value >= warning) issues.Add(new DiagnosticIssue($"The {component} is running hot", "The temperature is high enough to reduce available cooling headroom.", "Watch the temperature during a longer workload and check cooling if it remains this high.", DiagnosticLevel.Attention, DiagnosticConfidence.Medium, "Session maximum: " + card.MaximumValue.Value.ToString("0.#", CultureInfo.CurrentCulture) + " °C"));
        }
    }

    /// <summary>
    /// Each of the three if/else chains below adds exactly one entry, so the result always holds a
    /// memory item, a storage item and a CPU/graphics item, in that order.
    /// </summary>
    private static IReadOnlyList<UpgradeRecommendation> BuildUpgradeRecommendations(IReadOnlyList<SpecItem> specs, IReadOnlyList<LiveMetricCard> liveCards)
    {
        var recommendations = new List<UpgradeRecommendation>();
        var totalMemoryGb = ReadTotalMemoryGb(specs, out var memoryIsApproximate);
        var memoryUse = ReadSpecPercentage(specs, "Memory", "Memory Use at Scan");
        var installedModules = ReadSpecNumber(specs, "Memory", "Installed Modules");
        var memorySlots = ReadSpecNumber(specs, "Memory", "Memory Slots");

        // The fallback memory figure is flagged as usable-only, so the cutoff drops to 15 GB. For
        // example, 15.8 GB read from the fallback is not flagged, while the same figure from
        // Installed RAM would be.
        var memoryThreshold = memoryIsApproximate ? 15.0 : 16.0;
        if (totalMemoryGb is > 0 && totalMemoryGb.Value < memoryThreshold)
        {
            recommendations.Add(new UpgradeRecommendation("Memory capacity", "Your PC has less than 16 GB of RAM. Consider adding memory if you often use many apps, browser tabs, games, or creative programs at the same time.", "We found about " + totalMemoryGb.Value.ToString("0.#", CultureInfo.CurrentCulture) + " GB of RAM installed.", "The PC should pause less when several programs are open.", DiagnosticConfidence.High));
        }
        else if (memoryUse is >= 85 && totalMemoryGb is > 0 and <= 32)
        {
            recommendations.Add(new UpgradeRecommendation("Memory capacity", "Your RAM was nearly full. Check again while doing the task that feels slow; if it stays high, adding RAM may help.", $"RAM use reached {memoryUse.Value.ToString("0.#", CultureInfo.CurrentCulture)}% with about {totalMemoryGb.Value.ToString("0.#", CultureInfo.CurrentCulture)} GB installed.", "Apps may switch less often to slower disk storage, making multitasking feel smoother."));
        }
        else if (installedModules == 1 && memorySlots is >= 2)
        {
            recommendations.Add(new UpgradeRecommendation("Memory configuration", "Only one RAM stick is installed. If your PC supports it, adding a matching stick can let the memory work as a pair.", "We found one RAM stick and " + memorySlots.Value.ToString(CultureInfo.CurrentCulture) + " memory slots.", "Some apps and built-in graphics may run more smoothly. Check the RAM type and speed before buying."));
        }
        else
        {
            // This branch also covers an unreadable capacity, in which case the evidence says so.
            recommendations.Add(new UpgradeRecommendation("Memory", "Your memory looks sufficient for this scan. Keep it unless your usual apps still feel slow.", totalMemoryGb is { } memory ? "Installed memory is approximately " + memory.ToString("0.#", CultureInfo.CurrentCulture) + " GB and no sustained pressure was confirmed." : "The installed capacity could not be confirmed.", "You probably do not need to spend money on RAM right now.", DiagnosticConfidence.Medium, false));
        }

        // Takes the lowest readable free-space percentage across drives. Min over nullable values
        // returns null when no drive could be read.
        var lowestFree = specs.Where(spec => spec.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase) && spec.Name.EndsWith("Free Space", StringComparison.OrdinalIgnoreCase))
            .Select(spec => TryReadPercentage(spec.Value, out var value) ? value : (double?)null)
            .Where(value => value.HasValue).Min();
        // A null result fails the pattern, so an unmeasured system takes the else branch and its
        // "could not measure" evidence.
        if (lowestFree is <= 15)
        {
            recommendations.Add(new UpgradeRecommendation("Storage capacity", "A drive is nearly full. Delete or move files first; consider a larger drive only if it fills up again.", "The drive with the least free space has " + lowestFree.Value.ToString("0.#", CultureInfo.CurrentCulture) + "% available.", "Windows and your apps will have room for updates and temporary files.", DiagnosticConfidence.High));
        }
        else
        {
            recommendations.Add(new UpgradeRecommendation("Storage capacity", "Your drives have enough free space. You do not need a larger drive based on this scan.", lowestFree.HasValue ? "All measured drives have more than " + lowestFree.Value.ToString("0.#", CultureInfo.CurrentCulture) + "% free space." : "RigCheck could not measure free space on a drive, so it cannot give storage buying advice yet.", "You probably do not need to spend money on storage right now.", DiagnosticConfidence.Medium, false));
        }

        var cpuHistory = GetHistoryAverage(liveCards, "cpu-usage");
        var gpuHistory = GetHistoryAverage(liveCards, "gpu-usage");
        // The count is the shorter of the two histories; a missing card counts as no readings.
        var historyCount = new[] { "cpu-usage", "gpu-usage" }.Min(key => liveCards.FirstOrDefault(card => card.Key == key)?.History.Count ?? 0);
        // The CPU-bound test runs before the GPU-bound one, and both need enough samples on both
        // cards. Averages of 0 from missing cards cannot pass the busy tests.
        if (historyCount >= ProAnalysisEngine.MinimumUsageSamples && cpuHistory >= ProAnalysisEngine.BusyUsage && gpuHistory < ProAnalysisEngine.SpareUsage)
        {
            recommendations.Add(new UpgradeRecommendation("Processor performance", "Your CPU stayed very busy while the graphics card had spare capacity. If this happens during a task that feels slow, a faster CPU may help.", $"The CPU averaged {cpuHistory:0.#}% use while the graphics card averaged {gpuHistory:0.#}% across {historyCount} readings.", "Run the same demanding task again before buying so you can confirm the CPU is the cause."));
        }
        else if (historyCount >= ProAnalysisEngine.MinimumUsageSamples && gpuHistory >= ProAnalysisEngine.GpuSaturated && cpuHistory < ProAnalysisEngine.SpareUsage)
        {
            recommendations.Add(new UpgradeRecommendation("Graphics performance", "Your graphics card stayed very busy while the CPU had spare capacity. If games or 3D apps feel slow, a faster graphics card may help.", $"The graphics card averaged {gpuHistory:0.#}% use while the CPU averaged {cpuHistory:0.#}% across {historyCount} readings.", "Check your power supply, case space, and connector requirements before buying a graphics card."));
        }
        else
        {
            // The evidence separates the two reasons for falling back: too few samples, or usage
            // that pointed at neither part.
            recommendations.Add(new UpgradeRecommendation("CPU and graphics", "RigCheck has not seen enough of a demanding task to suggest replacing the CPU or graphics card.", historyCount < ProAnalysisEngine.MinimumUsageSamples ? "Run the game or app that feels slow for at least 30 seconds, then scan again." : $"The CPU averaged {cpuHistory:0.#}% and the graphics card {gpuHistory:0.#}%; neither was clearly holding the other back.", "This helps avoid an expensive upgrade based on a short or idle reading.", DiagnosticConfidence.High, false));
        }

        return recommendations;
    }

    /// <summary>
    /// Free slots are slots minus installed modules, never below 0. For example, 4 slots with 2
    /// modules gives "2 RAM slot(s)", while 2 slots with 2 modules gives the no-free-slot message.
    /// </summary>
    private static string BuildUpgradeReadinessSummary(IReadOnlyList<SpecItem> specs)
    {
        var slots = ReadSpecNumber(specs, "Memory", "Memory Slots");
        var modules = ReadSpecNumber(specs, "Memory", "Installed Modules");
        if (slots is not null && modules is not null)
        {
            var free = Math.Max(0, slots.Value - modules.Value);
            return free <= 0 ? "No free RAM slot was detected. Check the exact PC model before planning a memory upgrade." : $"{free} RAM slot(s) appear to be free. Check your PC model before buying memory.";
        }

        // This generic text is used whenever either count is missing or unreadable.
        return "See Technical details for compatibility information. Upgrade suggestions appear only when the scan finds a likely limit.";
    }
}
