/*
 * Stores each part number's series in its own folder under a library directory: a JSON setup, a
 * semicolon CSV of measurements, a CSV log of corrections, a drawing file and a Dokumente
 * subfolder. Changes to setup, measurements or the folder itself run through WithWrite, which
 * opens a revision scope on the LibraryGuard keyed by the sanitized part number and commits it
 * only after the file work returns, handing back the new revision for optimistic concurrency. File
 * copies instead hold the shared maintenance lock and create no revision. Reads also fetch the
 * revision, and LoadSnapshot compares it before and after reading to detect concurrent writes.
 * Exceptions are translated by DataErrorMapper; on shared roots, a vanished base folder surfaces
 * as DataRootUnavailableException rather than as an empty result.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MsaTool.Core.DataStorage;

namespace MsaTool.Core.SeriesCapability;

public sealed class SeriesRepository
{
    private const string SetupFileName = "setup.json";
    private const string MeasurementsFileName = "messwerte.csv";
    private const string CsvHeader = "Zeitpunkt;Kavitaet;Wert";

    private const string KorrekturenFileName = "korrekturen.csv";
    /// <summary>
    /// RowIndex refers to the measurement row index as LoadMeasurements assigns it, so a correction
    /// log only matches the messwerte.csv it was written against.
    /// </summary>
    private const string KorrekturenCsvHeader = "RowIndex;Zeitpunkt;Kavitaet;AlterWert;NeuerWert;KorrigiertAm";

    /// <summary>
    /// Recommended row count per series; IstKapazitaetsgrenzeErreicht reports true once Count
    /// reaches it, e.g. already at exactly 500 rows.
    /// </summary>
    public const int EmpfohleneMaximalgroesse = 500;

    private readonly string _directory;

    /// <summary>
    /// Null when built by ForDirectory; then EnsureAvailable and ThrowIfRootGone do nothing and
    /// IsShared is false.
    /// </summary>
    private readonly DataRoot? _root;

    /// <summary>
    /// Revision bookkeeping per part, keyed by KeyOf, which is the same trimmed and sanitized name
    /// that DirectoryFor uses for the part folder.
    /// </summary>
    private readonly LibraryGuard _guard;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Values are written and parsed with de-DE, so 12.5 becomes "12,5"; the decimal comma cannot
    /// clash with the semicolon separator, while timestamps and cavities stay invariant.
    /// </summary>
    private static readonly CultureInfo Csv = CultureInfo.GetCultureInfo("de-DE");

    private SeriesRepository(string directory, DataRoot? root)
    {
        _directory      = directory;
        _root           = root;
        _guard = new LibraryGuard(directory, root?.SystemDirectory);
    }

    public static SeriesRepository ForProduct(string productFolderName) =>
        ForRoot(DataRoot.ForProduct(productFolderName));

    public static SeriesRepository ForRoot(DataRoot root) =>
        new(root.SeriesLibraryDirectory, root);

    public static SeriesRepository ForDirectory(string directory) => new(directory, null);

    public bool IsShared => _root?.IsShared == true;

    private void EnsureAvailable() => _root?.EnsureAvailable();

    private static string KeyOf(string teilenummer) => SanitizeFileName(teilenummer.Trim());

    // ---- Guard: optimistische Nebenlaeufigkeit ----

    public long GetRevision(string teilenummer)
    {
        EnsureAvailable();
        try
        {
            return _guard.GetRevision(KeyOf(teilenummer), File.Exists(SetupPathFor(teilenummer)));
        }
        catch (Exception ex)
        {
            throw Mapped(ex);
        }
    }

    /// <summary>Letzte Aenderung der Teilenummer.</summary>
    public RevisionInfo? GetLastChange(string teilenummer)
    {
        EnsureAvailable();
        return _guard.ReadInfo(KeyOf(teilenummer));
    }

    /// <summary>
    /// Returns the very same instance when no mapping applies; WithWrite and WithMaintenance test
    /// for that identity.
    /// </summary>
    private Exception Mapped(Exception ex) => DataErrorMapper.Map(ex, _directory);

    private long WithWrite(string teilenummer, long? expectedRevision, Action body)
    {
        EnsureAvailable();
        try
        {
            // The scope opens before body runs, and Commit is reached only when body returns; if
            // body throws, the using still disposes the scope without committing.
            using var scope = _guard.BeginWrite(KeyOf(teilenummer), File.Exists(SetupPathFor(teilenummer)), expectedRevision);
            body();
            scope.Commit();
            return scope.NewRevision;
        }
        catch (Exception ex)
        {
            var mapped = Mapped(ex);
            // When no mapping applied, rethrowing through ExceptionDispatchInfo keeps the original
            // stack trace that a plain throw ex would reset.
            if (mapped == ex) ExceptionDispatchInfo.Capture(ex).Throw();
            throw mapped;
        }
    }

    private T WithMaintenance<T>(Func<T> body)
    {
        EnsureAvailable();
        try
        {
            // Shared lock on the guard's system directory, held only while body runs; used for
            // file copies that create no revision.
            using var maintenance = MaintenanceLock.AcquireShared(_guard.SystemDirectory);
            return body();
        }
        catch (Exception ex)
        {
            var mapped = Mapped(ex);
            if (mapped == ex) ExceptionDispatchInfo.Capture(ex).Throw();
            throw mapped;
        }
    }

    // Read-Pfade: wirft die verlorene Freigabe als DataRootUnavailableException, die der
    // Aufrufer tolerieren kann (kein rohes IOException durch den UI-Dispatcher).
    private void ThrowIfRootGone(Exception inner)
    {
        // Only shared roots are checked; for a local root or ForDirectory the caller's own
        // handling continues.
        if (_root?.IsShared == true && !Directory.Exists(_root.BaseFolder))
            throw new DataRootUnavailableException(_root.BaseFolder, inner);
    }

    public bool TryLoadSetup(string teilenummer, out SeriesSetup? setup) =>
        TryLoadSetup(teilenummer, out setup, out _);

    public bool TryLoadSetup(string teilenummer, out SeriesSetup? setup, out long revision)
    {
        setup = null;
        revision = 0;
        EnsureAvailable();
        var path = SetupPathFor(teilenummer);
        try
        {
            // The revision is set even when setup.json is missing, so callers get one for a series
            // that does not exist yet.
            revision = _guard.GetRevision(KeyOf(teilenummer), File.Exists(path));
            if (!File.Exists(path)) return false;
            var text = AtomicFile.ReadAllTextShared(path);
            setup = JsonSerializer.Deserialize<SeriesSetup>(text, SerializerOptions);
            if (setup is not null)
                setup = RemapPaths(teilenummer, setup);
            // A JSON literal null deserializes to a null setup, which is reported as not found.
            return setup is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Root weg -> DataRootUnavailableException; sonst als nicht vorhanden melden.
            ThrowIfRootGone(ex);
            // This also covers a corrupt setup.json: on an available root it reads as missing
            // instead of throwing.
            setup = null;
            return false;
        }
    }

    private SeriesSetup RemapPaths(string teilenummer, SeriesSetup setup)
    {
        // Stored paths may point at another library location; each one is redirected to a
        // same-named file in this part's folder if that file exists, drawings in the part folder
        // and documents in its Dokumente subfolder.
        var directory = DirectoryFor(teilenummer);
        string? ZeichnungRemap(string? p) => RemapFile(p, directory);
        var docs = setup.Dokumente.Select(d => d with
        {
            Dateipfad = RemapFile(d.Dateipfad, Path.Combine(directory, "Dokumente")) ?? d.Dateipfad
        }).ToList();
        return setup with
        {
            ZeichnungDateipfad = ZeichnungRemap(setup.ZeichnungDateipfad),
            Dokumente = docs
        };
    }

    private static string? RemapFile(string? stored, string libraryFolder)
    {
        if (string.IsNullOrWhiteSpace(stored)) return stored;
        // Backslashes become slashes so a Windows-style stored path still yields its file name
        // where only '/' separates, e.g. ...\zeichnung.pdf gives zeichnung.pdf.
        var name = Path.GetFileName(stored.Replace('\\', '/'));
        if (name.Length > 0)
        {
            var candidate = Path.Combine(libraryFolder, name);
            if (File.Exists(candidate)) return candidate;
        }
        // With no same-named file here, the stored path is returned unchanged.
        return stored;
    }

    public long SaveSetup(SeriesSetup setup, long? expectedRevision = null)
    {
        // A blank part number would resolve to the library directory itself, placing setup.json
        // outside any part folder.
        if (string.IsNullOrWhiteSpace(setup.Teilenummer))
            throw new ArgumentException("Teilenummer darf nicht leer sein.", nameof(setup));
        var path = SetupPathFor(setup.Teilenummer);
        // Serialized before the write scope opens, so a serialization error never reaches the
        // guard.
        var json = JsonSerializer.Serialize(setup, SerializerOptions);
        // A new series (expected 0) under a deleted part number is checked against the revision
        // the deletion left, so it saves; a save expecting the deleted series' revision conflicts.
        if (expectedRevision == 0 && !File.Exists(path))
            expectedRevision = _guard.GetRevision(KeyOf(setup.Teilenummer), false);
        return WithWrite(setup.Teilenummer, expectedRevision, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteAllText(path, json);
        });
    }

    public bool Exists(string teilenummer) => File.Exists(SetupPathFor(teilenummer));

    public long AppendMeasurements(string teilenummer, DateTime zeitpunkt, IReadOnlyList<double> werte)
    {
        // Every value gets cavity 1, e.g. [3.1, 3.2] becomes rows with 1;3,1 and 1;3,2 under one
        // timestamp.
        if (werte.Count == 0) throw new ArgumentException("Mindestens ein Messwert erforderlich.", nameof(werte));
        return AppendMeasurements(teilenummer, zeitpunkt,
            [.. werte.Select(w => (Kavitaet: 1, Wert: w))]);
    }

    public long AppendMeasurements(string teilenummer, DateTime zeitpunkt,
        IReadOnlyList<(int Kavitaet, double Wert)> werte)
    {
        if (werte.Count == 0) throw new ArgumentException("Mindestens ein Messwert erforderlich.", nameof(werte));
        var path = MeasurementsPathFor(teilenummer);
        // All rows of one call share this millisecond timestamp; SeriesRoundGrouper later groups
        // adjacent rows with equal timestamps into one round.
        var ts = zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        var rows = new StringBuilder();
        // Rows are built before the write scope, so the time inside the guard covers only the file
        // work.
        foreach (var (kav, wert) in werte)
            rows.AppendLine($"{ts};{kav};{wert.ToString(Csv)}");
        // No expected revision is passed, so appends are not checked against a revision the caller
        // read.
        return WithWrite(teilenummer, null, () =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var noFile = !File.Exists(path);
            var build = new StringBuilder();
            // A header is written only when the file does not exist, e.g. on the first append
            // after StartNewSeries moved the old file away.
            if (noFile)
                build.AppendLine(CsvHeader);
            else if (!EndsWithNewline(path))
                build.AppendLine();
            build.Append(rows);
            // Append + Flush: bestehende Bytes bleiben unangetastet; ein Systemabsturz mitten im
            // Schreiben kann hoechstens das Ende des angehaengten Blocks kuerzen, NICHT vorhandene
            // Messwerte zerstoeren.
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            var bytes = new UTF8Encoding(false).GetBytes(build.ToString());
            fs.Write(bytes, 0, bytes.Length);
            fs.Flush(flushToDisk: true);
        });
    }

    /// <summary>True, wenn die Datei mit einem Zeilenende abschliesst.</summary>
    private static bool EndsWithNewline(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // An empty file counts as ending in a newline, so no line break is added before the
        // appended block.
        if (fs.Length == 0) return true;
        fs.Seek(-1, SeekOrigin.End);
        // Only '\n' is checked; a file ending in \r\n also ends with '\n'.
        return fs.ReadByte() == '\n';
    }

    public IReadOnlyList<SeriesMeasurementPoint> LoadMeasurements(string teilenummer)
    {
        EnsureAvailable();
        var path = MeasurementsPathFor(teilenummer);
        var result = new List<SeriesMeasurementPoint>();
        // On a shared root that has vanished this throws DataRootUnavailableException; otherwise a
        // missing file means an empty series.
        if (!File.Exists(path)) { ThrowIfRootGone(new FileNotFoundException(path)); return result; }
        var lines = ReadLinesOrThrow(path);
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // RowIndex is the line number minus the header, counted before blank lines are
            // skipped, so it matches CorrectMeasurement's rowIndex + 1; e.g. with lines header, A,
            // blank, B, row B gets RowIndex 2.
            var rowIndex = i - 1;
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = line.Split(';');
            // Rows that don't split into exactly three parseable fields are dropped silently but
            // still use up their index.
            if (parts.Length == 3
                && DateTime.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kav)
                && double.TryParse(parts[2], NumberStyles.Float, Csv, out var value))
            {
                result.Add(new SeriesMeasurementPoint { Zeitpunkt = ts, Kavitaet = kav, Wert = value, RowIndex = rowIndex });
            }
        }
        return result;
    }

    public long CorrectMeasurement(string teilenummer, int rowIndex, double neuerWert, long? expectedRevision = null)
    {
        var path = MeasurementsPathFor(teilenummer);
        if (!File.Exists(path))
        {
            EnsureAvailable(); // Root geteilt & weg -> tolerierbare Ausnahme statt ArgumentException
            throw new ArgumentException("Keine Messwerte fuer diese Teilenummer vorhanden.", nameof(teilenummer));
        }
        return WithWrite(teilenummer, expectedRevision, () =>
        {
            // The file is reread inside the write scope, so the edit applies to the current
            // contents rather than to an earlier load.
            var lines = ReadLinesOrThrow(path).ToList();
            var fileIndex = rowIndex + 1;
            // fileIndex <= 0 rejects negative indexes and the header line (rowIndex -1).
            if (fileIndex <= 0 || fileIndex >= lines.Count)
                throw new ArgumentException("Ungueltiger Messwert-Index.", nameof(rowIndex));
            var parts = lines[fileIndex].Split(';');
            if (parts.Length != 3
                || !DateTime.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kav)
                || !double.TryParse(parts[2], NumberStyles.Float, Csv, out var alterWert))
                throw new ArgumentException("Diese Zeile ist kein gueltiger Messwert-Datensatz.", nameof(rowIndex));
            // Timestamp and cavity text are kept verbatim; only the value is reformatted.
            lines[fileIndex] = $"{parts[0]};{parts[1]};{neuerWert.ToString(Csv)}";
            // The whole file is rewritten with Environment.NewLine endings plus a trailing
            // newline, so the next append needs no newline fix.
            AtomicFile.WriteAllText(path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
            // The log records the old value parsed from the file before the replacement.
            AppendKorrektur(teilenummer, rowIndex, ts, kav, alterWert, neuerWert);
        });
    }

    // Liest alle Zeilen geteilt-lesend.
    private static string[] ReadLinesOrThrow(string path) => AtomicFile.ReadAllLinesShared(path);

    private void AppendKorrektur(string teilenummer, int rowIndex, DateTime zeitpunkt,
        int kavitaet, double alterWert, double neuerWert)
    {
        var path = KorrekturenPathFor(teilenummer);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var firstRow = !File.Exists(path);
        var build = new StringBuilder();
        if (firstRow)
            build.AppendLine(KorrekturenCsvHeader);
        else if (!EndsWithNewline(path))
            build.AppendLine();

        var ts = zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // Correction time is local time with milliseconds, in the same format as the measurement
        // timestamps.
        var korrigiertAm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        build.AppendLine($"{rowIndex};{ts};{kavitaet};{alterWert.ToString(Csv)};{neuerWert.ToString(Csv)};{korrigiertAm}");
        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        var bytes = new UTF8Encoding(false).GetBytes(build.ToString());
        fs.Write(bytes, 0, bytes.Length);
        fs.Flush(flushToDisk: true);
    }

    public IReadOnlyList<SeriesKorrekturEintrag> LoadKorrekturen(string teilenummer)
    {
        EnsureAvailable();
        var path = KorrekturenPathFor(teilenummer);
        var result = new List<SeriesKorrekturEintrag>();
        if (!File.Exists(path)) return result;
        foreach (var line in ReadLinesOrThrow(path).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = line.Split(';');
            // Rows need exactly six parseable fields; all others are skipped.
            if (parts.Length == 6
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowIndex)
                && DateTime.TryParseExact(parts[1], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kav)
                && double.TryParse(parts[3], NumberStyles.Float, Csv, out var alt)
                && double.TryParse(parts[4], NumberStyles.Float, Csv, out var neu)
                && DateTime.TryParseExact(parts[5], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var korrigiertAm))
            {
                result.Add(new SeriesKorrekturEintrag
                {
                    RowIndex = rowIndex,
                    Zeitpunkt = ts,
                    Kavitaet = kav,
                    AlterWert = alt,
                    NeuerWert = neu,
                    KorrigiertAm = korrigiertAm
                });
            }
        }
        return result;
    }

    public int Count(string teilenummer)
    {
        EnsureAvailable();
        var path = MeasurementsPathFor(teilenummer);
        if (!File.Exists(path)) return 0;
        // Counts every non-blank data line, including lines LoadMeasurements would reject, so it
        // can exceed the number of loaded points.
        return ReadLinesOrThrow(path).Skip(1).Count(line => !string.IsNullOrWhiteSpace(line));
    }

    public bool IstKapazitaetsgrenzeErreicht(string teilenummer) =>
        Count(teilenummer) >= EmpfohleneMaximalgroesse;

    public long StartNewSeries(string teilenummer, long? expectedRevision = null)
    {
        var path = MeasurementsPathFor(teilenummer);
        // With no measurements there is nothing to archive; the current revision is returned and
        // no write happens.
        if (!File.Exists(path)) return GetRevision(teilenummer);
        return WithWrite(teilenummer, expectedRevision, () =>
        {
            var dir = Path.GetDirectoryName(path)!;
            // The archive name uses local time to the second; on a collision, a counter starting
            // at 2 is appended, e.g. messwerte_<stamp>_2.csv.
            var archived = Path.Combine(dir, $"messwerte_{DateTime.Now:yyyyMMdd-HHmmss}.csv");
            var n = 2;
            while (File.Exists(archived))
            {
                archived = Path.Combine(dir, $"messwerte_{DateTime.Now:yyyyMMdd-HHmmss}_{n++}.csv");
            }
            // Afterwards messwerte.csv is gone, so the next append creates it again with a header.
            // korrekturen.csv goes with it under the same time stamp: its row indexes belong to
            // the archived readings.
            File.Move(path, archived);
            var korrekturen = KorrekturenPathFor(teilenummer);
            if (File.Exists(korrekturen))
                File.Move(korrekturen, Path.Combine(dir, "korrekturen" + Path.GetFileName(archived)["messwerte".Length..]));
        });
    }

    /// <summary>Kopiert eine Zeichnungsdatei (PDF/JPG/PNG) in den Teile-Ordner, ersetzt ggf. vorhandene.</summary>
    public string SaveDrawing(string teilenummer, string sourceFilePath)
    {
        // The extension is lowercased, so .PDF is accepted and stored as zeichnung.pdf.
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        if (extension is not (".pdf" or ".jpg" or ".jpeg" or ".png"))
            throw new ArgumentException($"Nur PDF/JPG/PNG erlaubt, nicht '{extension}'.", nameof(sourceFilePath));
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("Ausgewaehlte Zeichnungsdatei nicht gefunden.", sourceFilePath);

        var directory = DirectoryFor(teilenummer);
        // A new drawing with the same extension targets the same path as the previous one;
        // drawings with different extensions coexist until RemoveSupersededDrawings runs.
        var targetPath = Path.Combine(directory, $"zeichnung{extension}");
        // Kopieren unter geteiltem Wartungs-Lock.
        return WithMaintenance(() =>
        {
            Directory.CreateDirectory(directory);
            AtomicFile.CopyFile(sourceFilePath, targetPath);
            return targetPath;
        });
    }

    public void RemoveSupersededDrawings(string teilenummer, string? behaltenerPfad)
    {
        if (string.IsNullOrWhiteSpace(behaltenerPfad) || !File.Exists(behaltenerPfad))
            return; // keine neue Datei verfuegbar: alte Zeichnung(en) bleiben bestehen
        var directory = DirectoryFor(teilenummer);
        var behaltenerExt = Path.GetExtension(behaltenerPfad);
        foreach (var ext in new[] { ".pdf", ".jpg", ".jpeg", ".png" })
        {
            // The kept extension is compared case-insensitively; .jpg and .jpeg are distinct, so
            // keeping zeichnung.jpg deletes zeichnung.jpeg.
            if (string.Equals(ext, behaltenerExt, StringComparison.OrdinalIgnoreCase)) continue;
            var alterPfad = Path.Combine(directory, $"zeichnung{ext}");
            try
            {
                if (File.Exists(alterPfad))
                    File.Delete(alterPfad);
            }
            catch (IOException) { /* read-only / Netzwerkfehler / gesperrt */ }
            catch (UnauthorizedAccessException) { /* root weg / read-only */ }
        }
    }

    /// <summary>Kopiert ein Dokument (PDF/JPG/PNG) in den Teile-Unterordner "Dokumente" und liefert den Pfad.</summary>
    public string SaveDocument(string teilenummer, string bezeichnung, string sourceFilePath)
    {
        var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();
        if (extension is not (".pdf" or ".jpg" or ".jpeg" or ".png"))
            throw new ArgumentException($"Nur PDF/JPG/PNG erlaubt, nicht '{extension}'.", nameof(sourceFilePath));
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("Ausgewaehlte Dokumentdatei nicht gefunden.", sourceFilePath);

        var directory = Path.Combine(DirectoryFor(teilenummer), "Dokumente");
        // Blank names fall back to "Dokument"; the sanitized name and the extension go to
        // CopyUnique, whose returned path is handed back to the caller.
        var safeBezeichnung = SanitizeFileName(string.IsNullOrWhiteSpace(bezeichnung) ? "Dokument" : bezeichnung.Trim());
        return WithMaintenance(() =>
        {
            Directory.CreateDirectory(directory);
            return AtomicFile.CopyUnique(sourceFilePath, directory, safeBezeichnung, extension);
        });
    }

    public void Delete(string teilenummer)
    {
        // A part number that is empty or only dots names no part folder of its own.
        if (SanitizeFileName(teilenummer.Trim()).Trim('.').Length == 0)
            return;
        var directory = DirectoryFor(teilenummer);
        // A missing folder is a no-op, but a vanished shared root still throws through
        // EnsureAvailable.
        if (!Directory.Exists(directory)) { EnsureAvailable(); return; }
        // Passes no expected revision; the revision this write leaves is what SaveSetup later
        // checks a new series against.
        WithWrite(teilenummer, null, () => Directory.Delete(directory, recursive: true));
    }

    public IReadOnlyList<SeriesSetupSummary> ListAll()
    {
        EnsureAvailable();
        var result = new List<SeriesSetupSummary>();
        if (!Directory.Exists(_directory)) return result;
        foreach (var directory in Directory.EnumerateDirectories(_directory))
        {
            // _meta is skipped by name, case-insensitively; any other folder counts only if it
            // holds a setup.json.
            if (string.Equals(Path.GetFileName(directory), "_meta", StringComparison.OrdinalIgnoreCase)) continue;
            var setupPath = Path.Combine(directory, SetupFileName);
            if (!File.Exists(setupPath)) continue;
            try
            {
                var setup = JsonSerializer.Deserialize<SeriesSetup>(AtomicFile.ReadAllTextShared(setupPath), SerializerOptions);
                // The summary takes the part number from the JSON, not from the folder name, which
                // may differ after sanitizing.
                if (setup is not null) result.Add(new SeriesSetupSummary
                {
                    Teilenummer = setup.Teilenummer,
                    Bauteil = setup.Bauteil,
                    ErstelltAm = setup.ErstelltAm
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { /* schlecht formatiertes Setup: ueberspringen */ }
        }
        return result;
    }

    /// <summary>Setup + Messwerte + Korrekturen + Revision konsistent lesen.
    /// Revision vor und nach dem Lesen vergleichen; aendert sie sich, bis zu 3 Versuche,
    /// danach wird der zuletzt gelesene Stand geliefert.</summary>
    public SeriesSnapshot? LoadSnapshot(string teilenummer)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var preRev = GetRevision(teilenummer);
            // A missing or unreadable setup ends the loop at once with null, without retries.
            if (!TryLoadSetup(teilenummer, out var setup, out _) || setup is null) return null;
            var measurements = LoadMeasurements(teilenummer);
            var korrekturen  = LoadKorrekturen(teilenummer);
            var postRev = GetRevision(teilenummer);
            // On the third attempt the data is returned even if the revision moved, tagged with
            // the revision read before it.
            if (preRev == postRev || attempt == 2)
                return new SeriesSnapshot(setup, measurements, korrekturen, preRev);
        }
        return null;
    }

    private string DirectoryFor(string teilenummer) =>
        Path.Combine(_directory, SanitizeFileName(teilenummer.Trim()));

    private string SetupPathFor(string teilenummer) =>
        Path.Combine(DirectoryFor(teilenummer), SetupFileName);

    private string MeasurementsPathFor(string teilenummer) =>
        Path.Combine(DirectoryFor(teilenummer), MeasurementsFileName);

    private string KorrekturenPathFor(string teilenummer) =>
        Path.Combine(DirectoryFor(teilenummer), KorrekturenFileName);

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Each invalid character becomes '_', so the length stays the same and all other
            // characters pass unchanged.
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        }
        return new string(chars);
    }
}
