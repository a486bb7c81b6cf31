namespace MsaTool.Core.DataStorage;

/// <summary>
/// Produktfreie Admin-Logik fuer den geteilten Datenspeicher. Eine Instanz ist an EINEN
/// Produktordner des jeweiligen Produkts gebunden.
/// </summary>
public sealed class DataStorageAdminService
{
    private readonly string _product;
    private readonly DataStorageSettingsStore _store;
    private readonly DataRoot _localRoot;

    public DataStorageAdminService(string productFolderName)
        : this(productFolderName,
               DataStorageSettingsStore.ForProduct(productFolderName),
               DataRoot.Local(productFolderName))
    {
    }

    /// <summary>Fuer den Testmodus: andere Einstelldatei und anderer lokaler Ursprung.</summary>
    public DataStorageAdminService(string productFolderName, DataStorageSettingsStore store, DataRoot localRoot)
    {
        _product = productFolderName;
        _store = store;
        _localRoot = localRoot;
    }

    public DataStorageSettings Load() => _store.Load();

    /// <summary>Aktuell GESPEICHERTE Auswahl aufgeloest (der laufende Betrieb).</summary>
    public DataRoot SavedRoot() => DataRoot.FromSettings(Load(), _product);

    /// <summary>Prueft einen Ordner, OHNE ihn zu speichern.</summary>
    public (bool Success, string Message) Test(string sharedFolder)
    {
        if (string.IsNullOrWhiteSpace(sharedFolder))
        {
            return (false, "Bitte zuerst einen gemeinsamen Datenordner auswaehlen.");
        }

        // Refused before TestWriteAccess, so nothing is created in the wrong folder.
        if (DataRoot.IsProductDataRoot(sharedFolder, out var parent))
        {
            var hinweis = string.IsNullOrEmpty(parent)
                ? "Bitte den übergeordneten Ordner auswählen."
                : "Bitte stattdessen den übergeordneten Ordner auswählen:\n" + parent;
            return (false, "Der gewählte Ordner ist bereits ein QM-Toolbox-Datenstamm "
                + "(er enthält die Datenstruktur der Toolbox). Als gemeinsamer Datenordner wird der "
                + "Ordner darüber gewählt; darin legt die Toolbox den Unterordner selbst an. Es wurde "
                + "nichts angelegt oder geändert.\n" + hinweis);
        }

        // Trimmed here as in Save, so the tested path equals the stored one.
        return DataRoot.Shared(sharedFolder.Trim(), _product).TestWriteAccess();
    }

    /// <summary>
    /// Prueft (bei gemeinsamem Modus) und speichert die Auswahl. Bei Fehlschlag wird NICHT
    /// gespeichert (DataStorageException mit Anwendertext).
    /// </summary>
    public void Save(DataStorageSettings settings)
    {
        if (settings.Mode == DataStorageMode.Gemeinsam)
        {
            // Only Gemeinsam is checked; local settings are stored without a test.
            var (success, message) = Test(settings.SharedFolder);
            if (!success)
            {
                throw new DataStorageException(message);
            }

            // The record copy carries the trimmed path; the caller's instance stays unchanged.
            settings = settings with { SharedFolder = settings.SharedFolder.Trim() };
        }

        // Store failures surface through DataErrorMapper, so the caller gets a user-facing
        // message.
        _store.Save(settings);
    }

    /// <summary>Einmaliges Uebernehmen des lokalen Bestands in den gemeinsamen.</summary>
    public MigrationReport MigrateLocalToShared(string backupDirectory, long mindestZaehler)
    {
        // Uses the stored settings, so an unsaved selection in the dialog can never be the
        // migration target.
        var settings = Load();
        if (settings.Mode != DataStorageMode.Gemeinsam)
        {
            throw new DataStorageException("Die Uebernahme ist nur moeglich, wenn der gemeinsame Datenordner eingestellt und gespeichert ist.");
        }

        if (string.IsNullOrWhiteSpace(backupDirectory))
        {
            throw new DataStorageException("Fuer die Sicherung vor der Uebernahme ist ein Sicherungs-Zielordner erforderlich.");
        }

        var target = DataRoot.Shared(settings.SharedFolder, _product);
        return LocalToSharedMigrator.Run(_localRoot, target, backupDirectory, mindestZaehler);
    }

    /// <summary>Anwendertext fuer jeden Fehler des Datenspeichers.</summary>
    public static string Describe(Exception ex)
        => DataErrorMapper.Map(ex, "Datenspeicher").Message;
}
