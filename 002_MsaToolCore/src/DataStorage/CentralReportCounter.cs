using System.Globalization;

namespace MsaTool.Core.DataStorage;

/// <summary>
/// Ein Berichtsnummern-Zaehler fuer alle Nutzer des gemeinsamen Datenbestands. Die Datei liegt im
/// Systemordner des Datenbestands; geschrieben wird unter dem geteilten Wartungsschalter, einem
/// Prozess-Monitor und einer Sperrdatei neben dem Zaehler (wie <see cref="LocalReportCounter"/>).
/// </summary>
public sealed class CentralReportCounter
{
    private const string CounterFileName = "report_counter.txt";
    private const string LockFileName = "report_counter.lock";
    private const int LockAttempts = 100;
    private const int LockDelayMs = 50;

    private static readonly object ProcessLock = new();

    private readonly DataRoot _root;

    public CentralReportCounter(DataRoot root)
    {
        _root = root;
    }

    private string CounterFilePath => Path.Combine(_root.SystemDirectory, CounterFileName);

    public long PeekLast()
    {
        _root.EnsureAvailable();
        try { return ReadCurrent(); }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, _root.SystemDirectory);
        }
    }

    public long Next()
    {
        _root.EnsureAvailable();
        try
        {
            // Reading, checking and writing happen under all locks, so no two callers on any
            // workstation issue the same number.
            lock (ProcessLock)
            {
                using (MaintenanceLock.AcquireShared(_root.SystemDirectory))
                using (Acquire())
                {
                    var current = ReadCurrent();
                    // The counter never wraps or resets; at the ceiling the file stays as it is.
                    if (current >= LocalReportCounter.MaxCounterValue)
                        throw new DataStorageException(
                            $"Der zentrale Berichtsnummern-Zaehler hat den hoechsten unterstuetzten Wert ({current}) erreicht. " +
                            "Es wurde keine Nummer vergeben. Bitte den Administrator informieren.");

                    var next = current + 1;
                    AtomicFile.WriteAllText(CounterFilePath, next.ToString(CultureInfo.InvariantCulture));
                    return next;
                }
            }
        }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, _root.SystemDirectory);
        }
    }

    /// <summary>
    /// Hebt den Zaehler auf mindestens <paramref name="lastNumber"/> an (z. B. den lokalen Stand bei
    /// der Datenuebernahme); ein hoeherer Stand bleibt unveraendert, der Zaehler sinkt nie.
    /// </summary>
    public void EnsureAtLeast(long lastNumber)
    {
        if (lastNumber < 0 || lastNumber > LocalReportCounter.MaxLastNumber)
            throw new DataStorageException(
                $"Dieser Wert wird nicht unterstützt. Zulässig sind Werte von 0 bis {LocalReportCounter.MaxLastNumber}.");

        _root.EnsureAvailable();
        try
        {
            lock (ProcessLock)
            {
                using (MaintenanceLock.AcquireShared(_root.SystemDirectory))
                using (Acquire())
                {
                    if (lastNumber > ReadCurrent())
                        AtomicFile.WriteAllText(CounterFilePath, lastNumber.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, _root.SystemDirectory);
        }
    }

    private FileStream Acquire()
    {
        Directory.CreateDirectory(_root.SystemDirectory);
        return LockFile.TryOpenExclusive(Path.Combine(_root.SystemDirectory, LockFileName), LockAttempts, LockDelayMs)
            ?? throw new DataLockedException("Berichtsnummern-Zaehler");
    }

    private long ReadCurrent()
    {
        // Only a missing file counts as 0. An empty or garbled file is damaged and never restarts
        // the numbering.
        var path = CounterFilePath;
        if (!File.Exists(path))
            return 0;

        var t = AtomicFile.ReadAllTextShared(path).Trim();
        if (t.Length == 0
            || !long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            || n > LocalReportCounter.MaxCounterValue)
            throw new DataStorageException(
                "Der zentrale Berichtsnummern-Zaehler ist beschaedigt. Es wurde keine Nummer vergeben. Bitte den Administrator informieren.");
        return n;
    }
}
