/*
 * Holds the application's current license state. It reads the stored envelope and validates it
 * against the built-in production keys, today's local date, this machine's id and the expected
 * product name. For valid or expired licenses it then applies a clock-rollback check. Importing
 * takes two steps: EvaluateImportCandidate classifies bytes without storing them, and CommitImport
 * writes them, may reset the clock baseline, and calls Refresh. Every Refresh replaces the cached
 * result and raises change notifications so bindings update.
 */
using System.ComponentModel;
using MsaTool.App.Licensing;
using MsaTool.Core.Licensing;

namespace MsaTool.App.En.Licensing;

public sealed class LicenseGateService : INotifyPropertyChanged
{
    /// <summary>
    /// Rejected means the candidate is not usable. RequiresDowngradeConfirmation means it is usable
    /// but ends earlier than the license currently in use.
    /// </summary>
    public enum ImportOutcome { Success, Rejected, RequiresDowngradeConfirmation }

    public sealed record ImportAttempt
    {
        public required ImportOutcome Outcome { get; init; }
        public required LicenseCheckResult CandidateResult { get; init; }
    }

    private readonly LicenseStore _store;
    private readonly ClockGuard _clockGuard;
    private const string ExpectedProductName = "QM-Toolbox-EN";
    private const string ProductFolderName = "QM-Toolbox English";

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicenseGateService()
        : this(
            LicenseStore.ForProduct(ProductFolderName),
            ClockGuard.ForProduct(ProductFolderName))
    {
    }

    /// <summary>
    /// Starts as NoLicense, so the first Refresh logs a change whenever the stored license
    /// evaluates to any other status.
    /// </summary>
    private LicenseCheckResult _current = new() { Status = LicenseStatus.NoLicense };

    internal LicenseGateService(LicenseStore store, ClockGuard clockGuard)
    {
        _store = store;
        _clockGuard = clockGuard;

        // A null machine id is replaced by placeholder text for display.
        InstallationId = MachineIdProvider.ComputeId(1) ?? "(unable to determine)";
        // Evaluating here makes every property reflect the stored license as soon as construction
        // finishes.
        Refresh();
    }

    public LicenseStatus Status => _current.Status;
    public LicensePayload? CurrentPayload => _current.Payload;
    public int? RemainingCalendarDays => _current.RemainingCalendarDays;
    public bool IsUsable => Status is LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon;
    public bool IsExpiringSoon => Status == LicenseStatus.ValidExpiringSoon;
    public string InstallationId { get; }

    public void Refresh()
    {
        var envelope = _store.TryReadCurrentEnvelope();
        // Expiry is judged on the local date, while the clock check below uses UTC.
        var today = DateOnly.FromDateTime(DateTime.Now);

        var evaluated = LicenseValidator.Evaluate(
            envelope,
            TrustedKeys.Production,
            today,
            MachineIdProvider.ComputeId,
            expectedProductName: ExpectedProductName);

        var result = evaluated;
        // Expired is included, so an expired license with a detected rollback reports
        // ClockTampered instead of Expired. All other statuses skip the clock check.
        if (evaluated.Status is LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon or LicenseStatus.Expired)
        {
            var clockOutcome = _clockGuard.CheckExistingBaseline(DateTimeOffset.UtcNow);
            switch (clockOutcome)
            {
                case ClockCheckOutcome.Ok:
                    break;

                case ClockCheckOutcome.RollbackDetected:
                    LicenseLog.ClockRollbackDetected();
                    // The with expression keeps the payload and remaining days and changes only
                    // Status, which makes IsUsable false.
                    result = evaluated with { Status = LicenseStatus.ClockTampered };
                    break;

                case ClockCheckOutcome.RecoveryRequired:
                    LicenseLog.ClockGuardRecoveryRequired();
                    result = evaluated with { Status = LicenseStatus.ClockRecoveryRequired };
                    break;
            }
        }

        // Only a status change is logged, but RaiseAllChanged runs on every refresh.
        var statusChanged = result.Status != _current.Status;
        _current = result;
        if (statusChanged)
        {
            LicenseLog.StatusChanged(result.Status, result.RemainingCalendarDays);
        }
        RaiseAllChanged();
    }

    public ImportAttempt EvaluateImportCandidate(byte[] candidateEnvelope)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var candidate = LicenseValidator.Evaluate(
            candidateEnvelope,
            TrustedKeys.Production,
            today,
            MachineIdProvider.ComputeId,
            expectedProductName: ExpectedProductName);

        // Any status other than the two usable ones, Expired included, rejects the candidate and
        // logs the status.
        if (candidate.Status is not (LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon))
        {
            LicenseLog.ImportRejected(candidate.Status);
            return new ImportAttempt
            {
                Outcome = ImportOutcome.Rejected,
                CandidateResult = candidate
            };
        }

        // A usable candidate ending earlier than a currently usable license needs confirmation. If
        // the current license is not usable, or either payload is null, any usable candidate
        // succeeds.
        if (_current.Status is LicenseStatus.Valid or LicenseStatus.ValidExpiringSoon
            && _current.Payload is not null
            && candidate.Payload is not null
            && candidate.Payload.ValidThroughDate < _current.Payload.ValidThroughDate)
        {
            return new ImportAttempt
            {
                Outcome = ImportOutcome.RequiresDowngradeConfirmation,
                CandidateResult = candidate
            };
        }

        return new ImportAttempt { Outcome = ImportOutcome.Success, CandidateResult = candidate };
    }

    public void CommitImport(byte[] candidateEnvelope)
    {
        // The id is read before the store is overwritten and before Refresh replaces _current.
        var previousLicenseId = _current.Payload?.LicenseId;
        _store.ReplaceCurrentEnvelope(candidateEnvelope);
        LicenseLog.ImportAccepted();

        var today = DateOnly.FromDateTime(DateTime.Now);
        // This evaluation supplies only the new payload's license id. The resulting status comes
        // from the Refresh below, which rereads the stored copy.
        var evaluated = LicenseValidator.Evaluate(
            candidateEnvelope,
            TrustedKeys.Production,
            today,
            MachineIdProvider.ComputeId,
            expectedProductName: ExpectedProductName);

        if (evaluated.Payload is not null &&
            ClockGuardLogic.ShouldReinitializeBaseline(previousLicenseId, evaluated.Payload.LicenseId))
        {
            _clockGuard.InitializeBaseline(DateTimeOffset.UtcNow);
            LicenseLog.ClockGuardBaselineInitialized();
        }

        // Rereads from the store and runs the clock check against the possibly new baseline.
        Refresh();
    }

    /// <summary>
    /// IsUsable and IsExpiringSoon are derived from Status, so they need their own notifications.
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
