/*
 * Display helpers for diagnostics: a status label extension, and records for findings and their
 * supporting evidence that derive confidence and priority text.
 */
namespace RigCheck;

public static class ProTestStatusText
{
    /// <summary>
    /// NotRun is spaced and Running is written out; other values show their enum name.
    /// </summary>
    public static string Label(this ProTestStatus status) => status switch
    {
        ProTestStatus.NotRun => "Not run",
        ProTestStatus.Running => "Running",
        _ => status.ToString()
    };
}

/// <summary>
/// Weight defaults to 1.0 when omitted.
/// </summary>
public sealed record ProEvidence(string Source, string Observation, double Weight = 1.0);

public sealed record ProFinding(
    string Title,
    string Summary,
    string WhyItMatters,
    string RecommendedAction,
    ProFindingKind Kind,
    DiagnosticLevel Level,
    DiagnosticConfidence Confidence,
    IReadOnlyList<ProEvidence> Evidence)
{
    /// <summary>
    /// Produces the enum name followed by "confidence".
    /// </summary>
    public string ConfidenceText => $"{Confidence} confidence";
    /// <summary>
    /// Any level other than ActionRequired or Attention, including values added later, shows as
    /// "Optional".
    /// </summary>
    public string PriorityText => Level switch
    {
        DiagnosticLevel.ActionRequired => "Fix Now",
        DiagnosticLevel.Attention => "Recommended",
        _ => "Optional"
    };
}
