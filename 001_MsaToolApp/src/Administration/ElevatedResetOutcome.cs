namespace MsaTool.App.Administration;

/// <summary>
/// Ergebnisklassifikation eines erhoeht ausgefuehrten Zuruecksetzens der Admin-Einstellungen.
/// </summary>
public enum ElevatedResetOutcome
{
    /// <summary>Zuruecksetzen erfolgreich abgeschlossen.</summary>
    Erfolg,
    /// <summary>Die UAC-Abfrage wurde abgebrochen.</summary>
    AbgebrochenUac,
    /// <summary>Der Vorgang wurde nicht abgeschlossen.</summary>
    NichtAbgeschlossen,
    /// <summary>Der Start ist fehlgeschlagen.</summary>
    StartFehlgeschlagen
}
