/*
 * Fills a blocking overlay with license texts from the resource strings and the current license
 * status, lets the user copy the installation id, and leaves the import to whoever handles
 * ImportRequested. Fixed labels are set once in the constructor, but the title, status message and
 * installation id appear only after UpdateFrom is called.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.Licensing;

namespace MsaTool.App.Views;

/// <summary>
/// Harte Sperre über dem Hauptfenster.
/// Texte stammen aus Resources/LicenseStrings.resx.
/// </summary>
public partial class LicenseBlockOverlay : UserControl
{
    public event EventHandler? ImportRequested;

    public LicenseBlockOverlay()
    {
        InitializeComponent();

        InstallationIdLabelText.Text = MsaTool.App.Resources.LicenseStrings.Overlay_InstallationIdLabel;
        CopyButton.Content = MsaTool.App.Resources.LicenseStrings.Overlay_CopyButton;
        ImportButton.Content = MsaTool.App.Resources.LicenseStrings.Overlay_ImportButton;
    }

    public void UpdateFrom(LicenseGateService license)
    {
        TitleText.Text = MsaTool.App.Resources.LicenseStrings.Overlay_Title;
        MessageText.Text = LicenseStatusPresenter.GetMessage(license.Status);
        InstallationIdBox.Text = license.InstallationId;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A COMException from the clipboard is swallowed, so a failed copy does nothing and
            // the overlay stays usable.
            Clipboard.SetText(InstallationIdBox.Text);
        }
        catch (COMException)
        {
            // Clipboard nicht verfuegbar -> ignorieren
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        ImportRequested?.Invoke(this, EventArgs.Empty);
    }
}
