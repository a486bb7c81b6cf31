/*
 * Startup window that hosts the page frame and gates it on the license held in App.License. The
 * constructor marks test mode, opens the start page and subscribes to the license's
 * PropertyChanged, so UpdateLicenseUi redraws the overlay and banner whenever the license changes.
 * A 60-second timer only calls Refresh and leaves the redraw to that subscription. The import and
 * license info actions also redraw directly once they finish.
 */
using System;
using Microsoft.Win32;
using MsaTool.App.En.Licensing;
using MsaTool.App.En.Resources;
using MsaTool.App.En.Views;
using MsaTool.Core.DataStorage;
using System.Windows;
using System.Windows.Threading;

namespace MsaTool.App.En
{
    /// <summary>
    /// Startup screen
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lives as long as the window and is never stopped, so Refresh runs every minute while the
        /// window is open.
        /// </summary>
        private readonly DispatcherTimer _licenseRecheckTimer;

        public MainWindow()
        {
            InitializeComponent();

            // Clear test-mode marking.
            if (App.IstTestModus)
            {
                Title = "TEST MODE - " + Title;
                TestModeBanner.Visibility = Visibility.Visible;
                TestModeBannerText.Text =
                    "TEST MODE - artificial data only. Data root: " + DataPaths.TestRoot;
            }
            LicenseMenuHeader.Header = LicenseStrings.LicenseInfo_MenuHeader;
            LicenseInfoMenuItem.Header = LicenseStrings.LicenseInfo_MenuItem;

            LicenseOverlay.ImportRequested += LicenseOverlay_ImportRequested;
            App.License.PropertyChanged += (_, _) => UpdateLicenseUi();
            // The start page gets the frame so it can navigate to further pages on its own.
            MainFrame.Navigate(new StartPage(MainFrame));
            // PropertyChanged reports only later changes, so the initial state must be drawn here.
            UpdateLicenseUi();

            _licenseRecheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            _licenseRecheckTimer.Tick += (_, _) => App.License.Refresh();
            _licenseRecheckTimer.Start();
        }

        /// <summary>
        /// Shows the license block overlay when the license is not usable and the countdown
        /// banner when it is expiring soon.
        /// </summary>
        private void UpdateLicenseUi()
        {
            var gesperrt = !App.License.IsUsable;
            // Locking depends only on IsUsable; the expiry banner below is decided independently
            // and can show at the same time.
            LicenseOverlay.Visibility = gesperrt ? Visibility.Visible : Visibility.Collapsed;
            // The overlay covers the pages; disabling the frame also keeps the keyboard out of them.
            MainFrame.IsEnabled = !gesperrt;
            if (gesperrt)
            {
                LicenseOverlay.UpdateFrom(App.License);
            }

            // The payload check is needed because the banner text reads ValidThroughDate from it;
            // placeholder {0} takes the remaining days and {1} takes the date in yyyy-MM-dd form.
            if (App.License.IsExpiringSoon && App.License.CurrentPayload != null)
            {
                ExpiringSoonBanner.Visibility = Visibility.Visible;
                ExpiringSoonBannerText.Text = string.Format(
                    LicenseStrings.Banner_ExpiringSoon,
                    App.License.RemainingCalendarDays,
                    App.License.CurrentPayload.ValidThroughDate.ToString("yyyy-MM-dd"));
            }
            else
            {
                ExpiringSoonBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void LicenseOverlay_ImportRequested(object? sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = LicenseStrings.Import_FileDialogTitle,
                Filter = LicenseStrings.Import_FileDialogFilter
            };

            // ShowDialog returns false or null on cancel, so nothing is imported and the license
            // stays as it was.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            LicenseImportFlow.RunImport(this, App.License, dialog.FileName);
            // Redraws even if the import raised no PropertyChanged, so the overlay reflects the
            // result at once.
            UpdateLicenseUi();
        }

        private void LicenseInfoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var window = new LicenseInfoWindow(App.License) { Owner = this };
            window.ShowDialog();
            // Redraws after the dialog closes, whatever was done in it.
            UpdateLicenseUi();
        }
    }
}
