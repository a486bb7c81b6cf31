namespace MsaTool.App.Administration;

/// <summary>
/// Klassifikation einer Pruefung des Entsperr-PINs.
/// </summary>
public enum AdminPinCheckOutcome
{
    /// <summary>PIN-Pruefung erfolgreich; der Admin-Bereich wird entsperrt.</summary>
    Erfolg,
    /// <summary>Falscher PIN eingegeben.</summary>
    FalschePin,
    /// <summary>Gueltige Verriegelung; die Eingabefelder bleiben gesperrt.</summary>
    Gesperrt,
    /// <summary>Einstellungsdatei ist nicht lesbar; der Zugriff bleibt verweigert.</summary>
    KeinZugriff
}
