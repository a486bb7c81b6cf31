using System.Text.Json;
using System.Text.Json.Serialization;
using MsaTool.Core.DataStorage;

namespace MsaTool.Core.SetupLibrary;

public sealed record CpCpkSetupSummary
{
    public required string Teilenummer { get; init; }
    public required CpCpkWerkzeugModus Werkzeugmodus { get; init; }
    public string Bauteil { get; init; } = "";
    public required DateTime GespeichertAm { get; init; }
}

/// <summary>
/// Persists Cp/Cpk setup records on disk in the setup library folder,
/// one JSON file per Teilenummer and Werkzeugmodus (sanitized for use as a filename).
///
/// Storage layout:
///   {libraryDir}/Einzelmerkmal/{sanitized-teilenummer}.json        (single-characteristic setup)
///   {libraryDir}/Mehrfachwerkzeug/{sanitized-teilenummer}.json     (multi-cavity setup)
///
/// Saves are revision-guarded and atomic; I/O failures are mapped by
/// <see cref="DataErrorMapper"/>.
/// </summary>
public sealed class CpCpkSetupRepository
{
    /// <summary>
    /// Enums are written as names, so renaming a CpCpkWerkzeugModus member stops existing files
    /// from deserializing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _directory;
    private readonly DataRoot? _root;
    private readonly LibraryGuard _guard;

    private CpCpkSetupRepository(string directory, DataRoot? root)
    {
        _directory = directory;
        _root = root;
        // Without a root, the guard gets no system directory.
        _guard = new LibraryGuard(directory, root?.SystemDirectory);
    }

    /// <summary>True when backed by a shared data root.</summary>
    public bool IsShared => _root?.IsShared ?? false;

    private void EnsureAvailable()
    {
        // Without a root, there is nothing to check.
        _root?.EnsureAvailable();
    }

    private string KeyOf(CpCpkWerkzeugModus modus, string teilenummer)
    {
        // The key contains the mode, so the same Teilenummer in both modes has separate revisions.
        // Example: Mehrfachwerkzeug and "4711/A" give "Mehrfachwerkzeug__4711_A". Numbers that
        // sanitize alike, such as "4711/A" and "4711_A", share one file and one revision.
        return modus + "__" + SanitizeFileName(teilenummer.Trim());
    }

    private Exception Mapped(Exception ex)
    {
        return DataErrorMapper.Map(ex, _directory);
    }

    /// <summary>When the base folder of a shared root is gone, a read failure is reported as
    /// an unavailable data root instead of "not found".</summary>
    private void ThrowIfRootGone(Exception inner)
    {
        // The property pattern also covers a null root, so a repository from ForDirectory never
        // throws here.
        if (_root is { IsShared: true } && !Directory.Exists(_root.BaseFolder))
            throw new DataRootUnavailableException(_root.BaseFolder, inner);
    }

    public long GetRevision(CpCpkWerkzeugModus modus, string teilenummer)
    {
        EnsureAvailable();
        try
        {
            return _guard.GetRevision(KeyOf(modus, teilenummer), File.Exists(PathFor(modus, teilenummer)));
        }
        catch (Exception ex)
        {
            throw Mapped(ex);
        }
    }

    public RevisionInfo GetLastChange(CpCpkWerkzeugModus modus, string teilenummer)
    {
        EnsureAvailable();
        return _guard.ReadInfo(KeyOf(modus, teilenummer));
    }

    private long WithWrite(CpCpkWerkzeugModus modus, string teilenummer, long? expectedRevision, Action body)
    {
        EnsureAvailable();
        try
        {
            // Commit runs only after body returns. If body throws, the write scope is disposed
            // without Commit and NewRevision is not returned.
            using var write = _guard.BeginWrite(KeyOf(modus, teilenummer),
                File.Exists(PathFor(modus, teilenummer)), expectedRevision);
            body();
            write.Commit();
            return write.NewRevision;
        }
        catch (Exception ex)
        {
            var mapped = Mapped(ex);
            // When the mapper returns the exception unchanged, it is rethrown with its original
            // stack trace instead of being thrown anew.
            if (mapped == ex)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            throw mapped;
        }
    }

    private T WithMaintenance<T>(Func<T> body)
    {
        EnsureAvailable();
        try
        {
            using var maint = MaintenanceLock.AcquireShared(_guard.SystemDirectory);
            return body();
        }
        catch (Exception ex)
        {
            var mapped = Mapped(ex);
            if (mapped == ex)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            throw mapped;
        }
    }

    /// <summary>
    /// A copied library opened on another PC: attached files that live beside the record
    /// follow the folder, so a stored path is replaced by an existing file of the same name
    /// in the library folder.
    /// </summary>
    private CpCpkSetupRecord RemapPaths(CpCpkSetupRecord record)
    {
        var modusFolder = DirectoryFor(record.Werkzeugmodus);
        var docsDirectory = DocumentsDirectoryFor(record.Werkzeugmodus, record.Teilenummer);
        // The drawing is looked up in the mode folder and the documents in
        // Dokumente/{Teilenummer}, matching where SaveDrawing and SaveDocument put them.
        var zeichnung = RemapFile(record.ZeichnungDateipfad, modusFolder);
        var dokumente = record.Dokumente.Select(d => d with
        {
            Dateipfad = RemapFile(d.Dateipfad, docsDirectory) ?? d.Dateipfad
        }).ToList();
        return record with { ZeichnungDateipfad = zeichnung, Dokumente = dokumente };
    }

    private static string? RemapFile(string? stored, string libraryFolder)
    {
        if (string.IsNullOrWhiteSpace(stored))
            return stored;
        // Backslashes are turned into '/' so a path stored on Windows still yields its file name
        // on systems where '\' is not a separator. Example: "C:\Lib\4711_Zeichnung.pdf" gives
        // "4711_Zeichnung.pdf".
        var fileName = Path.GetFileName(stored.Replace('\\', '/'));
        // A stored path ending in a separator has no file name and is kept as stored.
        if (fileName.Length == 0)
            return stored;
        var candidate = Path.Combine(libraryFolder, fileName);
        return File.Exists(candidate) ? candidate : stored;
    }

    /// <summary>Canonical entry point: the revision-guarded library of a product.</summary>
    public static CpCpkSetupRepository ForProduct(string productFolderName)
    {
        return ForRoot(DataRoot.ForProduct(productFolderName));
    }

    public static CpCpkSetupRepository ForRoot(DataRoot root)
    {
        return new CpCpkSetupRepository(root.SetupLibraryDirectory, root);
    }

    public static CpCpkSetupRepository ForDirectory(string directory)
    {
        // Without a root, IsShared is false and root availability is never checked.
        return new CpCpkSetupRepository(directory, null);
    }

    public bool TryLoad(CpCpkWerkzeugModus modus, string teilenummer, out CpCpkSetupRecord? record)
    {
        record = null;
        EnsureAvailable();
        var path = PathFor(modus, teilenummer);
        try
        {
            // The revision is read before the existence check, and with the same key Save and
            // Delete use, so a loaded record carries the revision a later Save compares against.
            var revision = _guard.GetRevision(KeyOf(modus, teilenummer), File.Exists(path));
            if (!File.Exists(path))
                return false;
            var json = AtomicFile.ReadAllTextShared(path);
            record = JsonSerializer.Deserialize<CpCpkSetupRecord>(json, SerializerOptions);
            if (record is not null)
                record = RemapPaths(record) with { Revision = revision };
            return record is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ThrowIfRootGone(ex);
            record = null;
            return false;
        }
    }

    /// <summary>
    /// Speichert ein Setup-Record revisionsgesichert (Sperre, Vergleich, atomarer Austausch,
    /// Revision). <paramref name="expectedRevision"/> ist die beim Laden gesehene Revision.
    /// Gibt die neue Revision zurueck.
    /// </summary>
    /// <exception cref="ArgumentException">Bei ungueltigem Record.</exception>
    /// <exception cref="DataLockedException">Bibliothek gesperrt.</exception>
    /// <exception cref="DataConflictException">Revision veraltet.</exception>
    /// <exception cref="DataRootUnavailableException">
    /// Der Datenwurzelordner (z. B. der Netzwerk-Freigabeordner) ist nicht erreichbar.
    /// </exception>
    public long Save(CpCpkSetupRecord record, long? expectedRevision = null)
    {
        // These checks run before any I/O, so an ArgumentException is never passed through the
        // error mapper.
        if (string.IsNullOrWhiteSpace(record.Teilenummer))
            throw new ArgumentException("Teilenummer darf nicht leer sein.", nameof(record));
        if (record.Werkzeugmodus == CpCpkWerkzeugModus.Einzelmerkmal && record.Cavities is { Count: > 0 })
            throw new ArgumentException("Einzelmerkmal-Setup darf keine Kavitaeten-Messwerte enthalten.", nameof(record));
        if (record.Werkzeugmodus == CpCpkWerkzeugModus.Mehrfachwerkzeug && record.Measurements is { Count: > 0 })
            throw new ArgumentException("Mehrfachwerkzeug-Setup darf keine Einzelmerkmal-Messwerte enthalten.", nameof(record));

        var path = PathFor(record.Werkzeugmodus, record.Teilenummer);
        var json = JsonSerializer.Serialize(record, SerializerOptions);
        // An explicit expectedRevision wins. Otherwise the revision carried by the record is used,
        // and 0 or below means no expectation. Example: a record loaded at revision 3 and saved
        // without an argument is checked against 3.
        var expected = expectedRevision ?? (record.Revision > 0 ? record.Revision : (long?)null);
        // A new record (expected 0) under a deleted part number is checked against the revision
        // the deletion left, so it saves; a save expecting the deleted record's revision conflicts.
        if (expected == 0 && !File.Exists(path))
            expected = _guard.GetRevision(KeyOf(record.Werkzeugmodus, record.Teilenummer), false);
        return WithWrite(record.Werkzeugmodus, record.Teilenummer, expected, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteAllText(path, json);
        });
    }

    public bool Exists(CpCpkWerkzeugModus modus, string teilenummer)
    {
        EnsureAvailable();
        return File.Exists(PathFor(modus, teilenummer));
    }

    /// <summary>
    /// Loescht ein Setup samt Zeichnung und Nebendokumenten einer Bauteilnummer.
    /// </summary>
    /// <exception cref="DataRootUnavailableException">
    /// Der Datenwurzelordner (z. B. der Netzwerk-Freigabeordner) ist nicht erreichbar.
    /// </exception>
    public void Delete(CpCpkWerkzeugModus modus, string teilenummer)
    {
        var path = PathFor(modus, teilenummer);
        // With no record file, the guard and its revision are skipped, but leftover drawings and
        // documents are still removed. EnsureAvailable still reports an unreachable root.
        if (!File.Exists(path))
        {
            EnsureAvailable();
            DeleteDrawing(modus, teilenummer);
            DeleteAllDocuments(modus, teilenummer);
            return;
        }
        // No expected revision is passed, so deletion is not tied to a revision seen at load time.
        WithWrite(modus, teilenummer, null, () =>
        {
            File.Delete(path);
            DeleteDrawing(modus, teilenummer);
            DeleteAllDocuments(modus, teilenummer);
        });
    }

    /// <summary>
    /// Kopiert die Zeichnung in den Modus-Unterordner als {sanitized-teilenummer}_Zeichnung{ext}.
    /// Gibt den absoluten Pfad zurueck.
    /// </summary>
    public string SaveDrawing(CpCpkWerkzeugModus modus, string teilenummer, string sourceFilePath)
    {
        // The extension is lowercased, so ".PDF" is accepted and the target is written as
        // "_Zeichnung.pdf".
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        if (extension is not (".pdf" or ".jpg" or ".jpeg" or ".png"))
            throw new ArgumentException("Nur PDF/JPG/PNG erlaubt, nicht '" + extension + "'.", nameof(sourceFilePath));
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("Ausgewaehlte Zeichnungsdatei nicht gefunden.", sourceFilePath);

        var directory = DirectoryFor(modus);
        var safeTeilenummer = SanitizeFileName(teilenummer.Trim());
        var targetPath = Path.Combine(directory, safeTeilenummer + "_Zeichnung" + extension);

        // Die Pruefung der Quelldatei liegt oberhalb des Wartungs-Umfassers: ein ungueltiges
        // Format wirft seine deutsche Meldung, statt als Datenwurzel-Fehler gemappt zu werden.
        return WithMaintenance(() =>
        {
            Directory.CreateDirectory(directory);
            AtomicFile.CopyFile(sourceFilePath, targetPath);
            return targetPath;
        });
    }

    /// <summary>
    /// Entfernt alle aelteren <c>{teilenummer}_Zeichnung</c>-Varianten mit anderem Suffix
    /// als der behaltenen Datei.
    /// </summary>
    public void RemoveSupersededDrawings(CpCpkWerkzeugModus modus, string teilenummer, string? behaltenerPfad)
    {
        // Old variants are removed only when the kept file exists, so a failed copy never leaves
        // the part without any drawing.
        if (string.IsNullOrWhiteSpace(behaltenerPfad) || !File.Exists(behaltenerPfad))
            return;

        var directory = DirectoryFor(modus);
        var safeTeilenummer = SanitizeFileName(teilenummer.Trim());
        var behaltendeExtension = Path.GetExtension(behaltenerPfad);
        foreach (var ext in new[] { ".pdf", ".jpg", ".jpeg", ".png" })
        {
            // Only the exact kept extension is spared. Keeping "_Zeichnung.jpg" still deletes
            // "_Zeichnung.jpeg".
            if (string.Equals(ext, behaltendeExtension, StringComparison.OrdinalIgnoreCase))
                continue;
            var altePfad = Path.Combine(directory, safeTeilenummer + "_Zeichnung" + ext);
            try
            {
                if (File.Exists(altePfad))
                    File.Delete(altePfad);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public void DeleteDrawing(CpCpkWerkzeugModus modus, string teilenummer)
    {
        var directory = DirectoryFor(modus);
        var safeTeilenummer = SanitizeFileName(teilenummer.Trim());
        // All four allowed extensions are tried because the drawing's extension is not recorded in
        // the file name pattern.
        foreach (var ext in new[] { ".pdf", ".jpg", ".jpeg", ".png" })
        {
            var candidate = Path.Combine(directory, safeTeilenummer + "_Zeichnung" + ext);
            if (File.Exists(candidate))
                File.Delete(candidate);
        }
    }

    public string SaveDocument(CpCpkWerkzeugModus modus, string teilenummer, string bezeichnung, string sourceFilePath)
    {
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        if (extension is not (".pdf" or ".jpg" or ".jpeg" or ".png"))
            throw new ArgumentException("Nur PDF/JPG/PNG erlaubt, nicht '" + extension + "'.", nameof(sourceFilePath));
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("Ausgewaehlte Dokumentdatei nicht gefunden.", sourceFilePath);

        var directory = DocumentsDirectoryFor(modus, teilenummer);
        // A blank Bezeichnung falls back to "Dokument" before sanitizing.
        var safeBezeichnung = SanitizeFileName(string.IsNullOrWhiteSpace(bezeichnung) ? "Dokument" : bezeichnung.Trim());
        // Auch Dokument-Kopien laufen im Wartungs-Umfasser; die Formatpruefung liegt oberhalb.
        return WithMaintenance(() =>
        {
            Directory.CreateDirectory(directory);
            return AtomicFile.CopyUnique(sourceFilePath, directory, safeBezeichnung, extension);
        });
    }

    public void DeleteAllDocuments(CpCpkWerkzeugModus modus, string teilenummer)
    {
        // A part number that is empty or only dots names no part folder of its own.
        if (SanitizeFileName(teilenummer.Trim()).Trim('.').Length == 0)
            return;
        var directory = DocumentsDirectoryFor(modus, teilenummer);
        if (Directory.Exists(directory))
            Directory.Delete(directory, true);
    }

    private string DocumentsDirectoryFor(CpCpkWerkzeugModus modus, string teilenummer)
    {
        var safeTeilenummer = SanitizeFileName(teilenummer.Trim());
        return Path.Combine(DirectoryFor(modus), "Dokumente", safeTeilenummer);
    }

    public IReadOnlyList<CpCpkSetupSummary> ListAll()
    {
        EnsureAvailable();
        var summaries = new List<CpCpkSetupSummary>();
        // A library folder that does not exist yet yields an empty list, not an error.
        if (!Directory.Exists(_directory))
            return summaries;

        // The search is recursive so that both mode subfolders are covered. Unreadable or
        // unparsable files are left out of the list.
        foreach (var file in Directory.EnumerateFiles(_directory, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                var json = AtomicFile.ReadAllTextShared(file);
                var record = JsonSerializer.Deserialize<CpCpkSetupRecord>(json, SerializerOptions);
                if (record is not null)
                {
                    summaries.Add(new CpCpkSetupSummary
                    {
                        Teilenummer = record.Teilenummer,
                        Werkzeugmodus = record.Werkzeugmodus,
                        Bauteil = record.Bauteil,
                        GespeichertAm = record.GespeichertAm
                    });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Corrupt or in-flux files are skipped.
            }
        }

        return summaries;
    }

    private string PathFor(CpCpkWerkzeugModus modus, string teilenummer)
    {
        var safe = SanitizeFileName(teilenummer.Trim());
        var directory = DirectoryFor(modus);
        return Path.Combine(directory, safe + ".json");
    }

    private string DirectoryFor(CpCpkWerkzeugModus modus)
    {
        // The folder name is the enum member name, which gives the Einzelmerkmal and
        // Mehrfachwerkzeug folders of the layout.
        return Path.Combine(_directory, modus.ToString());
    }

    private static string SanitizeFileName(string value)
    {
        // The invalid character set depends on the platform. Each invalid character becomes '_',
        // so the length never changes.
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }
}
