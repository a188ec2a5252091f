using System.Diagnostics;

namespace RigCheck;

internal static class SafeLinks
{
    /// <summary>
    /// Only web addresses reach the shell, so a link can never start a program or open a file.
    /// </summary>
    public static void Open(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            AppLogger.Warning("Open link", "Refused a link that is not a web address.");
            return;
        }
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception exception) { AppLogger.Error("Open link", exception); }
    }
}
