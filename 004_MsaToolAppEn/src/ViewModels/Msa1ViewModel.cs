/*
 * Backs a gauge-capability study screen: header fields, tolerance limits and a table of values are
 * bound here, and commands edit, import or load rows, calculate and save a PDF report. Calculate
 * validates the table and limits, asks before using grossly outlying values, passes the values to
 * GaugeCapabilityCalculator and keeps the result in _lastResult. That stored result is the shared
 * state: UpdateStatusDisplay derives status and deviation field from it, IsConditionalRelease
 * reads it, and SavePdf is enabled only once it exists. Editing the justification or release flag
 * re-runs UpdateStatusDisplay without recalculating.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.Reports;
using MsaTool.App.Shared.Validation;
using MsaTool.Core.GaugeCapability;
using QuestPDF.Fluent;

namespace MsaTool.App.En.ViewModels
{
    public sealed class Msa1ViewModel : ObservableObject
    {
        /// <summary>
        /// Key passed both to the archive-folder lookup and to the branding lookup in SavePdf, so
        /// both resolve against the same product folder.
        /// </summary>
        private const string ProductFolderName = "QM-Toolbox English";

        private string _bauteil = "";
        private string _merkmal = "";
        private string _teilenummer = "";
        private string _pruefmittel = "";
        private string _pruefmittelNummer = "";
        private string _kalibrierzertifikat = "";
        private DateTime? _kalibrierGueltigBis;
        private double? _aufloesung;
        private DateTime _datum = DateTime.Today;
        private string _abteilung = "";
        private string _pruefer = "";
        private double? _usl;
        private double? _lsl;
        private double? _referenceValue;
        /// <summary>
        /// Starts at 1.33, one of the two predefined values, so IstAnforderungBenutzerdefiniert is
        /// false until the user picks another number.
        /// </summary>
        private double _requiredIndex = 1.33;
        private string _abweichungMassnahme = "";
        private string _importText = "";
        private string _resultText = "No calculation has been performed yet.";
        private string _statusText = "";
        private bool _isCapable;
        private bool _showDeviationField;
        private bool _isConditionallyReleased;
        /// <summary>
        /// Null until the first successful calculation; Calculate replaces it only when
        /// GaugeCapabilityCalculator returns without throwing.
        /// </summary>
        private GaugeCapabilityResult? _lastResult;
        private bool _hasValidationErrors;

        /// <summary>
        /// Multiplier on the tolerance width used by IstUnplausibel; with USL 501 and LSL 499 the
        /// accepted band reaches 10 units beyond each limit.
        /// </summary>
        private const double AusreisserSchwellenfaktor = 5.0;

        public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
        public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
        public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
        public string Pruefmittel { get => _pruefmittel; set => SetField(ref _pruefmittel, value); }
        public string PruefmittelNummer { get => _pruefmittelNummer; set => SetField(ref _pruefmittelNummer, value); }
        public string Kalibrierzertifikat { get => _kalibrierzertifikat; set => SetField(ref _kalibrierzertifikat, value); }
        public DateTime? KalibrierGueltigBis { get => _kalibrierGueltigBis; set => SetField(ref _kalibrierGueltigBis, value); }
        public double? Aufloesung { get => _aufloesung; set => SetField(ref _aufloesung, value); }
        public DateTime Datum { get => _datum; set => SetField(ref _datum, value); }
        public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }
        public string Pruefer { get => _pruefer; set => SetField(ref _pruefer, value); }

        public double? Usl { get => _usl; set => SetField(ref _usl, value); }
        public double? Lsl { get => _lsl; set => SetField(ref _lsl, value); }
        public double? ReferenceValue { get => _referenceValue; set => SetField(ref _referenceValue, value); }

        public double RequiredIndex
        {
            get => _requiredIndex;
            set
            {
                // IstAnforderungBenutzerdefiniert is computed from RequiredIndex, so its change is
                // announced only when SetField reports that the stored value actually changed.
                if (SetField(ref _requiredIndex, value))
                    OnPropertyChanged(nameof(IstAnforderungBenutzerdefiniert));
            }
        }

        /// <summary>True when the required index is something other than the two predefined values (1.33 / 1.67).</summary>
        public bool IstAnforderungBenutzerdefiniert =>
            Math.Abs(RequiredIndex - 1.33) > 0.0001 &&
            Math.Abs(RequiredIndex - 1.67) > 0.0001;

        public string AbweichungMassnahme
        {
            get => _abweichungMassnahme;
            set
            {
                // IsConditionalRelease and the status text depend on this text, so the status is
                // rebuilt whenever it changes.
                if (SetField(ref _abweichungMassnahme, value))
                    UpdateStatusDisplay();
            }
        }

        public string ImportText { get => _importText; set => SetField(ref _importText, value); }
        public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }
        public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
        public bool IsCapable { get => _isCapable; set => SetField(ref _isCapable, value); }

        /// <summary>
        /// Set only by UpdateStatusDisplay, which shows the field whenever the last result is not
        /// capable.
        /// </summary>
        public bool ShowDeviationField { get => _showDeviationField; private set => SetField(ref _showDeviationField, value); }

        public bool IsConditionallyReleased
        {
            get => _isConditionallyReleased;
            set
            {
                // Toggling the release flag rebuilds the status so the conditional-release wording
                // appears or disappears at once.
                if (SetField(ref _isConditionallyReleased, value))
                    UpdateStatusDisplay();
            }
        }

        /// <summary>
        /// All four conditions must hold: a result exists, it is not capable, the flag is set and
        /// the justification contains non-whitespace text; a flag without justification still reads
        /// NOT CAPABLE.
        /// </summary>
        public bool IsConditionalRelease =>
            _lastResult != null && !_lastResult.IsCapable && IsConditionallyReleased && !string.IsNullOrWhiteSpace(AbweichungMassnahme);

        public ObservableCollection<MeasurementRow> Measurements { get; } = new ObservableCollection<MeasurementRow>();

        public RelayCommand AddRowCommand { get; }
        public RelayCommand RemoveLastRowCommand { get; }
        public RelayCommand CalculateCommand { get; }
        public RelayCommand LoadExampleDataCommand { get; }
        public RelayCommand SavePdfCommand { get; }
        public RelayCommand ImportMeasurementsCommand { get; }

        public bool HasValidationErrors
        {
            get => _hasValidationErrors;
            set
            {
                // CalculateCommand's can-execute reads this flag, so it is re-queried on every
                // real change.
                if (SetField(ref _hasValidationErrors, value))
                    CalculateCommand.RaiseCanExecuteChanged();
            }
        }

        public Msa1ViewModel()
        {
            AddRowCommand = new RelayCommand(AddRow);
            RemoveLastRowCommand = new RelayCommand(RemoveLastRow, () => Measurements.Count > 0);
            // Needs at least two rows and no validation errors; Calculate repeats the row-count
            // check itself before doing anything.
            CalculateCommand = new RelayCommand(Calculate, () => Measurements.Count >= 2 && !HasValidationErrors);
            LoadExampleDataCommand = new RelayCommand(LoadExampleData);
            SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult != null);
            ImportMeasurementsCommand = new RelayCommand(ImportMeasurements);
            // AddRow, RemoveLastRow and the example data change the row count as well, so the count-based
            // commands are re-queried on every change of the table.
            Measurements.CollectionChanged += (_, _) => { RemoveLastRowCommand.RaiseCanExecuteChanged(); CalculateCommand.RaiseCanExecuteChanged(); };

            // The screen starts with five empty rows numbered 1 to 5.
            for (var i = 1; i <= 5; i++)
                Measurements.Add(new MeasurementRow(i));
        }

        private void AddRow()
        {
            // Numbering continues from the last row's Nr rather than the row count: rows 1 to 5
            // give 6, and an empty table starts at 1.
            var nextNr = Measurements.Count > 0 ? Measurements[^1].Nr + 1 : 1;
            Measurements.Add(new MeasurementRow(nextNr));
        }

        private void RemoveLastRow()
        {
            if (Measurements.Count > 0)
                Measurements.RemoveAt(Measurements.Count - 1);
        }

        private void LoadExampleData()
        {
            // Fifty values around a reference of 500, all inside the sample tolerance set below,
            // so the example calculates without the outlier prompt.
            double[] exampleMeasurements = new[]
            {
                499.997, 499.997, 499.998, 500.013, 499.998, 499.973, 500.006, 499.995, 499.996, 500.002,
                500.004, 500.021, 500.012, 500.002, 499.987, 499.982, 500.004, 500.024, 500.001, 499.998,
                500.010, 499.974, 499.994, 500.009, 500.016, 499.996, 500.007, 500.004, 500.014, 499.980,
                500.010, 499.973, 499.953, 499.989, 499.984, 500.016, 500.012, 499.978, 500.015, 499.982,
                499.998, 499.995, 500.002, 500.015, 500.011, 500.006, 500.012, 500.009, 499.989, 499.987
            };

            Bauteil = "Sample Part";
            Merkmal = "Sample Characteristic";
            Teilenummer = "SAMPLE-0001";
            Pruefmittel = "Sample Gauge";
            PruefmittelNummer = "SAMPLE-EQ-01";
            Kalibrierzertifikat = "SAMPLE-CAL-01";
            KalibrierGueltigBis = new DateTime(2027, 5, 31);
            Aufloesung = 0.001;
            Datum = new DateTime(2026, 5, 19);
            Abteilung = "Sample Department";
            Pruefer = "Sample Examiner";
            Usl = 501.000;
            Lsl = 499.000;
            ReferenceValue = 500.000;
            // Resets the requirement, justification and release flag so nothing from a previous
            // study carries into the example.
            RequiredIndex = 1.33;
            AbweichungMassnahme = "";
            IsConditionallyReleased = false;

            // Replaces the whole table, renumbering the example rows from 1.
            Measurements.Clear();
            for (var i = 0; i < exampleMeasurements.Length; i++)
                Measurements.Add(new MeasurementRow(i + 1, exampleMeasurements[i]));
        }

        private void ImportMeasurements()
        {
            if (string.IsNullOrWhiteSpace(ImportText))
            {
                MessageBox.Show("Please paste measurement values into the text field first (one value per line).", "No Values", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // CRLF is replaced before lone CR so every line ending becomes a single \n; trimmed
            // blank lines are dropped.
            var lines = ImportText
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();

            // Comma is not a separator, so a token such as "1,5" reaches ParseToken in one piece.
            char[] separators = { '\t', ';', ' ' };
            int startIndex = 0;
            if (lines.Count > 0)
            {
                // The first line counts as a header if any of its tokens fails to parse; "Value
                // mm" is skipped whole, and so is a first data line containing a single bad token,
                // without it being listed as unparsed.
                bool firstLineIsHeader = lines[0]
                    .Split(separators, StringSplitOptions.RemoveEmptyEntries)
                    .Any(t => ParseToken(t) == null);
                if (firstLineIsHeader)
                    startIndex = 1;
            }

            var parsedValues = new System.Collections.Generic.List<double>();
            var unparsed = new System.Collections.Generic.List<string>();

            // Every token of every remaining line becomes a value, so one value per line, several
            // per line or a mix all flatten into one list in reading order.
            for (int i = startIndex; i < lines.Count; i++)
            {
                foreach (string token in lines[i].Split(separators, StringSplitOptions.RemoveEmptyEntries))
                {
                    double? value = ParseToken(token);
                    if (value != null)
                        parsedValues.Add(value.Value);
                    else
                        unparsed.Add(token.Trim());
                }
            }

            // With nothing parsed the table is left untouched.
            if (parsedValues.Count == 0)
            {
                MessageBox.Show("No valid numbers could be recognized.", "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (unparsed.Count > 0)
            {
                // At most ten rejected tokens are listed; with twelve rejects the preview shows
                // the first ten followed by ", ...".
                string preview = string.Join(", ", unparsed.Take(10)) + (unparsed.Count > 10 ? ", ..." : "");
                var answer = EnglishYesNoDialog.Show(
                    $"{unparsed.Count} entries could not be recognized as numbers and will be skipped:\n{preview}\n\n" +
                    $"Import the {parsedValues.Count} recognized values anyway (replaces the current table)?",
                    "Some Values Not Recognized", MessageBoxImage.Warning, MessageBoxResult.Yes);
                // Any answer other than Yes cancels the import and leaves the table and the pasted
                // text as they were.
                if (answer != MessageBoxResult.Yes)
                    return;
            }

            // The imported values replace the table rather than append to it, numbered from 1 in
            // parse order.
            Measurements.Clear();
            for (int i = 0; i < parsedValues.Count; i++)
                Measurements.Add(new MeasurementRow(i + 1, parsedValues[i]));

            // The pasted text is cleared only after a successful import.
            ImportText = "";
            RemoveLastRowCommand.RaiseCanExecuteChanged();
            CalculateCommand.RaiseCanExecuteChanged();

            MessageBox.Show($"{parsedValues.Count} measurement values imported.", "Import Successful",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Calculate()
        {
            // Each check that fails shows a warning and returns before ResultText or _lastResult
            // are touched, so the previous result stays in place.
            if (Measurements.Count < 2)
            {
                MessageBox.Show("Please enter at least 2 measurement values.", "Too Few Measurement Values", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Empty rows are not skipped; every row in the table must hold a value.
            if (Measurements.Any(m => m.Value == null))
            {
                MessageBox.Show("Please fill in all measurement value fields before calculating.", "Incomplete Measurement Values", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resolution is required here even though only the limits and the reference value go
            // into the calculator input.
            if (Aufloesung == null || Usl == null || Lsl == null || ReferenceValue == null)
            {
                MessageBox.Show("Please fill in Resolution, USL, LSL, and Reference Value before calculating.", "Incomplete Tolerance Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var usl = Usl.Value;
            var lsl = Lsl.Value;
            var referenceValue = ReferenceValue.Value;

            // Equal limits are rejected too, since they give a tolerance width of zero.
            if (usl <= lsl)
            {
                MessageBox.Show("USL must be greater than LSL.", "Invalid Tolerance Limits", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var suspicious = Measurements
                .Where(m => m.Value!=null && IstUnplausibel(m.Value!.Value, usl, lsl))
                .Select(m => m.Value!.Value)
                .ToList();

            if (suspicious.Count > 0)
            {
                // Values are listed with four decimals in en-US format, so the decimal point is
                // always a dot in this list.
                var list = string.Join(", ", suspicious.Select(w => w.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("en-US"))));
                var antwort = EnglishYesNoDialog.Show(
                    $"The following measurement value(s) are far outside the tolerance (LSL {lsl:0.0000} / USL {usl:0.0000}):\n{list}\n\n" +
                    "This looks like a typing or reading error. Calculate anyway?",
                    "Implausible Measurement Values", MessageBoxImage.Warning, MessageBoxResult.Yes);
                if (antwort != MessageBoxResult.Yes)
                    return;
            }

            // Values are passed in table order together with the current RequiredIndex.
            var input = new GaugeCapabilityInput
            {
                Measurements = Measurements.Select(m => m.Value!.Value).ToArray(),
                ReferenceValue = referenceValue,
                UpperSpecLimit = usl,
                LowerSpecLimit = lsl,
                RequiredIndex = RequiredIndex
            };

            try
            {
                // Any exception from the calculator is caught below and shown via
                // CoreMessages.Describe; _lastResult and ResultText then keep their previous
                // state.
                var result = GaugeCapabilityCalculator.Calculate(input);

                ResultText =
                    $"Mean:                  {result.Mean:0.0000}\n" +
                    $"Standard Deviation:    {result.StdDev:0.00000}\n" +
                    $"Sample Size:           {result.SampleSize}\n\n" +
                    $"Cg:   {result.Cg:0.000}\n" +
                    $"Cgk:  {result.Cgk:0.000}\n\n" +
                    $"Requirement: {result.RequiredIndex:0.00}";

                // The result is stored before UpdateStatusDisplay, which reads it, and before the
                // PDF command is re-queried, since its can-execute checks it.
                _lastResult = result;
                UpdateStatusDisplay();
                SavePdfCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error during calculation:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing before the first calculation, so editing the justification or release flag
        /// earlier has no visible effect.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            if (_lastResult == null)
                return;

            IsCapable = _lastResult.IsCapable;
            // Three outcomes: capable, not capable with a valid conditional release, or plainly
            // not capable; a capable result ignores the release flag entirely.
            StatusText = _lastResult.IsCapable
                ? $"CAPABLE (requirement {_lastResult.RequiredIndex:0.00} met)"
                : IsConditionalRelease
                    ? $"CONDITIONALLY RELEASED - NOT CAPABLE (requirement {_lastResult.RequiredIndex:0.00} not met), see justification"
                    : $"NOT CAPABLE (requirement {_lastResult.RequiredIndex:0.00} not met)";
            ShowDeviationField = !_lastResult.IsCapable;
            // IsConditionalRelease is computed, so its change has to be announced explicitly after
            // any of its inputs may have changed.
            OnPropertyChanged(nameof(IsConditionalRelease));
        }

        private void SavePdf()
        {
            if (_lastResult == null)
            {
                MessageBox.Show("Please calculate first before saving the report.", "No Result Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The suggested name embeds today's date and the part number; with Teilenummer
            // "SAMPLE-0001" it ends "_Gage_Study_MSA1_SAMPLE-0001_Report.pdf".
            var dialog = new SaveFileDialog
            {
                FileName = $"{DateTime.Now:yyyy-MM-dd}_Gage_Study_MSA1_{Teilenummer}_Report.pdf",
                Filter = "PDF files (*.pdf)|*.pdf",
                Title = "Save Report as PDF",
                InitialDirectory = MsaArchivOrdnerHelper.AktuellerOrdnerOderLeer(ProductFolderName)
            };

            // Cancelling returns before a report number or branding is requested.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                int reportNumber = ReportNumberProvider.GetNext();
                CompanyBranding branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
                // The report receives this view model itself alongside the stored result, together
                // with the report number and branding.
                var report = Msa1ReportDocument.Build(this, _lastResult!, reportNumber, branding);
                report.GeneratePdf(dialog.FileName);
                // Opening the saved file is attempted separately, so a failure there is reported
                // as information about an already saved file rather than as a generation error.
                try
                {
                    Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
                }
                catch (Exception openEx)
                {
                    MessageBox.Show($"The PDF was saved but could not be opened automatically:\n{dialog.FileName}\n\n({openEx.Message})",
                        "Report Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error generating the PDF:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Grossly outlying check (clearly USL + 5 * (USL - LSL), LSL - 5 * (USL - LSL)). A
        /// value inside this band, even if slightly outside the tolerance, is accepted as a
        /// legitimate "not conforming" result; only typing errors should trigger a warning.
        /// </summary>
        private bool IstUnplausibel(double wert, double usl, double lsl)
        {
            // Band width is five times the tolerance width: USL 501 and LSL 499 give 10, so 511.5
            // is flagged while 501.5, though out of tolerance, is not.
            var randabstand = (usl - lsl) * AusreisserSchwellenfaktor;
            return wert < lsl - randabstand || wert > usl + randabstand;
        }

        /// <summary>
        /// Shared by header detection and value parsing in ImportMeasurements; returns null
        /// whenever MeasurementValueParser rejects the trimmed token.
        /// </summary>
        internal static double? ParseToken(string token)
            => MeasurementValueParser.TryParse(token.Trim(), out double wert) ? wert : null;
    }
}
