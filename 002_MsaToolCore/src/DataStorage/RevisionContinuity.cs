namespace MsaTool.Core.DataStorage;

public static class RevisionContinuity
{
    /// <summary>Letzte lesbare Revision je Service-Schlüssel (Datensätze ohne lesbaren Anker = 1).</summary>
    public static Dictionary<string, long> Snapshot(string libraryDirectory)
    {
        // Keys are compared case-insensitively, so keys differing only in case count as one
        // record.
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var metaDir = Path.Combine(libraryDirectory, "_meta");
        if (!Directory.Exists(metaDir))
        {
            // Bibliothek ohne Ankerstand (echte Erstinstallation): beobachtete Daten starten bei 1
            foreach (var key in DataKeys(libraryDirectory))
                result[key] = 1L;
            return result;
        }
        var guard = new LibraryGuard(libraryDirectory, null);
        foreach (var rev in Directory.EnumerateFiles(metaDir, "*.rev"))
        {
            var key = Path.GetFileNameWithoutExtension(rev);
            // An unreadable anchor is dropped here. If the record still has data, TryAdd below
            // gives it 1.
            var info = guard.ReadInfo(key); // defensiv, null bei Fehlern
            if (info != null)
                result[key] = info.Revision;
        }
        foreach (var key in DataKeys(libraryDirectory))
            result.TryAdd(key, 1L);
        return result;
    }

    /// <summary>
    /// Vermeidet wiederholte Revision 1 beim Löschen/Ersetzen frischer Ankerdateien: nach der
    /// Restore-/Verwaltungsaktion wird für jeden beobachteten Service-Schlüssel
    /// max(nachher, vorher) + 1 angehängt (auch vollständig entfernte Schlüssel).
    /// </summary>
    public static void ApplyAfterRestore(string libraryName, string libraryDirectory, string? systemDirectory,
        IReadOnlyDictionary<string, long> before)
    {
        var after = Snapshot(libraryDirectory); // nach dem Ersetzen: frische Anker unter _meta
        var keys = new HashSet<string>(before.Keys, StringComparer.OrdinalIgnoreCase);
        keys.UnionWith(after.Keys);
        if (keys.Count == 0)
            return; // keine beobachteten Daten (echte Erstinstallation)

        var guard = new LibraryGuard(libraryDirectory, systemDirectory);
        Directory.CreateDirectory(libraryDirectory);
        foreach (var key in keys)
        {
            // A key missing on one side counts as 0. For example, before 4 and after 1 (a fresh
            // anchor) gives 5. A removed key with before 3 gets 4, so a later record with the same
            // key does not repeat a revision.
            var vorher = before.TryGetValue(key, out var v) ? v : 0L;
            var nachher = after.TryGetValue(key, out var n) ? n : 0L;
            guard.WriteInitialRevision(key, Math.Max(nachher, vorher) + 1);
        }
    }

    public static IEnumerable<string> DataKeys(string libraryDirectory)
    {
        if (!Directory.Exists(libraryDirectory))
            yield break;
        foreach (var folder in Directory.EnumerateDirectories(libraryDirectory))
        {
            var name = Path.GetFileName(folder);
            // Skips metadata folders and dot-prefixed staging folders.
            if (name is "_meta" or "_system" || name.StartsWith('.'))
                continue;
            // A folder containing setup.json is a single series record keyed by the folder name.
            // Otherwise each JSON in it is a setup keyed as folder__id.
            if (File.Exists(Path.Combine(folder, "setup.json"))) // Seriendatensatz
                yield return name;
            else
                foreach (var json in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly))
                    yield return name + "__" + Path.GetFileNameWithoutExtension(json); // Setup-Datensatz
        }
    }
}
