/*
 * A modal dialog that gates admin access. The caller reads DialogResult, which is set to true
 * after a correct PIN, or after a first-time setup or a recovery-code reset once the new recovery
 * code has been acknowledged. The window steps through four panels, ShowOnly keeps one of them
 * visible, and the Enter handler acts on whichever one is visible. All PIN checking and storage
 * goes through the injected AdminPinService.
 */
using System.Windows;
using System.Windows.Input;
using MsaTool.App.Administration;
using MsaTool.Core.Administration;

namespace MsaTool.App.Views;

public partial class AdminPinGateWindow : Window
{
    private readonly AdminPinService _pinService;

    public AdminPinGateWindow(AdminPinService pinService)
    {
        InitializeComponent();
        _pinService = pinService;

        if (_pinService.IsConfigured())
        {
            ShowOnly(VerifyPanel);
        }
        else
        {
            ShowOnly(SetupPanel);
        }

        // Damit Enter die "richtige" Aktion je nach aktuell sichtbarem Schritt auslöst,
        // unabhängig davon, welche komplett ausgegraute Schaltfläche (IsEnabled="False")
        // WPF standardmäßig hervorheben würde.
        PreviewKeyDown += Window_PreviewKeyDown;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When a button is the source of Enter, the key is left to that button. Only Enter from
        // other controls, such as the PIN boxes, is mapped to the visible step's action.
        if (e.Key != Key.Enter || e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase)
        {
            return;
        }

        // Setting Handled stops the key from travelling further. The click handlers are called
        // directly with a fresh RoutedEventArgs because they never read their arguments.
        if (VerifyPanel.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            VerifyButton_Click(this, new RoutedEventArgs());
        }
        else if (SetupPanel.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            SetupButton_Click(this, new RoutedEventArgs());
        }
        else if (RecoveryEntryPanel.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            RecoveryResetButton_Click(this, new RoutedEventArgs());
        }
        else if (RecoveryCodeDisplayPanel.Visibility == Visibility.Visible && RecoveryCodeWeiterButton.IsEnabled)
        {
            e.Handled = true;
            RecoveryCodeWeiterButton_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Collapses all four step panels, then shows the given one. The argument should be one of
    /// these four, or no step ends up visible.
    /// </summary>
    private void ShowOnly(FrameworkElement panel)
    {
        VerifyPanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        RecoveryCodeDisplayPanel.Visibility = Visibility.Collapsed;
        RecoveryEntryPanel.Visibility = Visibility.Collapsed;
        panel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only Erfolg closes the dialog with true. Every other outcome keeps the window open, shows a
    /// message and clears the PIN box.
    /// </summary>
    private void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        var pin = VerifyPinBox.Password;
        var result = _pinService.VerifyPin(pin);

        switch (result.Outcome)
        {
            case AdminPinCheckOutcome.Erfolg:
                DialogResult = true;
                Close();
                break;
            case AdminPinCheckOutcome.Gesperrt:
                // The remaining lock time is rounded up, so 4.2 seconds shows as 5. The
                // null-forgiving operator relies on the service supplying a time whenever the
                // outcome is Gesperrt.
                var wartezeit = (int)Math.Ceiling(result.VerbleibendeSperrzeit!.Value.TotalSeconds);
                VerifyFehlerText.Text = $"Zu viele Fehlversuche - bitte {wartezeit} Sekunde(n) warten.";
                VerifyPinBox.Password = "";
                break;
            case AdminPinCheckOutcome.KeinZugriff:
                VerifyFehlerText.Text = "Auf die PIN-Datei kann mit diesem Windows-Konto nicht zugegriffen werden. Bitte unter „PIN vergessen?“ als Windows-Administrator zurücksetzen.";
                VerifyPinBox.Password = "";
                break;
            default:
                VerifyFehlerText.Text = "PIN ist falsch.";
                VerifyPinBox.Password = "";
                break;
        }
    }

    /// <summary>
    /// Clears messages and inputs left over from an earlier visit, including the status of a
    /// previous elevated reset.
    /// </summary>
    private void ForgotPinButton_Click(object sender, RoutedEventArgs e)
    {
        AdminResetStatusText.Text = "";
        VerifyInfoText.Text = "";
        RecoveryFehlerText.Text = "";
        RecoveryCodeInputBox.Text = "";
        RecoveryNewPinBox.Password = "";
        RecoveryNewPinConfirmBox.Password = "";
        ShowOnly(RecoveryEntryPanel);
    }

    /// <summary>
    /// The policy check runs before the two entries are compared. A valid, matching PIN leads to
    /// the recovery-code step rather than closing the window.
    /// </summary>
    private void SetupButton_Click(object sender, RoutedEventArgs e)
    {
        var pin = SetupPinBox.Password;
        var bestaetigung = SetupPinConfirmBox.Password;

        if (!AdminPinPolicy.IsValidPin(pin))
        {
            SetupFehlerText.Text = $"PIN muss mindestens {AdminPinPolicy.MinimumPinLength} Ziffern haben (nur Ziffern).";
            return;
        }

        if (pin != bestaetigung)
        {
            SetupFehlerText.Text = "Die beiden PIN-Eingaben stimmen nicht überein.";
            return;
        }

        var recoveryCode = _pinService.SetupInitialPin(pin);
        ZeigeRecoveryCode(recoveryCode);
    }

    /// <summary>
    /// The checkbox is reset and Weiter disabled each time, so every code shown, whether after
    /// setup or after a reset, must be confirmed again.
    /// </summary>
    private void ZeigeRecoveryCode(string recoveryCode)
    {
        RecoveryCodeBox.Text = recoveryCode;
        RecoveryCodeNotedCheckBox.IsChecked = false;
        RecoveryCodeWeiterButton.IsEnabled = false;
        ShowOnly(RecoveryCodeDisplayPanel);
    }

    private void RecoveryCodeNotedCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        RecoveryCodeWeiterButton.IsEnabled = RecoveryCodeNotedCheckBox.IsChecked == true;
    }

    private void RecoveryCodeWeiterButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Validates the new PIN first, then checks access to the PIN storage, and only then lets the
    /// service check the code and write the PIN.
    /// </summary>
    private void RecoveryResetButton_Click(object sender, RoutedEventArgs e)
    {
        var code = RecoveryCodeInputBox.Text;
        var neuePin = RecoveryNewPinBox.Password;
        var neuePinBestaetigung = RecoveryNewPinConfirmBox.Password;

        if (!AdminPinPolicy.IsValidPin(neuePin))
        {
            RecoveryFehlerText.Text = $"Neue PIN muss mindestens {AdminPinPolicy.MinimumPinLength} Ziffern haben (nur Ziffern).";
            return;
        }

        if (neuePin != neuePinBestaetigung)
        {
            RecoveryFehlerText.Text = "Die beiden PIN-Eingaben stimmen nicht überein.";
            return;
        }

        // Kein Schreib-Zugriff auf den PIN-Ordner (z.B. vom Admin-Konto angelegt) -> der Reset
        // wuerde mit einem rohen .NET-Fehler scheitern. Stattdessen auf den erhoehten Reset
        // hinweisen, der dieses Problem behebt.
        if (!_pinService.IsAccessible())
        {
            RecoveryFehlerText.Text = "Auf die PIN-Datei kann mit diesem Windows-Konto nicht zugegriffen werden. Bitte unter „PIN vergessen?“ als Windows-Administrator zurücksetzen.";
            return;
        }

        try
        {
            var (erfolg, neuerRecoveryCode) = _pinService.ResetPinWithRecoveryCode(code, neuePin);
            // A false flag and a null code both count as failure. The message covers both a wrong
            // code and a lockout because the result does not say which one applied.
            if (!erfolg || neuerRecoveryCode is null)
            {
                RecoveryFehlerText.Text = "Recovery-Code ist falsch oder der Zugang ist aktuell gesperrt (zu viele Fehlversuche).";
                return;
            }

            ZeigeRecoveryCode(neuerRecoveryCode);
        }
        catch (UnauthorizedAccessException)
        {
            // Wetterfestigkeit: falls Access-Konfiguration oder Ordner-Anlage aus anderem
            // Grund noch scheitert, trotzdem auf den erhoehten Reset hinweisen.
            RecoveryFehlerText.Text = "Die PIN kann mit diesem Windows-Konto nicht geändert werden. Bitte unten als Windows-Administrator zurücksetzen.";
        }
    }

    /// <summary>
    /// The recovery panel stays disabled while the elevated run is awaited and is enabled again
    /// once the await returns, whatever the outcome.
    /// </summary>
    private async void AdminResetButton_Click(object sender, RoutedEventArgs e)
    {
        RecoveryEntryPanel.IsEnabled = false;
        AdminResetStatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        AdminResetStatusText.Text = "Bitte im Windows-Fenster bestätigen und danach die neue PIN im geöffneten Fenster festlegen …";

        var outcome = await AdminElevatedPinReset.RunElevatedAsync();
        RecoveryEntryPanel.IsEnabled = true;

        // Only Erfolg returns to the verify step, with cleared fields and a hint to sign in. The
        // other outcomes stay on the recovery step with a red status.
        switch (outcome)
        {
            case ElevatedResetOutcome.Erfolg:
                AdminResetStatusText.Text = "";
                VerifyFehlerText.Text = "";
                VerifyPinBox.Password = "";
                VerifyInfoText.Text = "Die PIN wurde zurückgesetzt. Bitte jetzt mit der neuen PIN anmelden.";
                ShowOnly(VerifyPanel);
                break;
            case ElevatedResetOutcome.StartFehlgeschlagen:
                AdminResetStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                AdminResetStatusText.Text = "Der Vorgang konnte nicht gestartet werden. Es wurde nichts geändert.";
                break;
            default:
                AdminResetStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
                AdminResetStatusText.Text = "Abgebrochen: Die Windows-Administrator-Bestätigung wurde nicht erteilt oder der Vorgang nicht abgeschlossen. Es wurde nichts geändert.";
                break;
        }
    }

    /// <summary>
    /// Clears only the verify step's state. The recovery fields are cleared by
    /// ForgotPinButton_Click on the next visit.
    /// </summary>
    private void RecoveryBackButton_Click(object sender, RoutedEventArgs e)
    {
        VerifyInfoText.Text = "";
        VerifyFehlerText.Text = "";
        VerifyPinBox.Password = "";
        ShowOnly(VerifyPanel);
    }
}
