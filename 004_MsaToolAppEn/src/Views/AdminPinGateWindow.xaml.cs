using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MsaTool.App.En.Administration;
using MsaTool.Core.Administration;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace MsaTool.App.En.Views;

/// <summary>
/// PIN gate for admin mode.
///
/// States (<see cref="AdminPinService.IsConfigured"/>):
/// * no PIN file -> first setup: enter PIN twice, then one-time recovery code,
/// * PIN file present -> normal start dialog with "Forgot PIN?".
/// </summary>
public partial class AdminPinGateWindow : Window
{
    /// <summary>
    /// Set once in the constructor. Every panel action reads and writes the PIN state through this
    /// service.
    /// </summary>
    private readonly AdminPinService _pinService;

    /// <summary>
    /// Shows the setup or the verify panel depending on whether a PIN exists.
    /// </summary>
    public AdminPinGateWindow(AdminPinService pinService)
    {
        InitializeComponent();
        _pinService = pinService;

        // The setup panel appears only when no PIN exists yet. Otherwise the window always opens
        // on the verify panel.
        if (_pinService.IsConfigured())
        {
            ShowOnly(VerifyPanel);
        }
        else
        {
            ShowOnly(SetupPanel);
        }

        // PreviewKeyDown tunnels, so the window sees Enter before the focused PasswordBox or
        // TextBox does. This lets Enter act as the submit key on every panel.
        PreviewKeyDown += Window_PreviewKeyDown;
    }

    /// <summary>
    /// Shows only one of the four panels.
    /// </summary>
    private void ShowOnly(FrameworkElement panel)
    {
        // Collapse all four panels first, so exactly one panel is ever visible.
        // Window_PreviewKeyDown relies on this to pick the action for Enter.
        VerifyPanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Collapsed;
        RecoveryCodeDisplayPanel.Visibility = Visibility.Collapsed;
        RecoveryEntryPanel.Visibility = Visibility.Collapsed;
        panel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Normal start dialog: check PIN.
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
                // Ceiling keeps the shown wait from reading 0 while time remains: 4.1 s shows as 5
                // and 0.2 s as 1. The null-forgiving operator assumes the service always sets the
                // remaining time on Gesperrt.
                var sek = (int)Math.Ceiling(result.VerbleibendeSperrzeit!.Value.TotalSeconds);
                VerifyFehlerText.Text = $"Too many failed attempts - please wait {sek} second(s).";
                // Every non-success branch clears the box, so the next attempt starts empty.
                VerifyPinBox.Password = "";
                break;
            case AdminPinCheckOutcome.KeinZugriff:
                // The PIN file exists but this Windows account may not read it: point to the
                // recovery procedure instead of reporting a wrong PIN.
                VerifyFehlerText.Text = "The PIN file cannot be accessed with this Windows account. Please use “Forgot PIN?” and reset it as a Windows administrator.";
                VerifyPinBox.Password = "";
                break;
            default:
                VerifyFehlerText.Text = "Incorrect PIN.";
                VerifyPinBox.Password = "";
                break;
        }
    }

    /// <summary>
    /// Opens the recovery panel.
    /// </summary>
    private void ForgotPinButton_Click(object sender, RoutedEventArgs e)
    {
        // Clear leftovers from an earlier visit to this panel, including the status of a previous
        // administrator reset. The verify info text is cleared too, so no stale hint appears when
        // the user returns.
        AdminResetStatusText.Text = "";
        VerifyInfoText.Text = "";
        RecoveryFehlerText.Text = "";
        RecoveryCodeInputBox.Text = "";
        RecoveryNewPinBox.Password = "";
        RecoveryNewPinConfirmBox.Password = "";
        ShowOnly(RecoveryEntryPanel);
    }

    /// <summary>
    /// First setup: valid PIN + confirmation entered -> set PIN, show recovery code.
    /// </summary>
    private void SetupButton_Click(object sender, RoutedEventArgs e)
    {
        var pin = SetupPinBox.Password;
        var bestaetigung = SetupPinConfirmBox.Password;

        // The format is checked before the confirmation, so a malformed PIN shows the format
        // message even when both entries match.
        if (!AdminPinPolicy.IsValidPin(pin))
        {
            SetupFehlerText.Text = "PIN must have at least 6 digits (digits only).";
            return;
        }

        if (pin != bestaetigung)
        {
            SetupFehlerText.Text = "The two PIN entries do not match.";
            return;
        }

        // The service returns the recovery code here. The dialog stays open until the user
        // confirms the code has been noted.
        var recoveryCode = _pinService.SetupInitialPin(pin);
        ShowRecoveryCode(recoveryCode);
    }

    /// <summary>
    /// Shows the recovery code (initial setup or PIN recovery); continuing requires
    /// confirming that it has been noted.
    /// </summary>
    private void ShowRecoveryCode(string recoveryCode)
    {
        RecoveryCodeBox.Text = recoveryCode;
        // Reset the checkbox and the button on every display. A code shown after recovery then
        // needs its own confirmation, even if an earlier one was ticked.
        RecoveryCodeNotedCheckBox.IsChecked = false;
        RecoveryCodeWeiterButton.IsEnabled = false;
        ShowOnly(RecoveryCodeDisplayPanel);
    }

    /// <summary>
    /// Confirmation box checked: enable button.
    /// </summary>
    private void RecoveryCodeNotedCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is bool?. Comparing with true treats null (indeterminate) as not confirmed.
        RecoveryCodeWeiterButton.IsEnabled = RecoveryCodeNotedCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Recovery code noted -> close the PIN dialog successfully.
    /// </summary>
    private void RecoveryCodeWeiterButton_Click(object sender, RoutedEventArgs e)
    {
        // This is the only success exit after setup or recovery, and it is reachable only once the
        // noted box is ticked.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// PIN recovery: old recovery code + new PIN twice -> reset PIN, show new recovery code.
    /// </summary>
    private void RecoveryResetButton_Click(object sender, RoutedEventArgs e)
    {
        var recoveryCode = RecoveryCodeInputBox.Text;
        var neuePin = RecoveryNewPinBox.Password;
        var neuePinBestaetigung = RecoveryNewPinConfirmBox.Password;

        // Invalid input returns before the service is called at all, so no recovery attempt is
        // made with a malformed PIN.
        if (!AdminPinPolicy.IsValidPin(neuePin))
        {
            RecoveryFehlerText.Text = "New PIN must have at least 6 digits (digits only).";
            return;
        }

        if (neuePin != neuePinBestaetigung)
        {
            RecoveryFehlerText.Text = "The two PIN entries do not match.";
            return;
        }

        // Access is checked before the reset, so an unreadable PIN file gets the administrator
        // hint instead of the "incorrect code" message.
        if (!_pinService.IsAccessible())
        {
            RecoveryFehlerText.Text = "The PIN file cannot be accessed with this Windows account. Please use “Forgot PIN?” and reset it as a Windows administrator.";
            return;
        }

        bool erfolg;
        string? neuerRecoveryCode;
        try
        {
            (erfolg, neuerRecoveryCode) = _pinService.ResetPinWithRecoveryCode(
                recoveryCode,
                neuePin);
        }
        catch (UnauthorizedAccessException)
        {
            // The account may read the PIN file but not write it: point to the administrator reset.
            RecoveryFehlerText.Text = "The PIN cannot be changed with this Windows account. Please reset it as a Windows administrator (below).";
            return;
        }

        // The result tuple does not tell a wrong code from a lockout, so both share one message.
        if (!erfolg || neuerRecoveryCode is null)
        {
            RecoveryFehlerText.Text = "Recovery code is incorrect or access is currently locked (too many failed attempts).";
            return;
        }

        // A successful reset goes through the same noted-confirmation step as the initial setup
        // before the dialog can close.
        ShowRecoveryCode(neuerRecoveryCode);
    }

    /// <summary>
    /// PIN reset as a Windows administrator: runs <see cref="AdminElevatedPinReset.RunElevatedAsync"/>
    /// and reports its outcome.
    /// </summary>
    private async void AdminResetButton_Click(object sender, RoutedEventArgs e)
    {
        // The panel stays disabled while the elevated process runs, so its buttons cannot start a
        // second reset or submit recovery in the meantime.
        RecoveryEntryPanel.IsEnabled = false;
        AdminResetStatusText.Foreground = Brushes.DimGray;
        AdminResetStatusText.Text = "Please confirm in the Windows prompt, then set the new PIN in the window that opens ...";

        // An async void handler is needed for the event signature. The UI thread stays responsive
        // while the Windows prompt is open.
        var outcome = await AdminElevatedPinReset.RunElevatedAsync();

        // The panel is re-enabled for every outcome, so the user can retry after a failure or a
        // cancellation.
        RecoveryEntryPanel.IsEnabled = true;
        switch (outcome)
        {
            case ElevatedResetOutcome.Erfolg:
                AdminResetStatusText.Text = "";
                VerifyFehlerText.Text = "";
                VerifyPinBox.Password = "";
                // The dialog does not close after an administrator reset. The user must still pass
                // the normal PIN check with the new PIN.
                VerifyInfoText.Text = "The PIN has been reset. Please sign in with the new PIN now.";
                ShowOnly(VerifyPanel);
                break;
            case ElevatedResetOutcome.StartFehlgeschlagen:
                AdminResetStatusText.Foreground = Brushes.Firebrick;
                AdminResetStatusText.Text = "The action could not be started. Nothing was changed.";
                break;
            // Any unknown outcome falls into the cancellation branch and reports that nothing was
            // changed.
            default:
            case ElevatedResetOutcome.AbgebrochenUac:
            case ElevatedResetOutcome.NichtAbgeschlossen:
                AdminResetStatusText.Foreground = Brushes.Firebrick;
                AdminResetStatusText.Text = "Cancelled: the Windows administrator confirmation was not given or the action was not completed. Nothing was changed.";
                break;
        }
    }

    /// <summary>
    /// Back to start dialog.
    /// </summary>
    private void RecoveryBackButton_Click(object sender, RoutedEventArgs e)
    {
        VerifyInfoText.Text = "";
        VerifyFehlerText.Text = "";
        VerifyPinBox.Password = "";
        ShowOnly(VerifyPanel);
    }

    /// <summary>
    /// Enter triggers the primary action of the visible panel.
    /// Not when a button has focus (the button already handles Enter itself,
    /// which would otherwise trigger twice).
    /// </summary>
    private void Window_PreviewKeyDown(object sender, WpfKeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase)
        {
            return;
        }

        // Only one panel is visible at a time (see ShowOnly), so at most one branch runs per
        // Enter.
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
        else if (RecoveryCodeDisplayPanel.Visibility == Visibility.Visible
                 && RecoveryCodeWeiterButton.IsEnabled)
        {
            e.Handled = true;
            RecoveryCodeWeiterButton_Click(this, new RoutedEventArgs());
        }
    }
}
