namespace MsaTool.Core.DataStorage;

/// <summary>
/// Metadaten zu einer Revision einer revisionierten Speicherdatei.
/// </summary>
public sealed record RevisionInfo
{
    public long Revision { get; init; }
    public string ChangedBy { get; init; } = "";
    public string Machine { get; init; } = "";
    /// <summary>
    /// The name implies UTC, but the DateTimeKind is not checked here.
    /// </summary>
    public DateTime ChangedUtc { get; init; }
}
