namespace MsaTool.Core.Administration;

/// <summary>
/// Eintrag des Backup-Manifests: eine gesicherte Datei mit relativem Pfad zum
/// Anwendungsdatenverzeichnis und ihrer SHA-256-Pruefsumme als Hex-Zeichenkette.
/// </summary>
public sealed record AdminBackupManifestEntry
{
    public required string RelativerPfad { get; init; }

    /// <summary>
    /// SHA-256 yields 32 bytes, so this hex string has 64 characters.
    /// </summary>
    public required string Sha256Hex { get; init; }
}

/// <summary>
/// Unveraenderliches Manifest eines Anwendungsdaten-Backups mit Produkt, Strukturversion,
/// Erstellungszeitpunkt (UTC), Grund und der Liste der gesicherten Dateien.
/// </summary>
public sealed record AdminBackupManifest
{
    /// <summary>
    /// Reference values that a loaded manifest's Produkt and Strukturversion can be checked
    /// against.
    /// </summary>
    public const string ErwartetesProdukt = "QM-Toolbox";

    public const int AktuelleStrukturversion = 1;

    public required string Produkt { get; init; }

    public required int Strukturversion { get; init; }

    public required DateTimeOffset ErstelltAmUtc { get; init; }

    public required string Grund { get; init; }

    public required IReadOnlyList<AdminBackupManifestEntry> Dateien { get; init; }
}
