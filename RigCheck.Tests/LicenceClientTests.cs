/*
 * Tests LicenceClient: activation over HTTP against a local server on the loopback address,
 * behaviour when nothing answers, and the check of a stored lease. StatusFor is driven directly
 * with an ECDsa P-256 key to show how a verified lease, the machine, the clock, a last-seen time
 * and the build date map to a LicenceState. Leases are signed with LicenceLeaseCodec and written
 * as licence.json in a temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using LicenceServer;
using RigCheck.Licensing;
using Xunit;

namespace RigCheck.Tests;

public sealed class LicenceClientTests
{
    /// <summary>
    /// A well-formed key of five groups of five characters.
    /// </summary>
    private const string Key = "ABCDE-12345-FGHIJ-67890-KLMNO";
    /// <summary>
    /// The fixed issue time that all lease timings in StatusFor are measured from.
    /// </summary>
    private static readonly DateTimeOffset Issued = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task ActivatingAWellFormedKeyIsRefusedByTheStandInAndLeavesThisPcNotActivated()
    {
        var port = FreePort();
        using var server = new LicenceStandIn(port);
        // The client stores its files in a new temporary folder and sends requests to the
        // LicenceStandIn server on the loopback port.
        var client = new LicenceClient(Directory.CreateTempSubdirectory().FullName, Address(port));

        // Surrounding spaces and lowercase letters do not stop the key from reaching the server.
        // The server answers UnknownKey, so no status comes back and the gate still reports
        // NotActivated.
        var result = await client.ActivateAsync(" abcde-12345-fghij-67890-klmno ", move: false);

        Assert.Equal(ActivationKind.UnknownKey, result.Kind);
        Assert.Null(result.Status);
        Assert.Equal(LicenceState.NotActivated, (await LicenceGate.CheckAsync(client)).State);
    }

    [Fact]
    public async Task EmptyKeyIsRefusedBeforeAnyRequestAndAnUnansweredAddressIsOffline()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The client gets a free port, but no server listens on it.
        var client = new LicenceClient(dir, Address(FreePort()));

        // " ?! " has no key characters left once normalised, so it is rejected without any
        // request.
        Assert.Equal(ActivationKind.Rejected, (await client.ActivateAsync(" ?! ", move: false)).Kind);
        // A well-formed key sent to the unanswered address gives the Offline kind instead of an
        // exception.
        Assert.Equal(ActivationKind.Offline, (await client.ActivateAsync(Key, move: false)).Kind);
        // A refresh throws instead, which the activation window turns into its own message.
        Store(dir, "not-a-lease");
        await Assert.ThrowsAsync<HttpRequestException>(client.RefreshAsync);
    }

    [Fact]
    public void StoredLeaseSignedWithAnotherKeyCountsAsNotActivated()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow;
        // The lease names this PC and is current, but it is signed with a newly created key that
        // StoredStatus is never given. Its signature therefore does not verify and the state is
        // NotActivated.
        Store(dir, LicenceLeaseCodec.Sign(Lease(LicenceClient.MachineId(), now, now.AddYears(1)), otherKey));

        Assert.Equal(LicenceState.NotActivated, new LicenceClient(dir, Address(FreePort())).StoredStatus().State);
    }

    [Fact]
    public void RenewUrlCarriesTheNormalisedKeyAndCampaign() =>
        Assert.Equal("https://rigcheck.example/Apps/rigcheckpro/renew/?key=ABCDE-12345&utm_source=rigcheck_pro&utm_medium=app&utm_campaign=renew",
            LicenceClient.RenewUrl(" abcde-12345 "));

    [Fact]
    public void VerifiedLeaseBecomesAStateByMachineClockBuildDateAndExpiry()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = LicenceLeaseCodec.Sign(Lease("PC1", Issued, Issued.AddYears(1)), key);
        // Rebuilds a stored licence around the same token. "seen" is an optional last-seen time,
        // and the machine defaults to the one the lease names.
        LicenceState State(DateTimeOffset now, DateTimeOffset build, string? seen = null, string machine = "PC1") =>
            LicenceClient.StatusFor(new StoredLicence(Key, token, seen), key, machine, build, now).State;
        // A build made 30 days before issue falls inside the updates period.
        var build = Issued.AddDays(-30);
        // The first instant at which the lease is no longer current.
        var expired = Issued + LicenceLease.Length;

        // Nine minutes before issue is still inside the ten-minute clock tolerance, while eleven
        // minutes below gives ClockWrong.
        Assert.Equal(LicenceState.Active, State(Issued.AddMinutes(-9), build));
        Assert.Equal(LicenceState.NotActivated, State(Issued, build, machine: "PC2"));
        Assert.Equal(LicenceState.ClockWrong, State(Issued.AddMinutes(-11), build));
        // The last-seen time is two days after issue but the clock reads one day after, so the
        // clock has gone backwards.
        Assert.Equal(LicenceState.ClockWrong, State(Issued.AddDays(1), build, seen: Issued.AddDays(2).ToString("O")));
        // An ended updates period is reported before a lapsed lease, since a refresh cannot mend it.
        Assert.Equal(LicenceState.UpdatesEnded, State(expired, Issued.AddYears(1).AddDays(1)));
        // Once the lease has lapsed, a build inside the updates period needs a connection to
        // renew.
        Assert.Equal(LicenceState.NeedsConnection, State(expired, build));
    }

    /// <summary>
    /// The lease expires one LicenceLease.Length after issue, and updates run until the given time.
    /// </summary>
    private static LicenceLease Lease(string machine, DateTimeOffset issued, DateTimeOffset updatesUntil) =>
        new("L1", LicenceLeaseCodec.Mask(Key), machine, "Sam Rig", issued, issued + LicenceLease.Length, updatesUntil);

    private static void Store(string dir, string lease) =>
        File.WriteAllText(Path.Combine(dir, "licence.json"), JsonSerializer.Serialize(new StoredLicence(Key, lease)));

    /// <summary>
    /// Loopback address with the /licence/ path, on the given port.
    /// </summary>
    private static string Address(int port) => $"http://{IPAddress.Loopback}:{port}/licence/";

    private static int FreePort()
    {
        // Port 0 makes the system choose a free port, which is read back before the listener is
        // stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
