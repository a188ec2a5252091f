/*
 * Tests the drive, fan and power analysis, which works on SensorValue rows built with Make.Sensor.
 * AnalyzeDrives groups drive sensors into one report per drive and sets a level and summary from
 * wear, spare capacity and temperature. AnalyzeFansAndPower takes the sensors plus a separate CPU
 * temperature and yields findings, rails, fans and power draws, which FormatFansAndPower turns
 * into text. NominalRail maps a rail name to its nominal voltage.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class HardwareInsightsTests
{
    [Fact]
    public void TwoDrivesOfOneModelAreNumberedAndAWornOneComesFirstWithItsReadings()
    {
        // Both drives have the same model name, so only the last argument, nvme0 or nvme1, tells
        // them apart. The CPU sensor is not a drive and must not produce a report.
        SensorValue[] sensors =
        [
            Make.Sensor("Drive", "Samsung 980", "Percentage Used", "Level", 3, "nvme1"),
            Make.Sensor("Drive", "Samsung 980", "Temperature 2", "Temperature", 90, "nvme0"),
            Make.Sensor("Drive", "Samsung 980", "Composite Temperature", "Temperature", 45, "nvme0"),
            Make.Sensor("Drive", "Samsung 980", "Warning Temperature", "Temperature", 84, "nvme0"),
            Make.Sensor("Drive", "Samsung 980", "Remaining Life", "Level", 8, "nvme0"),
            Make.Sensor("Drive", "Samsung 980", "Read Rate", "Throughput", 500, "nvme0"),
            Make.Sensor("CPU", "Ryzen 7", "Package", "Temperature", 70),
        ];

        var reports = ProHardwareInsights.AnalyzeDrives(sensors);

        // Reports are ordered worst first: nvme0, with 8% life left, is ActionRequired and comes
        // first even though it is numbered #2. The #1 and #2 suffixes only keep the two same-model
        // drives apart.
        Assert.Equal([("Samsung 980 (#2)", DiagnosticLevel.ActionRequired, "Replace soon"), ("Samsung 980 (#1)", DiagnosticLevel.Healthy, "Healthy")],
            reports.Select(r => (r.Drive, r.Level, r.Summary)));
        // The verdict sentence comes first, then the temperatures in name order rather than input
        // order, with the warning value labelled as the maker's limit, then remaining life. The
        // Read Rate throughput and the other drive's Percentage Used do not appear.
        Assert.Equal(
        [
            "Only 8% of the drive's life remains. Back up now and plan a replacement.",
            "Composite Temperature: 45 °C",
            "Temperature 2: 90 °C",
            "Warning Temperature (maker's limit): 84 °C",
            "Remaining Life: 8%",
        ], reports[0].Readings);
    }

    /// <summary>
    /// Each row traced: 100% used, or 30% life remaining, gives Attention; 8% spare against a
    /// threshold of 10 gives ActionRequired, while 10 against 10 stays Healthy; 65 °C over a 60 °C
    /// warning gives Attention; 69 °C with a zero warning stays Healthy; a temperature with no wear
    /// sensor gives Information.
    /// </summary>
    [Theory]
    [InlineData(100, -1, -1, -1, -1, -1, DiagnosticLevel.Attention, "Worth watching")]
    [InlineData(-1, 30, -1, -1, -1, -1, DiagnosticLevel.Attention, "Worth watching")]
    [InlineData(-1, -1, 8, 10, -1, -1, DiagnosticLevel.ActionRequired, "Replace soon")]
    [InlineData(-1, -1, 10, 10, -1, -1, DiagnosticLevel.Healthy, "Healthy")]
    [InlineData(3, -1, -1, -1, 65, 60, DiagnosticLevel.Attention, "Worth watching")]
    [InlineData(3, -1, -1, -1, 69, 0, DiagnosticLevel.Healthy, "Healthy")]
    [InlineData(-1, -1, -1, -1, 40, -1, DiagnosticLevel.Information, "No wear data reported")]
    public void WearSparesAndTemperatureSetTheDriveLevel(double used, double remaining, double spare, double threshold, double temperature, double warning, DiagnosticLevel level, string summary)
    {
        // -1 marks a reading to leave out. The filter keeps 0, so the row with warning 0 does send
        // a Warning Temperature sensor of zero.
        var sensors = new (string Name, string Type, double Value)[]
            {
                ("Percentage Used", "Level", used), ("Remaining Life", "Level", remaining), ("Available Spare", "Level", spare),
                ("Available Spare Threshold", "Level", threshold), ("Temperature", "Temperature", temperature), ("Warning Temperature", "Temperature", warning),
            }
            .Where(s => s.Value >= 0).Select(s => Make.Sensor("Drive", "WD Blue", s.Name, s.Type, s.Value)).ToList();

        // Every sensor has the same hardware name and no id, so they must form exactly one report.
        var report = Assert.Single(ProHardwareInsights.AnalyzeDrives(sensors));

        Assert.Equal((level, summary), (report.Level, report.Summary));
    }

    [Fact]
    public void RailsOutOfToleranceAndAStoppedCpuFanAreFoundAndPowerListsTheHeadlineDraws()
    {
        // Traced: +12V at 12.9 is 7.5% over nominal and +5V at 4.4 is 12% under. +3.3V at 4.5 is
        // about 36% over, far enough that it is reported as an uncalibrated sensor rather than a
        // rail fault. CPU Fan at 0 rpm is stopped.
        SensorValue[] sensors =
        [
            Make.Sensor("Motherboard", "Board", "+12V", "Voltage", 12.9),
            Make.Sensor("Motherboard", "Board", "+5V", "Voltage", 4.4),
            Make.Sensor("Motherboard", "Board", "+3.3V", "Voltage", 4.5),
            Make.Sensor("Motherboard", "Board", "CPU Fan", "Fan", 0),
            Make.Sensor("Motherboard", "Board", "Case Fan 1", "Fan", 900),
            Make.Sensor("CPU", "Ryzen 7", "CPU Package", "Power", 65),
            Make.Sensor("CPU", "Ryzen 7", "CPU Cores", "Power", 40),
            Make.Sensor("GPU", "RTX 3070", "GPU Power", "Power", 200),
        ];

        // 65 is the CPU temperature, given separately from the sensor list; it is warm enough for
        // the stopped CPU fan to count.
        var report = ProHardwareInsights.AnalyzeFansAndPower(sensors, 65);
        var text = ProHardwareInsights.FormatFansAndPower(report);

        // The +12V finding (Attention) comes before the worse +5V finding (ActionRequired), so
        // findings follow the order of the rails, not their severity.
        Assert.Equal([("+12V rail is high", DiagnosticLevel.Attention), ("+5V rail is low", DiagnosticLevel.ActionRequired), ("CPU fan is not spinning", DiagnosticLevel.Attention)],
            report.Findings.Select(f => (f.Title, f.Level)));
        Assert.Equal(DiagnosticLevel.Information, report.Rails.Single(r => r.Name == "+3.3V").Level);
        // CPU Cores is left out; only the package draw and the GPU draw are listed.
        Assert.Equal(["CPU Package", "GPU Power"], report.Power.Select(p => p.Name));
        Assert.Contains("sensor not calibrated by this motherboard; ignore", text);
        // The Attention finding is printed with a "[Recommended]" tag, and the text opens with the
        // first finding.
        Assert.StartsWith("[Recommended] +12V rail is high", text);
    }

    /// <summary>
    /// The no-fans finding starts at 75 °C and the CPU-fan finding at 60 °C; one degree below each
    /// threshold raises nothing. A reading of 0.5 rpm still counts as stopped.
    /// </summary>
    [Theory]
    [InlineData("Case Fan", 0, 75, "No fans are spinning while the PC is hot")]
    [InlineData("Case Fan", 0, 74, null)]
    [InlineData("CPU Fan", 0.5, 60, "CPU fan is not spinning")]
    [InlineData("CPU Fan", 0, 59, null)]
    public void StoppedFansMatterOnlyWhenTheCpuIsWarm(string fan, double rpm, double cpuTemperature, string? title)
    {
        var report = ProHardwareInsights.AnalyzeFansAndPower([Make.Sensor("Motherboard", "Board", fan, "Fan", rpm)], cpuTemperature);

        Assert.Equal(title is null ? [] : [title], report.Findings.Select(f => f.Title));
        // The text opens with the all-normal sentence exactly when there are no findings.
        Assert.Equal(title is null, ProHardwareInsights.FormatFansAndPower(report).StartsWith("Fans and power readings look normal."));
    }

    /// <summary>
    /// A leading "+", a space before "V" and a "VSB" suffix all map to the same nominal voltage. A
    /// name with no voltage in it, such as VBAT, gives null.
    /// </summary>
    [Theory]
    [InlineData("+12V", 12.0)]
    [InlineData("3VSB", 3.3)]
    [InlineData("+3.3V", 3.3)]
    [InlineData("5VSB", 5.0)]
    [InlineData("+5 V", 5.0)]
    [InlineData("VBAT", null)]
    public void RailNamesGiveTheirNominalVoltage(string name, double? nominal)
    {
        Assert.Equal(nominal, ProHardwareInsights.NominalRail(name));
    }
}
