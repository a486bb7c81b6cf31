using System;
using System.Globalization;
using System.Windows;
using MsaTool.App.En.Views;
using MsaTool.App.Shared;

namespace MsaTool.App.En
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The crash log folder. It has the same value as AdminProductFolderName, but the two
        /// constants are declared separately.
        /// </summary>
        private const string ProductFolderName = "QM-Toolbox English";

        // Product folder shared with the administrator PIN reset.
        internal const string AdminProductFolderName = "QM-Toolbox English";

        // Resolved once at process start; an invalid test-mode configuration ends the process.
        private static readonly bool TestModus = TestModeGuard.PruefeOderBeenden();

        /// <summary>
        /// The license gate for the app's work modules.
        /// </summary>
        public static MsaTool.App.En.Licensing.LicenseGateService License { get; } = new();

        // Persists the last unhandled crash so support can ask for it after a customer report.
        private static readonly MsaTool.App.Shared.CrashLog CrashLogger =
            MsaTool.App.Shared.CrashLog.ForProduct(ProductFolderName);

        /// <summary>Test mode: TEST MODE banner and TEST title prefix.</summary>
        public static bool IstTestModus => TestModus;

        public App()
        {
            // Fixed culture so the decimal separator is the same on every machine.
            var invariant = CultureInfo.GetCultureInfo("en-US");
            // The Default* values only apply to threads created later. The already-running UI
            // thread is therefore set explicitly in the next two lines.
            CultureInfo.DefaultThreadCurrentCulture = invariant;
            CultureInfo.DefaultThreadCurrentUICulture = invariant;
            System.Threading.Thread.CurrentThread.CurrentCulture = invariant;
            System.Threading.Thread.CurrentThread.CurrentUICulture = invariant;

            // QuestPDF needs a license type set before it generates any document.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            DispatcherUnhandledException += (_, e) =>
            {
                var crashId = CrashLogger.Record(e.Exception);
                MessageBox.Show(
                    $"An unexpected error has occurred.\n\n" +
                    $"Error ID: {crashId}\n\n" +
                    $"The technical details have been written to the log file. " +
                    $"Please include this error ID when contacting support.",
                    "QM-Toolbox - Unhandled Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Marking the exception handled keeps the app running after a UI-thread error.
                // Without it, WPF ends the process.
                e.Handled = true;
            };

            // This handler cannot stop termination. The process still ends after the message box
            // is closed.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject need not be an Exception, so it is wrapped to give Record an
                // Exception in every case.
                var crashId = CrashLogger.Record(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown error"));
                MessageBox.Show(
                    $"An unexpected error has occurred (not on the UI thread).\n\n" +
                    $"Error ID: {crashId}\n\n" +
                    $"The technical details have been written to the log file. " +
                    $"Please include this error ID when contacting support.",
                    "QM-Toolbox - Unhandled Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A UAC-elevated relaunch shows only the administrator PIN reset.
            if (AdminElevatedPinReset.IsRequested(e.Args))
            {
                // The SID may be null when the arguments carry none. The window accepts that.
                new AdminElevatedPinResetWindow(
                    AdminElevatedPinReset.TryParseUserSid(e.Args)).Show();
                // Returning here means the elevated process never shows MainWindow or the license
                // gate.
                return;
            }

            new MainWindow().Show();
        }
    }
}
