/*
 * Defines the storage exceptions. Each one derives from DataStorageException and carries a
 * finished user-facing message, so a caller can catch the base type and show any storage failure
 * as it is. Several subclasses also keep the data behind the message as properties (path, key,
 * revisions, format problem, versions), so code can react without parsing text. Each message is
 * built inside the base-constructor call, which is why the helpers that build it are static.
 */
namespace MsaTool.Core.DataStorage;

/// <summary>
/// Fehler des Datenspeichers. Alle Meldungen sind bereits anwendertauglich formuliert.
/// </summary>
public class DataStorageException : Exception
{
    public DataStorageException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the original exception for diagnosis while the message stays user-facing.
    /// </summary>
    public DataStorageException(string message, Exception? inner) : base(message, inner)
    {
    }
}

/// <summary>Der gemeinsame Datenordner ist nicht erreichbar (Netzwerk getrennt o. ae.).</summary>
public sealed class DataRootUnavailableException : DataStorageException
{
    /// <summary>
    /// The path is inserted into the message text unchanged and is also kept in Pfad.
    /// </summary>
    public DataRootUnavailableException(string pfad, Exception? inner = null)
        : base("Der gemeinsame Datenordner ist nicht erreichbar: " + pfad +
               ". Es wurde nichts gespeichert. Bitte Netzwerkverbindung bzw. Freigabe pruefen und erneut versuchen.", inner)
    {
        Pfad = pfad;
    }

    public string Pfad { get; }
}

/// <summary>Am Ordner fehlen Lese-/Schreibrechte.</summary>
public sealed class DataAccessDeniedException : DataStorageException
{
    /// <summary>
    /// Unlike DataRootUnavailableException, the path appears only in the message and not in a
    /// property.
    /// </summary>
    public DataAccessDeniedException(string pfad, Exception? inner = null)
        : base("Keine ausreichenden Zugriffsrechte auf den Datenordner: " + pfad +
               ". Es wurde nichts gespeichert. Bitte die Schreibrechte beim Administrator pruefen.", inner)
    {
    }
}

/// <summary>Zwischenzeitliche Aenderung am selben Eintrag (WithRevision).</summary>
public sealed class DataConflictException : DataStorageException
{
    /// <summary>
    /// erwartet is the revision the caller based its change on, and aktuell is the revision found.
    /// Only the key and the last-change details go into the text; both numbers stay available as
    /// properties.
    /// </summary>
    public DataConflictException(string schluessel, long erwartet, long aktuell, RevisionInfo? letzte)
        : base(BuildMessage(schluessel, letzte))
    {
        Schluessel = schluessel;
        ErwarteteRevision = erwartet;
        AktuelleRevision = aktuell;
        LetzteAenderung = letzte;
    }

    public string Schluessel { get; }
    public long ErwarteteRevision { get; }
    public long AktuelleRevision { get; }
    public RevisionInfo? LetzteAenderung { get; }

    /// <summary>
    /// Static because it runs as an argument to the base constructor, before any instance state
    /// exists.
    /// </summary>
    private static string BuildMessage(string schluessel, RevisionInfo? letzte)
    {
        // Without revision details a generic workstation is named. Otherwise the text gives user,
        // machine and the stored UTC time converted to local time, formatted as dd.MM.yyyy
        // HH:mm:ss.
        var wer = letzte is null
            ? "einem anderen Arbeitsplatz"
            : $"{letzte.ChangedBy} auf {letzte.Machine} ({letzte.ChangedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss})";
        return $"'{schluessel}' wurde inzwischen von {wer} geaendert. " +
               "Ihre Aenderung wurde NICHT gespeichert, um die andere Aenderung nicht zu ueberschreiben. " +
               "Bitte den aktuellen Stand neu laden und die Eingabe pruefen.";
    }
}

/// <summary>Der Eintrag wird gerade von einem anderen Arbeitsplatz geschrieben; kein Abbruch des Programms.</summary>
public sealed class DataLockedException : DataStorageException
{
    /// <summary>
    /// Takes no inner exception; the message names only the key.
    /// </summary>
    public DataLockedException(string schluessel)
        : base($"'{schluessel}' wird gerade von einem anderen Arbeitsplatz gespeichert. " +
               "Es wurde nichts geaendert. Bitte in einigen Sekunden erneut versuchen.")
    {
    }
}

/// <summary>Sicherung oder Wiederherstellung laeuft (Wartungsschalter gesetzt).</summary>
public sealed class DataMaintenanceException : DataStorageException
{
    /// <summary>
    /// Has no parameters, so the message is always the same fixed text.
    /// </summary>
    public DataMaintenanceException()
        : base("Am gemeinsamen Datenbestand laufen gerade Wartungsarbeiten (Sicherung/Wiederherstellung). " +
               "Es wurde nichts gespeichert. Bitte spaeter erneut versuchen.")
    {
    }
}

/// <summary>Die Formatdatei des Datenbestands kann nicht geprüft oder gelesen werden.</summary>
public sealed class DataFormatUnreadableException : DataStorageException
{
    /// <summary>
    /// gemeinsam only changes the wording: "gemeinsame" for shared data, "lokale" for local data.
    /// </summary>
    public DataFormatUnreadableException(string pfad, DataFormatProblem problem, bool gemeinsam, Exception? inner = null)
        : base(BuildMessage(pfad, problem, gemeinsam), inner)
    {
        Pfad = pfad;
        Problem = problem;
        Gemeinsam = gemeinsam;
    }

    public string Pfad { get; }
    public DataFormatProblem Problem { get; }
    public bool Gemeinsam { get; }

    private static string BuildMessage(string pfad, DataFormatProblem problem, bool gemeinsam)
    {
        var bereich = gemeinsam ? "gemeinsame" : "lokale";
        // ReadAccessDenied gets its own text; every other DataFormatProblem value is reported as an
        // empty or damaged file.
        if (problem == DataFormatProblem.ReadAccessDenied)
        {
            return $"Der {bereich} Datenbestand kann nicht geprüft werden. " +
                   "Bitte lassen Sie die Zugriffsrechte durch Ihre IT prüfen.\n\n" +
                   $"Detail: Kein Lesezugriff auf {pfad}. Es wurde nichts gespeichert, angelegt oder verändert.";
        }

        return $"Der {bereich} Datenbestand kann nicht geprüft werden. Die Formatdatei ist leer oder "
             + "beschädigt. Bitte wenden Sie sich an Ihre IT bzw. den Administrator; die Datei wird nicht "
             + "automatisch repariert oder ersetzt.\n\n"
             + $"Detail: {pfad}. Es wurde nichts gespeichert, angelegt oder verändert.";
    }
}

/// <summary>Der Datenbestand stammt von einer hoeheren Programm-Formatversion.</summary>
public sealed class DataFormatTooNewException : DataStorageException
{
    /// <summary>
    /// gefunden is the format version that was read, and unterstuetzt is the highest version this
    /// build accepts. Both are kept as properties beside the message.
    /// </summary>
    public DataFormatTooNewException(int gefunden, int unterstuetzt)
        : base($"Der Datenbestand hat Formatversion {gefunden}, diese Programmversion unterstuetzt nur bis {unterstuetzt}. " +
               "Bitte alle Arbeitsplaetze auf dieselbe Programmversion aktualisieren.")
    {
        Gefunden = gefunden;
        Unterstuetzt = unterstuetzt;
    }

    public int Gefunden { get; }
    public int Unterstuetzt { get; }
}
