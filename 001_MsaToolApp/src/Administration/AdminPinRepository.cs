using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.Administration;

/// <summary>
/// Gespeicherter PIN-Zustand eines Produkts: PIN-Hash, Hash des Wiederherstellungscodes und
/// Fehlversuchszaehler. Klartext wird nie abgelegt.
/// </summary>
public sealed record AdminPinDaten
{
    public required AdminPinHash PinHash { get; init; }
    public required AdminPinHash RecoveryCodeHash { get; init; }
    public required AdminLockoutState Sperre { get; init; }
}

/// <summary>Ergebnis des Lesens der PIN-Datei.</summary>
public enum AdminPinDateiStatus
{
    /// <summary>Es gibt keine PIN-Datei: noch keine PIN eingerichtet.</summary>
    KeinePin,
    /// <summary>Die PIN-Datei wurde gelesen.</summary>
    Gelesen,
    /// <summary>Die PIN-Datei existiert, laesst sich aber nicht lesen oder auswerten.</summary>
    NichtLesbar
}

/// <summary>
/// Laedt und speichert den PIN-Zustand in admin_pin.json unterhalb des gemeinsamen Datenordners
/// (<c>&lt;CommonRoot&gt;/&lt;Produkt&gt;/admin_pin.json</c>), atomar per Temp-Datei und Move.
/// Eine vorhandene, aber nicht lesbare Datei gilt nie als "keine PIN".
/// </summary>
public sealed class AdminPinRepository
{
    private const string FileName = "admin_pin.json";

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    private AdminPinRepository(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>Liefert eine Instanz fuer das angegebene Produkt.</summary>
    public static AdminPinRepository ForProduct(string productFolderName)
    {
        // Speicherort: <CommonRoot>/<Produkt>/<FileName>, wie admin_settings.json.
        return new AdminPinRepository(Path.Combine(DataPaths.CommonRoot(), productFolderName, FileName));
    }

    /// <summary>
    /// Liest die PIN-Datei. Fehlt sie, ist keine PIN eingerichtet; existiert sie, laesst sich aber
    /// nicht lesen oder ist beschaedigt, wird <see cref="AdminPinDateiStatus.NichtLesbar"/> gemeldet.
    /// </summary>
    public (AdminPinDateiStatus Status, AdminPinDaten? Daten) Load()
    {
        string text;
        try
        {
            // Read directly instead of File.Exists first: Exists also returns false when access to
            // the folder is denied, which must not look like "no PIN".
            text = File.ReadAllText(_filePath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return (AdminPinDateiStatus.KeinePin, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (AdminPinDateiStatus.NichtLesbar, null);
        }

        try
        {
            var daten = JsonSerializer.Deserialize<AdminPinDaten>(text, SerializerOptions);
            return daten is null
                ? (AdminPinDateiStatus.NichtLesbar, null)
                : (AdminPinDateiStatus.Gelesen, daten);
        }
        catch (JsonException)
        {
            return (AdminPinDateiStatus.NichtLesbar, null);
        }
    }

    /// <summary>Speichert den PIN-Zustand atomar und legt den Ordner bei Bedarf an.</summary>
    public void Save(AdminPinDaten daten)
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Temp file plus move: an interrupted write keeps the previous PIN file.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(daten, SerializerOptions));
        File.Move(tempPath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Gibt den angegebenen Konten Lese- und Schreibrechte auf die PIN-Datei (nur Windows), damit
    /// sie nach dem Zuruecksetzen durch einen Windows-Administrator wieder pruefen und speichern
    /// koennen.
    /// </summary>
    public void GrantAccess(IReadOnlyList<SecurityIdentifier> sids)
    {
        if (!OperatingSystem.IsWindows() || sids.Count == 0) return;

        var datei = new FileInfo(_filePath);
        var sicherheit = datei.GetAccessControl();
        foreach (var sid in sids)
        {
            sicherheit.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify, AccessControlType.Allow));
        }

        datei.SetAccessControl(sicherheit);
    }
}
