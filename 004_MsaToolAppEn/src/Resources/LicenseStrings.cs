/*
 * Gives the licensing UI its texts as static properties. Every property reads the entry whose key
 * equals the property's own name from the embedded LicenseStrings resources, using the UI culture
 * in effect at that moment. Nothing is cached here, so a property read after a culture switch
 * returns the new language.
 */
using System.Resources;

namespace MsaTool.App.En.Resources;

/// <summary>
/// Convenience access to the licensing-related string resources.
///
/// Falls kein Text für die Key/Sprache vorhanden ist, wird "[[Key]]" als
/// Platzhalter zurückgegeben.
/// </summary>
internal static class LicenseStrings
{
    /// <summary>
    /// The base name must match the embedded resource's full name. If no resource set can be found
    /// at all, GetString throws instead of returning null, so the placeholder only covers keys that
    /// are missing.
    /// </summary>
    private static readonly ResourceManager ResourceManager = new(
        "MsaTool.App.En.Resources.LicenseStrings",
        typeof(LicenseStrings).Assembly);

    /// <summary>
    /// CurrentUICulture is read on each call. ResourceManager falls back through parent cultures to
    /// the neutral resources before it returns null for a key.
    /// </summary>
    private static string Get(string name)
        => ResourceManager.GetString(name, System.Globalization.CultureInfo.CurrentUICulture)
           ?? $"[[{name}]]";

    /// <summary>
    /// Each property name is also its resource key, so renaming one without renaming the key shows
    /// the placeholder. This group holds one text per license check outcome.
    /// </summary>
    public static string Status_NoLicense => Get("Status_NoLicense");
    public static string Status_CorruptFile => Get("Status_CorruptFile");
    public static string Status_FormatVersionTooNew => Get("Status_FormatVersionTooNew");
    public static string Status_UnknownKey => Get("Status_UnknownKey");
    public static string Status_InvalidSignature => Get("Status_InvalidSignature");
    public static string Status_WrongProduct => Get("Status_WrongProduct");
    public static string Status_UnsupportedEdition => Get("Status_UnsupportedEdition");
    public static string Status_WrongMachine => Get("Status_WrongMachine");
    public static string Status_ClockTampered => Get("Status_ClockTampered");
    public static string Status_ClockRecoveryRequired => Get("Status_ClockRecoveryRequired");
    public static string Status_Expired => Get("Status_Expired");
    public static string Status_ValidExpiringSoon => Get("Status_ValidExpiringSoon");
    public static string Status_Valid => Get("Status_Valid");

    /// <summary>
    /// Texts for the no-license overlay and the expiry banner.
    /// </summary>
    public static string Overlay_Title => Get("Overlay_Title");
    public static string Overlay_Instruction => Get("Overlay_Instruction");
    public static string Overlay_ImportButton => Get("Overlay_ImportButton");
    public static string Overlay_InstallationIdLabel => Get("Overlay_InstallationIdLabel");
    public static string Overlay_CopyButton => Get("Overlay_CopyButton");
    public static string Banner_ExpiringSoon => Get("Banner_ExpiringSoon");

    public static string LicenseInfo_Title => Get("LicenseInfo_Title");
    public static string LicenseInfo_Licensee => Get("LicenseInfo_Licensee");
    public static string LicenseInfo_LicenseId => Get("LicenseInfo_LicenseId");
    public static string LicenseInfo_LicenseType => Get("LicenseInfo_LicenseType");
    public static string LicenseInfo_ValidFrom => Get("LicenseInfo_ValidFrom");
    public static string LicenseInfo_ValidThrough => Get("LicenseInfo_ValidThrough");
    public static string LicenseInfo_RemainingDays => Get("LicenseInfo_RemainingDays");
    public static string LicenseInfo_InstallationId => Get("LicenseInfo_InstallationId");
    public static string LicenseInfo_ImportButton => Get("LicenseInfo_ImportButton");
    public static string LicenseInfo_NoLicenseHint => Get("LicenseInfo_NoLicenseHint");
    public static string LicenseInfo_MenuItem => Get("LicenseInfo_MenuItem");
    public static string LicenseInfo_MenuHeader => Get("LicenseInfo_MenuHeader");

    /// <summary>
    /// Texts for the license import flow, including confirming a downgrade.
    /// </summary>
    public static string Import_FileDialogTitle => Get("Import_FileDialogTitle");
    public static string Import_FileDialogFilter => Get("Import_FileDialogFilter");
    public static string Import_SuccessMessage => Get("Import_SuccessMessage");
    public static string Import_RejectedTitle => Get("Import_RejectedTitle");
    public static string Import_DowngradeConfirmTitle => Get("Import_DowngradeConfirmTitle");
    public static string Import_DowngradeConfirmMessage => Get("Import_DowngradeConfirmMessage");
}
