/*
 * Records that carry diagnostic results: per-area health cards, issues whose priority label and
 * explanation are derived from their level, and upgrade suggestions.
 */
namespace RigCheck;

public sealed record HealthCard(
    string Name,
    string Status,
    string Summary,
    DiagnosticLevel Level,
    int Score);

/// <summary>
/// Issues can be created without TechnicalDetails, which then stays an empty string.
/// </summary>
public sealed record DiagnosticIssue(
    string Title,
    string WhatItMeans,
    string RecommendedAction,
    DiagnosticLevel Level,
    DiagnosticConfidence Confidence,
    string Evidence,
    string TechnicalDetails = "")
{
    /// <summary>
    /// Any level other than ActionRequired or Attention falls through to Optional.
    /// </summary>
    public string ActionPriority => Level switch
    {
        DiagnosticLevel.ActionRequired => "Fix Now",
        DiagnosticLevel.Attention => "Recommended",
        _ => "Optional"
    };
    /// <summary>
    /// This uses the same three-way split as ActionPriority, so the label and its explanation
    /// always agree for a given level.
    /// </summary>
    public string WhyItMatters => Level switch
    {
        DiagnosticLevel.ActionRequired => "This finding can affect reliability, data safety, temperatures or normal PC operation and should be dealt with promptly.",
        DiagnosticLevel.Attention => "This is not an emergency, but dealing with it can improve reliability, performance or prevent the issue becoming more serious.",
        _ => "This is useful supporting information rather than an urgent fault."
    };
}

public sealed record UpgradeRecommendation(
    string Title,
    string Recommendation,
    string Evidence,
    string ExpectedBenefit,
    DiagnosticConfidence Confidence = DiagnosticConfidence.Medium,
    bool IsRecommended = true);
