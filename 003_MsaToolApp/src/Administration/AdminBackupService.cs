/*
 * Creates ZIP backups of named source directories and restores them, with both operations wrapped
 * in MaintenanceOperation.Run using the system directory and the directory map. A backup stores
 * every file under each existing source directory as data/<name>/<relative path> and records a
 * SHA-256 hex digest per file in manifest.json. The finished archive is then moved from a temp
 * file to a unique timestamped name. A restore first backs up the current data through the same
 * core routine, then validates the manifest, structure and checksums, and extracts into a
 * temporary staging folder. Only then does it hand each named subfolder to
 * MaintenanceOperation.ReplaceDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;
using System.Security.Cryptography;
using System.Text.Json;

namespace MsaTool.App.Administration;

/// <summary>
/// Ergebnis einer Wiederherstellung - die vor einer realen Datenersetzung angelegte automatische
/// Sicherung wird immer im Ergebnis benannt, auch wenn die Wiederherstellung spaeter an der
/// Strukturpruefung oder einer Checksummen-Abweichung scheitert.
/// </summary>
public sealed record AdminRestoreResult
{
    public required bool Erfolgreich { get; init; }

    public required IReadOnlyList<string> Fehlermeldungen { get; init; }

    public string? AutomatischeSicherungVorher { get; init; }
}

/// <summary>
/// Legt Sicherung (ZIP mit Manifest) und Wiederherstellung (mit Strukturpruefung, Checksummenpruefung
/// und automatischer Sicherung vor der eigentlichen Datenersetzung) an. Arbeitet ueber ein
/// Quellverzeichnis je Fachbereich.
/// </summary>
public sealed class AdminBackupService
{
    private const string ManifestEntryName = "manifest.json";
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Keys become archive path segments (data/&lt;key&gt;/...), and values are the directories on
    /// disk that are read during backup and replaced during restore.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _sourceDirectoriesByName;
    /// <summary>
    /// Null for ForDirectories, so EnsureAvailable is skipped and a null system directory is passed
    /// to MaintenanceOperation.Run.
    /// </summary>
    private readonly DataRoot? _root;

    private AdminBackupService(IReadOnlyDictionary<string, string> sourceDirectoriesByName, DataRoot? root)
    {
        _sourceDirectoriesByName = sourceDirectoriesByName;
        _root = root;
    }

    public static AdminBackupService ForProduct(string productFolderName) =>
        ForRoot(DataRoot.ForProduct(productFolderName));

    public static AdminBackupService ForRoot(DataRoot root) =>
        new(new Dictionary<string, string>
        {
            ["SetupBibliothek"] = root.SetupLibraryDirectory,
            ["SerienBibliothek"] = root.SeriesLibraryDirectory
        }, root);

    public static AdminBackupService ForDirectories(IReadOnlyDictionary<string, string> sourceDirectoriesByName) =>
        new(sourceDirectoriesByName, null);

    /// <summary>
    /// False when the service was built without a DataRoot.
    /// </summary>
    public bool BetrifftGemeinsamenDatenordner => _root?.IsShared ?? false;

    /// <summary>
    /// Legt ein zeitgestempeltes (bei Namensgleichheit nummeriertes) ZIP-Archiv mit Manifest im
    /// angegebenen Zielverzeichnis an. Laeuft als Wartungsvorgang ohne Revisionsfortschreibung.
    /// </summary>
    public string CreateBackup(string destinationDirectory, string grund)
    {
        _root?.EnsureAvailable();
        return MaintenanceOperation.Run(
            _root?.SystemDirectory,
            _sourceDirectoriesByName,
            continueRevisions: false,
            () => CreateBackupCore(destinationDirectory, grund));
    }

    private string CreateBackupCore(string destinationDirectory, string grund)
    {
        Directory.CreateDirectory(destinationDirectory);

        // Local time to the second, so two backups in the same second collide: if X.zip exists the
        // loop tries X_2.zip, then X_3.zip, and so on.
        var dateiname = $"QM-Toolbox_Sicherung_{DateTimeOffset.Now:yyyyMMdd-HHmmss}.zip";
        var zielpfad = Path.Combine(destinationDirectory, dateiname);
        var nummer = 2;
        while (File.Exists(zielpfad))
        {
            zielpfad = Path.Combine(destinationDirectory, $"{Path.GetFileNameWithoutExtension(dateiname)}_{nummer}.zip");
            nummer++;
        }

        // The archive is built in the temp folder and only moved to its final name after the
        // ZipArchive is disposed, so the final name appears only once the archive is complete.
        var temporaererZielpfad = Path.Combine(
            Path.GetTempPath(),
            $"qmtoolbox_sicherung_{Guid.NewGuid():N}.zip");

        var dateienImArchiv = new List<AdminBackupManifestEntry>();
        using (var archive = ZipFile.Open(temporaererZielpfad, ZipArchiveMode.Create))
        {
            foreach (var (name, quellverzeichnis) in _sourceDirectoriesByName)
            {
                if (!Directory.Exists(quellverzeichnis))
                {
                    continue;
                }

                foreach (var datei in Directory.EnumerateFiles(quellverzeichnis, "*", SearchOption.AllDirectories))
                {
                    // Backslashes become forward slashes so that archive entry names and manifest
                    // paths match the form that restore looks up with GetEntry.
                    var relativerPfad = Path.GetRelativePath(quellverzeichnis, datei).Replace('\\', '/');
                    var archivPfad = $"data/{name}/{relativerPfad}";
                    archive.CreateEntryFromFile(datei, archivPfad, CompressionLevel.Optimal);
                    dateienImArchiv.Add(new AdminBackupManifestEntry
                    {
                        RelativerPfad = archivPfad,
                        Sha256Hex = ComputeSha256(datei)
                    });
                }
            }

            var manifest = new AdminBackupManifest
            {
                Produkt = AdminBackupManifest.ErwartetesProdukt,
                Strukturversion = AdminBackupManifest.AktuelleStrukturversion,
                ErstelltAmUtc = DateTimeOffset.UtcNow,
                Grund = grund,
                Dateien = dateienImArchiv
            };

            // The manifest is written after all data entries, so its file list is complete.
            var eintrag = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
            using var manifestStrom = eintrag.Open();
            JsonSerializer.Serialize(manifestStrom, manifest, SerializerOptions);
        }

        // With overwrite false, the move throws if a file with the chosen name appeared after the
        // existence check.
        File.Move(temporaererZielpfad, zielpfad, overwrite: false);
        return zielpfad;
    }

    /// <summary>
    /// Stellt eine Sicherung wieder her - prueft Struktur und Checksummen, legt immer vorher eine
    /// automatische Sicherung an (Name im Ergebnis), bevor die bestehenden Daten ersetzt werden.
    /// Laeuft als Wartungsvorgang mit Revisionsfortschreibung.
    /// </summary>
    public AdminRestoreResult RestoreBackup(string backupZipPath, string autoBackupDestinationDirectory)
    {
        _root?.EnsureAvailable();
        return MaintenanceOperation.Run(
            _root?.SystemDirectory,
            _sourceDirectoriesByName,
            continueRevisions: true,
            () => RestoreBackupCore(backupZipPath, autoBackupDestinationDirectory));
    }

    private AdminRestoreResult RestoreBackupCore(string backupZipPath, string autoBackupDestinationDirectory)
    {
        // The automatic backup is taken before the archive is even opened, so every result,
        // including early failures, can name it. It calls the core routine directly and therefore
        // runs inside the restore's own maintenance operation.
        var autoBackupPfad = CreateBackupCore(autoBackupDestinationDirectory, "Automatische Sicherung vor Wiederherstellung");

        using var archive = ZipFile.OpenRead(backupZipPath);
        var manifestEintrag = archive.GetEntry(ManifestEntryName);
        if (manifestEintrag is null)
        {
            return Fehlgeschlagen(autoBackupPfad, "Kein manifest.json im Archiv gefunden - kein gültiges QM-Toolbox-Backup.");
        }

        AdminBackupManifest? manifest;
        try
        {
            using var manifestStrom = manifestEintrag.Open();
            manifest = JsonSerializer.Deserialize<AdminBackupManifest>(manifestStrom, SerializerOptions);
        }
        catch (JsonException)
        {
            return Fehlgeschlagen(autoBackupPfad, "manifest.json ist beschädigt oder kein gültiges JSON.");
        }

        if (manifest is null)
        {
            return Fehlgeschlagen(autoBackupPfad, "manifest.json konnte nicht gelesen werden.");
        }

        // Every entry name is passed to the validator, including manifest.json itself.
        var istEintraege = archive.Entries.Select(e => e.FullName).ToList();
        var strukturErgebnis = AdminBackupValidator.ValidateStructure(manifest, istEintraege);
        if (!strukturErgebnis.IstGueltig)
        {
            return Fehlgeschlagen(autoBackupPfad, strukturErgebnis.Details.ToArray());
        }

        var istChecksummen = new Dictionary<string, string>();
        foreach (var eintrag in manifest.Dateien)
        {
            // Files listed but absent from the archive get no computed checksum here, so
            // ValidateChecksums receives no value for them.
            var archivEintrag = archive.GetEntry(eintrag.RelativerPfad);
            if (archivEintrag is null)
            {
                continue;
            }

            using var strom = archivEintrag.Open();
            istChecksummen[eintrag.RelativerPfad] = ComputeSha256(strom);
        }

        var checksummenErgebnis = AdminBackupValidator.ValidateChecksums(manifest, istChecksummen);
        if (!checksummenErgebnis.IstGueltig)
        {
            return Fehlgeschlagen(autoBackupPfad, checksummenErgebnis.Details.ToArray());
        }

        var stagingVerzeichnis = Path.Combine(Path.GetTempPath(), $"qmtoolbox_wiederherstellung_{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingVerzeichnis);
        // A trailing separator is appended so that a sibling folder sharing the prefix (staging
        // name plus extra characters) does not pass the StartsWith check.
        var stagingBasis = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingVerzeichnis)) + Path.DirectorySeparatorChar;
        try
        {
            foreach (var eintrag in manifest.Dateien)
            {
                var archivEintrag = archive.GetEntry(eintrag.RelativerPfad)!;
                var zielpfad = Path.GetFullPath(Path.Combine(stagingVerzeichnis, eintrag.RelativerPfad.Replace('/', Path.DirectorySeparatorChar)));
                // An entry that resolves outside staging (for example through "..") aborts the
                // restore. Because replacement happens only in the later loop, no target directory
                // has been touched yet.
                if (!zielpfad.StartsWith(stagingBasis, StringComparison.OrdinalIgnoreCase))
                {
                    return Fehlgeschlagen(autoBackupPfad, $"Ungültiger Dateipfad im Archiv: {eintrag.RelativerPfad}");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(zielpfad)!);
                archivEintrag.ExtractToFile(zielpfad, overwrite: true);
            }

            // Target directories are replaced only after every file has been extracted. A name
            // with no data/<name> folder in the archive leaves its target untouched.
            foreach (var (name, zielverzeichnis) in _sourceDirectoriesByName)
            {
                var quellverzeichnisImArchiv = Path.Combine(stagingVerzeichnis, "data", name);
                if (!Directory.Exists(quellverzeichnisImArchiv))
                {
                    continue;
                }

                MaintenanceOperation.ReplaceDirectory(zielverzeichnis, quellverzeichnisImArchiv);
            }
        }
        finally
        {
            // Runs on success, on early return and on exceptions, so the staging folder does not
            // outlive the call.
            if (Directory.Exists(stagingVerzeichnis))
            {
                Directory.Delete(stagingVerzeichnis, recursive: true);
            }
        }

        return new AdminRestoreResult
        {
            Erfolgreich = true,
            Fehlermeldungen = [],
            AutomatischeSicherungVorher = autoBackupPfad
        };
    }

    /// <summary>
    /// Failure results still carry the automatic backup path so that it can be reported to the
    /// user.
    /// </summary>
    private static AdminRestoreResult Fehlgeschlagen(string autoBackupPfad, params string[] meldungen) =>
        new()
        {
            Erfolgreich = false,
            Fehlermeldungen = meldungen,
            AutomatischeSicherungVorher = autoBackupPfad
        };

    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return ComputeSha256(stream);
    }

    private static string ComputeSha256(Stream stream)
    {
        // Returns 64 uppercase hex characters for the 32-byte digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
