using System.Runtime.InteropServices;
using System.Windows;

using MsaTool.App.En.Licensing;
using MsaTool.App.En.Resources;
using MsaTool.Core.Licensing;

using Microsoft.Win32;

namespace MsaTool.App.En.Views;

/// <summary>
/// "License Info" window: shows licensee / license ID /
/// license type / validity period / remaining days read-only. If no license is loaded, a hint
/// is displayed instead. The copy-and-import block is also included, since importing a license
/// file should be possible at any time (e.g. an already-installed license expiring will be
/// replaced later).
/// </summary>
public partial class LicenseInfoWindow : Window
{
    /// <summary>
    /// Kept so RefreshDetails can re-read status and payload after an import.
    /// </summary>
    private readonly LicenseGateService _license;

    public LicenseInfoWindow(LicenseGateService license)
    {
        InitializeComponent();
        _license = license;

        Title = LicenseStrings.LicenseInfo_Title;
        LicenseeLabel.Text = LicenseStrings.LicenseInfo_Licensee;
        LicenseIdLabel.Text = LicenseStrings.LicenseInfo_LicenseId;
        LicenseTypeLabel.Text = LicenseStrings.LicenseInfo_LicenseType;
        ValidFromLabel.Text = LicenseStrings.LicenseInfo_ValidFrom;
        ValidThroughLabel.Text = LicenseStrings.LicenseInfo_ValidThrough;
        RemainingDaysLabel.Text = LicenseStrings.LicenseInfo_RemainingDays;
        InstallationIdLabelText.Text = LicenseStrings.LicenseInfo_InstallationId;
        CopyButton.Content = LicenseStrings.Overlay_CopyButton;
        ImportButton.Content = LicenseStrings.LicenseInfo_ImportButton;

        // This is set once here. RefreshDetails does not update it, so after an import the box
        // still shows this value.
        InstallationIdBox.Text = _license.InstallationId;
        RefreshDetails();
    }

    /// <summary>
    /// The header always shows the status message. The details grid and the no-license hint are
    /// mutually exclusive, switched only by whether a payload is loaded.
    /// </summary>
    private void RefreshDetails()
    {
        HeaderText.Text = LicenseStatusPresenter.GetMessage(_license.Status);

        LicensePayload? payload = _license.CurrentPayload;
        if (payload is null)
        {
            DetailsGrid.Visibility = Visibility.Collapsed;
            NoLicenseHintText.Visibility = Visibility.Visible;
            NoLicenseHintText.Text = LicenseStrings.LicenseInfo_NoLicenseHint;
            // Returning here skips the value fields. They keep text from an earlier call but stay
            // hidden.
            return;
        }

        DetailsGrid.Visibility = Visibility.Visible;
        NoLicenseHintText.Visibility = Visibility.Collapsed;

        LicenseeValue.Text = payload.Licensee;
        // The "D" format gives 32 hex digits in hyphenated groups of 8-4-4-4-12.
        LicenseIdValue.Text = payload.LicenseId.ToString("D");
        // Every type other than Monthly is shown as an annual license.
        LicenseTypeValue.Text = payload.LicenseType == LicenseType.Monthly ? "Monthly License" : "Annual License";
        // A fixed year-month-day pattern is used instead of the culture's short date pattern.
        ValidFromValue.Text = payload.ValidFromDate.ToString("yyyy-MM-dd");
        ValidThroughValue.Text = payload.ValidThroughDate.ToString("yyyy-MM-dd");
        // A null day count is shown as "-".
        RemainingDaysValue.Text = _license.RemainingCalendarDays?.ToString() ?? "-";
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(InstallationIdBox.Text);
        }
        catch (COMException)
        {
            // Clipboard temporarily occupied by another process - the ID remains visible and copyable manually.
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = LicenseStrings.Import_FileDialogTitle,
            Filter = LicenseStrings.Import_FileDialogFilter
        };

        // ShowDialog returns bool?, and both false (cancelled) and null abort the import.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        LicenseImportFlow.RunImport(this, _license, dialog.FileName);

        // After a potential switch the displayed details should come from the new status.
        RefreshDetails();
    }
}
