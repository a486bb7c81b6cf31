namespace MsaTool.Core.SeriesCapability;

public sealed record SeriesMeasurementPoint
{
    /// <summary>
    /// Zeitpunkt must always be set, unlike Kavitaet and RowIndex, which have defaults.
    /// </summary>
    public required DateTime Zeitpunkt { get; init; }
    public required double Wert { get; init; }

    /// <summary>Kavitaet der Messung (1-basiert); Defaultwert 1.</summary>
    public int Kavitaet { get; init; } = 1;

    /// <summary>0-basierter CSV-Zeilenindex der Messung; -1 (Defaultwert) wenn keine
    /// Zeile zugeordnet ist.</summary>
    public int RowIndex { get; init; } = -1;
}
