/*
 * Copies a local data set into a shared data folder without changing the local data. The local
 * setup and series libraries are first zipped as a backup; if that fails, Run aborts before
 * anything is copied. Under the exclusive maintenance lock, series folders and setup files are
 * then copied one by one. Existing targets are left untouched and recorded as collisions, and
 * per-item failures are recorded as errors, so one bad item does not stop the rest. Finally the
 * central report counter is raised to the local one if that is positive, and its resulting value
 * is stored in the report.
 */
using System.IO.Compression;

namespace MsaTool.Core.DataStorage;

public sealed record MigrationReport
{
    public List<string> Uebernommen { get; } = new();
    public List<string> Kollisionen { get; } = new();
    public List<string> Fehler { get; } = new();
    public string? SicherungZip { get; set; }
    public long ZaehlerNachher { get; set; }

    /// <summary>
    /// Collisions do not count as failure; only entries in Fehler make this false.
    /// </summary>
    public bool Erfolgreich => Fehler.Count == 0;

    public string ToText()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Datenuebernahme: {Uebernommen.Count} uebernommen, {Kollisionen.Count} Kollisionen (nicht ueberschrieben), {Fehler.Count} Fehler.");
        if (SicherungZip != null)
            sb.AppendLine($"Sicherung des lokalen Bestands: {SicherungZip}");
        foreach (var k in Kollisionen) sb.AppendLine($"  KOLLISION: {k}");
        foreach (var f in Fehler) sb.AppendLine($"  FEHLER: {f}");
        sb.AppendLine("Lokale Originaldaten wurden nicht veraendert oder geloescht.");
        return sb.ToString();
    }
}

public static class LocalToSharedMigrator
{
    public static MigrationReport Run(DataRoot local, DataRoot shared, string backupDirectory,
        long localReportCounter = 0)
    {
        if (!shared.IsShared)
            throw new ArgumentException("Zielbestand muss ein gemeinsamer Datenordner sein.", nameof(shared));

        var report = new MigrationReport();

        // Runs before the backup, so an unavailable target stops the run before any zip is
        // written.
        shared.EnsureAvailable();

        try
        {
            report.SicherungZip = CreateLocalBackup(local, backupDirectory);
        }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, backupDirectory);
        }

        // Held only while copying; the counter update and the final read happen after release.
        using (MaintenanceLock.AcquireExclusive(shared.SystemDirectory))
        {
            CopySeries(local, shared, report);
            CopySetups(local, shared, report);
        }

        // A value of 0 (the default) skips the raise, so a fresh local counter never touches the
        // shared one.
        if (localReportCounter > 0)
        {
            new CentralReportCounter(shared).EnsureAtLeast(localReportCounter);
        }
        report.ZaehlerNachher = new CentralReportCounter(shared).PeekLast();
        return report;
    }

    /// <summary>
    /// A name that already exists gets a suffix, _2, _3 and so on, with the timestamp re-read on
    /// each try. The archive is written under a temporary name and moved into place, so the final
    /// name only appears once the zip is complete. If neither library exists, an empty archive is
    /// still produced.
    /// </summary>
    private static string CreateLocalBackup(DataRoot local, string backupDirectory)
    {
        Directory.CreateDirectory(backupDirectory);
        var target = Path.Combine(backupDirectory, $"QM-Toolbox_Datenuebernahme_Vorher_{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        var n = 2;
        while (File.Exists(target))
        {
            target = Path.Combine(backupDirectory, $"QM-Toolbox_Datenuebernahme_Vorher_{DateTime.Now:yyyyMMdd-HHmmss}_{n}.zip");
            n++;
        }
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            foreach (var (prefix, dir) in new[] {
                ("SetupBibliothek", local.SetupLibraryDirectory),
                ("SerienBibliothek", local.SeriesLibraryDirectory)})
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Entry names use forward slashes under the library prefix, for example
                    // SerienBibliothek/S1/setup.json.
                    var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
                    archive.CreateEntryFromFile(file, prefix + "/" + rel);
                }
            }
        }
        File.Move(temp, target);
        return target;
    }

    /// <summary>
    /// Treats each subfolder except _meta as one series. It is copied into a hidden staging folder
    /// inside the shared library and then renamed to its final name, so the target never appears
    /// half copied. A failed copy removes the staging folder and rethrows into the per-series
    /// catch.
    /// </summary>
    private static void CopySeries(DataRoot local, DataRoot shared, MigrationReport report)
    {
        var sourceRoot = local.SeriesLibraryDirectory;
        if (!Directory.Exists(sourceRoot)) return;
        Directory.CreateDirectory(shared.SeriesLibraryDirectory);
        var guard = new LibraryGuard(shared.SeriesLibraryDirectory, shared.SystemDirectory);

        foreach (var dir in Directory.EnumerateDirectories(sourceRoot))
        {
            var name = Path.GetFileName(dir);
            if (name.Equals("_meta", StringComparison.OrdinalIgnoreCase)) continue;
            var target = Path.Combine(shared.SeriesLibraryDirectory, name);
            var display = "Serie " + name;
            try
            {
                if (Directory.Exists(target))
                {
                    report.Kollisionen.Add(display + ": im gemeinsamen Bestand bereits vorhanden");
                    continue;
                }
                var staging = Path.Combine(shared.SeriesLibraryDirectory, ".import_" + Guid.NewGuid().ToString("N"));
                try
                {
                    CopyDirectory(dir, staging);
                    Directory.Move(staging, target);
                }
                catch
                {
                    TryDeleteDirectory(staging);
                    throw;
                }
                // A newly adopted series starts its revision history at 1.
                guard.WriteInitialRevision(name, 1);
                report.Uebernommen.Add(display);
            }
            catch (Exception ex)
            {
                report.Fehler.Add(display + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each top-level .json file in a folder is one setup. Its drawings and its Dokumente subfolder
    /// are copied first, skipping files that already exist. The JSON is copied last, and because
    /// the collision test looks only at the JSON, an attempt that fails partway is retried on the
    /// next run rather than reported as a collision.
    /// </summary>
    private static void CopySetups(DataRoot local, DataRoot shared, MigrationReport report)
    {
        var sourceRoot = local.SetupLibraryDirectory;
        if (!Directory.Exists(sourceRoot)) return;
        Directory.CreateDirectory(shared.SetupLibraryDirectory);
        var guard = new LibraryGuard(shared.SetupLibraryDirectory, shared.SystemDirectory);

        foreach (var folder in Directory.EnumerateDirectories(sourceRoot))
        {
            var folderName = Path.GetFileName(folder);
            if (folderName.Equals("_meta", StringComparison.OrdinalIgnoreCase)) continue;
            var targetFolder = Path.Combine(shared.SetupLibraryDirectory, folderName);

            foreach (var jsonFile in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly))
            {
                var setupId = Path.GetFileNameWithoutExtension(jsonFile);
                var display = "Setup " + folderName + "/" + setupId;
                var targetJson = Path.Combine(targetFolder, setupId + ".json");
                try
                {
                    if (File.Exists(targetJson))
                    {
                        report.Kollisionen.Add(display + ": im gemeinsamen Bestand bereits vorhanden");
                        continue;
                    }
                    Directory.CreateDirectory(targetFolder);
                    // Matches files such as ABC_Zeichnung.pdf for setup ABC. Unfinished .tmp files
                    // are skipped.
                    foreach (var draw in Directory.EnumerateFiles(folder, setupId + "_Zeichnung.*", SearchOption.TopDirectoryOnly))
                    {
                        if (draw.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                        var targetDraw = Path.Combine(targetFolder, Path.GetFileName(draw));
                        if (!File.Exists(targetDraw))
                            AtomicFile.CopyFile(draw, targetDraw);
                    }
                    var docDir = Path.Combine(folder, "Dokumente", setupId);
                    if (Directory.Exists(docDir))
                        CopyDirectory(docDir, Path.Combine(targetFolder, "Dokumente", setupId), true);
                    AtomicFile.CopyFile(jsonFile, targetJson);
                    // The revision key is folder__setupId, the same form
                    // RevisionContinuity.DataKeys produces for setup records.
                    guard.WriteInitialRevision(folderName + "__" + setupId, 1);
                    report.Uebernommen.Add(display);
                }
                catch (Exception ex)
                {
                    report.Fehler.Add(display + ": " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Files ending in .tmp are skipped. Without skipExisting, File.Copy throws when the
    /// destination exists, and that failure ends up as an error entry.
    /// </summary>
    private static void CopyDirectory(string source, string target, bool skipExisting = false)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            var dest = Path.Combine(target, Path.GetFileName(file));
            if (skipExisting && File.Exists(dest)) continue;
            File.Copy(file, dest); // nie File.Move: Originaldatei bleibt unangetastet
        }
        foreach (var sub in Directory.EnumerateDirectories(source))
            CopyDirectory(sub, Path.Combine(target, Path.GetFileName(sub)), skipExisting);
    }

    /// <summary>Löscht nur bewusst erzeugte Staging-Ordner; Fehler sind unkritisch (liegen in der Bibliothek).</summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (IOException) { /* Staging-Reste sind harmlos */ }
        catch (UnauthorizedAccessException) { /* Staging-Reste sind harmlos */ }
    }
}
