using System.IO;
using System.Text.Json;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.Administration;

/// <summary>
/// Lädt und speichert Admin-Einstellungen in der produktspezifischen JSON-Datei
/// admin_settings.json unterhalb des gemeinsamen Datenordners.
/// </summary>
public sealed class AdminSettingsRepository
{
    private const string FileName = "admin_settings.json";

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    private AdminSettingsRepository(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>Liefert eine Instanz fuer das angegebene Produkt.</summary>
    public static AdminSettingsRepository ForProduct(string productFolderName)
    {
        // Speicherort: <CommonRoot>/<Produkt>/<FileName>
        return new AdminSettingsRepository(Path.Combine(DataPaths.CommonRoot(), productFolderName, FileName));
    }

    /// <summary>Liefert eine Instanz, die auf einen benutzerdefinierten Dateipfad zeigt.</summary>
    public static AdminSettingsRepository ForFile(string filePath) => new(filePath);

    /// <summary>Laedt die Einstellungen; bei fehlender oder defekter Datei werden Standardwerte geliefert.</summary>
    public AdminSettings Load()
    {
        if (!File.Exists(_filePath)) return new AdminSettings();
        try
        {
            var text = File.ReadAllText(_filePath);
            // A file containing only the JSON literal null deserializes to null, hence the
            // fallback.
            return JsonSerializer.Deserialize<AdminSettings>(text, SerializerOptions) ?? new AdminSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AdminSettings();
        }
    }

    /// <summary>Speichert die Einstellungen und legt den Zielordner bei Bedarf an.</summary>
    public void Save(AdminSettings settings)
    {
        var dir = Path.GetDirectoryName(_filePath);
        // dir is empty when ForFile was given a bare file name; CreateDirectory throws on an empty
        // path.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writing to a sibling temp file and then moving it over the target means a failed write
        // leaves the previous settings file intact instead of a half-written one.
        var tempPath = _filePath + ".tmp";
        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        File.WriteAllText(tempPath, json);
        // overwrite: true is required because after the first save the target exists, and Move
        // would otherwise throw.
        File.Move(tempPath, _filePath, overwrite: true);
    }
}
