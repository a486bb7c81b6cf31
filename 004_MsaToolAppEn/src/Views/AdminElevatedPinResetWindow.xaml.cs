/*
 * Runs only in the elevated relaunch and resets the administrator PIN. On load it checks elevation
 * and that a PIN exists, closing at once if either is missing. The reset validates and confirms
 * the new PIN, calls the PIN service, tries to write an audit entry, then shows the recovery code.
 * Closing the window shuts the process down with _exitCode, so each path sets that code before
 * calling Close: 3 not elevated, 4 no PIN, 0 after a reset, otherwise 2.
 */
using System;
using System.IO;
using System.Security.Principal;
using MsaTool.App.En.Administration;
using Wpf = System.Windows;

namespace MsaTool.App.En.Views
{
    /// <summary>
    /// Elevated reset window (UAC approach). This window only runs inside the
    /// UAC-elevated process.
    /// </summary>
    public partial class AdminElevatedPinResetWindow : Wpf.Window
    {
        private readonly AdminPinService _pinService;
        private readonly AdminAuditLog _auditLog;
        private readonly SecurityIdentifier? _userSid;
        /// <summary>
        /// Stays 2 when the window is closed before any reset, for example from the title bar.
        /// </summary>
        private int _exitCode = 2;

        public AdminElevatedPinResetWindow(SecurityIdentifier? userSid)
        {
            InitializeComponent();
            _userSid = userSid;
            _pinService = new AdminPinService(AdminPinRepository.ForProduct(App.AdminProductFolderName), null);
            _auditLog = AdminAuditLog.ForProduct(App.AdminProductFolderName);
            Loaded += OnLoaded;
            // This is the only place the process ends, so _exitCode must be set before every Close
            // call.
            Closed += (_, _) => Wpf.Application.Current.Shutdown(_exitCode);
        }

        private void OnLoaded(object sender, Wpf.RoutedEventArgs e)
        {
            // Checked on Loaded rather than in the constructor, so the message appears after the
            // window is shown and Close triggers the Closed shutdown.
            if (!AdminElevatedPinReset.IsElevated())
            {
                Wpf.MessageBox.Show(
                    "This action requires Windows administrator rights. Please start it via " +
                    "“Forgot PIN?” in QM-Toolbox.",
                    Title,
                    Wpf.MessageBoxButton.OK,
                    Wpf.MessageBoxImage.Warning);
                _exitCode = 3;
                Close();
                return;
            }

            if (!_pinService.IsConfigured())
            {
                Wpf.MessageBox.Show(
                    "No PIN is set up - there is nothing to reset.",
                    Title, Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Information);
                _exitCode = 4;
                Close();
                return;
            }
        }

        private void ResetButton_Click(object sender, Wpf.RoutedEventArgs e)
        {
            var neuePin = NewPinBox.Password;
            var neuePinWiederholung = NewPinConfirmBox.Password;
            // Checked before the two entries are compared, so an invalid PIN reports the policy
            // and its MinimumPinLength, not a mismatch.
            if (!MsaTool.Core.Administration.AdminPinPolicy.IsValidPin(neuePin))
            {
                EntryFehlerText.Text = string.Format("New PIN must have at least {0} digits (digits only).", MsaTool.Core.Administration.AdminPinPolicy.MinimumPinLength);
                return;
            }

            if (neuePin != neuePinWiederholung)
            {
                EntryFehlerText.Text = "The two PIN entries do not match.";
                return;
            }

            // A parsed SID goes in as a one-element array; without one, null is passed.
            var reserviert = _userSid is null ? null : new[] { _userSid };
            var recoveryCode = _pinService.ResetPinAsWindowsAdministrator(neuePin, reserviert);
            // Set right after the reset and before the audit write, so a failed log entry still
            // ends the process with success.
            _exitCode = 0;
            // Only IO and access errors are caught here; any other exception reaches the
            // application's unhandled-error handlers.
            try
            {
                _auditLog.Append(new MsaTool.Core.Administration.AdminAuditLogEntry
                {
                    ZeitpunktUtc = DateTimeOffset.UtcNow,
                    WindowsBenutzer = WindowsIdentity.GetCurrent().Name,
                    Bereich = "Administrator Access",
                    Feld = "PIN reset (Windows administrator)",
                    AlterWert = "",
                    NeuerWert = $"Computer: {Environment.MachineName}; signed-in user: {ErmittleInitiator()}"
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AuditHinweisText.Text = "Note: The change log entry could not be written. The PIN was reset anyway.";
            }

            RecoveryCodeBox.Text = recoveryCode;
            // Done stays disabled until the checkbox is ticked, through
            // NotedCheckBox_CheckedChanged.
            NotedCheckBox.IsChecked = false;
            DoneButton.IsEnabled = false;
            EntryPanel.Visibility = Wpf.Visibility.Collapsed;
            CodePanel.Visibility = Wpf.Visibility.Visible;
        }

        /// <summary>
        /// Best-effort initiator for the change log: the reserved SID resolved to a name; the SID
        /// alone as fallback.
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
                // Falls back to the SID's string form when the name cannot be resolved.
                return _userSid.Value;
            }
        }

        private void NotedCheckBox_CheckedChanged(object sender, Wpf.RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked.
            DoneButton.IsEnabled = NotedCheckBox.IsChecked ?? false;
        }

        private void DoneButton_Click(object sender, Wpf.RoutedEventArgs e)
        {
            // _exitCode stays 0; Closed ends the process.
            Close();
        }
    }
}
