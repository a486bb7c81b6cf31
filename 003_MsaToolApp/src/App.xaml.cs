using System;
using System.Windows;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Markup;
using MsaTool.App.Shared;
using QuestPDF.Infrastructure;

namespace MsaTool.App;

/// <summary>
/// Anwendungsklasse. Richtet die Behandlung unerwarteter Fehler ein und oeffnet
/// das Hauptfenster oder den erhoehten PIN-Ruecksetzprozess.
/// </summary>
public partial class App : Application
{
    private const string ProductFolderName = "QM-Toolbox";
    internal const string AdminProductFolderName = "QM-Toolbox";

    /// <summary>
    /// Initialised with the type, before IstTestModus is first read. On an invalid test-mode
    /// configuration the process exits here, before any window exists.
    /// </summary>
    private static readonly bool TestModus = TestModeGuard.PruefeOderBeenden();

    public static bool IstTestModus => TestModus;

    /// <summary>
    /// Lizenz-Gate der Anwendung.
    /// </summary>
    public static Licensing.LicenseGateService License { get; } = new();

    private static readonly CrashLog CrashLogger = CrashLog.ForProduct(ProductFolderName);

    public App()
    {
        QuestPDF.Settings.License = LicenseType.Community;

        // Eingaben und Anzeigen der Bindungen in der Kultur des Benutzers (z. B. "0,001"), wie die
        // Texte der ViewModels; WPF nimmt sonst en-US.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

        // Bei Absturz nicht ungefragt beenden.
        DispatcherUnhandledException += (s, e) =>
        {
            var code = CrashLogger.Record(e.Exception);
            MessageBox.Show(
                $"Es ist ein unerwarteter Fehler aufgetreten.\n\n" +
                $"Fehlerkennung: {code}\n\n" +
                $"Die technischen Details wurden in die Logdatei geschrieben. " +
                $"Bitte bei Rückfragen an den Support diese Fehlerkennung angeben.",
                "MsaTool - Unbehandelter Fehler",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the dialog.
            // Without this, WPF ends the process.
            e.Handled = true;
        };

        // This handler cannot keep the process alive. It only records the error and shows the
        // code, possibly from a non-UI thread.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            // ExceptionObject may be null or not an Exception, so it is wrapped and the log always
            // receives an Exception.
            var code = CrashLogger.Record(e.ExceptionObject as Exception
                                          ?? new Exception(e.ExceptionObject?.ToString() ?? "Unbekannter Fehler"));
            MessageBox.Show(
                $"Es ist ein unerwarteter Fehler aufgetreten (nicht auf dem UI-Thread).\n\n" +
                $"Fehlerkennung: {code}\n\n" +
                $"Die technischen Details wurden in die Logdatei geschrieben. " +
                $"Bitte bei Rückfragen an den Support diese Fehlerkennung angeben.",
                "MsaTool - Unbehandelter Fehler",
                MessageBoxButton.OK, MessageBoxImage.Error);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Interner Kindprozess für den Windows-Administratorpfad: wird nur mit einer
        // Rücksetz-Kommandozeile gestartet und setzt dann die Administrator-PIN zurück.
        if (Administration.AdminElevatedPinReset.IsRequested(e.Args))
        {
            var elevatedWindow = new Views.AdminElevatedPinResetWindow(
                Administration.AdminElevatedPinReset.TryParseUserSid(e.Args));
            elevatedWindow.Show();
            // Returning here means the elevated child process never opens the main window or the
            // licence gate.
            return;
        }

        new MainWindow().Show();
    }
}
