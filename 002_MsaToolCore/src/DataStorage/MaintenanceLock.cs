/*
 * Coordinates ordinary writers and exclusive maintenance through one maintenance.lock file in the
 * system directory. Shared holders open it with FileShare.ReadWrite and can coexist. An exclusive
 * holder uses FileShare.None, so each side fails while the other holds a handle. Callers release
 * the lock by disposing the returned stream.
 */
namespace MsaTool.Core.DataStorage;

public static class MaintenanceLock
{
    public const string FileName = "maintenance.lock";

    public static string PathFor(string systemDirectory) => Path.Combine(systemDirectory, FileName);

    /// <summary>Shared-Lesen (FileShare.ReadWrite): erlaubt parallele Schreiber und andere Leser —
    /// blockiert nur, wenn ein Administrator eine schreibende Instandhaltung hält.</summary>
    public static IDisposable AcquireShared(string systemDirectory)
    {
        Directory.CreateDirectory(systemDirectory);
        try
        {
            return new FileStream(PathFor(systemDirectory), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.ReadWrite);
        }
        catch (IOException ex) when (LockFile.IsSharingViolation(ex))
        {
            // The shared lock is tried only once and fails at once while maintenance is running.
            throw new DataMaintenanceException();
        }
    }

    /// <summary>Exklusiver Zugriff für schreibende Instandhaltung; über FileShare.None exklusiv auch im selben Prozess.</summary>
    public static IDisposable AcquireExclusive(string systemDirectory, int attempts = 20, int delayMs = 250)
    {
        Directory.CreateDirectory(systemDirectory);
        for (var i = 0; i < attempts; i++)
        {
            try
            {
                return new FileStream(PathFor(systemDirectory), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when (LockFile.IsSharingViolation(ex))
            {
                // With the defaults, 20 attempts of 250 ms each wait about 5 seconds before
                // DataLockedException is thrown.
                Thread.Sleep(delayMs);
            }
        }
        throw new DataLockedException("Gemeinsamer Datenbestand (es laufen noch Schreibvorgaenge anderer Arbeitsplaetze)");
    }
}
