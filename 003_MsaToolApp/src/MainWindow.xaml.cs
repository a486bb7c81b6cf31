using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using MsaTool.App.Licensing;
using MsaTool.App.Resources;
using MsaTool.Core.DataStorage;
using MsaTool.App.Views;
using Microsoft.Win32;

namespace MsaTool.App;

/// <summary>
/// Hauptfenster. Oeffnet die Startseite; ohne nutzbare Lizenz liegt das Sperr-Overlay darueber.
/// </summary>
public partial class MainWindow : Window
{
    private readonly DispatcherTimer _licenseRecheckTimer;

    public MainWindow()
    {
        InitializeComponent();

        // Testmodus: sichtbare, nicht zu uebersehende Kennzeichnung. Mit kuenstlichen
        // Daten liefe das Programm sonst unbemerkt wie mit echten.
        if (App.IstTestModus)
        {
            Title = "TESTMODUS - " + Title;
            TestModeBanner.Visibility = Visibility.Visible;
            TestModeBannerText.Text = "TESTMODUS - nur kuenstliche Daten. Datenstamm: " +
                                      DataPaths.TestRoot;
        }

        LicenseMenuHeader.Header = LicenseStrings.LicenseInfo_MenuHeader;
        LicenseInfoMenuItem.Header = LicenseStrings.LicenseInfo_MenuItem;
        LicenseOverlay.ImportRequested += LicenseOverlay_ImportRequested;

        // Any licence property change redraws the overlay and the banner. Which property changed
        // is ignored.
        App.License.PropertyChanged += (_, _) => UpdateLicenseUi();

        // Startseite immer oeffnen; das Lizenz-Gate liegt ueber dem geoeffneten Frame.
        MainFrame.Navigate(new StartPage(MainFrame));
        // Applied once directly, so the gate is correct at start even if no PropertyChanged is
        // raised.
        UpdateLicenseUi();

        // Die Kalender-Tage bis zur Ablaufgrenze ändern sich, ohne dass ein Betriebssystem-Ereignis kommt.
        _licenseRecheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Only triggers a recheck. The UI follows through the PropertyChanged subscription.
        _licenseRecheckTimer.Tick += (_, _) => App.License.Refresh();
        _licenseRecheckTimer.Start();
    }

    private void UpdateLicenseUi()
    {
        // Harte Sperre über der Navigationsoberfläche: die Module sind unbenutzbar, bis aktiviert wird.
        var overlayNoetig = !App.License.IsUsable;
        LicenseOverlay.Visibility = overlayNoetig ? Visibility.Visible : Visibility.Collapsed;
        // Das Overlay deckt nur die Maus ab; gesperrt wird der Frame, damit auch die Tastatur ihn nicht erreicht.
        MainFrame.IsEnabled = !overlayNoetig;
        if (overlayNoetig)
        {
            // Overlay content is only refreshed while the overlay is shown.
            LicenseOverlay.UpdateFrom(App.License);
        }

        // Hinweis "läuft bald ab".
        if (App.License.IsExpiringSoon && App.License.CurrentPayload != null)
        {
            ExpiringSoonBanner.Visibility = Visibility.Visible;
            ExpiringSoonBannerText.Text = string.Format(
                LicenseStrings.Banner_ExpiringSoon,
                App.License.RemainingCalendarDays,
                App.License.CurrentPayload.ValidThroughDate.ToString("dd.MM.yyyy"));
        }
        else
        {
            ExpiringSoonBanner.Visibility = Visibility.Collapsed;
        }
    }

    private void LicenseOverlay_ImportRequested(object? sender, EventArgs e)
    {
        var fileDialog = new OpenFileDialog
        {
            Title = LicenseStrings.Import_FileDialogTitle,
            Filter = LicenseStrings.Import_FileDialogFilter,
        };
        if (fileDialog.ShowDialog(this) != true)
        {
            // A cancelled dialog leaves the licence and the UI unchanged.
            return;
        }

        LicenseImportFlow.RunImport(this, App.License, fileDialog.FileName);
        // The UI is redrawn explicitly whether or not the import raised PropertyChanged.
        UpdateLicenseUi();
    }

    private void LicenseInfoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseInfoWindow(App.License)
        {
            Owner = this,
        };
        window.ShowDialog();
        UpdateLicenseUi();
    }
}
