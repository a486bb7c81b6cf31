using System.IO;

namespace MsaTool.App.Administration;

/// <summary>
/// Ermittelt den aktuell hinterlegten MSA-Arbeitsordner aus den lokalen Admin-Einstellungen.
/// Ist kein Ordner hinterlegt oder existiert er nicht mehr, wird ein leerer Text geliefert.
/// </summary>
public static class MsaArchivOrdnerHelper
{
    /// <summary>
    /// Aktueller MSA-Arbeitsordner aus den lokalen Admin-Einstellungen (admin_settings.json);
    /// ist kein Ordner hinterlegt oder existiert er nicht mehr, wird ein leerer Text geliefert.
    /// </summary>
    public static string AktuellerOrdnerOderLeer(string productFolderName)
    {
        var ordner = AdminSettingsRepository.ForProduct(productFolderName)
            .Load().MsaArchivOrdner;
        // Directory.Exists also returns false when the folder is unreachable or access is denied,
        // so callers only need to check for the empty string.
        return string.IsNullOrWhiteSpace(ordner) || !Directory.Exists(ordner) ? "" : ordner;
    }
}
