/*
 * Backs the administrator menu: the constructor loads the stored admin settings, the data-storage
 * setting, the local report counter and the library and MSA archive listings, then exposes
 * bindable properties and RelayCommands whose handlers show dialogs, call the repositories and
 * services, and record effective changes through Protokolliere in the audit log. Settings are
 * written by copying _gespeicherteEinstellungen with a `with` expression, saving the copy and then
 * replacing the field, so parts a handler does not edit keep their persisted values. Listings are
 * rebuilt from scratch after deletions or filter changes. Data-storage mode changes only take
 * effect after a restart, and the session mode captured at construction decides whether the local
 * counter may be edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.Core.DataStorage;
using MsaTool.App.Reports;
using MsaTool.Core.Administration;
using MsaTool.Core.SetupLibrary;
using MsaTool.Core.SeriesCapability;
using MessageBox = System.Windows.MessageBox;

namespace MsaTool.App.ViewModels;

/// <summary>Administrator-Menue: Einstellungen und Sicherung/Wiederherstellung.</summary>
public sealed class AdminViewModel : ObservableObject
{
    /// <summary>
    /// Read anew at each use, so audit entries, the counter explanation and the counter prompt name
    /// the Windows account running the process.
    /// </summary>
    private static string AktuellerWindowsBenutzer => System.Environment.UserName;

    /// <summary>
    /// Appends one audit entry stamped with the current UTC time and user. Callers pass null for
    /// alterWert when an action has no previous value, such as a backup created, and null for
    /// neuerWert when something was deleted.
    /// </summary>
    private void Protokolliere(string bereich, string feld, string? alterWert, string? neuerWert)
    {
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

    // Stammordner „QM-Toolbox“
    private const string ProductFolderName = "QM-Toolbox";

    private readonly AdminSettingsRepository _settingsRepository;
    private readonly AdminBackupService _backupService;
    private readonly AdminAuditLog _auditLog;
    private readonly CpCpkSetupRepository _setupRepository;
    private readonly SeriesRepository _seriesRepository;
    /// <summary>
    /// Not readonly: LadeMsaArchivEintraege replaces it whenever a folder is set, so
    /// MsaArchivDateiLoeschen deletes through the repository of the folder listed last. It stays
    /// null while no archive folder has been set, which the delete path handles with a
    /// null-conditional call.
    /// </summary>
    private MsaArchivRepository _msaArchivRepository;
    private string _logoDateipfad = "";
    private bool _datenspeicherGemeinsam;
    /// <summary>
    /// Captured once from DataRoot.IsShared in the constructor. Unlike DatenspeicherGemeinsam, it
    /// reflects the mode actually active in this session, not the setting being edited, and
    /// LokalerZaehlerSetzen depends on that difference.
    /// </summary>
    private readonly bool _sitzungGemeinsam;
    /// <summary>
    /// Last settings object read from or written to the repository. Each save derives the new
    /// record from this copy and then replaces it, and old values for the audit log come from here
    /// rather than from bound properties that may hold unsaved edits.
    /// </summary>
    private AdminSettings _gespeicherteEinstellungen;

    // die tatsächlichen Pfade zeigen, damit fehlende Testdaten auffindbar sind
    public string SetupBibliothekPfad { get; }
    public string SerienBibliothekPfad { get; }

    /// <summary>
    /// Assigning this property neither saves it nor re-evaluates the backup and restore commands;
    /// SicherungsZielpfadWaehlen does both after setting it.
    /// </summary>
    public string SicherungsZielpfad { get => _sicherungsZielpfad; set => SetField(ref _sicherungsZielpfad, value); }
    public string MsaArchivOrdner { get => _msaArchivOrdner; set => SetField(ref _msaArchivOrdner, value); }
    public string SicherungsStatusText { get => _sicherungsStatusText; set => SetField(ref _sicherungsStatusText, value); }

    public string Firmenname { get => _firmenname; set => SetField(ref _firmenname, value); }
    public string Adresse { get => _adresse; set => SetField(ref _adresse, value); }
    public string LogoDateipfad { get => _logoDateipfad; set => SetField(ref _logoDateipfad, value); }

    /// <summary>
    /// The 1.33 from the field initializer is overwritten by the stored value in the constructor;
    /// it only remains if the stored profile holds it.
    /// </summary>
    public double StandardAnforderungsindex { get => _standardAnforderungsindex; set => SetField(ref _standardAnforderungsindex, value); }

    public string LizenzInfoText { get; private set; } = "";
    public string SoftwareInfoText { get; }
    public string DatenbankInfoText { get => _datenbankInfoText; set => SetField(ref _datenbankInfoText, value); }
    public ObservableCollection<AdminSetupEintrag> Bibliothekseintraege { get; } = new();

    public ObservableCollection<AdminMsaArchivEintrag> MsaArchivEintraege { get; } = new();
    /// <summary>
    /// Only when SetField reports a real change is the archive search rerun, so the list follows
    /// each new text while assigning an identical text does nothing.
    /// </summary>
    public string MsaArchivSuchtext { get => _msaArchivSuchtext; set { if (SetField(ref _msaArchivSuchtext, value)) LadeMsaArchivEintraege(); } }
    public string MsaArchivStatusText { get => _msaArchivStatusText; set => SetField(ref _msaArchivStatusText, value); }

    // Datenspeicher
    public string AktiverDatenspeicherText { get; }
    public bool DatenspeicherGemeinsam
    {
        get => _datenspeicherGemeinsam;
        // DatenspeicherLokal is computed from the same field, so its change notification has to be
        // raised here explicitly.
        set { if (SetField(ref _datenspeicherGemeinsam, value)) OnPropertyChanged(nameof(DatenspeicherLokal)); }
    }
    public bool DatenspeicherLokal
    {
        get => !_datenspeicherGemeinsam;
        // Only true has an effect: it clears the shared flag. Setting false is ignored, so shared
        // mode is switched on only through DatenspeicherGemeinsam.
        set { if (value) DatenspeicherGemeinsam = false; }
    }
    public string GemeinsamerDatenordner { get => _gemeinsamerDatenordner; set => SetField(ref _gemeinsamerDatenordner, value); }
    /// <summary>
    /// Kept as raw text; LokaleDatenUebernehmen parses it, treating empty or whitespace input as 0
    /// and rejecting non-integers and negatives.
    /// </summary>
    public string BerichtszaehlerMindestwert { get => _berichtszaehlerMindestwert; set => SetField(ref _berichtszaehlerMindestwert, value); }
    public string DatenspeicherStatusText { get => _datenspeicherStatusText; set => SetField(ref _datenspeicherStatusText, value); }

    /// <summary>
    /// The example in the text follows the rule used in AktualisiereLokalerZaehlerAnzeige: a stored
    /// last number of 125 yields 126 for the next report.
    /// </summary>
    public string LokalerZaehlerErklaerung =>
        "Gilt nur im lokalen Betrieb und nur für den lokalen Berichtsnummern-Zähler des angemeldeten Windows-Benutzers „"
        + AktuellerWindowsBenutzer + "“ auf diesem Rechner. "
        + "Eingabe 125 bedeutet: Der nächste Bericht erhält die Nummer 126. Der Zähler kann "
        + "nur angehoben werden: eine gleiche Eingabe ändert nichts, niedrigere oder ungültige "
        + "Werte werden abgewiesen. Bereits erzeugte Berichte werden nicht verändert oder "
        + "umnummeriert. Bei eingestelltem gemeinsamem Datenordner gilt stattdessen der zentrale Zähler.";
    /// <summary>
    /// Derived from the session's data root, so it stays false for the lifetime of this view model
    /// whenever the session runs on a shared folder, even if the edited mode is switched to local.
    /// </summary>
    public bool LokalerZaehlerBearbeitbar { get; }
    public string LokalerZaehlerAktuellText { get => _lokalerZaehlerAktuellText; set => SetField(ref _lokalerZaehlerAktuellText, value); }
    public string LokalerZaehlerEingabe { get => _lokalerZaehlerEingabe; set => SetField(ref _lokalerZaehlerEingabe, value); }
    public string LokalerZaehlerStatusText { get => _lokalerZaehlerStatusText; set => SetField(ref _lokalerZaehlerStatusText, value); }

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
    /// Initialized before the constructor body runs, which depends on it to load the data-storage
    /// setting.
    /// </summary>
    private readonly DataStorageAdminService _datenspeicherService = new(ProductFolderName);
    private string _sicherungsZielpfad = "";
    private string _msaArchivOrdner = "";
    private string _sicherungsStatusText = "";

    private string _firmenname = "";
    private string _adresse = "";
    private double _standardAnforderungsindex = 1.33;
    private string _datenbankInfoText = "";
    private string _msaArchivSuchtext = "";
    private string _msaArchivStatusText = "";
    private string _gemeinsamerDatenordner = "";
    private string _berichtszaehlerMindestwert = "";
    private string _datenspeicherStatusText = "";
    private string _lokalerZaehlerAktuellText = "";
    private string _lokalerZaehlerEingabe = "";
    private string _lokalerZaehlerStatusText = "";

    /// <summary>
    /// Builds the warning shown when a picked folder lies outside the allowed test-data tree; the
    /// text names DataPaths.TestRoot and suggests DataPaths.TestBackupFolder as a target.
    /// </summary>
    private static string TestModusZielFehler(string ordner) =>
        $"TESTMODUS: Der Ordner\n{ordner}\nliegt ausserhalb des Testdatenstamms\n" +
        $"{DataPaths.TestRoot}\nund wird nicht verwendet. Bitte einen Ordner innerhalb des " +
        $"Testdatenstamms waehlen (z. B. {DataPaths.TestBackupFolder}).";

    public AdminViewModel()
    {
        // All repositories and services are created for the same product folder name, so they
        // resolve their paths against the same product data.
        _settingsRepository = AdminSettingsRepository.ForProduct(ProductFolderName);
        _backupService = AdminBackupService.ForProduct(ProductFolderName);
        _auditLog = AdminAuditLog.ForProduct(ProductFolderName);
        _setupRepository = CpCpkSetupRepository.ForProduct(ProductFolderName);
        _seriesRepository = SeriesRepository.ForProduct(ProductFolderName);
        // Resolved once. The library paths and the active-store text describe this session's data
        // root, and a later mode change is not reflected until the application is restarted.
        var dataRoot = MsaTool.Core.DataStorage.DataRoot.ForProduct(ProductFolderName);
        SetupBibliothekPfad = dataRoot.SetupLibraryDirectory;
        SerienBibliothekPfad = dataRoot.SeriesLibraryDirectory;

        AktiverDatenspeicherText = dataRoot.IsShared
            ? "In dieser Sitzung aktiv: GEMEINSAMER Datenordner\n" + dataRoot.ProductRoot
            : "In dieser Sitzung aktiv: LOKALER Datenspeicher\n" + dataRoot.ProductRoot;
        // The stored setting can differ from dataRoot.IsShared when a change was saved but the
        // application has not been restarted. The edit controls show the stored setting, while
        // AktiverDatenspeicherText shows the active one.
        var datenspeicher = _datenspeicherService.Load();
        DatenspeicherGemeinsam = datenspeicher.Mode == DataStorageMode.Gemeinsam;
        GemeinsamerDatenordner = datenspeicher.SharedFolder;
        GemeinsamenDatenordnerWaehlenCommand = new RelayCommand(GemeinsamenDatenordnerWaehlen);
        VerbindungTestenCommand = new RelayCommand(VerbindungTesten);
        DatenspeicherSpeichernCommand = new RelayCommand(DatenspeicherSpeichern);
        LokaleDatenUebernehmenCommand = new RelayCommand(LokaleDatenUebernehmen);
        _sitzungGemeinsam = dataRoot.IsShared;
        LokalerZaehlerBearbeitbar = !dataRoot.IsShared;
        LokalerZaehlerSetzenCommand = new RelayCommand(LokalerZaehlerSetzen);
        // Called after LokalerZaehlerBearbeitbar is assigned because the method branches on it; in
        // a shared session it only writes the explanatory text and does not read the local
        // counter.
        AktualisiereLokalerZaehlerAnzeige();

        // _gespeicherteEinstellungen must be set before any command handler runs, since every
        // settings save builds on it.
        var settings = _settingsRepository.Load();
        _gespeicherteEinstellungen = settings;

        Firmenname = settings.CompanyProfile.Firmenname;
        Adresse = settings.CompanyProfile.Adresse;
        LogoDateipfad = settings.CompanyProfile.LogoDateipfad;
        StandardAnforderungsindex = settings.DefaultRequirements.StandardAnforderungsindex;
        // Null paths from the stored settings become empty strings, so the CanExecute checks and
        // the IsNullOrWhiteSpace tests never see null.
        SicherungsZielpfad = settings.SicherungsZielpfad ?? "";
        MsaArchivOrdner = settings.MsaArchivOrdner ?? "";

        SicherungsZielpfadWaehlenCommand = new RelayCommand(SicherungsZielpfadWaehlen);
        MsaArchivOrdnerWaehlenCommand = new RelayCommand(MsaArchivOrdnerWaehlen);
        // Both commands stay disabled while no backup target is set; RestoreBackup also receives
        // this folder alongside the chosen archive.
        SicherungErstellenCommand = new RelayCommand(SicherungErstellen, () => !string.IsNullOrWhiteSpace(SicherungsZielpfad));
        WiederherstellenCommand = new RelayCommand(Wiederherstellen, () => !string.IsNullOrWhiteSpace(SicherungsZielpfad));
        UnternehmensdatenSpeichernCommand = new RelayCommand(UnternehmensdatenSpeichern);
        LogoAuswaehlenCommand = new RelayCommand(LogoAuswaehlen);
        StandardanforderungSpeichernCommand = new RelayCommand(StandardanforderungSpeichern);

        // The info texts and lists are built last, after the settings-derived properties are
        // populated: LadeMsaArchivEintraege needs MsaArchivOrdner, and BuildDatenbankInfoText
        // needs the library paths.
        LizenzInfoText = BuildLizenzInfoText();
        SoftwareInfoText = BuildSoftwareInfoText();
        DatenbankInfoText = BuildDatenbankInfoText();
        LadeBibliothekseintraege();
        LadeMsaArchivEintraege();
    }

    private void SicherungsZielpfadWaehlen()
    {
        var dialog = new OpenFolderDialog { Title = "Sicherungs-Zielordner wählen" };
        // A cancelled dialog returns false and a closed one may return null; both leave the
        // current path unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Picks rejected by DataPaths.IsAllowedUserTarget get the test-mode warning and keep the
        // old path and saved settings.
        if (!DataPaths.IsAllowedUserTarget(dialog.FolderName))
        {
            MessageBox.Show(TestModusZielFehler(dialog.FolderName), "TESTMODUS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SicherungsZielpfad = dialog.FolderName;
        // Persisted at once from the saved-settings copy. The two commands are then told to
        // re-evaluate CanExecute, because their enabled state depends on this path.
        var neu = _gespeicherteEinstellungen with { SicherungsZielpfad = SicherungsZielpfad };
        _settingsRepository.Save(neu);
        _gespeicherteEinstellungen = neu;
        SicherungErstellenCommand.RaiseCanExecuteChanged();
        WiederherstellenCommand.RaiseCanExecuteChanged();
    }

    private void MsaArchivOrdnerWaehlen()
    {
        var dialog = new OpenFolderDialog { Title = "MSA-Archivordner wählen" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        if (!DataPaths.IsAllowedUserTarget(dialog.FolderName))
        {
            MessageBox.Show(TestModusZielFehler(dialog.FolderName), "TESTMODUS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The old value is taken before assignment so the audit entry records both folders. The
        // reload afterwards lists the new folder and replaces _msaArchivRepository.
        var alterOrdner = MsaArchivOrdner;
        MsaArchivOrdner = dialog.FolderName;
        var neu = _gespeicherteEinstellungen with { MsaArchivOrdner = MsaArchivOrdner };
        _settingsRepository.Save(neu);
        _gespeicherteEinstellungen = neu;
        Protokolliere("Speicher-/Sicherungspfade", "MSA-Archivordner", alterOrdner, MsaArchivOrdner);
        LadeMsaArchivEintraege();
    }

    private void SicherungErstellen()
    {
        try
        {
            // CreateBackup returns the path of the written file. The status text and dialog show
            // the full path, while the audit entry keeps only the file name. Exception types other
            // than the three filtered ones are not caught here.
            var datei = _backupService.CreateBackup(SicherungsZielpfad, "Manuelle Sicherung über Administrator-Menü");
            SicherungsStatusText = "Sicherung erstellt: " + datei;
            Protokolliere("Sicherung und Wiederherstellung", "Sicherung erstellt", null, Path.GetFileName(datei));
            MessageBox.Show("Sicherung erfolgreich erstellt:\n" + datei, "Sicherung erstellt", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DataStorageException)
        {
            MessageBox.Show("Sicherung konnte nicht erstellt werden:\n" + e.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Wiederherstellen()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Sicherung auswählen",
            Filter = "QM-Toolbox-Sicherung (*.zip)|*.zip"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The warning about all workstations is appended only when the backup service reports that
        // the shared data folder is affected; the user must answer Yes before anything is
        // restored.
        var frage = "Die ausgewählte Sicherung wird geprüft (Herkunft, Strukturversion, Integrität, sichere Pfade) und danach der aktuelle Datenbestand ersetzt.\n\n"
            + "Der aktuelle Stand wird davor automatisch gesichert."
            + (_backupService.BetrifftGemeinsamenDatenordner
                ? "\n\nACHTUNG: Es wird der GEMEINSAME Datenordner ersetzt - das betrifft alle Arbeitsplaetze. Waehrend der Wiederherstellung koennen andere Arbeitsplaetze nicht speichern; laeuft dort gerade ein Speichervorgang, wird die Wiederherstellung abgebrochen und kann erneut gestartet werden."
                : "")
            + "\n\nFortfahren?";
        if (MessageBox.Show(frage, "Wiederherstellung bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Failed validation is reported through the result instead of an exception.
            // AutomatischeSicherungVorher is shown in both the success and the rejected branch.
            var ergebnis = _backupService.RestoreBackup(dialog.FileName, SicherungsZielpfad);
            if (ergebnis.Erfolgreich)
            {
                SicherungsStatusText = "Wiederherstellung erfolgreich (automatische Sicherung vorher: " + ergebnis.AutomatischeSicherungVorher + ").";
                Protokolliere("Sicherung und Wiederherstellung", "Wiederherstellung durchgeführt", null, Path.GetFileName(dialog.FileName));
                // A restore changes the library contents, so the summary text with the part counts
                // is rebuilt from the restored data.
                DatenbankInfoText = BuildDatenbankInfoText();
                MessageBox.Show(
                    "Wiederherstellung erfolgreich abgeschlossen.\n\nDer Stand vor der Wiederherstellung wurde automatisch gesichert unter:\n" + ergebnis.AutomatischeSicherungVorher,
                    "Wiederherstellung abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // All validation messages are joined with newlines, and the same text feeds the
                // status line, the audit entry and the dialog.
                var fehler = string.Join("\n", ergebnis.Fehlermeldungen);
                SicherungsStatusText = "Wiederherstellung ABGELEHNT: " + fehler;
                Protokolliere("Sicherung und Wiederherstellung", "Wiederherstellung abgelehnt", null, fehler);
                MessageBox.Show(
                    $"Die Sicherung wurde NICHT wiederhergestellt (Prüfung fehlgeschlagen):\n\n{fehler}\n\n" +
                    $"Der aktuelle Datenbestand wurde nicht verändert. Eine Sicherung des Standes davor liegt unter:\n{ergebnis.AutomatischeSicherungVorher}",
                    "Wiederherstellung abgelehnt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or DataStorageException)
        {
            // No audit entry is written for this exception path; only the dialog reports the
            // failure.
            MessageBox.Show(
                "Wiederherstellung fehlgeschlagen:\n" + e.Message +
                "\n\nDer Datenbestand wurde nicht veraendert bzw. - falls bereits begonnen - ist der Stand vor der Wiederherstellung in der automatischen Sicherung enthalten.",
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UnternehmensdatenSpeichern()
    {
        // The previous profile comes from the saved settings, not the bound properties, so only
        // fields that differ from the stored state produce audit entries. Saving without changes
        // writes the settings but logs nothing.
        var alt = _gespeicherteEinstellungen.CompanyProfile;
        // LogoDateipfad is taken from the bound property, which LogoAuswaehlen sets without
        // saving; the logo choice becomes persistent only through this save.
        var neuProfil = new CompanyProfile { Firmenname = Firmenname, Adresse = Adresse, LogoDateipfad = LogoDateipfad };
        var neu = _gespeicherteEinstellungen with { CompanyProfile = neuProfil };
        _settingsRepository.Save(neu);
        _gespeicherteEinstellungen = neu;
        if (alt.Firmenname != neuProfil.Firmenname)
        {
            Protokolliere("Unternehmensdaten", "Firmenname", alt.Firmenname, neuProfil.Firmenname);
        }
        if (alt.Adresse != neuProfil.Adresse)
        {
            Protokolliere("Unternehmensdaten", "Adresse", alt.Adresse, neuProfil.Adresse);
        }
        if (alt.LogoDateipfad != neuProfil.LogoDateipfad)
        {
            Protokolliere("Unternehmensdaten", "Logo-Datei", alt.LogoDateipfad, neuProfil.LogoDateipfad);
        }
        MessageBox.Show("Unternehmensdaten gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void LogoAuswaehlen()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Logo auswählen",
            Filter = "Bilddateien (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        // Only updates the bound path. Nothing is saved or logged until the company data is saved.
        if (dialog.ShowDialog() == true)
        {
            LogoDateipfad = dialog.FileName;
        }
    }

    private void StandardanforderungSpeichern()
    {
        // The old index is read from the saved settings before they are replaced, so the
        // comparison below sees the persisted value.
        var alterIndex = _gespeicherteEinstellungen.DefaultRequirements.StandardAnforderungsindex;
        var anforderungen = new DefaultRequirementsProfile { StandardAnforderungsindex = StandardAnforderungsindex };
        var neu = _gespeicherteEinstellungen with { DefaultRequirements = anforderungen };
        _settingsRepository.Save(neu);
        _gespeicherteEinstellungen = neu;
        // Any difference larger than double.Epsilon is logged, for example 1.33 to 1.67. Because
        // the values are formatted with two decimals, a change such as 1.331 to 1.334 is logged as
        // 1.33 to 1.33.
        if (Math.Abs(alterIndex - StandardAnforderungsindex) > double.Epsilon)
        {
            Protokolliere("Standardanforderungen", "Standard-Anforderungsindex", $"{alterIndex:0.00}", $"{StandardAnforderungsindex:0.00}");
        }
        MessageBox.Show(
            "Standardanforderung gespeichert. Wirkt nur als Vorbelegung für NEU angelegte Setups - bestehende Setups und bereits erzeugte Reports bleiben unverändert.",
            "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void GemeinsamenDatenordnerWaehlen()
    {
        var dialog = new OpenFolderDialog { Title = "Gemeinsamen Datenordner wählen (Netzfreigabe)" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Two checks run in order: folders in or above a productive data area are refused
        // outright, and then a folder that is itself a product data root is refused as a base
        // folder with the service's explanation.
        if (DataPaths.IsProductiveLocation(dialog.FolderName))
        {
            MessageBox.Show(
                "Dieser Ordner liegt in einem produktiven QM-Toolbox-Datenbereich (oder darueber) und wird nicht als gemeinsamer Datenordner akzeptiert.",
                "Nicht erlaubt", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MsaTool.Core.DataStorage.DataRoot.IsProductDataRoot(dialog.FolderName, out _))
        {
            ZeigeDatenstammAlsBasisordnerAbgelehnt(dialog.FolderName);
            return;
        }
        // An accepted folder is tested at once, so the status text shows reachability without a
        // further click. Nothing is saved here.
        GemeinsamerDatenordner = dialog.FolderName;
        VerbindungTesten();
    }

    private void ZeigeDatenstammAlsBasisordnerAbgelehnt(string ordner)
    {
        // Reuses the message text from the service's Test call for this folder, the second tuple
        // element. The ok flag is ignored because the folder has already been classified as a data
        // root.
        var meldung = _datenspeicherService.Test(ordner).Item2;
        DatenspeicherStatusText = "FEHLER: " + meldung;
        MessageBox.Show(meldung, "Falscher Ordner gewählt", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void VerbindungTesten()
    {
        // Same data-root check as at selection, so a GemeinsamerDatenordner set other than through
        // the dialog is caught too. Otherwise the service result is shown, prefixed with FEHLER on
        // failure.
        if (MsaTool.Core.DataStorage.DataRoot.IsProductDataRoot(GemeinsamerDatenordner, out _))
        {
            ZeigeDatenstammAlsBasisordnerAbgelehnt(GemeinsamerDatenordner);
            return;
        }
        var (ok, meldung) = _datenspeicherService.Test(GemeinsamerDatenordner);
        DatenspeicherStatusText = ok ? meldung : "FEHLER: " + meldung;
    }

    private void DatenspeicherSpeichern()
    {
        // The productive-location check applies only when shared mode is chosen; local mode is
        // saved together with whatever shared-folder text is present.
        if (DatenspeicherGemeinsam && DataPaths.IsProductiveLocation(GemeinsamerDatenordner))
        {
            DatenspeicherStatusText = "NICHT gespeichert: Der Ordner liegt in einem produktiven QM-Toolbox-Datenbereich.";
            return;
        }
        // The previous setting is loaded before saving so the audit entry can show it. If Save
        // throws, the method returns and nothing is logged.
        var alt = _datenspeicherService.Load();
        var neu = new DataStorageSettings
        {
            Mode = DatenspeicherGemeinsam ? DataStorageMode.Gemeinsam : DataStorageMode.Lokal,
            SharedFolder = GemeinsamerDatenordner
        };
        try
        {
            _datenspeicherService.Save(neu);
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            DatenspeicherStatusText = "NICHT gespeichert: " + DataStorageAdminService.Describe(e);
            MessageBox.Show("Die Einstellung wurde nicht gespeichert:\n" + DataStorageAdminService.Describe(e), "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Mode and folder are logged as one string. Trim removes the trailing space when the
        // folder is empty, so "Lokal " becomes "Lokal".
        Protokolliere("Datenspeicher", "Betriebsart", $"{alt.Mode} {alt.SharedFolder}".Trim(), $"{neu.Mode} {neu.SharedFolder}".Trim());
        // The new store only takes effect after a restart, because this view model's data root and
        // repositories were fixed in the constructor.
        DatenspeicherStatusText = "Gespeichert. Bitte QM-Toolbox beenden und neu starten, damit alle Bereiche den neuen Datenspeicher verwenden.";
        MessageBox.Show(
            "Einstellung gespeichert.\n\nBitte QM-Toolbox beenden und neu starten. Vorhandene lokale Daten wurden nicht verschoben oder gelöscht (zum Übernehmen siehe Schaltfläche 'Lokale Daten in den gemeinsamen Ordner kopieren').",
            "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void AktualisiereLokalerZaehlerAnzeige()
    {
        if (!LokalerZaehlerBearbeitbar)
        {
            LokalerZaehlerAktuellText = "Gemeinsamer Datenordner eingestellt: Es gilt der zentrale Berichtsnummern-Zähler im gemeinsamen Datenordner. Der lokale Zähler wird nicht verwendet und kann hier nicht geändert werden.";
            return;
        }
        try
        {
            // The stored value is the last issued number, and the next report gets one more: 125
            // yields 126. Read failures become status text instead of exceptions, so the
            // constructor can complete.
            var zuletzt = ReportNumberProvider.Local.PeekLast();
            LokalerZaehlerAktuellText = $"Aktueller Stand (lokaler Zähler): zuletzt vergebene Nummer {zuletzt}. Der nächste Bericht erhält die Nummer {zuletzt + 1}.";
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            LokalerZaehlerAktuellText = "Aktueller Stand nicht verfügbar: " + DataStorageAdminService.Describe(e);
        }
    }

    private void LokalerZaehlerSetzen()
    {
        // Uses the session mode rather than the edited DatenspeicherGemeinsam, because the local
        // counter is not used while the running session works on the shared folder.
        if (_sitzungGemeinsam)
        {
            LokalerZaehlerStatusText = "NICHT geändert: Der gemeinsame Datenordner ist eingestellt. Es gilt der zentrale Berichtsnummern-Zähler.";
            return;
        }
        // Parsing and the message for invalid input come from LocalReportCounter.TryParseInput.
        // With invalid input the counter is not read at all.
        if (!LocalReportCounter.TryParseInput(LokalerZaehlerEingabe, out long neuerWert, out string fehler))
        {
            LokalerZaehlerStatusText = "NICHT geändert: " + fehler;
            return;
        }
        // The current value is read before the prompt so the dialog can show both numbers. If it
        // cannot be read, the method stops without writing anything.
        long aktuell;
        try
        {
            aktuell = ReportNumberProvider.Local.PeekLast();
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            LokalerZaehlerStatusText = "NICHT geändert: " + DataStorageAdminService.Describe(e) + " Der vorhandene Zähler wurde nicht ersetzt.";
            return;
        }
        // Only raising is allowed. With 125 stored, input 120 is rejected, 125 reports no change,
        // and 130 goes on to the confirmation, announcing 131 as the next number.
        if (neuerWert < aktuell)
        {
            LokalerZaehlerStatusText = $"NICHT geändert: Der eingegebene Wert {neuerWert} liegt unter dem aktuellen Stand {aktuell}. Der Zähler kann nur angehoben, nicht verringert werden.";
            return;
        }
        if (neuerWert == aktuell)
        {
            LokalerZaehlerStatusText = $"Keine Änderung: Der Zähler steht bereits auf {aktuell}. Der nächste Bericht erhält die Nummer {aktuell + 1}.";
            return;
        }
        var frage = $"Der lokale Berichtsnummern-Zähler (Windows-Benutzer „{AktuellerWindowsBenutzer}“) wird von {aktuell} auf {neuerWert} angehoben.\n\n"
            + $"• Der nächste Bericht erhält die Nummer {neuerWert + 1}.\n"
            + "• Der Zähler kann danach nicht wieder verringert werden.\n• Bereits erzeugte Berichte werden nicht verändert.\n\nFortfahren?";
        if (MessageBox.Show(frage, "Berichtsnummer anheben", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            LokalerZaehlerStatusText = "Abgebrochen: Der Zähler wurde nicht geändert.";
            return;
        }
        try
        {
            // RaiseTo decides again against the stored value. The counter can move between
            // PeekLast and this call, which is reported as TooLow. Only the Raised
            // outcome is written to the audit log.
            var ergebnis = ReportNumberProvider.Local.RaiseTo(neuerWert);
            // The audit entry uses the value read before the prompt as the old value, while the
            // status text shows ergebnis.Current as returned by RaiseTo.
            switch (ergebnis.Outcome)
            {
                case CounterRaiseOutcome.Raised:
                    Protokolliere("Berichtsnummern", "Lokaler Zähler (zuletzt vergebene Nummer)", aktuell.ToString(), neuerWert.ToString());
                    LokalerZaehlerStatusText = $"Gespeichert: Der lokale Zähler steht jetzt auf {ergebnis.Current}. Der nächste Bericht erhält die Nummer {ergebnis.Current + 1}.";
                    LokalerZaehlerEingabe = "";
                    break;
                case CounterRaiseOutcome.Unchanged:
                    LokalerZaehlerStatusText = $"Keine Änderung: Der Zähler steht bereits auf {ergebnis.Current}.";
                    break;
                case CounterRaiseOutcome.TooLow:
                    LokalerZaehlerStatusText = $"NICHT geändert: Der aktuelle Stand ist inzwischen {ergebnis.Current} und damit höher als der eingegebene Wert {neuerWert}.";
                    break;
                // Covers any outcome other than the three handled cases.
                default:
                    LokalerZaehlerStatusText = "NICHT geändert: Der Wert ist ungültig oder wird nicht unterstützt.";
                    break;
            }
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            LokalerZaehlerStatusText = "NICHT geändert: " + DataStorageAdminService.Describe(e);
        }
        // Runs after every attempt that reached RaiseTo, including failures, so the display shows
        // the stored state. Earlier returns skip this refresh.
        AktualisiereLokalerZaehlerAnzeige();
    }

    private void LokaleDatenUebernehmen()
    {
        // MigrateLocalToShared receives this folder, and the prompt promises a backup of the local
        // data there before copying, so the transfer cannot start without it.
        if (string.IsNullOrWhiteSpace(SicherungsZielpfad))
        {
            MessageBox.Show(
                "Bitte zuerst in Tab 1 den Sicherungs-Zielordner wählen. Dorthin wird vor der Übernahme eine Sicherung des lokalen Bestands geschrieben.",
                "Übernahme", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Empty input means 0, meaning no explicit minimum. Negative or non-numeric text stops the
        // transfer before anything is read or written.
        long mindestwert = 0;
        if (!string.IsNullOrWhiteSpace(BerichtszaehlerMindestwert))
        {
            if (!long.TryParse(BerichtszaehlerMindestwert.Trim(), out mindestwert) || mindestwert < 0)
            {
                MessageBox.Show("Der Berichtsnummern-Zähler muss eine ganze Zahl (0 oder größer) sein.", "Übernahme", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        try
        {
            // The minimum is raised to the last local report number. For example, input 100 with a
            // local counter of 125 gives 125, so the value passed to the migration is never below
            // the numbers already used locally.
            mindestwert = Math.Max(mindestwert, ReportNumberProvider.GetLastLocal());
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            // If the local counter cannot be read, the transfer continues only with a positive
            // manual minimum. With 0 or empty input it stops and asks for the highest issued
            // number.
            if (mindestwert <= 0)
            {
                MessageBox.Show(
                    "Die Übernahme wurde nicht durchgeführt:\n" + DataStorageAdminService.Describe(e) +
                    "\n\nBitte im Feld 'Berichtsnummern-Zähler mindestens setzen auf' die höchste bisher vergebene Nummer eintragen und erneut versuchen. Es wurden keine lokalen Daten verändert.",
                    "Übernahme", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        var frage = "Der lokale Datenbestand dieses Rechners (Setup- und Serien-Bibliothek inkl. Zeichnungen und Dokumente) wird in den gemeinsamen Datenordner KOPIERT.\n\n"
            + "• Vorher wird eine Sicherung des lokalen Bestands angelegt.\n"
            + "• Teilenummern, die dort bereits existieren, werden NICHT überschrieben (sie werden im Bericht aufgeführt).\n"
            + "• Lokale Daten werden weder verändert noch gelöscht.\n"
            + $"• Der zentrale Berichtsnummern-Zähler wird mindestens auf {mindestwert} gesetzt.\n\nFortfahren?";
        if (MessageBox.Show(frage, "Lokale Daten übernehmen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The report lists transferred, colliding and failed part numbers. Only the counts go
            // into the audit log, while the full text goes to the status line and the dialog. The
            // dialog icon switches to a warning when the report is not successful.
            var bericht = _datenspeicherService.MigrateLocalToShared(SicherungsZielpfad, mindestwert);
            Protokolliere("Datenspeicher", "Lokale Daten übernommen", null,
                $"{bericht.Uebernommen.Count} übernommen, {bericht.Kollisionen.Count} Kollisionen, {bericht.Fehler.Count} Fehler");
            DatenspeicherStatusText = bericht.ToText();
            LadeBibliothekseintraege();
            MessageBox.Show(bericht.ToText(), "Übernahme abgeschlossen", MessageBoxButton.OK,
                bericht.Erfolgreich ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            DatenspeicherStatusText = "Übernahme NICHT durchgeführt: " + DataStorageAdminService.Describe(e);
            MessageBox.Show(
                "Die Übernahme wurde nicht durchgeführt:\n" + DataStorageAdminService.Describe(e) + "\n\nEs wurden keine lokalen Daten verändert.",
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private string BuildLizenzInfoText()
    {
        var lizenz = App.License;
        var payload = lizenz.CurrentPayload;
        // Without a payload, only the status and installation ID are shown; otherwise licensee,
        // product, edition, type and expiry date in dd.MM.yyyy format are listed as well.
        if (payload is null)
        {
            return $"Status: {lizenz.Status}\nInstallations-ID: {lizenz.InstallationId}";
        }
        return $"Status: {lizenz.Status}\n" +
               $"Lizenznehmer: {payload.Licensee}\n" +
               $"Produkt/Edition: {payload.Product} / {payload.Edition}\n" +
               $"Lizenztyp: {payload.LicenseType}\n" +
               $"Gültig bis: {payload.ValidThroughDate:dd.MM.yyyy}\n" +
               $"Installations-ID: {lizenz.InstallationId}";
    }

    private static string BuildSoftwareInfoText()
    {
        // Shows the version of the executing assembly and the application's base directory.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var basis = AppContext.BaseDirectory;
        return $"Version: {version}\n" + $"Installationspfad: {basis}";
    }

    private void LadeBibliothekseintraege()
    {
        var eintraege = new List<AdminSetupEintrag>();
        IReadOnlyList<CpCpkSetupSummary> setups;
        IReadOnlyList<SeriesSetupSummary> serien;
        // Both lists are read before the collection is touched. If either read throws
        // DataStorageException, the list is emptied and the error goes to the data-storage status
        // text; other exception types are not caught here.
        try
        {
            setups = _setupRepository.ListAll();
            serien = _seriesRepository.ListAll();
        }
        catch (DataStorageException e)
        {
            Bibliothekseintraege.Clear();
            DatenspeicherStatusText = "Bibliothek nicht lesbar: " + e.Message;
            return;
        }
        foreach (var setup in setups)
        {
            // Mode and part number are copied into locals, so each row's delete command captures
            // the values of its own row.
            var modus = setup.Werkzeugmodus;
            var teilenummer = setup.Teilenummer;
            // Any mode other than Einzelmerkmal gets the Mehrfachwerkzeug label. The same label is
            // passed to the delete confirmation and to the audit entry.
            var quelle = modus == CpCpkWerkzeugModus.Einzelmerkmal ? "Cp/Cpk - Einzelmerkmal" : "Cp/Cpk - Mehrfachwerkzeug";
            eintraege.Add(new AdminSetupEintrag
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
            eintraege.Add(new AdminSetupEintrag
            {
                Teilenummer = teilenummer,
                Bauteil = serie.Bauteil,
                Quelle = "Serien-Modus",
                Datum = serie.ErstelltAm,
                LoeschenCommand = new RelayCommand(() => SeriesSetupLoeschen(teilenummer))
            });
        }
        // Setups and series are merged into one list sorted newest first. Setups use GespeichertAm
        // and series use ErstelltAm as the date.
        Bibliothekseintraege.Clear();
        foreach (var eintrag in eintraege.OrderByDescending(e => e.Datum))
        {
            Bibliothekseintraege.Add(eintrag);
        }
    }

    private void CpCpkSetupLoeschen(CpCpkWerkzeugModus modus, string teilenummer, string quelle)
    {
        if (MessageBox.Show(
                $"Setup '{teilenummer}' ({quelle}) inklusive hinterlegter Zeichnung endgültig löschen?\n\n" + "Das kann nicht rückgängig gemacht werden.",
                "Setup löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // The mode is passed with the part number because setups of both modes appear in one
            // list and are deleted by that pair.
            _setupRepository.Delete(modus, teilenummer);
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Setup konnte nicht gelöscht werden:\n" + e.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The audit entry and refresh happen only after a successful delete; the summary is
        // rebuilt because the part count changes.
        Protokolliere("Setup-Bibliothek", "Setup gelöscht", teilenummer + " (" + quelle + ")", null);
        LadeBibliothekseintraege();
        DatenbankInfoText = BuildDatenbankInfoText();
    }

    private void SeriesSetupLoeschen(string teilenummer)
    {
        if (MessageBox.Show(
                "Serie '" + teilenummer + "' inklusive aller Messwerte, Korrekturprotokoll, Zeichnung und Dokumente endgültig löschen?\n\nDas kann nicht rückgängig gemacht werden.",
                "Serie löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            _seriesRepository.Delete(teilenummer);
        }
        catch (Exception e) when (e is DataStorageException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Serie konnte nicht gelöscht werden:\n" + e.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // As with setups, the entry is logged and both the list and the summary are refreshed only
        // after the repository delete succeeded.
        Protokolliere("Setup-Bibliothek", "Serie gelöscht", teilenummer, null);
        LadeBibliothekseintraege();
        DatenbankInfoText = BuildDatenbankInfoText();
    }

    private void LadeMsaArchivEintraege()
    {
        // Cleared first, so every early return leaves an empty list with an explanatory status
        // text.
        MsaArchivEintraege.Clear();
        if (string.IsNullOrWhiteSpace(MsaArchivOrdner))
        {
            MsaArchivStatusText = "Kein MSA-Archivordner hinterlegt (siehe Tab 1).";
            return;
        }
        // A fresh repository is created for the current folder on each call, and the field keeps
        // it for later deletions.
        _msaArchivRepository = MsaArchivRepository.ForDirectory(MsaArchivOrdner);
        if (!_msaArchivRepository.IstErreichbar)
        {
            MsaArchivStatusText = "MSA-Archivordner nicht erreichbar: " + MsaArchivOrdner;
            return;
        }
        // The search text is passed unchanged; an empty search text is handed to the repository as
        // is.
        var treffer = _msaArchivRepository.Suche(MsaArchivSuchtext);
        foreach (var t in treffer)
        {
            // Copied into a local so each row's delete command captures its own file path.
            var dateipfad = t.Dateipfad;
            MsaArchivEintraege.Add(new AdminMsaArchivEintrag
            {
                Dateiname = t.Dateiname,
                Dateipfad = dateipfad,
                GeaendertAm = t.GeaendertAm,
                LoeschenCommand = new RelayCommand(() => MsaArchivDateiLoeschen(dateipfad))
            });
        }
        MsaArchivStatusText = treffer.Count == 0 ? "Keine Treffer." : $"{treffer.Count} Datei(en).";
    }

    private void MsaArchivDateiLoeschen(string dateipfad)
    {
        var dateiname = Path.GetFileName(dateipfad);
        if (MessageBox.Show(
                "Datei '" + dateiname + "' im MSA-Archiv endgültig löschen?\n\nDas kann nicht rückgängig gemacht werden.",
                "Datei löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // A false result from Loeschen and a missing repository are both treated as failure. In
        // that case no audit entry is written and the list is not reloaded.
        if (!(_msaArchivRepository?.Loeschen(dateipfad) ?? false))
        {
            MessageBox.Show("Datei '" + dateiname + "' konnte nicht gelöscht werden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Protokolliere("MSA-Archiv", "Datei gelöscht", dateiname, null);
        LadeMsaArchivEintraege();
    }

    private string BuildDatenbankInfoText()
    {
        // The setup count comes from the repository listing, and the series count from subfolders
        // of the series library. Unreadable sources count as 0 through SafeCount, so building this
        // text does not throw for the filtered exception types.
        var setups = SafeCount(() => _setupRepository.ListAll().Count);
        var serien = SafeCount(CountSeriesFolders);
        return $"Setup-Bibliothek: {setups} Teil(e)\n" +
               $"Serien-Bibliothek: {serien} Teilenummer(n)\n" +
               $"Speicherort: {SetupBibliothekPfad}\n            {SerienBibliothekPfad}";
    }

    private int CountSeriesFolders()
    {
        // A missing library folder counts as 0. Folders whose names start with '_' or '.', such as
        // "_alt" or ".tmp", are skipped, so only the remaining folders count as part numbers.
        if (!Directory.Exists(SerienBibliothekPfad))
        {
            return 0;
        }
        return Directory.GetDirectories(SerienBibliothekPfad)
            .Count(d => !Path.GetFileName(d).StartsWith('_') && !Path.GetFileName(d).StartsWith('.'));
    }

    /// <summary>
    /// Turns IO, access and data-storage errors into 0, so the info text cannot distinguish an
    /// empty library from an unreadable one. Other exception types still propagate.
    /// </summary>
    private static int SafeCount(Func<int> zaehlen)
    {
        try
        {
            return zaehlen();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DataStorageException)
        {
            return 0;
        }
    }
}
