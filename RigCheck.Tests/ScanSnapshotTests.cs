/*
 * Follows a scan from its rows to stored history. DiagnosticEngine.Analyze rates the rows,
 * CreateSnapshot builds scores, metrics and fingerprints from both the analysis and the rows, and
 * ProHistoryStore saves and reloads the result. The other tests cover LiveMetricTracker, which
 * keeps state across Update calls, and LiveSensorReader, whose output is fed into
 * AnalyzeFansAndPower.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class ScanSnapshotTests
{
    [Fact]
    public async Task TheRowsOfAScanGiveTheSnapshotThatIsSavedAndReadBack()
    {
        // A worn drive with 15% life left, a provider warning row, a USB disk and rows that are
        // not identifying, such as memory use and core layout.
        SpecItem[] specs =
        [
            new("Computer", "Computer Name", "DESK-1"),
            new("CPU", "Name", "Ryzen 7 5800X"), new("CPU", "Core Layout", "Cores: 8, Threads: 16"),
            new("Memory", "Installed RAM", "32 GB"), new("Memory", "Installed Modules", "2"), new("Memory", "Memory Use at Scan", "63%"),
            new("Graphics", "Name", "GeForce RTX 3070"), new("Graphics", "Adapter RAM", "8192 MB"),
            new("Storage", "Disk 0", "Samsung SSD 980 (931.5 GB, SSD)"), new("Storage", "Disk 0 Connection", "NVMe"), new("Storage", "Disk 0 Serial", "S1"),
            new("Storage", "Disk 1", "USB stick (28.9 GB)"), new("Storage", "Disk 1 Connection", "USB"),
            new("Storage Health", "Disk 0 Health Summary", "Healthy"), new("Storage Health", "Disk 0 Estimated Life Remaining", "15%"),
            new("Storage Health", "Provider warning", "Drive reliability counters could not be read from the Windows provider: Access denied", SpecSeverity.Warning),
            new("Drives", "C: Free Space", "42.5% free (395.9 GB of 931.5 GB)"),
            new("Motherboard", "Manufacturer", "ASUS"), new("Motherboard", "Product", "B550-F"),
        ];
        var at = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
        var store = new ProHistoryStore(Directory.CreateTempSubdirectory().FullName);

        // The analysis and the raw rows are both passed, with a fixed time that becomes
        // RecordedAt.
        var snapshot = ProCommandLine.CreateSnapshot(DiagnosticEngine.Analyze(specs), specs, at);
        await store.SaveHealthSnapshotAsync(snapshot);
        await store.SaveHardwareFingerprintAsync(snapshot.HardwareFingerprints);
        var saved = Assert.Single(await store.LoadHealthHistoryAsync());

        // A worn drive (Attention) caps the score at 79; no live temperature leaves cooling at 90.
        Assert.Equal(79, saved.OverallScore);
        Assert.Equal(70, saved.ComponentScores["Storage"]);
        Assert.Equal(90, saved.ComponentScores["Cooling"]);
        Assert.Equal(90, saved.ComponentScores["Scan confidence"]);
        // The metric takes the leading number of "42.5% free (...)" and is keyed by the row label;
        // "15%" likewise becomes 15.
        Assert.Equal(42.5, saved.Metrics["C: Free Space"]);
        Assert.Equal(15, saved.Metrics["Disk 0 Estimated Life Remaining"]);
        // The USB drive and the provider row are not parts of the PC.
        Assert.Equal(
            ["CPU|Ryzen 7 5800X", "Graphics|GeForce RTX 3070", "Memory|Installed Modules|2", "Memory|Installed RAM|32 GB",
             "Motherboard|Manufacturer|ASUS", "Motherboard|Product|B550-F", "Storage|Disk 0|Samsung SSD 980 (931.5 GB, SSD)"],
            saved.HardwareFingerprints);
        // The fingerprint saved separately reads back equal to the snapshot's, in the same order.
        Assert.Equal(saved.HardwareFingerprints, await store.LoadHardwareFingerprintAsync());
    }

    [Fact]
    public void TheTrackerKeepsTheSessionPeakAndHistoryWhenAReadingGoesMissing()
    {
        var tracker = new LiveMetricTracker();
        tracker.Update(new LiveSensorSnapshot([new("cpu-usage", 20), new("cpu-temperature", 71)], []));
        // The second update lists temperature first, yet the cards keep the order in which the
        // keys first appeared.
        tracker.Update(new LiveSensorSnapshot([new("cpu-temperature", 65), new("cpu-usage", 50)], []));
        var cards = tracker.Update(new LiveSensorSnapshot([new("cpu-usage", null), new("cpu-temperature", 60)], []));

        Assert.Equal(["cpu-usage", "cpu-temperature"], cards.Select(c => c.Key));
        var cpu = cards[0];
        // A null reading clears the current value but keeps the session maximum of 50, and it adds
        // nothing to the history [20, 50].
        Assert.Null(cpu.CurrentValue);
        Assert.Equal(50, cpu.MaximumValue);
        Assert.Equal([20, 50], cpu.History);
        Assert.Equal("Not available", cpu.DisplayValue);
        var temperature = cards[1];
        // The current value follows the latest reading, 60, while the maximum stays at 71 from the
        // first update.
        Assert.Equal((60, 71), (temperature.CurrentValue, temperature.MaximumValue));
        Assert.Equal("60 °C", temperature.DisplayValue);
        Assert.EndsWith("Highest this session: 71 °C.", temperature.Detail);
    }

    [Fact]
    public void TheReaderHandsOnHotAdaptersSpinningFansAndThePackageDrawAlone()
    {
        // Each GPU tuple gives a name, a temperature in tenths of a degree and a fan speed: 450
        // becomes 45.0 °C. An adapter reporting 0 gives no temperature sensor. The package counter
        // in milliwatts becomes 45.5 W, and only the PKG counter is kept.
        var sensors = LiveSensorReader.GpuSensors([("Idle card", 450, 0), ("Busy card", 780, 1650), ("Basic Render Driver", 0, 0)])
            .Concat(LiveSensorReader.PackagePower([("RAPL_Package0_PKG", 45_500), ("RAPL_Package0_PP0", 30_000), ("RAPL_Package0_DRAM", 2_000)]))
            .ToList();

        Assert.Equal([("Idle card", 45.0), ("Busy card", 78.0)], sensors.Where(s => s.Type == "Temperature").Select(s => (s.Hardware, s.Value)));
        // The idle card's stopped fan is not listed, so a hot CPU with one spinning fan raises nothing.
        var report = ProHardwareInsights.AnalyzeFansAndPower(sensors, 90);
        // Only the adapter with a non-zero fan speed yields a fan.
        Assert.Equal("Busy card", Assert.Single(report.Fans).Hardware);
        Assert.Empty(report.Findings);
        var power = Assert.Single(report.Power);
        // The package counter comes out named "Package 0", with no other power draw listed.
        Assert.Equal(("Package 0", 45.5), (power.Name, power.Value));
    }
}
