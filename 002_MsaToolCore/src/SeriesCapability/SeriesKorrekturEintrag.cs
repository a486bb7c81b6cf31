/*
 * Records one correction of a measurement: its row, time, cavity, old and new value, and the time
 * of the correction.
 */
namespace MsaTool.Core.SeriesCapability;

public sealed record SeriesKorrekturEintrag
{
    public required int RowIndex { get; init; }
    public required DateTime Zeitpunkt { get; init; }
    public required int Kavitaet { get; init; }
    public required double AlterWert { get; init; }
    public required double NeuerWert { get; init; }
    public required DateTime KorrigiertAm { get; init; }
}
