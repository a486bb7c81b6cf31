namespace MsaTool.Core.DataStorage;

/// <summary>
/// Wo liegt der Datenbestand dieser Programmsitzung?
/// Lokal: heutiges Verhalten (...\MsaTool bzw. ...\MsaTool.En).
/// Gemeinsam: allen Nutzern auf einem frei waehlbaren Netzwerkordner.
/// </summary>
public sealed partial class DataRoot
{
    private bool _formatChecked;

    private DataRoot(DataStorageMode mode, string baseFolder, string productRoot)
    {
        Mode = mode;
        BaseFolder = baseFolder;
        ProductRoot = productRoot;
    }

    public DataStorageMode Mode { get; }
    public bool IsShared => Mode == DataStorageMode.Gemeinsam;

    /// <summary>Der eingestellte Ordner (leer beim Lokalbetrieb).</summary>
    public string BaseFolder { get; }

    /// <summary>Der tatsaechliche Datenordner des Produkts (MsaTool bzw. MsaTool.En).</summary>
    public string ProductRoot { get; }

    public string SetupLibraryDirectory => Path.Combine(ProductRoot, "SetupBibliothek");
    public string SeriesLibraryDirectory => Path.Combine(ProductRoot, "SerienBibliothek");
    public string SystemDirectory => Path.Combine(ProductRoot, "_system");

    /// <summary>
    /// Follows test mode: under a test root this is {TestRoot}\ProgramData\{product}.
    /// </summary>
    public static string LocalProductRoot(string productFolderName)
        => Path.Combine(DataPaths.CommonRoot(), productFolderName);

    public static DataRoot Local(string productFolderName)
        => new(DataStorageMode.Lokal, "", LocalProductRoot(productFolderName));

    /// <summary>
    /// Hat der gewaehlte Ordner selbst schon die Datenstruktur der Toolbox? Dann ist es der
    /// Datenordner DIESES Produkts, NICHT der gemeinsame Datenordner — die Toolbox haengt den
    /// Produktordner selbst an! Als gemeinsamen Datenordner zu verwenden wuerde den Produktordner
    /// verschachteln (<c>X\MsaTool\MsaTool</c> statt <c>X\MsaTool</c>).
    /// </summary>
    /// <remarks>
    /// Geprueft wird die Formatdatei <c>_system/data_format.json</c> sowie die Unterordner
    /// <c>SetupBibliothek</c> und <c>SerienBibliothek</c>.
    /// </remarks>
    public static bool IsProductDataRoot(string folder, out string parentFolder)
    {
        parentFolder = "";
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            // Only trimmed, not made absolute, so a relative folder is probed against the current
            // directory.
            var full = folder.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Any one of the three marks is enough.
            var looksLikeDataRoot =
                File.Exists(Path.Combine(full, "_system", FormatFileName))
                || Directory.Exists(Path.Combine(full, "SetupBibliothek"))
                || Directory.Exists(Path.Combine(full, "SerienBibliothek"));
            if (!looksLikeDataRoot)
            {
                return false;
            }

            // Empty when GetDirectoryName finds no parent, as for a root path.
            parentFolder = Path.GetDirectoryName(full) ?? "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lokaler Datenbestand an einem ausdrücklich gewählten Ordner — OHNE Umweg über den
    /// CommonApplicationData-Root.
    /// </summary>
    public static DataRoot LocalAt(string productRoot)
        => new(DataStorageMode.Lokal, "", productRoot);

    public static DataRoot Shared(string baseFolder, string productFolderName)
        => new(DataStorageMode.Gemeinsam, baseFolder, Path.Combine(baseFolder, productFolderName));

    /// <summary>
    /// Aktueller Datenbestand des Produkts.
    /// Globaler Moduswechsel: der gewaehlte Modus wird beim Start ermittelt und
    /// die ganze Sitzung lang benutzt — nach einem Umstellen startet die Toolbox neu.
    /// </summary>
    public static DataRoot ForProduct(string productFolderName)
    {
        // The key includes the settings file path, so the same product read through a different
        // settings file gets its own session entry.
        var store = DataStorageSettingsStore.ForProduct(productFolderName);
        // Die Sitzungswahl haengt am KONKRETEN Produkt UND an der Einstelldatei.
        return ActiveForSession(
            "P|" + productFolderName + "|" + store.FilePath,
            () => FromSettings(store.Load(), productFolderName));
    }

    // Die in einer Sitzung GEWAEHLTE Datenstruktur: wird beim ersten Zugriff je Schluessel ermittelt
    // und die ganze Sitzung lang benutzt.
    private static readonly object SessionLock = new();
    private static readonly Dictionary<string, DataRoot> SessionRoots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first resolve for a key wins for the whole session, and keys compare case-insensitively.
    /// If resolve throws, nothing is cached and the next call tries again.
    /// </summary>
    public static DataRoot ActiveForSession(string key, Func<DataRoot> resolve)
    {
        lock (SessionLock)
        {
            if (!SessionRoots.TryGetValue(key, out var root))
            {
                root = resolve();
                SessionRoots[key] = root;
            }
            return root;
        }
    }

    public static void ResetSessionForTests()
    {
        lock (SessionLock)
        {
            SessionRoots.Clear();
        }
    }

    public static DataRoot FromSettings(DataStorageSettings settings, string productFolderName)
    {
        // Every Mode other than Gemeinsam falls back to local.
        if (settings.Mode != DataStorageMode.Gemeinsam)
        {
            return Local(productFolderName);
        }

        // SharedFolder is used as stored; the admin service trims it before saving.
        return Shared(settings.SharedFolder, productFolderName);
    }

    /// <summary>Ist der Datenbestand erreichbar und beschreibbar?</summary>
    public bool IsAvailable()
    {
        // Only DataStorageException turns into false; any other exception propagates.
        try
        {
            EnsureAvailable();
            return true;
        }
        catch (DataStorageException)
        {
            return false;
        }
    }

    /// <summary>Testet Erreichbarkeit, Lese- und Schreibrechte anhand einer Testdatei.</summary>
    public (bool Success, string Message) TestWriteAccess()
    {
        try
        {
            EnsureAvailable();
            Directory.CreateDirectory(SystemDirectory);
            // A fresh name per probe keeps concurrent tests from several workstations from
            // colliding.
            var probe = Path.Combine(SystemDirectory, "probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "test");
            var back = File.ReadAllText(probe);
            // Deleted before the content check, so a mismatched read leaves no file behind.
            File.Delete(probe);
            return back == "test"
                ? (true, "Der Datenordner ist erreichbar, Lesen und Schreiben funktionieren.")
                : (false, "Der Datenordner ist erreichbar, aber die Testdatei konnte nicht korrekt gelesen werden.");
        }
        catch (Exception ex)
        {
            // Every failure, including those from EnsureAvailable, becomes a message instead of an
            // exception.
            var mapped = DataErrorMapper.Map(ex, ProductRoot);
            return (false, mapped.Message);
        }
    }
}
