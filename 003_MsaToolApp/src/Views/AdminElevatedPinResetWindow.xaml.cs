/*
 * Runs the elevated PIN reset as a standalone window whose exit code reports the outcome to the
 * process that started it. On load it checks for administrator rights and for an existing PIN, and
 * closes with its own code if either is missing. The reset button checks the new PIN and its
 * repeat, then resets the PIN for the optional user SID. It then writes an audit entry and shows
 * the recovery code. Closing the window shuts down the application with the last stored exit code,
 * so each path sets _exitCode before calling Close.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.Administration;
using MsaTool.Core.Administration;

namespace MsaTool.App.Views;

/// <summary>
/// Fenster für den internen, erhöhten Rücksetz-Prozess (für UAC-Start durch den Windows-Administrator). Zeigt
/// bewusst zuerst die Eingabe, damit eine versehentliche Eskalation sofort als falsch erkennbar ist und abgebrochen
/// werden kann, bevor irgendein Geheimnis oder eine Neuerzeugung entsteht.
/// </summary>
public partial class AdminElevatedPinResetWindow : Window
{
    private readonly AdminPinService _pinService;
    private readonly AdminAuditLog _auditLog;
    private readonly SecurityIdentifier? _userSid;
    /// <summary>
    /// Only a completed reset sets 0, and 3 and 4 mark a non-elevated process and a missing PIN, so
    /// any other close reports 2.
    /// </summary>
    private int _exitCode = 2; // abgebrochen ohne Rücksetzung - sicherer Standard

    public AdminElevatedPinResetWindow(SecurityIdentifier? userSid)
    {
        InitializeComponent();
        _userSid = userSid;
        _pinService = new AdminPinService(AdminPinRepository.ForProduct(App.AdminProductFolderName), null);
        _auditLog = AdminAuditLog.ForProduct(App.AdminProductFolderName);

        Loaded += OnLoaded;
        // Shutting down here makes every way of closing, including the title-bar button, end the
        // process with the code set so far.
        Closed += (_, _) => Application.Current.Shutdown(_exitCode);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!AdminElevatedPinReset.IsElevated())
        {
            MessageBox.Show(
                "Dieser Vorgang ist nur mit Windows-Administratorrechten möglich. Bitte über „PIN vergessen?“ in der QM-Toolbox starten.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            _exitCode = 3; // nicht erhöht - kein UAC-Weg fehlgeschlagen, bloß der falsche Prozesskontext
            Close();
            return;
        }

        // Without a configured PIN the window closes with code 4 before the user can enter
        // anything.
        if (!_pinService.IsConfigured())
        {
            MessageBox.Show("Es ist keine PIN eingerichtet - es gibt nichts zurückzusetzen.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            _exitCode = 4;
            Close();
        }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        var pin = NewPinBox.Password;
        var bestaetigung = NewPinConfirmBox.Password;

        if (!AdminPinPolicy.IsValidPin(pin))
        {
            EntryFehlerText.Text = "Neue PIN muss mindestens 6 Ziffern haben (nur Ziffern).";
            return;
        }

        if (pin != bestaetigung)
        {
            EntryFehlerText.Text = "Die beiden PIN-Eingaben stimmen nicht überein.";
            return;
        }

        // A null SID passes null targets to the service, and otherwise the reset is aimed at that
        // one user.
        var targets = _userSid is null ? null : new[] { _userSid };
        var recoveryCode = _pinService.ResetPinAsWindowsAdministrator(pin, targets);

        // The code is set before the audit write, so a failed log entry still reports a completed
        // reset.
        _exitCode = 0;

        // Only IO and access errors are caught here, because the reset has already happened and
        // the window only needs to show a note.
        try
        {
            _auditLog.Append(new AdminAuditLogEntry
            {
                ZeitpunktUtc = DateTimeOffset.UtcNow,
                WindowsBenutzer = WindowsIdentity.GetCurrent().Name,
                Bereich = "Administrator-Zugang",
                Feld = "PIN zurückgesetzt (Windows-Administrator)",
                AlterWert = "",
                NeuerWert = $"Computer: {Environment.MachineName}; angemeldeter Benutzer: {ErmittleInitiator()}",
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AuditHinweisText.Text = "Hinweis: Der Eintrag im Änderungsprotokoll konnte nicht geschrieben werden. Die PIN wurde trotzdem zurückgesetzt.";
        }

        RecoveryCodeBox.Text = recoveryCode;
        // The done button stays disabled until the user ticks that the recovery code was noted,
        // which NotedCheckBox_CheckedChanged checks.
        NotedCheckBox.IsChecked = false;
        DoneButton.IsEnabled = false;
        EntryPanel.Visibility = Visibility.Collapsed;
        CodePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Gives the account name for the passed SID. If translation fails it gives the raw SID string,
    /// and "?" when no SID was given.
    /// </summary>
    private string ErmittleInitiator()
    {
        if (_userSid is null)
        {
            return "?";
        }

        try
        {
            return _userSid.Translate(typeof(NTAccount)).Value;
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or SystemException)
        {
            return _userSid.Value;
        }
    }

    private void NotedCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so only a true value enables the button.
        DoneButton.IsEnabled = NotedCheckBox.IsChecked == true;
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e) => Close();
}
