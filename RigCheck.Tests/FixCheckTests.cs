/*
 * Checks ProFixCheck. FromTest and FromBenchmarks turn results into keyed measurements, and Record
 * and Load keep them in a JSON file. Compare pairs the before and after values into ProofLines
 * with a direction of 1, 0 or -1, within a noise band for each kind. Verdict sums the lines into
 * one sentence. Record merges into what the file already holds.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class FixCheckTests
{
    /// <summary>
    /// Every benchmark here shares one name and unit, so a before and an after value meet under the
    /// same key.
    /// </summary>
    static BenchmarkResult Benchmark(double score) => new("CPU all cores", score, "MB/s", null, null, "", DateTimeOffset.Now);

    [Fact]
    public void AStoredRunComparedWithTheNextShowsTheFixWorked()
    {
        var store = Path.Combine(Make.TempDir(), "latest-results.json");
        var before = Make.Test("CPU Stress Test", ProTestStatus.Warning, new() { ["Peak CPU °C"] = 90, ["Errors"] = 2, ["Peak GPU °C"] = 70, ["Score"] = 5 });
        var after = Make.Test("CPU Stress Test", ProTestStatus.Passed, new() { ["Peak CPU °C"] = 80, ["Errors"] = 0, ["Peak GPU °C"] = 60, ["Score"] = 9 });

        // Only the before run goes through the file. The after values are compared straight from
        // memory.
        ProFixCheck.Record(ProFixCheck.FromTest(before).Concat(ProFixCheck.FromBenchmarks([Benchmark(200)])), store);
        var lines = ProFixCheck.Compare(
            ProFixCheck.Load(store).ToDictionary(e => e.Key, e => e.Value),
            ProFixCheck.FromTest(after).Concat(ProFixCheck.FromBenchmarks([Benchmark(220)])).ToDictionary());

        // Only three lines are expected, ordered by measure name. The GPU temperature and Score
        // changes from the same test give no line.
        Assert.Equal(["CPU all cores (MB/s)", "CPU Stress Test: Errors", "CPU Stress Test: Peak CPU °C"], lines.Select(l => l.Measure));
        Assert.All(lines, l => Assert.Equal(1, l.Direction));
        Assert.Equal("The fix worked: 3 of 3 measurements improved and none got worse.", ProFixCheck.Verdict(lines));
    }

    [Theory]
    [InlineData(ProTestStatus.Passed, 30, 1)]
    [InlineData(ProTestStatus.Cancelled, 30, 0)]
    [InlineData(ProTestStatus.Passed, 0, 0)]
    public void SkippedRunsAndUnreadableValuesGiveNoMeasurement(ProTestStatus status, int seconds, int count)
    {
        // NaN errors are dropped, leaving one measurement from a passed 30-second run. A cancelled
        // run or a zero-length run gives none at all.
        var test = Make.Test("GPU Test", status, new() { ["Peak GPU °C"] = 80, ["Errors"] = double.NaN }) with { Duration = TimeSpan.FromSeconds(seconds) };

        Assert.Equal(count, ProFixCheck.FromTest(test).Count());
    }

    [Theory]
    [InlineData("Test: X: Peak °C", 80, 78.5, 0)]
    [InlineData("Test: X: Peak °C", 80, 82, -1)]
    [InlineData("Benchmark: Y (MB/s)", 200, 209, 0)]
    [InlineData("Benchmark: Y (MB/s)", 200, 180, -1)]
    [InlineData("Test: X: Errors", 0, 1, -1)]
    [InlineData("Other: Z", 1, 5, null)]
    public void EachKindOfMeasurementHasItsOwnNoiseBand(string key, double before, double after, int? direction)
    {
        // The rows show the bands. A 1.5 °C drop counts as no change but a 2 °C rise is worse. 209
        // against 200 MB/s is no change but 180 is worse. Any new error is worse. A key with
        // neither prefix is not compared.
        var lines = ProFixCheck.Compare(new Dictionary<string, double> { [key] = before }, new Dictionary<string, double> { [key] = after });

        Assert.Equal(direction is null ? [] : [direction.Value], lines.Select(l => l.Direction));
    }

    [Theory]
    [InlineData("1,-1", "Mixed result: 1 improved, 1 got worse.")]
    [InlineData("-1,0", "Worse after the change: 1 of 2 measurements got worse.")]
    [InlineData("0", "No real change in the tested measurements.")]
    [InlineData("", "No test results to compare yet.")]
    public void TheVerdictWeighsImprovementsAgainstRegressions(string directions, string verdict)
    {
        // Each digit becomes a ProofLine with that direction and placeholder values.
        var lines = directions.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(d => new ProofLine("M", 1, 1, "", int.Parse(d))).ToList();

        // The verdict is checked only by how it starts.
        Assert.StartsWith(verdict, ProFixCheck.Verdict(lines));
    }

    [Fact]
    public void TheStoreKeepsEarlierMeasurementsAndStartsAfreshOverADamagedFile()
    {
        var store = Path.Combine(Make.TempDir(), "latest-results.json");
        // A damaged file loads as empty instead of throwing. The first Record then writes over it.
        File.WriteAllText(store, "{ not json");

        Assert.Empty(ProFixCheck.Load(store));
        ProFixCheck.Record([new("A", 1), new("B", 2)], store);
        ProFixCheck.Record([new("A", 3)], store);

        // The second Record updates A and keeps B.
        Assert.Equal([("A", 3.0), ("B", 2.0)], ProFixCheck.Load(store).Select(e => (e.Key, e.Value)).Order());
    }
}
