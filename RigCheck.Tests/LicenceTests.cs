/*
 * Tests LicenceLeaseCodec and LicenceLease. A lease is signed with a P-256 private key and
 * verified with the public key alone, and any altered, foreign or malformed token gives null. The
 * tests also pin the window in which a lease is current, which builds the updates period covers,
 * key normalisation and key masking.
 */
using System.Security.Cryptography;
using RigCheck.Licensing;
using Xunit;

namespace RigCheck.Tests;

public sealed class LicenceTests
{
    static readonly DateTimeOffset Issued = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Expires one LicenceLease.Length after issue; updates last one year.
    /// </summary>
    static readonly LicenceLease Lease = new("lic-1", LicenceLeaseCodec.Mask("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY"), "machine-1", "Sam", Issued, Issued + LicenceLease.Length, Issued.AddYears(1));

    [Fact]
    public void ASignedLeaseVerifiesWithThePublicKeyAlone()
    {
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // ExportParameters(false) leaves out the private key, so this key can only verify.
        using var app = ECDsa.Create(server.ExportParameters(false));

        var token = LicenceLeaseCodec.Sign(Lease, server);

        // Verify ignores surrounding whitespace and a trailing newline in the token.
        Assert.Equal(Lease, LicenceLeaseCodec.Verify(" " + token + "\n", app));
        // The first two groups and the last stay visible; each hidden group shows as five bullets.
        Assert.Equal("ABCDE-FGHIJ-•••••-•••••-UVWXY", Lease.MaskedKey);
    }

    [Fact]
    public void AnAlteredForeignOrMalformedTokenIsNoLease()
    {
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = LicenceLeaseCodec.Sign(Lease, server);
        // The payload is the same lease with a different machine, encoded as base64url and joined
        // to the original signature taken from the first '.' onwards.
        var forged = LicenceLeaseCodec.Base64Url(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(Lease with { MachineId = "machine-2" })));

        Assert.Null(LicenceLeaseCodec.Verify(forged + token[token.IndexOf('.')..], server));
        Assert.Null(LicenceLeaseCodec.Verify(token, other));
        // An extra segment, characters outside base64url, and an empty token each give null, not
        // an exception.
        Assert.Null(LicenceLeaseCodec.Verify(token + ".x", server));
        Assert.Null(LicenceLeaseCodec.Verify("!!!.???", server));
        Assert.Null(LicenceLeaseCodec.Verify("", server));
    }

    /// <summary>
    /// The lease is current from exactly ten minutes before issue, while 10.5 minutes before is
    /// not. It stays current until one minute before 14 days have passed, and not at 14 days
    /// exactly, which fixes LicenceLease.Length at 14 days with the end excluded.
    /// </summary>
    [Theory]
    [InlineData(-10.0, true)]
    [InlineData(-10.5, false)]
    [InlineData(14 * 24 * 60 - 1.0, true)]
    [InlineData(14 * 24 * 60 + 0.0, false)]
    public void ALeaseIsCurrentFromTenMinutesBeforeIssueUntilItExpires(double minutesAfterIssue, bool current)
    {
        Assert.Equal(current, Lease.IsCurrent(Issued.AddMinutes(minutesAfterIssue)));
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(1, false)]
    public void UpdatesCoverBuildsUpToTheLastDayInclusive(int daysAfterLastDay, bool covered)
    {
        // A build at 23:00 on the last day is covered, while 23:00 the next day is not, so only
        // the date counts.
        Assert.Equal(covered, Lease.CoversBuild(Lease.UpdatesUntil.Date.AddDays(daysAfterLastDay).AddHours(23)));
    }

    [Theory]
    [InlineData(" ab-1 2!", "AB-12")]
    [InlineData(null, "")]
    public void AKeyTypedByHandIsNormalised(string? typed, string key)
    {
        Assert.Equal(key, LicenceKey.Normalise(typed!));
    }

    [Fact]
    public void AShortKeyIsMaskedWhole()
    {
        // A key of only three groups shows as a single group of five bullets.
        Assert.Equal("•••••", LicenceLeaseCodec.Mask("ABCDE-FGHIJ-KLMNO"));
    }
}
