/*
 * Packs named data directories into a zip archive with a JSON manifest that records each file's
 * SHA-256, and restores such archives. Both public operations check the data root first and then
 * run their core method through MaintenanceOperation.Run with the same directory map. A restore
 * first calls the backup core to save the current state. It then checks the manifest structure and
 * the checksums, extracts to a temporary folder, and only then replaces each target directory. The
 * dictionary keys link archive paths of the form data/<key>/<relative path> to target directories,
 * so a data folder whose key is absent from an archive is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;
using MsaTool.App.En.Common;

namespace MsaTool.App.En.Administration;

public sealed class AdminBackupService
{
    private const string ManifestEntryName = "manifest.json";

    // Alle Datenportionen, die bei Sicherung/Wiederherstellung berücksichtigt werden.
    private readonly IReadOnlyDictionary<string, string> _sourceDirectoriesByName;
    /// <summary>
    /// This is null when the service is built from a plain directory map, so the availability check
    /// is skipped, the system directory is passed as null, and the shared-folder flag is false.
    /// </summary>
    private readonly DataRoot? _root;

    private AdminBackupService(IReadOnlyDictionary<string, string> sourceDirectoriesByName, DataRoot? root)
    {
        _sourceDirectoriesByName = sourceDirectoriesByName;
        _root = root;
    }

    public static AdminBackupService ForCurrentDataRoot()
    {
        return ForRoot(EnDataRoot.Current());
    }

    public static AdminBackupService ForRoot(DataRoot root)
    {
        // The keys become folder names inside the archive, so they have to stay the same for older
        // backups to restore into these directories.
        return new AdminBackupService(
            new Dictionary<string, string>
            {
                ["SetupBibliothek"] = root.SetupLibraryDirectory,
                ["SerienBibliothek"] = root.SeriesLibraryDirectory
            },
            root);
    }

    public static AdminBackupService ForDirectories(IReadOnlyDictionary<string, string> sourceDirectoriesByName)
    {
        return new AdminBackupService(sourceDirectoriesByName, root: null);
    }

    /// <summary>True if this application's data resides in the shared data folder.</summary>
    public bool BetrifftGemeinsamenDatenordner => _root?.IsShared ?? false;

    public string CreateBackup(string destinationDirectory, string grund)
    {
        _root?.EnsureAvailable();
        return MaintenanceOperation.Run(_root?.SystemDirectory, _sourceDirectoriesByName,
            false, () => CreateBackupCore(destinationDirectory, grund), 20, 250);
    }

    private string CreateBackupCore(string destinationDirectory, string grund)
    {
        Directory.CreateDirectory(destinationDirectory);

        // The name uses local time to the second. If Backup_<time>.zip already exists, the loop
        // tries Backup_<time>_2.zip, then _3, and so on, until it finds a free name.
        var zeit = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var zielDateiname = $"QM-Toolbox_Backup_{zeit}.zip";
        var zielPfad = Path.Combine(destinationDirectory, zielDateiname);
        var zaehler = 2;
        while (File.Exists(zielPfad))
        {
            zielPfad = Path.Combine(destinationDirectory, $"{Path.GetFileNameWithoutExtension(zielDateiname)}_{zaehler}.zip");
            zaehler++;
        }

        // Erst in eine temporäre Datei schreiben und danach verschieben, damit ein abgebrochener
        // Aufbau nie eine beschädigte Sicherung am Zielort hinterlässt.
        var tempPfad = Path.Combine(Path.GetTempPath(), $"qmtoolbox_backup_{Guid.NewGuid():N}.zip");

        var eintraege = new List<AdminBackupManifestEntry>();
        using (var archiv = ZipFile.Open(tempPfad, ZipArchiveMode.Create))
        {
            // Source directories that do not exist are skipped and get no manifest entries; on
            // restore the matching target is then left untouched.
            foreach (var (datenordnerName, quellOrdner) in _sourceDirectoriesByName)
            {
                if (!Directory.Exists(quellOrdner))
                {
                    continue;
                }

                foreach (var datei in Directory.EnumerateFiles(quellOrdner, "*", SearchOption.AllDirectories))
                {
                    // Backslashes are turned into '/' so that archive entry names and manifest
                    // paths match each other on restore.
                    var relativer = Path.GetRelativePath(quellOrdner, datei).Replace('\\', '/');
                    var archivPfad = $"data/{datenordnerName}/{relativer}";
                    archiv.CreateEntryFromFile(datei, archivPfad, CompressionLevel.Optimal);
                    eintraege.Add(new AdminBackupManifestEntry
                    {
                        RelativerPfad = archivPfad,
                        Sha256Hex = ComputeSha256(datei)
                    });
                }
            }

            // The manifest is written as the last entry. The nested using disposes the entry
            // stream before the archive, so the JSON is complete when the archive is finalized.
            var manifest = new AdminBackupManifest
            {
                Produkt = "QM-Toolbox",
                Strukturversion = 1,
                ErstelltAmUtc = DateTimeOffset.UtcNow,
                Grund = grund,
                Dateien = eintraege
            };
            using var stream = archiv.CreateEntry(ManifestEntryName, CompressionLevel.Optimal).Open();
            JsonSerializer.Serialize(stream, manifest, SerializerOptions);
        }

        // The move runs only after the archive has been disposed and flushed. With overwrite set
        // to false it throws if a file appeared at the target path after the name was chosen.
        File.Move(tempPfad, zielPfad, overwrite: false);
        return zielPfad;
    }

    /// <summary>
    /// The result carries the path of the automatic backup whether the restore succeeds or fails.
    /// </summary>
    public AdminRestoreResult RestoreBackup(string backupZipPath, string autoBackupDestinationDirectory)
    {
        _root?.EnsureAvailable();
        return MaintenanceOperation.Run(_root?.SystemDirectory, _sourceDirectoriesByName,
            true, () => RestoreBackupCore(backupZipPath, autoBackupDestinationDirectory), 20, 250);
    }

    private AdminRestoreResult RestoreBackupCore(string backupZipPath, string autoBackupDestinationDirectory)
    {
        // 1. Automatische Sicherung des aktuellen Zustands – noch vor jeder Überschreibung.
        string autoBackupPfad = CreateBackupCore(autoBackupDestinationDirectory, "Automatic backup before restore");

        using var archiv = ZipFile.OpenRead(backupZipPath);

        var manifestEintrag = archiv.GetEntry(ManifestEntryName);
        // Each validation failure returns a failed result instead of throwing, and all of them
        // happen before any data folder is touched.
        if (manifestEintrag == null) return Fehlgeschlagen(autoBackupPfad, "No manifest.json found in the archive - not a valid QM-Toolbox backup.");

        AdminBackupManifest? manifest;
        try
        {
            using var stream = manifestEintrag.Open();
            manifest = JsonSerializer.Deserialize<AdminBackupManifest>(stream, SerializerOptions);
        }
        catch (JsonException)
        {
            return Fehlgeschlagen(autoBackupPfad, "manifest.json is damaged or not valid JSON.");
        }

        // The deserializer yields null when the manifest's content is the JSON literal null.
        if (manifest == null) return Fehlgeschlagen(autoBackupPfad, "manifest.json could not be read.");

        var tatsaechlichePfade = archiv.Entries.Select(e => e.FullName).ToList();
        var strukturResult = AdminBackupValidator.ValidateStructure(manifest, tatsaechlichePfade);
        if (!strukturResult.IstGueltig)
        {
            // Validator messages are run through CoreMessages.TranslateText before they go into
            // the result.
            return Fehlgeschlagen(autoBackupPfad, strukturResult.Details.Select(CoreMessages.TranslateText).ToArray());
        }

        // SHA256-Prüfsumme jeder Datei gegen das Manifest prüfen.
        var tatsaechlichePruefsummen = new Dictionary<string, string>();
        foreach (var erwartet in manifest.Dateien)
        {
            var entry = archiv.GetEntry(erwartet.RelativerPfad);
            if (entry == null) continue; // bereits durch ValidateStructure erfasst
            using var stream = entry.Open();
            tatsaechlichePruefsummen[erwartet.RelativerPfad] = ComputeSha256(stream);
        }

        // Comparing the freshly computed hashes with the manifest detects entries whose content
        // changed after the backup was written.
        var pruefsummenResult = AdminBackupValidator.ValidateChecksums(manifest, tatsaechlichePruefsummen);
        if (!pruefsummenResult.IstGueltig)
        {
            return Fehlgeschlagen(autoBackupPfad, pruefsummenResult.Details.Select(CoreMessages.TranslateText).ToArray());
        }

        // Alle Dateien erst in einen Temp-Ordner entpacken, erst nach vollständigem,
        // erfolgreichem Entpacken werden die bestehenden Ordner ersetzt.
        var tempOrdner = Path.Combine(Path.GetTempPath(), $"qmtoolbox_restore_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempOrdner);
        try
        {
            // Only entries listed in the manifest are extracted, so other entries in the archive
            // never reach the data folders.
            foreach (var erwartet in manifest.Dateien)
            {
                var entry = archiv.GetEntry(erwartet.RelativerPfad)!;
                var zielPfad = Path.Combine(tempOrdner, erwartet.RelativerPfad.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(zielPfad)!);
                entry.ExtractToFile(zielPfad, overwrite: true);
            }

            // For example, an archive that holds only data/SetupBibliothek replaces the setup
            // library and leaves the series library as it is.
            foreach (var (datenordnerName, zielOrdner) in _sourceDirectoriesByName)
            {
                var quellOrdner = Path.Combine(tempOrdner, "data", datenordnerName);
                if (!Directory.Exists(quellOrdner))
                {
                    continue;
                }

                MaintenanceOperation.ReplaceDirectory(zielOrdner, quellOrdner);
            }

            return new AdminRestoreResult
            {
                Erfolgreich = true,
                Fehlermeldungen = [],
                AutomatischeSicherungVorher = autoBackupPfad
            };
        }
        finally
        {
            // The extraction folder is removed on both success and failure, while the input
            // archive and the automatic backup stay in place.
            if (Directory.Exists(tempOrdner))
            {
                Directory.Delete(tempOrdner, recursive: true);
            }
        }
    }

    private static AdminRestoreResult Fehlgeschlagen(string autoBackupPfad, params string[] meldungen)
    {
        return new AdminRestoreResult
        {
            Erfolgreich = false,
            Fehlermeldungen = meldungen,
            AutomatischeSicherungVorher = autoBackupPfad
        };
    }

    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return ComputeSha256(stream);
    }

    private static string ComputeSha256(Stream stream)
    {
        // The result is 64 uppercase hex characters, so hashes from the file overload and the
        // stream overload compare as equal strings.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The same options are used for writing and reading the manifest, so property names are kept
    /// exactly as declared on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };
}
