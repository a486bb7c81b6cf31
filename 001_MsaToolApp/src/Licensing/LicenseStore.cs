using System.IO;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.Licensing;

/// <summary>
/// Liest/ersetzt die DPAPI-geschützte Envelope-Datei atomar.
/// Speichert nur einen Lizenzschlüssel pro Produkt, der über alle Versionen derselben Produkt-ID hinweg stabil bleibt (ADR-005).
/// Lizenzinhalt wird niemals geloggt.
/// </summary>
public sealed class LicenseStore
{
    private readonly string _directory;
    private readonly string _filePath;
    private readonly byte[] _entropy;

    private LicenseStore(string directory, byte[] entropy)
    {
        _directory = directory;
        // There is one fixed file per product folder, so each replace overwrites the single stored
        // envelope.
        _filePath = Path.Combine(directory, "license.bin");
        _entropy = entropy;
    }

    public static LicenseStore ForProduct(string productFolderName)
        => new(Path.Combine(DataPaths.CommonRoot(), productFolderName), ProductEntropy.Compute(productFolderName));

    /// <summary>Testhaken: beliebiges Verzeichnis statt ProgramData-Wurzel.</summary>
    internal static LicenseStore ForDirectory(string directory, byte[] entropy)
        => new(directory, entropy);

    /// <summary>Liest die DPAPI-geschützten Envelope-Bytes; null wenn nicht vorhanden oder nicht entschlüsselbar (fremde Maschine/Manipulation).</summary>
    public byte[]? TryReadCurrentEnvelope()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(_filePath);
            // Unprotect fails on another machine, with other entropy or on altered bytes. Each
            // case is caught below and returns null, just like a missing file.
            return DpapiStorage.Unprotect(protectedBytes, _entropy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Ersetzt die aktuelle Envelope-Datei atomar (Temp-Datei + Move).</summary>
    public void ReplaceCurrentEnvelope(byte[] envelopeBytes)
    {
        // Unlike the read path, nothing is caught here. I/O and CryptographicException failures
        // propagate to the caller.
        Directory.CreateDirectory(_directory);
        var protectedBytes = DpapiStorage.Protect(envelopeBytes, _entropy);
        var tempPath = _filePath + ".tmp";
        // Temp file plus move: an interrupted write keeps the old license.bin. A leftover .tmp is
        // overwritten on the next replace.
        File.WriteAllBytes(tempPath, protectedBytes);
        File.Move(tempPath, _filePath, overwrite: true);
    }
}
