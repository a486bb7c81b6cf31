/*
 * Keeps only Teilenummer, Bauteil and ErstelltAm, matching the same-named fields of SeriesSetup.
 */
namespace MsaTool.Core.SeriesCapability;

public sealed record SeriesSetupSummary
{
    public required string Teilenummer { get; init; }
    public string Bauteil { get; init; } = "";
    public required DateTime ErstelltAm { get; init; }
}
