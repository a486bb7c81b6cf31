using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

using MsaTool.App.En.Licensing;
using MsaTool.App.En.Resources;

namespace MsaTool.App.En.Views;

/// <summary>
/// Licensing overlay controlling the locked state (airgapped licensing):
/// shows concrete license issues (message from the gate) plus an "Installation ID" and
/// copy & import functionality for license files.
/// </summary>
public partial class LicenseBlockOverlay : UserControl
{
    /// <summary>
    /// Raised when Import is clicked. The overlay only signals, and the subscriber must pick and
    /// import the file.
    /// </summary>
    public event EventHandler? ImportRequested;

    public LicenseBlockOverlay()
    {
        InitializeComponent();

        // Labels come from the LicenseStrings resources.
        InstallationIdLabelText.Text = LicenseStrings.Overlay_InstallationIdLabel;
        CopyButton.Content = LicenseStrings.Overlay_CopyButton;
        ImportButton.Content = LicenseStrings.Overlay_ImportButton;
    }

    /// <summary>Refreshes the installation ID and the status text from the license service.</summary>
    public void UpdateFrom(LicenseGateService license)
    {
        // The overlay keeps no reference to the service, so UpdateFrom must be called again
        // whenever the license status or installation ID changes.
        TitleText.Text = LicenseStrings.Overlay_Title;
        MessageText.Text = LicenseStatusPresenter.GetMessage(license.Status);
        InstallationIdBox.Text = license.InstallationId;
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
        ImportRequested?.Invoke(this, EventArgs.Empty);
    }
}
