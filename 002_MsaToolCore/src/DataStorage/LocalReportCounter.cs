/*
 * Hands out consecutive report numbers from a counter file that holds a single decimal number.
 * Next and RaiseTo hold two locks around each read-modify-write: a static monitor for threads in
 * this process and an exclusive lock file beside the counter for other processes. A missing
 * counter file counts as 0, so the first number issued is 1. Damaged content is never treated as
 * 0; it raises an exception so that no number is issued twice. Every public read or write failure
 * is passed through DataErrorMapper.Map with the counter's directory.
 */
using System.Globalization;

namespace MsaTool.Core.DataStorage;

public sealed class LocalReportCounter
{
    /// <summary>
    /// RaiseTo and TryParseInput accept at most one below MaxCounterValue, so at least one more
    /// number can still be issued after a raise.
    /// </summary>
    public const long MaxLastNumber = int.MaxValue - 1L;

    public const long MaxCounterValue = int.MaxValue;

    private const string LockFileName = "report_counter.lock";

    /// <summary>
    /// Static, so threads wait here across all instances instead of retrying the lock file, which
    /// FileShare.None would also refuse inside the same process.
    /// </summary>
    private static readonly object ProcessLock = new();

    private readonly string _counterFilePath;
    private readonly int _lockAttempts;
    private readonly int _lockDelayMs;

    public LocalReportCounter(string counterFilePath, int lockAttempts = 100, int lockDelayMs = 50)
    {
        _counterFilePath = counterFilePath;
        _lockAttempts = lockAttempts;
        _lockDelayMs = lockDelayMs;
    }

    /// <summary>
    /// Validates user input for RaiseTo. Only ASCII digits pass, so "-5", "1.000" and "1 000" are
    /// rejected, while "007" yields 7. A digit string too long for long fails TryParse and gets the
    /// same range message as 2147483647.
    /// </summary>
    public static bool TryParseInput(string? text, out long value, out string error)
    {
        value = 0;
        var s = (text ?? "").Trim();
        if (s.Length == 0) { error = "Bitte eine Zahl eingeben."; return false; }

        if (!s.All(char.IsAsciiDigit))
        {
            error = "Bitte nur eine ganze Zahl aus Ziffern eingeben (ohne Vorzeichen, Punkt, Komma oder Leerzeichen).";
            return false;
        }
        if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v) || v > MaxLastNumber)
        {
            error = $"Dieser Wert wird nicht unterstützt. Zulässig sind Werte von 0 bis {MaxLastNumber}.";
            return false;
        }
        value = v;
        error = "";
        return true;
    }

    /// <summary>
    /// Reads without taking either lock, so the value can already be stale when it is returned.
    /// </summary>
    public long PeekLast()
    {
        try { return ReadCurrent(); }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, Path.GetDirectoryName(_counterFilePath) ?? _counterFilePath);
        }
    }

    /// <summary>
    /// Example: a file holding 41 is rewritten to 42, and 42 is returned. At 2147483647 nothing is
    /// written and the exhausted exception is thrown.
    /// </summary>
    public long Next()
    {
        try
        {
            lock (ProcessLock)
            {
                using (Acquire())
                {
                    var current = ReadCurrent();
                    if (current >= MaxCounterValue)
                        throw new LocalReportCounterExhaustedException(current);

                    var next = current + 1;
                    AtomicFile.WriteAllText(_counterFilePath, next.ToString(CultureInfo.InvariantCulture));
                    return next;
                }
            }
        }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, Path.GetDirectoryName(_counterFilePath) ?? _counterFilePath);
        }
    }

    /// <summary>
    /// Only moves the counter upward. A lower value reports TooLow and an equal value reports
    /// Unchanged, both without writing. Out-of-range input returns Invalid together with an
    /// unlocked PeekLast read.
    /// </summary>
    public CounterRaiseResult RaiseTo(long lastNumber)
    {
        if (lastNumber < 0 || lastNumber > MaxLastNumber)
            return new CounterRaiseResult(CounterRaiseOutcome.Invalid, PeekLast());

        try
        {
            lock (ProcessLock)
            {
                using (Acquire())
                {
                    var current = ReadCurrent();
                    if (lastNumber < current)
                        return new CounterRaiseResult(CounterRaiseOutcome.TooLow, current);
                    if (lastNumber == current)
                        return new CounterRaiseResult(CounterRaiseOutcome.Unchanged, current);

                    AtomicFile.WriteAllText(_counterFilePath, lastNumber.ToString(CultureInfo.InvariantCulture));
                    return new CounterRaiseResult(CounterRaiseOutcome.Raised, lastNumber);
                }
            }
        }
        catch (Exception ex)
        {
            throw DataErrorMapper.Map(ex, Path.GetDirectoryName(_counterFilePath) ?? _counterFilePath);
        }
    }

    /// <summary>
    /// The returned stream is the lock; disposing it releases it. For a bare file name the
    /// directory is empty, and the lock file is resolved relative to the working directory.
    /// </summary>
    private FileStream Acquire()
    {
        var dir = Path.GetDirectoryName(_counterFilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // TryOpenExclusive returns null once all attempts have found the file busy, and that null
        // becomes DataLockedException.
        return LockFile.TryOpenExclusive(Path.Combine(dir ?? "", LockFileName), _lockAttempts, _lockDelayMs)
            ?? throw new DataLockedException("Berichtsnummern-Zaehler");
    }

    /// <summary>
    /// Any readable value from 0 to int.MaxValue is returned. An empty file, a sign, or non-digit
    /// text throws instead of falling back to 0.
    /// </summary>
    private long ReadCurrent()
    {
        if (!File.Exists(_counterFilePath))
            return 0;

        string raw;
        try
        {
            raw = AtomicFile.ReadAllTextShared(_counterFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new LocalReportCounterUnreadableException(_counterFilePath, ex.Message, ex);
        }

        var t = raw.Trim();
        if (t.Length == 0)
            throw new LocalReportCounterUnreadableException(_counterFilePath, "Die Datei ist leer.");
        if (!long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            throw new LocalReportCounterUnreadableException(_counterFilePath, "Der Inhalt ist keine gültige Zahl.");
        if (n > MaxCounterValue)
            throw new LocalReportCounterUnreadableException(_counterFilePath, "Der Wert wird nicht unterstützt.");
        return n;
    }
}

/// <summary>
/// Carries the counter path in Pfad alongside the message.
/// </summary>
public sealed class LocalReportCounterUnreadableException : DataStorageException
{
    public string Pfad { get; }
    public LocalReportCounterUnreadableException(string pfad, string grund, Exception? inner = null)
        : base($"Der lokale Berichtsnummern-Zähler ist nicht lesbar oder ungültig " +
               $"({grund}) Datei: {pfad}. " +
               "Es wurde keine Berichtsnummer vergeben, keine PDF erzeugt und die Zählerdatei nicht verändert, " +
               "damit keine bereits vergebene Nummer wiederholt wird. " +
               "Bitte die Datei nicht löschen oder ersetzen, sondern den Administrator informieren " +
               "(die zuletzt vergebene Nummer wird für die Wiederherstellung benötigt).", inner)
    {
        Pfad = pfad;
    }
}

public sealed class LocalReportCounterExhaustedException : DataStorageException
{
    public LocalReportCounterExhaustedException(long stand)
        : base($"Der lokale Berichtsnummern-Zähler hat den höchsten unterstützten Wert ({stand}) erreicht. " +
               "Es wurde keine Berichtsnummer vergeben, keine PDF erzeugt und der Zähler nicht zurückgesetzt. " +
               "Bitte den Administrator informieren.")
    {
    }
}
