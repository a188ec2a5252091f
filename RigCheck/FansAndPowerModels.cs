/*
 * Immutable records hold fan, voltage-rail and power readings with findings for one report.
 */
namespace RigCheck;

/// <summary>
/// Deviation and level are supplied by the caller, not computed from Nominal and Volts.
/// </summary>
public sealed record RailReading(string Name, double Nominal, double Volts, double DeviationPercent, DiagnosticLevel Level);

public sealed record FansAndPowerReport(IReadOnlyList<SensorValue> Fans, IReadOnlyList<RailReading> Rails, IReadOnlyList<SensorValue> Power, IReadOnlyList<ProFinding> Findings);
