namespace RigCheck.Licensing;

internal static class LicenceGate
{
    public static LicenceStatus? LastStatus { get; private set; }

    /// <summary>The stored status, refreshed once when it needs the server; sets LastStatus.</summary>
    public static Task<LicenceStatus> CheckAsync(LicenceClient client) => throw new NotImplementedException();

    public static bool EnsureLicensed(bool hidden) => false;

    public static void StartBackgroundChecks(App app) { }
}
