/*
 * Backs the administration screen of the English edition. The constructor loads the saved admin
 * settings, the data-storage mode, the local report counter display, the combined setup/series
 * library and the MSA archive listing, and exposes them as bindable properties and RelayCommands.
 * Most handlers follow the same sequence: a dialog or confirmation, a call into a repository or
 * service, then a status text or message box, with an audit line written through Protokolliere
 * after most changes. Settings are persisted by copying the _gespeicherteEinstellungen snapshot
 * with one section replaced, so sections saved separately do not overwrite each other. The
 * session's data root, library paths and counter editability are fixed at construction.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.Licensing;
using MsaTool.App.En.Reports;
using MsaTool.Core.Administration;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// ViewModel des Administrationsbereichs (English fork). Pfade kommen aus dem gemeinsamen DataRoot.
/// </summary>
public sealed class AdminViewModel : ObservableObject
{
    /// <summary>
    /// Passed to both the settings repository and the audit log, so both are created for the same
    /// product name.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox English";

    private readonly AdminSettingsRepository _settingsRepository;
    private readonly AdminBackupService _backupService;
    private readonly AdminAuditLog _auditLog;
    private readonly CpCpkSetupRepository _setupRepository;
    private readonly SeriesRepository _seriesRepository;
    /// <summary>
    /// Created by a field initializer, so it already exists when the constructor body calls Load on
    /// it. It is also used for connection tests, saving the mode and the local-to-shared migration.
    /// </summary>
    private readonly DataStorageAdminService _datenspeicherService = EnDataRoot.CreateAdminService();
    /// <summary>
    /// Replaced on every LadeMsaArchivEintraege call that reaches a configured folder. It stays
    /// null until the first such call, and MsaArchivDateiLoeschen uses whichever instance was
    /// created last.
    /// </summary>
    private MsaArchivRepository? _msaArchivRepository;
    private string _sicherungsZielpfad = "";
    private string _msaArchivOrdner = "";
    private string _sicherungsStatusText = "";
    private string _firmenname = "";
    private string _adresse = "";
    private string? _logoDateipfad;
    /// <summary>
    /// Holds this value only until the constructor overwrites it from the loaded settings.
    /// </summary>
    private double _standardAnforderungsindex = 1.33;
    private string _datenbankInfoText = "";
    private bool _datenspeicherGemeinsam;
    private string _gemeinsamerDatenordner = "";
    private string _berichtszaehlerMindestwert = "";
    private string _datenspeicherStatusText = "";
    private string _lokalerZaehlerAktuellText = "";
    private string _lokalerZaehlerEingabe = "";
    private string _lokalerZaehlerStatusText = "";
    /// <summary>
    /// Captured once from the active data root. Unlike DatenspeicherGemeinsam it does not follow
    /// the user's selection, so LokalerZaehlerSetzen guards against the running session, not
    /// against a saved but not yet active mode.
    /// </summary>
    private readonly bool _sitzungGemeinsam;
    /// <summary>
    /// Last persisted settings. The bound properties hold unsaved edits. Each save copies this
    /// record with only its own section replaced and stores the copy back here, so saving the
    /// backup path, for example, does not persist company data that was typed but not saved.
    /// </summary>
    private AdminSettings _gespeicherteEinstellungen;

    /// <summary>
    /// Order matters here. The library paths must be set before BuildDatenbankInfoText reads them.
    /// LokalerZaehlerBearbeitbar must be set before AktualisiereLokalerZaehlerAnzeige checks it.
    /// MsaArchivOrdner must be assigned before LadeMsaArchivEintraege runs at the end.
    /// </summary>
    public AdminViewModel()
    {
        _settingsRepository = AdminSettingsRepository.ForProduct(ProductFolderName);
        _backupService = AdminBackupService.ForCurrentDataRoot();
        _auditLog = AdminAuditLog.ForProduct(ProductFolderName);
        _setupRepository = CpCpkSetupRepository.ForRoot(EnDataRoot.Current());
        _seriesRepository = SeriesRepository.ForRoot(EnDataRoot.Current());

        var wurzel = EnDataRoot.Current();
        SetupBibliothekPfad = wurzel.SetupLibraryDirectory;
        SerienBibliothekPfad = wurzel.SeriesLibraryDirectory;
        // Describes the root this instance actually uses, which can differ from the mode loaded
        // just below when a new setting has been saved but the application has not been restarted
        // since.
        AktiverDatenspeicherText = wurzel.IsShared
            ? $"Active in this session: SHARED data folder\n{wurzel.ProductRoot}"
            : $"Active in this session: LOCAL data storage\n{wurzel.ProductRoot}";

        var datenspeicher = _datenspeicherService.Load();
        // The saved setting drives the editable selection; any mode other than Gemeinsam is shown
        // as local.
        DatenspeicherGemeinsam = datenspeicher.Mode == DataStorageMode.Gemeinsam;
        GemeinsamerDatenordner = datenspeicher.SharedFolder;
        GemeinsamenDatenordnerWaehlenCommand = new RelayCommand(GemeinsamenDatenordnerWaehlen);
        VerbindungTestenCommand = new RelayCommand(VerbindungTesten);
        DatenspeicherSpeichernCommand = new RelayCommand(DatenspeicherSpeichern);
        LokaleDatenUebernehmenCommand = new RelayCommand(LokaleDatenUebernehmen);

        _sitzungGemeinsam = wurzel.IsShared;
        // Fixed for the lifetime of this instance; saving a different mode does not change it.
        LokalerZaehlerBearbeitbar = !wurzel.IsShared;
        LokalerZaehlerSetzenCommand = new RelayCommand(LokalerZaehlerSetzen);
        AktualisiereLokalerZaehlerAnzeige();

        // Loaded once, so the snapshot and the bound fields start out identical and the save
        // handlers' comparisons detect only edits made on this screen.
        var einstellungen = _settingsRepository.Load();
        _gespeicherteEinstellungen = einstellungen;
        Firmenname = einstellungen.CompanyProfile.Firmenname;
        Adresse = einstellungen.CompanyProfile.Adresse;
        LogoDateipfad = einstellungen.CompanyProfile.LogoDateipfad;
        // The only place the saved requirement index reaches the bound property, replacing the
        // field's initial value.
        StandardAnforderungsindex = einstellungen.DefaultRequirements.StandardAnforderungsindex;
        // Null paths from the settings become empty strings, which the backup commands' CanExecute
        // checks and LokaleDatenUebernehmen treat as not configured.
        SicherungsZielpfad = einstellungen.SicherungsZielpfad ?? "";
        MsaArchivOrdner = einstellungen.MsaArchivOrdner ?? "";
        SicherungsZielpfadWaehlenCommand = new RelayCommand(SicherungsZielpfadWaehlen);
        MsaArchivOrdnerWaehlenCommand = new RelayCommand(MsaArchivOrdnerWaehlen);
        // Both commands are enabled only while a non-blank backup path exists. The
        // SicherungsZielpfad setter does not re-evaluate this, so SicherungsZielpfadWaehlen raises
        // CanExecuteChanged itself.
        SicherungErstellenCommand = new RelayCommand(SicherungErstellen, () => !string.IsNullOrWhiteSpace(SicherungsZielpfad));
        WiederherstellenCommand = new RelayCommand(Wiederherstellen, () => !string.IsNullOrWhiteSpace(SicherungsZielpfad));
        UnternehmensdatenSpeichernCommand = new RelayCommand(UnternehmensdatenSpeichern);
        LogoAuswaehlenCommand = new RelayCommand(LogoAuswaehlen);
        StandardanforderungSpeichernCommand = new RelayCommand(StandardanforderungSpeichern);

        // These texts are built once here; of the three, only DatenbankInfoText is rebuilt later,
        // after restores and deletions.
        LizenzInfoText = BuildLizenzInfoText();
        SoftwareInfoText = BuildSoftwareInfoText();
        DatenbankInfoText = BuildDatenbankInfoText();
        LadeBibliothekseintraege();
        LadeMsaArchivEintraege();
    }

    /// <summary>
    /// Both library paths are set once in the constructor from the data root and are read by
    /// BuildDatenbankInfoText and CountSeriesFolders.
    /// </summary>
    public string SetupBibliothekPfad { get; }
    public string SerienBibliothekPfad { get; }

    /// <summary>
    /// Backup target folder. It is persisted immediately by SicherungsZielpfadWaehlen and required
    /// by backup, restore and LokaleDatenUebernehmen.
    /// </summary>
    public string SicherungsZielpfad
    {
        get => _sicherungsZielpfad;
        set => SetField(ref _sicherungsZielpfad, value);
    }

    /// <summary>
    /// Folder searched by the MSA archive section; choosing it through MsaArchivOrdnerWaehlen saves
    /// it, logs it and reloads the listing.
    /// </summary>
    public string MsaArchivOrdner
    {
        get => _msaArchivOrdner;
        set => SetField(ref _msaArchivOrdner, value);
    }

    public string SicherungsStatusText
    {
        get => _sicherungsStatusText;
        set => SetField(ref _sicherungsStatusText, value);
    }

    public string Firmenname
    {
        get => _firmenname;
        set => SetField(ref _firmenname, value);
    }

    public string Adresse
    {
        get => _adresse;
        set => SetField(ref _adresse, value);
    }

    /// <summary>
    /// Set by LogoAuswaehlen, but persisted and logged only when UnternehmensdatenSpeichern runs.
    /// </summary>
    public string? LogoDateipfad
    {
        get => _logoDateipfad;
        set => SetField(ref _logoDateipfad, value);
    }

    /// <summary>
    /// Edited value; it is persisted and logged only by StandardanforderungSpeichern.
    /// </summary>
    public double StandardAnforderungsindex
    {
        get => _standardAnforderungsindex;
        set => SetField(ref _standardAnforderungsindex, value);
    }

    public string SoftwareInfoText { get; }

    /// <summary>
    /// Assigned only in the constructor, so the license text does not refresh while this instance
    /// lives.
    /// </summary>
    public string LizenzInfoText { get; private set; } = "";

    /// <summary>
    /// Rebuilt after a successful restore and after setup or series deletions.
    /// </summary>
    public string DatenbankInfoText
    {
        get => _datenbankInfoText;
        set => SetField(ref _datenbankInfoText, value);
    }

    /// <summary>
    /// Combined Cp/Cpk and series entries, newest first; LadeBibliothekseintraege replaces the
    /// whole content.
    /// </summary>
    public ObservableCollection<AdminSetupEintrag> Bibliothekseintraege { get; } = new();

    public ObservableCollection<AdminMsaArchivEintrag> MsaArchivEintraege { get; } = new();

    private string _msaArchivSuchtext = "";
    private string _msaArchivStatusText = "";

    /// <summary>
    /// Each accepted change re-runs the archive search with the new text, so the list always
    /// matches the current filter.
    /// </summary>
    public string MsaArchivSuchtext
    {
        get => _msaArchivSuchtext;
        set
        {
            if (SetField(ref _msaArchivSuchtext, value))
            {
                LadeMsaArchivEintraege();
            }
        }
    }

    public string MsaArchivStatusText
    {
        get => _msaArchivStatusText;
        set => SetField(ref _msaArchivStatusText, value);
    }

    // ---- Datenspeicher (Betriebsmodus) ---------------------------------------------

    public string AktiverDatenspeicherText { get; }

    /// <summary>
    /// Also notifies DatenspeicherLokal, because that property has no field of its own and is
    /// derived from this one.
    /// </summary>
    public bool DatenspeicherGemeinsam
    {
        get => _datenspeicherGemeinsam;
        set
        {
            if (SetField(ref _datenspeicherGemeinsam, value))
            {
                OnPropertyChanged(nameof(DatenspeicherLokal));
            }
        }
    }

    /// <summary>
    /// Inverse view of DatenspeicherGemeinsam. Setting true switches to local, while setting false
    /// is ignored, so shared mode can only be chosen through DatenspeicherGemeinsam.
    /// </summary>
    public bool DatenspeicherLokal
    {
        get => !_datenspeicherGemeinsam;
        set
        {
            if (value) DatenspeicherGemeinsam = false;
        }
    }

    public string GemeinsamerDatenordner
    {
        get => _gemeinsamerDatenordner;
        set => SetField(ref _gemeinsamerDatenordner, value);
    }

    /// <summary>
    /// Free text that is parsed only when LokaleDatenUebernehmen runs; blank means the user gives
    /// no minimum.
    /// </summary>
    public string BerichtszaehlerMindestwert
    {
        get => _berichtszaehlerMindestwert;
        set => SetField(ref _berichtszaehlerMindestwert, value);
    }

    public string DatenspeicherStatusText
    {
        get => _datenspeicherStatusText;
        set => SetField(ref _datenspeicherStatusText, value);
    }

    /// <summary>
    /// Erklärung des lokalen Berichtszählers vor dem Eintragsfeld; nennt den aktuell
    /// angemeldeten Windows-Benutzer.
    /// </summary>
    public string LokalerZaehlerErklaerung =>
        "Applies only in local operation and only to the local report number counter of the signed-in Windows " +
        $"user “{AktuellerWindowsBenutzer}” on this PC. Entering 125 means: the next report receives number 126. " +
        "The counter can only be raised: the same value changes nothing, lower or invalid values are rejected. " +
        "Reports that were already created are not changed or renumbered. If a shared data folder is set, the " +
        "central counter applies instead.";

    /// <summary>Der lokale Zähler ist nur bearbeitbar, wenn keine gemeinsame Datenspeicher-Sitzung aktiv ist.</summary>
    public bool LokalerZaehlerBearbeitbar { get; }

    /// <summary>
    /// Filled by AktualisiereLokalerZaehlerAnzeige at construction and again after every raise
    /// attempt that gets past the pre-checks.
    /// </summary>
    public string LokalerZaehlerAktuellText
    {
        get => _lokalerZaehlerAktuellText;
        set => SetField(ref _lokalerZaehlerAktuellText, value);
    }

    /// <summary>
    /// Raw counter entry; it is cleared only after a successful raise, so rejected input stays in
    /// place for correction.
    /// </summary>
    public string LokalerZaehlerEingabe
    {
        get => _lokalerZaehlerEingabe;
        set => SetField(ref _lokalerZaehlerEingabe, value);
    }

    public string LokalerZaehlerStatusText
    {
        get => _lokalerZaehlerStatusText;
        set => SetField(ref _lokalerZaehlerStatusText, value);
    }

    public RelayCommand LokalerZaehlerSetzenCommand { get; }

    public RelayCommand GemeinsamenDatenordnerWaehlenCommand { get; }

    public RelayCommand VerbindungTestenCommand { get; }

    public RelayCommand DatenspeicherSpeichernCommand { get; }

    public RelayCommand LokaleDatenUebernehmenCommand { get; }

    public RelayCommand SicherungsZielpfadWaehlenCommand { get; }

    public RelayCommand MsaArchivOrdnerWaehlenCommand { get; }

    public RelayCommand SicherungErstellenCommand { get; }

    public RelayCommand WiederherstellenCommand { get; }

    public RelayCommand UnternehmensdatenSpeichernCommand { get; }

    public RelayCommand LogoAuswaehlenCommand { get; }

    public RelayCommand StandardanforderungSpeichernCommand { get; }

    /// <summary>
    /// Name des angemeldeten Windows-Benutzers für das Änderungsprotokoll.
    /// </summary>
    private static string AktuellerWindowsBenutzer => Environment.UserName;

    /// <summary>
    /// Schreibt eine Zeile ins Admin-Änderungsprotokoll. Zeitstempel (UTC),
    /// Windows-Benutzer, Bereich, Feld, alter und neuer Wert.
    /// </summary>
    private void Protokolliere(string bereich, string feld, string? alterWert, string? neuerWert)
    {
        // One entry is appended per call. Callers pass null for the side that has no value, for
        // example null as the old value for created backups and null as the new value for
        // deletions.
        _auditLog.Append(new AdminAuditLogEntry
        {
            ZeitpunktUtc = DateTimeOffset.UtcNow,
            WindowsBenutzer = AktuellerWindowsBenutzer,
            Bereich = bereich,
            Feld = feld,
            AlterWert = alterWert,
            NeuerWert = neuerWert
        });
    }

    /// <summary>
    /// Cancelling the dialog, or picking a folder that DataPaths rejects, leaves the current path
    /// and the saved settings untouched.
    /// </summary>
    private void SicherungsZielpfadWaehlen()
    {
        var dialog = new OpenFolderDialog { Title = "Select Backup Target Folder" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!DataPaths.IsAllowedUserTarget(dialog.FolderName))
        {
            System.Windows.MessageBox.Show(TestModusZielFehler(dialog.FolderName), "TEST MODE",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        SicherungsZielpfad = dialog.FolderName;

        // Backup-Ziel ist dauerhaft (und wird von der Datenübernahme vorausgesetzt): sofort speichern.
        var aktualisiert = _gespeicherteEinstellungen with { SicherungsZielpfad = SicherungsZielpfad };
        // Only the backup path changes in the stored settings; the other sections come from the
        // last saved snapshot.
        _settingsRepository.Save(aktualisiert);
        _gespeicherteEinstellungen = aktualisiert;

        // Required because enablement of both commands depends on this path and the property
        // setter does not re-evaluate it.
        SicherungErstellenCommand.RaiseCanExecuteChanged();
        WiederherstellenCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Uses the same validation as the backup path. The old value is kept so the audit line records
    /// the change from the old folder to the new one.
    /// </summary>
    private void MsaArchivOrdnerWaehlen()
    {
        var dialog = new OpenFolderDialog { Title = "Select MSA Archive Folder" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!DataPaths.IsAllowedUserTarget(dialog.FolderName))
        {
            System.Windows.MessageBox.Show(TestModusZielFehler(dialog.FolderName), "TEST MODE",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var alt = MsaArchivOrdner;
        MsaArchivOrdner = dialog.FolderName;

        // Dauerhafter Infrastrukturpfad: sofort speichern, protokollieren und Ansicht aktualisieren.
        var aktualisiert = _gespeicherteEinstellungen with { MsaArchivOrdner = MsaArchivOrdner };
        _settingsRepository.Save(aktualisiert);
        _gespeicherteEinstellungen = aktualisiert;
        Protokolliere("Storage/Backup Paths", "MSA archive folder", alt, MsaArchivOrdner);
        LadeMsaArchivEintraege();
    }

    /// <summary>
    /// Writes a backup into the configured target. Only I/O, access and data-storage errors are
    /// caught and shown; other exceptions propagate to the command's caller.
    /// </summary>
    private void SicherungErstellen()
    {
        try
        {
            var erstellterArchivpfad = _backupService.CreateBackup(SicherungsZielpfad, "Manual backup via Administrator menu");
            SicherungsStatusText = $"Backup created: {erstellterArchivpfad}";
            // The audit log stores only the archive's file name, while the status text shows the
            // full path.
            Protokolliere("Backup and Restore", "Backup Created", null, Path.GetFileName(erstellterArchivpfad));

            System.Windows.MessageBox.Show(
                $"Backup created successfully:\n{erstellterArchivpfad}",
                "Backup Created", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
        {
            System.Windows.MessageBox.Show(
                $"Backup could not be created:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sequence: pick a zip file, confirm (with an extra warning when the backup service reports
    /// that the shared folder is affected), then call RestoreBackup with the chosen file and the
    /// backup target path. Cancelling either dialog returns before anything is touched.
    /// </summary>
    private void Wiederherstellen()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Backup",
            Filter = "QM-Toolbox backup (*.zip)|*.zip"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var antwort = EnglishYesNoDialog.Show(
            "The selected backup will be validated (origin, structure version, integrity, safe paths) and the current data will then be replaced.\n\nThe current state will be backed up automatically beforehand." +
            (_backupService.BetrifftGemeinsamenDatenordner
                ? "\n\nATTENTION: The SHARED data folder will be replaced - this affects all workstations. While the restore is running, other workstations cannot save; if a save is in progress there, the restore is aborted and can be started again."
                : "") +
            "\n\nContinue?",
            "Confirm Restore",
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Yes);
        if (antwort != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // A failed validation is reported through the result rather than an exception, and
            // both branches below show the result's pre-restore backup path.
            var ergebnis = _backupService.RestoreBackup(dialog.FileName, SicherungsZielpfad);
            if (ergebnis.Erfolgreich)
            {
                SicherungsStatusText = $"Restore successful (automatic backup beforehand: {ergebnis.AutomatischeSicherungVorher}).";
                Protokolliere("Backup and Restore", "Restore performed", null, Path.GetFileName(dialog.FileName));
                // Only the counts text is rebuilt after a successful restore.
                DatenbankInfoText = BuildDatenbankInfoText();
                System.Windows.MessageBox.Show(
                    $"Restore completed successfully.\n\nThe state before the restore was automatically backed up to:\n{ergebnis.AutomatischeSicherungVorher}",
                    "Restore Completed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                // All validation messages are joined one per line and go to the status text, the
                // audit log and the dialog alike.
                var details = string.Join("\n", ergebnis.Fehlermeldungen);
                SicherungsStatusText = $"Restore REJECTED: {details}";
                Protokolliere("Backup and Restore", "Restore Rejected", null, details);
                System.Windows.MessageBox.Show(
                    $"The backup was NOT restored (validation failed):\n\n{details}\n\n" +
                    $"The current data has not been changed. A backup of the previous state is located at:\n{ergebnis.AutomatischeSicherungVorher}",
                    "Restore Rejected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DataStorageException)
        {
            System.Windows.MessageBox.Show(
                $"Restore failed:\n{CoreMessages.Describe(ex)}\n\nThe data was not changed or - if the restore had already started - the state before the restore is contained in the automatic backup.",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves all three company fields together, then logs one line for each field whose value
    /// differs from the previous snapshot. C# string inequality is ordinal and case-sensitive, so a
    /// change of letter case alone is logged, while an unchanged field produces no entry.
    /// </summary>
    private void UnternehmensdatenSpeichern()
    {
        var vorher = _gespeicherteEinstellungen.CompanyProfile;
        var nachher = new CompanyProfile
        {
            Firmenname = Firmenname,
            Adresse = Adresse,
            LogoDateipfad = LogoDateipfad
        };
        var neueEinstellungen = _gespeicherteEinstellungen with { CompanyProfile = nachher };
        _settingsRepository.Save(neueEinstellungen);
        _gespeicherteEinstellungen = neueEinstellungen;

        if (vorher.Firmenname != nachher.Firmenname) Protokolliere("Company Data", "Company Name", vorher.Firmenname, nachher.Firmenname);
        if (vorher.Adresse != nachher.Adresse) Protokolliere("Company Data", "Address", vorher.Adresse, nachher.Adresse);
        if (vorher.LogoDateipfad != nachher.LogoDateipfad) Protokolliere("Company Data", "Logo file", vorher.LogoDateipfad, nachher.LogoDateipfad);

        System.Windows.MessageBox.Show("Company data saved.", "Saved",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Only updates the bound path; nothing is saved or logged until the company data is saved.
    /// </summary>
    private void LogoAuswaehlen()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Logo",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog() == true)
        {
            LogoDateipfad = dialog.FileName;
        }
    }

    /// <summary>
    /// Saves unconditionally but logs only a real change. The comparison uses the raw doubles while
    /// the log shows two decimals. For example, 1.33 to 1.67 logs "1.33" then "1.67", and 1.33 to
    /// 1.331 logs "1.33" on both sides.
    /// </summary>
    private void StandardanforderungSpeichern()
    {
        var vorher = _gespeicherteEinstellungen.DefaultRequirements.StandardAnforderungsindex;
        var profil = new DefaultRequirementsProfile { StandardAnforderungsindex = StandardAnforderungsindex };
        var neueEinstellungen = _gespeicherteEinstellungen with { DefaultRequirements = profil };
        _settingsRepository.Save(neueEinstellungen);
        _gespeicherteEinstellungen = neueEinstellungen;

        if (Math.Abs(vorher - StandardAnforderungsindex) > double.Epsilon)
        {
            Protokolliere("Default Requirements", "Default requirement index",
                $"{vorher:0.00}", $"{StandardAnforderungsindex:0.00}");
        }

        System.Windows.MessageBox.Show(
            "Default requirement saved. Applies only as a preset for NEWLY created setups - existing setups and previously generated reports remain unchanged.",
            "Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    // ---- Datenspeicher ---------------------------------------------------------

    private void GemeinsamenDatenordnerWaehlen()
    {
        // Two checks run before anything is assigned: folders in or above a productive data area
        // are refused, and so are folders that already are a product data root. Only a folder that
        // passes both becomes GemeinsamerDatenordner and is tested at once; nothing is saved here.
        var dialog = new OpenFolderDialog { Title = "Select shared data folder (network share)" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (DataPaths.IsProductiveLocation(dialog.FolderName))
        {
            System.Windows.MessageBox.Show(
                "This folder is located in a productive QM-Toolbox data area (or above it) and is not accepted as a shared data folder.",
                "Not allowed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (DataRoot.IsProductDataRoot(dialog.FolderName, out _))
        {
            ZeigeDatenstammAlsBasisordnerAbgelehnt(dialog.FolderName);
            return;
        }

        GemeinsamerDatenordner = dialog.FolderName;
        // Runs the same checks and test as the test button, so the status line reflects the chosen
        // folder immediately.
        VerbindungTesten();
    }

    /// <summary>
    /// Ein bereits vorhandener Produkt-Datenstamm wird nicht als gemeinsamer Datenordner
    /// akzeptiert; die Meldung des Verbindungstests wird angezeigt.
    /// </summary>
    private void ZeigeDatenstammAlsBasisordnerAbgelehnt(string ordner)
    {
        // Test runs here only so its explanatory message can be reused; its success flag is
        // ignored.
        var meldung = CoreMessages.TranslateText(_datenspeicherService.Test(ordner).Item2);
        DatenspeicherStatusText = $"ERROR: {meldung}";
        System.Windows.MessageBox.Show(meldung, "Wrong folder selected",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }

    /// <summary>
    /// Klare Meldung bei Testmodus-Verstoß: der gewählte Ordner liegt nicht im Testdatenstamm.
    /// </summary>
    private static string TestModusZielFehler(string ordner) =>
        $"TEST MODE: The folder\n{ordner}\nis outside the test data root\n{DataPaths.TestRoot}\nand will not be used. Please select a folder inside the test data root (e.g. {DataPaths.TestBackupFolder}).";

    /// <summary>
    /// Works on the typed or chosen folder, and a product data root is refused before the service
    /// test runs. Nothing is persisted; the result only reaches DatenspeicherStatusText.
    /// </summary>
    private void VerbindungTesten()
    {
        if (DataRoot.IsProductDataRoot(GemeinsamerDatenordner, out _))
        {
            ZeigeDatenstammAlsBasisordnerAbgelehnt(GemeinsamerDatenordner);
            return;
        }

        var (ok, meldung) = _datenspeicherService.Test(GemeinsamerDatenordner);
        var uebersetzt = CoreMessages.TranslateText(meldung);
        // A failure gets the "ERROR: " prefix, while a success shows the translated message on its
        // own.
        DatenspeicherStatusText = ok ? uebersetzt : $"ERROR: {uebersetzt}";
    }

    /// <summary>
    /// The productive-location check applies only when shared mode is selected. In local mode the
    /// folder text is still stored with the setting, so the path is kept in the saved settings.
    /// </summary>
    private void DatenspeicherSpeichern()
    {
        if (DatenspeicherGemeinsam && DataPaths.IsProductiveLocation(GemeinsamerDatenordner))
        {
            DatenspeicherStatusText = "NOT saved: the folder is located in a productive QM-Toolbox data area.";
            return;
        }

        // The previous setting is read before saving so that the audit line can show both the old
        // and the new value.
        var vorher = _datenspeicherService.Load();
        var neu = new DataStorageSettings
        {
            Mode = DatenspeicherGemeinsam ? DataStorageMode.Gemeinsam : DataStorageMode.Lokal,
            SharedFolder = GemeinsamerDatenordner
        };
        try
        {
            // If saving throws, the method returns before logging, so the audit log records only
            // settings that were stored.
            _datenspeicherService.Save(neu);
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            DatenspeicherStatusText = $"NOT saved: {CoreMessages.Describe(ex)}";
            System.Windows.MessageBox.Show($"The setting was not saved:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // Mode and folder are joined and then trimmed, so a local setting with an empty folder
        // logs just the mode name, for example "Lokal".
        Protokolliere("Data Storage", "Operating Mode",
            $"{vorher.Mode} {vorher.SharedFolder}".Trim(),
            $"{neu.Mode} {neu.SharedFolder}".Trim());

        // A restart is requested because this instance's paths, repositories and counter flags
        // were fixed at construction.
        DatenspeicherStatusText = "Saved. Please close and restart QM-Toolbox so that all areas use the new data storage.";
        System.Windows.MessageBox.Show(
            "Setting saved.\n\nPlease close and restart QM-Toolbox. Existing local data was not moved or deleted (to take it over, see the button 'Copy local data to the shared folder').",
            "Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Shows the last assigned local number and the next one; for example, a last number of 125
    /// displays "next report receives number 126". In shared sessions the local counter is not read
    /// at all. Read errors become status text instead of an exception.
    /// </summary>
    private void AktualisiereLokalerZaehlerAnzeige()
    {
        if (!LokalerZaehlerBearbeitbar)
        {
            LokalerZaehlerAktuellText =
                "Shared data folder is set: the central report number counter in the shared data folder applies. The local counter is not used and cannot be changed here.";
            return;
        }

        try
        {
            var letzte = ReportNumberProvider.Local.PeekLast();
            LokalerZaehlerAktuellText =
                $"Current status (local counter): last number assigned {letzte}. The next report receives number {letzte + 1}.";
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            LokalerZaehlerAktuellText = $"Current status not available: {CoreMessages.Describe(ex)}";
        }
    }

    /// <summary>
    /// Sequence: refuse in shared sessions, parse the entry, pre-read the current value, reject
    /// lower or equal values, ask for confirmation, then call RaiseTo, which checks again. Example:
    /// current 125 and entry 130 give a confirmation naming 131 as the next number; on Raised the
    /// log shows 125 to 130. An entry of 125 stops at "No change", and 120 is rejected.
    /// </summary>
    private void LokalerZaehlerSetzen()
    {
        if (_sitzungGemeinsam)
        {
            LokalerZaehlerStatusText = "NOT changed: the shared data folder is set. The central report number counter applies.";
            return;
        }

        if (!LocalReportCounter.TryParseInput(LokalerZaehlerEingabe, out var neuerWert, out var parseFehler))
        {
            // The null-forgiving operator assumes that TryParseInput supplies an error text
            // whenever it returns false.
            LokalerZaehlerStatusText = $"NOT changed: {CoreMessages.TranslateText(parseFehler!)}";
            return;
        }

        // Vorab-Diagnose liefert den aktuellen Stand für Bestätigung und Protokoll; das
        // anschließende Anheben prüft die Regeln erneut.
        long vorher;
        try
        {
            // A failed pre-read stops the method before the confirmation, so no raise is attempted
            // without a known current value.
            vorher = ReportNumberProvider.Local.PeekLast();
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            LokalerZaehlerStatusText = $"NOT changed: {CoreMessages.Describe(ex)} The existing counter was not replaced.";
            return;
        }

        if (neuerWert < vorher)
        {
            LokalerZaehlerStatusText = $"NOT changed: the entered value {neuerWert} is below the current status {vorher}. The counter can only be raised, not reduced.";
            return;
        }

        if (neuerWert == vorher)
        {
            LokalerZaehlerStatusText = $"No change: the counter is already at {vorher}. The next report receives number {vorher + 1}.";
            return;
        }

        var antwort = EnglishYesNoDialog.Show(
            $"The local report number counter (Windows user “{AktuellerWindowsBenutzer}”) will be raised from {vorher} to {neuerWert}.\n\n" +
            $"• The next report receives number {neuerWert + 1}.\n" +
            "• The counter cannot be reduced afterwards.\n" +
            "• Reports that were already created are not changed.\n\n" +
            "Continue?",
            "Raise report number",
            System.Windows.MessageBoxImage.Question);
        if (antwort != System.Windows.MessageBoxResult.Yes)
        {
            LokalerZaehlerStatusText = "Cancelled: the counter was not changed.";
            return;
        }

        try
        {
            // The counter can change between the pre-read and this call, so the outcome can differ
            // from the checks above. For example, with a pre-read of 125, an entry of 130 and the
            // counter raised to 140 in the meantime, the result is TooLow and nothing is
            // written.
            var ergebnis = ReportNumberProvider.Local.RaiseTo(neuerWert);
            switch (ergebnis.Outcome)
            {
                case CounterRaiseOutcome.Raised:
                    // The old value logged is the pre-read value and the new value is the entry,
                    // while the status text uses the value RaiseTo returned.
                    Protokolliere("Report Numbers", "Local counter (last number assigned)", vorher.ToString(), neuerWert.ToString());
                    LokalerZaehlerStatusText = $"Saved: the local counter is now at {ergebnis.Current}. The next report receives number {ergebnis.Current + 1}.";
                    LokalerZaehlerEingabe = "";
                    break;
                case CounterRaiseOutcome.Unchanged:
                    LokalerZaehlerStatusText = $"No change: the counter is already at {ergebnis.Current}.";
                    break;
                case CounterRaiseOutcome.TooLow:
                    LokalerZaehlerStatusText = $"NOT changed: the current status is now {ergebnis.Current} and therefore higher than the entered value {neuerWert}.";
                    break;
                // Any other outcome leaves both the counter and the entry field unchanged.
                default:
                    LokalerZaehlerStatusText = "NOT changed: the value is invalid or not supported.";
                    break;
            }
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            LokalerZaehlerStatusText = $"NOT changed: {CoreMessages.Describe(ex)}";
        }

        // Runs after every path that reached RaiseTo, including exceptions, so the displayed
        // counter state is read again from storage.
        AktualisiereLokalerZaehlerAnzeige();
    }

    /// <summary>
    /// Copies local library data into the shared folder through MigrateLocalToShared, which
    /// receives the backup target and a counter minimum. A backup target is required first. The
    /// minimum is 0 when the field is blank, otherwise a non-negative whole number; the larger of
    /// that and the local last number is then used.
    /// </summary>
    private void LokaleDatenUebernehmen()
    {
        if (string.IsNullOrWhiteSpace(SicherungsZielpfad))
        {
            System.Windows.MessageBox.Show(
                "Please first select the backup target folder in tab 1. A backup of the local data is written there before the data is taken over.",
                "Data takeover", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        long counterMindestwert = 0;
        if (!string.IsNullOrWhiteSpace(BerichtszaehlerMindestwert))
        {
            // Surrounding spaces are trimmed. Entries such as "-3" or "12.5" are rejected before
            // any data is read.
            if (!long.TryParse(BerichtszaehlerMindestwert.Trim(), out counterMindestwert) || counterMindestwert < 0)
            {
                System.Windows.MessageBox.Show("The report number counter must be a whole number (0 or greater).",
                    "Data takeover", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
        }

        // Beim Übernehmen gewinnt der höhere Wert aus Eingabe und lokalem Zähler. Ist der lokale
        // Zähler nicht lesbar, genügt ein eingegebener Mindestwert.
        try
        {
            // Example: entry 200 with a local counter of 57 gives 200, a blank entry with 57 gives
            // 57, and a blank entry with an unreadable counter keeps 0 and stops in the catch
            // below.
            counterMindestwert = Math.Max(counterMindestwert, ReportNumberProvider.GetLastLocal());
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            // A parsed entry of 0 also counts as missing here, so at least 1 must be entered when
            // the local counter cannot be read.
            if (counterMindestwert <= 0)
            {
                System.Windows.MessageBox.Show(
                    $"The takeover was not carried out:\n{CoreMessages.Describe(ex)}\n\nPlease enter the highest report number assigned so far in the field 'Set report number counter to at least' and try again. No local data was changed.",
                    "Data takeover", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
        }

        var antwort = EnglishYesNoDialog.Show(
            "The local data of this PC (setup and series library incl. drawings and documents) will be COPIED to the shared data folder.\n\n" +
            "• A backup of the local data is created first.\n" +
            "• Part numbers that already exist there are NOT overwritten (they are listed in the report).\n" +
            "• Local data is neither changed nor deleted.\n" +
            $"• The central report number counter is set to at least {counterMindestwert}.\n\n" +
            "Continue?",
            "Take over local data",
            System.Windows.MessageBoxImage.Question);
        if (antwort != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Collisions and per-item errors come back in the report instead of as exceptions;
            // only whole-operation failures reach the catch below.
            var bericht = _datenspeicherService.MigrateLocalToShared(SicherungsZielpfad, counterMindestwert);
            // Only the counts of taken-over items, collisions and errors are logged, not their
            // names.
            Protokolliere("Data Storage", "Local data taken over", null,
                $"{bericht.Uebernommen.Count} taken over, {bericht.Kollisionen.Count} collisions, {bericht.Fehler.Count} errors");
            var berichtText = CoreMessages.DescribeMigration(bericht);
            DatenspeicherStatusText = berichtText;
            // Reloads the combined library list after the copy so that the repositories' current
            // content is shown.
            LadeBibliothekseintraege();
            System.Windows.MessageBox.Show(berichtText, "Takeover completed",
                System.Windows.MessageBoxButton.OK,
                bericht.Erfolgreich ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            DatenspeicherStatusText = $"Takeover NOT carried out: {CoreMessages.Describe(ex)}";
            System.Windows.MessageBox.Show(
                $"The takeover was not carried out:\n{CoreMessages.Describe(ex)}\n\nNo local data was changed.",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    // ---- Lizenz & Programm -----------------------------------------------------

    private string BuildLizenzInfoText()
    {
        // Without a payload only the status and installation ID are shown. Otherwise the licensee,
        // product, edition, license type and the validity date in yyyy-MM-dd format are added.
        var lizenzen = App.License;
        var payload = lizenzen.CurrentPayload;
        if (payload is null)
        {
            return $"Status: {lizenzen.Status}\nInstallation ID: {lizenzen.InstallationId}";
        }

        return $"Status: {lizenzen.Status}\n" +
               $"Licensee: {payload.Licensee}\n" +
               $"Product/Edition: {payload.Product} / {payload.Edition}\n" +
               $"License type: {payload.LicenseType}\n" +
               $"Valid until: {payload.ValidThroughDate:yyyy-MM-dd}\n" +
               $"Installation ID: {lizenzen.InstallationId}";
    }

    private static string BuildSoftwareInfoText()
    {
        // The version comes from the executing assembly's name and the path from the application
        // base directory.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var installationsPfad = AppContext.BaseDirectory;
        return $"Version: {version}\n" +
               $"Installation path: {installationsPfad}";
    }

    // ---- Einstellungsbibliothek (CpCpk-Bibliothek + Serienbibliothek) ----------

    private void LadeBibliothekseintraege()
    {
        // Merges both repositories into one list sorted newest first. If either listing throws
        // DataStorageException, the visible list is emptied and the message goes to
        // DatenspeicherStatusText; other exception types are not caught here.
        var zusammengefasst = new List<AdminSetupEintrag>();

        IReadOnlyList<CpCpkSetupSummary> cpCpk;
        IReadOnlyList<SeriesSetupSummary> serien;
        try
        {
            cpCpk = _setupRepository.ListAll();
            serien = _seriesRepository.ListAll();
        }
        catch (DataStorageException ex)
        {
            Bibliothekseintraege.Clear();
            DatenspeicherStatusText = $"Library cannot be read: {CoreMessages.Describe(ex)}";
            return;
        }

        // Each entry's delete command captures that entry's mode, part number and label, so every
        // row deletes its own setup.
        foreach (var setup in cpCpk)
        {
            var modus = setup.Werkzeugmodus;
            var teilenummer = setup.Teilenummer;
            // Any mode other than Einzelmerkmal is labelled as multi-cavity tooling.
            var quelle = modus == CpCpkWerkzeugModus.Einzelmerkmal
                ? "Cp/Cpk - Single Characteristic"
                : "Cp/Cpk - Multi-Cavity Tooling";
            zusammengefasst.Add(new AdminSetupEintrag
            {
                Teilenummer = teilenummer,
                Bauteil = setup.Bauteil,
                Quelle = quelle,
                Datum = setup.GespeichertAm,
                LoeschenCommand = new RelayCommand(() => CpCpkSetupLoeschen(modus, teilenummer, quelle))
            });
        }

        foreach (var serie in serien)
        {
            var teilenummer = serie.Teilenummer;
            // Series entries carry their creation date and Cp/Cpk entries their saved date; both
            // go into Datum and are sorted together.
            zusammengefasst.Add(new AdminSetupEintrag
            {
                Teilenummer = teilenummer,
                Bauteil = serie.Bauteil,
                Quelle = "Production Monitoring",
                Datum = serie.ErstelltAm,
                LoeschenCommand = new RelayCommand(() => SeriesSetupLoeschen(teilenummer))
            });
        }

        // The collection is cleared only after all entries have been built, so it is never shown
        // partly filled from this pass.
        Bibliothekseintraege.Clear();
        foreach (var eintrag in zusammengefasst.OrderByDescending(e => e.Datum))
        {
            Bibliothekseintraege.Add(eintrag);
        }
    }

    /// <summary>
    /// After confirmation the setup is deleted by mode and part number. On failure nothing is
    /// logged or reloaded. On success the log records "part (source)" as the old value, then the
    /// list and the counts are rebuilt.
    /// </summary>
    private void CpCpkSetupLoeschen(CpCpkWerkzeugModus modus, string teilenummer, string quelle)
    {
        var antwort = EnglishYesNoDialog.Show(
            $"Permanently delete setup '{teilenummer}' ({quelle}) including its stored drawing?\n\n" +
            "This cannot be undone.",
            "Delete Setup",
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Yes);
        if (antwort != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _setupRepository.Delete(modus, teilenummer);
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(
                $"The setup could not be deleted:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        Protokolliere("Setup Library", "Setup Deleted", teilenummer + " (" + quelle + ")", null);
        LadeBibliothekseintraege();
        DatenbankInfoText = BuildDatenbankInfoText();
    }

    /// <summary>
    /// Follows the same pattern as CpCpkSetupLoeschen, but keyed by part number only.
    /// </summary>
    private void SeriesSetupLoeschen(string teilenummer)
    {
        var antwort = EnglishYesNoDialog.Show(
            "Permanently delete series '" + teilenummer + "' including all measurement values, correction log, drawing, and documents?\n\n" +
            "This cannot be undone.",
            "Delete Series",
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Yes);
        if (antwort != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            _seriesRepository.Delete(teilenummer);
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(
                $"The series could not be deleted:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        Protokolliere("Setup Library", "Series Deleted", teilenummer, null);
        LadeBibliothekseintraege();
        DatenbankInfoText = BuildDatenbankInfoText();
    }

    // ---- MSA-Archiv --------------------------------------------------------------

    private void LadeMsaArchivEintraege()
    {
        // Clears the list first, so an unconfigured or unreachable folder shows an empty list
        // together with an explanatory status.
        MsaArchivEintraege.Clear();

        if (string.IsNullOrWhiteSpace(MsaArchivOrdner))
        {
            MsaArchivStatusText = "No MSA archive folder configured (see tab 1).";
            return;
        }

        // A new repository is created for the current folder on each reload and kept in the field,
        // so delete commands from this listing use the same instance.
        _msaArchivRepository = MsaArchivRepository.ForDirectory(MsaArchivOrdner);
        if (!_msaArchivRepository.IstErreichbar)
        {
            MsaArchivStatusText = $"MSA archive folder not reachable: {MsaArchivOrdner}";
            return;
        }

        // Runs with the current search text, which is also used when deletions trigger a reload.
        var treffer = _msaArchivRepository.Suche(MsaArchivSuchtext);
        foreach (var eintrag in treffer)
        {
            var pfad = eintrag.Dateipfad;
            MsaArchivEintraege.Add(new AdminMsaArchivEintrag
            {
                Dateiname = eintrag.Dateiname,
                Dateipfad = pfad,
                GeaendertAm = eintrag.GeaendertAm,
                LoeschenCommand = new RelayCommand(() => MsaArchivDateiLoeschen(pfad))
            });
        }

        // The status shows the hit count, for example "3 file(s).", or "No matches." when nothing
        // matches.
        MsaArchivStatusText = treffer.Count == 0
            ? "No matches."
            : $"{treffer.Count} file(s).";
    }

    /// <summary>
    /// Deletes one archive file after confirmation. Only the file name is logged, and the list is
    /// reloaded afterwards with the current search text.
    /// </summary>
    private void MsaArchivDateiLoeschen(string dateipfad)
    {
        var dateiname = Path.GetFileName(dateipfad);
        var antwort = EnglishYesNoDialog.Show(
            $"Permanently delete file '{dateiname}' from the MSA archive?\n\n" +
            "This cannot be undone.",
            "Delete File",
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.Yes);
        if (antwort != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // A null repository and a false result from Loeschen are both treated as failure.
        var ok = _msaArchivRepository?.Loeschen(dateipfad) == true;
        if (!ok)
        {
            System.Windows.MessageBox.Show(
                $"File '{dateiname}' could not be deleted.",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        Protokolliere("MSA Archive", "File Deleted", dateiname, null);
        LadeMsaArchivEintraege();
    }

    // ---- Hilfsmethoden -----------------------------------------------------------

    private string BuildDatenbankInfoText()
    {
        // Setups are counted through the repository and series by counting folders. SafeCount
        // turns the listed errors into 0, so a displayed 0 can also mean the location could not be
        // read.
        var setupAnzahl = SafeCount(() => _setupRepository.ListAll().Count);
        var serienAnzahl = SafeCount(() => CountSeriesFolders());

        return $"Setup library: {setupAnzahl} part(s)\n" +
               $"Series library: {serienAnzahl} part number(s)\n" +
               $"Location: {SetupBibliothekPfad}\n          {SerienBibliothekPfad}";
    }

    /// <summary>
    /// Counts only immediate subdirectories and skips names that begin with '_' or '.'; for
    /// example, "_old" and ".hidden" are not counted. A missing library folder gives 0.
    /// </summary>
    private int CountSeriesFolders()
    {
        if (!Directory.Exists(SerienBibliothekPfad))
        {
            return 0;
        }

        return Directory.GetDirectories(SerienBibliothekPfad)
            .Count(d => !Path.GetFileName(d).StartsWith('_') && !Path.GetFileName(d).StartsWith('.'));
    }

    /// <summary>
    /// Catches only IOException, UnauthorizedAccessException and DataStorageException and returns 0
    /// for them; any other exception still propagates to the caller.
    /// </summary>
    private static int SafeCount(Func<int> zaehlen)
    {
        try
        {
            return zaehlen();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
        {
            return 0;
        }
    }
}
