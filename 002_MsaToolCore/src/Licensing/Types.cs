namespace MsaTool.Core.Licensing;

public sealed record LicenseCheckResult
{
    public required LicenseStatus Status { get; init; }
    public LicensePayload? Payload { get; init; }
    public int? RemainingCalendarDays { get; init; }
}

public static class ClockGuardLogic
{
    /// <summary>
    /// A reading counts as rollback only when it is more than six hours behind the stored maximum.
    /// With 12:00 stored, 05:59 flags and 07:00 does not.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(6);

    public sealed record Result
    {
        public required bool RollbackDetected { get; init; }
        public required DateTimeOffset NewMaxSeenUtc { get; init; }
    }

    /// <summary>
    /// Applies the monotonic clock guard to the current observation.
    /// </summary>
    public static Result Evaluate(
        DateTimeOffset now,
        DateTimeOffset? storedMaxSeenUtc)
    {
        // On the first observation there is nothing to compare, so the current time becomes the
        // baseline.
        if (storedMaxSeenUtc is null)
        {
            return new Result
            {
                RollbackDetected = false,
                NewMaxSeenUtc = now
            };
        }

        var rollbackDetected = now < storedMaxSeenUtc
            .Value
            .Subtract(Tolerance);

        // The maximum only moves forward. A reading that is behind the stored value but within
        // tolerance leaves it unchanged.
        var newMaxSeenUtc = now > storedMaxSeenUtc.Value
            ? now
            : storedMaxSeenUtc.Value;

        return new Result
        {
            RollbackDetected = rollbackDetected,
            NewMaxSeenUtc = newMaxSeenUtc
        };
    }

    public enum BaselineDecision
    {
        Ok = 0,
        RollbackDetected = 1,
        RecoveryRequired = 2,
    }

    public sealed record BaselineCheck
    {
        public required BaselineDecision Decision { get; init; }
        public DateTimeOffset? NewMaxSeenUtc { get; init; }
    }

    /// <summary>
    /// Check an already existing license against the installation baseline.
    ///
    /// This deliberately differs from Evaluate:
    /// - no stored MaxSeenUtc is a fail-closed, explicit recovery state;
    /// - it never fabricates a zero baseline, so a missing value can never
    ///   silently become the floor for every subsequent observation;
    /// - RollbackDetected does NOT advance the stored value, because a user who
    ///   has set the clock back is the one attacker who must not be able to
    ///   cement the future clock as the new baseline.
    /// </summary>
    public static BaselineCheck CheckExistingLicenseBaseline(
        DateTimeOffset now,
        DateTimeOffset? storedMaxSeenUtc)
    {
        if (storedMaxSeenUtc is null)
        {
           return new BaselineCheck
           {
               Decision = BaselineDecision.RecoveryRequired,
               NewMaxSeenUtc = null
           };
        }
        // storedMaxSeenUtc is non-null here, so Evaluate's first-observation branch never applies,
        // and a rollback returns the stored value unchanged.
        var evaluation = Evaluate(now, storedMaxSeenUtc);

        return new BaselineCheck
        {
           Decision = evaluation.RollbackDetected
               ? BaselineDecision.RollbackDetected
               : BaselineDecision.Ok,
           NewMaxSeenUtc = evaluation.NewMaxSeenUtc
        };
    }

    /// <summary>
    /// A first licence or a different licence ID starts the baseline over, while the same ID keeps
    /// it.
    /// </summary>
    public static bool ShouldReinitializeBaseline(
        Guid? previousLicenseId,
        Guid newLicenseId)
    {
        return previousLicenseId is null || previousLicenseId.Value != newLicenseId;
    }

}
