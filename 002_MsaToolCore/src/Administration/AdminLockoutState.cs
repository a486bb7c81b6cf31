/*
 * Immutable counter state that AdminLockoutPolicy replaces as a whole. Initial means no failures
 * and no active lock.
 */
namespace MsaTool.Core.Administration;

/// <summary>
/// Zaehler fehlgeschlagener PIN-Versuche mit Sperrzeit.
/// </summary>
public sealed record AdminLockoutState
{
    public int FailedAttempts { get; init; }
    public DateTimeOffset? LockedUntilUtc { get; init; }

    public static AdminLockoutState Initial => new()
    {
        FailedAttempts = 0,
        LockedUntilUtc = null,
    };
}
