using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MsaTool.App.Licensing;

/// <summary>
/// Versionierter lokaler Installations-/Maschinenidentifikator (ADR-001 Amendment).
/// v1: SHA256 aus stabilem Windows-MachineGuid plus Systemvolume-Seriennummer.
/// Öffentlicher Identifikator, kein Lizenzgeheimnis. Nur Anzeige + Lizenzbindung, keine Telemetrie.
/// </summary>
public static class MachineIdProvider
{
    /// <summary>Aktuell letzte verwendete Versionsnummer des Identifikationsalgorithmus.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Only the serial number output is used. The name buffers are passed but ignored.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    /// <summary>Berechnet den Identifikator für die Versionsnummer; null wenn die Versionsnummer unbekannt ist oder keine stabilen Signale ermittelt werden konnten.</summary>
    public static string? ComputeId(int version)
        => version switch
        {
            1 => ComputeIdV1(),
            _ => null,
        };

    private static string? ComputeIdV1()
    {
        // Both signals are required. If either is missing, no ID is returned rather than one
        // computed from a different input.
        var machineGuid = TryReadMachineGuid();
        var volumeSerial = TryReadSystemVolumeSerial();
        if (machineGuid is null || volumeSerial is null)
        {
            return null;
        }

        // HINWEIS: v1-Schema bewusst eingefroren — Formel niemals ändern (siehe ADR-001 Amendment),
        // sonst sterben lokale Lizenzen, weil der unveränderliche Fingerabdruck mitfließt.
        var input = machineGuid.ToUpperInvariant() + "|" + volumeSerial.ToUpperInvariant();
        // Upper-casing first makes the hash independent of letter case in the registry value.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return FormatAsInstallationId(hash);
    }

    private static string? TryReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a missing value or a non-string value all yield null.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    private static string? TryReadSystemVolumeSerial()
    {
        try
        {
            // GetPathRoot returns a root with a trailing backslash, e.g. "C:\", which is the form
            // GetVolumeInformation expects.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            var volumeNameBuffer = new StringBuilder(256);
            var fileSystemNameBuffer = new StringBuilder(256);
            var ok = GetVolumeInformation(root, volumeNameBuffer, volumeNameBuffer.Capacity,
                out var serial, out _, out _, fileSystemNameBuffer, fileSystemNameBuffer.Capacity);
            // X8 gives exactly eight zero-padded uppercase hex digits, e.g. 0x1A2B becomes
            // "00001A2B". This keeps the hash input stable.
            return ok ? serial.ToString("X8") : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Formatiert die ersten 10 Bytes des SHA256-Hashs als Base32 (Alphabet ohne verwechselbare Zeichen) in 4er-Gruppen.</summary>
    private static string FormatAsInstallationId(byte[] hash)
    {
        // 10 bytes = 80 bits = exactly 16 Base32 characters, giving four full groups:
        // MSAT-XXXX-XXXX-XXXX-XXXX.
        var base32 = EncodeBase32(hash.AsSpan(0, 10));
        var groups = new List<string>();
        for (var i = 0; i < base32.Length; i += 4)
        {
            // Math.Min only matters for a short last group, which 16 characters never produce.
            groups.Add(base32.Substring(i, Math.Min(4, base32.Length - i)));
        }

        return "MSAT-" + string.Join("-", groups);
    }

    /// <summary>Crockford-Base32-Alphabet ohne verwechselbare Zeichen (kein I, L, O, U).</summary>
    private const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static string EncodeBase32(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder();
        var buffer = 0;
        var bitsInBuffer = 0;
        foreach (var b in data)
        {
            // Older bits shift out of the int and are lost. Only the lowest bitsInBuffer bits (at
            // most 12) are ever read, so this does not affect output.
            buffer = (buffer << 8) | b;
            bitsInBuffer += 8;
            while (bitsInBuffer >= 5)
            {
                bitsInBuffer -= 5;
                var index = (buffer >> bitsInBuffer) & 0x1F;
                sb.Append(Base32Alphabet[index]);
            }
        }

        // Leftover bits are left-aligned into a final 5-bit group with zero fill. An 80-bit input
        // never reaches this branch.
        if (bitsInBuffer > 0)
        {
            var index = (buffer << (5 - bitsInBuffer)) & 0x1F;
            sb.Append(Base32Alphabet[index]);
        }

        return sb.ToString();
    }
}
