using System.Text.Json;
using System.Text.Json.Serialization;

namespace RigCheck.Licensing;

/// <summary>
/// A signed, short-lived permission to run the app.
///
/// The server signs this lease with ECDSA (SHA-256) and this app verifies it against a
/// public key. Only the private half lives on the server, so anyone tampering with a
/// local file — or pointing the app at a server they run themselves — cannot produce a
/// lease this copy will accept. The public key is not secret, because it cannot be used
/// to make a lease.
///
/// The lease is machine-locked — it names the machine it was issued to and is only
/// honoured on that machine.
/// </summary>
public sealed record LicenceLease(
    [property: JsonPropertyName("lid")] string LicenceId,
    [property: JsonPropertyName("key")] string MaskedKey,     // never the full key
    [property: JsonPropertyName("mid")] string MachineId,
    [property: JsonPropertyName("who")] string Holder,
    [property: JsonPropertyName("iat")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("exp")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("upd")] DateTimeOffset UpdatesUntil)
{
    /// <summary>
    /// A lease counts as current from ten minutes before its issue time, so a local clock running
    /// slightly behind the server's does not reject a fresh lease, until the instant of expiry,
    /// which is itself excluded.
    /// </summary>
    public bool IsCurrent(DateTimeOffset now) => now >= IssuedAt.AddMinutes(-10) && now < ExpiresAt;
    /// <summary>
    /// Only calendar dates are compared, so a build made any time on the last update day is still
    /// covered.
    /// </summary>
    public bool CoversBuild(DateTimeOffset buildDate) => buildDate.Date <= UpdatesUntil.Date;
    /// <summary>
    /// Fourteen days is the nominal lifetime between issue and expiry.
    /// </summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(14);
}
