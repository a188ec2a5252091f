using System.Linq;
using System.Text.Json;

namespace RigCheck.Licensing;

/// <summary>
/// Encoding of a lease for crossing the wire and the disk.
///
/// The format is two base64url segments joined by a dot: the canonical JSON payload
/// and its signature. That is the same shape as a JWT, but unpadded and without the
/// JWS header — there is only the one algorithm, so there is nothing to negotiate and
/// nothing for an attacker to swap.
/// </summary>
public static class LicenceLeaseCodec
{
    /// <summary>
    /// Signing and verification must see identical bytes, so every property is always written, even
    /// when null or default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never };

    public static string Sign(LicenceLease lease, System.Security.Cryptography.ECDsa privateKey)
    {
        // The signature covers these exact UTF-8 bytes; the token carries them verbatim so
        // verification never re-serialises.
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(lease, Json));
        // IEEE P1363: fixed-width r||s. The .NET default is DER, which other languages
        // (Cloudflare's crypto.subtle among them) cannot verify.
        byte[] sig = privateKey.SignData(payload, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Neither base64url segment can contain a dot, so the single separator splits
        // unambiguously.
        return Base64Url(payload) + "." + Base64Url(sig);
    }

    /// <summary>Returns the verified lease, or null if the token is missing, malformed,
    /// or does not carry a valid signature. Everything failing closed here is deliberate:
    /// an unverifiable lease is treated exactly like no lease.</summary>
    public static LicenceLease? Verify(string token, System.Security.Cryptography.ECDsa publicKey)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        // Exactly one dot is required; a three-part JWT-shaped token is rejected here.
        string[] parts = token.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        try
        {
            byte[] payload = FromBase64Url(parts[0]);
            byte[] sig = FromBase64Url(parts[1]);
            // The signature is checked before the payload is parsed, so unsigned JSON never
            // reaches the deserialiser.
            if (!publicKey.VerifyData(payload, sig, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }

            // A payload of the JSON literal null deserialises to null, which callers see the same
            // as a failed check.
            return JsonSerializer.Deserialize<LicenceLease>(payload, Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException
                                       or System.Security.Cryptography.CryptographicException
                                       or ArgumentException)
        {
            // Bad base64, bad JSON, unusable key or signature material all end up here as "no
            // lease".
            return null;
        }
    }

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Decode one unpadded base64url segment or throw FormatException.</summary>
    public static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Padding is restored up to a multiple of four, e.g. a length of 10 gets two '='
        // characters and 12 gets none.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    /// <summary>Show enough of a licence key to recognise it, never enough to use it.
    /// ddddd-ddddd-ddddd-ddddd-ddddd -> ddddd-ddddd-•••••-•••••-ddddd</summary>
    public static string Mask(string key)
    {
        string[] parts = key.Split('-');
        // Keys with fewer than four groups are fully hidden, since keeping the first two and the
        // last would reveal nearly all of them.
        return parts.Length >= 4
            ? string.Join('-', parts.Select((p, i) => i == 0 || i == 1 || i == parts.Length - 1 ? p : "•••••"))
            : "•••••";
    }
}
