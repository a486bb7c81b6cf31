/*
 * Drives a series measurement screen for one part number. It holds the setup fields and the
 * current measurement round, stores them through SeriesRepository with an expected revision, and
 * rebuilds capability figures, control chart text, chart image and history after each load or
 * save. Loading records the stored revision and a fingerprint of the setup, and a successful save
 * records the revision it returns. A 5-second DispatcherTimer polls the stored revision in the
 * background and raises a notice when the state is stale or the data folder is unreachable; it
 * pauses while the correction dialog is open. Unsaved inputs go to a conflict backup before a
 * refresh overwrites them or when a save fails, and a backup can be loaded back into the round.
 * Changing values per round, tool mode or cavity count rebuilds the input collections.
 */
using Microsoft.Win32;
using MsaTool.App.Administration;
using MsaTool.App.Charts;
using MsaTool.App.Common;
using MsaTool.App.Reports;
using MsaTool.Core.DataStorage;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SeriesCapability;
using QuestPDF.Fluent;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace MsaTool.App.ViewModels
{
    public sealed partial class SeriesViewModel : ObservableObject
    {
        /// <summary>
        /// Storage access for setup, revisions, snapshots, measurements, corrections and documents.
        /// Several callers turn its DataStorageException into the connection notice instead of an
        /// error dialog.
        /// </summary>
        private readonly SeriesRepository _repository;

        private string _bauteil = "";
        private string _merkmal = "";
        private string _teilenummer = "";
        private string _zeichnungsrevision = "";
        private string? _zeichnungDateipfad;
        private string? _zeichnungOriginalname;
        private string _pruefmittel = "";
        private string _maschine = "";
        private string _pruefmittelNummer = "";
        private string _kalibrierzertifikat = "";
        private DateTime? _kalibrierGueltigBis;
        private double? _aufloesung;
        private string _abteilung = "";
        private string _pruefer = "";
        private double? _usl;
        private double? _lsl;
        private double? _nominal;
        /// <summary>
        /// Only holds until the constructor assigns the operator default through the RequiredIndex
        /// setter.
        /// </summary>
        private double _requiredIndex = 1.33;
        /// <summary>
        /// Assigning the field does not run the setter, so the constructor calls
        /// NeueRundeNeuAufbauen itself to create the first five input rows.
        /// </summary>
        private int _sampleGroupSize = 5;
        private SeriesWerkzeugModus _werkzeugmodus = SeriesWerkzeugModus.Einzelmerkmal;
        /// <summary>
        /// This initial value bypasses the 1..16 clamp in the Kavitaetenanzahl setter.
        /// </summary>
        private int _kavitaetenanzahl = 2;
        /// <summary>
        /// Null for a new series until the first BuildSetup call fixes it to the current time.
        /// Later setups reuse that value, and LoadFromSetup replaces it with the stored one.
        /// </summary>
        private DateTime? _erstelltAm;

        // Stand ERST beim LADEN bzw. nach dem ERFOLGREICHEN SPEICHERN gemerkt, nicht aus der
        // Maske: sonst würde die eigene Maske das eigene Speichern überschreiben und der
        // Revisionsabgleich würde nie anschlagen.
        private long _geladeneRevision;
        /// <summary>
        /// Trimmed part number that _geladeneRevision belongs to. ErwarteteRevision uses the
        /// revision only while the trimmed mask value matches it exactly, case-sensitive.
        /// </summary>
        private string? _geladeneTeilenummer;

        // Wird im UI-Thread gesetzt (Timer-Callback nach await der Hintergrund-Prüfung).
        private bool _standVeraltet;
        /// <summary>
        /// Who changed the series, on which machine and when. It is filled only while
        /// _standVeraltet is true and is cleared whenever a revision is remembered.
        /// </summary>
        private RevisionInfo? _letzteFremdAenderung;
        // Grund des letzten fehlgeschlagenen Zugriffs (z. B. Datenordner plötzlich weg); bleibt
        // bis zum nächsten erfolgreichen Zugriff stehen.
        private string? _verbindungsProblem;

        // Hintergrund-Prüfung einzeln halten, damit nie zwei Prüfungen parallel laufen
        // (Tick-Intervall 5 s, Abfrage selbst kann länger dauern).
        private bool _pruefungLaeuft;

        // Solange der Korrektur-Dialog offen ist, setzt die Hintergrund-Prüfung weder
        // Hinweis noch Stand-Markierung; die Anzeige wird nach dem Schließen des Dialogs
        // mit dem nächsten Tick aufgeholt.
        private bool _korrekturDialogOffen;

        /// <summary>
        /// Null while polling is stopped. StartePruefungAufAenderungen also uses it as its "already
        /// started" flag.
        /// </summary>
        private DispatcherTimer? _aenderungsTimer;

        // Snapshot des GELADENEN Setups (Feldwerte + Werkzeugmodus + Kavitäten). Die Maske ist
        // ein mutables Objekt; aus ihr allein kann nicht entschieden werden, ob Aktualisieren
        // ungespeicherte Anwendereingaben verwerfen würde. Gesichert wird über den gemeinsamen SeriesInputGuard.
        private string? _geladenerFingerprint;

        /// <summary>
        /// Last single-feature evaluation. It is null in multi-cavity mode, before any data and
        /// when tolerances are invalid, and it decides whether the PDF command is enabled.
        /// </summary>
        private SeriesEvaluationResult? _lastEvaluation;
        /// <summary>
        /// Last control chart result: the single chart in single-feature mode, the pooled chart in
        /// multi-cavity mode. It is passed to the chart builder and the report.
        /// </summary>
        private SeriesControlChartResult? _lastRegelkarte;
        /// <summary>
        /// Per-cavity results of the last multi-cavity evaluation. The PDF command and the
        /// multi-cavity report read them.
        /// </summary>
        private IReadOnlyList<SeriesKavitaetErgebnis>? _lastKavitaetErgebnisse;
        /// <summary>
        /// Measurement list from the last successful load. It starts empty and stays unchanged when
        /// loading fails, and the single-feature report uses it.
        /// </summary>
        private IReadOnlyList<SeriesMeasurementPoint> _lastMesswerte = Array.Empty<SeriesMeasurementPoint>();
        private string _auswertungText = "Noch keine Messwerte in dieser Serie erfasst.";
        private string _regelkarteText = "Noch keine Messwerte in dieser Serie erfasst.";
        private string _kapazitaetsHinweis = "";
        private DataView? _historieMehrfachAnsicht;
        private ImageSource? _auswertungChartImage;
        private bool _zeigeKapazitaetsHinweis;
        private int _gesamtAnzahl;
        private bool _zeigeEinlaufphaseHinweis;
        private string _einlaufphaseHinweisText = "";

        /// <summary>
        /// Folder name passed to the conflict backup store, the branding lookup and, without an
        /// override, the operator default requirement.
        /// </summary>
        private const string ProductFolderName = "QM-Toolbox";
        /// <summary>
        /// Multiplier of the tolerance width that IstUnplausibel allows beyond each limit before
        /// asking the user to confirm.
        /// </summary>
        private const double AusreisserSchwellenfaktor = 5d;

        public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
        public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
        public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
        public string Zeichnungsrevision { get => _zeichnungsrevision; set => SetField(ref _zeichnungsrevision, value); }
        /// <summary>
        /// The display name, HatZeichnung and the open-drawing command all depend on the path, so
        /// they are raised here only when SetField reports a real change.
        /// </summary>
        public string? ZeichnungDateipfad { get => _zeichnungDateipfad; private set { if (SetField(ref _zeichnungDateipfad, value)) { OnPropertyChanged(nameof(ZeichnungDateiname)); OnPropertyChanged(nameof(HatZeichnung)); OeffneZeichnungCommand.RaiseCanExecuteChanged(); } } }
        public string? ZeichnungOriginalname { get => _zeichnungOriginalname; private set { if (SetField(ref _zeichnungOriginalname, value)) OnPropertyChanged(nameof(ZeichnungDateiname)); } }
        /// <summary>
        /// When there is no original name, the file name of the stored path is shown. A path ending
        /// in d1.pdf displays "d1.pdf".
        /// </summary>
        public string ZeichnungDateiname => ZeichnungDateipfad is null ? "Keine Zeichnung hinterlegt." : (ZeichnungOriginalname ?? Path.GetFileName(ZeichnungDateipfad));
        public bool HatZeichnung => ZeichnungDateipfad is not null;
        public string Pruefmittel { get => _pruefmittel; set => SetField(ref _pruefmittel, value); }
        public string Maschine { get => _maschine; set => SetField(ref _maschine, value); }
        public string PruefmittelNummer { get => _pruefmittelNummer; set => SetField(ref _pruefmittelNummer, value); }
        public string Kalibrierzertifikat { get => _kalibrierzertifikat; set => SetField(ref _kalibrierzertifikat, value); }
        public DateTime? KalibrierGueltigBis { get => _kalibrierGueltigBis; set => SetField(ref _kalibrierGueltigBis, value); }
        public double? Aufloesung { get => _aufloesung; set => SetField(ref _aufloesung, value); }
        public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }
        public string Pruefer { get => _pruefer; set => SetField(ref _pruefer, value); }
        public double? Usl { get => _usl; set => SetField(ref _usl, value); }
        public double? Lsl { get => _lsl; set => SetField(ref _lsl, value); }
        public double? Nominal { get => _nominal; set => SetField(ref _nominal, value); }
        /// <summary>
        /// IstAnforderungBenutzerdefiniert is computed from this value, so the setter raises it as
        /// well.
        /// </summary>
        public double RequiredIndex { get => _requiredIndex; set { if (SetField(ref _requiredIndex, value)) OnPropertyChanged(nameof(IstAnforderungBenutzerdefiniert)); } }
        /// <summary>
        /// True for any value more than 0.0001 away from both 1.33 and 1.67. For example, 1.5 gives
        /// true and 1.67004 gives false.
        /// </summary>
        public bool IstAnforderungBenutzerdefiniert => Math.Abs(RequiredIndex - 1.33) > 0.0001 && Math.Abs(RequiredIndex - 1.67) > 0.0001;
        /// <summary>
        /// A real change rebuilds both input collections and discards typed values. LoadFromSetup
        /// triggers this only when the stored value differs from the mask.
        /// </summary>
        public int SampleGroupSize { get => _sampleGroupSize; set { if (SetField(ref _sampleGroupSize, value)) NeueRundeNeuAufbauen(); } }

        // Erwartete Revision eines SPEICHERVERSUCHS: die beim Laden bzw. Speichern gemerkte
        // Revision, solange die Teilenummer unverändert ist, sonst 0.
        private long ErwarteteRevision =>
            string.Equals(Teilenummer?.Trim(), _geladeneTeilenummer, StringComparison.Ordinal)
                ? _geladeneRevision
                : 0;

        // Merkt Revision und Fingerprint des gespeicherten Setups (Grundlage für die Prüfung
        // auf ungespeicherte Eingaben).
        private void MerkeGespeichertenStand(long revision)
        {
            MerkeRevision(revision);
            // The fingerprint of what was just saved becomes the new baseline, so Aktualisieren
            // only treats edits made after this save as unsaved.
            _geladenerFingerprint = SeriesInputGuard.Fingerprint(BuildSetup());
        }

        /// <summary>
        /// Remembering a revision means the mask now matches that stored state, so the stale flag
        /// and the foreign-change details are cleared. _verbindungsProblem is left as it is; only a
        /// successful background check or Aktualisieren clears it.
        /// </summary>
        private void MerkeRevision(long revision)
        {
            _geladeneRevision = revision;
            // Stored trimmed to match the comparison in ErwarteteRevision. After loading revision
            // 7 for " A-100 ", the mask value "A-100" still expects 7, while "A-200" expects 0.
            _geladeneTeilenummer = Teilenummer?.Trim();
            _standVeraltet = false;
            _letzteFremdAenderung = null;
            AktualisiereHinweisAnzeige();
        }

        /// <summary>
        /// The notice shows for either reason. AktualitaetsHinweis picks the text.
        /// </summary>
        public bool ZeigeAktualitaetsHinweis => _standVeraltet || _verbindungsProblem is not null;

        public string AktualitaetsHinweis
        {
            get
            {
                // A connection problem outranks the stale message, because while the folder is
                // unreachable the stored revision cannot be trusted anyway.
                if (_verbindungsProblem is not null)
                {
                    return "Datenordner nicht erreichbar - die Anzeige ist möglicherweise nicht aktuell, Speichern ist erst wieder möglich, "
                        + "wenn die Verbindung besteht. Bereits eingegebene Werte bleiben erhalten. (" + _verbindungsProblem + ")";
                }
                if (!_standVeraltet)
                {
                    return "";
                }
                var wer = _letzteFremdAenderung is null ? "Ein anderer Arbeitsplatz" : _letzteFremdAenderung.ChangedBy + " auf " + _letzteFremdAenderung.Machine;
                var zeit = _letzteFremdAenderung is not null ? $" ({_letzteFremdAenderung.ChangedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss})" : "";
                // ErwarteteRevision is 0 when the mask's part number differs from the loaded one.
                // A stale state then means the entered number already has a stored series, so the
                // text offers to load it rather than announcing a change.
                return ErwarteteRevision != 0
                    ? $"Stand nicht mehr aktuell: {wer} hat die Serie geändert{zeit}. Bitte mit 'Aktualisieren' den neuen Stand laden, bevor weitergearbeitet wird."
                    : "Diese Teilenummer existiert bereits im Datenspeicher (" + wer + zeit + "). Mit 'Aktualisieren' den gespeicherten Stand laden.";
            }
        }

        private void AktualisiereHinweisAnzeige()
        {
            OnPropertyChanged(nameof(ZeigeAktualitaetsHinweis));
            OnPropertyChanged(nameof(AktualitaetsHinweis));
        }

        /// <summary>
        /// Calling this twice does nothing the second time. The DispatcherTimer ticks on the UI
        /// thread, so PruefeAufAenderungen starts there and may read the properties directly.
        /// </summary>
        public void StartePruefungAufAenderungen()
        {
            if (_aenderungsTimer is not null)
            {
                return;
            }
            _aenderungsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _aenderungsTimer.Tick += (_, _) => PruefeAufAenderungen();
            _aenderungsTimer.Start();
        }

        public void StoppePruefungAufAenderungen()
        {
            // A check already awaiting its background query still completes after this; only
            // further ticks stop. Start can later create a new timer.
            _aenderungsTimer?.Stop();
            _aenderungsTimer = null;
        }

        // Revisionsabfrage im Hintergrund, damit der UI-Thread nicht blockiert wird.
        private async void PruefeAufAenderungen()
        {
            // Three reasons to skip a tick: an earlier check still running, the correction dialog
            // open, or no part number to query.
            if (_pruefungLaeuft || _korrekturDialogOffen || string.IsNullOrWhiteSpace(Teilenummer))
            {
                return;
            }
            _pruefungLaeuft = true;
            // Copied before the await so the result can later be matched against the part number
            // the user may have typed in the meantime.
            var teilenummer = Teilenummer;
            try
            {
                // Read on the UI thread before Task.Run, so the background lambda only uses the
                // repository and captured locals.
                var erwartet = ErwarteteRevision;
                var (aktuell, fremdeAenderung) = await Task.Run(() =>
                {
                    var rev = _repository.GetRevision(teilenummer);
                    // The last-change details are queried only when the revision differs. With 7
                    // expected and 7 stored the result is (7, null); with 9 stored it is (9, last
                    // change).
                    return (rev, rev != erwartet ? _repository.GetLastChange(teilenummer) : null);
                });

                // Eingabe zwischendurch gewechselt: dieses Ergebnis gehört zur falschen Teilenummer.
                if (!string.Equals(teilenummer, Teilenummer, StringComparison.Ordinal))
                {
                    return;
                }
                // Korrekturdialog inzwischen offen: siehe Kommentar am Feld.
                if (_korrekturDialogOffen)
                {
                    return;
                }

                // ErwarteteRevision is read again here, not the captured value, because a save
                // during the await may have moved it. A successful query also ends any connection
                // notice.
                _verbindungsProblem = null;
                _standVeraltet = aktuell != ErwarteteRevision;
                _letzteFremdAenderung = _standVeraltet ? fremdeAenderung : null;
                AktualisiereHinweisAnzeige();
            }
            catch (DataStorageException ex)
            {
                // Only DataStorageException becomes a connection notice, and the stale flag keeps
                // its last value. Any other exception is swallowed so the async void handler never
                // throws into the dispatcher.
                _verbindungsProblem = ex.Message;
                AktualisiereHinweisAnzeige();
            }
            catch (Exception)
            {
                // Andere unerwartete Fehler (I/O, Rechte): letzte bekannte Anzeige stehenlassen.
            }
            finally
            {
                _pruefungLaeuft = false;
            }
        }

        /// <summary>
        /// Reloads the stored series into the mask. When SeriesInputGuard reports unsaved setup
        /// edits or measurement inputs, it first backs them up and asks for confirmation, then
        /// copies the measurement inputs back if the plan allows it.
        /// </summary>
        private void Aktualisieren()
        {
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                return;
            }

            try
            {
                // The snapshot carries setup and revision from one read, so the two-argument
                // LoadFromSetup below does not need a separate revision query.
                var snapshot = _repository.LoadSnapshot(Teilenummer);
                _verbindungsProblem = null;
                if (snapshot is null)
                {
                    // The series is gone from storage. The revision the store now reports is
                    // remembered, so the background check stops flagging it, while the fields stay
                    // in the mask.
                    MerkeRevision(_repository.GetRevision(Teilenummer));
                    MessageBox.Show(
                        "Die Serie '" + Teilenummer + "' existiert im Datenspeicher nicht mehr "
                        + "(z. B. von einem Administrator gelöscht). Die angezeigten Werte bleiben auf diesem Bildschirm stehen; "
                        + "beim nächsten Speichern wird die Serie neu angelegt.",
                        "Serie nicht mehr vorhanden", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Gemeinsamer Schutz: Änderungen an den Setup-Feldern (Teilenummer, Anforderung ...)
                // UND Messwert-Eingaben gelten als ungespeichert.
                var maske = BuildSetup();
                // The plan compares the mask with the loaded fingerprint, looks at the current
                // inputs and checks the stored setup for structural changes.
                var plan = SeriesInputGuard.Plane(maske, _geladenerFingerprint, AlleEingaben(), snapshot.Setup);

                string? gesichert = null;
                if (plan.BrauchtSicherungUndBestaetigung)
                {
                    // Sicherung VOR der Rückfrage: die Antwort "Ja" überschreibt Setup- und
                    // Modus-Ableitung. Misslingt die Sicherung, wird NICHT aktualisiert - es
                    // geht nie eine Entscheidung ohne taugliche Sicherung verloren.
                    gesichert = SichereEingaben("Vor 'Aktualisieren': ungespeicherte Eingaben", maske);
                    // Null from SichereEingaben means the backup failed. The refresh is then
                    // refused, because confirming would otherwise lose inputs that were never
                    // backed up.
                    if (gesichert is null)
                    {
                        MessageBox.Show(
                            "Ihre ungespeicherten Eingaben konnten nicht gesichert werden. Es wird NICHT aktualisiert; Ihre Eingaben bleiben unverändert in der Maske.",
                            "Aktualisieren abgebrochen", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Structural changes take precedence: inputs are not carried over, so the text
                    // says they exist only in the backup. Otherwise it says they are kept, or says
                    // nothing when there is nothing to keep.
                    var strukturHinweis = plan.StrukturGeaendert
                        ? "Die Struktur des gespeicherten Setups hat sich geändert (Werte je Runde, Werkzeugmodus oder Kavitäten). Ihre Messwerte werden deshalb NICHT automatisch übernommen und stehen nur in der Sicherung."
                        : plan.DarfMesswerteUebernehmen ? "Ihre eingegebenen Messwerte bleiben in der Messrunde erhalten." : "";
                    var setupHinweis = plan.SetupGeaendert
                        ? "Ihre ungespeicherten Änderungen an den Setup-Feldern werden durch den gespeicherten Stand ERSETZT (nur noch in der Sicherung). "
                        : "";
                    var antwort = MessageBox.Show(
                        "Sie haben ungespeicherte Eingaben.\n\n"
                        + $"Sie wurden vorab gesichert:\n{gesichert}\n\n"
                        + $"{setupHinweis}{strukturHinweis}\n\n"
                        + "Jetzt auf den gespeicherten Stand aktualisieren?\nNein = nichts ändern, Eingaben bleiben in der Maske.",
                        "Ungespeicherte Eingaben", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    // No is the default button, and only an explicit Yes goes on to reload.
                    if (antwort != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Eingaben nur übernehmen, wenn der Modus jetzt dazu passt - sonst stünden
                // Messwerte ohne Zuordnung.
                var alteRunde = plan.DarfMesswerteUebernehmen && !IstMehrfachwerkzeug
                    ? NeueRunde.Select(m => m.Value).ToArray()
                    : null;
                // Captured before LoadFromSetup, because loading may change values per round, mode
                // or cavity count, whose setters rebuild the collections empty.
                // IstMehrfachwerkzeug here still reports the mask's mode from before the reload.
                var alteKavitaeten = plan.DarfMesswerteUebernehmen && IstMehrfachwerkzeug
                    ? NeueRundeKavitaeten.Select(k => k.Werte.ToArray()).ToArray()
                    : null;

                // Replaces all fields, the revision, the documents and the fingerprint, then
                // reloads measurements and evaluation.
                LoadFromSetup(snapshot.Setup, snapshot.Revision);

                // WendeRundeAn fills only as many rows as the rebuilt collections have. Surplus
                // values are dropped, and missing ones leave fields empty.
                if (alteRunde is not null)
                {
                    WendeRundeAn(alteRunde, null);
                }
                if (alteKavitaeten is not null)
                {
                    WendeRundeAn(null, alteKavitaeten);
                }
            }
            catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
            {
                // Only storage, I/O and access errors are handled here: notice plus error dialog.
                // Any other exception leaves this method.
                _verbindungsProblem = ex.Message;
                AktualisiereHinweisAnzeige();
                MessageBox.Show("Aktualisieren nicht möglich:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared error path for every save. It backs up the mask's inputs first, then tells the
        /// user whether that worked, and marks the state stale on a DataConflictException.
        /// </summary>
        private void ZeigeSpeicherfehler(string text, Exception ex)
        {
            // Vor der Fehlermeldung die Eingaben zusätzlich sichern; misslingt das, wird es
            // ehrlich gemeldet statt eine Sicherung vorzutäuschen.
            string? konfliktSicherung = null;
            try
            {
                konfliktSicherung = SichereEingaben(text + ": " + ex.Message, BuildSetup());
            }
            catch (Exception)
            {
                // Eine misslungene Sicherung darf die Speicherfehler-Anzeige nicht verhindern.
            }
            var detail = konfliktSicherung is not null
                ? "\n\nIhre Eingaben stehen weiter in der Maske und wurden zusätzlich gesichert:\n" + konfliktSicherung
                : "\n\nHinweis: Eine zusätzliche Sicherung Ihrer Eingaben war nicht möglich. Die Eingaben stehen unverändert in der Maske - bitte nicht schließen.";
            // A conflict marks the state stale with the exception's last-change details, so the
            // notice appears at once instead of on the next tick.
            if (ex is DataConflictException conflict)
            {
                _standVeraltet = true;
                _letzteFremdAenderung = conflict.LetzteAenderung;
                AktualisiereHinweisAnzeige();
                MessageBox.Show(text + ":\n" + ex.Message + detail, "Stand nicht aktuell", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(text + ":\n" + ex.Message + detail, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Alle aktuellen Messwert-Eingaben (einzel) bzw. Schuss-Eingaben (mehrfach) -
        // Grundlage für die Prüfung auf ungespeicherte Eingaben.
        private IEnumerable<double?> AlleEingaben()
        {
            // Deferred enumeration, so it reflects the collections at the moment SeriesInputGuard
            // enumerates it, in the mode that is current when this is called.
            return IstMehrfachwerkzeug
                ? NeueRundeKavitaeten.SelectMany(k => k.Werte)
                : NeueRunde.Select(m => m.Value);
        }

        // Ungespeicherte Eingaben der Messrunde als Konfliktsicherung des Produkts sichern.
        // Gibt einen lesbaren Ort zurück, bei Misserfolg null.
        private string? SichereEingaben(string grund, SeriesSetup maske)
        {
            // Stores only the values of the active mode (Runde or Kavitaeten; the other stays
            // null), plus the structure and the full setup as JSON, so a later load can check
            // compatibility against the mask.
            var entry = new ConflictRecoveryEntry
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
                DatenJson = System.Text.Json.JsonSerializer.Serialize(maske),
            };
            var store = ConflictRecoveryStore.ForProduct(ProductFolderName);
            return store.TrySave(entry, null);
        }

        // Überträgt gesicherte Werte zeilenweise in die aktuellen Eingabefelder; überzählige
        // Werte werden ignoriert.
        private void WendeRundeAn(double?[]? runde, double?[][]? kavitaeten)
        {
            // With 5 saved values and 3 current rows, values 1 to 3 are copied and 4 and 5 are
            // ignored. With 2 saved values and 5 rows, rows 3 to 5 keep their content.
            if (runde is not null)
            {
                for (var i = 0; i < runde.Length && i < NeueRunde.Count; i++)
                {
                    NeueRunde[i].Value = runde[i];
                }
            }
            if (kavitaeten is not null)
            {
                // The same truncation applies per cavity and per shot. Cavity index k in the array
                // maps to position k in NeueRundeKavitaeten.
                for (var k = 0; k < kavitaeten.Length && k < NeueRundeKavitaeten.Count; k++)
                {
                    var schuesse = NeueRundeKavitaeten[k].Schuesse;
                    for (var i = 0; i < kavitaeten[k].Length && i < schuesse.Count; i++)
                    {
                        schuesse[i].Value = kavitaeten[k][i];
                    }
                }
            }
        }

        // Eine Konfliktsicherung in die Messrunde laden - nur Messwerte; vorhandene Eingaben
        // werden nur nach ausdrücklicher Rückfrage ersetzt.
        private void KonfliktsicherungLaden()
        {
            // Opens in the backup directory when it exists; otherwise the dialog picks its own
            // start folder.
            var store = ConflictRecoveryStore.ForProduct(ProductFolderName);
            var dlg = new OpenFileDialog
            {
                Title = "Konfliktsicherung laden (nur Messwerte)",
                Filter = "Konfliktsicherung (*.json)|*.json",
                InitialDirectory = Directory.Exists(store.Directory) ? store.Directory : null,
            };
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            try
            {
                var entry = ConflictRecoveryStore.Load(dlg.FileName);
                // Null means compatible. Any other value is a reason text shown to the user, and
                // the chosen file is not touched.
                var kompatibel = SeriesInputGuard.PruefeKompatibilitaet(entry, BuildSetup());
                if (kompatibel is not null)
                {
                    MessageBox.Show("Die Sicherung wurde NICHT geladen:\n" + kompatibel + "\n\nDie Datei bleibt unverändert erhalten:\n" + dlg.FileName,
                        "Nicht übernommen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Noch nicht gespeicherte Eingaben nicht still mit der Sicherung überschreiben.
                if (SeriesInputGuard.HatEingaben(AlleEingaben()))
                {
                    // The replacement is only confirmed with an explicit Yes; No is the default
                    // button.
                    var bestaetigung = MessageBox.Show(
                        "Die Messrunde enthält bereits Eingaben. Sie werden durch die gesicherten Werte ersetzt.\nFortfahren?",
                        "Eingaben ersetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (bestaetigung != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
                // Only the measurement arrays are applied. The setup stored in the backup's JSON
                // never reaches the mask here.
                WendeRundeAn(entry.Runde, entry.Kavitaeten);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
            {
                MessageBox.Show("Die Sicherung konnte nicht gelesen werden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private IReadOnlyList<SeriesKorrekturEintrag> LadeKorrekturenSicher()
        {
            // Ein plötzlich nicht lesbarer Datenordner soll die Bedienung nicht stoppen:
            // Hinweis setzen und ein leeres Protokoll liefern.
            try
            {
                // Reads the correction log for the current part number from storage.
                return _repository.LoadKorrekturen(Teilenummer);
            }
            catch (DataStorageException ex)
            {
                _verbindungsProblem = ex.Message;
                AktualisiereHinweisAnzeige();
                // With an empty result, both the correction log and the "*" markers in the history
                // show nothing until the next successful read.
                return Array.Empty<SeriesKorrekturEintrag>();
            }
        }

        public SeriesWerkzeugModus Werkzeugmodus
        {
            get => _werkzeugmodus;
            set
            {
                // The derived mode flags are raised and the inputs rebuilt only on a real change,
                // so assigning the same mode keeps typed values.
                if (SetField(ref _werkzeugmodus, value))
                {
                    OnPropertyChanged(nameof(IstMehrfachwerkzeug));
                    OnPropertyChanged(nameof(IstEinzelmerkmal));
                    OnPropertyChanged(nameof(MehrfachwerkzeugAktiviert));
                    NeueRundeNeuAufbauen();
                }
            }
        }

        public bool IstMehrfachwerkzeug => Werkzeugmodus == SeriesWerkzeugModus.Mehrfachwerkzeug;
        public bool IstEinzelmerkmal => !IstMehrfachwerkzeug;

        /// <summary>Set by the page while a field holds invalid text.</summary>
        public bool HasValidationErrors { get; set; }
        public bool MehrfachwerkzeugAktiviert
        {
            get => IstMehrfachwerkzeug;
            // Boolean view of the mode for a checkbox-style binding; setting it goes through the
            // Werkzeugmodus setter and its rebuild.
            set => Werkzeugmodus = value ? SeriesWerkzeugModus.Mehrfachwerkzeug : SeriesWerkzeugModus.Einzelmerkmal;
        }

        public int Kavitaetenanzahl
        {
            get => _kavitaetenanzahl;
            set
            {
                // Out-of-range input is clamped: 0 becomes 1 and 20 becomes 16. The rebuild runs
                // only when the clamped value differs from the current one.
                var clamped = Math.Clamp(value, 1, 16);
                if (SetField(ref _kavitaetenanzahl, clamped))
                {
                    NeueRundeNeuAufbauen();
                }
            }
        }

        // Historie im Mehrfachwerkzeug: gemeinsame Tabellen-Ansicht (eine Zeile je Schuss,
        // eine Spalte je Nest). null im Einzelmerkmal - dort reicht die Runden-Liste.
        public DataView? HistorieMehrfachAnsicht
        {
            get => _historieMehrfachAnsicht;
            private set => SetField(ref _historieMehrfachAnsicht, value);
        }

        /// <summary>
        /// Computed, so AktualisiereKorrekturprotokoll raises it by hand after refilling the list.
        /// </summary>
        public bool HatKorrekturen => Korrekturprotokoll.Count > 0;

        /// <summary>
        /// Both input collections are always built. Single-feature mode reads NeueRunde and
        /// multi-cavity mode reads NeueRundeKavitaeten.
        /// </summary>
        public ObservableCollection<MeasurementRow> NeueRunde { get; } = new();
        public ObservableCollection<SeriesKavitaetEingabe> NeueRundeKavitaeten { get; } = new();
        public ObservableCollection<SeriesHistorieRundeAnzeige> HistorieRunden { get; } = new();
        public ObservableCollection<SeriesKorrekturAnzeige> Korrekturprotokoll { get; } = new();
        public ObservableCollection<SeriesDokumentEintrag> Dokumente { get; } = new();

        public string AuswertungText { get => _auswertungText; set => SetField(ref _auswertungText, value); }
        public string RegelkarteText { get => _regelkarteText; set => SetField(ref _regelkarteText, value); }
        public string KapazitaetsHinweis { get => _kapazitaetsHinweis; set => SetField(ref _kapazitaetsHinweis, value); }
        public ImageSource? AuswertungChartImage { get => _auswertungChartImage; private set => SetField(ref _auswertungChartImage, value); }
        public bool ZeigeKapazitaetsHinweis { get => _zeigeKapazitaetsHinweis; set => SetField(ref _zeigeKapazitaetsHinweis, value); }
        public int GesamtAnzahl { get => _gesamtAnzahl; set => SetField(ref _gesamtAnzahl, value); }
        public bool ZeigeEinlaufphaseHinweis { get => _zeigeEinlaufphaseHinweis; set => SetField(ref _zeigeEinlaufphaseHinweis, value); }
        public string EinlaufphaseHinweisText { get => _einlaufphaseHinweisText; set => SetField(ref _einlaufphaseHinweisText, value); }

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

        public SeriesViewModel(SeriesRepository repository, string? adminProductFolderNameOverride = null)
        {
            _repository = repository;
            RundeSpeichernCommand = new RelayCommand(RundeSpeichern);
            // Starting a new series and correcting values both need stored measurements.
            // AktualisiereAuswertung re-raises CanExecute after it sets GesamtAnzahl.
            NeueSerieBeginnenCommand = new RelayCommand(NeueSerieBeginnen, () => GesamtAnzahl > 0);
            ZeichnungAuswaehlenCommand = new RelayCommand(ZeichnungAuswaehlen);
            OeffneZeichnungCommand = new RelayCommand(OeffneZeichnung, () => HatZeichnung);
            // The PDF command is enabled when the single evaluation is available or at least one
            // cavity evaluation is. SavePdf checks again, because the mode may have changed since.
            SavePdfCommand = new RelayCommand(SavePdf, () => (_lastEvaluation is { IsAvailable: true }) || (_lastKavitaetErgebnisse?.Any(e => e.Evaluation.IsAvailable) ?? false));
            MesswertKorrigierenCommand = new RelayCommand(MesswertKorrigieren, () => GesamtAnzahl > 0);
            SetupSpeichernCommand = new RelayCommand(SetupSpeichern);
            DokumentHinzufuegenCommand = new RelayCommand(DokumentHinzufuegen);
            AktualisierenCommand = new RelayCommand(Aktualisieren);
            KonfliktsicherungLadenCommand = new RelayCommand(KonfliktsicherungLaden);
            // Standard = aktueller Default aus Betreiber-Settings, später pro Messung änderbar
            RequiredIndex = DefaultRequirementProvider.GetCurrentDefault(adminProductFolderNameOverride ?? ProductFolderName);
            // Field initializers do not run the SampleGroupSize or Kavitaetenanzahl setters, so
            // the first input rows are built here.
            NeueRundeNeuAufbauen();
        }

        private void NeueRundeNeuAufbauen()
        {
            // With 3 values per round and 2 cavities this creates rows 1 to 3 and cavity inputs 1
            // and 2, each sized for 3 values. Earlier entries are discarded.
            NeueRunde.Clear();
            // At least one row is created even when SampleGroupSize is 0 or negative.
            for (var i = 1; i <= Math.Max(1, SampleGroupSize); i++)
            {
                NeueRunde.Add(new MeasurementRow(i, null));
            }

            NeueRundeKavitaeten.Clear();
            for (var k = 1; k <= Math.Max(1, Kavitaetenanzahl); k++)
            {
                NeueRundeKavitaeten.Add(new SeriesKavitaetEingabe(k, SampleGroupSize));
            }
        }

        // Lädt den gespeicherten Setup-Stand in die Maske und merkt dessen aktuelle Revision.
        public void LoadFromSetup(SeriesSetup setup)
        {
            // Starts at 0, so when the revision query fails the mask is loaded without a
            // remembered revision.
            long revision = 0;
            try
            {
                // Bei einem Fehler bleibt Revision 0 und die Anzeige gilt als
                // ungeschützt; der nächste Speicherversuch merkt es dann allemal.
                revision = _repository.GetRevision(setup.Teilenummer);
            }
            catch (DataStorageException ex)
            {
                _verbindungsProblem = ex.Message;
            }
            // The overload's MerkeRevision raises the notice, so a connection problem set above
            // becomes visible.
            LoadFromSetup(setup, revision);
        }

        // Aufrufer, die bereits eine konsistente Momentaufnahme haben, reichen deren Revision direkt durch.
        public void LoadFromSetup(SeriesSetup setup, long revision)
        {
            Bauteil = setup.Bauteil;
            Merkmal = setup.Merkmal;
            // Must be assigned before MerkeRevision below, because MerkeRevision stores the
            // trimmed Teilenummer alongside the revision.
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
            // These three setters rebuild the input collections only when the stored value differs
            // from the mask, so loading the same structure keeps the current inputs.
            SampleGroupSize = setup.SampleGroupSize;
            Werkzeugmodus = setup.Werkzeugmodus;
            Kavitaetenanzahl = setup.Kavitaetenanzahl;
            _erstelltAm = setup.ErstelltAm;
            // Clears any stale marker, because the mask now matches the given revision.
            MerkeRevision(revision);

            Dokumente.Clear();
            foreach (var d in setup.Dokumente)
            {
                // Each entry gets the open and remove callbacks of this view model, so removal
                // triggers the setup save in DokumentEntfernen.
                Dokumente.Add(new SeriesDokumentEintrag(d.Bezeichnung, d.Dateipfad, DokumentOeffnen, DokumentEntfernen, d.Originalname));
            }

            // Taken after Dokumente is refilled, because BuildSetup includes the document list in
            // the fingerprint.
            _geladenerFingerprint = SeriesInputGuard.Fingerprint(BuildSetup());
            // Reloads measurements from storage for the newly loaded part number.
            AktualisiereAuswertung();
        }

        private SeriesSetup BuildSetup()
        {
            // Builds the setup from the current mask values. The first call also fixes _erstelltAm
            // to this time, so the creation time stays constant across later saves.
            var now = DateTime.Now;
            _erstelltAm ??= now;
            return new SeriesSetup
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
                    Originalname = d.Originalname,
                }).ToArray(),
                ErstelltAm = _erstelltAm.Value,
            };
        }

        /// <summary>
        /// Saves only the setup fields, refusing an empty part number or an invalid number of
        /// values per round.
        /// </summary>
        private void SetupSpeichern()
        {
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen.", "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!SeriesSetupValidation.IsValidSampleGroupSize(SampleGroupSize))
            {
                MessageBox.Show(SeriesSetupValidation.InvalidSampleGroupSizeMessage(SampleGroupSize), "Ungültige Werteanzahl je Messrunde",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // On success, the returned revision and a fresh fingerprint become the baseline
                // for the next save and for Aktualisieren.
                MerkeGespeichertenStand(_repository.SaveSetup(BuildSetup(), ErwarteteRevision));
                MessageBox.Show($"Setup für Teilenummer '{Teilenummer}' wurde gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                ZeigeSpeicherfehler("Setup konnte nicht gespeichert werden", ex);
            }
        }


        /// <summary>
        /// Checks part number, values per round, complete tolerances, USG below OSG, complete
        /// inputs and plausibility in this order, then saves the setup and appends the round.
        /// Inputs are cleared only when both writes succeeded.
        /// </summary>
        private void RundeSpeichern()
        {
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen.", "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!SeriesSetupValidation.IsValidSampleGroupSize(SampleGroupSize))
            {
                MessageBox.Show(SeriesSetupValidation.InvalidSampleGroupSizeMessage(SampleGroupSize), "Ungültige Werteanzahl je Messrunde",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (Usl is null || Lsl is null || Nominal is null || Aufloesung is null)
            {
                MessageBox.Show("Bitte Auflösung, OSG, USG und Nennmaß ausfüllen, bevor die Runde gespeichert wird.",
                    "Unvollständige Toleranzangaben", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both values are known to be non-null here; equal limits are rejected as well.
            if (Usl <= Lsl)
            {
                MessageBox.Show("OSG muss größer sein als USG.", "Ungültige Toleranzgrenzen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // In multi-cavity mode a cavity reports incomplete values itself. An invalid text
            // entry keeps the last valid value in the binding, so the page's validation errors
            // also count as incomplete here.
            var vollstaendig = !HasValidationErrors && (IstMehrfachwerkzeug
                ? NeueRundeKavitaeten.All(k => !k.HatUnvollstaendigeWerte)
                : NeueRunde.All(m => m.Value is not null));
            if (!vollstaendig)
            {
                MessageBox.Show("Bitte alle Felder ausfüllen, bevor die Runde gespeichert wird.\n\n"
                    + "Ein leeres Feld enthält keinen Messwert. Ist ein Feld zusätzlich ROT umrandet, steht dort zwar Text, aber eine "
                    + "ungültige Eingabe (z.B. ein Tippfehler wie ein überzähliges Komma) statt eines gültigen Messwerts.",
                    "Unvollständige Runde", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Plausibilität: ein Messwert weit außerhalb der Toleranz ist fast immer ein
            // Tipp-/Ablesefehler - Nachfrage vor dem Speichern.
            double uslWert = Usl!.Value;
            double lslWert = Lsl!.Value;
            // Collects every entered value that IstUnplausibel rejects, in input order, for a
            // single confirmation covering all of them.
            var unplausibel = IstMehrfachwerkzeug
                ? NeueRundeKavitaeten.SelectMany(k => k.Werte).Where(w => w is not null && IstUnplausibel(w.Value, uslWert, lslWert)).Select(w => w!.Value).ToList()
                : NeueRunde.Where(m => m.Value is not null && IstUnplausibel(m.Value.Value, uslWert, lslWert)).Select(m => m.Value!.Value).ToList();
            if (unplausibel.Count > 0)
            {
                // Formatted with German decimal commas and four places, so 12.3 is shown as
                // "12,3000".
                var werte = string.Join(", ", unplausibel.Select(w => w.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))));
                if (MessageBox.Show(
                        $"Folgende(r) Messwert(e) liegen weit außerhalb der Toleranz (USG {Lsl:0.0000} / OSG {Usl:0.0000}):\n{werte}\n\n"
                        + "Das wirkt wie ein Tipp- oder Ablesefehler. Trotzdem speichern?",
                        "Unplausibler Messwert", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            try
            {
                // The setup is saved first with the expected revision. Its returned revision is
                // the reference for checking the append result below.
                var revision = _repository.SaveSetup(BuildSetup(), ErwarteteRevision);
                MerkeGespeichertenStand(revision);
                long neueRevision;
                if (IstMehrfachwerkzeug)
                {
                    // Pairs each value with its cavity number. The null-forgiving access relies on
                    // the completeness check above having rejected empty values.
                    var werte = NeueRundeKavitaeten.SelectMany(k => k.Werte.Select(wert => (kavitaet: k.Kavitaet, wert: wert!.Value))).ToList();
                    // All values of the round share one DateTime.Now, which AktualisiereHistorie
                    // later uses to group them into rounds.
                    neueRevision = _repository.AppendMeasurements(Teilenummer!, DateTime.Now, werte);
                }
                else
                {
                    var runde = NeueRunde.Select(m => m.Value!.Value).ToArray();
                    neueRevision = _repository.AppendMeasurements(Teilenummer!, DateTime.Now, runde);
                }

                // Die erwartete Revision MUSS für den nächsten Speicherversuch
                // mitschließen - prüft nur auf genau den erwarteten Folgewert, ein eventuell
                // dazwischen gespeicherter fremder Wert wird so NICHT als Stand übernommen.
                if (neueRevision == revision + 1)
                {
                    // Example: the setup save returns 12. An append result of 13 is remembered. A
                    // result of 14 leaves 12 in place, so the background check sees 14 against 12
                    // and shows the stale notice.
                    MerkeRevision(neueRevision);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                // Returns before the rebuild, so the typed values stay in the mask after a failed
                // save.
                ZeigeSpeicherfehler("Runde konnte nicht gespeichert werden", ex);
                return;
            }

            // Reached only after both writes succeeded: empties the round and reloads the
            // evaluation.
            NeueRundeNeuAufbauen();
            AktualisiereAuswertung();
        }

        // Bewusst großzügig: nur ganz offensichtliche Ausreißer (weiter als das Fünffache der
        // Toleranzbreite außerhalb der Grenzen) zählen.
        private bool IstUnplausibel(double wert, double usl, double lsl)
        {
            // With OSG 10.1 and USG 9.9 the width is 0.2 and the reserve 1.0, so values outside
            // 8.9 to 11.1 count as implausible; 11.2 is flagged and 11.05 is not.
            var reserve = (usl - lsl) * AusreisserSchwellenfaktor;
            return wert < lsl - reserve || wert > usl + reserve;
        }

        /// <summary>
        /// Reloads all measurements, then updates count, commands, correction log, history and
        /// capacity notice before branching into the empty, multi-cavity or single-feature
        /// evaluation.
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
                // On failure the previous results and texts stay on screen; only the notice
                // changes.
                messwerte = _repository.LoadMeasurements(Teilenummer);
            }
            catch (DataStorageException ex)
            {
                _verbindungsProblem = ex.Message;
                AktualisiereHinweisAnzeige();
                return;
            }
            _lastMesswerte = messwerte;
            GesamtAnzahl = messwerte.Count;
            NeueSerieBeginnenCommand.RaiseCanExecuteChanged();
            MesswertKorrigierenCommand.RaiseCanExecuteChanged();
            // Must run before AktualisiereHistorie, which reads Korrekturprotokoll.Count to decide
            // whether to load corrected row indexes.
            AktualisiereKorrekturprotokoll();
            AktualisiereHistorie(messwerte);

            // The notice appears once the count reaches the repository's recommended maximum.
            ZeigeKapazitaetsHinweis = messwerte.Count >= SeriesRepository.EmpfohleneMaximalgroesse;
            KapazitaetsHinweis = ZeigeKapazitaetsHinweis
                ? $"Diese Serie hat {messwerte.Count} Messwerte - Pelvotor empfiehlt ab ca. {SeriesRepository.EmpfohleneMaximalgroesse} eine neue Serie zu beginnen (siehe Button unten)."
                : "";

            // Without measurements all evaluation output is reset and the PDF command disabled.
            // The history was already cleared above.
            if (messwerte.Count == 0)
            {
                AuswertungText = "Noch keine Messwerte in dieser Serie erfasst.";
                RegelkarteText = "Noch keine Messwerte in dieser Serie erfasst.";
                ZeigeEinlaufphaseHinweis = false;
                EinlaufphaseHinweisText = "";
                _lastEvaluation = null;
                _lastKavitaetErgebnisse = null;
                AuswertungChartImage = null;
                SavePdfCommand.RaiseCanExecuteChanged();
                return;
            }

            if (IstMehrfachwerkzeug)
            {
                AktualisiereAuswertungMehrfachwerkzeug(messwerte);
                return;
            }

            // The control chart is updated before the tolerance check, so its text is current even
            // when the capability evaluation cannot run.
            AktualisiereRegelkarte(messwerte);

            if (Usl is null || Lsl is null || Nominal is null || Usl <= Lsl)
            {
                AuswertungText = "Auswertung nicht möglich - OSG muss größer sein als USG (siehe Setup).";
                _lastEvaluation = null;
                AuswertungChartImage = null;
                SavePdfCommand.RaiseCanExecuteChanged();
                return;
            }

            // The chart uses the _lastRegelkarte just set by AktualisiereRegelkarte.
            AuswertungChartImage = SeriesAuswertungChartBuilder.Build(messwerte, Lsl.Value, Nominal.Value, Usl.Value, IstMehrfachwerkzeug, Kavitaetenanzahl, _lastRegelkarte);

            // The window size decides how many of the latest values make up the short-term
            // snapshot.
            var result = SeriesEvaluationCalculator.Calculate(BuildSetup(), messwerte, SeriesEvaluationCalculator.StandardFensterGroesse);
            _lastEvaluation = result;
            SavePdfCommand.RaiseCanExecuteChanged();
            if (!result.IsAvailable)
            {
                // Below two values the calculator reports itself as unavailable; the PDF command
                // has already been re-evaluated accordingly.
                AuswertungText = $"Erst ab 2 Messwerten auswertbar (aktuell {result.TotalSampleCount}).";
                return;
            }

            var kurzzeit = result.ShortTerm;
            var langzeit = result.LongTerm;
            // The short-term indices can be unavailable while the long-term ones exist; they are
            // then shown as "n/v".
            var cpText = kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cp:0.000}" : "n/v";
            var cpkText = kurzzeit.IsShortTermAvailable ? $"{kurzzeit.Cpk:0.000}" : "n/v";
            // Hinweis: ein Ergebnis ohne Streuung ist rechnerisch
            // nicht plausibel (z. B. identische Messwerte / flacher Datensatz).
            var warnung = kurzzeit.HasZeroVarianceWarning || langzeit.HasZeroVarianceWarning
                ? "\n\nWARNUNG: Ergebnis rechnerisch nicht plausibel (Streuung = 0) - alle Messwerte der betroffenen Wertemenge sind identisch. "
                  + "Häufigste Ursache: ein fehlerhaft erfasster Messwertesatz. Bitte Messdaten prüfen."
                : "";
            AuswertungText =
                $"Kurzzeit-Schnappschuss (letzte {result.ShortTermSampleCount} Werte):\n" +
                $"  Mittelwert:  {kurzzeit.Mean:0.0000}\n" +
                $"  {kurzzeit.ShortTermIndexLabel}:   {cpText}\n" +
                $"  {kurzzeit.ShortTermIndexKLabel}:  {cpkText}\n\n" +
                $"Langzeit (alle {result.TotalSampleCount} Werte der Serie):\n" +
                $"  Mittelwert:  {langzeit.Mean:0.0000}\n" +
                $"  Pp:   {langzeit.Pp:0.000}\n" +
                $"  Ppk:  {langzeit.Ppk:0.000}\n\n" +
                $"Anforderung: {RequiredIndex:0.00}" + warnung;
        }

        // Mehrfachwerkzeug: je Nest eine eigene Serien-Bewertung (siehe SeriesEvaluationCalculator)
        // und eine gemeinsame, über alle Nester gepoolte Regelkarte (siehe SeriesControlChartCalculator).
        private void AktualisiereAuswertungMehrfachwerkzeug(IReadOnlyList<SeriesMeasurementPoint> messwerte)
        {
            // Clears the single-feature results first, so SavePdf and the chart cannot pick up
            // figures from a previous mode.
            _lastEvaluation = null;
            _lastRegelkarte = null;
            if (Usl is null || Lsl is null || Nominal is null || Usl <= Lsl)
            {
                AuswertungText = "Auswertung nicht möglich - OSG muss größer sein als USG (siehe Setup).";
                RegelkarteText = "Auswertung nicht möglich - OSG muss größer sein als USG (siehe Setup).";
                ZeigeEinlaufphaseHinweis = false;
                EinlaufphaseHinweisText = "";
                _lastKavitaetErgebnisse = null;
                AuswertungChartImage = null;
                SavePdfCommand.RaiseCanExecuteChanged();
                return;
            }

            // Messwerte je Nest gruppieren und je Nest bewerten.
            var setup = BuildSetup();
            var proKavitaet = new List<(int kavitaet, IReadOnlyList<SeriesMeasurementPoint> gruppe)>();
            var proKavitaetErgebnis = new Dictionary<int, SeriesEvaluationResult>();
            // Cavities are numbered 1 to Kavitaetenanzahl. With 3 cavities, points with Kavitaet
            // 1, 2 and 3 form three groups; points with other cavity numbers are not evaluated. An
            // empty group is still evaluated and then shows as unavailable.
            for (var kavitaet = 1; kavitaet <= Kavitaetenanzahl; kavitaet++)
            {
                var gruppe = messwerte.Where(m => m.Kavitaet == kavitaet).ToList();
                proKavitaet.Add((kavitaet, gruppe));
                proKavitaetErgebnis[kavitaet] = SeriesEvaluationCalculator.Calculate(setup, gruppe, SeriesEvaluationCalculator.StandardFensterGroesse);
            }

            // One chart for all cavities together, computed from the same groups as the per-cavity
            // results.
            var regelkarte = SeriesControlChartCalculator.CalculatePooled(setup, proKavitaet);
            _lastRegelkarte = regelkarte;

            var kavitaetErgebnisse = new List<SeriesKavitaetErgebnis>();
            foreach (var gruppe in proKavitaet)
            {
                // Every cavity result references the same pooled chart, so the report shows
                // identical control limits for each cavity.
                kavitaetErgebnisse.Add(new SeriesKavitaetErgebnis
                {
                    Kavitaet = gruppe.kavitaet,
                    Evaluation = proKavitaetErgebnis[gruppe.kavitaet],
                    Regelkarte = regelkarte,
                    Messwerte = gruppe.gruppe,
                });
            }
            _lastKavitaetErgebnisse = kavitaetErgebnisse;
            SavePdfCommand.RaiseCanExecuteChanged();

            // Je Nest Kurzzeit- UND Langzeit-Indizes anzeigen.
            var zeilen = new List<string>();
            foreach (var ergebnis in kavitaetErgebnisse)
            {
                zeilen.Add(BuildKavitaetAuswertungText(ergebnis));
            }
            AuswertungText = $"Anforderung: {RequiredIndex:0.00}\n\n" + string.Join("\n\n", zeilen);

            // Gemeinsame Eingriffsgrenzen anzeigen, je Nest den eigenen Mittelwert zum Vergleich.
            RegelkarteText = BuildGepoolteRegelkarteText(regelkarte);
            // Until enough rounds exist for the baseline, the limits are not available and the
            // run-in notice is shown.
            if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
            {
                ZeigeEinlaufphaseHinweis = true;
                EinlaufphaseHinweisText = $"Einlaufphase: {regelkarte.VorhandeneRundenAnzahl} von {regelkarte.BenoetigteBaselineAnzahl} Runden erfasst, "
                    + "bis die gemeinsamen Eingriffsgrenzen (Regelkarte, gepoolt über alle Nester) verfügbar sind.";
            }
            else
            {
                ZeigeEinlaufphaseHinweis = false;
                EinlaufphaseHinweisText = "";
            }

            AuswertungChartImage = SeriesAuswertungChartBuilder.Build(messwerte, Lsl.Value, Nominal.Value, Usl.Value, IstMehrfachwerkzeug, Kavitaetenanzahl, regelkarte);
        }

        // Text der gepoolten Eingriffsgrenzen (alle Nester zusammen) mit den Nest-Mittelwerten zum Vergleich.
        private static string BuildGepoolteRegelkarteText(SeriesControlChartResult regelkarte)
        {
            // While in the run-in phase only the progress is reported, because no limits exist
            // yet.
            if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
            {
                return "Einlaufphase - gemeinsame Eingriffsgrenzen (gepoolt über alle Nester) noch nicht verfügbar.\n"
                       + $"({regelkarte.VorhandeneRundenAnzahl} von {regelkarte.BenoetigteBaselineAnzahl} Runden erfasst)";
            }

            var kopf = "Gemeinsame Eingriffsgrenzen (gepoolt über alle Nester):\n"
                       + $"Mittellinie={regelkarte.CenterLine:0.0000}  OEG={regelkarte.UpperControlLimit:0.0000}  UEG={regelkarte.LowerControlLimit:0.0000}";

            if (regelkarte.NestMittelwerte is null || regelkarte.NestMittelwerte.Count == 0)
            {
                return kopf;
            }

            // Bounds are inclusive. With UEG 9.95 and OEG 10.05, a cavity mean of 10.05 is
            // reported as within the limits and 10.051 as outside.
            var nestZeilen = regelkarte.NestMittelwerte.Select(n =>
            {
                // Both limits are expected to be set whenever the status is not
                // Einlaufphase. The comparison includes the limits themselves.
                var flag = n.Mittelwert >= regelkarte.LowerControlLimit!.Value && n.Mittelwert <= regelkarte.UpperControlLimit!.Value
                    ? "innerhalb der gemeinsamen Grenzen"
                    : "AUSSERHALB der gemeinsamen Grenzen";
                return $"Nest {n.Kavitaet}: Mittelwert={n.Mittelwert:0.0000}  ({flag})";
            });
            return kopf + "\n\nNest-Mittelwerte zum Vergleich:\n" + string.Join("\n", nestZeilen);
        }

        private static string BuildKavitaetAuswertungText(SeriesKavitaetErgebnis ergebnis)
        {
            if (!ergebnis.Evaluation.IsAvailable)
            {
                // The label is left-aligned in 9 characters so the lines of all cavities start
                // their values in the same column.
                return $"{ergebnis.Label,-9}erst ab 2 Messwerten auswertbar (aktuell {ergebnis.Evaluation.TotalSampleCount}).";
            }

            var kurzzeit = ergebnis.Evaluation.ShortTerm;
            var langzeit = ergebnis.Evaluation.LongTerm;
            var cp = kurzzeit.IsShortTermAvailable ? kurzzeit.Cp.ToString("0.000") : "n/v";
            var cpk = kurzzeit.IsShortTermAvailable ? kurzzeit.Cpk.ToString("0.000") : "n/v";
            var pp = langzeit.Pp.ToString("0.000");
            var ppk = langzeit.Ppk.ToString("0.000");
            var warnung = kurzzeit.HasZeroVarianceWarning || langzeit.HasZeroVarianceWarning ? "  -- WARNUNG: Streuung = 0, Ergebnis nicht plausibel, Messdaten prüfen." : "";

            // Each index is right-aligned in 8 characters, so "Cp=   1.234" lines up across
            // cavities.
            return $"{ergebnis.Label,-9}Cp={cp,8}  Cpk={cpk,8}  Pp={pp,8}  Ppk={ppk,8}  " +
                   $"(n={ergebnis.Evaluation.TotalSampleCount}){warnung}";
        }

        private void AktualisiereRegelkarte(IReadOnlyList<SeriesMeasurementPoint> messwerte)
        {
            // Computes the single-feature chart from all measurements; the result is kept for the
            // chart image and the report.
            var regelkarte = SeriesControlChartCalculator.Calculate(BuildSetup(), messwerte);
            _lastRegelkarte = regelkarte;

            if (regelkarte.Status == SeriesControlChartStatus.Einlaufphase)
            {
                RegelkarteText = "Einlaufphase - Eingriffsgrenzen noch nicht verfügbar.\n"
                    + $"({regelkarte.VorhandeneRundenAnzahl} von {regelkarte.BenoetigteBaselineAnzahl} Runden erfasst)";
                ZeigeEinlaufphaseHinweis = true;
                EinlaufphaseHinweisText = $"Einlaufphase: {regelkarte.VorhandeneRundenAnzahl} von {regelkarte.BenoetigteBaselineAnzahl} Runden erfasst, "
                    + "bis die Eingriffsgrenzen (Regelkarte) verfügbar sind.";
                return;
            }

            ZeigeEinlaufphaseHinweis = false;
            EinlaufphaseHinweisText = "";

            // The calculator picks the chart type; only the label shown here depends on it.
            var kartenTyp = regelkarte.ChartTyp == SeriesChartTyp.EinzelwertImr
                ? "I-MR-Regelkarte (Einzelwert je Messzeitpunkt)"
                : "X-quer/R-Regelkarte (Messgruppe)";

            RegelkarteText =
                $"{kartenTyp} - Eingriffsgrenzen eingefroren (Basis: erste {regelkarte.BenoetigteBaselineAnzahl} Runden).\n\n" +
                $"Mittellinie:            {regelkarte.CenterLine:0.0000}\n" +
                $"Obere Eingriffsgrenze:  {regelkarte.UpperControlLimit:0.0000}\n" +
                $"Untere Eingriffsgrenze: {regelkarte.LowerControlLimit:0.0000}\n\n" +
                $"Streuung - Mittellinie: {regelkarte.StreuungCenterLine:0.0000}\n" +
                $"Streuung - OEG:         {regelkarte.StreuungUpperControlLimit:0.0000}\n" +
                $"Streuung - UEG:         {regelkarte.StreuungLowerControlLimit:0.0000}\n\n" +
                "Neuberechnung nur bewusst über 'Neue Serie beginnen' möglich.";
        }

        private void AktualisiereKorrekturprotokoll()
        {
            // Newest correction first by correction time. A failed read leaves the list empty.
            Korrekturprotokoll.Clear();
            foreach (var k in LadeKorrekturenSicher().OrderByDescending(k => k.KorrigiertAm))
            {
                Korrekturprotokoll.Add(new SeriesKorrekturAnzeige
                {
                    ZeitpunktText = k.Zeitpunkt.ToString("dd.MM.yyyy HH:mm:ss"),
                    Kavitaet = k.Kavitaet,
                    MehrfachwerkzeugAnzeigen = IstMehrfachwerkzeug,
                    AlterWertText = k.AlterWert.ToString("0.0000"),
                    NeuerWertText = k.NeuerWert.ToString("0.0000"),
                    KorrigiertAmText = k.KorrigiertAm.ToString("dd.MM.yyyy HH:mm:ss"),
                });
            }

            OnPropertyChanged(nameof(HatKorrekturen));
        }

        private void MesswertKorrigieren()
        {
            // Set for the whole dialog so background checks neither mark the state stale nor
            // change the notice while the dialog writes. The finally block resets it even when
            // opening fails.
            _korrekturDialogOffen = true;
            try
            {
                MsaTool.App.Views.SeriesMesswertKorrekturWindow fenster;
                try
                {
                    fenster = new MsaTool.App.Views.SeriesMesswertKorrekturWindow(_repository, Teilenummer!, IstMehrfachwerkzeug, ErwarteteRevision);
                    fenster.ShowDialog();
                }
                catch (Exception ex) when (ex is DataStorageException or IOException or UnauthorizedAccessException)
                {
                    MessageBox.Show("Die Messwerte konnten nicht geladen werden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Without changes nothing is reloaded. When the dialog reports a new revision, it
                // is adopted so the next save does not conflict with the dialog's own write.
                if (fenster.WurdeGeaendert)
                {
                    if (fenster.RevisionFuerAufrufer is { } revision)
                    {
                        MerkeRevision(revision);
                    }
                    AktualisiereAuswertung();
                }
            }
            finally
            {
                _korrekturDialogOffen = false;
            }
        }

        private void AktualisiereHistorie(IReadOnlyList<SeriesMeasurementPoint> messwerte)
        {
            // The groups below are built from consecutive points with the same timestamp; equal
            // timestamps that are not adjacent become separate rounds.
            HistorieRunden.Clear();

            // Korrigierte Messwerte über den RowIndex der Korrekturen markieren,
            // nicht über Zeitstempel-Strings (siehe SeriesKorrekturEintrag.RowIndex).
            var korrigierteRowIndexe = Korrekturprotokoll.Count > 0
                ? LadeKorrekturenSicher().Select(k => k.RowIndex).ToHashSet()
                : new HashSet<int>();

            // Timestamps t1, t1, t1, t2, t2 give two rounds with 3 and 2 values.
            var runden = new List<(DateTime zeitpunkt, List<SeriesMeasurementPoint> werte)>();
            var i = 0;
            while (i < messwerte.Count)
            {
                var zeitpunkt = messwerte[i].Zeitpunkt;
                var werteImGroup = new List<SeriesMeasurementPoint>();
                while (i < messwerte.Count && messwerte[i].Zeitpunkt == zeitpunkt)
                {
                    werteImGroup.Add(messwerte[i]);
                    i++;
                }
                runden.Add((zeitpunkt, werteImGroup));
            }

            if (IstMehrfachwerkzeug)
            {
                // Darstellung der tatsächlichen Schuss-Struktur (nie geglätteter Flachdatensatz):
                // eine gemeinsame Tabelle, eine Zeile je Schuss, eine Spalte je Nest. Robust auch
                // bei ungleicher Schusszahl der Nester.
                HistorieMehrfachAnsicht = BuildHistorieMehrfachTabelle(runden, korrigierteRowIndexe);
                return;
            }

            // Null hides the multi-cavity table; single-feature mode uses HistorieRunden.
            HistorieMehrfachAnsicht = null;
            var historie = new List<SeriesHistorieRundeAnzeige>();
            for (var rundeIndex = 0; rundeIndex < runden.Count; rundeIndex++)
            {
                var (zeitpunkt, werteImGroup) = runden[rundeIndex];
                var werteText = string.Join("; ", werteImGroup.Select(p =>
                    p.Wert.ToString("0.0000") + (korrigierteRowIndexe.Contains(p.RowIndex) ? " *" : "")));
                // Each group has at least one point, so Average always has input.
                var mittel = werteImGroup.Average(p => p.Wert);
                historie.Add(new SeriesHistorieRundeAnzeige
                {
                    RundeNr = rundeIndex + 1,
                    ZeitpunktText = zeitpunkt.ToString("dd.MM.yyyy HH:mm:ss"),
                    WerteText = werteText,
                    MittelwertText = mittel.ToString("0.0000"),
                });
            }

            // Neueste Runde zuerst - damit man nicht runterscrollen muss
            for (var i2 = historie.Count - 1; i2 >= 0; i2--)
            {
                // Added in reverse so the newest round is on top, while RundeNr keeps its
                // chronological number.
                HistorieRunden.Add(historie[i2]);
            }
        }

        private DataView BuildHistorieMehrfachTabelle(IReadOnlyList<(DateTime zeitpunkt, List<SeriesMeasurementPoint> werte)> runden, HashSet<int> korrigierteRowIndexe)
        {
            // One text column per cavity from 1 to Kavitaetenanzahl. Points of higher cavity
            // numbers have no column and do not appear.
            var tabelle = new DataTable();
            tabelle.Columns.Add("Zeitpunkt", typeof(string));
            tabelle.Columns.Add("Messung", typeof(int));
            for (var k = 1; k <= Kavitaetenanzahl; k++)
            {
                tabelle.Columns.Add($"Nest {k}", typeof(string));
            }

            var messungsNr = 0;
            foreach (var (zeitpunkt, punkte) in runden)
            {
                var jeKavitaet = new Dictionary<int, List<SeriesMeasurementPoint>>();
                foreach (var p in punkte)
                {
                    if (!jeKavitaet.TryGetValue(p.Kavitaet, out var liste))
                    {
                        liste = new List<SeriesMeasurementPoint>();
                        jeKavitaet[p.Kavitaet] = liste;
                    }
                    liste.Add(p);
                }

                // Tatsächliche Schusszahl dieser Runde (kann unvollständig sein).
                var schussAnzahl = jeKavitaet.Values.Select(l => l.Count).DefaultIfEmpty(0).Max();
                // A round where cavity 1 has 3 points and cavity 2 has 2 gives 3 rows. Nest 2 is
                // empty in the third row, and only that row carries the timestamp.
                for (var s = 0; s < schussAnzahl; s++)
                {
                    // Numbering continues across rounds, so Messung identifies a row in the whole
                    // series.
                    messungsNr++;
                    var zeile = tabelle.NewRow();
                    // Zeitstempel nur an der letzten Zeile der Runde
                    zeile["Zeitpunkt"] = s == schussAnzahl - 1 ? zeitpunkt.ToString("dd.MM.yyyy HH:mm:ss") : "";
                    zeile["Messung"] = messungsNr;
                    for (var k = 1; k <= Kavitaetenanzahl; k++)
                    {
                        var spalte = $"Nest {k}";
                        if (jeKavitaet.TryGetValue(k, out var liste) && s < liste.Count)
                        {
                            var punkt = liste[s];
                            // "*" marks values whose row index appears in the correction log, the
                            // same marker as in the single-feature history.
                            zeile[spalte] = punkt.Wert.ToString("0.0000") + (korrigierteRowIndexe.Contains(punkt.RowIndex) ? " *" : "");
                        }
                        else
                        {
                            zeile[spalte] = "";
                        }
                    }
                    tabelle.Rows.Add(zeile);
                }
            }

            // Returned as the table's default view for binding.
            return tabelle.DefaultView;
        }

        /// <summary>
        /// Archives the current series in storage after a confirmation and starts an empty one for
        /// the same part number.
        /// </summary>
        private void NeueSerieBeginnen()
        {
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                return;
            }

            var bestaetigung = MessageBox.Show(
                $"Aktuelle Serie ({GesamtAnzahl} Messwerte) abschließen und eine neue, leere Serie für Teilenummer '{Teilenummer}' beginnen?\n\n" +
                "Die bisherigen Messwerte gehen dabei NICHT verloren - sie werden mit Zeitstempel archiviert.",
                "Neue Serie beginnen", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (bestaetigung != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Only the revision is updated, not the fingerprint; the setup fields are
                // unchanged by this call.
                MerkeRevision(_repository.StartNewSeries(Teilenummer!, ErwarteteRevision));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
            {
                ZeigeSpeicherfehler("Neue Serie konnte nicht begonnen werden", ex);
                return;
            }

            // AktualisiereAuswertung setzt GesamtAnzahl und aktualisiert den Zustand von NeueSerieBeginnenCommand.
            AktualisiereAuswertung();
        }

        private void SavePdf()
        {
            // Both mode checks are repeated here, because the stored results may come from the
            // other mode.
            var hatEinfach = !IstMehrfachwerkzeug && _lastEvaluation is { IsAvailable: true } && _lastRegelkarte is not null;
            var hatMehrfach = IstMehrfachwerkzeug && (_lastKavitaetErgebnisse?.Any(e => e.Evaluation.IsAvailable) ?? false);
            if (!hatEinfach && !hatMehrfach)
            {
                MessageBox.Show("Es liegen noch keine ausreichenden Messwerte für einen Report vor (mind. 2 Messwerte nötig).",
                    "Kein Ergebnis vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested name is the current date as yyyyMMdd, then the part number.
            var dialog = new SaveFileDialog
            {
                FileName = $"{DateTime.Now:yyyyMMdd}_Serie_{Teilenummer}_Report.pdf",
                Filter = "PDF-Dateien (*.pdf)|*.pdf",
                Title = "Report als PDF speichern",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The report number is taken before the PDF is written, so a failing write still
                // consumes a number.
                var reportNr = ReportNumberProvider.GetNext();
                var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
                // Multi-cavity mode reports the per-cavity results; single-feature mode the
                // evaluation, chart and measurement list of the last load.
                var document = IstMehrfachwerkzeug
                    ? SeriesReportDocument.BuildMehrfachwerkzeug(this, _lastKavitaetErgebnisse, reportNr, branding)
                    : SeriesReportDocument.Build(this, _lastEvaluation!, _lastRegelkarte!, _lastMesswerte, reportNr, branding);
                document.GeneratePdf(dialog.FileName);

                try
                {
                    // Opening the finished PDF in the default viewer is optional, so any failure
                    // there is ignored; the file is already written.
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
            {
                // DataStorageException (z. B. bei der Vergabe der Report-Nummer): keinen unbehandelten Absturz.
                MessageBox.Show("Report konnte nicht gespeichert werden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the stored drawing. Any error only produces a message box.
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
                MessageBox.Show("Zeichnung konnte nicht geöffnet werden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DokumentHinzufuegen()
        {
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen, bevor ein Dokument hinterlegt wird.", "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Dokument auswählen",
                Filter = "Dokument (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var bezeichnung = Path.GetFileNameWithoutExtension(dialog.FileName);
                // The repository returns the path of the imported copy, which is what the entry
                // stores; the original file name is kept for display.
                var importiert = _repository.SaveDocument(Teilenummer!, bezeichnung, dialog.FileName);
                Dokumente.Add(new SeriesDokumentEintrag(bezeichnung, importiert, DokumentOeffnen, DokumentEntfernen, Path.GetFileName(dialog.FileName)));

                // Saving the setup persists the new document list and moves the baseline revision.
                // If this fails, the entry is still in the list in the mask.
                MerkeGespeichertenStand(_repository.SaveSetup(BuildSetup(), ErwarteteRevision));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                ZeigeSpeicherfehler("Dokument konnte nicht hinterlegt werden", ex);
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
                MessageBox.Show("Dokument konnte nicht geöffnet werden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DokumentEntfernen(SeriesDokumentEintrag eintrag)
        {
            try
            {
                // A file that cannot be deleted is ignored, and the entry is removed from the list
                // anyway.
                File.Delete(eintrag.Dateipfad);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // The entry is removed before saving, so the saved setup no longer lists it.
            Dokumente.Remove(eintrag);

            // Wie jede andere Änderung speichern, damit Revision und letzte Änderung
            // aktuell sind und andere Arbeitsplätze das Entfernen sehen.
            if (!string.IsNullOrWhiteSpace(Teilenummer))
            {
                try
                {
                    MerkeGespeichertenStand(_repository.SaveSetup(BuildSetup(), ErwarteteRevision));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
                {
                    ZeigeSpeicherfehler("Die Entfernung des Dokuments konnte nicht gespeichert werden", ex);
                }
            }
        }
    }
}
