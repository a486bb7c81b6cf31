/*
 * Drives a license file import from the UI. It reads the file, has LicenseGateService classify the
 * bytes, and shows the matching message box. Only a success or a confirmed downgrade calls
 * CommitImport. A read failure, a rejection or a declined downgrade leaves the stored license
 * unchanged.
 */
using System.IO;
using System.Windows;
using MsaTool.App.En.Common;
using MsaTool.App.En.Resources;

namespace MsaTool.App.En.Licensing;

public static class LicenseImportFlow
{
    public static void RunImport(Window owner, LicenseGateService license, string filePath)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and access failures are reported with the corrupt-file text; other exceptions
            // propagate to the caller.
            MessageBox.Show(owner, LicenseStrings.Status_CorruptFile, LicenseStrings.Import_RejectedTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var attempt = license.EvaluateImportCandidate(bytes);
        switch (attempt.Outcome)
        {
            case LicenseGateService.ImportOutcome.Rejected:
                MessageBox.Show(owner, LicenseStatusPresenter.GetMessage(attempt.CandidateResult.Status),
                    LicenseStrings.Import_RejectedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;

            case LicenseGateService.ImportOutcome.RequiresDowngradeConfirmation:
                // The null-forgiving operators rely on this outcome being returned only when both
                // payloads were non-null.
                var newDate = attempt.CandidateResult.Payload!.ValidThroughDate.ToString("yyyy-MM-dd");
                var oldDate = license.CurrentPayload!.ValidThroughDate.ToString("yyyy-MM-dd");
                var message = string.Format(LicenseStrings.Import_DowngradeConfirmMessage, newDate, oldDate);
                // No is the default button, so accepting the default keeps the current license.
                if (EnglishYesNoDialog.Show(owner, message, LicenseStrings.Import_DowngradeConfirmTitle,
                    MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    license.CommitImport(bytes);
                    MessageBox.Show(owner, LicenseStrings.Import_SuccessMessage,
                        LicenseStrings.LicenseInfo_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;

            case LicenseGateService.ImportOutcome.Success:
                license.CommitImport(bytes);
                MessageBox.Show(owner, LicenseStrings.Import_SuccessMessage,
                    LicenseStrings.LicenseInfo_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
        }
    }
}
