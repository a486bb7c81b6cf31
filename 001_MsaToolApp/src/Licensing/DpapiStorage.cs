using System.Security.Cryptography;

namespace MsaTool.App.Licensing;

/// <summary>DPAPI LocalMachine Schutzschicht für eigene eng umrissene Dateien, mit produktspezifischem optionalem Entropie (ADR-005).</summary>
internal static class DpapiStorage
{
    /// <summary>Schützt Daten, Fehler (CryptographicException) dürfen propagieren an den Aufrufer.</summary>
    public static byte[] Protect(byte[] data, byte[] entropy)
        => ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine);

    /// <summary>Entschützt Daten, Fehler (CryptographicException) dürfen propagieren an den Aufrufer (Manipulation/fremde Maschine/defekt).</summary>
    public static byte[] Unprotect(byte[] protectedData, byte[] entropy)
        => ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.LocalMachine);
}
