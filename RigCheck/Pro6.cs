using System.Text;

namespace RigCheck;

public static class ProHardwareChangeDetector
{
    private static readonly string[] DiskDetailSuffixes = [" Connection", " Status", " Details", " Serial"];

    public static IReadOnlyList<string> Fingerprint(IReadOnlyList<SpecItem> specs)
    {
        var lines = new List<string>();
        // Rows are tagged with their area before the pipe, so Compare can name the area from the
        // first segment.
        lines.AddRange(specs.Where(s => s.Category.Equals("CPU", StringComparison.OrdinalIgnoreCase) && s.Name == "Name").Select(s => "CPU|" + s.Value));
        lines.AddRange(specs.Where(s => s.Category.Equals("Memory", StringComparison.OrdinalIgnoreCase) && s.Name is "Installed RAM" or "Installed Modules").Select(s => "Memory|" + s.Name + "|" + s.Value));
        // Only "Name" or "Adapter <number>" rows count, for example "Adapter 2", where s.Name[8..]
        // is "2". "Adapter " is eight characters, so the slice starts at the number. Other Adapter
        // rows are left out.
        lines.AddRange(specs.Where(s => s.Category.Equals("Graphics", StringComparison.OrdinalIgnoreCase) && (s.Name == "Name" || s.Name.StartsWith("Adapter ", StringComparison.Ordinal) && int.TryParse(s.Name[8..], out _))).Select(s => "Graphics|" + s.Value));

        var storage = specs.Where(s => s.Category.Equals("Storage", StringComparison.OrdinalIgnoreCase)).ToList();
        // Only base disk rows are kept. Rows ending in a detail suffix describe a disk and would
        // otherwise be fingerprinted as disks themselves.
        foreach (var disk in storage.Where(s => s.Name is not "Storage" and not "Provider warning" && !DiskDetailSuffixes.Any(x => s.Name.EndsWith(x, StringComparison.Ordinal))))
        {
            // A disk with no Connection row gets an empty type and is kept as internal.
            var type = storage.FirstOrDefault(s => s.Name == disk.Name + " Connection")?.Value ?? string.Empty;
            if (type.Contains("USB", StringComparison.OrdinalIgnoreCase)) continue; // external drives don't count as part of the PC
            lines.Add("Storage|" + disk.Name + "|" + disk.Value);
        }

        lines.AddRange(specs.Where(s => s.Category.Equals("Motherboard", StringComparison.OrdinalIgnoreCase) && s.Name is "Manufacturer" or "Product").Select(s => "Motherboard|" + s.Name + "|" + s.Value));
        // A trailing pipe means an empty value, so that row is dropped. Duplicates are removed and
        // the list is sorted without regard to case, so two scans of the same PC give identical
        // lists.
        return lines.Where(p => !p.EndsWith('|')).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A changed part has no matching line in the other list, so it shows up twice: once as removed
    /// and once as added.
    /// </summary>
    public static IReadOnlyList<HardwareChange> Compare(IReadOnlyList<string> before, IReadOnlyList<string> after)
    {
        // "Memory|Installed RAM|16 GB" is shown as "Installed RAM — 16 GB".
        static string Show(string x) => string.Join(" — ", x.Split('|').Skip(1));
        static string Area(string x) => x.Split('|')[0];
        var changes = new List<HardwareChange>();
        foreach (var removed in before.Except(after, StringComparer.OrdinalIgnoreCase))
            changes.Add(new HardwareChange(Area(removed) + " removed or changed", Show(removed), "Not found now", "Run the Benchmark Suite and a health scan to check the PC after the change."));
        foreach (var added in after.Except(before, StringComparer.OrdinalIgnoreCase))
            changes.Add(new HardwareChange(Area(added) + " added or changed", "Not found before", Show(added), "Run the Benchmark Suite and a health scan to check the PC after the change."));
        // OrderBy is stable, so within one category the removed entries stay ahead of the added
        // ones.
        return changes.OrderBy(c => c.Category, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static bool IsCategory(SpecItem s, string category) => s.Category.Equals(category, StringComparison.OrdinalIgnoreCase);
}

public sealed class ProGamingSessionService
{
    private readonly List<IReadOnlyDictionary<string, double>> _samples = [];

    public bool IsRecording { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    public int SampleCount => _samples.Count;

    public void Start()
    {
        _samples.Clear();
        IsRecording = true;
        StartedAt = DateTimeOffset.Now;
    }

    public void Cancel()
    {
        IsRecording = false;
        _samples.Clear();
    }

    public void Capture(LiveSensorSnapshot snap)
    {
        // Readings taken outside a recording are ignored, so a stray timer tick can't add samples.
        if (!IsRecording) return;
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var metric in snap.Metrics)
        {
            // Metrics with no value are left out of the sample instead of being stored as zero.
            // This keeps them from pulling averages down.
            if (metric.Value is { } v) values[metric.Key] = v;
        }
        _samples.Add(values);
        // The buffer is capped at 7200 samples and the oldest is dropped first. Duration still
        // runs from StartedAt, so on long sessions it can cover more time than the samples do.
        if (_samples.Count > 7200) _samples.RemoveAt(0);
    }

    public ProTestResult? Stop()
    {
        if (!IsRecording) return null;
        IsRecording = false;
        var duration = DateTimeOffset.Now - StartedAt;
        var summary = new Dictionary<string, double>();
        var findings = new List<ProFinding>();

        // Average and peak for each metric that was seen.
        foreach (var (key, name) in new[]
        {
            ("cpu-usage", "CPU use %"), ("gpu-usage", "GPU use %"), ("memory-usage", "RAM use %"),
            ("cpu-temperature", "CPU temperature °C"), ("gpu-temperature", "GPU temperature °C")
        })
        {
            // Each metric is averaged only over the samples that contain it. A sensor that appears
            // partway through still gets a correct average.
            var values = _samples.Where(s => s.ContainsKey(key)).Select(s => s[key]).ToList();
            if (values.Count > 0)
            {
                summary[name + " average"] = values.Average();
                summary[name + " peak"] = values.Max();
            }
        }

        // The summary is built before this check, so a short recording still returns whatever
        // averages it has.
        if (_samples.Count < 6)
        {
            return new ProTestResult("Gaming session analyzer", ProTestStatus.Warning, duration,
                $"Only {_samples.Count} reading(s) were captured. Record for at least a minute of play for useful results.", summary, findings);
        }

        // -1 marks a metric that was never seen. The >= 0 checks below stop a missing GPU or CPU
        // reading from looking like low use.
        var cpuAverage = summary.GetValueOrDefault("CPU use % average", -1);
        var gpuAverage = summary.GetValueOrDefault("GPU use % average", -1);
        if (cpuAverage >= 90 && gpuAverage >= 0 && gpuAverage < 80)
        {
            findings.Add(new ProFinding("CPU limited this session",
                $"The CPU averaged {cpuAverage:0.#}% while the graphics card averaged {gpuAverage:0.#}%.",
                "A saturated CPU can cause uneven frame times and stutter.",
                "Close background apps and lower CPU-heavy settings (view distance, crowd density) before considering an upgrade.",
                ProFindingKind.Performance, DiagnosticLevel.Attention, DiagnosticConfidence.Medium, [new ProEvidence("Gaming session", $"CPU {cpuAverage:0.#}% vs GPU {gpuAverage:0.#}%", 1)]));
        }
        if (gpuAverage >= 95 && cpuAverage >= 0 && cpuAverage < 80)
        {
            findings.Add(new ProFinding("Graphics card limited this session",
                $"The graphics card averaged {gpuAverage:0.#}%.",
                "This is normal in games and means the graphics card sets the frame rate.",
                "Lower resolution or GPU-heavy settings for more frames per second.",
                ProFindingKind.Performance, DiagnosticLevel.Information, DiagnosticConfidence.Medium, [new ProEvidence("Gaming session", $"GPU {gpuAverage:0.#}%", 1)]));
        }
        // A missing temperature reads as -1, so it never trips this check.
        if (summary.GetValueOrDefault("CPU temperature °C peak", -1) >= 90 || summary.GetValueOrDefault("GPU temperature °C peak", -1) >= 88)
        {
            findings.Add(new ProFinding("Ran hot while playing", "A component reached a high temperature during the session.",
                "Heat makes components slow down, which shows as falling frame rates.", "Check fans and dust and improve case airflow.",
                ProFindingKind.Thermal, DiagnosticLevel.Attention, DiagnosticConfidence.High, [new ProEvidence("Gaming session", "Peak temperature", 1)]));
        }
        if (summary.GetValueOrDefault("RAM use % average", -1) >= 90)
        {
            findings.Add(new ProFinding("RAM nearly full while playing", "RAM use averaged over 90%.",
                "When RAM fills up, games stutter while Windows uses the drive instead.", "Close browsers and launchers while playing, or add RAM.",
                ProFindingKind.Performance, DiagnosticLevel.Attention, DiagnosticConfidence.High, [new ProEvidence("Gaming session", "RAM average", 1)]));
        }

        // Only Attention findings cause a warning. The GPU-limited finding is Information, so on
        // its own it still passes.
        var status = findings.Any(f => f.Level == DiagnosticLevel.Attention) ? ProTestStatus.Warning : ProTestStatus.Passed;
        return new ProTestResult("Gaming session analyzer", status, duration, $"Captured {_samples.Count} readings over {duration.TotalMinutes:0.#} minutes.", summary, findings);
    }
}

/// <summary>Answers questions using only evidence RigCheck Pro gathered on this PC.</summary>
public sealed class ProEvidenceAssistant
{
    /// <summary>
    /// Topics are checked in order and the first match wins. "hot" or "temp" therefore sends a
    /// question to temperatures before performance is tried.
    /// </summary>
    private static readonly (string[] words, string topic, ProFindingKind[] kinds, string testName)[] Topics =
    [
        (["hot", "heat", "temp", "fan", "loud", "noise", "cool"], "temperatures", [ProFindingKind.Thermal, ProFindingKind.Noise], "Smart Stress Test"),
        (["crash", "blue", "bsod", "restart", "reboot", "freez", "shut"], "crashes", [ProFindingKind.Crash, ProFindingKind.Stability, ProFindingKind.Power, ProFindingKind.Driver], "Crash Detective"),
        (["disk", "drive", "ssd", "space", "storage", "full"], "storage", [ProFindingKind.Storage], "Storage Life"),
        (["upgrade", "buy", "worth", "new "], "upgrades", [ProFindingKind.Upgrade, ProFindingKind.Performance], "Upgrade Intelligence"),
        (["battery", "charge"], "battery", [ProFindingKind.Battery], "Laptop Health"),
        (["slow", "lag", "stutter", "fps", "perform", "speed"], "performance", [ProFindingKind.Performance, ProFindingKind.Storage, ProFindingKind.Configuration, ProFindingKind.Thermal], "Benchmark Suite")
    ];

    public string Answer(string question, RootCauseResult diagnosis, IReadOnlyList<ProFinding> extraFindings, IReadOnlyList<LiveMetricCard> live, UpgradePlan? plan = null)
    {
        // A null question is treated as empty, which matches no topic and gives the general
        // answer.
        var q = (question ?? string.Empty).ToLowerInvariant();
        // Extra findings come first, so when titles repeat, DistinctBy keeps the extra version
        // over the diagnosis one.
        var findings = extraFindings.Concat(diagnosis.Findings).DistinctBy(f => f.Title).ToList();
        // When nothing matches, the result is the default tuple, and its null topic marks the
        // general branch.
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
            // For upgrades, a non-empty plan counts as evidence, so the "nothing found" line is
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
                // The blank separator is added only when something was written above, so the
                // answer never starts with an empty line.
                sb.AppendLine((sb.Length == 0 ? string.Empty : "\n") + $"Upgrade advice for {plan.Workload}:");
                foreach (var item in plan.Items.Take(3)) sb.AppendLine($" #{item.Priority} {item.Component} - {item.Verdict}: {item.Reason}");
            }
            if (topic.topic is "temperatures" or "performance")
            {
                var liveHits = live.Where(c => c.MaximumValue.HasValue).Select(c => $"{c.Label} now {c.DisplayValue}, peak {c.MaximumValue:0.#} {c.Unit}").ToList();
                if (liveHits.Count > 0) sb.AppendLine("\nLive readings: " + string.Join("; ", liveHits) + ".");
            }
        }
        // This closing line is added on every path, including the general answer.
        sb.AppendLine("\nAnswered on this PC from RigCheck Pro's own scan, sensors and tests. Nothing was uploaded.");
        return sb.ToString();
    }
}
