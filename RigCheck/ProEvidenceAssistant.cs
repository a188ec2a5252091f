/*
 * Answers a free-text question from findings already gathered, never from new measurements. The
 * question is lowercased and matched against a keyword table; with no match the reply lists the
 * top three findings by level. With a match it lists related findings, upgrade plan items for the
 * upgrades topic and live sensor peaks for temperatures and performance. Every reply ends with the
 * same on-device note.
 */
using System.Text;

namespace RigCheck;

/// <summary>Answers questions using only evidence RigCheck Pro gathered on this PC.</summary>
public sealed class ProEvidenceAssistant
{
    /// <summary>
    /// Keywords are substring fragments, so "freez" matches "freezing" and "new " with its trailing
    /// space misses a question ending in "new". Each row also holds its related finding kinds and
    /// the test to suggest. The first row with a hit wins, so "hot and slow" counts as
    /// temperatures.
    /// </summary>
    private static readonly (string[] words, string topic, ProFindingKind[] kinds, string testName)[] Topics =
    [
        (["hot", "heat", "temp", "fan", "loud", "noise", "cool"], "temperatures", [ProFindingKind.Thermal, ProFindingKind.Noise], ProAnalysisEngine.StressTest),
        (["crash", "blue", "bsod", "restart", "reboot", "freez", "shut"], "crashes", [ProFindingKind.Crash, ProFindingKind.Stability, ProFindingKind.Power, ProFindingKind.Driver], ProAnalysisEngine.CrashDetectiveTest),
        (["disk", "drive", "ssd", "space", "storage", "full"], "storage", [ProFindingKind.Storage], "Storage Life"),
        (["upgrade", "buy", "worth", "new "], "upgrades", [ProFindingKind.Upgrade, ProFindingKind.Performance], "Upgrade Intelligence"),
        (["battery", "charge"], "battery", [ProFindingKind.Battery], ProAnalysisEngine.LaptopTest),
        (["slow", "lag", "stutter", "fps", "perform", "speed"], "performance", [ProFindingKind.Performance, ProFindingKind.Storage, ProFindingKind.Configuration, ProFindingKind.Thermal], "Benchmark Suite")
    ];

    public string Answer(string question, RootCauseResult diagnosis, IReadOnlyList<ProFinding> extraFindings, IReadOnlyList<LiveMetricCard> live, UpgradePlan? plan = null)
    {
        var q = (question ?? string.Empty).ToLowerInvariant();
        // Extra findings come first, so when a title repeats, DistinctBy keeps the extra finding
        // over the diagnosis one.
        var findings = extraFindings.Concat(diagnosis.Findings).DistinctBy(f => f.Title).ToList();
        // With no match, FirstOrDefault returns the default tuple, whose null topic selects the
        // general answer below.
        var topic = Topics.FirstOrDefault(t => t.words.Any(q.Contains));

        var sb = new StringBuilder();
        if (topic.topic is null)
        {
            sb.AppendLine(findings.Count == 0 ? "Nothing in the current evidence points to a problem." : "The most important thing RigCheck Pro found: " + diagnosis.Conclusion + ".");
            foreach (var f in findings.OrderByDescending(f => f.Level).Take(3))
                sb.AppendLine($"• {f.Title}: {f.Summary} What to do: {f.RecommendedAction}");
            sb.AppendLine("\nAsk about temperatures, crashes, storage, upgrades, battery or performance for a more specific answer.");
        }
        else
        {
            var related = findings.Where(f => topic.kinds.Contains(f.Kind)).OrderByDescending(f => f.Level).ToList();
            // For upgrades, a plan with items answers the question, so the nothing-found line is
            // skipped.
            if (related.Count == 0 && !(topic.topic == "upgrades" && plan?.Items is { Count: > 0 }))
            {
                sb.AppendLine($"Nothing in the current evidence points to a problem with {topic.topic}. Run {topic.testName} to collect more evidence.");
            }
            if (related.Count > 0)
            {
                sb.AppendLine($"On {topic.topic}, RigCheck Pro found:");
                foreach (var f in related.Take(4)) sb.AppendLine($"• {f.Title}: {f.Summary} What to do: {f.RecommendedAction}");
            }
            if (topic.topic == "upgrades" && plan?.Items is { Count: > 0 })
            {
                // A blank separator line is added only when findings were already written above.
                sb.AppendLine((sb.Length == 0 ? string.Empty : "\n") + $"Upgrade advice for {plan.Workload}:");
                foreach (var item in plan.Items.Take(3)) sb.AppendLine($" #{item.Priority} {item.Component} - {item.Verdict}: {item.Reason}");
            }
            if (topic.topic is "temperatures" or "performance")
            {
                // Only cards that report a peak are listed; the peak is formatted to at most one
                // decimal place.
                var liveHits = live.Where(c => c.MaximumValue.HasValue).Select(c => $"{c.Label} now {c.DisplayValue}, peak {c.MaximumValue:0.#} {c.Unit}").ToList();
                if (liveHits.Count > 0) sb.AppendLine("\nLive readings: " + string.Join("; ", liveHits) + ".");
            }
        }
        sb.AppendLine("\nAnswered on this PC from RigCheck Pro's own scan, sensors and tests. Nothing was uploaded.");
        return sb.ToString();
    }
}
