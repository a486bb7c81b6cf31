namespace MsaTool.Core.DataStorage;

/// <summary>
/// Schreibende Instandhaltung (Sicherungsimport, Raw-JSON-Reparatur, verwaltetes Löschen, Migration):
/// exklusives Maintenance-Lock, Revisionskontinuität für betroffene Bibliotheken
/// und Abbildung von I/O-Fehlern in verständliche Meldungen.
/// </summary>
public static class MaintenanceOperation
{
    public const string SetupLibraryName = "SetupBibliothek";
    public const string SeriesLibraryName = "SerienBibliothek";

    /// <summary>
    /// Mit systemDirectory: exklusives Maintenance-Lock und, falls gewünscht, Revisionsfortschreibung
    /// für die übergebenen Bibliotheken. Mit systemDirectory = null wird die Aktion ohne Lock und
    /// ohne Revisionsfortschreibung ausgeführt.
    /// </summary>
    public static T Run<T>(string? systemDirectory, IReadOnlyDictionary<string, string> librariesByName,
        bool continueRevisions, Func<T> action, int lockAttempts = 20, int lockDelayMs = 250)
    {
        if (systemDirectory == null)
            return action();

        try
        {
            using var _ = MaintenanceLock.AcquireExclusive(systemDirectory, lockAttempts, lockDelayMs);

            // The snapshot is taken under the lock and before the action, so it captures exactly
            // the revisions the action may replace.
            var before = continueRevisions
                ? librariesByName.ToDictionary(kv => kv.Key, kv => RevisionContinuity.Snapshot(kv.Value))
                : new Dictionary<string, Dictionary<string, long>>();

            try
            {
                return action();
            }
            finally
            {
                // This runs in finally, so revisions advance even when the action throws partway
                // through.
                if (continueRevisions)
                    foreach (var (libraryName, dir) in librariesByName)
                        RevisionContinuity.ApplyAfterRestore(libraryName, dir, systemDirectory, before[libraryName]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DataErrorMapper.Map(ex, systemDirectory);
        }
    }

    /// <summary>
    /// Ersetzt targetDirectory durch eine Kopie von stagedDirectory: die Kopie wird neben dem Ziel angelegt
    /// und per Umbenennen eingetauscht; bei Fehlern wird das alte Verzeichnis zurückbenannt. Gibt den Pfad
    /// des alten Verzeichnisses zurück, falls es nicht entfernt werden konnte (sonst null).
    /// </summary>
    public static string? ReplaceDirectory(string targetDirectory, string stagedDirectory)
    {
        // The trailing separator is trimmed so GetDirectoryName returns the parent and not the
        // target itself. For example, "D:\Lib\" gives "D:\".
        var parent = Path.GetDirectoryName(Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
        Directory.CreateDirectory(parent);
        var token = Guid.NewGuid().ToString("N");
        // Both work folders sit in the target's parent, so each Directory.Move is a rename within
        // one volume.
        var neu = Path.Combine(parent, ".restore_neu_" + token);
        var alt = Path.Combine(parent, ".restore_alt_" + token);
        try
        {
            // The copy is finished before the target is touched. A failure here leaves the target
            // unchanged.
            CopyTree(stagedDirectory, neu);
        }
        catch
        {
            TryDelete(neu);
            throw;
        }
        var hatAlt = Directory.Exists(targetDirectory);
        try
        {
            if (hatAlt)
                Directory.Move(targetDirectory, alt);
            Directory.Move(neu, targetDirectory);
        }
        catch
        {
            try
            {
                // The old folder is renamed back only if it was moved aside and the new one did
                // not arrive.
                if (hatAlt && Directory.Exists(alt) && !Directory.Exists(targetDirectory))
                    Directory.Move(alt, targetDirectory);
            }
            finally
            {
                TryDelete(neu);
            }
            throw;
        }
        if (hatAlt)
        {
            TryDelete(alt);
            // If the old folder could not be removed, its path is returned so the caller can
            // report it.
            return Directory.Exists(alt) ? alt : null;
        }
        return null;
    }

    private static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var f in Directory.EnumerateFiles(source))
            File.Copy(f, Path.Combine(target, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(source))
            CopyTree(d, Path.Combine(target, Path.GetFileName(d)));
    }

    private static void TryDelete(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (IOException) { /* Reste werden toleriert */ }
        catch (UnauthorizedAccessException) { /* Reste werden toleriert */ }
    }
}
