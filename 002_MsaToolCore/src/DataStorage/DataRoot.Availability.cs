using System.Text.Json;

namespace MsaTool.Core.DataStorage;

public sealed partial class DataRoot
{
    private const string FormatFileName = "data_format.json";

    /// <summary>Hoechste Formatversion des Datenbestands, die diese Programmversion versteht.</summary>
    private const int SupportedFormatVersion = 1;

    /// <summary>
    /// Prueft Erreichbarkeit und Zugriffsrechte des Datenbestands und einmal je Sitzung die
    /// Formatdatei <c>_system/data_format.json</c>. Ein frischer Ordner ohne Formatdatei ist gueltig.
    /// </summary>
    public void EnsureAvailable()
    {
        // A shared root whose chosen folder has gone (share lost, drive unmapped) is unavailable;
        // the product folder below it may be missing on a fresh share.
        if (IsShared && (string.IsNullOrWhiteSpace(BaseFolder) || !Directory.Exists(BaseFolder)))
        {
            throw new DataRootUnavailableException(BaseFolder);
        }

        try
        {
            if (Directory.Exists(ProductRoot))
            {
                // Listing the folder surfaces missing read rights, which Directory.Exists hides.
                using var entries = Directory.EnumerateFileSystemEntries(ProductRoot).GetEnumerator();
                entries.MoveNext();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw DataErrorMapper.Map(ex, ProductRoot);
        }

        if (!_formatChecked)
        {
            CheckFormat();
        }
    }

    private void CheckFormat()
    {
        var pfad = Path.Combine(SystemDirectory, FormatFileName);
        // No format file yet: a fresh folder passes, and the check runs again on the next call.
        if (!File.Exists(pfad))
        {
            return;
        }

        string text;
        try
        {
            text = AtomicFile.ReadAllTextShared(pfad);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new DataFormatUnreadableException(pfad, DataFormatProblem.ReadAccessDenied, IsShared, ex);
        }
        catch (IOException ex)
        {
            throw DataErrorMapper.Map(ex, pfad);
        }

        DataFormatInfo? info = null;
        Exception? fehler = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                info = JsonSerializer.Deserialize<DataFormatInfo>(text);
            }
        }
        catch (JsonException ex)
        {
            fehler = ex;
        }

        // Empty, damaged or without a positive version: reported, never repaired or replaced.
        if (info is null || info.FormatVersion < 1)
        {
            throw new DataFormatUnreadableException(pfad, DataFormatProblem.Invalid, IsShared, fehler);
        }

        if (info.FormatVersion > SupportedFormatVersion)
        {
            throw new DataFormatTooNewException(info.FormatVersion, SupportedFormatVersion);
        }

        _formatChecked = true;
    }

    /// <summary>Inhalt der Formatdatei, z. B. <c>{ "FormatVersion": 1 }</c>.</summary>
    private sealed record DataFormatInfo
    {
        public int FormatVersion { get; init; }
    }
}
