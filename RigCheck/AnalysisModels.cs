/*
 * Immutable positional records carry diagnostic results (driver checks, audit entries, root-cause
 * conclusions, ranked upgrade plans and monitoring snapshots) and compare by value rather than by
 * reference.
 */
using System;
using System.Collections.Generic;

namespace RigCheck;

public sealed record DriverHealthRecord(string Device, string Driver, string Version, string Status, string Advice);

public sealed record AuditItem(string Area, string Status, DiagnosticLevel Level, string Detail, string Action);

/// <summary>
/// The record does not bound ConfidencePercent or null-check its lists, so any range must be
/// enforced by whoever builds it.
/// </summary>
public sealed record RootCauseResult(string Problem, string Conclusion, int ConfidencePercent, IReadOnlyList<ProFinding> Findings, IReadOnlyList<string> SuggestedTests);

public sealed record UpgradePlan(string Workload, IReadOnlyList<UpgradePlanItem> Items);

/// <summary>
/// Priority is a plain int with no ordering rule, so the record does not sort items.
/// </summary>
public sealed record UpgradePlanItem(int Priority, string Component, string Verdict, string Reason, string ExpectedBenefit);

public sealed record RemoteMonitorState(DateTimeOffset UpdatedAt, int OverallScore, IReadOnlyDictionary<string, int> ComponentScores, IReadOnlyDictionary<string, double> Metrics, string Status);
