/*
 * Maps each license status to its localized message from LicenseStrings.
 */
using MsaTool.App.Resources;
using MsaTool.Core.Licensing;

namespace MsaTool.App.Licensing;

/// <summary>
/// Text-Zuordnung aller Lizenzstatus; unbekannte Werte werden mit ihrem Namen ausgegeben.
/// </summary>
public static class LicenseStatusPresenter
{
    /// <summary>
    /// A status without a case falls back to its enum name instead of empty text.
    /// </summary>
    public static string GetMessage(LicenseStatus status) => status switch
    {
        LicenseStatus.NoLicense => LicenseStrings.Status_NoLicense,
        LicenseStatus.CorruptFile => LicenseStrings.Status_CorruptFile,
        LicenseStatus.FormatVersionTooNew => LicenseStrings.Status_FormatVersionTooNew,
        LicenseStatus.UnknownKey => LicenseStrings.Status_UnknownKey,
        LicenseStatus.InvalidSignature => LicenseStrings.Status_InvalidSignature,
        LicenseStatus.WrongProduct => LicenseStrings.Status_WrongProduct,
        LicenseStatus.UnsupportedEdition => LicenseStrings.Status_UnsupportedEdition,
        LicenseStatus.WrongMachine => LicenseStrings.Status_WrongMachine,
        LicenseStatus.ClockTampered => LicenseStrings.Status_ClockTampered,
        LicenseStatus.ClockRecoveryRequired => LicenseStrings.Status_ClockRecoveryRequired,
        LicenseStatus.Expired => LicenseStrings.Status_Expired,
        LicenseStatus.ValidExpiringSoon => LicenseStrings.Status_ValidExpiringSoon,
        LicenseStatus.Valid => LicenseStrings.Status_Valid,
        _ => status.ToString(),
    };
}
