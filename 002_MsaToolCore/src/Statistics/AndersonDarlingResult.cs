namespace MsaTool.Core.Statistics;

/// <summary>
/// Ergebnis des Anderson-Darling-Tests auf Normalverteilung. Wenn nicht berechenbar, sind
/// AdValue und PValue NaN.
/// </summary>
public sealed record AndersonDarlingResult
{
    public required bool IsComputable { get; init; }

    /// <summary>
    /// p ≥ alpha: the normality assumption is not rejected. False when not computable.
    /// </summary>
    public required bool IsNormal { get; init; }

    /// <summary>
    /// The A² statistic, without the small-sample correction.
    /// </summary>
    public required double AdValue { get; init; }

    public required double PValue { get; init; }

    public required NormalityStatus Status { get; init; }
}
