namespace RigCheck.Licensing;

/// <summary>Plain-language result of trying to use a licence key.</summary>
internal sealed record ActivationResult(
    ActivationKind Kind,
    string Message,
    LicenceStatus? Status = null,
    string? ActiveOn = null);

/// <summary>
/// What we keep on disk: the key, the lease we were last granted, when we last heard
/// from the server, and the server's signature over that lease.
/// </summary>
internal sealed record StoredLicence(string Key, string Lease, string? Seen = null, string? Seal = null);
