/*
 * Records a play session's sensor readings and turns them into a test result with findings. Start
 * clears earlier readings and turns recording on. Capture keeps readings only while recording is
 * on, and Stop or Cancel turn it off. Stop works out the average and peak for each metric. With
 * too few readings it returns a warning and no findings; otherwise it checks those values against
 * the ProAnalysisEngine thresholds. Readings stay in the list after Stop, so SampleCount still
 * reports them until the next Start or Cancel.
 */
namespace RigCheck;

public sealed class ProGamingSessionService
{
    /// <summary>
    /// Oldest reading first. Each dictionary holds only the metrics that had a value in its
    /// snapshot, so two samples can hold different keys.
    /// </summary>
    private readonly List<IReadOnlyDictionary<string, double>> _samples = [];

    public bool IsRecording { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    public int SampleCount => _samples.Count;

    public void Start()
    {
        _samples.Clear();
        IsRecording = true;
        // Stop measures the session length from this wall-clock time.
        StartedAt = DateTimeOffset.Now;
    }

    public void Cancel()
    {
        IsRecording = false;
        _samples.Clear();
    }

    public void Capture(LiveSensorSnapshot snap)
    {
        // Snapshots that arrive before Start, or after Stop or Cancel, are dropped.
        if (!IsRecording) return;
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var metric in snap.Metrics)
        {
            // A metric without a value is left out rather than stored as zero, so it cannot pull
            // an average down. A second key that differs only in case overwrites the first.
            if (metric.Value is { } v) values[metric.Key] = v;
        }
        _samples.Add(values);
        // At most 7200 readings are kept. Past that the oldest is dropped, so a long session is
        // summarised over its most recent readings only.
        if (_samples.Count > 7200) _samples.RemoveAt(0);
    }

    public ProTestResult? Stop()
    {
        // Returns null when not recording, so a second Stop, or a Stop after Cancel, gives no
        // result.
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
            // Each metric is averaged only over the readings that contain it: with 3 samples where
            // CPU use is 40 and 60 in two of them, the average is 50 and the peak is 60.
            var values = _samples.Where(s => s.ContainsKey(key)).Select(s => s[key]).ToList();
            if (values.Count > 0)
            {
                summary[name + " average"] = values.Average();
                summary[name + " peak"] = values.Max();
            }
        }

        // The summary still goes into this result so the averages show, but no findings are drawn
        // from so few readings.
        if (_samples.Count < ProAnalysisEngine.MinimumUsageSamples)
        {
            return new ProTestResult("Gaming session analyzer", ProTestStatus.Warning, duration,
                $"Only {_samples.Count} reading(s) were captured. Record for at least a minute of play for useful results.", summary, findings);
        }

        // -1 marks a metric that was never seen. The >= 0 checks below stop a missing partner
        // metric from reading as idle. For example, a CPU average at or above BusyUsage with no
        // GPU reading gives no CPU-limited finding.
        var cpuAverage = summary.GetValueOrDefault("CPU use % average", -1);
        var gpuAverage = summary.GetValueOrDefault("GPU use % average", -1);
        if (cpuAverage >= ProAnalysisEngine.BusyUsage && gpuAverage >= 0 && gpuAverage < ProAnalysisEngine.SpareUsage)
        {
            findings.Add(new ProFinding("CPU limited this session",
                $"The CPU averaged {cpuAverage:0.#}% while the graphics card averaged {gpuAverage:0.#}%.",
                "A saturated CPU can cause uneven frame times and stutter.",
                "Close background apps and lower CPU-heavy settings (view distance, crowd density) before considering an upgrade.",
                ProFindingKind.Performance, DiagnosticLevel.Attention, DiagnosticConfidence.Medium, [new ProEvidence("Gaming session", $"CPU {cpuAverage:0.#}% vs GPU {gpuAverage:0.#}%", 1)]));
        }
        if (gpuAverage >= ProAnalysisEngine.GpuSaturated && cpuAverage >= 0 && cpuAverage < ProAnalysisEngine.SpareUsage)
        {
            findings.Add(new ProFinding("Graphics card limited this session",
                $"The graphics card averaged {gpuAverage:0.#}%.",
                "This is normal in games and means the graphics card sets the frame rate.",
                "Lower resolution or GPU-heavy settings for more frames per second.",
                ProFindingKind.Performance, DiagnosticLevel.Information, DiagnosticConfidence.Medium, [new ProEvidence("Gaming session", $"GPU {gpuAverage:0.#}%", 1)]));
        }
        if (summary.GetValueOrDefault("CPU temperature °C peak", -1) >= ProAnalysisEngine.CpuHot || summary.GetValueOrDefault("GPU temperature °C peak", -1) >= ProAnalysisEngine.GpuHot)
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

        // Only Attention findings make the status Warning, so a session whose only finding is the
        // GPU-limited one, which is at Information level, still passes.
        var status = findings.Any(f => f.Level == DiagnosticLevel.Attention) ? ProTestStatus.Warning : ProTestStatus.Passed;
        return new ProTestResult("Gaming session analyzer", status, duration, $"Captured {_samples.Count} readings over {duration.TotalMinutes:0.#} minutes.", summary, findings);
    }
}
