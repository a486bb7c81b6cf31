namespace MsaTool.Core.Administration;

/// <summary>
/// Unveraenderlicher Eintrag des Admin-Audit-Logs.
/// </summary>
public sealed record AdminAuditLogEntry
{
    public required DateTimeOffset ZeitpunktUtc { get; init; }

    /// <summary>Angemeldeter Windows-Benutzername (<c>DOMAIN\Benutzer</c>).</summary>
    public required string WindowsBenutzer { get; init; }

    /// <summary>Fachlicher Bereich, in dem der Eintrag entsteht (z.B. <c>Benutzerverwaltung</c>).</summary>
    public required string Bereich { get; init; }

    /// <summary>Geaenderte Kennzahl oder Eigenschaft (z.B. <c>Benutzer angelegt</c>).</summary>
    public required string Feld { get; init; }

    /// <summary>
    /// Both values are optional; null marks a side with no value to record.
    /// </summary>
    public string? AlterWert { get; init; }

    public string? NeuerWert { get; init; }
}
