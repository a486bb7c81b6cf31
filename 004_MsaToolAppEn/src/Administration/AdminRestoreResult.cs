using System.Collections.Generic;

namespace MsaTool.App.En.Administration;

/// <summary>
/// AutomatischeSicherungVorher is also set on failed restores, because the safety backup is made
/// first.
/// </summary>
public sealed record AdminRestoreResult
{
    public required bool Erfolgreich { get; init; }

    public required IReadOnlyList<string> Fehlermeldungen { get; init; }

    /// <summary>Pfad der automatisch erstellten Sicherung unmittelbar vor dem Wiederherstellen.</summary>
    public string? AutomatischeSicherungVorher { get; init; }
}
