/*
 * Turns live sensor cards, spec items and Windows crash records into findings, a headline cause,
 * suggested tests, configuration findings, sensor explanations and ranked upgrade plans. Diagnose
 * runs the thermal, memory, storage, bottleneck and crash helpers in that order, each appending to
 * one shared findings list, after trimming crash records to a recent window. It then picks a
 * headline only from findings whose kind fits the complaint. CreateUpgradePlan reads RAM, VRAM,
 * core count and free space from specs and usage averages from live cards, and numbers its advice
 * in the order it was added. The class keeps no state beyond its constants; Card, TryUsage and
 * Finding are the shared lookup and construction helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RigCheck;

/// <summary>
/// The reasoning core of RigCheck Pro. Turns problem descriptions plus measured sensor, event-log
/// and configuration data into root causes with exact evidence, a way to test each guess, and an
/// ordered upgrade plan. Everything here is deterministic and names what it measured.
/// </summary>
public static class ProAnalysisEngine
{
    // Min/avg/max over fewer samples than this describe a single moment rather than a workload.
    internal const int MinimumUsageSamples = 6;
    /// <summary>
    /// Temperature thresholds in °C, compared with &gt;=. The lower value of each pair gives an
    /// Attention finding and the higher gives ActionRequired; for example, a CPU peak of 93 °C is
    /// "running hot" and 100 °C is "reached its temperature limit".
    /// </summary>
    internal const double CpuHot = 90d;
    internal const double CpuLimit = 100d;
    internal const double GpuHot = 88d;
    internal const double GpuLimit = 95d;
    /// <summary>
    /// A drive at 65 °C is "running warm" with Medium confidence; only at 70 °C or more is it
    /// "overheating".
    /// </summary>
    internal const double DriveWarm = 60d;
    internal const double DriveHot = 70d;
    /// <summary>
    /// Usage percentages. BusyUsage marks the saturated part, SpareUsage is the ceiling the other
    /// part must stay under, and GpuSaturated is the stricter bar for calling the GPU the limit.
    /// </summary>
    internal const double BusyUsage = 90d;
    internal const double SpareUsage = 80d;
    internal const double GpuSaturated = 95d;
    /// <summary>
    /// Used both to filter crash records and, through TotalDays, to write "in the last 30 days" in
    /// finding text, so changing it changes both.
    /// </summary>
    internal static readonly TimeSpan CrashWindow = TimeSpan.FromDays(30);
    /// <summary>
    /// Test names returned by SuggestTests. Duplicates are removed by comparing these strings, so
    /// each test must keep a distinct name.
    /// </summary>
    internal const string CrashDetectiveTest = "Crash Detective";
    internal const string MemoryTest = "Memory Test";
    internal const string StressTest = "Smart Stress Test";
    internal const string GpuTest = "GPU / VRAM Test";
    internal const string BenchmarkTest = "Performance Benchmark";
    internal const string AuditTest = "Windows Performance Audit";
    internal const string GamingTest = "Gaming Session Analyzer";
    internal const string BottleneckTest = "Bottleneck Finder";
    internal const string PowerTest = "Power Analysis";
    internal const string TimelineTest = "Health Timeline";
    internal const string ChangesTest = "Hardware Changes";
    internal const string QuietTest = "Quiet PC Analyzer";
    internal const string LaptopTest = "Laptop Health";

    /// <summary>
    /// Every finding is returned in the result, but only findings relevant to the complaint can
    /// become the headline. For example, with the problem "PC gets hot" and only a low-space
    /// storage finding, no candidate matches, so the "Nothing measured so far explains this
    /// problem" title is used and confidence is 0.
    /// </summary>
    public static RootCauseResult Diagnose(string problem, IReadOnlyList<SpecItem> specs, IReadOnlyList<LiveMetricCard> live, IReadOnlyList<CrashRecord>? crashes = null, DateTimeOffset? now = null)
    {
        var findings = new List<ProFinding>();
        AddThermalFindings(live, findings);
        AddMemoryFindings(live, findings);
        AddStorageFindings(specs, findings);
        AddBottleneckFindings(live, findings);
        // When now is not given, the current local time anchors the crash window.
        var recent = RecentCrashes(crashes, now ?? DateTimeOffset.Now);
        AddCrashFindings(recent, findings);
        // Tests are chosen from all findings and recent crashes, not only from those relevant to
        // the complaint.
        var tests = SuggestTests(problem, findings, recent);
        // Null means the complaint matched no keyword group, so any finding may headline.
        var relevant = RelevantKinds(problem);
        var candidates = relevant is null ? findings : findings.Where(f => relevant.Contains(f.Kind)).ToList();
        // Ties on level are broken by confidence. LINQ ordering is stable, so remaining ties keep
        // insertion order, which favours thermal findings because they are added first.
        var top = candidates
            .OrderByDescending(f => f.Level)
            .ThenByDescending(f => f.Confidence)
            .FirstOrDefault();
        // Never let an unrelated cause headline an unrelated complaint.
        var primaryTitle = top?.Title
            ?? (relevant is not null && findings.Count > 0
                ? "Nothing measured so far explains this problem. Other things worth knowing are listed below; run the suggested tests to collect more evidence."
                : "No single strong cause is visible yet. Run the suggested tests to collect more evidence.");
        // Converts the headline's confidence to a percentage: High is 85, Medium is 65 and
        // anything else is 45; with no headline it is 0.
        var confidence = top is null ? 0 : top.Confidence switch { DiagnosticConfidence.High => 85, DiagnosticConfidence.Medium => 65, _ => 45 };
        return new RootCauseResult(problem, primaryTitle, confidence, findings, tests);
    }

    /// <summary>Findings that would explain the complaint; null means any finding may be headlined.</summary>
    internal static IReadOnlySet<ProFindingKind>? RelevantKinds(string problem)
    {
        // A null problem is treated as empty text. Keywords are matched as substrings, so
        // "freezing" hits "freez" and "hotter" hits "hot".
        var lower = (problem ?? string.Empty).ToLowerInvariant();
        // Groups are checked in order and the first match wins. "Crashes when hot" takes this
        // thermal group, so a crash-kind finding cannot headline that complaint.
        if (lower.Contains("hot") || lower.Contains("loud") || lower.Contains("fan") || lower.Contains("noise"))
            return new HashSet<ProFindingKind> { ProFindingKind.Thermal, ProFindingKind.Noise, ProFindingKind.Performance };
        // "restart" also catches "restarts" and "restarting"; the power and driver kinds are
        // included because shutdown and display-reset findings use them.
        if (lower.Contains("crash") || lower.Contains("freez") || lower.Contains("restart"))
            return new HashSet<ProFindingKind> { ProFindingKind.Crash, ProFindingKind.Stability, ProFindingKind.Thermal, ProFindingKind.Power, ProFindingKind.Driver };
        if (lower.Contains("battery"))
            return new HashSet<ProFindingKind> { ProFindingKind.Battery, ProFindingKind.Power };
        if (lower.Contains("stutter"))
            return new HashSet<ProFindingKind> { ProFindingKind.Performance, ProFindingKind.Thermal, ProFindingKind.Stability, ProFindingKind.Storage };
        // Reached only when no keyword group matched.
        return null;
    }

    /// <summary>
    /// Keeps records from 30 days before now through five minutes after now, both ends inclusive. A
    /// null list gives an empty list, so callers never see null.
    /// </summary>
    internal static IReadOnlyList<CrashRecord> RecentCrashes(IReadOnlyList<CrashRecord>? crashes, DateTimeOffset now)
        => crashes?.Where(c => c.Timestamp >= now - CrashWindow && c.Timestamp <= now.AddMinutes(5)).ToList()
           ?? new List<CrashRecord>();

    /// <summary>
    /// Each sensor adds at most one finding, the higher tier taking precedence. MaximumValue is
    /// nullable, and a comparison with null is false, so a missing card or a card with no peak adds
    /// nothing.
    /// </summary>
    static void AddThermalFindings(IReadOnlyList<LiveMetricCard> live, List<ProFinding> findings)
    {
        var cpu = Card(live, "cpu-temperature")?.MaximumValue;
        if (cpu >= CpuLimit)
            findings.Add(Finding("CPU reached its temperature limit", $"The CPU reached {cpu:0.#} °C.",
                "At its limit the CPU slows itself down to protect itself, and some systems become unstable.",
                "Check the CPU cooler is seated and its fan spins, clean dust from heatsinks and filters, then run the Smart Stress Test.",
                ProFindingKind.Thermal, DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, "Live sensors", $"CPU peak {cpu:0.#} °C"));
        else if (cpu >= CpuHot)
            findings.Add(Finding("CPU running hot", $"The CPU reached {cpu:0.#} °C.",
                "Some CPUs are designed to run this hot under full load, but it leaves little cooling headroom and can cause slowdowns.",
                "Clean dust from the cooler and case, check fans spin, and compare after the Smart Stress Test.",
                ProFindingKind.Thermal, DiagnosticLevel.Attention, DiagnosticConfidence.High, "Live sensors", $"CPU peak {cpu:0.#} °C"));

        var gpu = Card(live, "gpu-temperature")?.MaximumValue;
        if (gpu >= GpuLimit)
            findings.Add(Finding("Graphics card overheating", $"The graphics card reached {gpu:0.#} °C.",
                "This is at or above the limit of most graphics cards; they slow down and may crash games.",
                "Check the graphics card fans spin, clean dust and improve case airflow, then run the GPU / VRAM Test.",
                ProFindingKind.Thermal, DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, "Live sensors", $"GPU peak {gpu:0.#} °C"));
        else if (gpu >= GpuHot)
            findings.Add(Finding("Graphics card running hot", $"The graphics card reached {gpu:0.#} °C.",
                "High temperatures reduce clock speeds and increase fan noise.",
                "Check fans and airflow, then run the GPU / VRAM Test.",
                ProFindingKind.Thermal, DiagnosticLevel.Attention, DiagnosticConfidence.High, "Live sensors", $"GPU peak {gpu:0.#} °C"));

        var drive = Card(live, "drive-temperature")?.MaximumValue;
        if (drive >= DriveHot)
            findings.Add(Finding("Drive overheating", $"A drive reached {drive:0.#} °C.",
                "Drives slow down to protect themselves when this hot, and heat shortens their life.",
                "Improve airflow over the drive or fit a heatsink to an M.2 SSD.",
                ProFindingKind.Thermal, DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, "Live sensors", $"Drive peak {drive:0.#} °C"));
        else if (drive >= DriveWarm)
            findings.Add(Finding("Drive running warm", $"A drive reached {drive:0.#} °C.",
                "Sustained heat can reduce drive speed during long transfers.",
                "Check airflow around the drive.",
                ProFindingKind.Thermal, DiagnosticLevel.Attention, DiagnosticConfidence.Medium, "Live sensors", $"Drive peak {drive:0.#} °C"));
    }

    /// <summary>
    /// Needs a memory-usage card with at least one reading in its history.
    /// </summary>
    static void AddMemoryFindings(IReadOnlyList<LiveMetricCard> live, List<ProFinding> findings)
    {
        var memory = Card(live, "memory-usage");
        if (memory is null || memory.History.Count == 0)
            return;
        // The average is trusted only with six or more readings. Otherwise the code falls through
        // to the peak test, so four readings of 97% give "Memory briefly full" at Information
        // level rather than "Memory nearly full".
        if (memory.History.Count >= MinimumUsageSamples && memory.History.Average() >= 90)
            findings.Add(Finding("Memory nearly full", $"RAM use averaged {memory.History.Average():0.#}% across {memory.History.Count} readings.",
                "When RAM is full Windows moves data to the much slower drive, causing pauses and stutter.",
                "Close heavy apps you are not using and repeat the task; add RAM only if it stays this high.",
                ProFindingKind.Performance, DiagnosticLevel.Attention, DiagnosticConfidence.High, "Live sensors", $"RAM average {memory.History.Average():0.#}%"));
        else if (memory.MaximumValue >= 95)
            findings.Add(Finding("Memory briefly full", $"RAM use peaked at {memory.MaximumValue:0.#}%.",
                "Short peaks are normal; it matters only if it happens while the PC feels slow.",
                "Watch RAM use while doing the task that feels slow.",
                ProFindingKind.Performance, DiagnosticLevel.Information, DiagnosticConfidence.Medium, "Live sensors", $"RAM peak {memory.MaximumValue:0.#}%"));
    }

    /// <summary>
    /// Looks at each drive spec whose name ends in "Free Space" and adds one finding per drive that
    /// is low enough; values that do not parse as a percentage are skipped.
    /// </summary>
    static void AddStorageFindings(IReadOnlyList<SpecItem> specs, List<ProFinding> findings)
    {
        foreach (var drive in specs.Where(s => s.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase) && s.Name.EndsWith("Free Space", StringComparison.OrdinalIgnoreCase)))
        {
            if (!DiagnosticEngine.TryReadPercentage(drive.Value, out var free))
                continue;
            // Removes the "Free Space" suffix to get the drive label, so a spec named "C: Free
            // Space" is labelled "C:".
            var label = drive.Name[..^"Free Space".Length].Trim();
            // 5% or less is ActionRequired; over 5% up to 15% inclusive is Attention. For example,
            // 15.0% free still gives "low on space".
            if (free <= 5)
                findings.Add(Finding($"Drive {label} is almost full", $"{label} has {free:0.#}% free space.",
                    "Windows updates, temporary files and the page file need free space; a full drive causes slowdowns and failed updates.",
                    "Delete or move files until at least 15% is free.",
                    ProFindingKind.Storage, DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, "Drive scan", $"{label} {free:0.#}% free"));
            else if (free <= 15)
                findings.Add(Finding($"Drive {label} is low on space", $"{label} has {free:0.#}% free space.",
                    "Low space leaves little room for updates and temporary files.",
                    "Remove or move files you do not need.",
                    ProFindingKind.Storage, DiagnosticLevel.Attention, DiagnosticConfidence.High, "Drive scan", $"{label} {free:0.#}% free"));
        }
    }

    /// <summary>
    /// Both usage cards must have at least MinimumUsageSamples readings, otherwise nothing is
    /// added. At most one direction is reported.
    /// </summary>
    static void AddBottleneckFindings(IReadOnlyList<LiveMetricCard> live, List<ProFinding> findings)
    {
        if (!TryUsage(live, "cpu-usage", out var cpu, out var cpuSamples)
            || !TryUsage(live, "gpu-usage", out var gpu, out var gpuSamples))
            return;
        // The reading count shown to the user is the smaller of the two, the number both averages
        // can claim.
        var samples = Math.Min(cpuSamples, gpuSamples);
        // Evidence requires both components to have been measured together under load.
        if (cpu >= BusyUsage && gpu < SpareUsage)
        {
            // A CPU averaging 94% with a GPU at 60% lands here. A CPU at 92% with a GPU at 85%
            // matches neither branch because the GPU is not under SpareUsage.
            findings.Add(new ProFinding("CPU is the limit in this workload", $"The CPU averaged {cpu:0.#}% while the graphics card averaged {gpu:0.#}% over {samples} readings.",
                "The graphics card had spare capacity while the CPU was saturated.",
                "Check background CPU use, then test the same workload again before considering a CPU upgrade.",
                ProFindingKind.Performance, DiagnosticLevel.Attention, DiagnosticConfidence.Medium,
                [new ProEvidence("Live sensors", $"CPU {cpu:0.#}%, GPU {gpu:0.#}%", 1)]));
        }
        else if (gpu >= GpuSaturated && cpu < SpareUsage)
        {
            // Needs the GPU at 95% or more with the CPU under 80%. This is reported as
            // Information, not Attention, because a busy GPU is expected in games.
            findings.Add(new ProFinding("Graphics card is the limit in this workload", $"The graphics card averaged {gpu:0.#}% while the CPU averaged {cpu:0.#}% over {samples} readings.",
                "The graphics card is the busiest part. In games this is normal and means the GPU sets the frame rate.",
                "Lower GPU-heavy settings, or compare a faster graphics card if this workload matters to you.",
                ProFindingKind.Performance, DiagnosticLevel.Information, DiagnosticConfidence.Medium,
                [new ProEvidence("Live sensors", $"GPU {gpu:0.#}%, CPU {cpu:0.#}%", 1)]));
        }
    }

    /// <summary>
    /// Each crash kind has its own trigger count. A single fatal hardware error or blue screen is
    /// enough, unexpected shutdowns and display driver resets need two, and corrected hardware
    /// errors need ten.
    /// </summary>
    static void AddCrashFindings(IReadOnlyList<CrashRecord> recent, List<ProFinding> findings)
    {
        // Recounts the recent list on each call; the list is already limited to the crash window.
        int Count(CrashKind kind) => recent.Count(c => c.Kind == kind);
        // With the 30-day window this is 30, and it matches the filter used in RecentCrashes.
        var days = (int)CrashWindow.TotalDays;

        // Hardware errors are added before blue screens, so at equal level and confidence the
        // earlier finding keeps its place in the stable ordering Diagnose uses.
        if (Count(CrashKind.HardwareError) > 0)
            findings.Add(Finding("Windows logged a fatal hardware error", $"{Count(CrashKind.HardwareError)} fatal WHEA hardware error(s) in the last {days} days.",
                "WHEA errors come from the CPU, memory or PCIe devices reporting a fault they could not correct.",
                "Return any overclock or XMP/EXPO memory profile to default, then run the Memory Test and Smart Stress Test.",
                ProFindingKind.Stability, DiagnosticLevel.ActionRequired, DiagnosticConfidence.High, "Windows events", $"{Count(CrashKind.HardwareError)} fatal WHEA record(s)"));
        if (Count(CrashKind.BugCheck) > 0)
            findings.Add(Finding("Windows has crashed (blue screen)", $"{Count(CrashKind.BugCheck)} blue-screen crash(es) in the last {days} days.",
                "Blue screens are caused by drivers, unstable settings or faulty hardware.",
                "Open Crash Detective to see the stop codes, update the drivers involved, then run the Memory Test.",
                ProFindingKind.Crash, DiagnosticLevel.Attention, DiagnosticConfidence.High, "Windows events", $"{Count(CrashKind.BugCheck)} bugcheck record(s)"));
        // The evidence text names Kernel-Power 41 records, which is how Windows logs an unclean
        // shutdown.
        if (Count(CrashKind.UnexpectedShutdown) >= 2)
            findings.Add(Finding("Repeated unexpected shutdowns", $"{Count(CrashKind.UnexpectedShutdown)} unexpected shutdowns or restarts in the last {days} days.",
                "Windows was not shut down properly. Power cuts, holding the power button, crashes, overheating or power delivery can all cause this; it is not proof of a faulty power supply.",
                "Note what you were doing when it happened, check temperatures, and run the Smart Stress Test.",
                ProFindingKind.Power, DiagnosticLevel.Attention, DiagnosticConfidence.Medium, "Windows events", $"{Count(CrashKind.UnexpectedShutdown)} Kernel-Power 41 record(s)"));
        if (Count(CrashKind.DisplayDriverReset) >= 2)
            findings.Add(Finding("Graphics driver keeps resetting", $"Windows recovered the display driver {Count(CrashKind.DisplayDriverReset)} times in the last {days} days.",
                "Driver resets show as black screens or game crashes and point at the graphics driver, overclock or card.",
                "Install the latest driver from the graphics card maker, remove any GPU overclock, then run the GPU / VRAM Test.",
                ProFindingKind.Driver, DiagnosticLevel.Attention, DiagnosticConfidence.Medium, "Windows events", $"{Count(CrashKind.DisplayDriverReset)} display driver reset(s)"));
        if (Count(CrashKind.CorrectedHardwareError) >= 10)
            findings.Add(Finding("Frequent corrected hardware errors", $"{Count(CrashKind.CorrectedHardwareError)} corrected WHEA errors in the last {days} days.",
                "Corrected errors do not crash the PC, but many of them can be an early sign of unstable hardware or settings.",
                "Return overclocks to default and watch whether the count keeps growing.",
                ProFindingKind.Stability, DiagnosticLevel.Information, DiagnosticConfidence.Low, "Windows events", $"{Count(CrashKind.CorrectedHardwareError)} corrected WHEA record(s)"));

        // Application crashes: the same program repeatedly.
        foreach (var app in recent
            .Where(c => c.Kind is CrashKind.AppCrash or CrashKind.AppHang && !string.IsNullOrWhiteSpace(c.Source))
            .GroupBy(c => c.Source, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 3)
            .OrderByDescending(g => g.Count())
            .Take(3))
        {
            // Records are grouped by source ignoring case, so the key keeps the casing of the
            // first record seen. Only apps with three or more crash or hang records qualify, and
            // at most the three most frequent are reported.
            findings.Add(Finding($"{app.Key} keeps crashing", $"{app.Key} crashed or stopped responding {app.Count()} times in the last {days} days.",
                "Repeated crashes in one app usually point at that app, its add-ons or its settings rather than the PC.",
                $"Update or repair {app.Key}; if it is a game, verify its files.",
                ProFindingKind.Crash, DiagnosticLevel.Information, DiagnosticConfidence.Medium, "Windows events", $"{app.Count()} crash record(s)"));
        }
    }

    /// <summary>Deterministic test suggestions for the problem and the evidence found.</summary>
    internal static IReadOnlyList<string> SuggestTests(string problem, IReadOnlyList<ProFinding> findings, IReadOnlyList<CrashRecord> recent)
    {
        // A null problem is treated as empty text. Keyword tests come first and evidence-based
        // tests are appended after them, which fixes the order of the list.
        var lower = (problem ?? string.Empty).ToLowerInvariant();
        var tests = new List<string>();
        // "restart" contains "start", so restart complaints are kept out of the startup audit.
        // Because of the else, "slow startup" gets only the audit and not the benchmark.
        if (lower.Contains("start") && !lower.Contains("restart")) tests.Add(AuditTest);
        else if (lower.Contains("slow"))
        {
            tests.Add(BenchmarkTest);
            tests.Add(AuditTest);
        }
        // "game" also matches "gaming" and "games".
        if (lower.Contains("stutter") || lower.Contains("game"))
        {
            tests.Add(GamingTest);
            tests.Add(BottleneckTest);
        }
        if (lower.Contains("hot")) tests.Add(StressTest);
        // A crash or freeze complaint gets all four stability tests whether or not any crash
        // records exist.
        if (lower.Contains("crash") || lower.Contains("freez"))
        {
            tests.Add(CrashDetectiveTest);
            tests.Add(MemoryTest);
            tests.Add(StressTest);
            tests.Add(GpuTest);
        }
        if (lower.Contains("restart"))
        {
            tests.Add(CrashDetectiveTest);
            tests.Add(PowerTest);
            tests.Add(StressTest);
        }
        if (lower.Contains("worse") || lower.Contains("before"))
        {
            tests.Add(BenchmarkTest);
            tests.Add(TimelineTest);
            tests.Add(ChangesTest);
        }
        if (lower.Contains("loud") || lower.Contains("fan") || lower.Contains("noise"))
            tests.Add(QuietTest);
        if (lower.Contains("battery"))
            tests.Add(LaptopTest);
        // Any thermal finding, even a warm drive, adds the stress test.
        if (findings.Any(f => f.Kind == ProFindingKind.Thermal))
            tests.Add(StressTest);
        // IsSystemLevel is decided on the crash record itself; any such record adds Crash
        // Detective.
        if (recent.Any(c => c.IsSystemLevel))
            tests.Add(CrashDetectiveTest);
        if (recent.Any(c => c.Kind is CrashKind.BugCheck or CrashKind.HardwareError))
        {
            tests.Add(MemoryTest);
            tests.Add(StressTest);
        }
        // Uses the same threshold of two resets as the display driver finding, so the GPU test
        // appears exactly when that finding can.
        if (recent.Count(c => c.Kind == CrashKind.DisplayDriverReset) >= 2)
            tests.Add(GpuTest);
        // Distinct keeps the first occurrence of each name. For example, "crashes when hot" gives
        // Smart Stress Test, Crash Detective, Memory Test and then GPU / VRAM Test, with the
        // second stress test dropped.
        return tests.Distinct().ToList();
    }

    /// <summary>Hardware configuration problems that need no test run.</summary>
    public static IReadOnlyList<ProFinding> AnalyzeConfiguration(IReadOnlyList<SpecItem> specs, string? activePowerPlan = null)
    {
        // Unlike Diagnose, this uses only spec data and the power plan name, with no live readings
        // or crash records.
        var findings = new List<ProFinding>();
        var modules = DiagnosticEngine.ReadSpecNumber(specs, "Memory", "Installed Modules");
        var slots = DiagnosticEngine.ReadSpecNumber(specs, "Memory", "Memory Slots");
        // The finding needs exactly one installed module and at least two reported slots.
        if (modules == 1 && slots is >= 2)
            findings.Add(Finding("Single RAM stick in a dual-channel PC", $"One RAM stick is installed and the board reports {slots} slots.",
                "Most PCs run memory twice as wide with a matched pair, which helps built-in graphics and CPU-heavy work.",
                "Check the PC or motherboard manual and add a matching stick if supported.",
                ProFindingKind.Configuration, DiagnosticLevel.Attention, DiagnosticConfidence.Medium, "Hardware scan", $"1 module, {slots} slots"));
        // Matches "saver" anywhere in the plan name, ignoring case. The plan name is shown in
        // quotes in the summary and used as the evidence text.
        if (!string.IsNullOrWhiteSpace(activePowerPlan) && activePowerPlan.Contains("saver", StringComparison.OrdinalIgnoreCase))
            findings.Add(Finding("Power saver plan is active", $"Windows is using the \"{activePowerPlan}\" power plan.",
                "Power saver keeps the CPU at low speeds, which makes apps and games slower.",
                "Switch to Balanced in Control Panel > Power Options unless you need maximum battery life.",
                ProFindingKind.Configuration, DiagnosticLevel.Attention, DiagnosticConfidence.High, "Windows power settings", activePowerPlan));
        return findings;
    }

    /// <summary>
    /// Returns fixed guidance for six known sensor keys and a general sentence for any other key.
    /// </summary>
    public static string ExplainSensor(LiveMetricCard card)
    {
        // The peak sentence is added only when the card has a maximum, formatted with one optional
        // decimal and the card's own unit.
        var peak = card.MaximumValue is { } m ? $" Highest this session: {m:0.#} {card.Unit}." : string.Empty;
        // Keys are matched case-sensitively here, while Card matches them ignoring case, so a card
        // found by the analysis may still get the general text.
        return card.Key switch
        {
            "cpu-temperature" => "How hot the processor is. Idle is usually 30-55 °C; under heavy load 70-90 °C is common and some modern CPUs run up to 95-100 °C by design. At the limit the CPU slows itself down." + peak,
            "gpu-temperature" => "How hot the graphics card is. Under gaming load 60-85 °C is typical; above about 88 °C the card starts to slow down and fans get loud." + peak,
            "drive-temperature" => "How hot the drive is. Below 60 °C is fine; NVMe SSDs slow down to protect themselves at around 70 °C." + peak,
            "cpu-usage" => "How busy the processor is. Near 100% while the graphics card has spare capacity shows the CPU is the limit for that task." + peak,
            "gpu-usage" => "How busy the graphics card is. Near 100% in games is normal and means the graphics card sets the frame rate." + peak,
            "memory-usage" => "How much RAM is in use. Above about 90% for long periods Windows starts using the slower drive instead, which causes pauses." + peak,
            _ => "Supporting evidence. RigCheck Pro combines it with other readings before drawing any conclusion." + peak,
        };
    }

    /// <summary>
    /// Orders upgrade advice for a workload. Measured bottlenecks outrank static configuration
    /// gaps; without measurements the advice says it is unmeasured rather than stating a verdict.
    /// </summary>
    public static UpgradePlan CreateUpgradePlan(string workload, IReadOnlyList<SpecItem> specs, IReadOnlyList<LiveMetricCard> live)
    {
        // When the total is only an estimate, headroom lowers each RAM threshold by 1 GB. For
        // example, an estimated 31.8 GB is not below 32 − 1 and adds no RAM item, while a measured
        // 31.8 GB does.
        var memoryGb = DiagnosticEngine.ReadTotalMemoryGb(specs, out var estimated);
        var vramGb = GraphicsMemoryGb(specs);
        var cores = CpuCores(specs);
        // The smallest parsed free-space percentage across all drives. Min over nullable values
        // returns null when no drive parsed, and later checks treat that as "no storage item".
        var freePercent = specs
            .Where(s => s.Category.Equals("Drives", StringComparison.OrdinalIgnoreCase) && s.Name.EndsWith("Free Space", StringComparison.OrdinalIgnoreCase))
            .Select(s => DiagnosticEngine.TryReadPercentage(s.Value, out var p) ? (double?)p : null)
            .Where(v => v is not null)
            .Min();
        // The non-short-circuit & makes both calls run, so both averages are always assigned. The
        // plan counts as measured only if both cards reached the sample minimum.
        var measured = TryUsage(live, "cpu-usage", out var cpuAverage, out _)
            & TryUsage(live, "gpu-usage", out var gpuAverage, out _);
        string Gb(double? v) => v is null ? "unknown" : $"{v:0.#} GB";
        var items = new List<(string Upgrade, string Priority, string Evidence, string Improves)>();
        var headroom = estimated ? 1d : 0d;
        // Workload keywords are matched as substrings of the lowercased text, and the branches
        // below are tried in order: ai, video, development, music, gaming. Only the first match
        // applies.
        var lower = workload.ToLowerInvariant();

        // A measured bottleneck is added before any workload rule, so it always becomes item 1.
        // The GPU verdict is skipped for music workloads.
        if (measured && cpuAverage >= BusyUsage && gpuAverage < SpareUsage)
            items.Add(("CPU", "Likely first upgrade",
                $"Measured: the CPU averaged {cpuAverage:0.#}% while the graphics card averaged {gpuAverage:0.#}%.",
                "Faster CPU-limited work."));
        else if (measured && gpuAverage >= GpuSaturated && cpuAverage < SpareUsage && !lower.Contains("music"))
            items.Add(("Graphics card", "Likely first upgrade",
                $"Measured: the graphics card averaged {gpuAverage:0.#}% while the CPU averaged {cpuAverage:0.#}%.",
                "Higher frame rates or faster GPU work."));

        if (lower.Contains("ai"))
        {
            // Unknown VRAM is treated as too little here, so the item appears with the text
            // "Detected unknown".
            if (vramGb is null or < 8d)
                items.Add(("Graphics card memory (VRAM)", "Biggest gain", $"Detected {Gb(vramGb)} of graphics memory. Local AI models must fit in VRAM to run fast; 8 GB runs small models, 16 GB or more runs larger ones.", "Larger models and much faster replies."));
            else if (vramGb < 16d)
                items.Add(("Graphics card memory (VRAM)", "Worth reviewing", $"Detected {Gb(vramGb)} of graphics memory: fine for small and medium models.", "Room for larger models."));
            // In this branch and the next two, unknown RAM adds an item, because the null check
            // comes before the threshold.
            if (memoryGb is null || memoryGb < 32d - headroom)
                items.Add(("RAM", "Worth upgrading", $"Detected {Gb(memoryGb)} of RAM. 32 GB or more helps load models that do not fit in VRAM.", "Larger models load without heavy paging."));
        }
        else if (lower.Contains("video"))
        {
            if (memoryGb is null || memoryGb < 32d - headroom)
                items.Add(("RAM", "Worth upgrading", $"Detected {Gb(memoryGb)} of RAM; 32 GB is a sensible minimum for 4K editing.", "Smoother timeline playback with effects."));
            // Unknown cores fail the pattern, so no CPU item is added when the core count cannot
            // be read.
            if (cores is < 8)
                items.Add(("CPU", "Worth reviewing", $"Detected {cores} CPU cores; exports and effects scale with more cores.", "Faster exports."));
            if (vramGb is null or < 8d)
                items.Add(("Graphics card", "Worth reviewing", $"Detected {Gb(vramGb)} of graphics memory; GPU effects and hardware encoding benefit from 8 GB or more.", "Faster effects and encoding."));
        }
        else if (lower.Contains("development"))
        {
            if (memoryGb is null || memoryGb < 32d - headroom)
                items.Add(("RAM", memoryGb < 16d - headroom ? "Worth upgrading" : "Worth reviewing", $"Detected {Gb(memoryGb)} of RAM. IDEs, browsers, containers and virtual machines use a lot of memory.", "Less paging with many tools open."));
            if (cores is < 8)
                items.Add(("CPU", "Worth reviewing", $"Detected {cores} CPU cores; builds and tests run faster on more cores.", "Shorter build times."));
        }
        else if (lower.Contains("music"))
        {
            if (memoryGb is null || memoryGb < 16d - headroom)
                items.Add(("RAM", "Worth upgrading", $"Detected {Gb(memoryGb)} of RAM; large sample libraries need 16-32 GB.", "Bigger sample libraries without dropouts."));
            if (cores is < 6)
                items.Add(("CPU", "Worth reviewing", $"Detected {cores} CPU cores; more plugins at low latency need a faster CPU.", "More plugins at lower buffer sizes."));
            // Added for every music workload, whatever the hardware.
            items.Add(("Audio interface driver", "Check first", "Audio dropouts are more often caused by drivers and buffer settings than by slow hardware.", "Use the interface maker's ASIO driver before spending on hardware."));
        }
        else if (lower.Contains("gaming"))
        {
            // Unlike the other branches, unknown RAM or unknown VRAM adds nothing for gaming,
            // since both comparisons fail on null.
            if (memoryGb < 16d - headroom)
                items.Add(("RAM", "Worth upgrading", $"Detected {Gb(memoryGb)} of RAM; current games expect 16 GB.", "Fewer stutters when games load new areas."));
            if (vramGb is < 6d)
                items.Add(("Graphics card", "Worth reviewing", $"Detected {Gb(vramGb)} of graphics memory; recent games often need 8 GB at higher texture settings.", "Higher texture settings without stutter."));
        }
        else if (memoryGb < 8d - headroom)
            items.Add(("RAM", "Worth upgrading", $"Detected {Gb(memoryGb)} of RAM; Windows 11 with a browser needs about 8 GB to feel smooth.", "Less waiting when switching apps."));

        // Applies to every workload. A missing value fails the pattern, so no storage item is
        // added.
        if (freePercent is <= 15)
            items.Add(("Storage", "Free space first", $"A drive has only {freePercent:0.#}% free. Clearing space costs nothing; buy a larger drive only if it fills again.", "Room for updates, projects and caches."));
        // Guarantees at least one item, and its wording depends on whether usage was measured.
        if (items.Count == 0)
            items.Add(("No urgent upgrade", "Keep current hardware",
                measured ? "The measured readings do not show a clear limit for this workload." : "No clear limit from the scan. Run the workload for at least 30 seconds with RigCheck Pro open for measured evidence.",
                "Avoids spending money without a measured reason."));
        // Items are numbered from 1 in the order they were added, so that order is the priority
        // order.
        return new UpgradePlan(workload, items.Select((x, i) => new UpgradePlanItem(i + 1, x.Upgrade, x.Priority, x.Evidence, x.Improves)).ToList());
    }

    /// <summary>
    /// Returns the largest graphics memory among the adapters, in GB, or null if no value parsed.
    /// </summary>
    internal static double? GraphicsMemoryGb(IReadOnlyList<SpecItem> specs)
    {
        double? best = null;
        foreach (var item in specs.Where(s => s.Category.Equals("Graphics", StringComparison.OrdinalIgnoreCase) && s.Name.EndsWith("Adapter RAM", StringComparison.OrdinalIgnoreCase)))
        {
            if (!DiagnosticEngine.TryReadNumber(item.Value, out var amount))
                continue;
            // The unit comes from a substring, with TB checked before MB and anything else taken
            // as GB. For example, "4096 MB" gives 4.
            var gb = item.Value.Contains("TB", StringComparison.OrdinalIgnoreCase) ? amount * 1024 : item.Value.Contains("MB", StringComparison.OrdinalIgnoreCase) ? amount / 1024 : amount;
            if (best is null || gb > best)
                best = gb;
        }
        return best;
    }

    /// <summary>
    /// Reads the first run of digits after the word "Cores" in the CPU core-layout spec; for
    /// example, "Cores: 8, Threads: 16" gives 8.
    /// </summary>
    internal static int? CpuCores(IReadOnlyList<SpecItem> specs)
    {
        var layout = specs.FirstOrDefault(s => s.Category.Equals("CPU", StringComparison.OrdinalIgnoreCase) && s.Name.Equals("Core Layout", StringComparison.OrdinalIgnoreCase))?.Value;
        if (layout is null) return null;
        var index = layout.IndexOf("Cores", StringComparison.OrdinalIgnoreCase);
        if (index < 0) return null;
        // Adding 5 skips the five letters of "Cores" before the digit search starts.
        var digits = new string(layout[(index + 5)..].SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        // Zero, an empty digit run or a number too large for int gives null.
        return int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cores) && cores > 0 ? cores : null;
    }

    /// <summary>
    /// An average is computed whenever there is at least one reading, but true is returned only at
    /// MinimumUsageSamples or more. With no card, samples and average are both 0.
    /// </summary>
    internal static bool TryUsage(IReadOnlyList<LiveMetricCard> live, string key, out double average, out int samples)
    {
        var card = Card(live, key);
        samples = card?.History.Count ?? 0;
        average = samples > 0 ? card!.History.Average() : 0;
        return samples >= MinimumUsageSamples;
    }

    /// <summary>
    /// Takes the first card with the key, ignoring case, or null when none matches.
    /// </summary>
    static LiveMetricCard? Card(IReadOnlyList<LiveMetricCard> live, string key)
        => live.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Wraps one evidence entry built from the source and evidence text, matching the shape the
    /// bottleneck findings build by hand.
    /// </summary>
    static ProFinding Finding(string title, string summary, string why, string action, ProFindingKind kind, DiagnosticLevel level, DiagnosticConfidence confidence, string source, string evidence)
        => new(title, summary, why, action, kind, level, confidence, [new ProEvidence(source, evidence, 1)]);
}
