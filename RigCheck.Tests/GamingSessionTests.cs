/*
 * Checks ProGamingSessionService. A session is opened with Start, fed snapshots through Capture
 * and closed with Stop, which returns the result once and null after that. Findings need six
 * samples, and a capture made before Start does not count.
 */
using Xunit;

namespace RigCheck.Tests;

public sealed class GamingSessionTests
{
    /// <summary>
    /// GPU use and CPU temperature may be null to stand for a missing reading.
    /// </summary>
    static LiveSensorSnapshot Snapshot(double cpu, double? gpu, double ram = 50, double? cpuTemperature = null) =>
        new([new("cpu-usage", cpu), new("gpu-usage", gpu), new("memory-usage", ram), new("cpu-temperature", cpuTemperature)], []);

    [Fact]
    public void ARecordedSessionNamesTheCpuLimitAndTheHeat()
    {
        var session = new ProGamingSessionService();
        // This capture comes before Start. The 95 average below shows it was not counted.
        session.Capture(Snapshot(10, 10));
        session.Start();
        for (var i = 0; i < 6; i++) session.Capture(Snapshot(95, 60, cpuTemperature: 91));

        var result = session.Stop()!;

        Assert.Equal(ProTestStatus.Warning, result.Status);
        Assert.Equal(["CPU limited this session", "Ran hot while playing"], result.Findings.Select(f => f.Title));
        Assert.Equal(95, result.Metrics["CPU use % average"]);
        // No GPU temperature was captured, so that average is left out, not given as zero.
        Assert.False(result.Metrics.ContainsKey("GPU temperature °C average"));
        Assert.Null(session.Stop());
    }

    [Theory]
    [InlineData(5, 95, 60.0, 50, ProTestStatus.Warning, "")]
    [InlineData(6, 50, 97.0, 50, ProTestStatus.Passed, "Graphics card limited this session")]
    [InlineData(6, 95, null, 50, ProTestStatus.Passed, "")]
    [InlineData(6, 50, 50.0, 92, ProTestStatus.Warning, "RAM nearly full while playing")]
    public void ShortSessionsAndMissingReadingsDecideNothing(int samples, double cpu, double? gpu, double ram, ProTestStatus status, string titles)
    {
        var session = new ProGamingSessionService();
        session.Start();
        // The rows show the rules. Five samples give a Warning with no findings. A missing GPU
        // reading blocks any limit finding. RAM at 92 gives its own finding with a Warning.
        for (var i = 0; i < samples; i++) session.Capture(Snapshot(cpu, gpu, ram));

        var result = session.Stop()!;

        Assert.Equal(status, result.Status);
        Assert.Equal(titles, string.Join("|", result.Findings.Select(f => f.Title)));
    }
}
