using System.Diagnostics;
using MsaTool.Core.Licensing;

namespace MsaTool.App.Licensing;

/// <summary>
/// Textminimal Lizenzdatei-Log nach System.Diagnostics.Trace (in DEBUG per Konvention sichtbar).
/// Keine Geheimnisse, keine Lizenznutzdaten — nur Ereignis-Kategorien. Lizenzschlüssel/-Inhalt/Kunde/Ablaufdatum selbst werden NIE geloggt (Rechtslage DE).
/// </summary>
public static class LicenseLog
{
    /// <summary>Loggt einen Statuswechsel (nur Status-Kategorie und Restzeit in Tagen) — kein Inhalt, kein Ablaufdatum des Kunden.</summary>
    public static void StatusChanged(LicenseStatus status, int? remainingDays)
        => Trace.WriteLine($"[Lizenz] Status={status} RestTage={(remainingDays.HasValue ? remainingDays.Value.ToString() : "n/v")}");

    /// <summary>
    /// Only the status category is written. Per the class rule, no license content, customer or
    /// expiry may be added to these messages.
    /// </summary>
    public static void ImportRejected(LicenseStatus reasonStatus)
        => Trace.WriteLine($"[Lizenz] Import abgelehnt: {reasonStatus}");

    public static void ImportAccepted()
        => Trace.WriteLine("[Lizenz] Import erfolgreich uebernommen.");

    /// <summary>
    /// Neither runtime is logged, only the fact of the rejection.
    /// </summary>
    public static void ImportRejectedDowngrade()
        => Trace.WriteLine("[Lizenz] Import abgelehnt: kuerzere Laufzeit als aktuell gueltige Lizenz, keine Bestaetigung erhalten.");

    public static void ClockRollbackDetected()
        => Trace.WriteLine("[Lizenz] Uhr-Ruecksprung erkannt.");

    /// <summary>
    /// One message covers both missing and unreadable, because the reader returns null for either.
    /// </summary>
    public static void ClockGuardRecoveryRequired()
        => Trace.WriteLine("[Lizenz] ClockGuard-Referenzdatei fehlt oder ist unlesbar - Wiederherstellung erforderlich.");

    public static void ClockGuardBaselineInitialized()
        => Trace.WriteLine("[Lizenz] ClockGuard-Baseline neu gesetzt (neue Lizenz-ID importiert).");
}
