/*
 * Bundles a setup with its measurements, corrections and a revision number.
 */
namespace MsaTool.Core.SeriesCapability;

public sealed record SeriesSnapshot(
    SeriesSetup Setup,
    IReadOnlyList<SeriesMeasurementPoint> Messwerte,
    IReadOnlyList<SeriesKorrekturEintrag> Korrekturen,
    long Revision);
