namespace MsaTool.Core.SeriesCapability;

/// <summary>
/// Dokument einer Serie: Bezeichnung, Dateipfad und optional der Originalname der Datei.
/// </summary>
public sealed record SeriesDokument
{
    public required string Bezeichnung { get; init; }

    public required string Dateipfad { get; init; }

    /// <summary>
    /// Null is allowed; both other properties must be set.
    /// </summary>
    public string? Originalname { get; init; }
}
