/*
 * Checks a backup before restore in two independent passes. ValidateStructure looks at the
 * manifest's product and structure version and at the zip entry names, handing the name checks to
 * AdminBackupPathSafety. ValidateChecksums compares each manifest entry against checksums the
 * caller has already computed. Both passes collect every problem with a matching detail text
 * instead of stopping at the first one, and they return the shared Ok result when nothing is
 * found.
 */
namespace MsaTool.Core.Administration;

/// <summary>
/// Strukturpruefung einer QM-Toolbox-Sicherung auf Manifest-, Zip-,
/// Dateilisten- und Pruefsummen-Ebene. Bewusst ohne jede Verarbeitung der
/// archivierten Inhalte: keine Normpruefung, keine Berechnung, keine
/// Archivierung.
/// </summary>
public static class AdminBackupValidator
{
    public static AdminBackupValidationResult ValidateStructure(
        AdminBackupManifest manifest,
        IReadOnlyList<string> zipEntryNames)
    {
        List<AdminBackupValidationProblem> probleme = [];
        List<string> details = [];

        if (manifest.Produkt != AdminBackupManifest.ErwartetesProdukt)
        {
            probleme.Add(AdminBackupValidationProblem.UnbekannteHerkunft);
            details.Add($"Manifest nennt Produkt '{manifest.Produkt}', erwartet wurde 'QM-Toolbox'.");
        }

        // Only versions from 1 up to AktuelleStrukturversion pass. Zero, negative values and
        // anything newer than this program knows all count as unsupported.
        if (manifest.Strukturversion <= 0 || manifest.Strukturversion > AdminBackupManifest.AktuelleStrukturversion)
        {
            probleme.Add(AdminBackupValidationProblem.NichtUnterstuetzteStrukturversion);
            details.Add($"Strukturversion {manifest.Strukturversion} wird von dieser Programmversion nicht unterstuetzt (unterstuetzt bis 1).");
        }

        // All unsafe names are gathered, but they produce one problem entry, and only their count
        // and the first name go into the detail text. For example, three bad entries give a single
        // UnsichererZipPfad entry.
        IReadOnlyList<string> unsicherePfade = AdminBackupPathSafety.FindUnsafeEntries(zipEntryNames);
        if (unsicherePfade.Count > 0)
        {
            probleme.Add(AdminBackupValidationProblem.UnsichererZipPfad);
            details.Add($"{unsicherePfade.Count} unsichere(r) Pfad(e) im Archiv, z.B. '{unsicherePfade[0]}'.");
        }

        if (probleme.Count > 0)
        {
            return new AdminBackupValidationResult
            {
                IstGueltig = false,
                Probleme = probleme,
                Details = details,
            };
        }

        return AdminBackupValidationResult.Ok();
    }

    public static AdminBackupValidationResult ValidateChecksums(
        AdminBackupManifest manifest,
        IReadOnlyDictionary<string, string> actualChecksumsByPath)
    {
        List<AdminBackupValidationProblem> probleme = [];
        List<string> details = [];

        // Only files listed in the manifest are checked, so archive entries without a manifest
        // line are not reported here.
        foreach (AdminBackupManifestEntry entry in manifest.Dateien)
        {
            if (!actualChecksumsByPath.TryGetValue(entry.RelativerPfad, out string? istPruefsumme))
            {
                probleme.Add(AdminBackupValidationProblem.DateiFehltImArchiv);
                details.Add($"Datei '{entry.RelativerPfad}' im Manifest gelistet, aber nicht im Archiv gefunden.");
                // A missing file skips the checksum comparison, so each manifest entry adds at
                // most one problem.
                continue;
            }

            // Case is ignored, so upper- and lower-case hex strings of the same digest match.
            if (!string.Equals(istPruefsumme, entry.Sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                probleme.Add(AdminBackupValidationProblem.PruefsummeStimmtNichtUeberein);
                details.Add($"Pruefsumme von '{entry.RelativerPfad}' stimmt nicht mit dem Manifest ueberein.");
            }
        }

        if (probleme.Count > 0)
        {
            return new AdminBackupValidationResult
            {
                IstGueltig = false,
                Probleme = probleme,
                Details = details,
            };
        }

        return AdminBackupValidationResult.Ok();
    }
}
