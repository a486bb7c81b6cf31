/*
 * Exposes each license-related UI string as a static property whose name is also its resource key,
 * looked up in the embedded LicenseStrings resources for the current UI culture. Nothing is
 * cached: every property read calls Get again, so a change of CurrentUICulture shows up on the
 * next read.
 */
using System.Globalization;
using System.Resources;

namespace MsaTool.App.Resources
{
    /// <summary>
    /// Typed access to the LicenseStrings.resources material. Resolution goes through
    /// <see cref="CultureInfo.CurrentUICulture"/>.
    /// </summary>
    internal static class LicenseStrings
    {
        /// <summary>
        /// The base name must match the manifest name of the embedded resources in this assembly
        /// for any lookup to find them.
        /// </summary>
        private static readonly ResourceManager ResourceManager =
            new("MsaTool.App.Resources.LicenseStrings", typeof(LicenseStrings).Assembly);

        /// <summary>
        /// A key absent from the resources yields the key wrapped in double brackets, e.g.
        /// [[Status_Expired]], so a missing translation shows up visibly in the UI instead of as an
        /// empty string or null.
        /// </summary>
        private static string Get(string name) =>
            ResourceManager.GetString(name, CultureInfo.CurrentUICulture) ?? "[[" + name + "]]";

        // Status strings.
        public static string Status_NoLicense => Get(nameof(Status_NoLicense));
        /// <summary>
        /// nameof ties each key to its property name, so renaming a property changes the resource
        /// key it reads; the resource entry must be renamed with it.
        /// </summary>
        public static string Status_CorruptFile => Get(nameof(Status_CorruptFile));
        public static string Status_FormatVersionTooNew => Get(nameof(Status_FormatVersionTooNew));
        public static string Status_UnknownKey => Get(nameof(Status_UnknownKey));
        public static string Status_InvalidSignature => Get(nameof(Status_InvalidSignature));
        public static string Status_WrongProduct => Get(nameof(Status_WrongProduct));
        public static string Status_UnsupportedEdition => Get(nameof(Status_UnsupportedEdition));
        public static string Status_WrongMachine => Get(nameof(Status_WrongMachine));
        public static string Status_ClockTampered => Get(nameof(Status_ClockTampered));
        public static string Status_ClockRecoveryRequired => Get(nameof(Status_ClockRecoveryRequired));
        public static string Status_Expired => Get(nameof(Status_Expired));
        public static string Status_ValidExpiringSoon => Get(nameof(Status_ValidExpiringSoon));
        /// <summary>
        /// Strings are returned exactly as stored; any placeholder inside them is left for the
        /// caller to format.
        /// </summary>
        public static string Status_Valid => Get(nameof(Status_Valid));

        // Overlay and banner.
        public static string Overlay_Title => Get(nameof(Overlay_Title));
        public static string Overlay_Instruction => Get(nameof(Overlay_Instruction));
        public static string Overlay_ImportButton => Get(nameof(Overlay_ImportButton));
        public static string Overlay_InstallationIdLabel => Get(nameof(Overlay_InstallationIdLabel));
        public static string Overlay_CopyButton => Get(nameof(Overlay_CopyButton));
        public static string Banner_ExpiringSoon => Get(nameof(Banner_ExpiringSoon));

        // License status block.
        public static string LicenseInfo_Title => Get(nameof(LicenseInfo_Title));
        /// <summary>
        /// These keys are separate from the overlay ones even where the purpose looks similar, e.g.
        /// LicenseInfo_ImportButton and Overlay_ImportButton, so each can be translated on its own.
        /// </summary>
        public static string LicenseInfo_Licensee => Get(nameof(LicenseInfo_Licensee));
        public static string LicenseInfo_LicenseId => Get(nameof(LicenseInfo_LicenseId));
        public static string LicenseInfo_LicenseType => Get(nameof(LicenseInfo_LicenseType));
        public static string LicenseInfo_ValidFrom => Get(nameof(LicenseInfo_ValidFrom));
        public static string LicenseInfo_ValidThrough => Get(nameof(LicenseInfo_ValidThrough));
        public static string LicenseInfo_RemainingDays => Get(nameof(LicenseInfo_RemainingDays));
        public static string LicenseInfo_InstallationId => Get(nameof(LicenseInfo_InstallationId));
        public static string LicenseInfo_ImportButton => Get(nameof(LicenseInfo_ImportButton));
        public static string LicenseInfo_NoLicenseHint => Get(nameof(LicenseInfo_NoLicenseHint));
        public static string LicenseInfo_MenuItem => Get(nameof(LicenseInfo_MenuItem));
        public static string LicenseInfo_MenuHeader => Get(nameof(LicenseInfo_MenuHeader));

        // Import dialog and results.
        public static string Import_FileDialogTitle => Get(nameof(Import_FileDialogTitle));
        public static string Import_FileDialogFilter => Get(nameof(Import_FileDialogFilter));
        public static string Import_SuccessMessage => Get(nameof(Import_SuccessMessage));
        public static string Import_RejectedTitle => Get(nameof(Import_RejectedTitle));
        public static string Import_DowngradeConfirmTitle => Get(nameof(Import_DowngradeConfirmTitle));
        public static string Import_DowngradeConfirmMessage => Get(nameof(Import_DowngradeConfirmMessage));
    }
}
