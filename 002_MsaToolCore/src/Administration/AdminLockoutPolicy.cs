namespace MsaTool.Core.Administration;

/// <summary>
/// Fehlversuchs- und Verzoegerungspolitik fuer die PIN-Eingabe: kein Auto-
/// Reset, keine Wiederherstellung anderer Zustaende bei PIN-Fehlschlag -
/// nur dieser Zaehler darf sich aendern.
/// </summary>
public static class AdminLockoutPolicy
{
    private const int FreieVersucheOhneVerzoegerung = 3;

    /// <summary>
    /// Erste drei Versuche sind frei; ab dem 4. folgt eine exponentielle Ver-
    /// zoegerung, begrenzt auf MaximaleVerzoegerung (keine Endlossperre -
    /// die Eingabe oeffnet sich spaetestens nach fuenf Minuten erneut).
    /// </summary>
    public static TimeSpan ComputeDelay(int failedAttempts)
    {
        if (failedAttempts <= FreieVersucheOhneVerzoegerung)
        {
            return TimeSpan.Zero;
        }

        int verzoegerterVersuch = failedAttempts - FreieVersucheOhneVerzoegerung;
        // 4th failure gives 30 s, 5th 60 s, 6th 120 s, 7th 240 s, 8th 480 s capped to 300 s. The
        // exponent cap keeps large counts from overflowing TimeSpan.
        TimeSpan delay = TimeSpan.FromSeconds(30d * Math.Pow(2, Math.Min(verzoegerterVersuch - 1, 20)));

        return delay > MaximaleVerzoegerung ? MaximaleVerzoegerung : delay;
    }

    public static bool IsLocked(AdminLockoutState state, DateTimeOffset now) =>
        state.LockedUntilUtc is { } lockedUntil && now < lockedUntil;

    public static TimeSpan RemainingLockout(AdminLockoutState state, DateTimeOffset now) =>
        IsLocked(state, now) ? state.LockedUntilUtc!.Value - now : TimeSpan.Zero;

    public static AdminLockoutState RegisterFailure(AdminLockoutState state, DateTimeOffset now)
    {
        int neueAnzahl = state.FailedAttempts + 1;
        TimeSpan delay = ComputeDelay(neueAnzahl);

        return new AdminLockoutState
        {
            FailedAttempts = neueAnzahl,
            LockedUntilUtc = delay > TimeSpan.Zero ? now + delay : null,
        };
    }

    /// <summary>
    /// A success resets both the counter and the lock.
    /// </summary>
    public static AdminLockoutState RegisterSuccess() => AdminLockoutState.Initial;

    private static readonly TimeSpan MaximaleVerzoegerung = TimeSpan.FromMinutes(5);
}
