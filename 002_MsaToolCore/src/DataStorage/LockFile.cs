namespace MsaTool.Core.DataStorage;

internal static class LockFile
{
    private const int ErrorSharingViolation = 32;
    private const int ErrorLockViolation = 33;

    /// <summary>Außerhalb von Windows gilt jede IOException beim Öffnen als Sperrkonflikt.</summary>
    public static bool IsSharingViolation(IOException ex)
    {
        if (!OperatingSystem.IsWindows())
            return true;
        // The low 16 bits of HResult carry the Windows error code: 32 means sharing violation and
        // 33 means lock violation.
        var code = ex.HResult & 0xFFFF;
        return code is ErrorSharingViolation or ErrorLockViolation;
    }

    /// <summary>Öffnet die Sperrdatei exklusiv; null, wenn sie nach allen Versuchen noch belegt ist.</summary>
    public static FileStream? TryOpenExclusive(string path, int attempts, int delayMs)
    {
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                // The wait is randomised between delayMs/2 and 1.5 × delayMs, for example 25 to 75
                // ms for 50, so competing processes do not retry in step.
                Thread.Sleep(delayMs / 2 + Random.Shared.Next(0, delayMs + 1));
            }
        }
        // With the counter's defaults, 100 tries at about 50 ms each, that is roughly 5 seconds
        // before returning null.
        return null;
    }
}
