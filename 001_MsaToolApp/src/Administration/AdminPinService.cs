using System.Security.Principal;
using MsaTool.Core.Administration;

namespace MsaTool.App.Administration;

/// <summary>Ergebnis einer PIN-Pruefung.</summary>
public sealed record AdminPinCheckResult
{
    public required AdminPinCheckOutcome Outcome { get; init; }

    /// <summary>Verbleibende Sperrzeit; nur bei <see cref="AdminPinCheckOutcome.Gesperrt"/> gesetzt.</summary>
    public TimeSpan? VerbleibendeSperrzeit { get; init; }
}

/// <summary>
/// PIN-Sperre des Admin-Bereichs: Einrichten, Pruefen mit Fehlversuchssperre, Zuruecksetzen per
/// Wiederherstellungscode oder als Windows-Administrator.
/// </summary>
public sealed class AdminPinService
{
    private readonly AdminPinRepository _repository;
    private readonly TimeProvider _zeit;

    /// <param name="repository">Speicher des PIN-Zustands.</param>
    /// <param name="zeitquelle">Uhr fuer die Fehlversuchssperre; null = Systemuhr.</param>
    public AdminPinService(AdminPinRepository repository, TimeProvider? zeitquelle = null)
    {
        _repository = repository;
        _zeit = zeitquelle ?? TimeProvider.System;
    }

    /// <summary>True, sobald eine PIN-Datei existiert (auch wenn sie nicht lesbar ist).</summary>
    public bool IsConfigured() => _repository.Load().Status != AdminPinDateiStatus.KeinePin;

    /// <summary>False, wenn die PIN-Datei existiert, aber mit diesem Konto nicht lesbar ist.</summary>
    public bool IsAccessible() => _repository.Load().Status != AdminPinDateiStatus.NichtLesbar;

    /// <summary>Prueft die PIN unter Beachtung der Fehlversuchssperre.</summary>
    public AdminPinCheckResult VerifyPin(string pin)
    {
        var (status, daten) = _repository.Load();
        if (status == AdminPinDateiStatus.NichtLesbar)
        {
            return new AdminPinCheckResult { Outcome = AdminPinCheckOutcome.KeinZugriff };
        }

        if (daten is null)
        {
            return new AdminPinCheckResult { Outcome = AdminPinCheckOutcome.FalschePin };
        }

        var jetzt = _zeit.GetUtcNow();
        if (AdminLockoutPolicy.IsLocked(daten.Sperre, jetzt))
        {
            return Gesperrt(daten.Sperre, jetzt);
        }

        try
        {
            if (AdminPinHasher.Verify(pin, daten.PinHash))
            {
                // Only a changed counter is written, so a correct PIN on a read-only file still
                // opens the area.
                if (daten.Sperre != AdminLockoutPolicy.RegisterSuccess())
                {
                    _repository.Save(daten with { Sperre = AdminLockoutPolicy.RegisterSuccess() });
                }

                return new AdminPinCheckResult { Outcome = AdminPinCheckOutcome.Erfolg };
            }

            var neueSperre = AdminLockoutPolicy.RegisterFailure(daten.Sperre, jetzt);
            // The failure must be stored; if it cannot be, the check is refused rather than
            // allowing unlimited attempts.
            _repository.Save(daten with { Sperre = neueSperre });
            return AdminLockoutPolicy.IsLocked(neueSperre, jetzt)
                ? Gesperrt(neueSperre, jetzt)
                : new AdminPinCheckResult { Outcome = AdminPinCheckOutcome.FalschePin };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AdminPinCheckResult { Outcome = AdminPinCheckOutcome.KeinZugriff };
        }
    }

    /// <summary>Richtet die erste PIN ein und liefert den einmalig anzuzeigenden Wiederherstellungscode.</summary>
    public string SetupInitialPin(string pin)
    {
        if (IsConfigured())
        {
            throw new InvalidOperationException("Es ist bereits eine PIN eingerichtet.");
        }

        return SpeichereNeuePin(pin);
    }

    /// <summary>
    /// Setzt die PIN mit dem Wiederherstellungscode zurueck. Liefert bei Erfolg den neuen
    /// Wiederherstellungscode; ein falscher Code zaehlt als Fehlversuch.
    /// </summary>
    public (bool Erfolg, string? NeuerRecoveryCode) ResetPinWithRecoveryCode(string recoveryCode, string neuePin)
    {
        var (status, daten) = _repository.Load();
        if (status == AdminPinDateiStatus.NichtLesbar)
        {
            throw new UnauthorizedAccessException("Die PIN-Datei ist mit diesem Windows-Konto nicht lesbar.");
        }

        if (daten is null)
        {
            return (false, null);
        }

        var jetzt = _zeit.GetUtcNow();
        if (AdminLockoutPolicy.IsLocked(daten.Sperre, jetzt))
        {
            return (false, null);
        }

        if (!AdminPinHasher.Verify(AdminRecoveryCodeGenerator.Normalize(recoveryCode), daten.RecoveryCodeHash))
        {
            _repository.Save(daten with { Sperre = AdminLockoutPolicy.RegisterFailure(daten.Sperre, jetzt) });
            return (false, null);
        }

        return (true, SpeichereNeuePin(neuePin));
    }

    /// <summary>
    /// Setzt die PIN im erhoehten Prozess eines Windows-Administrators neu, auch wenn die alte
    /// Datei nicht lesbar ist, und gibt den angegebenen Konten Zugriff auf die neue Datei.
    /// Liefert den neuen Wiederherstellungscode.
    /// </summary>
    public string ResetPinAsWindowsAdministrator(string neuePin, SecurityIdentifier[]? zielSids)
    {
        var recoveryCode = SpeichereNeuePin(neuePin);
        if (zielSids is not null)
        {
            _repository.GrantAccess(zielSids);
        }

        return recoveryCode;
    }

    private string SpeichereNeuePin(string pin)
    {
        if (!AdminPinPolicy.IsValidPin(pin))
        {
            throw new ArgumentException("Die PIN entspricht nicht den Vorgaben.", nameof(pin));
        }

        var recoveryCode = AdminRecoveryCodeGenerator.Generate();
        _repository.Save(new AdminPinDaten
        {
            PinHash = AdminPinHasher.Hash(pin),
            RecoveryCodeHash = AdminPinHasher.Hash(AdminRecoveryCodeGenerator.Normalize(recoveryCode)),
            Sperre = AdminLockoutPolicy.RegisterSuccess()
        });
        return recoveryCode;
    }

    private static AdminPinCheckResult Gesperrt(AdminLockoutState sperre, DateTimeOffset jetzt) => new()
    {
        Outcome = AdminPinCheckOutcome.Gesperrt,
        VerbleibendeSperrzeit = AdminLockoutPolicy.RemainingLockout(sperre, jetzt)
    };
}
