using System.Linq;

namespace RigCheck.Licensing;

/// <summary>
/// A licence key is a short string the customer is given at purchase that switches their
/// copy of the app from the free trial into the paid version.
///
/// We accept it loosely (any case, stray spaces or other stray characters) because it
/// will be retyped by hand.
/// </summary>
internal static class LicenceKey
{
    /// <summary>
    /// Null becomes an empty key; trimming and upper-casing happen before filtering, so " ab-1 2!"
    /// gives "AB-12" and inner spaces vanish.
    /// </summary>
    public static string Normalise(string key) => new string(
        (key ?? string.Empty).Trim().ToUpperInvariant()
            .Where(c => c == '-' || char.IsAsciiLetterOrDigit(c))
            .ToArray());
}
