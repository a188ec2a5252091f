/*
 * Tests ProHistoryStore, which keeps health snapshots, a comparison baseline, benchmarks and the
 * hardware fingerprint as JSON files under one root folder. Each test creates a fresh store on
 * that folder, and some create a second one or write the files directly, to check what is actually
 * on disk.
 */
using System.Text.Json;
using Xunit;

namespace RigCheck.Tests;

public sealed class HistoryStoreTests
{
    /// <summary>
    /// A fixed UTC starting point; each snapshot is offset from it by whole days.
    /// </summary>
    static readonly DateTimeOffset Start = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every snapshot has a score of 80 and empty data, so RecordedAt is the only thing that tells
    /// them apart.
    /// </summary>
    static HealthSnapshot Snapshot(int day) => new(Start.AddDays(day), 80, new Dictionary<string, int>(), new Dictionary<string, double>(), []);

    [Fact]
    public async Task HealthHistoryAndTheBaselineSurviveAReload()
    {
        var root = Make.TempDir();
        var store = new ProHistoryStore(root);

        await store.SaveHealthSnapshotAsync(Snapshot(2));
        // Day 2 is saved before day 1, yet the history loads back oldest first.
        await store.SaveHealthSnapshotAsync(Snapshot(1));
        await store.SaveBaselineAsync(Snapshot(1));
        // A second store on the same folder can only see what the first one wrote to disk.
        var reloaded = new ProHistoryStore(root);

        Assert.Equal([Start.AddDays(1), Start.AddDays(2)], (await reloaded.LoadHealthHistoryAsync()).Select(s => s.RecordedAt));
        Assert.Equal(Start.AddDays(1), (await reloaded.LoadBaselineAsync())!.RecordedAt);
        await reloaded.ClearBaselineAsync();
        Assert.Null(await reloaded.LoadBaselineAsync());
    }

    [Fact]
    public async Task TheHealthHistoryKeepsTheNewestYear()
    {
        var root = Make.TempDir();
        // Days 1 to 365 are written straight into the file. Adding day 400 makes 366 entries, and
        // the store keeps 365 by count, not by age. Only day 1 is dropped, leaving days 2 to 400.
        File.WriteAllText(Path.Combine(root, "health-history.json"), JsonSerializer.Serialize(Enumerable.Range(1, 365).Select(Snapshot)));
        var store = new ProHistoryStore(root);

        await store.SaveHealthSnapshotAsync(Snapshot(400));
        var history = await store.LoadHealthHistoryAsync();

        Assert.Equal(365, history.Count);
        Assert.Equal((Start.AddDays(2), Start.AddDays(400)), (history[0].RecordedAt, history[^1].RecordedAt));
    }

    [Fact]
    public async Task ADamagedFileLoadsEmptyAndIsKeptAside()
    {
        var root = Make.TempDir();
        // Unfinished JSON in both files. Each load must give an empty or null result, and a copy
        // with ".bad" appended to the name must exist.
        File.WriteAllText(Path.Combine(root, "benchmark-history.json"), "[{");
        File.WriteAllText(Path.Combine(root, "comparison-baseline.json"), "{");
        var store = new ProHistoryStore(root);

        Assert.Empty(await store.LoadBenchmarksAsync());
        Assert.Null(await store.LoadBaselineAsync());
        Assert.True(File.Exists(Path.Combine(root, "benchmark-history.json.bad")));
        Assert.True(File.Exists(Path.Combine(root, "comparison-baseline.json.bad")));
    }

    [Fact]
    public async Task SkippedBenchmarksAndRepeatedFingerprintLinesAreNotStored()
    {
        var store = new ProHistoryStore(Make.TempDir());

        // Benchmark A, with the status "Skipped", is not stored; B, with an empty status, is.
        await store.SaveBenchmarksAsync([new("A", 0, "MB/s", null, null, "Skipped", Start), new("B", 10, "MB/s", null, null, "", Start)]);
        // "cpu|RYZEN" repeats "CPU|Ryzen" apart from letter case and is dropped. The entries that
        // remain are stored in alphabetical order.
        await store.SaveHardwareFingerprintAsync(["Memory|16 GB", "CPU|Ryzen", "cpu|RYZEN"]);

        Assert.Equal(["B"], (await store.LoadBenchmarksAsync()).Select(b => b.Name));
        Assert.Equal(["CPU|Ryzen", "Memory|16 GB"], await store.LoadHardwareFingerprintAsync());
    }
}
