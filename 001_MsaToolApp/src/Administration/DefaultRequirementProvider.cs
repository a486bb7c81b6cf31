namespace MsaTool.App.Administration;

/// <summary>
/// Standardanforderungsindex fuer neue MSA-Sitzungen; liest direkt aus
/// den lokalen Admin-Einstellungen (admin_settings.json).
/// </summary>
public static class DefaultRequirementProvider
{
    /// <summary>
    /// Standardanforderungsindex fuer neue MSA-Sitzungen aus den lokalen
    /// Admin-Einstellungen (admin_settings.json). Wird bei jedem Aufruf
    /// frisch aus der Datei geholt, damit eine gerade geaenderte Vorbelegung sofort greift.
    /// </summary>
    public static double GetCurrentDefault(string productFolderName)
    {
        // Each call creates a repository and reads the file. A missing or unreadable file yields
        // the AdminSettings default instead of an exception.
        return AdminSettingsRepository.ForProduct(productFolderName)
            .Load().DefaultRequirements.StandardAnforderungsindex;
    }
}
