namespace MsaTool.Core.SeriesCapability;

/// <summary>
/// Berechnete Regelkarte einer Serie. Bei <see cref="SeriesControlChartStatus.Einlaufphase"/> fehlen
/// alle Limit-/Linien-Werte. Die Streuungslinie ist je <see cref="ChartTyp"/> die
/// Moving-Range-Karte (Einzelwerte) bzw. die R-Karte (Stichprobenumfang 2-10).
/// </summary>
public sealed record SeriesControlChartResult
{
    /// <summary>
    /// Eingefroren means the limits come from the fixed baseline and are not recomputed as new
    /// rounds arrive.
    /// </summary>
    public required SeriesControlChartStatus Status { get; init; }

    public required SeriesChartTyp ChartTyp { get; init; }

    public required int BenoetigteBaselineAnzahl { get; init; }

    /// <summary>
    /// Single charts report the total number of rounds; pooled charts report the smallest round
    /// count among the nests.
    /// </summary>
    public required int VorhandeneRundenAnzahl { get; init; }

    public double? CenterLine { get; init; }

    public double? UpperControlLimit { get; init; }

    public double? LowerControlLimit { get; init; }

    public double? StreuungCenterLine { get; init; }

    public double? StreuungUpperControlLimit { get; init; }

    public double? StreuungLowerControlLimit { get; init; }

    /// <summary>
    /// Set from local time via DateTime.Now, not UTC; null during Einlaufphase.
    /// </summary>
    public DateTime? BerechnetAm { get; init; }

    /// <summary>
    /// Pooled-Berechnung: je teilnehmendem Nest der Baseline-Mittelwert (bei X-quer/R-Karten das Mittel
    /// der Gruppen-Mittelwerte). Im Einzelfall null.
    /// </summary>
    public IReadOnlyList<SeriesNestBaselineMittelwert>? NestMittelwerte { get; init; }
}
