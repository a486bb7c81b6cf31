namespace MsaTool.Core.Statistics;

/// <summary>
/// Ergebnis der Einzelwert-Regelkarte (Stabilitaetspruefung).
/// </summary>
public sealed record ControlChartResult
{
    public required double CenterLine { get; init; }

    public required double UpperControlLimit { get; init; }

    public required double LowerControlLimit { get; init; }

    public required bool IsStable { get; init; }

    public required IReadOnlyList<ControlChartViolation> Violations { get; init; }
}
