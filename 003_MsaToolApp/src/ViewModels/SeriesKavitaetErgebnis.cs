using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Auswertungsergebnis einer Kavitaet ("Nest") eines Werkzeugs: Faehigkeitsauswertung,
/// Regelkarte und die zugehoerigen Messpunkte.
/// </summary>
public sealed record SeriesKavitaetErgebnis
{
    /// <summary>Kavitaeten-Nummer.</summary>
    public required int Kavitaet { get; init; }

    /// <summary>
    /// Same "Nest n" format as SeriesKavitaetEingabe, so input and result labels line up.
    /// </summary>
    public string Label => $"Nest {Kavitaet}";

    public required SeriesEvaluationResult Evaluation { get; init; }

    public required SeriesControlChartResult Regelkarte { get; init; }

    /// <summary>
    /// Die zu dieser Anzeige-Sicht gehoerenden Messpunkte.
    /// </summary>
    public required IReadOnlyList<SeriesMeasurementPoint> Messwerte { get; init; }
}
