/*
 * Backs a single-characteristic capability screen. It holds header, metrology and specification
 * inputs plus a table of measurements, checks them, passes them to CapabilityCalculator and turns
 * the returned CapabilityResult into result and status texts. The latest result is kept in
 * _lastResult, which drives the status display, conditional release and PDF export, so Calculate
 * must succeed before SavePdf can do anything. When a setup repository is supplied, the whole
 * state is written as a CpCpkSetupRecord with an expected revision after a successful calculation,
 * a drawing or document change, or an explicit save. LoadFromSetup fills the same state back in,
 * and a failed save keeps the inputs on screen and attempts a local recovery copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.Reports;
using MsaTool.Core.DataStorage;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SetupLibrary;
using MsaTool.App.Shared.Validation;
using QuestPDF.Fluent;

namespace MsaTool.App.ViewModels
{
    /// <summary>
    /// View model for one measured characteristic. Every input property raises change notification
    /// through SetField, and derived display properties are re-announced explicitly by the setters
    /// they depend on.
    /// </summary>
    public sealed class CpCpkViewModel : ObservableObject
    {
        /// <summary>
        /// Folder name used in three places: the admin default for the required index, the company
        /// branding lookup, and the conflict recovery store.
        /// </summary>
        private const string ProductFolderName = "QM-Toolbox";
        /// <summary>
        /// Multiplier applied to the tolerance width in IstUnplausibel. A value counts as
        /// implausible only when it lies more than five tolerance widths outside the limits.
        /// </summary>
        private const double AusreisserSchwellenfaktor = 5d;

        /// <summary>
        /// Null when the view model is opened without the setup library; every save, drawing and
        /// document action then stops early.
        /// </summary>
        private readonly CpCpkSetupRepository? _setupRepository;
        /// <summary>
        /// Creation timestamp of the stored record. It comes from the loaded record or is set on
        /// the first save, and is reused on every later save so the original creation time is kept.
        /// </summary>
        private DateTime? _erstelltAm;
        /// <summary>
        /// Path of the drawing copy returned by the repository, not the path the user picked. A
        /// null value means no drawing is attached.
        /// </summary>
        private string _zeichnungDateipfad;
        /// <summary>
        /// File name the user originally picked. It is shown in place of the stored copy's name
        /// when present.
        /// </summary>
        private string _zeichnungOriginalname;
        private DateTime? _kalibrierGueltigBis;
        private double? _aufloesung;

        // Kopfdaten / Messtechnik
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

        /// <summary>
        /// The setter is private because only ZeichnungAuswaehlen and LoadFromSetup may change it.
        /// A real change also refreshes the display name, the HatZeichnung flag and whether the
        /// open-drawing command is enabled.
        /// </summary>
        public string ZeichnungDateipfad
        {
            get => _zeichnungDateipfad;
            private set
            {
                if (SetField(ref _zeichnungDateipfad, value))
                {
                    OnPropertyChanged(nameof(ZeichnungDateiname));
                    OnPropertyChanged(nameof(HatZeichnung));
                    OeffneZeichnungCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Raises ZeichnungDateiname too, because the display name prefers this value over the
        /// stored path.
        /// </summary>
        public string ZeichnungOriginalname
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
        /// Shows a placeholder text when no drawing is attached. Otherwise it shows the original
        /// name, falling back to the file name of the stored copy when no original name is known.
        /// </summary>
        public string ZeichnungDateiname =>
            ZeichnungDateipfad == null
                ? "Keine Zeichnung hinterlegt."
                : ZeichnungOriginalname ?? Path.GetFileName(ZeichnungDateipfad);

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

        public DateTime? KalibrierGueltigBis
        {
            get => _kalibrierGueltigBis;
            set => SetField(ref _kalibrierGueltigBis, value);
        }

        public double? Aufloesung
        {
            get => _aufloesung;
            set => SetField(ref _aufloesung, value);
        }

        private DateTime _datum = DateTime.Today;
        public DateTime Datum
        {
            get => _datum;
            set => SetField(ref _datum, value);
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

        /// <summary>
        /// Attached documents. Each entry carries callbacks to DokumentOeffnen and
        /// DokumentEntfernen, so entries must be built by this class and not just copied from
        /// records.
        /// </summary>
        public ObservableCollection<CpCpkDokumentEintrag> Dokumente { get; } = new ObservableCollection<CpCpkDokumentEintrag>();

        // Spezifikation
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
        /// Starting value only; the constructor overwrites it with the admin default.
        /// </summary>
        private double _requiredIndex = 1.33;

        /// <summary>
        /// Raises IstAnforderungBenutzerdefiniert, because that flag is computed from this value
        /// and has no setter of its own.
        /// </summary>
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
        /// True when the value matches neither preset within 0.0001. For example, 1.5 gives true,
        /// while 1.33 or 1.3300005 gives false.
        /// </summary>
        public bool IstAnforderungBenutzerdefiniert =>
            Math.Abs(RequiredIndex - 1.33) > 0.0001 && Math.Abs(RequiredIndex - 1.67) > 0.0001;

        /// <summary>
        /// Holds a CapabilityMethod value as an int for index-based binding. It is cast to the enum
        /// both in HeaderTitle and when building the calculator input.
        /// </summary>
        private int _selectedMethodIndex = 3;

        public int SelectedMethodIndex
        {
            get => _selectedMethodIndex;
            set
            {
                if (SetField(ref _selectedMethodIndex, value))
                {
                    OnPropertyChanged(nameof(HeaderTitle));
                }
            }
        }

        /// <summary>
        /// Maps the two named methods to their own titles. Every other value, including the
        /// default, falls through to the Cp/Cpk title.
        /// </summary>
        public string HeaderTitle => (CapabilityMethod)SelectedMethodIndex switch
        {
            CapabilityMethod.MachineCapability => "Maschinenfähigkeit (Cm/Cmk)",
            CapabilityMethod.ProcessPerformance => "Prozessleistung (Pp/Ppk)",
            _ => "Prozessfähigkeit (Cp/Cpk)"
        };

        private string _abweichungMassnahme = "";

        /// <summary>
        /// The justification text for a conditional release. Changing it re-runs
        /// UpdateStatusDisplay, because IsConditionalRelease requires this text to be non-blank.
        /// </summary>
        public string AbweichungMassnahme
        {
            get => _abweichungMassnahme;
            set
            {
                if (SetField(ref _abweichungMassnahme, value))
                {
                    UpdateStatusDisplay();
                }
            }
        }

        private int _sampleGroupSize = 5;

        // 1 = jeder Messwert eigenständig, >1 = Messwerte zu Gruppen aus dieser Anzahl Teilen zusammengefasst
        public int SampleGroupSize
        {
            get => _sampleGroupSize;
            set
            {
                // IsEinzelteileMode is derived from this value, so it is raised here. For example,
                // 1 or 0 means single-part mode and 5 means grouped mode.
                if (SetField(ref _sampleGroupSize, value))
                {
                    OnPropertyChanged(nameof(IsEinzelteileMode));
                }
            }
        }

        public bool IsEinzelteileMode => SampleGroupSize <= 1;

        private bool _isChronological = true;

        // nur wenn IsEinzelteileMode: legt fest, ob die Reihenfolge der Messwerte die Erfassungsreihenfolge ist (dann Cp/Cpk aus Sigma(Within)) oder nicht (dann nicht berechenbar, Pp/Ppk weiter nutzbar)
        public bool IsChronological
        {
            get => _isChronological;
            set => SetField(ref _isChronological, value);
        }

        public ObservableCollection<MeasurementRow> Measurements { get; } = new ObservableCollection<MeasurementRow>();

        private string _importText = "";

        public string ImportText
        {
            get => _importText;
            set => SetField(ref _importText, value);
        }

        private string _resultText = "Noch keine Berechnung durchgeführt.";

        public string ResultText
        {
            get => _resultText;
            set => SetField(ref _resultText, value);
        }

        private string _statusText = "";

        public string StatusText
        {
            get => _statusText;
            set => SetField(ref _statusText, value);
        }

        /// <summary>
        /// Written only by UpdateStatusDisplay. It is true only when capability, stability and
        /// normality all pass and no zero-variance warning is set.
        /// </summary>
        private bool _isCapable;

        public bool IsCapable
        {
            get => _isCapable;
            set => SetField(ref _isCapable, value);
        }

        private bool _showDeviationField;

        /// <summary>
        /// Mirrors AllowsConditionalRelease of the last result, so the justification field is shown
        /// only when the result permits a conditional release.
        /// </summary>
        public bool ShowDeviationField
        {
            get => _showDeviationField;
            private set => SetField(ref _showDeviationField, value);
        }

        private bool _isConditionallyReleased;

        /// <summary>
        /// The user's checkbox for conditional release. Changing it re-runs UpdateStatusDisplay so
        /// the status prefix follows immediately.
        /// </summary>
        public bool IsConditionallyReleased
        {
            get => _isConditionallyReleased;
            set
            {
                if (SetField(ref _isConditionallyReleased, value))
                {
                    UpdateStatusDisplay();
                }
            }
        }

        /// <summary>
        /// The most recent successful calculation. It stays null until Calculate succeeds, and a
        /// failed calculation leaves the previous value untouched.
        /// </summary>
        private CapabilityResult? _lastResult;

        /// <summary>
        /// All four conditions must hold. For example, a result that allows conditional release, a
        /// ticked checkbox and whitespace-only justification text still gives false.
        /// </summary>
        public bool IsConditionalRelease =>
            _lastResult != null && _lastResult.AllowsConditionalRelease && IsConditionallyReleased &&
            !string.IsNullOrWhiteSpace(AbweichungMassnahme);

        private bool? _msaDoneAtEntry;

        // war die Prüfmittelfähigkeit zu diesem Zeitpunkt schon nachgewiesen? null = noch nicht beantwortet.
        public bool? MsaDoneAtEntry
        {
            get => _msaDoneAtEntry;
            set
            {
                if (SetField(ref _msaDoneAtEntry, value))
                {
                    OnPropertyChanged(nameof(ShowMsaPendingWarning));
                    OnPropertyChanged(nameof(ShowMsaDoneConfirmation));
                    OnPropertyChanged(nameof(ShowMsaQuestion));
                }
            }
        }

        public bool ShowMsaPendingWarning => MsaDoneAtEntry == false;

        public bool ShowMsaDoneConfirmation => MsaDoneAtEntry == true;

        public bool ShowMsaQuestion => MsaDoneAtEntry == null;

        public RelayCommand AddRowCommand { get; }
        public RelayCommand RemoveLastRowCommand { get; }
        public RelayCommand CalculateCommand { get; }
        public RelayCommand LoadExampleDataCommand { get; }
        public RelayCommand SavePdfCommand { get; }
        public RelayCommand ImportMeasurementsCommand { get; }
        public RelayCommand ZeichnungAuswaehlenCommand { get; }
        public RelayCommand OeffneZeichnungCommand { get; }
        public RelayCommand SetupSpeichernCommand { get; }
        public RelayCommand DokumentHinzufuegenCommand { get; }
        public RelayCommand SetMsaDoneCommand { get; }
        public RelayCommand SetMsaNotDoneCommand { get; }

        private bool _hasValidationErrors;

        public bool HasValidationErrors
        {
            get => _hasValidationErrors;
            set
            {
                if (SetField(ref _hasValidationErrors, value))
                {
                    CalculateCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Without a repository the screen still calculates and exports PDFs, but it never stores
        /// anything. The override redirects only where the default required index is read from.
        /// </summary>
        public CpCpkViewModel(CpCpkSetupRepository? setupRepository = null, string? adminProductFolderNameOverride = null)
        {
            _setupRepository = setupRepository;

            AddRowCommand = new RelayCommand(AddRow);
            // CanExecute lambdas are re-queried on table changes, on HasValidationErrors changes
            // and after a calculation. A command whose condition depends on something else would
            // not refresh on its own.
            RemoveLastRowCommand = new RelayCommand(RemoveLastRow, () => Measurements.Count > 0);
            // At least two rows and no validation errors are needed. Calculate repeats the row
            // check because rows may still be empty.
            CalculateCommand = new RelayCommand(Calculate, () => Measurements.Count >= 2 && !HasValidationErrors);
            LoadExampleDataCommand = new RelayCommand(LoadExampleData);
            SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult != null);
            ImportMeasurementsCommand = new RelayCommand(ImportMeasurements);
            // Zeile hinzufuegen/entfernen und Beispieldaten aendern die Zeilenzahl ebenfalls: die davon
            // abhaengigen Befehle werden bei jeder Aenderung der Tabelle neu abgefragt.
            Measurements.CollectionChanged += (_, _) => { RemoveLastRowCommand.RaiseCanExecuteChanged(); CalculateCommand.RaiseCanExecuteChanged(); };
            ZeichnungAuswaehlenCommand = new RelayCommand(ZeichnungAuswaehlen);
            SetupSpeichernCommand = new RelayCommand(SetupSpeichern);
            OeffneZeichnungCommand = new RelayCommand(OeffneZeichnung, () => HatZeichnung);
            SetMsaDoneCommand = new RelayCommand(() => MsaDoneAtEntry = true);
            SetMsaNotDoneCommand = new RelayCommand(() => MsaDoneAtEntry = false);
            DokumentHinzufuegenCommand = new RelayCommand(DokumentHinzufuegen);

            // Replaces the built-in starting value with the admin-configured default before any
            // data is loaded.
            RequiredIndex = DefaultRequirementProvider.GetCurrentDefault(adminProductFolderNameOverride ??
                                                                         ProductFolderName);

            // Starts with five empty rows, numbered 1 to 5. Calculate rejects them until every row
            // has a value.
            for (int i = 1; i <= 5; i++)
            {
                Measurements.Add(new MeasurementRow(i, null));
            }
        }

        private void AddRow()
        {
            // Numbers continue from the last row's Nr, not from the row count. For example, rows
            // numbered 1 to 30 give 31, and an empty table starts again at 1.
            int nextNr = Measurements.Count > 0 ? Measurements[Measurements.Count - 1].Nr + 1 : 1;
            Measurements.Add(new MeasurementRow(nextNr, null));
        }

        private void RemoveLastRow()
        {
            // The command's CanExecute already blocks an empty table. The check repeats the guard
            // when the method is reached another way.
            if (Measurements.Count > 0)
            {
                Measurements.RemoveAt(Measurements.Count - 1);
            }
        }

        /// <summary>
        /// Overwrites every header, specification and mode field as well as the table, and resets
        /// the conditional release inputs. Drawings, documents and the MSA answer are left as they
        /// are.
        /// </summary>
        private void LoadExampleData()
        {
            double[] values = new double[]
            {
                21.255, 21.260, 21.250, 21.270, 21.240, 21.252,
                21.258, 21.265, 21.245, 21.255, 21.262, 21.248,
                21.275, 21.235, 21.257, 21.253, 21.242, 21.268,
                21.251, 21.259, 21.261, 21.249, 21.247, 21.263,
                21.254, 21.256, 21.246, 21.266, 21.244, 21.255
            };

            Bauteil = "Musterbauteil";
            Merkmal = "Mustermerkmal";
            Teilenummer = "MUSTER-0001";
            Zeichnungsrevision = "Zng. MUSTER-0001-Rev.A";
            Pruefmittel = "Musterprüfmittel";
            Maschine = "Mustermaschine";
            PruefmittelNummer = "MUSTER-PM-01";
            Kalibrierzertifikat = "MUSTER-KAL-01";
            KalibrierGueltigBis = new DateTime(2027, 3, 31);
            Aufloesung = 0.001;
            Datum = new DateTime(2026, 7, 2);
            Abteilung = "Musterabteilung";
            Pruefer = "Musterprüfer";
            Usl = 21.335;
            Lsl = 21.175;
            Nominal = 21.255;
            SelectedMethodIndex = 3;
            // Sets single-part mode, so the example values are treated as individual readings
            // rather than groups.
            SampleGroupSize = 1;
            RequiredIndex = 1.33;
            AbweichungMassnahme = "";
            IsConditionallyReleased = false;

            // Clear followed by Add raises CollectionChanged for each step, which keeps the
            // dependent commands in step with the row count.
            Measurements.Clear();
            for (int i = 0; i < values.Length; i++)
            {
                Measurements.Add(new MeasurementRow(i + 1, values[i]));
            }
        }

        private void ImportMeasurements()
        {
            if (string.IsNullOrWhiteSpace(ImportText))
            {
                MessageBox.Show("Bitte zuerst Messwerte in das Textfeld einfügen (ein Wert pro Zeile).",
                    "Keine Werte", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Windows line endings are replaced first so each counts as one break, then lone
            // carriage returns are handled. Lines are trimmed and blank ones dropped, so for
            // example "21.25\r\n\r\n21.26" gives two lines.
            var lines = ImportText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

            // optionaler Kopf: erste Zeile ist kein Zahlenwert, sondern eine Spaltenueberschrift (wird uebersprungen)
            char[] separators = { '\t', ';', ' ' };
            int firstDataLine = 0;
            // The whole first line is skipped if even one of its tokens fails to parse. For
            // example, "Messwert\n21.25\n21.26" yields two values with the heading dropped, while
            // a first line "21.25 x" loses 21.25 as well.
            if (lines.Count > 0 && lines[0].Split(separators, StringSplitOptions.RemoveEmptyEntries).Any(t => !TryParseValue(t).HasValue))
            {
                firstDataLine = 1;
            }

            var parsedValues = new List<double>();
            var unrecognized = new List<string>();

            // Tokens that fail to parse are collected, not thrown away, so the user can decide
            // whether a partial import is acceptable.
            for (int i = firstDataLine; i < lines.Count; i++)
            {
                string[] tokens = lines[i].Split(separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string token in tokens)
                {
                    double? value = TryParseValue(token);
                    if (value.HasValue)
                    {
                        parsedValues.Add(value.Value);
                    }
                    else
                    {
                        unrecognized.Add(token.Trim());
                    }
                }
            }

            // Nothing is changed when no number was found; the table and the text box keep their
            // contents.
            if (parsedValues.Count == 0)
            {
                MessageBox.Show("Es konnten keine gültigen Zahlen erkannt werden.",
                    "Import fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (unrecognized.Count > 0)
            {
                // Lists at most ten rejected tokens. For example, twelve rejected tokens show the
                // first ten followed by ", ...".
                string sample = string.Join(", ", unrecognized.Take(10)) + (unrecognized.Count > 10 ? ", ..." : "");
                MessageBoxResult continueImport = MessageBox.Show(
                    $"{unrecognized.Count} Einträge konnten nicht als Zahl erkannt werden und werden übersprungen:\n{sample}\n\n" +
                    $"Trotzdem die {parsedValues.Count} erkannten Werte übernehmen (ersetzt die aktuelle Tabelle)?",
                    "Einige Werte nicht erkannt", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Declining leaves the table and the import text unchanged, so the user can
                // correct the text and try again.
                if (continueImport != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The table is replaced only after every check and confirmation has passed. Rows are
            // renumbered from 1 in the order parsed.
            Measurements.Clear();
            for (int i = 0; i < parsedValues.Count; i++)
            {
                Measurements.Add(new MeasurementRow(i + 1, parsedValues[i]));
            }

            // The text box is cleared only on success, so a repeated import does not add the same
            // values twice.
            ImportText = "";
            RemoveLastRowCommand.RaiseCanExecuteChanged();
            CalculateCommand.RaiseCanExecuteChanged();

            MessageBox.Show($"{parsedValues.Count} Messwerte übernommen.",
                "Import erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Calculate()
        {
            // The checks run in a fixed order: row count, empty rows, missing limits or
            // resolution, then limit order. Each one stops with a message before the calculator is
            // called.
            if (Measurements.Count < 2)
            {
                MessageBox.Show("Bitte mindestens 2 Messwerte eingeben.",
                    "Zu wenig Messwerte", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Every row must have a value. This is why the filter on null values when building the
            // input never drops anything here.
            if (Measurements.Any(m => m.Value == null))
            {
                MessageBox.Show("Bitte alle Messwertfelder ausfüllen, bevor berechnet wird.",
                    "Unvollständige Messwerte", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The resolution is required here even though it is not passed to the calculator. It
            // is kept for the record and the report.
            if (Aufloesung == null || Usl == null || Lsl == null || Nominal == null)
            {
                MessageBox.Show("Bitte Auflösung, OSG, USG und Nennmaß ausfüllen, bevor berechnet wird.",
                    "Unvollständige Toleranzangaben", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double usl = Usl.Value;
            double lsl = Lsl.Value;

            // Equal limits are rejected as well, because a zero tolerance width would leave no
            // range to assess.
            if (usl <= lsl)
            {
                MessageBox.Show("OSG muss größer sein als USG.",
                    "Ungültige Toleranzgrenzen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double nominal = Nominal.Value;

            // Uses IstUnplausibel to flag values far outside the tolerance. The calculation
            // continues only if the user confirms.
            List<double> implausible = Measurements
                .Where(m => m.Value != null && IstUnplausibel(m.Value.Value, usl, lsl))
                .Select(m => m.Value!.Value)
                .ToList();

            if (implausible.Count > 0)
            {
                // Values are formatted with the de-DE culture to four decimals, so they show with
                // a decimal comma.
                string liste = string.Join(", ", implausible.Select(w => w.ToString("0.0000", CultureInfo.GetCultureInfo("de-DE"))));
                MessageBoxResult weiter = MessageBox.Show(
                    $"Folgende(r) Messwert(e) liegen weit außerhalb der Toleranz (USG {lsl:0.0000} / OSG {usl:0.0000}):\n{liste}\n\n" +
                    "Das wirkt wie ein Tipp- oder Ablesefehler. Trotzdem berechnen?",
                    "Unplausible Messwerte", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (weiter != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The method and grouping settings are passed through unchanged. The calculator
            // decides whether short-term indices can be computed, for example when the data is not
            // chronological.
            var input = new CapabilityInput
            {
                Measurements = Measurements.Where(m => m.Value != null).Select(m => m.Value!.Value).ToArray(),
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
                // Anything the calculator throws ends up in the catch below as a message, and
                // _lastResult keeps its previous value.
                CapabilityResult result = CapabilityCalculator.Calculate(input);

                // When short-term figures are unavailable, the standard deviation, both short-term
                // indices and the short-term PPM are shown as "n/v", and a note explaining this is
                // added.
                string stdDevDisplay = result.IsShortTermAvailable ? $"{result.StdDevShortTerm:0.00000}" : "n/v";
                string shortTermIndexDisplay = result.IsShortTermAvailable ? $"{result.Cp:0.000}" : "n/v";
                string shortTermIndexKDisplay = result.IsShortTermAvailable ? $"{result.Cpk:0.000}" : "n/v";
                string chronologyNote = result.IsShortTermAvailable
                    ? ""
                    : $"\n\nHinweis: Messwerte nicht in chronologischer Reihenfolge (siehe Setup) - {result.ShortTermIndexLabel}/{result.ShortTermIndexKLabel} und " +
                      "Sigma(Within) sind daher nicht berechenbar (Moving-Range-Methode braucht die Erfassungsreihenfolge). " +
                      "Pp/Ppk bleiben unberührt.";
                string zeroWarning = result.HasZeroVarianceWarning
                    ? "\n\nWARNUNG: Ergebnis rechnerisch nicht plausibel (Streuung = 0) - alle Messwerte der betroffenen Stichprobe sind identisch. " +
                      "Häufigste Ursache: ein fehlerhaft erfasster Messwertesatz. Bitte Messdaten prüfen."
                    : "";
                // Adds a note only when the observed PPM is exactly zero, so a clean sample is not
                // read as a guarantee for all parts.
                string ppmObservedDisplay = result.PpmObserved == 0
                    ? " (0 in dieser Stichprobe - keine Null-Garantie für die Grundgesamtheit, siehe PPM erwartet)"
                    : "";
                string ppmShortTermDisplay = result.IsShortTermAvailable
                    ? $"{result.PpmExpectedWithin:0.0}"
                    : "n/v";

                ResultText =
                    $"Mittelwert:            {result.Mean:0.0000}\n" +
                    $"Standardabweichung:    {stdDevDisplay}\n" +
                    $"Stichprobengröße:    {result.SampleSize}\n\n" +
                    $"{result.ShortTermIndexLabel}:   {shortTermIndexDisplay}\n" +
                    $"{result.ShortTermIndexKLabel}:  {shortTermIndexKDisplay}\n" +
                    $"Pp:   {result.Pp:0.000}\n" +
                    $"Ppk:  {result.Ppk:0.000}\n" +
                    $"PPM erwartet (Kurzzeit, aus {result.ShortTermIndexLabel}/{result.ShortTermIndexKLabel}):  {ppmShortTermDisplay}\n" +
                    $"PPM erwartet (Langzeit, aus Pp/Ppk):  {result.PpmExpectedOverall:0.0}\n" +
                    $"PPM beobachtet (aus Stichprobe):      {result.PpmObserved:0.0}{ppmObservedDisplay}\n\n" +
                    $"Anderson-Darling:  AD={result.Normality.AdValue:0.000}  p={CapabilityLabels.NormalityPValueText(result.Normality, 0.05)}\n" +
                    $"Normalverteilung:  {CapabilityLabels.NormalityStatusText(result.Normality.Status)}\n" +
                    $"Stabilität (Regelkarte):  {CapabilityLabels.ControlChartStatusText(result.Stability.IsStable)}" +
                    chronologyNote +
                    zeroWarning;

                // The order matters. The result is stored first because UpdateStatusDisplay and
                // the PDF command read it, and the auto-save runs last. The auto-save simply
                // returns false without a repository or Teilenummer.
                _lastResult = result;
                UpdateStatusDisplay();
                SavePdfCommand.RaiseCanExecuteChanged();
                SaveToSetupLibrary();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler bei der Berechnung:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Throws when the record has no single-characteristic measurements, before any field is
        /// touched, so the screen is not left half-filled.
        /// </summary>
        public void LoadFromSetup(CpCpkSetupRecord record)
        {
            if (record.Measurements == null)
            {
                throw new ArgumentException("Datensatz enthält keine Einzelmerkmal-Messwerte (Werkzeugmodus stimmt nicht).", nameof(record));
            }

            Bauteil = record.Bauteil;
            Merkmal = record.Merkmal;
            Teilenummer = record.Teilenummer;
            // Remembers which revision and trimmed Teilenummer were loaded. ErwarteteRevision uses
            // them to send the right expected revision on the next save.
            _geladeneRevision = record.Revision;
            _geladeneTeilenummer = record.Teilenummer.Trim();
            Zeichnungsrevision = record.Zeichnungsrevision;
            Pruefmittel = record.Pruefmittel;
            Maschine = record.Maschine;
            PruefmittelNummer = record.PruefmittelNummer;
            Kalibrierzertifikat = record.Kalibrierzertifikat;
            KalibrierGueltigBis = record.KalibrierGueltigBis;
            Aufloesung = record.Aufloesung;
            Datum = record.Datum;
            Abteilung = record.Abteilung;
            Pruefer = record.Pruefer;
            Usl = record.Usl;
            Lsl = record.Lsl;
            Nominal = record.Nominal;
            // Setting AbweichungMassnahme and IsConditionallyReleased below triggers
            // UpdateStatusDisplay, which does nothing until a result exists.
            RequiredIndex = record.RequiredIndex;
            SelectedMethodIndex = record.SelectedMethodIndex;
            SampleGroupSize = record.SampleGroupSize;
            IsChronological = record.IsChronological;
            AbweichungMassnahme = record.AbweichungMassnahme;
            IsConditionallyReleased = record.IsConditionallyReleased;
            // The path is set before the original name, and each setter raises the display name,
            // so it ends up correct after both assignments.
            ZeichnungDateipfad = record.ZeichnungDateipfad;
            ZeichnungOriginalname = record.ZeichnungOriginalname;

            // Rows are renumbered from 1 in stored order, because the record holds only the
            // values.
            Measurements.Clear();
            for (int i = 0; i < record.Measurements.Count; i++)
            {
                Measurements.Add(new MeasurementRow(i + 1, record.Measurements[i]));
            }

            Dokumente.Clear();
            // Entries are rebuilt with this instance's open and remove callbacks.
            foreach (CpCpkDokument dokument in record.Dokumente)
            {
                Dokumente.Add(new CpCpkDokumentEintrag(dokument.Bezeichnung, dokument.Dateipfad, DokumentOeffnen, DokumentEntfernen, dokument.Originalname));
            }

            // Keeps the stored creation time, so the next save does not replace it with the
            // current time.
            _erstelltAm = record.ErstelltAm;
        }

        private void SetupSpeichern()
        {
            // The explicit save also reports why nothing happened. The silent auto-save in
            // SaveToSetupLibrary just returns false in these cases.
            if (_setupRepository == null)
            {
                MessageBox.Show("Setup speichern ist nur über die Setup-Bibliothek möglich (Aufruf über 'Teilenummer eingeben' auf der Startseite).",
                    "Nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen.",
                    "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A confirmation is shown only on success. Failures have already shown their own
            // message inside SaveToSetupLibrary.
            if (SaveToSetupLibrary())
            {
                MessageBox.Show($"Setup für Teilenummer '{Teilenummer}' wurde gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // welche Version dieses Datensatzes geladen wurde - wird beim naechsten Speichern als erwartete Version mitgegeben
        private long _geladeneRevision;
        /// <summary>
        /// Trimmed Teilenummer that the revision in _geladeneRevision belongs to.
        /// </summary>
        private string? _geladeneTeilenummer;

        /// <summary>
        /// Gives the loaded revision only while the trimmed Teilenummer still matches, and 0
        /// otherwise. For example, loading revision 7 for "A-1" and saving as " A-1 " expects 7,
        /// while renaming it to "B-2" expects 0.
        /// </summary>
        private long ErwarteteRevision =>
            string.Equals(Teilenummer?.Trim(), _geladeneTeilenummer, StringComparison.Ordinal) ? _geladeneRevision : 0;

        private bool SaveToSetupLibrary()
        {
            if (_setupRepository == null || string.IsNullOrWhiteSpace(Teilenummer))
            {
                return false;
            }

            DateTime now = DateTime.Now;
            // Set only on the first save of a new record, so the creation time stays fixed
            // afterwards.
            _erstelltAm ??= now;

            // Snapshot of the whole screen state. Empty rows are dropped here, so a reloaded
            // record has only filled rows, numbered from 1.
            var record = new CpCpkSetupRecord
            {
                Teilenummer = Teilenummer,
                Werkzeugmodus = CpCpkWerkzeugModus.Einzelmerkmal,
                Bauteil = Bauteil,
                Merkmal = Merkmal,
                Zeichnungsrevision = Zeichnungsrevision,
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
                Measurements = Measurements.Where(m => m.Value != null).Select(m => m.Value!.Value).ToArray(),
                ZeichnungDateipfad = ZeichnungDateipfad,
                ZeichnungOriginalname = ZeichnungOriginalname,
                Dokumente = Dokumente.Select(d => new CpCpkDokument { Bezeichnung = d.Bezeichnung, Dateipfad = d.Dateipfad, Originalname = d.Originalname }).ToArray(),
                ErstelltAm = _erstelltAm.Value,
                GespeichertAm = now
            };

            try
            {
                // Save returns the new revision, which is stored together with the current
                // Teilenummer. The next save then expects it, so two saves in a row do not
                // conflict with each other.
                _geladeneRevision = _setupRepository.Save(record, ErwarteteRevision);
                _geladeneTeilenummer = Teilenummer?.Trim();
                return true;
            }
            catch (DataConflictException ex)
            {
                // eigener Stand bleibt auf dem Bildschirm, Datenverlust dadurch ausgeschlossen
                string hinweis = SichereEingaben("Setup-Bibliothek: Stand nicht aktuell", record);
                MessageBox.Show(
                    "Ihre Eingaben wurden NICHT in der Setup-Bibliothek gespeichert:\n" +
                    ex.Message +
                    "\n\nIhre Eingaben (und ein bereits berechnetes Ergebnis) bleiben auf dem Bildschirm erhalten. Der Stand des anderen Arbeitsplatzes wurde nicht verändert.\n\n" +
                    hinweis +
                    $"\n\nTechnische Angabe: Schlüssel '{ex.Schluessel}', erwartete Revision {ex.ErwarteteRevision}, aktuelle Revision {ex.AktuelleRevision}.",
                    "Stand nicht aktuell", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is DataStorageException)
            {
                // Storage and access errors are handled like a conflict: a local copy is
                // attempted, the message is extended, and the method returns false.
                string hinweis = SichereEingaben("Setup-Bibliothek nicht erreichbar/beschreibbar: " + ex.Message, record);
                MessageBox.Show("Ihre Eingaben konnten nicht in der Setup-Bibliothek gespeichert werden:\n" + ex.Message + "\n\n" + hinweis,
                    "Bibliothek nicht aktualisiert", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }

        // Eingaben lokal sichern + Meldung erweitern - Messwerte als Textdatei neben der Datensatz-Kopie
        private static string SichereEingaben(string grund, CpCpkSetupRecord record)
        {
            var store = ConflictRecoveryStore.ForProduct(ProductFolderName);
            // Stores the whole record as JSON along with a plain text list of the measurements. A
            // null measurement list is written as empty.
            string? pfad = store.TrySave(
                new ConflictRecoveryEntry
                {
                    Art = "CpCpk",
                    Schluessel = record.Teilenummer,
                    Grund = grund,
                    DatenJson = JsonSerializer.Serialize(record)
                },
                ConflictRecoveryStore.MesswerteText(record.Measurements ?? Array.Empty<double>()));
            // A null path means the local backup failed. The user is then told to keep the window
            // open, since the screen holds the only copy.
            return pfad != null
                ? "Zusätzlich lokal gesichert:\n" + pfad + "\nDie Messwerte stehen daneben als Textdatei (.messwerte.txt) und lassen sich im Importfeld wieder einfügen."
                : "Eine zusätzliche Sicherung war nicht möglich - bitte das Fenster nicht schließen.";
        }

        private void UpdateStatusDisplay()
        {
            // Does nothing before the first successful calculation, so input setters that call it
            // are harmless until then.
            if (_lastResult == null)
            {
                return;
            }

            // A NaN index means no short-term index exists. Capability is cleared and the
            // justification field is hidden, whatever the result's other flags say.
            if (double.IsNaN(_lastResult.RelevantIndex))
            {
                IsCapable = false;
                StatusText = "NICHT BEWERTBAR - Cp/Cpk nicht verfügbar, da die Messwerte laut Setup nicht in chronologischer Reihenfolge vorliegen.";
                ShowDeviationField = false;
                OnPropertyChanged(nameof(IsConditionalRelease));
                return;
            }

            CapabilityResult r = _lastResult;
            // Capability counts only if every check passes. For example, an index that meets the
            // requirement but fails stability leaves IsCapable false.
            IsCapable = r.IsCapable && r.IsStable && r.IsNormalityConfirmed && !r.HasZeroVarianceWarning;
            ShowDeviationField = r.AllowsConditionalRelease;

            // Status conditions are checked in priority order: zero variance, then instability,
            // then unconfirmed normality, then the capability verdict. Only the first one that
            // applies is shown.
            string baseStatus = r.HasZeroVarianceWarning
                ? $"ERGEBNIS NICHT PLAUSIBEL (STREUUNG = 0) - Messdaten prüfen ({r.ShortTermIndexKLabel}={r.RelevantIndex:0.000}, Anforderung {r.RequiredIndex:0.00})"
                : !r.IsStable
                    ? $"NICHT STABIL - FAEHIGKEIT NICHT BELASTBAR ({r.ShortTermIndexKLabel}={r.RelevantIndex:0.000}, Anforderung {r.RequiredIndex:0.00})"
                    : !r.IsNormalityConfirmed
                        ? $"EINGESCHRAENKT BEWERTBAR - Normalverteilung nicht bestätigt ({r.ShortTermIndexKLabel}={r.RelevantIndex:0.000}, Anforderung {r.RequiredIndex:0.00})"
                        : r.IsCapable
                            ? $"FAEHIG (Anforderung {r.RequiredIndex:0.00} erreicht)"
                            : $"NICHT FAEHIG (Anforderung {r.RequiredIndex:0.00} nicht erreicht)";

            // The prefix appears only when the result allows conditional release and
            // IsConditionalRelease holds. For example, a stable, normal, not capable result with a
            // ticked box and a justification gives "BEDINGT FREIGEGEBEN - NICHT FAEHIG (...),
            // siehe Begründung".
            StatusText = r.AllowsConditionalRelease && IsConditionalRelease
                ? "BEDINGT FREIGEGEBEN - " + baseStatus + ", siehe Begründung"
                : baseStatus;
            // IsConditionalRelease is computed from several fields and has no setter, so it is
            // announced here after they change.
            OnPropertyChanged(nameof(IsConditionalRelease));
        }
        private void ZeichnungAuswaehlen()
        {
            if (_setupRepository == null)
            {
                MessageBox.Show("Zeichnungen hinterlegen ist nur über die Setup-Bibliothek möglich (Aufruf über 'Teilenummer eingeben' auf der Startseite).",
                    "Nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen, bevor eine Zeichnung hinterlegt wird.",
                    "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Zeichnung auswählen",
                Filter = "Zeichnung (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
            };

            // A cancelled dialog changes nothing.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The repository copies the chosen file and returns the path of its own copy. That
                // copy, not the user's file, becomes the drawing path.
                ZeichnungDateipfad = _setupRepository.SaveDrawing(CpCpkWerkzeugModus.Einzelmerkmal, Teilenummer, dialog.FileName);
                ZeichnungOriginalname = Path.GetFileName(dialog.FileName);
                // When the save fails, the older drawing files stay on disk, because the stored
                // record may still point to them.
                if (SaveToSetupLibrary())
                {
                    // alte Zeichnung derselben Teilenummer aufraeumen, erst nachdem der neue Datensatz geschrieben ist
                    _setupRepository.RemoveSupersededDrawings(CpCpkWerkzeugModus.Einzelmerkmal, Teilenummer, ZeichnungDateipfad);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is DataStorageException)
            {
                MessageBox.Show("Zeichnung konnte nicht hinterlegt werden:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OeffneZeichnung()
        {
            if (ZeichnungDateipfad == null)
            {
                return;
            }

            try
            {
                // Passes the original name so the viewer can show it in place of the stored copy's
                // name.
                DrawingViewer.OeffneZeichnung(ZeichnungDateipfad, ZeichnungOriginalname);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Zeichnung konnte nicht geöffnet werden:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DokumentHinzufuegen()
        {
            if (_setupRepository == null)
            {
                MessageBox.Show("Dokumente hinterlegen ist nur über die Setup-Bibliothek möglich (Aufruf über 'Teilenummer eingeben' auf der Startseite).",
                    "Nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(Teilenummer))
            {
                MessageBox.Show("Bitte zuerst eine Teilenummer eintragen, bevor ein Dokument hinterlegt wird.",
                    "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Dokument auswählen",
                Filter = "Dokument (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The label is the chosen file name without its extension. For example,
                // "Pruefplan.pdf" is labelled "Pruefplan".
                string bezeichnung = Path.GetFileNameWithoutExtension(dialog.FileName);
                string datei = _setupRepository.SaveDocument(CpCpkWerkzeugModus.Einzelmerkmal, Teilenummer, bezeichnung, dialog.FileName);
                // The entry is added before saving. If the auto-save then fails, it stays in the
                // list and is written with the next successful save.
                Dokumente.Add(new CpCpkDokumentEintrag(bezeichnung, datei, DokumentOeffnen, DokumentEntfernen, Path.GetFileName(dialog.FileName)));
                SaveToSetupLibrary();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is DataStorageException)
            {
                MessageBox.Show("Dokument konnte nicht hinterlegt werden:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DokumentOeffnen(CpCpkDokumentEintrag eintrag)
        {
            try
            {
                DrawingViewer.OeffneDokument(eintrag.Dateipfad, eintrag.Dateiname);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Dokument konnte nicht geöffnet werden:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DokumentEntfernen(CpCpkDokumentEintrag eintrag)
        {
            try
            {
                // Storage and access errors while deleting are ignored, so the entry is removed
                // from the list and the record even if the file stays on disk.
                File.Delete(eintrag.Dateipfad);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Removing the entry and then saving writes a record without it.
            Dokumente.Remove(eintrag);
            SaveToSetupLibrary();
        }

        private void SavePdf()
        {
            // The command is disabled without a result. This check covers any other way the method
            // is reached.
            if (_lastResult == null)
            {
                MessageBox.Show("Bitte zuerst berechnen, bevor der Report gespeichert wird.",
                    "Kein Ergebnis vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = $"{DateTime.Now:yyyyMMdd}_Prozessfaehigkeit_Report.pdf",
                Filter = "PDF-Dateien (*.pdf)|*.pdf",
                Title = "Report als PDF speichern"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // A report number is taken only after the user has chosen a file. Any failure from
                // here on ends in the generic PDF error message.
                int reportNr = ReportNumberProvider.GetNext();
                CompanyBranding branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
                QuestPDF.Infrastructure.IDocument document = CpCpkReportDocument.Build(this, _lastResult, reportNr, branding);
                document.GeneratePdf(dialog.FileName);

                // Opening the finished file has its own error handling. An open failure is
                // reported as information, because the PDF already exists.
                try
                {
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                catch (Exception openEx)
                {
                    MessageBox.Show($"PDF wurde gespeichert, konnte aber nicht automatisch geöffnet werden:\n{dialog.FileName}\n\n({openEx.Message})",
                        "Report gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Erzeugen der PDF:\n" + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private bool IstUnplausibel(double wert, double usl, double lsl)
        {
            // Worked example: with USL 21.335 and LSL 21.175 the width is 0.16, so the margin is
            // 0.8. Values below 20.375 or above 22.135 are flagged.
            double grenze = (usl - lsl) * AusreisserSchwellenfaktor;
            return wert < lsl - grenze || wert > usl + grenze;
        }

        /// <summary>
        /// Trims the token and delegates to MeasurementValueParser. It is internal static so other
        /// code can parse single values the same way as the import.
        /// </summary>
        internal static double? TryParseValue(string token) => MeasurementValueParser.TryParse(token.Trim(), out double value)
            ? value
            : null;
    }
}
