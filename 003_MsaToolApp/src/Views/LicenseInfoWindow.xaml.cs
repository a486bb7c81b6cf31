/*
 * Shows the details of the license held by a LicenseGateService and lets the user copy the
 * installation id or import a license file. Labels are filled from resource strings once.
 * RefreshDetails reads the status and payload, and it runs again after each import so the window
 * follows the new license. Without a payload, only a hint is shown in place of the details grid.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MsaTool.App.Licensing;
using MsaTool.Core.Licensing;

namespace MsaTool.App.Views;

/// <summary>
/// Detailansicht der aktuellen Lizenz.
/// </summary>
public partial class LicenseInfoWindow : Window
{
    private readonly LicenseGateService _license;

    public LicenseInfoWindow(LicenseGateService license)
    {
        InitializeComponent();
        _license = license;

        Title = MsaTool.App.Resources.LicenseStrings.LicenseInfo_Title;
        LicenseeLabel.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_Licensee;
        LicenseIdLabel.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_LicenseId;
        LicenseTypeLabel.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_LicenseType;
        ValidFromLabel.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_ValidFrom;
        ValidThroughLabel.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_ValidThrough;
        RemainingDaysLabel.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_RemainingDays;
        InstallationIdLabelText.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_InstallationId;
        CopyButton.Content = MsaTool.App.Resources.LicenseStrings.Overlay_CopyButton;
        ImportButton.Content = MsaTool.App.Resources.LicenseStrings.LicenseInfo_ImportButton;

        // The installation id is written only here, since RefreshDetails does not touch it.
        InstallationIdBox.Text = _license.InstallationId;
        RefreshDetails();
    }

    private void RefreshDetails()
    {
        HeaderText.Text = LicenseStatusPresenter.GetMessage(_license.Status);

        LicensePayload? payload = _license.CurrentPayload;
        // A null payload means there are no details to show, so the grid is collapsed and the hint
        // is shown; the early return skips the field updates.
        if (payload is null)
        {
            DetailsGrid.Visibility = Visibility.Collapsed;
            NoLicenseHintText.Visibility = Visibility.Visible;
            NoLicenseHintText.Text = MsaTool.App.Resources.LicenseStrings.LicenseInfo_NoLicenseHint;
            return;
        }

        DetailsGrid.Visibility = Visibility.Visible;
        NoLicenseHintText.Visibility = Visibility.Collapsed;

        LicenseeValue.Text = payload.Licensee;
        // Format "D" gives the hyphenated 8-4-4-4-12 hex digit form.
        LicenseIdValue.Text = payload.LicenseId.ToString("D");
        // Any license type other than Monthly is shown with the yearly label.
        LicenseTypeValue.Text = payload.LicenseType == LicenseType.Monthly ? "Monatslizenz" : "Jahreslizenz";
        ValidFromValue.Text = payload.ValidFromDate.ToString("dd.MM.yyyy");
        ValidThroughValue.Text = payload.ValidThroughDate.ToString("dd.MM.yyyy");
        // A null remaining-day count is shown as a dash.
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
            // Clipboard nicht verfuegbar -> ignorieren
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = MsaTool.App.Resources.LicenseStrings.Import_FileDialogTitle,
            Filter = MsaTool.App.Resources.LicenseStrings.Import_FileDialogFilter
        };

        // ShowDialog returns false or null when the dialog is cancelled; only true goes on to the
        // import.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        LicenseImportFlow.RunImport(this, _license, dialog.FileName);
        // Refreshing after RunImport makes the header and details match the status the gate
        // service holds after the import attempt, whether it succeeded or not.
        RefreshDetails();
    }
}
