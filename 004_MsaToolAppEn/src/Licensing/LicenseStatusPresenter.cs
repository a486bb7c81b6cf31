/*
 * Maps each license status to its message from the English license resource strings. The import
 * flow uses it to explain a rejected candidate. A status without an arm falls back to its enum
 * name, so the message is never blank.
 */
using MsaTool.Core.Licensing;
using LicenseStrings = MsaTool.App.En.Resources.LicenseStrings;

namespace MsaTool.App.En.Licensing;

public static class LicenseStatusPresenter
{
    /// <summary>
    /// There is one arm per listed status, including the clock statuses that Refresh in
    /// LicenseGateService sets after a rollback or recovery check.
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
        _ => status.ToString()
    };
}
