/*
 * Checks ProAnalysisEngine's static entry points. Diagnose turns a complaint, scan rows, live
 * metric cards and crash records into a conclusion, a confidence, findings and suggested tests.
 * AnalyzeConfiguration reads memory rows and a power plan name. CreateUpgradePlan ranks components
 * for a workload. Each test builds its inputs inline or through the Make helpers and passes the
 * fixed Now, so the 30-day crash window is measured from a known point.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class AnalysisEngineTests
{
    static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ACrashComplaintIsHeadlinedByTheCrashesNotByAFullDrive()
    {
        CrashRecord[] crashes =
        [
            Make.Crash(CrashKind.BugCheck, Now.AddDays(-1)),
            Make.Crash(CrashKind.BugCheck, Now.AddDays(-2)),
            Make.Crash(CrashKind.HardwareError, Now.AddDays(-40)),
        ];

        // The drive finding is listed first, yet the crash finding headlines, because the
        // complaint is about crashing. The hardware error 40 days back is outside the 30-day
        // window and gives no finding of its own.
        var result = ProAnalysisEngine.Diagnose("My PC crashes in games", [new SpecItem("Drives", "C: Free Space", "3%")], [], crashes, Now);

        Assert.Equal("Windows has crashed (blue screen)", result.Conclusion);
        Assert.Equal(85, result.ConfidencePercent);
        Assert.Equal(["Drive C: is almost full", "Windows has crashed (blue screen)"], result.Findings.Select(f => f.Title));
        // The complaint mentions both crashes and games. The expected list holds gaming and
        // bottleneck tests first, then crash and stability tests, in exactly this order.
        Assert.Equal(["Gaming Session Analyzer", "Bottleneck Finder", "Crash Detective", "Memory Test", "Smart Stress Test", "GPU / VRAM Test"], result.SuggestedTests);
    }

    [Theory]
    [InlineData("It gets too hot", "Graphics card running hot", 85)]
    [InlineData("The battery drains", "Nothing measured so far explains this problem.", 0)]
    [InlineData("Something is odd", "Drive C: is almost full", 85)]
    public void OnlyFindingsThatFitTheComplaintMayHeadlineIt(string problem, string conclusion, int confidence)
    {
        // Both a 3% free-space finding and a GPU at 90 °C are present, and the complaint decides
        // which one may headline. Heat words pick the GPU. A battery complaint matches neither,
        // which gives the no-explanation text and 0 confidence. A complaint with no topic words
        // lets the drive finding headline.
        var result = ProAnalysisEngine.Diagnose(problem, [new SpecItem("Drives", "C: Free Space", "3%")], [Make.Card("gpu-temperature", 90)], null, Now);

        Assert.StartsWith(conclusion, result.Conclusion);
        Assert.Equal(confidence, result.ConfidencePercent);
    }

    [Theory]
    [InlineData("cpu-temperature", 100, 1, "CPU reached its temperature limit")]
    [InlineData("cpu-temperature", 90, 1, "CPU running hot")]
    [InlineData("gpu-temperature", 95, 1, "Graphics card overheating")]
    [InlineData("drive-temperature", 60, 1, "Drive running warm")]
    [InlineData("drive-temperature", 59.9, 1, null)]
    [InlineData("memory-usage", 90, 6, "Memory nearly full")]
    [InlineData("memory-usage", 96, 5, "Memory briefly full")]
    [InlineData("memory-usage", 94, 5, null)]
    public void LiveReadingsGiveAFindingFromTheirThreshold(string key, double peak, int samples, string? title)
    {
        // These rows sit on both sides of each limit. Drive temperature counts at 60 but not at
        // 59.9. Memory at 90 needs 6 samples for "nearly full", while a 96 peak over 5 samples is
        // "briefly full" and 94 over 5 gives nothing.
        var findings = ProAnalysisEngine.Diagnose("", [], [Make.Usage(key, peak, samples)], null, Now).Findings;

        Assert.Equal(title is null ? [] : [title], findings.Select(f => f.Title));
    }

    [Theory]
    [InlineData(95, 50, 6, "CPU is the limit in this workload")]
    [InlineData(50, 97, 6, "Graphics card is the limit in this workload")]
    [InlineData(95, 50, 5, null)]
    public void ABottleneckNeedsSixReadingsOfBothParts(double cpu, double gpu, int gpuSamples, string? title)
    {
        // The last row keeps the same CPU-bound readings but gives the GPU only 5 samples, and no
        // bottleneck finding appears.
        var findings = ProAnalysisEngine.Diagnose("", [], [Make.Usage("cpu-usage", cpu), Make.Usage("gpu-usage", gpu, gpuSamples)], null, Now).Findings;

        Assert.Equal(title is null ? [] : [title], findings.Select(f => f.Title));
    }

    [Theory]
    [InlineData(CrashKind.UnexpectedShutdown, 1, 1, null)]
    [InlineData(CrashKind.UnexpectedShutdown, 2, 1, "Repeated unexpected shutdowns")]
    [InlineData(CrashKind.DisplayDriverReset, 2, 1, "Graphics driver keeps resetting")]
    [InlineData(CrashKind.CorrectedHardwareError, 9, 1, null)]
    [InlineData(CrashKind.CorrectedHardwareError, 10, 1, "Frequent corrected hardware errors")]
    [InlineData(CrashKind.HardwareError, 1, 29, "Windows logged a fatal hardware error")]
    [InlineData(CrashKind.HardwareError, 1, 31, null)]
    [InlineData(CrashKind.HardwareError, 1, -0.01, null)]
    [InlineData(CrashKind.AppCrash, 3, 1, "game.exe keeps crashing")]
    [InlineData(CrashKind.AppHang, 2, 1, null)]
    public void CrashRecordsInTheLastThirtyDaysGiveAFindingFromTheirCount(CrashKind kind, int count, double daysAgo, string? title)
    {
        // Builds count identical records at the same age. The rows show the rules: 29 days counts
        // and 31 does not. A record 0.01 days in the future is also ignored. Shutdowns and driver
        // resets need 2, corrected errors need 10, app crashes need 3 and name the app, and 2
        // hangs give nothing.
        var crashes = Enumerable.Range(0, count).Select(_ => Make.Crash(kind, Now.AddDays(-daysAgo), "game.exe")).ToList();

        var findings = ProAnalysisEngine.Diagnose("", [], [], crashes, Now).Findings;

        Assert.Equal(title is null ? [] : [title], findings.Select(f => f.Title));
    }

    [Theory]
    [InlineData("Slow to start up", "Windows Performance Audit")]
    [InlineData("It restarts randomly", "Crash Detective|Power Analysis|Smart Stress Test")]
    [InlineData("Slower than before", "Performance Benchmark|Windows Performance Audit|Health Timeline|Hardware Changes")]
    [InlineData("Loud fan, weak battery", "Quiet PC Analyzer|Laptop Health")]
    public void TheComplaintChoosesTheSuggestedTests(string problem, string tests)
    {
        // The expected tests are written pipe-separated in each row and split back into an ordered
        // list.
        Assert.Equal(tests.Split('|'), ProAnalysisEngine.Diagnose(problem, [], [], null, Now).SuggestedTests);
    }

    [Theory]
    [InlineData("1", "2", null, "Single RAM stick in a dual-channel PC")]
    [InlineData("1", "1", "Balanced", null)]
    [InlineData("unknown", "2", null, null)]
    [InlineData("2", "4", "Ultimate Power Saver", "Power saver plan is active")]
    public void ConfigurationFindingsNeedNoTestRun(string modules, string slots, string? plan, string? title)
    {
        // The rules: one module in two slots gives the single-stick finding. A module count that
        // does not parse gives nothing. The "Ultimate Power Saver" plan gives the power-saver
        // finding, while "Balanced" or no plan gives none.
        var findings = ProAnalysisEngine.AnalyzeConfiguration([new SpecItem("Memory", "Installed Modules", modules), new SpecItem("Memory", "Memory Slots", slots)], plan);

        Assert.Equal(title is null ? [] : [title], findings.Select(f => f.Title));
    }

    [Fact]
    public void TheUpgradePlanPutsTheMeasuredBottleneckFirstAndFreeSpaceLast()
    {
        SpecItem[] specs =
        [
            new("Graphics", "Adapter RAM", "1024 MB"),
            new("Graphics", "Adapter 2 Adapter RAM", "12 GB"),
            new("Memory", "Installed RAM", "16 GB"),
            new("Drives", "C: Free Space", "10%"),
        ];

        // The CPU-bound readings put the CPU first and the 10% free space last. Item 2 is judged
        // from the adapter RAM rows.
        var plan = ProAnalysisEngine.CreateUpgradePlan("Local AI models", specs, [Make.Usage("cpu-usage", 95), Make.Usage("gpu-usage", 50)]);

        Assert.Equal([(1, "CPU"), (2, "Graphics card memory (VRAM)"), (3, "RAM"), (4, "Storage")], plan.Items.Select(i => (i.Priority, i.Component)));
        Assert.Equal("Worth reviewing", plan.Items[1].Verdict);
    }

    [Theory]
    [InlineData("Video editing", "Total Physical Memory", "31.5 GB", "8 GB", false, "CPU")]
    [InlineData("Gaming", null, null, "4 GB", false, "Graphics card")]
    [InlineData("Music production", "Installed RAM", "16 GB", "8 GB", true, "Audio interface driver")]
    [InlineData("Software development", "Installed RAM", "12 GB", "8 GB", false, "RAM|CPU")]
    [InlineData("Office", "Installed RAM", "16 GB", "8 GB", false, "No urgent upgrade")]
    public void EachWorkloadWeighsItsOwnParts(string workload, string? ramName, string? ram, string vram, bool gpuBound, string components)
    {
        // Every case shares a VRAM row and a 6-core, 12-thread CPU row. The memory row is
        // optional.
        List<SpecItem> specs = [new("Graphics", "Adapter RAM", vram), new("CPU", "Core Layout", "Cores: 6, Threads: 12")];
        // An "Installed RAM" row goes under Memory and any other name goes under Computer. This
        // tests both places the engine reads capacity from.
        if (ramName is not null) specs.Add(new(ramName == "Installed RAM" ? "Memory" : "Computer", ramName, ram!));
        // With gpuBound set, the live cards show a GPU-limited load. Otherwise no live readings
        // are passed.
        LiveMetricCard[] live = gpuBound ? [Make.Usage("cpu-usage", 50), Make.Usage("gpu-usage", 97)] : [];

        var plan = ProAnalysisEngine.CreateUpgradePlan(workload, specs, live);

        // Each workload's expected components are listed pipe-separated in the order the plan
        // ranks them.
        Assert.Equal(components.Split('|'), plan.Items.Select(i => i.Component));
    }
}
