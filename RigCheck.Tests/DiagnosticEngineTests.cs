/*
 * Checks DiagnosticEngine. Analyze turns scan rows and optional live metric cards into a summary:
 * issues, per-area health cards with scores and levels, an overall score and status, and upgrade
 * advice. CreateSupportReportItems flattens that summary, together with the same scan rows and any
 * live cards, into report rows. Most theories place one row just past a threshold and one just
 * short of it.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class DiagnosticEngineTests
{
    [Fact]
    public void HealthScanFlagsAWornDriveAndTheSupportReportCarriesItWithTheScanRows()
    {
        SpecItem[] specs =
        [
            new("Computer", "Computer Name", "DESK-1"),
            new("Storage Health", "Disk 0 Estimated Life Remaining", "4%"),
            new("Drives", "C: Free Space", "40%"),
            new("Memory", "Installed RAM", "32 GB"),
            new("Memory", "Installed RAM", "32 GB"),
            new("CPU", "Name", "  Ryzen 7 "),
        ];

        // The report is built from the summary made from the same rows, so the two must be passed
        // together.
        var summary = DiagnosticEngine.Analyze(specs);
        var report = DiagnosticEngine.CreateSupportReportItems(summary, specs);

        // 4% estimated life left is enough to make the overall status "Action required".
        Assert.Equal("Action required", summary.OverallStatus);
        Assert.Equal("A storage drive is near its estimated wear limit", Assert.Single(summary.Issues).Title);
        Assert.Equal(35, summary.HealthCards.Single(c => c.Name == "Storage").Score);
        // Cards 90 (cooling unassessed), 35, 100, 100, 100 average 85, capped at 49 by the level.
        Assert.Equal(49, summary.OverallScore);
        // The computer name is the first report row.
        Assert.Equal("DESK-1", report[0].Value);
        // Each issue is copied into the report under its title, as an Error row for an
        // action-required issue.
        Assert.Equal(SpecSeverity.Error, report.Single(r => r.Name == summary.Issues[0].Title).Severity);
        // Report values are trimmed.
        Assert.Equal(["Ryzen 7"], report.Where(r => r.Category == "CPU").Select(r => r.Value));
        // The two identical memory rows appear once.
        Assert.Single(report, r => r.Category == "Memory");
    }

    [Theory]
    [InlineData("Storage Health", "Disk 1 Estimated Life Remaining", "20%", "A storage drive is becoming worn", DiagnosticLevel.Attention)]
    [InlineData("Storage Health", "Disk 0 Temperature", "65 °C", "A storage drive is running hot", DiagnosticLevel.Attention)]
    [InlineData("Storage Health", "Disk 0 Temperature Supported", "75", null, DiagnosticLevel.Healthy)]
    [InlineData("Storage Health", "Disk 0 Uncorrected Errors", "Read 0, Write 3", "A storage drive reported uncorrected errors", DiagnosticLevel.ActionRequired)]
    [InlineData("Storage Health", "Disk 0 Maximum Latency", "12000 ms", "A storage request took unusually long", DiagnosticLevel.Attention)]
    [InlineData("Storage Health", "Disk 0 Health Summary", "Unhealthy", "Windows reports an unhealthy storage device", DiagnosticLevel.ActionRequired, SpecSeverity.Error)]
    [InlineData("Drives", "D: Free Space", "5%", "A drive is almost full", DiagnosticLevel.ActionRequired)]
    [InlineData("Drives", "D: Free Space", "12,5 % of 500 GB", "A drive is low on free space", DiagnosticLevel.Attention)]
    [InlineData("Drives", "D: Free Space", "unknown", null, DiagnosticLevel.Healthy)]
    [InlineData("Memory", "Memory Use at Scan", "91%", "Memory use is very high", DiagnosticLevel.Attention)]
    public void ScanRowsRaiseTheirIssueAtTheirThreshold(string category, string name, string value, string? title, DiagnosticLevel level, SpecSeverity severity = SpecSeverity.Information)
    {
        // Rows default to Information severity. Only the unhealthy-summary case is marked Error by
        // the provider.
        var summary = DiagnosticEngine.Analyze([new SpecItem(category, name, value, severity)]);

        if (title is null) Assert.Empty(summary.Issues);
        else Assert.Equal((title, level), summary.Issues.Select(i => (i.Title, i.Level)).Single());
    }

    [Fact]
    public void IssuesWithOneTitleMergeTheirEvidenceAndCountOnEveryCardTheirTitleNames()
    {
        var summary = DiagnosticEngine.Analyze(
        [
            new SpecItem("Storage Health", "Disk 0 Temperature", "72"),
            new SpecItem("Storage Health", "Disk 1 Temperature", "75"),
            new SpecItem("Storage Health", "Disk 2 Temperature", "61"),
        ]);

        // 72 and 75 are past the overheating mark and 61 only past the hot one. Issues with the
        // same title merge into one, with their evidence joined by "; ".
        Assert.Equal(["A storage drive is overheating", "A storage drive is running hot"], summary.Issues.Select(i => i.Title));
        Assert.Equal("Disk 0 Temperature: 72; Disk 1 Temperature: 75", summary.Issues[0].Evidence);
        // One storage heat issue lowers both the Cooling and the Storage card.
        Assert.Equal(DiagnosticLevel.ActionRequired, summary.HealthCards.Single(c => c.Name == "Cooling").Level);
        Assert.Equal(DiagnosticLevel.ActionRequired, summary.HealthCards.Single(c => c.Name == "Storage").Level);
    }

    [Theory]
    [InlineData(true, "Some hardware checks could not be completed", "Attention needed")]
    [InlineData(false, "Some optional hardware details are unavailable", "Healthy with limited information")]
    public void AProviderErrorHidesTheProviderWarnings(bool withError, string title, string status)
    {
        // A provider warning alone gives only the optional-details issue and a healthy status.
        // Adding an Error row replaces it with the incomplete-checks issue.
        List<SpecItem> specs = [new("Battery", "Battery", "The battery provider is not supported", SpecSeverity.Warning)];
        if (withError) specs.Add(new("Graphics", "WMI Provider", "Access denied", SpecSeverity.Error));

        var summary = DiagnosticEngine.Analyze(specs);

        Assert.Equal(title, Assert.Single(summary.Issues).Title);
        Assert.Equal(status, summary.OverallStatus);
    }

    [Theory]
    [InlineData("cpu-temperature", 100, "The CPU reached a very high temperature")]
    [InlineData("gpu-temperature", 88, "The GPU is running hot")]
    [InlineData("cpu-temperature", 89.9, null)]
    public void TheSessionPeakTemperatureDecidesTheCoolingIssue(string key, double peak, string? title)
    {
        // Only the peak, the second argument, is varied. CPU 100 is very high, GPU 88 is hot, and
        // CPU 89.9 leaves Cooling healthy.
        var summary = DiagnosticEngine.Analyze([], [Make.Card(key, peak, 40)]);

        if (title is null) Assert.Equal(DiagnosticLevel.Healthy, summary.HealthCards.Single(c => c.Name == "Cooling").Level);
        else Assert.Equal(title, Assert.Single(summary.Issues).Title);
    }

    [Theory]
    [InlineData("Memory", "Installed RAM", "8192 MB", "40%", "2", "Memory capacity", true)]
    [InlineData("Computer", "Total Physical Memory", "15.8 GB", "40%", "2", "Memory", false)]
    [InlineData("Memory", "Installed RAM", "16 GB", "88%", "2", "Memory capacity", true)]
    [InlineData("Memory", "Installed RAM", "64 GB", "88%", "1", "Memory configuration", true)]
    public void OnlyTheFirstMemoryAdviceThatFitsIsGiven(string category, string name, string ram, string use, string modules, string title, bool recommended)
    {
        // These four rows decide the memory advice at index 0. 8192 MB reads as 8 GB and 15.8 GB
        // as too close to 16 to advise capacity. 88% use asks for capacity at 16 GB. At 64 GB with
        // 1 of 4 slots filled, the advice is about the configuration.
        var summary = DiagnosticEngine.Analyze(
        [
            new SpecItem(category, name, ram),
            new SpecItem("Memory", "Memory Use at Scan", use),
            new SpecItem("Memory", "Installed Modules", modules),
            new SpecItem("Memory", "Memory Slots", "4"),
        ]);

        var advice = summary.UpgradeRecommendations[0];
        Assert.Equal((title, recommended), (advice.Title, advice.IsRecommended));
    }

    [Theory]
    [InlineData(6, 6, 95, 50, "Processor performance")]
    [InlineData(6, 6, 50, 97, "Graphics performance")]
    [InlineData(6, 5, 95, 50, "CPU and graphics")]
    [InlineData(6, 0, 95, 0, "CPU and graphics")]
    [InlineData(0, 6, 0, 97, "CPU and graphics")]
    public void TheCpuOrGraphicsIsNamedOnlyWithSixReadingsOfBoth(int cpuSamples, int gpuSamples, double cpu, double gpu, string title)
    {
        // A part with 0 samples gets no card at all, which tests a reading that is missing rather
        // than short.
        List<LiveMetricCard> live = [];
        if (cpuSamples > 0) live.Add(Make.Usage("cpu-usage", cpu, cpuSamples));
        if (gpuSamples > 0) live.Add(Make.Usage("gpu-usage", gpu, gpuSamples));

        var summary = DiagnosticEngine.Analyze([new SpecItem("Memory", "Installed RAM", "32 GB")], live);

        // Index 2 is the CPU or graphics advice. It names one part only when both have 6 readings.
        Assert.Equal(title, summary.UpgradeRecommendations[2].Title);
    }

    [Fact]
    public void TheSupportReportFallsBackToOtherNamesAndListsLiveCards()
    {
        // The name and edition rows use fallback row names, and the report still places them
        // first.
        SpecItem[] specs = [new("Computer", "Name", "PC-2"), new("Windows", "Edition", "Windows 11 Pro")];
        var summary = DiagnosticEngine.Analyze(specs);

        var report = DiagnosticEngine.CreateSupportReportItems(summary, specs, [Make.Card("cpu-temperature", 50, 45, 50)]);

        Assert.Equal(["PC-2", "Windows 11 Pro"], report.Take(2).Select(r => r.Value));
        Assert.Equal("No urgent problems were found in the available readings.", report.Single(r => r.Category == "Problems").Value);
        Assert.All(report.Where(r => r.Category == "Upgrade Advice"), r => Assert.Equal(SpecSeverity.Information, r.Severity));
        // The live card shows its current value and session range in °C.
        Assert.StartsWith("Current: 50 °C | Session range 45 °C to 50 °C", report.Single(r => r.Category == "Live Session").Value);
    }
}
