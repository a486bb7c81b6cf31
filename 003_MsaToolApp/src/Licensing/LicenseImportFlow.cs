/*
 * Runs the user-facing import of a license file. It reads the bytes and asks LicenseGateService to
 * evaluate them without touching the store. Then it acts on the outcome: a rejection shows the
 * candidate's status text, a candidate expiring earlier than the current license needs an explicit
 * Yes, and success commits. Evaluation always precedes CommitImport, so only candidates that
 * passed reach the store.
 */
using System.IO;
using System.Windows;
using MsaTool.App.Resources;
using MsaTool.Core.Licensing;

namespace MsaTool.App.Licensing;

/// <summary>
/// Gemeinsamer Ablauf fuer den Import einer Lizenzdatei mit Rueckmeldung zu Erfolg,
/// Ablehnung oder noetiger Bestaetigung einer kuerzeren Laufzeit.
/// </summary>
public static class LicenseImportFlow
{
    public static void RunImport(Window owner, LicenseGateService license, string filePath)
    {
        // Only IO and access errors are turned into a "corrupt file" warning; any other exception
        // propagates to the caller.
        byte[] candidateBytes;
        try
        {
            candidateBytes = File.ReadAllBytes(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, LicenseStrings.Status_CorruptFile, LicenseStrings.Import_RejectedTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The attempt carries the candidate's evaluation, so the dialogs below need no second file
        // read.
        var attempt = license.EvaluateImportCandidate(candidateBytes);

        switch (attempt.Outcome)
        {
            case LicenseGateService.ImportOutcome.Rejected:
                MessageBox.Show(owner, LicenseStatusPresenter.GetMessage(attempt.CandidateResult.Status),
                    LicenseStrings.Import_RejectedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                break;

            case LicenseGateService.ImportOutcome.RequiresDowngradeConfirmation:
                // Both payloads are non-null here because LicenseGateService returns this outcome
                // only after checking that both exist.
                var candidatePayload = attempt.CandidateResult.Payload!;
                var currentPayload = license.CurrentPayload!;
                // The candidate's end date is passed first and the current end date second, both
                // as day.month.year.
                var confirmation = string.Format(
                    LicenseStrings.Import_DowngradeConfirmMessage,
                    candidatePayload.ValidThroughDate.ToString("dd.MM.yyyy"),
                    currentPayload.ValidThroughDate.ToString("dd.MM.yyyy"));
                // No is the default button, so pressing Enter declines; any answer other than Yes
                // leaves the license unchanged and shows nothing more.
                if (MessageBox.Show(owner, confirmation, LicenseStrings.Import_DowngradeConfirmTitle,
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    license.CommitImport(candidateBytes);
                    MessageBox.Show(owner, LicenseStrings.Import_SuccessMessage,
                        LicenseStrings.LicenseInfo_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                break;

            case LicenseGateService.ImportOutcome.Success:
                // CommitImport stores the bytes, may reset the clock baseline, and refreshes the
                // status before the success message appears.
                license.CommitImport(candidateBytes);
                MessageBox.Show(owner, LicenseStrings.Import_SuccessMessage,
                    LicenseStrings.LicenseInfo_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }
}
