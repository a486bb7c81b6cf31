/*
 * Stores one DataStorageSettings record as indented JSON at a single file path. Enum values are
 * written by name. Loading never fails on a missing or broken file and falls back to default
 * settings, while saving reports every failure as a user-facing storage exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MsaTool.Core.DataStorage;

/// <summary>Reine Maschinenkonfiguration: lokale Datei je Produktordner.</summary>
public sealed class DataStorageSettingsStore
{
    public const string FileName = "datenspeicher.json";

    /// <summary>
    /// JsonStringEnumConverter writes Mode by its name rather than its number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;

    private DataStorageSettingsStore(string path) => _path = path;

    /// <summary>Maschinenkonfiguration des Produktordners: ...\CommonApplicationData\{Produkt}\datenspeicher.json.</summary>
    public static DataStorageSettingsStore ForProduct(string productFolderName)
        => new DataStorageSettingsStore(Path.Combine(DataRoot.LocalProductRoot(productFolderName), FileName));

    /// <summary>Admin-/Testoberflaeche zeigt auf diese Datei.</summary>
    public static DataStorageSettingsStore ForFile(string path) => new(path);

    public string FilePath => _path;

    /// <summary>
    /// Defekt oder fehlend: Lokalbetrieb.
    /// </summary>
    public DataStorageSettings Load()
    {
        try
        {
            // A missing file, a JSON null, a malformed file or a read error all yield defaults:
            // the default Mode and an empty SharedFolder. Exception types other than those listed
            // propagate.
            if (!File.Exists(_path))
            {
                return new DataStorageSettings();
            }

            var settings = JsonSerializer.Deserialize<DataStorageSettings>(AtomicFile.ReadAllTextShared(_path), Json);
            return settings ?? new DataStorageSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DataStorageSettings();
        }
    }

    public void Save(DataStorageSettings settings)
    {
        try
        {
            // Creates the parent folder first, because it may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(settings, Json));
        }
        catch (Exception ex)
        {
            // Any failure is turned into the mapper's storage exception, named after the settings
            // file path.
            throw DataErrorMapper.Map(ex, _path);
        }
    }
}
