using System.IO;
using MsaTool.Core.Administration;

namespace MsaTool.App.Administration;

/// <summary>
/// Aufbereitete Unternehmensdaten fuer die PDF-Kopf-/Fusszeile.
/// LogoBytes bleiben bei fehlender, leerer oder nicht lesbarer Datei null.
/// Die Daten stammen aus dem AdminSettingsRepository (lokale admin_settings.json).
/// </summary>
public static class CompanyBrandingProvider
{
    /// <summary>
    /// Liest die aktuellen Unternehmensdaten. Logo-Bytes werden anhand des gespeicherten
    /// Dateipfads geladen; fehlt die Datei oder kann sie nicht gelesen werden, bleibt das
    /// Logo leer und der Beleg wird nur mit Text gerendert.
    /// </summary>
    public static CompanyBranding GetCurrent(string productFolderName)
    {
        // Settings are read from disk on every call, so a changed profile reaches the next report
        // without restarting. Load returns defaults instead of throwing when the file is missing
        // or broken.
        var profile = AdminSettingsRepository.ForProduct(productFolderName).Load().CompanyProfile;
        byte[]? logoBytes = null;
        // A blank or whitespace-only path means no logo, so no read is attempted.
        if (!string.IsNullOrWhiteSpace(profile.LogoDateipfad))
        {
            try
            {
                // A relative path resolves against the process's current directory, not the
                // settings folder.
                logoBytes = File.ReadAllBytes(profile.LogoDateipfad);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ein veralteter oder nicht lesbarer Logo-Pfad wird ignoriert; der Beleg erhaelt
                // die Firmenzeile rein als Text statt zu scheitern.
                logoBytes = null;
            }
        }

        return new CompanyBranding
        {
            Firmenname = profile.Firmenname,
            Adresse = profile.Adresse,
            LogoBytes = logoBytes
        };
    }
}

/// <summary>
/// Unveraenderlicher Rohdatensatz der Unternehmens-Kopf-/Fusszeile. LogoBytes ist null,
/// wenn in den Einstellungen kein oder ein nicht lesbarer Logo-Pfad hinterlegt ist.
/// </summary>
public sealed record CompanyBranding
{
    /// <summary>Firmenname des Unternehmens.</summary>
    public string Firmenname { get; init; } = "";

    /// <summary>Adresse des Unternehmens.</summary>
    public string Adresse { get; init; } = "";

    /// <summary>Logobytes (<c>null</c> bei fehlendem Logo-Pfad oder nicht lesbarer Datei).</summary>
    public byte[]? LogoBytes { get; init; }
}
