using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using MsaTool.Core.DataStorage;
using MsaTool.Core.Licensing;

namespace MsaTool.App.Licensing;

/// <summary>Ergebnis der Rücksprung-Prüfung (ClockGuard, ADR-005).</summary>
public enum ClockCheckOutcome
{
    Ok,
    /// <summary>Systemzeit liegt vor der letzten je gesehenen Laufzeit — Wiederherstellung erforderlich.</summary>
    RollbackDetected,
    /// <summary>Referenzdatei fehlt oder ist unlesbar (bereits vorher aufgetreten) — Wiederherstellung erforderlich.</summary>
    RecoveryRequired,
}

/// <summary>
/// Lokale Mindest-Hürde gegen Rücksetzen der Systemzeit.
/// Speichert die letzte je gesehene Laufzeit (maxSeenUtc) DPAPI-geschützt unterhalb der Produkt-ID.
/// Signiert nicht, kein Zeitdienst, keine Manipulationsverschleierung — schließt nur den offensichtlichen Canary-Bypass.
/// </summary>
public sealed class ClockGuard
{
    private readonly string _filePath;
    private readonly byte[] _entropy;

    private ClockGuard(string filePath, byte[] entropy)
    {
        _filePath = filePath;
        _entropy = entropy;
    }

    /// <summary>
    /// The state file sits in the same product folder as license.bin. Because the entropy is per
    /// product, a file copied from another product folder fails to unprotect and reads as missing.
    /// </summary>
    public static ClockGuard ForProduct(string productFolderName)
        => new(
            Path.Combine(DataPaths.CommonRoot(), productFolderName, "clockstate.bin"),
            ProductEntropy.Compute(productFolderName));

    /// <summary>Testhaken: wie LicenseStore.ForDirectory.</summary>
    internal static ClockGuard ForFile(string filePath, byte[] entropy) => new(filePath, entropy);

    /// <summary>Prüft bei vorhandener Lizenz gegen vorhandene Baseline.</summary>
    public ClockCheckOutcome CheckExistingBaseline(DateTimeOffset now)
    {
        var stored = TryReadStoredMaxSeenUtc();
        var check = ClockGuardLogic.CheckExistingLicenseBaseline(now, stored);
        // The baseline is written only when the logic reports an advanced value. A failed write is
        // swallowed, so the next run compares against the older stored value.
        if (check.NewMaxSeenUtc is { } advanced)
        {
            TryWriteMaxSeenUtc(advanced);
        }

        // Any decision not listed maps to RecoveryRequired, so a new enum member never silently
        // becomes Ok.
        return check.Decision switch
        {
            ClockGuardLogic.BaselineDecision.Ok => ClockCheckOutcome.Ok,
            ClockGuardLogic.BaselineDecision.RollbackDetected => ClockCheckOutcome.RollbackDetected,
            ClockGuardLogic.BaselineDecision.RecoveryRequired => ClockCheckOutcome.RecoveryRequired,
            _ => ClockCheckOutcome.RecoveryRequired,
        };
    }

    /// <summary>Setzt die Baseline beim Import einer neuen Lizenz-ID auf jetzt.</summary>
    public void InitializeBaseline(DateTimeOffset now)
        => TryWriteMaxSeenUtc(now);

    /// <summary>
    /// Returns null for a missing file, undecryptable bytes (other machine, other entropy, altered
    /// content), malformed JSON or an unparseable timestamp. Callers cannot tell these cases apart.
    /// </summary>
    private DateTimeOffset? TryReadStoredMaxSeenUtc()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(_filePath);
            var clearBytes = DpapiStorage.Unprotect(protectedBytes, _entropy);
            using var doc = JsonDocument.Parse(clearBytes);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("maxSeenUtc", out var prop)
                && prop.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(prop.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value))
            {
                return value;
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or System.Security.Cryptography.CryptographicException
                                      or JsonException)
        {
            return null;
        }
    }

    private void TryWriteMaxSeenUtc(DateTimeOffset value)
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (directory is not null)
            {
                Directory.CreateDirectory(directory);
            }

            // Stored at whole-second precision, so the fraction is dropped: …:59.9 is written as
            // …:59.
            var iso = value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            // Built by hand without escaping. The format above yields only digits and the
            // characters -, :, T and Z.
            var json = "{\"maxSeenUtc\":\"" + iso + "\"}";
            var protectedBytes = DpapiStorage.Protect(Encoding.UTF8.GetBytes(json), _entropy);
            // Write to a temp file, then move over the target. A crash mid-write leaves the
            // previous file intact instead of a truncated one, which would read as null.
            var tempPath = _filePath + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            File.Move(tempPath, _filePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or System.Security.Cryptography.CryptographicException)
        {
            // Baseline-Fehler sind nicht fatal — die App soll nicht wegen Zeitfehlern abstürzen.
        }
    }
}
