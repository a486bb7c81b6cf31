using System.ComponentModel;
using MsaTool.Core.Licensing;

namespace MsaTool.App.Licensing;

/// <summary>
/// Haelt den zuletzt ausgewerteten Lizenzzustand und meldet Aenderungen ueber
/// <see cref="INotifyPropertyChanged"/>.
/// </summary>
public sealed class LicenseGateService : INotifyPropertyChanged
{
    private const string ProductFolderName = "QM-Toolbox";

    private readonly LicenseStore _store;
    private readonly ClockGuard _clockGuard;
    /// <summary>
    /// Starts as NoLicense, so the first Refresh from the constructor logs a status change unless
    /// the store also yields NoLicense.
    /// </summary>
    private LicenseCheckResult _current = new LicenseCheckResult { Status = LicenseStatus.NoLicense };

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicenseGateService()
        : this(LicenseStore.ForProduct(ProductFolderName), ClockGuard.ForProduct(ProductFolderName))
    {
    }

    internal LicenseGateService(LicenseStore store, ClockGuard clockGuard)
    {
        _store = store;
        _clockGuard = clockGuard;
        // ComputeId may return null; the fallback text keeps InstallationId non-null.
        InstallationId = MachineIdProvider.ComputeId(1) ?? "(nicht ermittelbar)";
        Refresh();
    }

    public LicenseStatus Status => _current.Status;
    public LicensePayload? CurrentPayload => _current.Payload;
    public int? RemainingCalendarDays => _current.RemainingCalendarDays;
    public bool IsUsable => Status is LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon;
    public bool IsExpiringSoon => Status is LicenseStatus.ValidExpiringSoon;
    public string InstallationId { get; }

    public void Refresh()
    {
        var candidate = _store.TryReadCurrentEnvelope();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // ComputeId is passed as a delegate, so the validator decides which id to compare against
        // the licence.
        var result = LicenseValidator.Evaluate(candidate, TrustedKeys.Production, today, MachineIdProvider.ComputeId, ProductFolderName);

        // Only date-dependent results get the clock check. Expired is included so a rolled-back
        // clock is reported as ClockTampered rather than as plain expiry.
        if (result.Status is LicenseStatus.Expired or LicenseStatus.ValidExpiringSoon or LicenseStatus.Valid)
        {
            // Any other outcome leaves the validator's status unchanged.
            switch (_clockGuard.CheckExistingBaseline(DateTimeOffset.UtcNow))
            {
                case ClockCheckOutcome.RollbackDetected:
                    LicenseLog.ClockRollbackDetected();
                    result = result with { Status = LicenseStatus.ClockTampered };
                    break;
                case ClockCheckOutcome.RecoveryRequired:
                    LicenseLog.ClockGuardRecoveryRequired();
                    result = result with { Status = LicenseStatus.ClockRecoveryRequired };
                    break;
            }
        }

        // Only a status change is logged. Notifications are raised on every refresh because
        // payload or remaining days can change while the status stays the same.
        var changed = result.Status != _current.Status;
        _current = result;

        if (changed)
        {
            LicenseLog.StatusChanged(result.Status, result.RemainingCalendarDays);
        }

        RaiseAllChanged();
    }

    /// <summary>
    /// Prueft eine Kandidatendatei, ohne den Store oder den aktuellen Zustand zu veraendern.
    /// </summary>
    public ImportAttempt EvaluateImportCandidate(byte[] candidateEnvelope)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var candidate = LicenseValidator.Evaluate(candidateEnvelope, TrustedKeys.Production, today, MachineIdProvider.ComputeId, ProductFolderName);

        // Nur Valid und ValidExpiringSoon werden angenommen; jeder andere Status fuehrt zur Ablehnung.
        if (candidate.Status is not (LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon))
        {
            LicenseLog.ImportRejected(candidate.Status);
            return new ImportAttempt { Outcome = ImportOutcome.Rejected, CandidateResult = candidate };
        }

        // A shorter validity is questioned only when the current licence is usable and both
        // payloads are present. An equal end date counts as Success.
        if (_current.Status is LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon
            && _current.Payload is not null && candidate.Payload is not null
            && candidate.Payload.ValidThroughDate < _current.Payload.ValidThroughDate)
        {
            return new ImportAttempt { Outcome = ImportOutcome.RequiresDowngradeConfirmation, CandidateResult = candidate };
        }

        return new ImportAttempt { Outcome = ImportOutcome.Success, CandidateResult = candidate };
    }

    /// <summary>
    /// Ergebnis einer Import-Pruefung.
    /// </summary>
    public sealed record ImportAttempt
    {
        public required ImportOutcome Outcome { get; init; }

        /// <summary>Immer angegeben, damit die View ohne zweiten Dateizugriff reagieren kann.</summary>
        public required LicenseCheckResult CandidateResult { get; init; }
    }

    public enum ImportOutcome
    {
        Success,
        Rejected,

        /// <summary>Kandidat ist gueltig, laeuft aber frueher ab als die aktuelle Lizenz.</summary>
        RequiresDowngradeConfirmation,
    }

    /// <summary>
    /// Writes whatever bytes it gets. Callers check them with EvaluateImportCandidate first.
    /// </summary>
    public void CommitImport(byte[] candidateEnvelope)
    {
        // Read before ReplaceCurrentEnvelope and Refresh, because Refresh overwrites _current.
        var previousLicenseId = _current.Payload?.LicenseId;

        _store.ReplaceCurrentEnvelope(candidateEnvelope);
        LicenseLog.ImportAccepted();

        // Bei einer neuen Lizenz-ID wird die ClockGuard-Basislinie neu gesetzt.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A candidate without a payload skips the baseline reset.
        var candidateResult = LicenseValidator.Evaluate(candidateEnvelope, TrustedKeys.Production, today, MachineIdProvider.ComputeId, ProductFolderName);
        if (candidateResult.Payload is not null
            && ClockGuardLogic.ShouldReinitializeBaseline(previousLicenseId, candidateResult.Payload.LicenseId))
        {
            // Set before Refresh, so the clock check in Refresh finds this baseline instead of
            // reporting RecoveryRequired.
            _clockGuard.InitializeBaseline(DateTimeOffset.UtcNow);
            LicenseLog.ClockGuardBaselineInitialized();
        }

        Refresh();
    }

    /// <summary>
    /// Also raises the derived IsUsable and IsExpiringSoon, since every property reads from
    /// _current.
    /// </summary>
    private void RaiseAllChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentPayload)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemainingCalendarDays)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUsable)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpiringSoon)));
    }
}
