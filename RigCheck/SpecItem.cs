namespace RigCheck;

/// <summary>
/// One row of the hardware scan: a named value within a category. Callers name the severity
/// argument in lower case, so the constructor is written out.
/// </summary>
public sealed record SpecItem
{
    public SpecItem(string category, string name, string value, SpecSeverity severity = SpecSeverity.Information)
    {
        Category = category;
        Name = name;
        Value = value;
        Severity = severity;
    }

    public string Category { get; init; }
    public string Name { get; init; }
    public string Value { get; init; }
    public SpecSeverity Severity { get; init; }
}

/// <summary>The result of a health analysis, in the order Analyze builds it.</summary>
public sealed record DiagnosticSummary(
    string OverallStatus,
    string OverallSummary,
    DiagnosticLevel OverallLevel,
    int OverallScore,
    IReadOnlyList<HealthCard> HealthCards,
    IReadOnlyList<DiagnosticIssue> Issues,
    IReadOnlyList<UpgradeRecommendation> UpgradeRecommendations);

/// <summary>One drive's wear and temperature verdict, with every reading it was based on.</summary>
public sealed record DriveHealthReport(string Drive, DiagnosticLevel Level, string Summary, IReadOnlyList<string> Readings);

/// <summary>A repair shop's own name, contact line and logo for technician reports.</summary>
public sealed record ShopBranding(string Name, string Contact, string? LogoPath = null)
{
    public static readonly ShopBranding None = new(string.Empty, string.Empty);

    public bool HasName => !string.IsNullOrWhiteSpace(Name);
}
