/*
 * Pairs a cavity number with its baseline mean value.
 */
namespace MsaTool.Core.SeriesCapability;

public sealed record SeriesNestBaselineMittelwert
{
    public required int Kavitaet { get; init; }
    public required double Mittelwert { get; init; }
}
