namespace MsaTool.Core.Administration;

/// <summary>
/// Ergebnis einer Strukturpruefung einer QM-Toolbox-Sicherung (vor jeder
/// Wiederherstellung). Die Pruefung erfolgt ausschliesslich auf Ebene
/// Manifest/Zip/Dateiliste/Pruefsummen: es wird weder geparst, gerechnet,
/// geschrieben noch archiviert.
/// </summary>
public sealed record AdminBackupValidationResult
{
    /// <summary>
    /// False exactly when the validator recorded at least one problem; Details then holds one
    /// readable line per problem, in the same order.
    /// </summary>
    public required bool IstGueltig { get; init; }
    public required IReadOnlyList<AdminBackupValidationProblem> Probleme { get; init; }
    public required IReadOnlyList<string> Details { get; init; }

    public static AdminBackupValidationResult Ok() => new()
    {
        IstGueltig = true,
        Probleme = [],
        Details = [],
    };
}
