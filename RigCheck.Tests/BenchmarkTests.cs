/*
 * Runs the real ProBenchmarkService on this machine and saves the results through ProHistoryStore
 * in a temporary folder. It then checks how CompareToHistory judges a score against earlier runs
 * of the same name and unit.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class BenchmarkTests
{
    [Fact]
    public async Task ARealRunIsStoredAndComparedWithTheHistory()
    {
        var store = new ProHistoryStore(Make.TempDir());

        var results = await new ProBenchmarkService().RunAsync();
        await store.SaveBenchmarksAsync(results);
        var compared = ProBenchmarkService.CompareToHistory(results, await store.LoadBenchmarksAsync());

        // The first four results always come in this order.
        Assert.Equal([ProBenchmarkService.CpuSingle, ProBenchmarkService.CpuAll, ProBenchmarkService.MemoryCopy, ProBenchmarkService.DriveWrite], results.Take(4).Select(r => r.Name));
        Assert.All(results.Take(3), r => Assert.True(r.Score > 0));
        // The drive write benchmark may be skipped on this machine, in which case its verdict
        // starts with "Skipped" instead of giving a score.
        Assert.True(results[3].Score > 0 || results[3].Verdict.StartsWith("Skipped"));
        // With only the run just saved in history, each scored result is still building a baseline
        // and reports 1 of 3 runs.
        Assert.All(compared.Where(r => r.Score > 0), r => Assert.EndsWith("Learning this PC's normal range (1 of 3 runs)", r.Verdict));
    }

    [Theory]
    [InlineData(440, "MB/s", "slower than this PC's normal")]
    [InlineData(560, "MB/s", "faster than this PC's normal")]
    [InlineData(450, "MB/s", "Within this PC's normal range")]
    [InlineData(440, "GB/s", "Learning this PC's normal range (1 of 3 runs)")]
    [InlineData(0, "MB/s", "Note")]
    public void AScoreIsJudgedAgainstTheLastTenRunsInTheSameUnit(double score, string unit, string verdict)
    {
        var now = DateTimeOffset.Now;
        // Ten 500 MB/s runs from the last ten days, plus a 5000 MB/s run from 20 days back. That
        // run is older than the last ten, so it does not widen the range.
        var history = Enumerable.Range(1, 10).Select(day => new BenchmarkResult("Drive read", 500, "MB/s", null, null, "", now.AddDays(-day)))
            .Append(new BenchmarkResult("Drive read", 5000, "MB/s", null, null, "", now.AddDays(-20)))
            .ToList();

        // The verdict keeps the result's own "Note" text at the start. In the GB/s row no history
        // shares the unit, so it falls back to learning. A score of 0 adds nothing after the note.
        var result = ProBenchmarkService.CompareToHistory([new BenchmarkResult("Drive read", score, unit, null, null, "Note", now)], history).Single();

        Assert.StartsWith("Note", result.Verdict);
        Assert.EndsWith(verdict, result.Verdict);
    }
}
