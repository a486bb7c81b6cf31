namespace MsaTool.Core.Administration;

/// <summary>
/// Treffer einer Dateisuche nach Messsystemanalyse-Dateien.
/// </summary>
public sealed record MsaArchivTreffer
{
    public required string Dateiname { get; init; }
    public required string Dateipfad { get; init; }
    /// <summary>
    /// Plain DateTime; this record does not fix whether it is local or UTC.
    /// </summary>
    public required DateTime GeaendertAm { get; init; }
}
