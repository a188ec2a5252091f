namespace RigCheck;

internal static class ProCommandLine
{
    public static bool IsCommand(string[] args) => false;

    public static Task<int> RunAsync(string[] args) => Task.FromResult(2);

    /// <summary>The snapshot a scan saves, built here for the quick command and the main window alike.</summary>
    public static HealthSnapshot CreateSnapshot(DiagnosticSummary summary, IReadOnlyList<SpecItem> specs, DateTimeOffset recordedAt) =>
        throw new NotImplementedException();
}
