namespace MsaTool.Core.DataStorage;

/// <summary>
/// Bildet I/O-Fehler auf anwendertaugliche Fehler des Datenspeichers ab.
/// </summary>
public static class DataErrorMapper
{
    // Windows error codes of a lost drive or network path (low 16 bits of HResult).
    private static readonly int[] NetworkErrorCodes =
    {
        21,   // ERROR_NOT_READY
        51,   // ERROR_REM_NOT_LIST
        53,   // ERROR_BAD_NETPATH
        55,   // ERROR_DEV_NOT_EXIST
        59,   // ERROR_UNEXP_NET_ERR
        64,   // ERROR_NETNAME_DELETED
        67,   // ERROR_BAD_NET_NAME
        1219, // ERROR_SESSION_CREDENTIAL_CONFLICT
        1222, // ERROR_NO_NETWORK
        1231, // ERROR_NETWORK_UNREACHABLE
    };

    /// <summary>
    /// A DataStorageException, and any exception that is neither I/O nor access denied, comes back
    /// unchanged, so callers can test <c>mapped == ex</c> and rethrow with the original stack.
    /// </summary>
    public static Exception Map(Exception ex, string pfad)
    {
        switch (ex)
        {
            case DataStorageException:
                return ex;
            case UnauthorizedAccessException:
                return new DataAccessDeniedException(pfad, ex);
            case DriveNotFoundException:
                return new DataRootUnavailableException(pfad, ex);
            case IOException io when IsNetworkLoss(io):
                return new DataRootUnavailableException(pfad, ex);
            case IOException:
                return new DataStorageException(
                    $"Der Zugriff auf den Datenspeicher ist fehlgeschlagen ({ex.Message}). Es wurde nichts als gespeichert gemeldet.", ex);
            default:
                return ex;
        }
    }

    private static bool IsNetworkLoss(IOException ex)
        => OperatingSystem.IsWindows() && Array.IndexOf(NetworkErrorCodes, ex.HResult & 0xFFFF) >= 0;
}
