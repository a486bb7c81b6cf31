/*
 * Backs a WPF page that tracks series capability for one part number. It covers setup fields, a
 * measurement round for a single feature or a multi-cavity tool, the history, the correction log,
 * attached documents, the evaluation texts, a chart and a PDF report. Every write goes through
 * SeriesRepository with an expected revision. MerkeRevision and MerkeGespeichertenStand record the
 * revision, the part number and the setup fingerprint that the five-second poll, Aktualisieren and
 * the conflict backups compare against. Loading a setup, saving a round, a correction and starting
 * a new series all end in AktualisiereAuswertung, which reloads every measurement and rebuilds
 * history, control chart text and capability results. Changing values per round, tool mode or
 * cavity count rebuilds the input fields and discards typed values, so Aktualisieren copies the
 * values out first and writes them back.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using QuestPDF.Fluent;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Charts;
using MsaTool.App.En.Common;
using MsaTool.App.En.Reports;
using MsaTool.App.En.Views;
using MsaTool.Core.DataStorage;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.ViewModels;

public sealed partial class SeriesViewModel : ObservableObject
{
    /// <summary>
    /// Storage for setups, measurements, revisions, corrections and documents; every read and write
    /// in this view model goes through this one instance.
    /// </summary>
    private readonly SeriesRepository _repository;

    /// <summary>
    /// Creation date of the series. It stays null until a setup is loaded or BuildSetup first runs,
    /// and that first run fixes it to the current time.
    /// </summary>
    private DateTime? _erstelltAm;

    // Revision and part number of the last loaded/saved state (conflict detection).
    private long _geladeneRevision;
    /// <summary>
    /// Trimmed part number at the last load or save. ErwarteteRevision returns _geladeneRevision
    /// only while the form's trimmed part number still equals this value.
    /// </summary>
    private string? _geladeneTeilenummer;
    /// <summary>
    /// Set by the poll, or by a DataConflictException during a save, when the stored revision
    /// differs from the expected one. MerkeRevision clears it.
    /// </summary>
    private bool _standVeraltet;
    /// <summary>
    /// Author, machine and time of the latest change made elsewhere, shown in AktualitaetsHinweis.
    /// It is kept only while _standVeraltet is true and is otherwise null.
    /// </summary>
    private RevisionInfo? _letzteFremdAenderung;
    /// <summary>
    /// Description of the last storage error. While it is non-null the hint shows the connection
    /// message instead of the stale message. A successful poll or refresh resets it to null.
    /// </summary>
    private string? _verbindungsProblem;
    /// <summary>
    /// Stops a timer tick from starting a second check while the previous awaited check is still
    /// running.
    /// </summary>
    private bool _pruefungLaeuft;
    /// <summary>
    /// While true, the poll skips its check and throws away any result that arrives. The revisions
    /// written by the correction dialog are therefore not reported as changes made elsewhere.
    /// </summary>
    private bool _korrekturDialogOffen;
    /// <summary>
    /// Null while polling is stopped. StartePruefungAufAenderungen uses it to avoid creating a
    /// second timer.
    /// </summary>
    private DispatcherTimer? _aenderungsTimer;
    /// <summary>
    /// Fingerprint of the setup as last loaded or saved. SeriesInputGuard compares it with the
    /// current form to detect unsaved setup edits.
    /// </summary>
    private string? _geladenerFingerprint;

    /// <summary>
    /// Single-feature result of the last AktualisiereAuswertung run. SavePdfCommand's enablement
    /// and SavePdf both read it, so every branch that changes it raises CanExecuteChanged.
    /// </summary>
    private SeriesEvaluationResult? _lastEvaluation;
    /// <summary>
    /// Control chart of the last single-feature evaluation. The evaluation chart and the
    /// single-feature report use it, and the multi-cavity branch resets it to null.
    /// </summary>
    private SeriesControlChartResult? _lastRegelkarte;
    /// <summary>
    /// Per-cavity results of the last multi-cavity evaluation; they feed the multi-cavity report
    /// and the PDF command's enablement.
    /// </summary>
    private IReadOnlyList<SeriesKavitaetErgebnis>? _lastKavitaetErgebnisse;
    /// <summary>
    /// All measurements of the series as last loaded; they are passed unchanged to the
    /// single-feature report.
    /// </summary>
    private IReadOnlyList<SeriesMeasurementPoint> _lastMesswerte = Array.Empty<SeriesMeasurementPoint>();

    // Measurement round (series capability): single feature or multi-cavity tool.
    public ObservableCollection<MeasurementRow> NeueRunde { get; } = new();
    /// <summary>
    /// One input block per cavity, each holding SampleGroupSize values. It is used instead of
    /// NeueRunde whenever IstMehrfachwerkzeug is true.
    /// </summary>
    public ObservableCollection<SeriesKavitaetEingabe> NeueRundeKavitaeten { get; } = new();
    /// <summary>
    /// Single-feature history rows, filled with the newest round first by AktualisiereHistorie.
    /// </summary>
    public ObservableCollection<SeriesHistorieRundeAnzeige> HistorieRunden { get; } = new();
    /// <summary>
    /// Display rows of the correction log, newest correction first.
    /// </summary>
    public ObservableCollection<SeriesKorrekturAnzeige> Korrekturprotokoll { get; } = new();
    /// <summary>
    /// Attached documents. They are part of BuildSetup, so adding or removing an entry is followed
    /// by a setup save so that the stored setup matches the list.
    /// </summary>
    public ObservableCollection<SeriesDokumentEintrag> Dokumente { get; } = new();

    // Setup fields.
    private string _bauteil = "";
    public string Bauteil
    {
        get => _bauteil;
        set => SetField(ref _bauteil, value);
    }

    private string _merkmal = "";
    public string Merkmal
    {
        get => _merkmal;
        set => SetField(ref _merkmal, value);
    }

    private string _teilenummer = "";
    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    private string _zeichnungsrevision = "";
    public string Zeichnungsrevision
    {
        get => _zeichnungsrevision;
        set => SetField(ref _zeichnungsrevision, value);
    }

    // Drawing (PDF/image) attached to the setup.
    private string? _zeichnungDateipfad;
    public string? ZeichnungDateipfad
    {
        get => _zeichnungDateipfad;
        private set
        {
            // SetField returns true only on an actual change. The derived name, the HatZeichnung
            // flag and the open-drawing command are refreshed only in that case.
            if (SetField(ref _zeichnungDateipfad, value))
            {
                OnPropertyChanged(nameof(ZeichnungDateiname));
                OnPropertyChanged(nameof(HatZeichnung));
                OeffneZeichnungCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string? _zeichnungOriginalname;
    public string? ZeichnungOriginalname
    {
        get => _zeichnungOriginalname;
        private set
        {
            if (SetField(ref _zeichnungOriginalname, value))
            {
                OnPropertyChanged(nameof(ZeichnungDateiname));
            }
        }
    }

    /// <summary>
    /// Prefers the stored original name and otherwise uses the file name of the path. For example,
    /// a path ending in abc.pdf with no original name shows abc.pdf.
    /// </summary>
    public string ZeichnungDateiname => ZeichnungDateipfad != null
        ? ZeichnungOriginalname ?? Path.GetFileName(ZeichnungDateipfad)
        : "No drawing attached.";

    public bool HatZeichnung => ZeichnungDateipfad != null;

    private string _pruefmittel = "";
    public string Pruefmittel
    {
        get => _pruefmittel;
        set => SetField(ref _pruefmittel, value);
    }

    private string _maschine = "";
    public string Maschine
    {
        get => _maschine;
        set => SetField(ref _maschine, value);
    }

    private string _pruefmittelNummer = "";
    public string PruefmittelNummer
    {
        get => _pruefmittelNummer;
        set => SetField(ref _pruefmittelNummer, value);
    }

    private string _kalibrierzertifikat = "";
    public string Kalibrierzertifikat
    {
        get => _kalibrierzertifikat;
        set => SetField(ref _kalibrierzertifikat, value);
    }

    private DateTime? _kalibrierGueltigBis;
    public DateTime? KalibrierGueltigBis
    {
        get => _kalibrierGueltigBis;
        set => SetField(ref _kalibrierGueltigBis, value);
    }

    private double? _aufloesung;
    public double? Aufloesung
    {
        get => _aufloesung;
        set => SetField(ref _aufloesung, value);
    }

    private string _abteilung = "";
    public string Abteilung
    {
        get => _abteilung;
        set => SetField(ref _abteilung, value);
    }

    private string _pruefer = "";
    public string Pruefer
    {
        get => _pruefer;
        set => SetField(ref _pruefer, value);
    }

    private double? _usl;
    public double? Usl
    {
        get => _usl;
        set => SetField(ref _usl, value);
    }

    private double? _lsl;
    public double? Lsl
    {
        get => _lsl;
        set => SetField(ref _lsl, value);
    }

    private double? _nominal;
    public double? Nominal
    {
        get => _nominal;
        set => SetField(ref _nominal, value);
    }

    /// <summary>
    /// Start value only. The constructor replaces it with the admin default, and LoadFromSetup
    /// replaces it with the saved value.
    /// </summary>
    private double _requiredIndex = 1.33;
    public double RequiredIndex
    {
        get => _requiredIndex;
        set
        {
            if (SetField(ref _requiredIndex, value))
            {
                OnPropertyChanged(nameof(IstAnforderungBenutzerdefiniert));
            }
        }
    }

    /// <summary>
    /// True for any requirement other than 1.33 or 1.67. Each comparison allows 0.0001 of
    /// floating-point noise, so 1.50 gives true and 1.3300001 gives false.
    /// </summary>
    public bool IstAnforderungBenutzerdefiniert => System.Math.Abs(RequiredIndex - 1.33) > 0.0001 && System.Math.Abs(RequiredIndex - 1.67) > 0.0001;

    private int _sampleGroupSize = 5;
    public int SampleGroupSize
    {
        get => _sampleGroupSize;
        set
        {
            // Rebuilding clears every entered value of the round, not only the fields that are
            // added or removed.
            if (SetField(ref _sampleGroupSize, value))
            {
                NeueRundeNeuAufbauen(); // Adjust the measurement round fields to the number of values per round.
            }
        }
    }

    // Revision the current state is based on; 0 if the entered part number is not the loaded one (new series).
    private long ErwarteteRevision =>
        string.Equals(Teilenummer?.Trim(), _geladeneTeilenummer, StringComparison.Ordinal) ? _geladeneRevision : 0;

    /// <summary>
    /// Used after a successful setup save. It records the revision and takes a new fingerprint, so
    /// the current form no longer counts as having unsaved setup changes.
    /// </summary>
    private void MerkeGespeichertenStand(long revision)
    {
        MerkeRevision(revision);
        _geladenerFingerprint = SeriesInputGuard.Fingerprint(BuildSetup());
    }

    /// <summary>
    /// Records the revision and the trimmed part number and clears the stale state. Unlike
    /// MerkeGespeichertenStand it leaves the fingerprint alone, which suits changes that touch only
    /// the revision: appended rounds, corrections and a new series. _verbindungsProblem is not
    /// reset here.
    /// </summary>
    private void MerkeRevision(long revision)
    {
        _geladeneRevision = revision;
        _geladeneTeilenummer = Teilenummer?.Trim();
        _standVeraltet = false;
        _letzteFremdAenderung = null;
        AktualisiereHinweisAnzeige();
    }

    /// <summary>
    /// The hint bar appears for either cause, a stale state or a storage error.
    /// </summary>
    public bool ZeigeAktualitaetsHinweis => _standVeraltet || _verbindungsProblem != null;

    public string AktualitaetsHinweis
    {
        get
        {
            // The connection message takes precedence, because with no reachable storage the stale
            // state cannot be judged.
            if (_verbindungsProblem != null)
            {
                return "Data folder not reachable - the display may not be current, saving is only possible again once the connection is restored. Values that were already entered are kept. (" + _verbindungsProblem + ")";
            }

            if (!_standVeraltet)
            {
                return "";
            }

            // Falls back to generic wording when storage reported no details of the last change.
            var wer = _letzteFremdAenderung is null
                ? "Another workstation"
                : _letzteFremdAenderung.ChangedBy + " on " + _letzteFremdAenderung.Machine;
            var wann = _letzteFremdAenderung is null
                ? ""
                : $" ({_letzteFremdAenderung.ChangedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss})";

            // A nonzero expected revision means the loaded series itself was changed elsewhere.
            // Zero means the typed part number is not the loaded one, so a differing stored
            // revision means this number already exists in storage.
            if (ErwarteteRevision != 0)
            {
                return $"Data is no longer current: {wer} changed the series{wann}. Please use 'Refresh' to load the new data before continuing.";
            }

            return "This part number already exists in the data storage (" + wer + wann + "). Use 'Refresh' to load the saved data.";
        }
    }

    private void AktualisiereHinweisAnzeige()
    {
        OnPropertyChanged(nameof(ZeigeAktualitaetsHinweis));
        OnPropertyChanged(nameof(AktualitaetsHinweis));
    }

    /// <summary>
    /// A second call while the timer exists does nothing. Ticks arrive on the UI thread every 5
    /// seconds.
    /// </summary>
    public void StartePruefungAufAenderungen()
    {
        if (_aenderungsTimer != null)
        {
            return;
        }

        _aenderungsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _aenderungsTimer.Tick += (_, _) => PruefeAufAenderungen();
        _aenderungsTimer.Start();
    }

    /// <summary>
    /// Stops the timer and drops it so a later start creates a fresh one. A check that is already
    /// awaiting still runs to completion.
    /// </summary>
    public void StoppePruefungAufAenderungen()
    {
        _aenderungsTimer?.Stop();
        _aenderungsTimer = null;
    }

    /// <summary>
    /// Declared async void because it serves as a timer tick handler, so every exception is caught
    /// below and none reaches the dispatcher. It returns at once if a check is already running, the
    /// correction dialog is open or no part number is entered.
    /// </summary>
    private async void PruefeAufAenderungen()
    {
        if (_pruefungLaeuft || _korrekturDialogOffen || string.IsNullOrWhiteSpace(Teilenummer))
        {
            return;
        }

        _pruefungLaeuft = true;
        // The part number is captured so the background read and the later comparison refer to the
        // same series even if the user keeps typing.
        var teilenummer = Teilenummer;
        try
        {
            // The expected revision is computed on the UI thread before Task.Run, so the
            // background delegate touches only the repository and captured values.
            var erwartet = ErwarteteRevision;
            var (revision, letzteAenderung) = await Task.Run<(long Revision, RevisionInfo? Aenderung)>(() =>
            {
                var aktuell = _repository.GetRevision(teilenummer);
                // The details of the last change are read only when the revision differs, which
                // avoids a second storage access in the usual case.
                return (aktuell, aktuell != erwartet ? _repository.GetLastChange(teilenummer) : null);
            });

            // Part number changed or correction dialog opened in the meantime - discard the result.
            if (!string.Equals(teilenummer, Teilenummer, StringComparison.Ordinal) || _korrekturDialogOffen)
            {
                return;
            }

            _verbindungsProblem = null;
            // Compared against ErwarteteRevision evaluated again after the await, so any save or
            // load that finished meanwhile is counted. Example: loaded at 5, another station
            // saved, storage reports 6, and 6 ≠ 5 marks the state stale.
            _standVeraltet = revision != ErwarteteRevision;
            _letzteFremdAenderung = _standVeraltet ? letzteAenderung : null;
            AktualisiereHinweisAnzeige();
        }
        catch (DataStorageException ex)
        {
            // A storage error becomes the connection hint. Any other exception is dropped in the
            // next catch and retried on the next tick.
            _verbindungsProblem = CoreMessages.Describe(ex);
            AktualisiereHinweisAnzeige();
        }
        catch (Exception)
        {
            // Background check only - the next tick tries again.
        }
        finally
        {
            _pruefungLaeuft = false;
        }
    }

    /// <summary>
    /// Reloads the setup and its revision from one snapshot and asks first if unsaved entries
    /// exist. Typed measurement values survive only when the structure of the round is unchanged.
    /// </summary>
    private void Aktualisieren()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            return;
        }

        try
        {
            // Setup and revision come from one read, so they cannot belong to different stored
            // states. Null means the part number is not in storage.
            var snapshot = _repository.LoadSnapshot(Teilenummer);
            _verbindungsProblem = null;
            if (snapshot is null)
            {
                // Records whatever revision storage reports now, which clears the stale hint, so
                // the next save is checked against that value. The displayed fields are kept as
                // they are.
                MerkeRevision(_repository.GetRevision(Teilenummer));
                MessageBox.Show("The series '" + Teilenummer + "' no longer exists in the data storage (e.g. deleted by an administrator). The displayed values remain on this screen; the series will be created again the next time you save.", "Series No Longer Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var maske = BuildSetup();
            // Plane compares the form setup with the loaded fingerprint, the entered values and
            // the stored setup. The resulting plan says whether a backup and a confirmation are
            // needed, whether the setup or the round structure differs, and whether values may be
            // carried over.
            var plan = SeriesInputGuard.Plane(maske, _geladenerFingerprint, AlleEingaben(), snapshot.Setup);
            if (plan.BrauchtSicherungUndBestaetigung)
            {
                // The backup is written before asking. If no backup could be written the refresh
                // is refused, so unsaved input is never only in a form about to be overwritten.
                var sicherung = SichereEingaben("Before 'Refresh': unsaved entries", maske);
                if (sicherung == null)
                {
                    MessageBox.Show("Your unsaved entries could not be backed up. The data is NOT refreshed; your entries remain unchanged in the form.", "Refresh Cancelled", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A structural change outweighs value carry-over. If neither applies the text is
                // empty and only the setup hint remains.
                var messwertHinweis = plan.StrukturGeaendert
                    ? "The structure of the saved setup has changed (values per round, tool mode or cavities). Your measurement values are therefore NOT taken over automatically and are only contained in the backup."
                    : plan.DarfMesswerteUebernehmen
                        ? "Your entered measurement values are kept in the measurement round."
                        : "";
                var setupHinweis = plan.SetupGeaendert
                    ? "Your unsaved changes to the setup fields will be REPLACED by the saved data (then only contained in the backup). "
                    : "";

                // No is the default button, so pressing Enter by accident leaves the form
                // untouched.
                var antwort = EnglishYesNoDialog.Show(
                    "You have unsaved entries.\n\n" +
                    $"They were backed up beforehand:\n{sicherung}\n\n{setupHinweis}{messwertHinweis}\n\n" +
                    "Refresh to the saved data now?\nNo = change nothing, your entries remain in the form.",
                    "Unsaved Entries",
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (antwort != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Entered measurement values are carried over only if the structure of the round is unchanged.
            var runde = plan.DarfMesswerteUebernehmen && !IstMehrfachwerkzeug
                ? NeueRunde.Select(m => m.Value).ToArray()
                : null;
            var kavitaeten = plan.DarfMesswerteUebernehmen && IstMehrfachwerkzeug
                ? NeueRundeKavitaeten.Select(k => k.Werte.ToArray()).ToArray()
                : null;

            // The values were copied before this call because setting SampleGroupSize,
            // Werkzeugmodus or Kavitaetenanzahl can rebuild the round and clear it. They are
            // written back below.
            LoadFromSetup(snapshot.Setup, snapshot.Revision);

            // At most one of the two arrays is non-null, chosen by the tool mode at the time of
            // the copy.
            if (runde != null)
            {
                WendeRundeAn(runde, null);
            }

            if (kavitaeten != null)
            {
                WendeRundeAn(null, kavitaeten);
            }
        }
        catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
        {
            // A read or file error during refresh sets the connection hint and is also reported
            // directly to the user.
            _verbindungsProblem = CoreMessages.Describe(ex);
            AktualisiereHinweisAnzeige();
            MessageBox.Show("Refresh not possible:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// After any save failure the entries are backed up first. The backup itself may throw, which
    /// only changes the closing note of the message. A DataConflictException also marks the state
    /// stale and stores the conflicting change, so the hint bar names who saved.
    /// </summary>
    private void ZeigeSpeicherfehler(string text, Exception ex)
    {
        string? sicherung = null;
        try
        {
            sicherung = SichereEingaben(text + ": " + CoreMessages.Describe(ex), BuildSetup());
        }
        catch (Exception)
        {
            // A failed backup is reported in the message below.
        }

        var sicherungsText = sicherung == null
            ? "\n\nNote: An additional backup of your entries was not possible. The entries remain unchanged in the form - please do not close it."
            : "\n\nYour entries remain in the form and were additionally backed up:\n" + sicherung;

        if (ex is DataConflictException konflikt)
        {
            _standVeraltet = true;
            _letzteFremdAenderung = konflikt.LetzteAenderung;
            AktualisiereHinweisAnzeige();
            MessageBox.Show(text + ":\n" + CoreMessages.Describe(ex) + sicherungsText, "Data Not Current", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(text + ":\n" + CoreMessages.Describe(ex) + sicherungsText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Returns the values of the active mode only; cavity values are flattened cavity by cavity.
    /// </summary>
    private IEnumerable<double?> AlleEingaben() => IstMehrfachwerkzeug
        ? NeueRundeKavitaeten.SelectMany(k => k.Werte)
        : NeueRunde.Select(m => m.Value);

    /// <summary>
    /// Writes a conflict-recovery entry with the trimmed part number, the expected revision, the
    /// round structure, the entered values of the active mode and the setup serialized as JSON. It
    /// returns TrySave's result, which callers show as the backup's description and treat as
    /// failure when it is null.
    /// </summary>
    private string? SichereEingaben(string grund, SeriesSetup maske)
    {
        var eintrag = new ConflictRecoveryEntry
        {
            Art = "Serie",
            Schluessel = Teilenummer?.Trim() ?? "",
            Grund = grund,
            ErwarteteRevision = ErwarteteRevision,
            SampleGroupSize = maske.SampleGroupSize,
            Werkzeugmodus = maske.Werkzeugmodus.ToString(),
            Kavitaetenanzahl = maske.Kavitaetenanzahl,
            Runde = IstMehrfachwerkzeug ? null : NeueRunde.Select(m => m.Value).ToArray(),
            Kavitaeten = IstMehrfachwerkzeug ? NeueRundeKavitaeten.Select(k => k.Werte.ToArray()).ToArray() : null,
            DatenJson = JsonSerializer.Serialize(maske)
        };

        return ConflictRecoveryStore.ForProduct(ProductFolderName).TrySave(eintrag, null);
    }

    /// <summary>
    /// Copies values into the existing fields up to the shorter length at each level. A backup of 5
    /// values into a round of 3 fills 3 and drops 2, and a shorter backup leaves the remaining
    /// fields as they were.
    /// </summary>
    private void WendeRundeAn(double?[]? runde, double?[][]? kavitaeten)
    {
        if (runde != null)
        {
            for (var i = 0; i < runde.Length && i < NeueRunde.Count; i++)
            {
                NeueRunde[i].Value = runde[i];
            }
        }

        if (kavitaeten != null)
        {
            for (var k = 0; k < kavitaeten.Length && k < NeueRundeKavitaeten.Count; k++)
            {
                var schuesse = NeueRundeKavitaeten[k].Schuesse;
                for (var s = 0; s < kavitaeten[k].Length && s < schuesse.Count; s++)
                {
                    schuesse[s].Value = kavitaeten[k][s];
                }
            }
        }
    }

    /// <summary>
    /// Lets the user pick a conflict backup file and writes only its measurement values into the
    /// current round. The setup stored in the backup is not applied to the form.
    /// </summary>
    private void KonfliktsicherungLaden()
    {
        var store = ConflictRecoveryStore.ForProduct(ProductFolderName);
        var dialog = new OpenFileDialog
        {
            Title = "Load conflict backup (measurement values only)",
            Filter = "Conflict backup (*.json)|*.json",
            InitialDirectory = Directory.Exists(store.Directory) ? store.Directory : null
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var eintrag = ConflictRecoveryStore.Load(dialog.FileName);
            // Checks the backup against the current form's structure. On a mismatch nothing in the
            // form changes and the file is left as it is.
            var fehler = SeriesInputGuard.PruefeKompatibilitaet(eintrag, BuildSetup());
            if (fehler != null)
            {
                MessageBox.Show("The backup was NOT loaded:\n" + CoreMessages.TranslateText(fehler) + "\n\nThe file remains unchanged:\n" + dialog.FileName, "Not Taken Over", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Asks only when at least one value is already entered. No is the default, which keeps
            // the current entries.
            if (SeriesInputGuard.HatEingaben(AlleEingaben())
                && EnglishYesNoDialog.Show("The measurement round already contains entries. They will be replaced by the backed-up values.\nContinue?", "Replace Entries", MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            WendeRundeAn(eintrag.Runde, eintrag.Kavitaeten);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Unreadable, inaccessible or malformed backup files are reported, and the round is
            // left unchanged.
            MessageBox.Show("The backup could not be read:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the correction list for the current part number. On a storage error it records the
    /// connection hint and returns an empty list, so the display methods that call it can continue.
    /// </summary>
    private IReadOnlyList<SeriesKorrekturEintrag> LadeKorrekturenSicher()
    {
        try
        {
            return _repository.LoadKorrekturen(Teilenummer);
        }
        catch (DataStorageException ex)
        {
            _verbindungsProblem = CoreMessages.Describe(ex);
            AktualisiereHinweisAnzeige();
            return Array.Empty<SeriesKorrekturEintrag>();
        }
    }

    private SeriesWerkzeugModus _werkzeugmodus = SeriesWerkzeugModus.Einzelmerkmal;
    public SeriesWerkzeugModus Werkzeugmodus
    {
        get => _werkzeugmodus;
        set
        {
            // The three derived flags are raised together so toggle, visibility bindings and mode
            // checks stay in step before the round is rebuilt.
            if (SetField(ref _werkzeugmodus, value))
            {
                OnPropertyChanged(nameof(IstMehrfachwerkzeug));
                OnPropertyChanged(nameof(IstEinzelmerkmal));
                OnPropertyChanged(nameof(MehrfachwerkzeugAktiviert));
                NeueRundeNeuAufbauen(); // Switching the mode changes the structure of the measurement round.
            }
        }
    }

    public bool IstMehrfachwerkzeug => Werkzeugmodus == SeriesWerkzeugModus.Mehrfachwerkzeug;

    public bool IstEinzelmerkmal => !IstMehrfachwerkzeug;

    /// <summary>Set by the page while a field holds invalid text.</summary>
    public bool HasValidationErrors { get; set; }

    // Two-way binding for a toggle button in the UI (true = multi-cavity tool, false = single feature).
    public bool MehrfachwerkzeugAktiviert
    {
        get => IstMehrfachwerkzeug;
        // Setting true or false goes through Werkzeugmodus, so the round rebuild and the flag
        // notifications happen in one place.
        set => Werkzeugmodus = value ? SeriesWerkzeugModus.Mehrfachwerkzeug : SeriesWerkzeugModus.Einzelmerkmal;
    }

    private int _kavitaetenanzahl = 2;
    public int Kavitaetenanzahl
    {
        get => _kavitaetenanzahl;
        set
        {
            // The value is clamped to the range 1 to 16 before it is stored: 0 becomes 1 and 20
            // becomes 16. Only a change of the clamped value triggers the rebuild.
            var geklemmt = Math.Clamp(value, 1, 16);
            if (SetField(ref _kavitaetenanzahl, geklemmt))
            {
                NeueRundeNeuAufbauen(); // Adjust the measurement round fields to the number of cavities.
            }
        }
    }

    /// <summary>
    /// Table view of the multi-cavity history. AktualisiereHistorie sets it to null in
    /// single-feature mode.
    /// </summary>
    private DataView? _historieMehrfachAnsicht;
    public DataView? HistorieMehrfachAnsicht
    {
        get => _historieMehrfachAnsicht;
        private set => SetField(ref _historieMehrfachAnsicht, value);
    }

    /// <summary>
    /// Computed from the collection, so AktualisiereKorrekturprotokoll raises its change
    /// notification explicitly.
    /// </summary>
    public bool HatKorrekturen => Korrekturprotokoll.Count > 0;

    private string _auswertungText = "No measurement values recorded in this series yet.";
    public string AuswertungText
    {
        get => _auswertungText;
        set => SetField(ref _auswertungText, value);
    }

    private string _regelkarteText = "No measurement values recorded in this series yet.";
    public string RegelkarteText
    {
        get => _regelkarteText;
        set => SetField(ref _regelkarteText, value);
    }

    private string _kapazitaetsHinweis = "";
    public string KapazitaetsHinweis
    {
        get => _kapazitaetsHinweis;
        set => SetField(ref _kapazitaetsHinweis, value);
    }

    private ImageSource? _auswertungChartImage;
    public ImageSource? AuswertungChartImage
    {
        get => _auswertungChartImage;
        private set => SetField(ref _auswertungChartImage, value);
    }

    private bool _zeigeKapazitaetsHinweis;
    public bool ZeigeKapazitaetsHinweis
    {
        get => _zeigeKapazitaetsHinweis;
        set => SetField(ref _zeigeKapazitaetsHinweis, value);
    }

    private int _gesamtAnzahl;
    public int GesamtAnzahl
    {
        get => _gesamtAnzahl;
        set => SetField(ref _gesamtAnzahl, value);
    }

    // Run-in-phase info box on the measurement round page (no control limits available yet).
    private bool _zeigeEinlaufphaseHinweis;
    public bool ZeigeEinlaufphaseHinweis
    {
        get => _zeigeEinlaufphaseHinweis;
        set => SetField(ref _zeigeEinlaufphaseHinweis, value);
    }

    private string _einlaufphaseHinweisText = "";
    public string EinlaufphaseHinweisText
    {
        get => _einlaufphaseHinweisText;
        set => SetField(ref _einlaufphaseHinweisText, value);
    }

    /// <summary>Product folder of the data storage.</summary>
    private const string ProductFolderName = "QM-Toolbox English";

    public RelayCommand RundeSpeichernCommand { get; }
    public RelayCommand NeueSerieBeginnenCommand { get; }
    public RelayCommand ZeichnungAuswaehlenCommand { get; }
    public RelayCommand OeffneZeichnungCommand { get; }
    public RelayCommand SavePdfCommand { get; }
    public RelayCommand MesswertKorrigierenCommand { get; }
    public RelayCommand SetupSpeichernCommand { get; }
    public RelayCommand DokumentHinzufuegenCommand { get; }
    public RelayCommand AktualisierenCommand { get; }
    public RelayCommand KonfliktsicherungLadenCommand { get; }

    /// <summary>
    /// Creates the commands, takes the requirement default from the admin settings and builds the
    /// first empty round. The optional override only changes the folder used to look up that
    /// default.
    /// </summary>
    public SeriesViewModel(SeriesRepository repository, string? adminProductFolderNameOverride = null)
    {
        _repository = repository;

        RundeSpeichernCommand = new RelayCommand(RundeSpeichern);
        // Both commands need at least one stored measurement. AktualisiereAuswertung raises their
        // CanExecuteChanged after updating GesamtAnzahl.
        NeueSerieBeginnenCommand = new RelayCommand(NeueSerieBeginnen, () => GesamtAnzahl > 0);
        ZeichnungAuswaehlenCommand = new RelayCommand(ZeichnungAuswaehlen);
        OeffneZeichnungCommand = new RelayCommand(OeffneZeichnung, () => HatZeichnung);
        // PDF export is enabled when the single-feature result is available or when any cavity
        // result is available.
        SavePdfCommand = new RelayCommand(SavePdf, () =>
            (_lastEvaluation is not null && _lastEvaluation.IsAvailable)
            || (_lastKavitaetErgebnisse is { } e && e.Any(k => k.Evaluation.IsAvailable)));
        MesswertKorrigierenCommand = new RelayCommand(MesswertKorrigieren, () => GesamtAnzahl > 0);
        SetupSpeichernCommand = new RelayCommand(SetupSpeichern);
        DokumentHinzufuegenCommand = new RelayCommand(DokumentHinzufuegen);
        AktualisierenCommand = new RelayCommand(Aktualisieren);
        KonfliktsicherungLadenCommand = new RelayCommand(KonfliktsicherungLaden);

        // Initialize the measurement round based on the currently configured values per round.
        // Default RequiredIndex from the current Admin new-entry default - may be overwritten by LoadFromSetup when a saved setup is reopened.
        // Use the admin product folder name from the constructor if provided (otherwise ProductFolderName).
        RequiredIndex = DefaultRequirementProvider.GetCurrentDefault(adminProductFolderNameOverride ?? ProductFolderName);
        // Builds the initial empty fields from the defaults of 5 values per round and 2 cavities.
        NeueRundeNeuAufbauen();
    }

    /// <summary>
    /// Rebuilds both collections whatever the mode, each with at least one entry even if its count
    /// is 0 or negative, and drops every entered value. Example: 5 values per round and 3 cavities
    /// give 5 rows plus 3 cavity blocks of 5 values each.
    /// </summary>
    private void NeueRundeNeuAufbauen()
    {
        NeueRunde.Clear();
        for (var i = 1; i <= System.Math.Max(1, SampleGroupSize); i++)
        {
            NeueRunde.Add(new MeasurementRow(i, null));
        }

        NeueRundeKavitaeten.Clear();
        for (var k = 1; k <= System.Math.Max(1, Kavitaetenanzahl); k++)
        {
            NeueRundeKavitaeten.Add(new SeriesKavitaetEingabe(k, SampleGroupSize));
        }
    }

    /// <summary>
    /// Overload for opening a setup without a snapshot. It reads the revision separately and falls
    /// back to 0 on a storage error, so a later save is treated as the first version.
    /// </summary>
    public void LoadFromSetup(SeriesSetup setup)
    {
        // Reported revision - on a connection error the selection still applies, the revision is 0 (nothing yet to overwrite).
        var revision = 0L;
        try
        {
            revision = _repository.GetRevision(setup.Teilenummer);
        }
        catch (DataStorageException ex)
        {
            _verbindungsProblem = CoreMessages.Describe(ex);
        }

        // MerkeRevision inside the other overload also publishes the connection hint set above.
        LoadFromSetup(setup, revision);
    }

    /// <summary>
    /// Loads this setup state together with the revision that was read for it
    /// <b>within the same lock window</b> as <paramref name="setup"/> (read with <see cref="SeriesRepository.LoadSnapshot"/>).
    /// Otherwise a changed file could appear between two reads (setup + revision) and a refresh would pair
    /// already changed values with the old revision - followed by a false conflict warning on the next save.
    /// </summary>
    public void LoadFromSetup(SeriesSetup setup, long revision)
    {
        // Teilenummer must be assigned before MerkeRevision runs further down, so the revision is
        // recorded together with this setup's part number.
        Bauteil = setup.Bauteil;
        Merkmal = setup.Merkmal;
        Teilenummer = setup.Teilenummer;
        Zeichnungsrevision = setup.Zeichnungsrevision;
        ZeichnungDateipfad = setup.ZeichnungDateipfad;
        ZeichnungOriginalname = setup.ZeichnungOriginalname;
        Pruefmittel = setup.Pruefmittel;
        Maschine = setup.Maschine;
        PruefmittelNummer = setup.PruefmittelNummer;
        Kalibrierzertifikat = setup.Kalibrierzertifikat;
        KalibrierGueltigBis = setup.KalibrierGueltigBis;
        Aufloesung = setup.Aufloesung;
        Abteilung = setup.Abteilung;
        Pruefer = setup.Pruefer;
        Usl = setup.Usl;
        Lsl = setup.Lsl;
        Nominal = setup.Nominal;
        RequiredIndex = setup.RequiredIndex;
        // Each of these three setters may rebuild the round, which clears any entered values.
        SampleGroupSize = setup.SampleGroupSize;
        Werkzeugmodus = setup.Werkzeugmodus;
        Kavitaetenanzahl = setup.Kavitaetenanzahl;
        // Keep the saved creation date so BuildSetup does not fall back to DateTime.Now.
        _erstelltAm = setup.ErstelltAm;

        // Use the reported revision.
        MerkeRevision(revision);

        // Entries are recreated with this view model's open and remove handlers attached.
        Dokumente.Clear();
        foreach (var d in setup.Dokumente)
        {
            Dokumente.Add(new SeriesDokumentEintrag(d.Bezeichnung, d.Dateipfad, DokumentOeffnen, DokumentEntfernen, d.Originalname));
        }

        // The fingerprint is taken after every field and document is set, so it reflects exactly
        // the loaded state. The evaluation then reloads the measurements for this part number.
        _geladenerFingerprint = SeriesInputGuard.Fingerprint(BuildSetup());
        AktualisiereAuswertung();
    }

    /// <summary>
    /// Snapshot of the form as a new SeriesSetup, with new SeriesDokument objects for the
    /// documents. The first call without a creation date stores the current time, so later
    /// snapshots repeat the same date.
    /// </summary>
    private SeriesSetup BuildSetup() => new()
    {
        Teilenummer = Teilenummer,
        Bauteil = Bauteil,
        Merkmal = Merkmal,
        Zeichnungsrevision = Zeichnungsrevision,
        ZeichnungDateipfad = ZeichnungDateipfad,
        ZeichnungOriginalname = ZeichnungOriginalname,
        Pruefmittel = Pruefmittel,
        Maschine = Maschine,
        PruefmittelNummer = PruefmittelNummer,
        Kalibrierzertifikat = Kalibrierzertifikat,
        KalibrierGueltigBis = KalibrierGueltigBis,
        Aufloesung = Aufloesung,
        Abteilung = Abteilung,
        Pruefer = Pruefer,
        Usl = Usl,
        Lsl = Lsl,
        Nominal = Nominal,
        RequiredIndex = RequiredIndex,
        SampleGroupSize = SampleGroupSize,
        Werkzeugmodus = Werkzeugmodus,
        Kavitaetenanzahl = Kavitaetenanzahl,
        Dokumente = Dokumente.Select(d => new SeriesDokument
        {
            Bezeichnung = d.Bezeichnung,
            Dateipfad = d.Dateipfad,
            Originalname = d.Originalname
        }).ToArray(),
        ErstelltAm = _erstelltAm ?? (_erstelltAm = DateTime.Now).Value
    };

    /// <summary>
    /// Saves only the setup. It needs a part number and a valid number of values per round. A part
    /// number that differs from the loaded one sends expected revision 0, which the repository
    /// treats as a new series.
    /// </summary>
    private void SetupSpeichern()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!SeriesSetupValidation.IsValidSampleGroupSize(SampleGroupSize))
        {
            MessageBox.Show(SampleGroupSizeValidationRule.InvalidValueMessage(SampleGroupSize), "Invalid Number of Values per Round", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Revision check: a new part number is stored as the first version (0); otherwise save only if no other workstation has saved a newer state in the meantime.
            var neueRevision = _repository.SaveSetup(BuildSetup(), ErwarteteRevision);
            MerkeGespeichertenStand(neueRevision);
            MessageBox.Show("Setup for part number '" + Teilenummer + "' has been saved.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            ZeigeSpeicherfehler("Setup could not be saved", ex);
        }
    }

    /// <summary>
    /// Saves the setup and then appends one round. The checks run in order: part number, values per
    /// round, complete tolerance data with USL above LSL, every field filled with no invalid text,
    /// then a prompt for implausible values.
    /// </summary>
    private void RundeSpeichern()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!SeriesSetupValidation.IsValidSampleGroupSize(SampleGroupSize))
        {
            MessageBox.Show(SampleGroupSizeValidationRule.InvalidValueMessage(SampleGroupSize), "Invalid Number of Values per Round", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The round is saved together with the current setup - without a resolution the series cannot be evaluated.
        if (!Usl.HasValue || !Lsl.HasValue || !Nominal.HasValue || !Aufloesung.HasValue)
        {
            MessageBox.Show("Please fill in Resolution, USL, LSL, and Nominal before saving the round.", "Incomplete Tolerance Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Usl.Value <= Lsl.Value)
        {
            MessageBox.Show("USL must be greater than LSL.", "Invalid Tolerance Limits", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An invalid text entry keeps the last valid value in the binding, so the page's
        // validation errors also count as incomplete.
        var rundeUnvollstaendig = HasValidationErrors || (IstMehrfachwerkzeug
            ? NeueRundeKavitaeten.Any(k => k.HatUnvollstaendigeWerte)
            : NeueRunde.Any(m => m.Value is null));
        if (rundeUnvollstaendig)
        {
            MessageBox.Show(
                "Please fill in all fields before saving the round.\n\nAn empty field contains no measurement value. If a field is additionally outlined in RED, it contains text, but an invalid entry (e.g. a typo such as an extra decimal separator) instead of a valid measurement value.",
                "Incomplete Round",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var uslWert = Usl.Value;
        var lslWert = Lsl.Value;

        // Collects values more than five tolerance widths beyond either limit, using the active
        // mode's fields.
        var unplausibel = IstMehrfachwerkzeug
            ? NeueRundeKavitaeten.SelectMany(k => k.Werte).Where(w => w is not null && IstUnplausibel(w.Value, uslWert, lslWert)).Select(w => w!.Value).ToList()
            : NeueRunde.Where(m => m.Value is not null && IstUnplausibel(m.Value.Value, uslWert, lslWert)).Select(m => m.Value!.Value).ToList();
        if (unplausibel.Count > 0)
        {
            // en-US formatting gives a decimal point regardless of the user's culture.
            var werteListe = string.Join(", ", unplausibel.Select(w => w.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("en-US"))));
            var frage = $"The following measurement value(s) are far outside the tolerance (LSL {Lsl:0.0000} / USL {Usl:0.0000}):\n{werteListe}\n\n"
                      + "This looks like a typing or reading error. Save anyway?";
            // Yes is the default, since such values may be genuine; No returns and leaves the
            // round in the form.
            if (EnglishYesNoDialog.Show(frage, "Implausible Measurement Value", MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            // Save the setup first (as the new revision if successful), then append the measurement round.
            var nachSetup = _repository.SaveSetup(BuildSetup(), ErwarteteRevision);
            MerkeGespeichertenStand(nachSetup);

            // The setup revision is recorded before the append, so if appending fails the next
            // save expects the setup's revision rather than an older one.
            long nachRunde;
            if (IstMehrfachwerkzeug)
            {
                // Each cavity's values are paired with their cavity number. Null values were
                // already ruled out by the completeness check.
                var messwerte = NeueRundeKavitaeten
                    .SelectMany(k => k.Werte.Select(wert => (k.Kavitaet, wert: wert!.Value)))
                    .ToList();
                // One timestamp covers the whole round. The history later groups values into
                // rounds by identical timestamps.
                nachRunde = _repository.AppendMeasurements(Teilenummer, DateTime.Now, messwerte);
            }
            else
            {
                var rundenWerte = NeueRunde.Select(m => m.Value!.Value).ToArray();
                nachRunde = _repository.AppendMeasurements(Teilenummer, DateTime.Now, rundenWerte);
            }

            // Adopt the new revision only if no other change came in between.
            if (nachRunde == nachSetup + 1)
            {
                // Example: the setup is saved as 8 and the append returns 9, so 9 is adopted. If
                // the append returns 10, another change came in between; 8 stays the expectation
                // and the next poll shows the stale hint.
                MerkeRevision(nachRunde);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            ZeigeSpeicherfehler("Round could not be saved", ex);
            return; // On a save error leave the input fields unchanged.
        }

        // The fields are cleared only after a successful save; the error path above returns
        // earlier and keeps them.
        NeueRundeNeuAufbauen(); // Clear the input fields for the next round.
        AktualisiereAuswertung();
    }

    /// <summary>
    /// Worked example: LSL 9.8 and USL 10.2 give a width of 0.4 and a margin of 2.0. Values from
    /// 7.8 to 12.2 pass, while 12.3 or 7.7 count as implausible.
    /// </summary>
    private bool IstUnplausibel(double wert, double usl, double lsl)
    {
        var randabstand = (usl - lsl) * AusreisserSchwellenfaktor;
        return wert < lsl - randabstand || wert > usl + randabstand;
    }

    private const double AusreisserSchwellenfaktor = 5; // Fixed 5x tolerance width in both directions.

    /// <summary>
    /// Reloads all measurements, then refreshes the count, command states, correction log, history
    /// and capacity hint, and finally the single-feature or multi-cavity evaluation. A storage
    /// error only sets the connection hint and leaves every display as it was.
    /// </summary>
    private void AktualisiereAuswertung()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            return;
        }

        IReadOnlyList<SeriesMeasurementPoint> messwerte;
        try
        {
            messwerte = _repository.LoadMeasurements(Teilenummer);
        }
        catch (DataStorageException ex)
        {
            _verbindungsProblem = CoreMessages.Describe(ex);
            AktualisiereHinweisAnzeige();
            return;
        }

        _lastMesswerte = messwerte;
        GesamtAnzahl = messwerte.Count;
        NeueSerieBeginnenCommand.RaiseCanExecuteChanged();
        MesswertKorrigierenCommand.RaiseCanExecuteChanged();

        // The correction log must come first, because the history reads Korrekturprotokoll.Count
        // to decide whether to mark corrected values.
        AktualisiereKorrekturprotokoll();
        AktualisiereHistorie(messwerte);

        // The threshold comes from the repository. The hint only recommends a new series; nothing
        // is blocked.
        ZeigeKapazitaetsHinweis = messwerte.Count >= SeriesRepository.EmpfohleneMaximalgroesse;
        KapazitaetsHinweis = ZeigeKapazitaetsHinweis
            ? $"This series has {messwerte.Count} measurement values - starting a new series is recommended from approx. 500 values (see button below)."
            : "";

        // An empty series resets every result, so neither the PDF command nor the chart use values
        // from an earlier series.
        if (messwerte.Count == 0)
        {
            AuswertungText = "No measurement values recorded in this series yet.";
            RegelkarteText = "No measurement values recorded in this series yet.";
            ZeigeEinlaufphaseHinweis = false;
            EinlaufphaseHinweisText = "";
            _lastEvaluation = null;
            _lastKavitaetErgebnisse = null;
            AuswertungChartImage = null;
            SavePdfCommand.RaiseCanExecuteChanged();
            return;
        }

        // Per cavity separate capability results (multi-cavity tool) - no pooling across cavities.
        if (IstMehrfachwerkzeug)
        {
            AktualisiereAuswertungMehrfachwerkzeug(messwerte);
            return;
        }

        // Control chart first, so its frozen baseline can feed the tool chart after the evaluation.
        AktualisiereRegelkarte(messwerte);

        // Tolerances can be incomplete here because a setup can be saved without them; the control
        // chart text above is still shown.
        if (!Usl.HasValue || !Lsl.HasValue || !Nominal.HasValue || Usl.Value <= Lsl.Value)
        {
            AuswertungText = "Evaluation not possible - USL must be greater than LSL (see Setup).";
            _lastEvaluation = null;
            AuswertungChartImage = null;
            SavePdfCommand.RaiseCanExecuteChanged();
            return;
        }

        // The chart receives _lastRegelkarte, which was set by AktualisiereRegelkarte just above.
        AuswertungChartImage = SeriesAuswertungChartBuilder.Build(
            messwerte,
            Lsl.Value,
            Nominal.Value,
            Usl.Value,
            IstMehrfachwerkzeug,
            Kavitaetenanzahl,
            _lastRegelkarte);

        // Calculate as soon as at least 2 values exist - early readings stay possible.
        var evaluation = SeriesEvaluationCalculator.Calculate(BuildSetup(), messwerte, SeriesEvaluationCalculator.StandardFensterGroesse);
        _lastEvaluation = evaluation;
        SavePdfCommand.RaiseCanExecuteChanged();

        // With fewer than 2 values the result is not available; only the count is shown and the
        // PDF command stays disabled.
        if (!evaluation.IsAvailable)
        {
            AuswertungText = $"Assessable from 2 measurement values (currently {evaluation.TotalSampleCount}).";
            return;
        }

        var shortTerm = evaluation.ShortTerm!;
        var longTerm = evaluation.LongTerm!;
        // Cp and Cpk show n/a when the short-term window cannot provide them, while Pp and Ppk are
        // always printed.
        var cp = shortTerm.IsShortTermAvailable ? $"{shortTerm.Cp:0.000}" : "n/a";
        var cpk = shortTerm.IsShortTermAvailable ? $"{shortTerm.Cpk:0.000}" : "n/a";

        // A zero-variance flag from either window adds one shared warning.
        var nullstreuungHinweis = shortTerm.HasZeroVarianceWarning || longTerm.HasZeroVarianceWarning
            ? "\n\nWARNING: result not plausible (zero variance) - all measurement values of the affected data set are identical. Most common cause: an incorrectly entered data set. Please check the measurement data."
            : "";
        AuswertungText =
            $"Short-term snapshot (last {evaluation.ShortTermSampleCount} values):\n" +
            $"  Mean:  {shortTerm.Mean:0.0000}\n" +
            $"  {shortTerm.ShortTermIndexLabel}:   {cp}\n" +
            $"  {shortTerm.ShortTermIndexKLabel}:  {cpk}\n\n" +
            $"Long-term (all {evaluation.TotalSampleCount} values of the series):\n" +
            $"  Mean:  {longTerm.Mean:0.0000}\n" +
            $"  Pp:   {longTerm.Pp:0.000}\n" +
            $"  Ppk:  {longTerm.Ppk:0.000}\n\n" +
            $"Requirement: {RequiredIndex:0.00}" +
            nullstreuungHinweis;
    }

    /// <summary>Series evaluation of a multi-cavity tool: per cavity separate capability results, control limits pooled across all cavities.</summary>
    private void AktualisiereAuswertungMehrfachwerkzeug(IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        // Resets the single-feature results so neither the single report path nor the single
        // control chart work with values from before a mode switch.
        _lastEvaluation = null;
        _lastRegelkarte = null;

        if (!Usl.HasValue || !Lsl.HasValue || !Nominal.HasValue || Usl.Value <= Lsl.Value)
        {
            AuswertungText = "Evaluation not possible - USL must be greater than LSL (see Setup).";
            RegelkarteText = "Evaluation not possible - USL must be greater than LSL (see Setup).";
            ZeigeEinlaufphaseHinweis = false;
            EinlaufphaseHinweisText = "";
            _lastKavitaetErgebnisse = null;
            AuswertungChartImage = null;
            SavePdfCommand.RaiseCanExecuteChanged();
            return;
        }

        var setup = BuildSetup();
        var proKavitaet = new List<(int Kavitaet, IReadOnlyList<SeriesMeasurementPoint> Werte)>();
        var ergebnisseProKavitaet = new Dictionary<int, SeriesEvaluationResult>();

        // Only cavities 1 to Kavitaetenanzahl are evaluated. Measurements stored under another
        // cavity number, such as cavity 4 after the count drops from 4 to 3, are left out.
        for (var kavitaet = 1; kavitaet <= Kavitaetenanzahl; kavitaet++)
        {
            var werte = messwerte.Where(m => m.Kavitaet == kavitaet).ToList();
            proKavitaet.Add((kavitaet, werte));
            ergebnisseProKavitaet[kavitaet] = SeriesEvaluationCalculator.Calculate(setup, werte, SeriesEvaluationCalculator.StandardFensterGroesse);
        }

        // Common control limits pooled across all cavities.
        var regelkarte = SeriesControlChartCalculator.CalculatePooled(setup, proKavitaet);

        // Every cavity result shares the same pooled control chart object.
        var ergebnisse = new List<SeriesKavitaetErgebnis>();
        foreach (var (kavitaet, werte) in proKavitaet)
        {
            ergebnisse.Add(new SeriesKavitaetErgebnis
            {
                Kavitaet = kavitaet,
                Evaluation = ergebnisseProKavitaet[kavitaet],
                Regelkarte = regelkarte,
                Messwerte = werte
            });
        }

        _lastKavitaetErgebnisse = ergebnisse;
        SavePdfCommand.RaiseCanExecuteChanged();

        // One result line per cavity - averaging cavities into one Cp/Cpk hides a single bad cavity.
        var textZeilen = new List<string>();
        foreach (var ergebnis in ergebnisse)
        {
            textZeilen.Add(BuildKavitaetAuswertungText(ergebnis));
        }

        AuswertungText = $"Requirement: {RequiredIndex:0.00}\n\n{string.Join("\n\n", textZeilen)}";

        RegelkarteText = BuildGepoolteRegelkarteText(regelkarte);
        // The run-in info box counts pooled rounds against the baseline the calculator requires.
        if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
        {
            ZeigeEinlaufphaseHinweis = true;
            EinlaufphaseHinweisText = $"Run-in phase: {regelkarte.VorhandeneRundenAnzahl} of {regelkarte.BenoetigteBaselineAnzahl} rounds recorded, " +
                "until the common control limits (control chart, pooled across all cavities) are available.";
        }
        else
        {
            ZeigeEinlaufphaseHinweis = false;
            EinlaufphaseHinweisText = "";
        }

        AuswertungChartImage = SeriesAuswertungChartBuilder.Build(
            messwerte,
            Lsl.Value,
            Nominal.Value,
            Usl.Value,
            IstMehrfachwerkzeug,
            Kavitaetenanzahl,
            regelkarte);
    }

    /// <summary>
    /// Outside the run-in phase both control limits are dereferenced with !, so the calculator must
    /// supply them whenever the status is not Einlaufphase.
    /// </summary>
    private static string BuildGepoolteRegelkarteText(SeriesControlChartResult regelkarte)
    {
        if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
        {
            return $"Run-in phase - common control limits (pooled across all cavities) not yet available.\n" +
                   $"({regelkarte.VorhandeneRundenAnzahl} of {regelkarte.BenoetigteBaselineAnzahl} rounds recorded)";
        }

        var text = "Common control limits (pooled across all cavities):\n" +
                   $"Center line={regelkarte.CenterLine:0.0000}  UCL={regelkarte.UpperControlLimit:0.0000}  LCL={regelkarte.LowerControlLimit:0.0000}";

        // Each cavity mean is compared with the common limits, bounds included. Example: LCL 9.95,
        // UCL 10.05 and a mean of 10.07 give OUTSIDE.
        if (regelkarte.NestMittelwerte is { Count: > 0 } nestMittel)
        {
            var vergleich = nestMittel.Select(n =>
            {
                var imGrenzbereich = n.Mittelwert >= regelkarte.LowerControlLimit!.Value &&
                                     n.Mittelwert <= regelkarte.UpperControlLimit!.Value;
                return $"Cavity {n.Kavitaet}: mean={n.Mittelwert:0.0000}  ({(imGrenzbereich ? "within the common limits" : "OUTSIDE the common limits")})";
            });
            text += "\n\nCavity means for comparison:\n" + string.Join("\n", vergleich);
        }

        return text;
    }

    /// <summary>
    /// Builds one line per cavity. The label is padded to 9 characters and each index is
    /// right-aligned in 8, so the lines form columns in a fixed-width font.
    /// </summary>
    private static string BuildKavitaetAuswertungText(SeriesKavitaetErgebnis ergebnis)
    {
        if (!ergebnis.Evaluation.IsAvailable)
        {
            return $"{ergebnis.Label,-9}" + "assessable from 2 measurement values (currently " + $"{ergebnis.Evaluation.TotalSampleCount}).";
        }

        var shortTerm = ergebnis.Evaluation.ShortTerm!;
        var longTerm = ergebnis.Evaluation.LongTerm!;
        var cp = shortTerm.IsShortTermAvailable ? shortTerm.Cp.ToString("0.000") : "n/a";
        var cpk = shortTerm.IsShortTermAvailable ? shortTerm.Cpk.ToString("0.000") : "n/a";
        var pp = longTerm.Pp.ToString("0.000");
        var ppk = longTerm.Ppk.ToString("0.000");
        var nullstreuungHinweis = shortTerm.HasZeroVarianceWarning || longTerm.HasZeroVarianceWarning
            ? "  -- WARNING: zero variance, result not plausible, check measurement data."
            : "";

        return $"{ergebnis.Label,-9}Cp={cp,8}  Cpk={cpk,8}  Pp={pp,8}  Ppk={ppk,8}  (n={ergebnis.Evaluation.TotalSampleCount}){nullstreuungHinweis}";
    }

    /// <summary>
    /// Single-feature control chart. During the run-in phase it shows progress instead of limits
    /// and turns on the info box; after that it lists the frozen limits.
    /// </summary>
    private void AktualisiereRegelkarte(IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        var regelkarte = SeriesControlChartCalculator.Calculate(BuildSetup(), messwerte);
        _lastRegelkarte = regelkarte;

        if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
        {
            // Not an error message - the limits are built automatically after enough rounds.
            RegelkarteText = $"Run-in phase - control limits not yet available.\n" + $"({regelkarte.VorhandeneRundenAnzahl} of {regelkarte.BenoetigteBaselineAnzahl} rounds recorded)";
            ZeigeEinlaufphaseHinweis = true;
            EinlaufphaseHinweisText = $"Run-in phase: {regelkarte.VorhandeneRundenAnzahl} of {regelkarte.BenoetigteBaselineAnzahl} rounds recorded, " +
                "until the control limits (control chart) are available.";
            return;
        }

        ZeigeEinlaufphaseHinweis = false;
        EinlaufphaseHinweisText = "";

        // The calculator chooses between I-MR and X-bar/R; only the heading text differs here.
        var diagrammTypText = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr
            ? "I-MR Control Chart (one value per measurement)"
            : "X-bar/R Control Chart (subgroup)";
        RegelkarteText =
            $"{diagrammTypText} - control limits frozen (basis: first {regelkarte.BenoetigteBaselineAnzahl} rounds).\n\n" +
            $"Center line:            {regelkarte.CenterLine:0.0000}\n" +
            $"Upper control limit:  {regelkarte.UpperControlLimit:0.0000}\n" +
            $"Lower control limit:  {regelkarte.LowerControlLimit:0.0000}\n\n" +
            $"Variation - center line: {regelkarte.StreuungCenterLine:0.0000}\n" +
            $"Variation - UCL:        {regelkarte.StreuungUpperControlLimit:0.0000}\n" +
            $"Variation - LCL:        {regelkarte.StreuungLowerControlLimit:0.0000}\n\n" +
            "Recalculation only deliberately via 'Start New Series'.";
    }

    /// <summary>
    /// Rebuilds the log from storage sorted by correction time, newest first. The cavity column
    /// flag follows the current mode.
    /// </summary>
    private void AktualisiereKorrekturprotokoll()
    {
        Korrekturprotokoll.Clear();
        foreach (var k in LadeKorrekturenSicher().OrderByDescending(k => k.KorrigiertAm))
        {
            Korrekturprotokoll.Add(new SeriesKorrekturAnzeige
            {
                ZeitpunktText = k.Zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss"),
                Kavitaet = k.Kavitaet,
                MehrfachwerkzeugAnzeigen = IstMehrfachwerkzeug,
                AlterWertText = k.AlterWert.ToString("0.0000"),
                NeuerWertText = k.NeuerWert.ToString("0.0000"),
                KorrigiertAmText = k.KorrigiertAm.ToString("yyyy-MM-dd HH:mm:ss")
            });
        }

        OnPropertyChanged(nameof(HatKorrekturen));
    }

    /// <summary>
    /// Opens the correction dialog with the current expected revision and refreshes the evaluation
    /// afterwards if anything changed. Teilenummer! relies on the command being enabled only while
    /// stored measurements exist, which requires a part number.
    /// </summary>
    private void MesswertKorrigieren()
    {
        // Any message box inside the correction dialog (e.g. the revision confirmation) pauses the poll.
        _korrekturDialogOffen = true;
        try
        {
            SeriesMesswertKorrekturWindow korrekturDialog;
            try
            {
                korrekturDialog = new SeriesMesswertKorrekturWindow(_repository, Teilenummer!, IstMehrfachwerkzeug, ErwarteteRevision);
                korrekturDialog.ShowDialog();
            }
            catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
            {
                MessageBox.Show("The measurement values could not be loaded:\n"
                                + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The revision and the evaluation are updated only when the dialog reports a change.
            if (korrekturDialog.WurdeGeaendert)
            {
                // Corrections adjust the revision - otherwise the stale-status indicator appears for the user's own correction as well.
                if (korrekturDialog.RevisionFuerAufrufer is { } neueRevision)
                {
                    // Only the revision is adopted. The setup itself did not change, so the
                    // fingerprint stays as it is.
                    MerkeRevision(neueRevision);
                }

                AktualisiereAuswertung();
            }
        }
        finally
        {
            _korrekturDialogOffen = false;
        }
    }

    /// <summary>
    /// Rebuilds the history from the loaded measurements, marking corrected values with " *".
    /// Single-feature mode shows one row per round with its mean; multi-cavity mode shows a table.
    /// </summary>
    private void AktualisiereHistorie(IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        HistorieRunden.Clear();

        // Corrections are loaded again only when the log, filled just before, has entries;
        // otherwise an empty set is used.
        var korrigierteRowIndexe = Korrekturprotokoll.Count > 0
            ? LadeKorrekturenSicher().Select(k => k.RowIndex).ToHashSet()
            : [];

        // Group consecutive values that were written together (timestamps identical within a round).
        var runden = new List<(DateTime Zeitpunkt, List<SeriesMeasurementPoint> Werte)>();
        var index = 0;
        // Groups consecutive values with equal timestamps. Example: timestamps t1, t1, t1, t2, t2
        // give two rounds of 3 and 2 values. Equal timestamps that are not adjacent form separate
        // rounds.
        while (index < messwerte.Count)
        {
            var zeitpunkt = messwerte[index].Zeitpunkt;
            var werte = new List<SeriesMeasurementPoint>();
            while (index < messwerte.Count && messwerte[index].Zeitpunkt == zeitpunkt)
            {
                werte.Add(messwerte[index]);
                index++;
            }

            runden.Add((zeitpunkt, werte));
        }

        if (IstMehrfachwerkzeug)
        {
            // One row per measurement with one column per cavity (values side by side, not as an expanded mean per round).
            HistorieMehrfachAnsicht = BuildHistorieMehrfachTabelle(runden, korrigierteRowIndexe);
            return;
        }

        HistorieMehrfachAnsicht = null;
        var anzeigen = new List<SeriesHistorieRundeAnzeige>();
        for (var i = 0; i < runden.Count; i++)
        {
            var (zeitpunkt, werte) = runden[i];
            // Every group holds at least one value, so the average always has input.
            var mittelwert = werte.Average(w => w.Wert);
            var einzelteile = string.Join("; ", werte.Select(p => p.Wert.ToString("0.0000") + (korrigierteRowIndexe.Contains(p.RowIndex) ? " *" : "")));

            anzeigen.Add(new SeriesHistorieRundeAnzeige
            {
                RundeNr = i + 1,
                ZeitpunktText = zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss"),
                WerteText = einzelteile,
                MittelwertText = mittelwert.ToString("0.0000")
            });
        }

        // Newest round first.
        for (var i = anzeigen.Count - 1; i >= 0; i--)
        {
            // Adding in reverse order puts the last group in storage order at the top.
            HistorieRunden.Add(anzeigen[i]);
        }
    }

    /// <summary>
    /// One column per cavity, up to Kavitaetenanzahl, plus timestamp and a running measurement
    /// number across all rounds.
    /// </summary>
    private DataView BuildHistorieMehrfachTabelle(
        IReadOnlyList<(DateTime Zeitpunkt, List<SeriesMeasurementPoint> Werte)> runden,
        HashSet<int> korrigierteRowIndexe)
    {
        var table = new DataTable();
        table.Columns.Add("Timestamp", typeof(string));
        table.Columns.Add("Measurement", typeof(int));
        for (var k = 1; k <= Kavitaetenanzahl; k++)
        {
            table.Columns.Add($"Cavity {k}", typeof(string));
        }

        var messungsnummer = 0;
        foreach (var (zeitpunkt, werte) in runden)
        {
            var jeKavitaet = new Dictionary<int, List<SeriesMeasurementPoint>>();
            foreach (var punkt in werte)
            {
                if (!jeKavitaet.TryGetValue(punkt.Kavitaet, out var liste))
                {
                    liste = new List<SeriesMeasurementPoint>();
                    jeKavitaet[punkt.Kavitaet] = liste;
                }

                liste.Add(punkt);
            }

            // A round with cavity 1 values [a, b] and cavity 2 value [c] gives 2 rows. The second
            // row's cavity 2 cell stays empty.
            var maxKavitaetsWerte = jeKavitaet.Values.Select(l => l.Count).DefaultIfEmpty(0).Max();
            for (var zeile = 0; zeile < maxKavitaetsWerte; zeile++)
            {
                messungsnummer++;
                var row = table.NewRow();
                // The timestamp is written only on the last row of each round, so each round shows
                // one time.
                row["Timestamp"] = zeile == maxKavitaetsWerte - 1 ? zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss") : "";
                row["Measurement"] = messungsnummer;
                for (var k = 1; k <= Kavitaetenanzahl; k++)
                {
                    var spalte = $"Cavity {k}";
                    if (jeKavitaet.TryGetValue(k, out var kavitaetsWerte) && zeile < kavitaetsWerte.Count)
                    {
                        var punkt = kavitaetsWerte[zeile];
                        row[spalte] = punkt.Wert.ToString("0.0000") + (korrigierteRowIndexe.Contains(punkt.RowIndex) ? " *" : "");
                    }
                    else
                    {
                        row[spalte] = "";
                    }
                }

                table.Rows.Add(row);
            }
        }

        return table.DefaultView;
    }

    /// <summary>
    /// Archives the current measurements in storage after a confirmation whose default is Yes. The
    /// repository checks the expected revision, as the setup save does.
    /// </summary>
    private void NeueSerieBeginnen()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            return;
        }

        var bestaetigung = EnglishYesNoDialog.Show(
            $"Close the current series ({GesamtAnzahl} measurement values) and start a new, empty series for part number '{Teilenummer}'?\n\n" +
            "The existing measurement values are NOT lost - they are archived with a timestamp.",
            "Start New Series",
            MessageBoxImage.Question,
            MessageBoxResult.Yes);

        if (bestaetigung != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Revision check as with the setup - only if no other workstation has saved a newer state in the meantime.
            var neueRevision = _repository.StartNewSeries(Teilenummer, ErwarteteRevision);
            // Only the revision changes; the setup fingerprint is kept.
            MerkeRevision(neueRevision);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
        {
            ZeigeSpeicherfehler("New series could not be started", ex);
            return;
        }

        // Runs only after success, so the display then shows the emptied series.
        AktualisiereAuswertung();
    }

    private void SavePdf()
    {
        // The single-feature report also needs a control chart result, which
        // AktualisiereRegelkarte sets in every single-feature evaluation that has measurements.
        var singleVerfuegbar = !IstMehrfachwerkzeug && _lastEvaluation is not null && _lastEvaluation.IsAvailable && _lastRegelkarte is not null;
        var mehrfachVerfuegbar = IstMehrfachwerkzeug && _lastKavitaetErgebnisse is { } e && e.Any(k => k.Evaluation.IsAvailable);
        if (!singleVerfuegbar && !mehrfachVerfuegbar)
        {
            MessageBox.Show("There are not yet enough measurement values for a report (at least 2 required).", "No Result Available", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested file name combines today's date and the part number.
        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyy-MM-dd}_Series_{Teilenummer}_Report.pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save Report as PDF"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The report number and company branding are fetched only after the user has chosen a
            // file.
            var reportNumber = ReportNumberProvider.GetNext();
            var company = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            // The multi-cavity tool gets its own report layout with the per-cavity results.
            var document = IstMehrfachwerkzeug
                ? SeriesReportDocument.BuildMehrfachwerkzeug(this, _lastKavitaetErgebnisse, reportNumber, company)
                : SeriesReportDocument.Build(this, _lastEvaluation!, _lastRegelkarte!, _lastMesswerte, reportNumber, company);

            document.GeneratePdf(dialog.FileName);

            // Open the saved report in the PDF viewer.
            try
            {
                // UseShellExecute lets the system's default application for PDF files open the
                // report.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Opening it is a convenience only - the report has been saved.
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
        {
            MessageBox.Show("Report could not be saved:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Does nothing without a drawing. Any exception while opening is shown to the user and leaves
    /// the form unchanged.
    /// </summary>
    private void OeffneZeichnung()
    {
        if (ZeichnungDateipfad is null)
        {
            return;
        }

        try
        {
            DrawingViewer.OeffneZeichnung(ZeichnungDateipfad, ZeichnungOriginalname);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Drawing could not be opened:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Stores the chosen file for this part number, adds it to the list and saves the setup so the
    /// stored setup references it. A part number is required because the repository files the
    /// document under it.
    /// </summary>
    private void DokumentHinzufuegen()
    {
        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first before attaching a document.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Document",
            Filter = "Document (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The label is the file name without extension; the stored path comes back from
            // SaveDocument.
            var bezeichnung = Path.GetFileNameWithoutExtension(dialog.FileName);
            var dateipfad = _repository.SaveDocument(Teilenummer, bezeichnung, dialog.FileName);
            Dokumente.Add(new SeriesDokumentEintrag(bezeichnung, dateipfad, DokumentOeffnen, DokumentEntfernen, Path.GetFileName(dialog.FileName)));

            // Persist the new document reference as well - revision check as with the setup save.
            var revision = _repository.SaveSetup(BuildSetup(), ErwarteteRevision);
            MerkeGespeichertenStand(revision);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            ZeigeSpeicherfehler("Document could not be attached", ex);
        }
    }

    private void DokumentOeffnen(SeriesDokumentEintrag eintrag)
    {
        try
        {
            DrawingViewer.OeffneDokument(eintrag.Dateipfad, eintrag.Dateiname);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Document could not be opened:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Tries to delete the file, removes the entry and then saves the setup. Delete errors are
    /// ignored so the list entry can still be removed.
    /// </summary>
    private void DokumentEntfernen(SeriesDokumentEintrag eintrag)
    {
        try
        {
            File.Delete(eintrag.Dateipfad);
        }
        catch (IOException)
        {
            // File missing or locked - removing it from the list is enough.
        }
        catch (UnauthorizedAccessException)
        {
            // Read-only storage/protected files cannot be deleted by the user anyway.
        }

        // The entry is removed even when the file could not be deleted.
        Dokumente.Remove(eintrag);

        // Persist the removal.
        if (!string.IsNullOrWhiteSpace(Teilenummer))
        {
            try
            {
                var revision = _repository.SaveSetup(BuildSetup(), ErwarteteRevision);
                MerkeGespeichertenStand(revision);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                ZeigeSpeicherfehler("Removing the document could not be saved", ex);
            }
        }
    }
}
