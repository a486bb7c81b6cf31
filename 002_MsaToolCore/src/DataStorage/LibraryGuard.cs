using System.Text.Json;

namespace MsaTool.Core.DataStorage;

/// <summary>
/// Arbeitet auf einem BELIEBIGEN Bibliotheksordner – bewusst unabhaengig von DataStorageMode.
/// So hat auch ein Testlauf mit eigenem Ordner Sperren und Revisionen.
/// Der Metaordner liegt direkt im Bibliotheksordner, sein Name beginnt mit „_" und kann damit vom
/// echten Lese-/Aktualisierungsmechanismus ignoriert werden.
/// </summary>
public sealed class LibraryGuard
{
    /// <summary>
    /// Passed to LockFile.TryOpenExclusive; 50 × 100 ms gives about 5 s of waiting before
    /// DataLockedException.
    /// </summary>
    private const int LockAttempts = 50;
    private const int LockDelayMs = 100;

    public string LibraryDirectory { get; }
    public string MetaDirectory => Path.Combine(LibraryDirectory, "_meta");
    public string SystemDirectory { get; }

    public LibraryGuard(string libraryDirectory, string? systemDirectory = null)
    {
        LibraryDirectory = libraryDirectory;
        // By default the system folder sits inside the library folder.
        SystemDirectory = systemDirectory ?? Path.Combine(libraryDirectory, "_system");
    }

    private string RevPath(string key) => Path.Combine(MetaDirectory, Sanitize(key) + ".rev");
    private string LockPath(string key) => Path.Combine(MetaDirectory, Sanitize(key) + ".lock");

    /// <summary>Revisionsangaben aus .rev; null, wenn die Datei fehlt oder unlesbar ist.</summary>
    public RevisionInfo? ReadInfo(string key)
    {
        var path = RevPath(key);
        // Up to five reads 30 ms apart ride out a .rev being replaced by another writer; the fifth
        // IOException propagates, while malformed JSON returns null at once.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<RevisionInfo>(AtomicFile.ReadAllTextShared(path), Json)
                    : null;
            }
            catch (IOException) when (attempt < 4)
            {
                Thread.Sleep(30);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        return null;
    }

    public long GetRevision(string key, bool dataExists)
    {
        var info = ReadInfo(key);
        // Existing data without a .rev counts as revision 1, no data as 0.
        return info?.Revision ?? (dataExists ? 1 : 0);
    }

    /// <summary>
    /// Vollstaendiger Schreibvorgang: Sperre, Revisionspruefung, Erhoehung der .rev-Datei, dann Rueckgabe.
    /// Der Aufrufer legt ANSCHLIESSEND die eigene Datei atomar ab und ruft Scope.Commit() auf.
    /// Ohne Commit wird die vorherige .rev-Datei wiederhergestellt (Abbruch vor dem Ablegen).
    /// </summary>
    public WriteScope BeginWrite(string key, bool dataExists, long? expectedRevision)
    {
        Directory.CreateDirectory(MetaDirectory);

        IDisposable? maintenance = null;
        FileStream? keyLock = null;
        try
        {
            // S-Sperre VOR dem Schluessel pruefen (Wartung hat Vorrang)
            maintenance = MaintenanceLock.AcquireShared(SystemDirectory);
            // Order matters: maintenance first, then the key. WriteScope releases the key first
            // and maintenance last.
            keyLock = LockFile.TryOpenExclusive(LockPath(key), LockAttempts, LockDelayMs);
            if (keyLock is null)
            {
                throw new DataLockedException(key);
            }

            // Read only while the key lock is held, so two writers cannot both pass the check with
            // the same revision.
            var previous = ReadInfo(key);
            var current = previous?.Revision ?? (dataExists ? 1 : 0);
            // A null expectedRevision skips the conflict check and writes regardless.
            if (expectedRevision is { } expected && expected != current)
            {
                throw new DataConflictException(key, expected, current, previous);
            }

            var next = new RevisionInfo
            {
                Revision = current + 1,
                ChangedBy = Environment.UserName,
                Machine = Environment.MachineName,
                ChangedUtc = DateTime.UtcNow
            };
            // .rev is raised before the caller stores its data; if the caller fails and never
            // commits, Dispose writes the previous .rev back.
            AtomicFile.WriteAllText(RevPath(key), JsonSerializer.Serialize(next, Json));
            return new WriteScope(this, key, previous, next, keyLock, maintenance);
        }
        catch
        {
            keyLock?.Dispose();
            maintenance?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Setzt eine Revision ohne Sperre und ohne Revisionspruefung (einmaliger Bootstrap).
    /// </summary>
    internal void WriteInitialRevision(string key, long revision = 1)
    {
        Directory.CreateDirectory(MetaDirectory);
        var next = new RevisionInfo
        {
            Revision = revision,
            ChangedBy = Environment.UserName,
            Machine = Environment.MachineName,
            ChangedUtc = DateTime.UtcNow
        };
        AtomicFile.WriteAllText(RevPath(key), JsonSerializer.Serialize(next, Json));
    }

    internal void Restore(string key, RevisionInfo? previous)
    {
        try
        {
            // With no previous .rev the file is deleted, so the key falls back to the dataExists
            // rule.
            if (previous is null)
            {
                AtomicFile.TryDelete(RevPath(key));
            }
            else
            {
                AtomicFile.WriteAllText(RevPath(key), JsonSerializer.Serialize(previous, Json));
            }
        }
        catch (IOException)
        {
            // Restwahrscheinlichkeit: .rev bleibt auf der neuen Revision; folgende Speicherung meldet Abweichung
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Trims and replaces each invalid file-name character with '_'. Keys that differ only in such
    /// characters, e.g. "a/b" and "a_b", share one .rev and one .lock.
    /// </summary>
    internal static string Sanitize(string value)
    {
        var chars = Path.GetInvalidFileNameChars();
        var buffer = value.Trim().ToCharArray();
        for (var i = 0; i < buffer.Length; i++)
        {
            if (Array.IndexOf(chars, buffer[i]) >= 0)
            {
                buffer[i] = '_';
            }
        }

        return new string(buffer);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}

/// <summary>
/// Holds the key lock and the maintenance lock until Dispose; Commit only marks success.
/// </summary>
public sealed class WriteScope : IDisposable
{
    private readonly LibraryGuard _guard;
    private readonly string _key;
    private readonly RevisionInfo? _previous;
    private readonly FileStream _keyLock;
    private readonly IDisposable _maintenance;
    private bool _committed;
    private bool _disposed;

    internal WriteScope(LibraryGuard guard, string key, RevisionInfo? previous, RevisionInfo next,
                        FileStream keyLock, IDisposable maintenance)
    {
        _guard = guard;
        _key = key;
        _previous = previous;
        NewRevision = next.Revision;
        _keyLock = keyLock;
        _maintenance = maintenance;
    }

    public long NewRevision { get; }

    /// <summary>Eigene Datei wurde erfolgreich abgelegt – ohne Commit wird .rev wiederhergestellt.</summary>
    public void Commit() => _committed = true;

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (!_committed)
        {
            // The rollback runs while the key lock is still held, so no other writer can start
            // from the raised revision before it is undone.
            _guard.Restore(_key, _previous);
        }

        _keyLock.Dispose();
        _maintenance.Dispose();
    }
}
