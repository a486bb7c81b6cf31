using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.ViewModels;

/// <summary>Evaluation result of one cavity of the series process capability.</summary>
public sealed record SeriesKavitaetErgebnis
{
    /// <summary>Cavity number (1..n).</summary>
    public required int Kavitaet { get; init; }

    /// <summary>Display label ("Cavity n").</summary>
    public string Label => $"Cavity {Kavitaet}";

    /// <summary>Evaluation of the cavity.</summary>
    public required SeriesEvaluationResult Evaluation { get; init; }

    /// <summary>Control chart of the cavity.</summary>
    public required SeriesControlChartResult Regelkarte { get; init; }

    /// <summary>All measurement points of the cavity.</summary>
    public required IReadOnlyList<SeriesMeasurementPoint> Messwerte { get; init; }
}
