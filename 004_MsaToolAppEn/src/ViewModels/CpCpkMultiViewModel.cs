/*
 * Collects the header data, tolerance limits and a pasted table with one column per cavity for a
 * multi-cavity capability study. It computes one capability result per cavity, combines them into
 * one overall status, and saves everything to the setup library and a PDF report. Measurement
 * values reach _cavityData through ImportMeasurements or LoadFromSetup. Calculate validates them
 * and fills _lastResults, UpdateStatusDisplay derives the status fields from those results, and
 * SaveToSetupLibrary writes a record that carries an expected revision. Command availability
 * depends on _cavityData, HasValidationErrors and _lastResults, so every change to them must be
 * followed by RaiseCanExecuteChanged. The setup repository is optional; without it, saving and
 * attaching only show a notice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.Reports;
using MsaTool.Core.DataStorage;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SetupLibrary;
using MsaTool.Core.Statistics;
using QuestPDF.Fluent;

namespace MsaTool.App.En.ViewModels
{
    /// <summary>
    /// ViewModel für den Cp/Cpk-Prozessfähigkeitsnachweis für Werkzeuge mit Mehrfachkavitäten.
    /// </summary>
    public sealed class CpCpkMultiViewModel : ObservableObject
    {
        private string _bauteil = "";
        private string _merkmal = "";
        private string _teilenummer = "";
        private string _zeichnungsrevision = "";
        /// <summary>
        /// Holds the path returned by the repository's SaveDrawing, not the path the user picked in
        /// the dialog; null means no drawing is attached.
        /// </summary>
        private string? _zeichnungDateipfad;
        /// <summary>
        /// File name as the user picked it; ZeichnungDateiname shows this in place of the stored
        /// file's name when it is set.
        /// </summary>
        private string? _zeichnungOriginalname;

        /// <summary>Beliebige weitere Dokumente zu der Teilenummer.</summary>
        public ObservableCollection<CpCpkDokumentEintrag> Dokumente { get; } = [];
        private string _werkzeugNummer = "";
        private string _pruefmittel = "";
        private string _pruefmittelNummer = "";
        private string _kalibrierzertifikat = "";
        private DateTime? _kalibrierGueltigBis;
        private string _maschine = "";
        /// <summary>
        /// Calculate refuses to run while this is null, just as it does for the three tolerance
        /// values.
        /// </summary>
        private double? _aufloesung;
        private DateTime _datum = DateTime.Today;
        private string _abteilung = "";
        private string _pruefer = "";
        /// <summary>
        /// Calculate needs Usl, Lsl and Nominal all set, and Usl strictly greater than Lsl.
        /// </summary>
        private double? _usl;
        private double? _lsl;
        private double? _nominal;
        /// <summary>
        /// The 1.33 is only an initial value; the constructor overwrites it with the default from
        /// DefaultRequirementProvider.
        /// </summary>
        private double _requiredIndex = 1.33;
        /// <summary>
        /// Stored as the int value of CapabilityMethod so it can bind to a selection index;
        /// HeaderTitle, the label properties and Calculate cast it back.
        /// </summary>
        private int _selectedMethodIndex = (int)CapabilityMethod.ProcessCapability; // Standard: Cp/Cpk
        /// <summary>
        /// The initial value 5 means sample-group mode; LoadExampleData sets 1, which makes
        /// IsEinzelteileMode true.
        /// </summary>
        private int _sampleGroupSize = 5;
        private bool _isChronological = true;
        private string _abweichungMassnahme = "";
        private string _importText = "";
        /// <summary>
        /// Shown until the first successful import or load replaces it with a cavity summary.
        /// </summary>
        private string _importSummary = "No measurement values imported yet.";
        /// <summary>
        /// One entry per cavity, holding its name and measurement values in input order. It is
        /// replaced as a whole by ImportMeasurements or LoadFromSetup and read by Calculate and
        /// SaveToSetupLibrary. CalculateCommand is enabled only while it has entries.
        /// </summary>
        private List<(string Name, List<double> Werte)> _cavityData = [];
        /// <summary>
        /// Null when the view model is opened outside the setup library; drawing, document and save
        /// actions then show a notice, and SaveToSetupLibrary returns false.
        /// </summary>
        private readonly CpCpkSetupRepository? _setupRepository;
        /// <summary>
        /// Creation time of the record; null until the first save or a load, after which every
        /// later save reuses it.
        /// </summary>
        private DateTime? _erstelltAm;

        /// <summary>
        /// Bauteil/Produktbezeichnung, die auf allen PDF-Seiten erscheint.
        /// </summary>
        public string Bauteil
        {
            get => _bauteil;
            set => SetField(ref _bauteil, value);
        }

        /// <summary>
        /// Bezeichnung des nachgewiesenen Merkmals (z. B. Maß, Gewicht, Farbe).
        /// </summary>
        public string Merkmal
        {
            get => _merkmal;
            set => SetField(ref _merkmal, value);
        }

        /// <summary>
        /// Teilenummer des Bauteils.
        /// </summary>
        public string Teilenummer
        {
            get => _teilenummer;
            set => SetField(ref _teilenummer, value);
        }

        /// <summary>
        /// Revisionsindex der Zeichnung.
        /// </summary>
        public string Zeichnungsrevision
        {
            get => _zeichnungsrevision;
            set => SetField(ref _zeichnungsrevision, value);
        }

        public string? ZeichnungDateipfad
        {
            get => _zeichnungDateipfad;
            private set
            {
                // The dependent members are refreshed only on an actual change. Without
                // RaiseCanExecuteChanged, the open-drawing command would keep its old enabled
                // state after a drawing is attached or loaded.
                if (SetField(ref _zeichnungDateipfad, value))
                {
                    OnPropertyChanged(nameof(ZeichnungDateiname));
                    OnPropertyChanged(nameof(HatZeichnung));
                    OeffneZeichnungCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string? ZeichnungOriginalname
        {
            get => _zeichnungOriginalname;
            private set
            {
                // The original name affects only the display name; HatZeichnung and the open
                // command depend on the stored path alone.
                if (SetField(ref _zeichnungOriginalname, value))
                {
                    OnPropertyChanged(nameof(ZeichnungDateiname));
                }
            }
        }

        /// <summary>
        /// With path null the text is "No drawing attached."; with a path set and no original name,
        /// the file name part of the stored path is shown.
        /// </summary>
        public string ZeichnungDateiname => ZeichnungDateipfad is null
            ? "No drawing attached."
            : (ZeichnungOriginalname ?? Path.GetFileName(ZeichnungDateipfad));

        /// <summary>
        /// Also serves as the CanExecute predicate of OeffneZeichnungCommand.
        /// </summary>
        public bool HatZeichnung => ZeichnungDateipfad is not null;

        /// <summary>
        /// Werkzeugnummer (Formenbauer-Nummer bzw. interne Werkzeugkennung).
        /// </summary>
        public string WerkzeugNummer
        {
            get => _werkzeugNummer;
            set => SetField(ref _werkzeugNummer, value);
        }

        /// <summary>
        /// Prüfmittel / Messsystem (in der Mehrfachkavitäten-Ausprägung die Bezeichnung des Lehrenträgers bzw. der Messvorrichtung).
        /// </summary>
        public string Pruefmittel
        {
            get => _pruefmittel;
            set => SetField(ref _pruefmittel, value);
        }

        /// <summary>
        /// Inventarnummer / Seriennummer des Prüfmittels (eindeutige Identifikation).
        /// </summary>
        public string PruefmittelNummer
        {
            get => _pruefmittelNummer;
            set => SetField(ref _pruefmittelNummer, value);
        }

        /// <summary>
        /// Kalibrierzertifikatsnummer.
        /// </summary>
        public string Kalibrierzertifikat
        {
            get => _kalibrierzertifikat;
            set => SetField(ref _kalibrierzertifikat, value);
        }

        /// <summary>
        /// Gültigkeitsdatum des Kalibrierzertifikats.
        /// </summary>
        public DateTime? KalibrierGueltigBis
        {
            get => _kalibrierGueltigBis;
            set => SetField(ref _kalibrierGueltigBis, value);
        }

        /// <summary>
        /// Maschine / Anlage, auf der im Mehrfachkavitäten-Serienfall produziert wird.
        /// </summary>
        public string Maschine
        {
            get => _maschine;
            set => SetField(ref _maschine, value);
        }

        /// <summary>
        /// Auflösung des Messsystems (kleinste messbare Einheit).
        /// </summary>
        public double? Aufloesung
        {
            get => _aufloesung;
            set => SetField(ref _aufloesung, value);
        }

        /// <summary>
        /// Erstellungsdatum des Nachweises.
        /// </summary>
        public DateTime Datum
        {
            get => _datum;
            set => SetField(ref _datum, value);
        }

        /// <summary>
        /// Abteilung.
        /// </summary>
        public string Abteilung
        {
            get => _abteilung;
            set => SetField(ref _abteilung, value);
        }

        /// <summary>
        /// Prüfer / Ersteller.
        /// </summary>
        public string Pruefer
        {
            get => _pruefer;
            set => SetField(ref _pruefer, value);
        }

        /// <summary>
        /// Obere Spezifikationsgrenze (USL).
        /// </summary>
        public double? Usl
        {
            get => _usl;
            set => SetField(ref _usl, value);
        }

        /// <summary>
        /// Untere Spezifikationsgrenze (LSL).
        /// </summary>
        public double? Lsl
        {
            get => _lsl;
            set => SetField(ref _lsl, value);
        }

        /// <summary>
        /// Nennmaß (Soll-Wert) der Spezifikation.
        /// </summary>
        public double? Nominal
        {
            get => _nominal;
            set => SetField(ref _nominal, value);
        }

        /// <summary>
        /// Geforderter Cpk/Ppk/Cm/Cmk-Grenzwert.
        /// </summary>
        public double RequiredIndex
        {
            get => _requiredIndex;
            set
            {
                if (SetField(ref _requiredIndex, value))
                {
                    // IstAnforderungBenutzerdefiniert is computed from RequiredIndex, so it has to
                    // be announced here. Example: 1.50 makes it true, while 1.33 and 1.67 (within
                    // 0.0001) make it false.
                    OnPropertyChanged(nameof(IstAnforderungBenutzerdefiniert));
                }
            }
        }

        /// <summary>
        /// True, wenn der hinterlegte Wert weder 1,33 noch 1,67 ist
        /// </summary>
        public bool IstAnforderungBenutzerdefiniert =>
            Math.Abs(RequiredIndex - 1.33) > 0.0001 &&
            Math.Abs(RequiredIndex - 1.67) > 0.0001;

        /// <summary>
        /// Index der ausgewählten Berechnungsmethode (1=Cm/Cmk, 2=Pp/Ppk, 3=Cp/Cpk).
        /// </summary>
        public int SelectedMethodIndex
        {
            get => _selectedMethodIndex;
            set
            {
                // HeaderTitle and both index labels are derived from this index and are announced
                // together. Any value other than MachineCapability or ProcessPerformance gets the
                // Cp/Cpk title and labels.
                if (SetField(ref _selectedMethodIndex, value))
                {
                    OnPropertyChanged(nameof(HeaderTitle));
                    OnPropertyChanged(nameof(ShortTermIndexLabel));
                    OnPropertyChanged(nameof(ShortTermIndexKLabel));
                }
            }
        }

        /// <summary>
        /// Titel der ausgewählten Betrachtungsweise, wird auf Seite 2 des PDF-Reports angezeigt.
        /// </summary>
        public string HeaderTitle => (CapabilityMethod)SelectedMethodIndex switch
        {
            CapabilityMethod.MachineCapability => "Machine Capability (Cm/Cmk) - Multi-Cavity Tooling",
            CapabilityMethod.ProcessPerformance => "Process Performance (Pp/Ppk) - Multi-Cavity Tooling",
            _ => "Process Capability (Cp/Cpk) - Multi-Cavity Tooling"
        };

        /// <summary>Anzeigename für den kurzzeitigen Index ("Cp" bzw. "Cm")</summary>
        public string ShortTermIndexLabel => SelectedMethodIndex == (int)CapabilityMethod.MachineCapability ? "Cm" : "Cp";

        /// <summary>Anzeigename für den Gesamt-Index ("Cpk" bzw. "Cmk")</summary>
        public string ShortTermIndexKLabel => SelectedMethodIndex == (int)CapabilityMethod.MachineCapability ? "Cmk" : "Cpk";

        /// <summary>
        /// Gruppengröße: 0 = Einzelteile, ≥2 = Stichprobenwerte-Modus
        /// </summary>
        public int SampleGroupSize
        {
            get => _sampleGroupSize;
            set
            {
                if (SetField(ref _sampleGroupSize, value))
                {
                    // IsEinzelteileMode is derived from the group size. Example: 0 or 1 gives
                    // true, 2 or more gives false.
                    OnPropertyChanged(nameof(IsEinzelteileMode));
                }
            }
        }

        /// <summary>
        /// True, wenn die Daten als Einzelteile erfasst werden (Gruppengröße 0 oder 1).
        /// </summary>
        public bool IsEinzelteileMode => SampleGroupSize <= 1;

        /// <summary>
        /// Messwerte werden chronologisch erfasst.
        /// </summary>
        public bool IsChronological
        {
            get => _isChronological;
            set => SetField(ref _isChronological, value);
        }

        /// <summary>
        /// Text aktuell ergriffene Maßnahmen und Begründung, wird in den Report übernommen.
        /// </summary>
        public string AbweichungMassnahme
        {
            get => _abweichungMassnahme;
            set
            {
                // The status line can switch to "CONDITIONALLY RELEASED" only when this text is
                // non-blank, so every edit recomputes the status.
                if (SetField(ref _abweichungMassnahme, value))
                {
                    UpdateStatusDisplay();
                }
            }
        }

        /// <summary>
        /// Backing field for the user's conditional-release flag, which is one of the inputs of
        /// IsConditionalRelease.
        /// </summary>
        private bool _isConditionallyReleased;

        /// <summary>
        /// Werkstück bedingt freigabefähig, z.B. nach Sortierung oder Nacharbeit
        /// </summary>
        public bool IsConditionallyReleased
        {
            get => _isConditionallyReleased;
            set
            {
                if (SetField(ref _isConditionallyReleased, value))
                {
                    // UpdateStatusDisplay returns at once while _lastResults is empty, so ticking
                    // this before any calculation only stores the flag.
                    UpdateStatusDisplay();
                }
            }
        }

        /// <summary>
        /// True, wenn alle Voraussetzungen für bedingte Freigabe erfüllt sind.
        /// </summary>
        public bool IsConditionalRelease =>
            _lastResults.Count > 0 &&
            _lastResults.All(r => !double.IsNaN(r.Capability.RelevantIndex)) &&
            _lastResults.All(r => !r.Capability.HasZeroVarianceWarning) &&
            _lastResults.Any(r => r.Capability.AllowsConditionalRelease) &&
            IsConditionallyReleased &&
            !string.IsNullOrWhiteSpace(AbweichungMassnahme);

        /// <summary>
        /// Three states: null means the question has not been answered yet, and true or false is
        /// the user's answer. Each of the three Show properties below is true for exactly one of
        /// these states.
        /// </summary>
        private bool? _msaDoneAtEntry;

        /// <summary>
        /// Antwort auf die hardcodierte Frage „Wurde der Mess-Nachweis vorab
        /// bereits durchgeführt?“ 
        /// </summary>
        public bool? MsaDoneAtEntry
        {
            get => _msaDoneAtEntry;
            set
            {
                if (SetField(ref _msaDoneAtEntry, value))
                {
                    // All three visibility flags depend on this one value and must be refreshed
                    // together, so the question, warning and confirmation never show at the same
                    // time.
                    OnPropertyChanged(nameof(ShowMsaPendingWarning));
                    OnPropertyChanged(nameof(ShowMsaDoneConfirmation));
                    OnPropertyChanged(nameof(ShowMsaQuestion));
                }
            }
        }

        /// <summary>
        /// True, wenn noch nicht mit „Ja, vorhanden“ bestätigt wurde
        /// </summary>
        public bool ShowMsaPendingWarning => MsaDoneAtEntry == false;

        /// <summary>
        /// True, wenn der MSA mit „Ja, vorhanden“ bestätigt wurde
        /// </summary>
        public bool ShowMsaDoneConfirmation => MsaDoneAtEntry == true;

        /// <summary>
        /// True, solange der Klick-Dialog angezeigt werden soll (noch keine Antwort)
        /// </summary>
        public bool ShowMsaQuestion => MsaDoneAtEntry is null;

        /// <summary>Setzt die Antwort auf „Ja, vorhanden“ (Dialogklick)</summary>
        public RelayCommand SetMsaDoneCommand { get; }

        /// <summary>Setzt die Antwort auf „Nein“ (Dialogklick)</summary>
        public RelayCommand SetMsaNotDoneCommand { get; }

        /// <summary>
        /// Eingabefeld für Copy-Paste der Messwerte (z. B. aus Excel).
        /// Format: erste Zeile mit den Spaltenüberschriften (Kavität 1, Kavität 2, …),
        /// danach die Messwerte zeilenweise – jede Spalte ist eine eigene Kavität.
        /// </summary>
        public string ImportText
        {
            get => _importText;
            set => SetField(ref _importText, value);
        }

        /// <summary>
        /// Text shown after an import or load: the number of cavities, each cavity's value count,
        /// and any parser notes.
        /// </summary>
        public string ImportSummary
        {
            get => _importSummary;
            set => SetField(ref _importSummary, value);
        }

        /// <summary>
        /// Bound list of per-cavity results. It is cleared and refilled only when Calculate
        /// produces at least one result, so a failed or fully skipped run leaves the previous list
        /// in place.
        /// </summary>
        public ObservableCollection<CavityResult> CavityResults { get; } = [];

        private string _overallStatusText = "";
        /// <summary>
        /// Results of the last Calculate run that produced any result. They drive SavePdfCommand,
        /// IsConditionalRelease and UpdateStatusDisplay, and are passed to the PDF report. The list
        /// is empty until the first calculation.
        /// </summary>
        private List<CavityResult> _lastResults = [];

        public string OverallStatusText
        {
            get => _overallStatusText;
            set => SetField(ref _overallStatusText, value);
        }

        private bool _overallIsCapable;

        /// <summary>
        /// True, wenn alle Kavitäten den Fähigkeitsindex erfüllen
        /// </summary>
        public bool OverallIsCapable
        {
            get => _overallIsCapable;
            set => SetField(ref _overallIsCapable, value);
        }

        private bool _showDeviationField;

        /// <summary>
        /// True, wenn Abweichungs-/Maßnahmenfeld sichtbar sein soll
        /// </summary>
        public bool ShowDeviationField
        {
            get => _showDeviationField;
            // Only UpdateStatusDisplay sets this; it becomes true exactly when it computes
            // hasRelevantProblem as true.
            private set => SetField(ref _showDeviationField, value);
        }

        /// <summary>
        /// Created in the constructor. CalculateCommand and SavePdfCommand have CanExecute
        /// predicates that the code re-evaluates through RaiseCanExecuteChanged whenever their
        /// inputs change.
        /// </summary>
        public RelayCommand ImportMeasurementsCommand { get; }
        public RelayCommand CalculateCommand { get; }
        public RelayCommand LoadExampleDataCommand { get; }
        public RelayCommand SavePdfCommand { get; }

        /// <summary>
        /// Hängt eine Zeichnung (PDF/JPG/PNG) an den aktuellen Spannsatz an.
        /// </summary>
        public RelayCommand ZeichnungAuswaehlenCommand { get; }

        /// <summary>
        /// Öffnet die angehängte Zeichnung im integrierten Viewer.
        /// </summary>
        public RelayCommand OeffneZeichnungCommand { get; }

        /// <summary>
        /// Explicit save with a confirmation message. Calculate, attaching a document or drawing,
        /// and removing a document save the record silently through the same SaveToSetupLibrary.
        /// </summary>
        public RelayCommand SetupSpeichernCommand { get; }
        public RelayCommand DokumentHinzufuegenCommand { get; }

        /// <summary>
        /// Hängt ein beliebiges Dokument zu der Teilenummer an.
        /// </summary>
        private void DokumentHinzufuegen()
        {
            // The document is copied into repository storage under the part number, so both the
            // repository and a non-blank part number are required.
            if (_setupRepository is null)
            {
                MessageBox.Show("Attaching documents is only possible via the setup library (open via 'Enter Part Number' on the start page).",
                    "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The part number is the key under which the repository stores both the record and its
            // files.
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Please enter a part number first before attaching a document.",
                    "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The filter limits the choice to PDF and JPEG/PNG images, the same types used for
            // drawings.
            var dialog = new OpenFileDialog
            {
                Title = "Select Document",
                Filter = "Document (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
            };
            // ShowDialog returns a bool?; a cancelled dialog or null result ends the method with
            // nothing changed.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The display name of the entry is the picked file name without its extension.
                var bezeichnung = Path.GetFileNameWithoutExtension(dialog.FileName);
                // The repository copies the file and returns the stored path. The new entry gets
                // the open and remove callbacks so it can act on itself later.
                var gespeicherterPfad = _setupRepository.SaveDocument(CpCpkWerkzeugModus.Mehrfachwerkzeug, Teilenummer, bezeichnung, dialog.FileName);
                Dokumente.Add(new CpCpkDokumentEintrag(bezeichnung, gespeicherterPfad,
                    DokumentOeffnen, DokumentEntfernen, Path.GetFileName(dialog.FileName)));
                // Persists the extended document list. On failure SaveToSetupLibrary shows its own
                // dialog, and the entry stays in the list on screen.
                SaveToSetupLibrary();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                // Only IO, access, argument and data-storage exceptions are caught here; any other
                // exception propagates to the caller.
                MessageBox.Show("Document could not be attached:\n" + CoreMessages.Describe(ex), "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Catches every exception and shows ex.Message, not CoreMessages.Describe as the attach
        /// methods do.
        /// </summary>
        private void DokumentOeffnen(CpCpkDokumentEintrag eintrag)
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

        private void DokumentEntfernen(CpCpkDokumentEintrag eintrag)
        {
            // IO and access errors while deleting the stored file are swallowed, so the entry is
            // removed from the list even when its file stays on disk.
            try { File.Delete(eintrag.Dateipfad); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Dokumente.Remove(eintrag);
            // Persists the shortened document list so the record no longer names the removed file.
            SaveToSetupLibrary();
        }

        private bool _hasValidationErrors;

        /// <summary>
        /// Wird vom View gesetzt, wenn mindestens ein Pflichtfeld leer ist.
        /// </summary>
        public bool HasValidationErrors
        {
            get => _hasValidationErrors;
            set
            {
                // Calculate is enabled only when data exist and no required field is empty, so its
                // button state must be re-evaluated here.
                if (SetField(ref _hasValidationErrors, value))
                    CalculateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Both parameters are optional. Without a repository the view model works for calculation
        /// and PDF output only, and the folder override only changes where the default requirement
        /// is read from.
        /// </summary>
        public CpCpkMultiViewModel(CpCpkSetupRepository? setupRepository = null, string? adminProductFolderNameOverride = null)
        {
            _setupRepository = setupRepository;
            ImportMeasurementsCommand = new RelayCommand(ImportMeasurements);
            // Calculate becomes available only after measurement values exist and the view reports
            // no validation errors.
            CalculateCommand = new RelayCommand(Calculate, () => _cavityData.Count > 0 && !HasValidationErrors);
            LoadExampleDataCommand = new RelayCommand(LoadExampleData);
            // PDF export needs at least one calculated cavity result.
            SavePdfCommand = new RelayCommand(SavePdf, () => _lastResults.Count > 0);
            ZeichnungAuswaehlenCommand = new RelayCommand(ZeichnungAuswaehlen);
            SetupSpeichernCommand = new RelayCommand(SetupSpeichern);
            OeffneZeichnungCommand = new RelayCommand(OeffneZeichnung, () => HatZeichnung);
            DokumentHinzufuegenCommand = new RelayCommand(DokumentHinzufuegen);
            // The two MSA buttons set the three-state answer directly; the setter then updates all
            // three visibility flags.
            SetMsaDoneCommand = new RelayCommand(() => MsaDoneAtEntry = true);
            SetMsaNotDoneCommand = new RelayCommand(() => MsaDoneAtEntry = false);

            // Goes through the RequiredIndex setter, so IstAnforderungBenutzerdefiniert is also
            // announced for the initial default value.
            RequiredIndex = DefaultRequirementProvider.GetCurrentDefault(adminProductFolderNameOverride ?? ProductFolderName);
        }

        /// <summary>
        /// Uses the same preconditions as document attachment: the repository must exist and a part
        /// number must be entered.
        /// </summary>
        private void ZeichnungAuswaehlen()
        {
            if (_setupRepository is null)
            {
                MessageBox.Show("Attaching drawings is only possible via the setup library (open via 'Enter Part Number' on the start page).",
                    "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Please enter a part number first before attaching a drawing.",
                    "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Select Drawing",
                Filter = "Drawing (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The stored path is set before saving so the record written by SaveToSetupLibrary
                // already names the new drawing.
                ZeichnungDateipfad = _setupRepository.SaveDrawing(CpCpkWerkzeugModus.Mehrfachwerkzeug, Teilenummer, dialog.FileName);
                ZeichnungOriginalname = Path.GetFileName(dialog.FileName);
                // Older drawings are removed only after the record names the new one. If the save
                // fails, the stored record still names the earlier file, and that file is kept.
                if (SaveToSetupLibrary())
                {
                    _setupRepository.RemoveSupersededDrawings(CpCpkWerkzeugModus.Mehrfachwerkzeug, Teilenummer, ZeichnungDateipfad);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
            {
                MessageBox.Show("Drawing could not be attached:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OeffneZeichnung()
        {
            // Guards direct calls; the command itself is disabled while no drawing is attached.
            if (ZeichnungDateipfad is null) return;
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
        /// Produktordner für firmenspezifische Einstellungen (Anforderungs-Standard, Firmenlogo,
        /// lokale Sicherungen).
        /// </summary>
        private const string ProductFolderName = "QM-Toolbox English";

        /// <summary>
        /// Revision dieses Datensatzes, wie sie beim Laden bzw. letzten Speichern aktuell war.
        /// 0 = noch nie gespeichert.
        /// </summary>
        private long _geladeneRevision;

        /// <summary>Teilenummer, zu der der geladene Datensatz gehört.</summary>
        private string? _geladeneTeilenummer;

        /// <summary>
        /// Turns the pasted table into _cavityData and a summary. It does not calculate; the user
        /// runs Calculate separately.
        /// </summary>
        private void ImportMeasurements()
        {
            // Blank input stops the import with a warning and leaves the previous cavity data
            // unchanged.
            if (string.IsNullOrWhiteSpace(ImportText))
            {
                MessageBox.Show("Please paste the measurement table first (e.g. copied from Excel, one column per cavity).",
                    "No Values", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The parser returns the cavities with their names and values, plus a list of warnings
            // about lines or cells it could not use.
            var result = CavityDataParser.Parse(ImportText);

            // The import fails only when no cavity has any value. Single empty cavities pass
            // through and are later skipped by Calculate for too few values.
            if (result.Cavities.Count == 0 || result.Cavities.All(c => c.Values.Count == 0))
            {
                MessageBox.Show("No valid measurement values could be recognized.", "Import Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Replaces the previous data completely. _lastResults and the status from an earlier
            // calculation stay in place until Calculate runs again.
            _cavityData = result.Cavities.Select(c => (c.Name, c.Values)).ToList();

            // Example: two columns with 40 values each give "2 cavities recognized: Cavity 1 (40),
            // Cavity 2 (40)".
            var namenString = string.Join(", ", _cavityData.Select(c => $"{c.Name} ({c.Werte.Count})"));
            var summary = $"{_cavityData.Count} cavities recognized: {namenString}";
            if (result.Warnings.Count > 0)
            {
                // At most 10 warnings are listed. Example: with 12 warnings the text says "12
                // note(s):", lists the first 10 and ends with "...".
                var detail = string.Join("\n", result.Warnings.Take(10));
                summary += $"\n\n{result.Warnings.Count} note(s):\n{detail}" + (result.Warnings.Count > 10 ? "\n..." : "");
            }

            ImportSummary = summary;
            // The new data may change whether Calculate is allowed.
            CalculateCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Faktor auf die Toleranzbreite USL-LSL, ab dem ein Messwert als unplausibel gilt.
        /// </summary>
        private const double AusreisserSchwellenfaktor = 5d;

        /// <summary>
        /// Ein Messwert liegt so weit außerhalb der Toleranz, dass es praktisch nie ein ehrlich
        /// gemessenes Teil ist, sondern ein Tippfehler beim Abschreiben der Messung.
        /// Schwelle: Abstand zum näheren Toleranzrand größer als das Fünffache der Toleranzbreite USL-LSL.
        /// </summary>
        private bool IstUnplausibel(double wert, double usl, double lsl)
        {
            // The margin is five tolerance widths beyond each limit. Example: USL 46.6 and LSL
            // 46.2 give a width of 0.4 and a margin of 2.0, so only values below 44.2 or above
            // 48.6 are flagged; the limits themselves are not.
            var randabstand = (usl - lsl) * AusreisserSchwellenfaktor;
            return wert < lsl - randabstand || wert > usl + randabstand;
        }

        private void Calculate()
        {
            // Repeats the CalculateCommand check so the method never runs on an empty cavity list.
            if (_cavityData.Count == 0)
            {
                MessageBox.Show("Please import measurement values first.", "No Measurement Values",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All four values are required, although only the three tolerance values are passed to
            // CapabilityInput.
            if (!Aufloesung.HasValue || !Usl.HasValue || !Lsl.HasValue || !Nominal.HasValue)
            {
                MessageBox.Show("Please fill in Resolution, USL, LSL, and Nominal before calculating.",
                    "Incomplete Tolerance Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var usl = Usl.Value;
            var lsl = Lsl.Value;
            var nominal = Nominal.Value;

            // Equal or reversed limits are rejected; this also keeps the tolerance width in
            // IstUnplausibel positive.
            if (usl <= lsl)
            {
                MessageBox.Show("USL must be greater than LSL.", "Invalid Tolerance Limits",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Implausible Messwerte (weit außerhalb der Toleranzgrenzen) warnen, nicht stillschweigend durchrechnen -
            // meist ein Tippfehler beim manuellen Abschreiben, der sonst die Auswertung wertlos macht.
            var alleWerte = _cavityData.SelectMany(c => c.Werte).ToList();
            // The check covers the values of all cavities together, so one flagged value in any
            // cavity triggers the question.
            var unplausibel = alleWerte.Where(wert => IstUnplausibel(wert, usl, lsl)).ToList();
            if (unplausibel.Count > 0)
            {
                // Values are listed with four decimals in en-US formatting, whatever the user's
                // culture.
                var zeile = string.Join(", ", unplausibel.Select(w => w.ToString("0.0000", CultureInfo.GetCultureInfo("en-US"))));
                // Yes is the default button. Any answer other than Yes returns before any result
                // or status is touched.
                var antwort = EnglishYesNoDialog.Show(
                    $"The following measurement value(s) are far outside the tolerance (LSL {lsl:0.0000} / USL {usl:0.0000}):\n{zeile}\n\n" +
                    "This looks like a typing or reading error. Calculate anyway?",
                    "Implausible Measurement Values",
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);
                if (antwort != MessageBoxResult.Yes) return;
            }

            // Results are collected first and published only after the loop, so an aborted run
            // leaves the previous results intact.
            var results = new List<CavityResult>();
            var skippedNames = new List<string>();

            foreach (var (name, values) in _cavityData)
            {
                // A cavity with fewer values than the Anderson-Darling minimum is skipped and
                // named later, not treated as an error.
                if (values.Count < AndersonDarlingTest.MinimumSampleSize)
                {
                    skippedNames.Add(name);
                    continue;
                }

                // Every cavity is calculated on its own, with the same limits, method, group size,
                // requirement and chronology setting.
                var input = new CapabilityInput
                {
                    Measurements = values,
                    UpperSpecLimit = usl,
                    LowerSpecLimit = lsl,
                    Nominal = nominal,
                    Method = (CapabilityMethod)SelectedMethodIndex,
                    SampleGroupSize = SampleGroupSize,
                    RequiredIndex = RequiredIndex,
                    IsChronological = IsChronological
                };

                try
                {
                    // The first cavity that throws aborts the whole run, after its error dialog;
                    // results of cavities already calculated in this run are discarded.
                    var capabilityResult = CapabilityCalculator.Calculate(input);
                    results.Add(new CavityResult { Name = name, Values = values, Capability = capabilityResult });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error calculating " + name + ":\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // The skip notice also appears when other cavities were calculated successfully.
            if (skippedNames.Count > 0)
            {
                MessageBox.Show("The following cavities have fewer than 5 measurement values (minimum for the Anderson-Darling test) and were skipped: " + string.Join(", ", skippedNames),
                    "Too Few Measurement Values", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // When every cavity was skipped, the displayed results, status and saved record stay
            // as they were.
            if (results.Count == 0)
                return;

            CavityResults.Clear();
            foreach (var r in results)
                CavityResults.Add(r);

            // _lastResults must be set before UpdateStatusDisplay, which reads it. After that the
            // PDF command is re-enabled and the record is saved, which silently does nothing
            // without a repository or part number.
            _lastResults = results;
            UpdateStatusDisplay();
            SavePdfCommand.RaiseCanExecuteChanged();
            SaveToSetupLibrary();
        }

        /// <summary>
        /// Übernimmt einen Setup-Datensatz in das ViewModel (die Teilenummer identifiziert den Eintrag).
        /// </summary>
        public void LoadFromSetup(CpCpkSetupRecord record)
        {
            // A record without cavity data belongs to the other tool mode; it is rejected before
            // any property is changed.
            if (record.Cavities is null)
                throw new ArgumentException("Record contains no multi-cavity measurement values (tool mode does not match).", nameof(record));

            Bauteil = record.Bauteil;
            Merkmal = record.Merkmal;
            Teilenummer = record.Teilenummer;
            // The revision and trimmed part number are kept so that ErwarteteRevision can send the
            // loaded revision with the next save, as long as the key is unchanged.
            _geladeneRevision = record.Revision;
            _geladeneTeilenummer = record.Teilenummer.Trim();
            Zeichnungsrevision = record.Zeichnungsrevision;
            // A missing tool number becomes an empty string, because the property and its field
            // are non-nullable.
            WerkzeugNummer = record.WerkzeugNummer ?? "";
            Pruefmittel = record.Pruefmittel;
            PruefmittelNummer = record.PruefmittelNummer;
            Kalibrierzertifikat = record.Kalibrierzertifikat;
            KalibrierGueltigBis = record.KalibrierGueltigBis;
            Maschine = record.Maschine;
            Aufloesung = record.Aufloesung;
            Datum = record.Datum;
            Abteilung = record.Abteilung;
            Pruefer = record.Pruefer;
            Usl = record.Usl;
            Lsl = record.Lsl;
            Nominal = record.Nominal;
            RequiredIndex = record.RequiredIndex;
            SelectedMethodIndex = record.SelectedMethodIndex;
            SampleGroupSize = record.SampleGroupSize;
            IsChronological = record.IsChronological;
            // This setter and the next one call UpdateStatusDisplay, which works with whatever
            // _lastResults is at that moment.
            AbweichungMassnahme = record.AbweichungMassnahme;
            IsConditionallyReleased = record.IsConditionallyReleased;
            ZeichnungDateipfad = record.ZeichnungDateipfad;
            ZeichnungOriginalname = record.ZeichnungOriginalname;
            // The document entries are rebuilt so each one gets this instance's open and remove
            // callbacks.
            Dokumente.Clear();
            foreach (var d in record.Dokumente)
                Dokumente.Add(new CpCpkDokumentEintrag(d.Bezeichnung, d.Dateipfad, DokumentOeffnen, DokumentEntfernen, d.Originalname));

            // Each value list is copied with ToList, so later changes here do not write into the
            // record's collections.
            _cavityData = record.Cavities.Select(c => (c.Name, c.Werte.ToList())).ToList();
            var namen = string.Join(", ", _cavityData.Select(c => $"{c.Name} ({c.Werte.Count})"));
            ImportSummary = $"{_cavityData.Count} cavities loaded from the setup library: {namen}";

            // The loaded cavities may make Calculate available; the results are not recalculated
            // here.
            CalculateCommand.RaiseCanExecuteChanged();
            // Ein späteres Speichern (auch nur der Dokumente) soll den Anlagetermin des
            // Nachweises nicht jedes Mal überschreiben.
            _erstelltAm = record.ErstelltAm;
        }

        private void SetupSpeichern()
        {
            if (_setupRepository is null)
            {
                MessageBox.Show("Saving the setup is only possible via the setup library (open via 'Enter Part Number' on the start page).",
                    "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Please enter a part number first.", "No Part Number",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confirms only on success. On failure SaveToSetupLibrary has already shown its own
            // dialog.
            if (SaveToSetupLibrary())
            {
                MessageBox.Show($"Setup for part number '{Teilenummer}' has been saved.", "Saved",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Erwartete Revision dieses Datensatzes: die beim Laden gelesene, sofern die Teilenummer
        /// unverändert ist - ein geänderter Schlüssel legt einen neuen Datensatz an (→ 0).
        /// </summary>
        private long ErwarteteRevision =>
            string.Equals(Teilenummer?.Trim(), _geladeneTeilenummer, StringComparison.Ordinal)
                ? _geladeneRevision
                : 0;

        /// <summary>
        /// Speichert/aktualisiert diesen Datensatz in der Setup-Bibliothek (ersetzt einen gleichen Schlüssel).
        /// Scheitert das Speichern an einem Datenkonflikt oder an einem Speicherfehler, bleiben die Eingaben
        /// und ein bereits ermitteltes Ergebnis am Bildschirm; der Dialog nennt die Ursache und, wenn möglich,
        /// den Pfad der lokalen Sicherung.
        /// </summary>
        private bool SaveToSetupLibrary()
        {
            // Returns false without any message, which lets Calculate and the attach methods call
            // it even when no repository is present.
            if (_setupRepository is null || string.IsNullOrWhiteSpace(Teilenummer))
                return false;

            // One timestamp serves as the save time and, on the first save, also as the creation
            // time.
            var jetzt = DateTime.Now;
            // The compound assignment stores the first save time in the field, so later saves and
            // the loaded creation date are kept.
            var erstelltAm = _erstelltAm ??= jetzt;
            // The record is a snapshot of every field and of the current cavity and document
            // lists; the same object is backed up locally if saving fails.
            var record = new CpCpkSetupRecord
            {
                Teilenummer = Teilenummer,
                Werkzeugmodus = CpCpkWerkzeugModus.Mehrfachwerkzeug,
                Bauteil = Bauteil,
                Merkmal = Merkmal,
                Zeichnungsrevision = Zeichnungsrevision,
                WerkzeugNummer = WerkzeugNummer,
                Pruefmittel = Pruefmittel,
                Maschine = Maschine,
                PruefmittelNummer = PruefmittelNummer,
                Kalibrierzertifikat = Kalibrierzertifikat,
                KalibrierGueltigBis = KalibrierGueltigBis,
                Aufloesung = Aufloesung,
                Datum = Datum,
                Abteilung = Abteilung,
                Pruefer = Pruefer,
                Usl = Usl,
                Lsl = Lsl,
                Nominal = Nominal,
                RequiredIndex = RequiredIndex,
                SelectedMethodIndex = SelectedMethodIndex,
                SampleGroupSize = SampleGroupSize,
                IsChronological = IsChronological,
                AbweichungMassnahme = AbweichungMassnahme,
                IsConditionallyReleased = IsConditionallyReleased,
                Cavities = _cavityData.Select(c => new CpCpkCavityMessdaten { Name = c.Name, Werte = c.Werte }).ToArray(),
                ZeichnungDateipfad = ZeichnungDateipfad,
                ZeichnungOriginalname = ZeichnungOriginalname,
                Dokumente = Dokumente.Select(d => new CpCpkDokument
                {
                    Bezeichnung = d.Bezeichnung,
                    Dateipfad = d.Dateipfad,
                    Originalname = d.Originalname
                }).ToArray(),
                ErstelltAm = erstelltAm,
                GespeichertAm = jetzt
            };

            try
            {
                // Save receives the expected revision and returns the new one. Example: with part
                // number "A" loaded, changing it to "B" makes the expected revision 0, so a new
                // record is created, and afterwards "B" with the returned revision becomes the
                // reference.
                _geladeneRevision = _setupRepository.Save(record, ErwarteteRevision);
                _geladeneTeilenummer = Teilenummer?.Trim();
                return true;
            }
            catch (DataConflictException ex)
            {
                // On a revision conflict nothing on screen is reset; the record is backed up
                // locally and the dialog shows the key and both revisions.
                var hinweis = SichereEingaben("Setup library: data not current", record);
                MessageBox.Show($"Your entries were NOT saved to the setup library:\n{CoreMessages.Describe(ex)}\n\n" +
                                "Your entries (and a result that was already calculated) remain on the screen. " +
                                "The data of the other workstation was not changed.\n\n" + hinweis +
                                $"\n\nTechnical details: key '{ex.Schluessel}', expected revision {ex.ErwarteteRevision}, " +
                                $"current revision {ex.AktuelleRevision}.",
                    "Data Not Current", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
            {
                // Unreachable or read-only storage is handled the same way: a local backup and a
                // warning, and the method returns false.
                var hinweis = SichereEingaben("Setup library not reachable/writable: " + CoreMessages.Describe(ex), record);
                MessageBox.Show("Your entries could not be saved to the setup library:\n" + CoreMessages.Describe(ex) + "\n\n" + hinweis,
                    "Library Not Updated", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }

        /// <summary>
        /// Sichert einen nicht gespeicherten Datensatz lokal, damit bereits eingegebene Messdaten nicht
        /// verloren gehen, wenn das Speichern in die Bibliothek scheitert. Neben dem Datensatz werden die
        /// Messwerte als Text abgelegt, der wieder in das Importfeld eingefügt werden kann.
        /// Rückgabe: Hinweistext für den Nutzer.
        /// </summary>
        private static string SichereEingaben(string grund, CpCpkSetupRecord record)
        {
            // The backup entry holds the whole record as JSON, tagged with the multi-cavity kind
            // and keyed by part number.
            var eintrag = new ConflictRecoveryEntry
            {
                Art = "CpCpkMehrfach",
                Schluessel = record.Teilenummer,
                Grund = grund,
                DatenJson = System.Text.Json.JsonSerializer.Serialize(record)
            };
            // Null cavity data is treated as an empty list, so the text file is still produced.
            var messwerte = ConflictRecoveryStore.MesswerteTextMehrfach(
                (record.Cavities ?? Array.Empty<CpCpkCavityMessdaten>())
                    .Select(c => (c.Name, (IReadOnlyList<double>)c.Werte.ToArray()))
                    .ToList());
            var store = ConflictRecoveryStore.ForProduct(ProductFolderName);
            // TrySave returns the backup path or null, and that result decides which of the two
            // notices the user reads.
            var pfad = store.TrySave(eintrag, messwerte);
            return pfad is null
                ? "An additional backup was not possible - please do not close the window."
                : $"Additionally backed up locally:\n{pfad}\nThe measurement values are next to it as a text file (.messwerte.txt) and can be pasted back into the import field.";
        }

        /// <summary>
        /// Baut die Statusanzeige aus den letzten Ergebnissen neu auf. Der PDF-Report liest denselben
        /// OverallStatusText.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            // With no results there is nothing to rate, and the status fields keep their previous
            // values.
            if (_lastResults.Count == 0) return;

            // Bewertet wird der Index der schlechtesten Kavität. Die Statuszeile nennt zuerst Kavitäten
            // ohne Streuung, dann instabile, dann solche mit nicht bestätigter Normalverteilung.
            if (_lastResults.All(r => double.IsNaN(r.Capability.RelevantIndex)))
            {
                // Reached only when every cavity has no index; as soon as one cavity has a valid
                // index, the normal rating below is used.
                OverallIsCapable = false;
                OverallStatusText = "NOT ASSESSABLE - Cp/Cpk not available, because the measurement values are not in chronological order according to Setup.";
                ShowDeviationField = false;
                OnPropertyChanged(nameof(IsConditionalRelease));
                return;
            }

            // The weakest and strongest cavities are chosen by RelevantIndex and appear in the
            // status text.
            var weakest = _lastResults.OrderBy(r => r.Capability.RelevantIndex).First();
            var best = _lastResults.OrderByDescending(r => r.Capability.RelevantIndex).First();
            var zeroVarianceCavities = _lastResults.Where(r => r.Capability.HasZeroVarianceWarning).ToList();
            var unstableCavities = _lastResults.Where(r => !r.Capability.IsStable).ToList();
            var normalityIssueCavities = _lastResults.Where(r => !r.Capability.IsNormalityConfirmed).ToList();
            // Each list collects the cavities with one reservation; the status title names the
            // cavities of the first non-empty list.
            var allCapable = _lastResults.All(r => r.Capability.IsCapable);

            // Eine Kavität ist nur dann wirklich fähig, wenn der Index ohne jeden Vorbehalt bewertbar ist.
            OverallIsCapable = allCapable &&
                               zeroVarianceCavities.Count == 0 &&
                               unstableCavities.Count == 0 &&
                               normalityIssueCavities.Count == 0;

            // Example: "Cavity 2 (Cpk=1.234)". The label comes from each cavity's own result, and
            // the value is always the Cpk property.
            string StatusLabel(CavityResult r) =>
                $"{r.Name} ({r.Capability.ShortTermIndexKLabel}={r.Capability.Cpk:0.000})";

            // A zero-variance cavity makes this false, so the deviation field stays hidden and
            // conditional release is impossible while any cavity has zero variance.
            bool hasRelevantProblem =
                zeroVarianceCavities.Count == 0 &&
                (unstableCavities.Count > 0 || normalityIssueCavities.Count > 0 || !allCapable);

            // The checks run in a fixed order, and only the first that applies sets the title.
            // Example: one zero-variance cavity and one unstable cavity give the zero-variance
            // title only.
            var statusTitle =
                zeroVarianceCavities.Count > 0
                    ? "RESULT NOT PLAUSIBLE (ZERO VARIANCE) - check measurement data for: " + string.Join(", ", zeroVarianceCavities.Select(r => r.Name))
                    : unstableCavities.Count > 0
                        ? "UNSTABLE - CAPABILITY ASSESSMENT NOT RELIABLE - affected: " + string.Join(", ", unstableCavities.Select(r => r.Name))
                        : normalityIssueCavities.Count > 0
                            ? "LIMITED ASSESSABILITY - normality assumption rejected or not testable for: " + string.Join(", ", normalityIssueCavities.Select(r => r.Name))
                            : allCapable
                                ? $"ALL {_lastResults.Count} CAVITIES CAPABLE (requirement {RequiredIndex:0.00} met) - weakest: {StatusLabel(weakest)}, strongest: {StatusLabel(best)}"
                                : $"NOT ALL CAVITIES CAPABLE - weakest: {StatusLabel(weakest)}, requirement {RequiredIndex:0.00} not met";

            // The conditional-release prefix requires both a real problem and every condition in
            // IsConditionalRelease, including a non-blank justification.
            OverallStatusText = (hasRelevantProblem && IsConditionalRelease)
                ? "CONDITIONALLY RELEASED - " + statusTitle + ", see justification"
                : statusTitle;

            ShowDeviationField = hasRelevantProblem;
            // IsConditionalRelease is computed from _lastResults and the user's inputs, so it is
            // announced after every rebuild.
            OnPropertyChanged(nameof(IsConditionalRelease));
        }

        /// <summary>
        /// Fills every header and tolerance field with sample values, then imports the generated
        /// table. It does not calculate and does not attach a drawing.
        /// </summary>
        private void LoadExampleData()
        {
            Bauteil = "Sample Part";
            Merkmal = "Sample Characteristic";
            Teilenummer = "SAMPLE-0001";
            Zeichnungsrevision = "Drw. SAMPLE-0001-Rev.A";
            WerkzeugNummer = "SAMPLE-TOOL-01";
            Pruefmittel = "Sample Gauge";
            PruefmittelNummer = "SAMPLE-EQ-01";
            Kalibrierzertifikat = "SAMPLE-CAL-01";
            KalibrierGueltigBis = new DateTime(2027, 5, 31);
            Maschine = "Sample Machine";
            Aufloesung = 0.001;
            Datum = DateTime.Today;
            Abteilung = "Sample Department";
            Pruefer = "Sample Examiner";
            Usl = 46.600;
            Lsl = 46.200;
            Nominal = 46.400;
            SelectedMethodIndex = (int)CapabilityMethod.ProcessCapability;
            // Group size 1 puts the sample into single-part mode.
            SampleGroupSize = 1;
            RequiredIndex = 1.33;
            AbweichungMassnahme = "";

            // The sample goes through ImportText and the normal parser, so the summary and
            // warnings come out exactly as for pasted data.
            ImportText = BuildExampleNestData();
            ImportMeasurements();
        }

        /// <summary>
        /// Anonymes Beispielnest mit 4 Kavitäten ("Cavity 1" bis "Cavity 4").
        /// </summary>
        private static string BuildExampleNestData()
        {
            // Column headers for the generated table, one per column of the value table below.
            var namen = new[] { "Cavity 1", "Cavity 2", "Cavity 3", "Cavity 4" };
            // Forty rows of four values. Each row is one measurement round, and column c belongs
            // to namen[c].
            double[,] raw =
            {
                {46.403,46.409,46.381,46.488}, {46.396,46.418,46.423,46.439}, {46.432,46.396,46.380,46.456},
                {46.438,46.413,46.394,46.463}, {46.394,46.415,46.345,46.448}, {46.403,46.462,46.297,46.448},
                {46.479,46.391,46.334,46.488}, {46.438,46.381,46.424,46.462}, {46.388,46.369,46.446,46.447},
                {46.397,46.403,46.397,46.465}, {46.373,46.424,46.419,46.451}, {46.393,46.426,46.422,46.439},
                {46.415,46.444,46.370,46.460}, {46.406,46.431,46.432,46.464}, {46.430,46.424,46.408,46.465},
                {46.436,46.409,46.408,46.494}, {46.462,46.442,46.375,46.439}, {46.401,46.427,46.448,46.442},
                {46.439,46.417,46.413,46.457}, {46.409,46.322,46.414,46.458}, {46.408,46.396,46.430,46.441},
                {46.399,46.412,46.435,46.443}, {46.391,46.440,46.400,46.431}, {46.371,46.394,46.343,46.452},
                {46.420,46.430,46.414,46.427}, {46.365,46.405,46.387,46.474}, {46.361,46.397,46.435,46.431},
                {46.382,46.409,46.394,46.436}, {46.409,46.371,46.393,46.411}, {46.425,46.376,46.410,46.471},
                {46.406,46.411,46.399,46.461}, {46.381,46.412,46.410,46.471}, {46.420,46.411,46.373,46.472},
                {46.397,46.413,46.355,46.458}, {46.450,46.407,46.329,46.474}, {46.396,46.460,46.342,46.427},
                {46.400,46.400,46.428,46.446}, {46.401,46.410,46.406,46.420}, {46.431,46.437,46.437,46.438},
                {46.386,46.395,46.357,46.471}
            };

            var sb = new System.Text.StringBuilder();
            // The header line is tab-separated, like a table copied from a spreadsheet.
            sb.AppendLine(string.Join("\t", namen));
            var rows = raw.GetLength(0);
            var cols = raw.GetLength(1);
            for (var r = 0; r < rows; r++)
            {
                var cells = new string[cols];
                for (var c = 0; c < cols; c++)
                    cells[c] = raw[r, c].ToString("0.000", CultureInfo.InvariantCulture).Replace('.', ',');
                sb.AppendLine(string.Join("\t", cells));
            }
            return sb.ToString();
        }

        private void SavePdf()
        {
            // Guards direct calls; the command is disabled while there are no results.
            if (_lastResults.Count == 0)
            {
                MessageBox.Show("Please calculate first before saving the report.", "No Result Available",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested file name starts with the current date in yyyy-MM-dd form.
            var dialog = new SaveFileDialog
            {
                FileName = $"{DateTime.Now:yyyy-MM-dd}_Process_Capability_Multi_Cavity_Report.pdf",
                Filter = "PDF files (*.pdf)|*.pdf",
                Title = "Save Report as PDF"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // A report number is taken from ReportNumberProvider just before the document is
                // built.
                var number = ReportNumberProvider.GetNext();
                var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
                // The report reads the header and status properties from this view model and the
                // per-cavity values from _lastResults.
                var document = CpCpkMultiReportDocument.Build(this, _lastResults, number, branding);
                document.GeneratePdf(dialog.FileName);
                try
                {
                    // UseShellExecute opens the PDF with the application the system associates
                    // with the file type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                catch (Exception openingException)
                {
                    // Das PDF ist bereits geschrieben, nur das automatische Öffnen ist gescheitert
                    // (z. B. kein PDF-Viewer verknüpft) - daher ein Hinweis statt einer Fehlermeldung.
                    MessageBox.Show($"The PDF was saved but could not be opened automatically:\n{dialog.FileName}\n\n({openingException.Message})",
                        "Report Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure while numbering, building or writing the PDF ends here with one
                // error dialog.
                MessageBox.Show("Error generating the PDF:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
