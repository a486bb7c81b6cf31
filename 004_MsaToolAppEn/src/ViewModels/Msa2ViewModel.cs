/*
 * Drives a gage R&R study screen. Header fields describe the study, and GenerateMeasurementPlan
 * builds an empty grid of rows in part, appraiser, repetition order. ImportValues or
 * LoadExampleData fill that grid, and Calculate hands the rows to GageRRCalculator and keeps the
 * outcome in _lastResult. SavePdf renders that stored result into a report file. _lastResult is
 * the state that links the steps: UpdateStatusDisplay derives the rating flags and status line
 * from it, and SavePdfCommand is enabled only while it is set.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.Reports;
using MsaTool.App.Shared.Validation;
using MsaTool.Core.Administration;
using MsaTool.Core.GageRR;
using QuestPDF.Fluent;

namespace MsaTool.App.En.ViewModels;

public sealed class Msa2ViewModel : ObservableObject
{
    /// <summary>Product subfolder name used for the archive folder and the
    /// company branding lookup.</summary>
    private const string ProductFolderName = "QM-Toolbox English";

    // --- Report header (study master data) ---

    private string _empbNummer = "";
    public string EmpbNummer
    {
        get => _empbNummer;
        set => SetField(ref _empbNummer, value);
    }

    private string _bauteil = "";
    /// <summary>The part/component actually measured in this study.</summary>
    public string Bauteil
    {
        get => _bauteil;
        set => SetField(ref _bauteil, value);
    }

    private string _teilenummer = "";
    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    private string _merkmal = "";
    public string Merkmal
    {
        get => _merkmal;
        set => SetField(ref _merkmal, value);
    }

    private string _pruefmittel = "";
    public string Pruefmittel
    {
        get => _pruefmittel;
        set => SetField(ref _pruefmittel, value);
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

    private string _ersteller = "";
    public string Ersteller
    {
        get => _ersteller;
        set => SetField(ref _ersteller, value);
    }

    /// <summary>
    /// Defaults of 10 parts, 2 appraisers and 2 repetitions give a 40-row plan.
    /// GenerateMeasurementPlan rejects any of the three counts below 2.
    /// </summary>
    private int _partCount = 10;
    public int PartCount
    {
        get => _partCount;
        set => SetField(ref _partCount, value);
    }

    private int _operatorCount = 2;
    public int OperatorCount
    {
        get => _operatorCount;
        set => SetField(ref _operatorCount, value);
    }

    private int _repetitionCount = 2;
    public int RepetitionCount
    {
        get => _repetitionCount;
        set => SetField(ref _repetitionCount, value);
    }

    private double? _nominal;
    public double? Nominal
    {
        get => _nominal;
        set => SetField(ref _nominal, value);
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

    /// <summary>Tolerance T = USL - LSL of the characteristic under study.
    /// 0 when either limit is missing or when the limits don't form a valid
    /// range.</summary>
    public double Toleranz => Usl.HasValue && Lsl.HasValue && Usl.Value > Lsl.Value ? Usl.Value - Lsl.Value : 0d;

    /// <summary>Free-text measure taken when the measurement system is not
    /// rated acceptable (e.g. rework of the gage, a fresh reference measurement,
    /// or a planned reassessment). Empty by default; also serves as the
    /// justification for a conditional release.</summary>
    private string _abweichungMassnahme = "";
    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        set
        {
            // IsConditionalRelease depends on this text being non-blank, so a change has to
            // refresh the status line and the release flag.
            if (SetField(ref _abweichungMassnahme, value))
            {
                UpdateStatusDisplay();
            }
        }
    }

    /// <summary>
    /// Rows are kept in part, appraiser, repetition order. ImportValues writes values by index into
    /// that order, and Calculate maps each row to one GageRRMeasurement.
    /// </summary>
    public ObservableCollection<GageRRMeasurementRow> Measurements { get; } = new();

    private string _importText = "";
    public string ImportText
    {
        get => _importText;
        set => SetField(ref _importText, value);
    }

    /// <summary>
    /// Same text that GenerateMeasurementPlan restores when it discards a result.
    /// </summary>
    private string _resultText = "No calculation has been performed yet.";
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

    /// <summary>Whether the measurement system was rated "acceptable".</summary>
    private bool _isFaehig;
    public bool IsFaehig
    {
        get => _isFaehig;
        set => SetField(ref _isFaehig, value);
    }

    /// <summary>True when the study was not rated acceptable, so the
    /// deviation/measure field (AbweichungMassnahme) is shown.</summary>
    private bool _showDeviationField;
    public bool ShowDeviationField
    {
        get => _showDeviationField;
        // Private setter: only UpdateStatusDisplay and plan generation change it, so it always
        // reflects the last result.
        private set => SetField(ref _showDeviationField, value);
    }

    /// <summary>Whether a conditionally acceptable study (ConditionallyCapable) was
    /// explicitly released by the quality responsible, with
    /// AbweichungMassnahme justifying it.</summary>
    private bool _isConditionallyReleased;
    public bool IsConditionallyReleased
    {
        get => _isConditionallyReleased;
        set
        {
            if (SetField(ref _isConditionallyReleased, value))
            {
                // The release state in the status line depends on this flag, so the display is
                // rebuilt on each change.
                UpdateStatusDisplay();
            }
        }
    }

    /// <summary>True when a conditionally acceptable study has been explicitly
    /// released (IsConditionallyReleased) and a justification is given in
    /// AbweichungMassnahme.</summary>
    public bool IsConditionalRelease =>
        _lastResult?.RatingCategory == GageRRRatingCategory.ConditionallyCapable
        && IsConditionallyReleased
        && !string.IsNullOrWhiteSpace(AbweichungMassnahme);

    public RelayCommand GenerateMeasurementPlanCommand { get; }
    public RelayCommand ImportValuesCommand { get; }
    public RelayCommand CalculateCommand { get; }
    public RelayCommand LoadExampleDataCommand { get; }
    public RelayCommand SavePdfCommand { get; }

    private bool _hasValidationErrors;
    /// <summary>
    /// Set by the view whenever any validated field currently has binding/validation
    /// errors. Used to keep the Calculate button disabled until all validated fields
    /// are valid.
    /// </summary>
    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        set
        {
            if (SetField(ref _hasValidationErrors, value))
            {
                // Re-evaluates the Calculate button as soon as the view reports a change in
                // validation state.
                CalculateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public Msa2ViewModel()
    {
        GenerateMeasurementPlanCommand = new RelayCommand(GenerateMeasurementPlan);
        ImportValuesCommand = new RelayCommand(ImportValues);
        // Enabled only when the row count equals the product of the counts. For example, 10 x 2 x
        // 2 needs exactly 40 rows. The Count > 0 test keeps an empty table from matching a product
        // of zero.
        CalculateCommand = new RelayCommand(Calculate, () =>
            Measurements.Count > 0
            && Measurements.Count == PartCount * OperatorCount * RepetitionCount
            && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        // Saving needs a stored result, which only a successful Calculate provides.
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult is not null);
    }

    private void GenerateMeasurementPlan()
    {
        // The counts are checked before the confirmation prompt, so invalid counts never cause
        // existing rows to be deleted.
        if (PartCount < 2 || OperatorCount < 2 || RepetitionCount < 2)
        {
            MessageBox.Show("Parts, appraisers, and repetitions must each be at least 2.",
                "Invalid Study Parameters", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Measurements.Count > 0)
        {
            // Confirmation is needed only when rows exist. Declining leaves both the table and any
            // previous result untouched.
            if (EnglishYesNoDialog.Show("Generate a new measurement plan?\nWARNING: all existing measurement values will be deleted!",
                "New Measurement Plan", MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The old result is dropped before the rows are rebuilt, so the status, deviation field
        // and PDF command no longer refer to discarded data. IsConditionalRelease is computed and
        // raises no change itself, hence the explicit notification.
        _lastResult = null;
        ResultText = "No calculation has been performed yet.";
        StatusText = "";
        IsFaehig = false;
        ShowDeviationField = false;
        OnPropertyChanged(nameof(IsConditionalRelease));
        SavePdfCommand.RaiseCanExecuteChanged();

        Measurements.Clear();
        var id = 1;
        // Nested loops fix the row order, with repetition varying fastest. Ids start at 1: id 1 is
        // part 1, appraiser 1, rep 1; id 2 is part 1, appraiser 1, rep 2; id 3 is part 1,
        // appraiser 2, rep 1.
        for (var part = 1; part <= PartCount; part++)
        {
            for (var op = 1; op <= OperatorCount; op++)
            {
                for (var rep = 1; rep <= RepetitionCount; rep++)
                {
                    Measurements.Add(new GageRRMeasurementRow(id++, part, op, rep, null));
                }
            }
        }

        // Rows were added without going through a property setter, so the Calculate button must be
        // re-evaluated explicitly.
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void ImportValues()
    {
        if (Measurements.Count == 0)
        {
            MessageBox.Show("Please click \"Generate Measurement Plan\" above first, then paste the measurement values.",
                "No Measurement Plan Available", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(ImportText))
        {
            MessageBox.Show("Please paste measurement values into the text field first (one value per line, in the order Part -> Appraiser -> Repetition as in the table).",
                "No Values", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // CRLF is turned into LF first, then any lone CR, so Windows, Unix and bare-CR line breaks
        // all split the same way. Trimmed blank lines are discarded.
        var lines = ImportText
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        // Drop a header row if the first line isn't numeric.
        var startIndex = 0;
        if (lines.Count > 0)
        {
            // If any token on the first line fails to parse, the whole line is treated as a header
            // and skipped. Its tokens are not reported as unrecognized. For example, "Part
            // Appraiser Value" is dropped, and so is a line like "28.381 x".
            var firstTokens = lines[0].Split(['\t', ' ', ';'], StringSplitOptions.RemoveEmptyEntries);
            if (firstTokens.Any(t => !TryParseZahl(t).HasValue))
            {
                startIndex = 1;
            }
        }

        var values = new List<double>();
        var ungueltig = new List<string>();

        for (var i = startIndex; i < lines.Count; i++)
        {
            // Tab, space and semicolon all separate values. A pasted row with several columns
            // therefore contributes several values in reading order: "28.381;28.392" yields two.
            foreach (var token in lines[i].Split(['\t', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
            {
                var wert = TryParseZahl(token);
                if (wert.HasValue)
                {
                    values.Add(wert.Value);
                }
                else
                {
                    ungueltig.Add(token.Trim());
                }
            }
        }

        if (ungueltig.Count > 0)
        {
            // Shows at most ten bad tokens. With 12 bad tokens the first ten are listed, followed
            // by ", ...".
            var beispiele = string.Join(", ", ungueltig.Take(10)) + (ungueltig.Count > 10 ? ", ..." : "");
            if (EnglishYesNoDialog.Show($"{ungueltig.Count} entries could not be recognized as numbers and will be skipped:\n{beispiele}\n\nProceed anyway?",
                "Some Values Not Recognized", MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Partial imports are refused. On a mismatch nothing is written, so the table keeps its
        // previous values.
        if (values.Count != Measurements.Count)
        {
            MessageBox.Show(
                $"{values.Count} values were recognized, but the measurement plan expects exactly {Measurements.Count} values " +
                $"(parts x appraisers x repetitions), in the order Part -> Appraiser -> Repetition as in the table. Please check.",
                "Count Mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        for (var i = 0; i < values.Count; i++)
        {
            // The i-th parsed value goes to the i-th row, so the pasted data must follow the
            // table's part, appraiser, repetition order.
            Measurements[i].Value = values[i];
        }

        // Cleared only after a successful import, so a rejected paste stays in the box for
        // correction.
        ImportText = "";
        MessageBox.Show($"{values.Count} measurement values imported into the measurement plan.", "Import Successful", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Trims the token and returns null whenever MeasurementValueParser rejects it. Callers use
    /// HasValue both to collect values and to detect header lines.
    /// </summary>
    internal static double? TryParseZahl(string token) =>
        MeasurementValueParser.TryParse(token.Trim(), out var value) ? value : null;

    private void LoadExampleData()
    {
        // Anonymous sample MSA (10 parts, 2 appraisers, 2 repetitions,
        // 0.001 mm resolution)
        EmpbNummer = "202607-201";
        Bauteil = "Sample Part";
        Teilenummer = "SAMPLE-0001";
        Merkmal = "Sample Characteristic";
        Pruefmittel = "Sample Gauge";
        PruefmittelNummer = "SAMPLE-EQ-01";
        Kalibrierzertifikat = "SAMPLE-CAL-01";
        KalibrierGueltigBis = new DateTime(2027, 5, 13);
        Aufloesung = 0.001;
        Datum = new DateTime(2026, 6, 5);
        Abteilung = "Sample Department";
        Ersteller = "Sample Examiner";
        Nominal = 28.36;
        Usl = 28.46;
        Lsl = 28.26;
        AbweichungMassnahme = "";
        IsConditionallyReleased = false;
        PartCount = 10;
        OperatorCount = 2;
        RepetitionCount = 2;

        Measurements.Clear();
        Add(1, 1, 1, 28.381); Add(1, 1, 2, 28.381);
        Add(1, 2, 1, 28.392); Add(1, 2, 2, 28.374);
        Add(2, 1, 1, 28.339); Add(2, 1, 2, 28.349);
        Add(2, 2, 1, 28.350); Add(2, 2, 2, 28.361);
        Add(3, 1, 1, 28.385); Add(3, 1, 2, 28.381);
        Add(3, 2, 1, 28.409); Add(3, 2, 2, 28.396);
        Add(4, 1, 1, 28.437); Add(4, 1, 2, 28.425);
        Add(4, 2, 1, 28.437); Add(4, 2, 2, 28.442);
        Add(5, 1, 1, 28.339); Add(5, 1, 2, 28.351);
        Add(5, 2, 1, 28.348); Add(5, 2, 2, 28.351);
        Add(6, 1, 1, 28.343); Add(6, 1, 2, 28.363);
        Add(6, 2, 1, 28.353); Add(6, 2, 2, 28.345);
        Add(7, 1, 1, 28.446); Add(7, 1, 2, 28.429);
        Add(7, 2, 1, 28.446); Add(7, 2, 2, 28.428);
        Add(8, 1, 1, 28.388); Add(8, 1, 2, 28.400);
        Add(8, 2, 1, 28.409); Add(8, 2, 2, 28.405);
        Add(9, 1, 1, 28.336); Add(9, 1, 2, 28.334);
        Add(9, 2, 1, 28.330); Add(9, 2, 2, 28.336);
        Add(10, 1, 1, 28.383); Add(10, 1, 2, 28.396);
        Add(10, 2, 1, 28.395); Add(10, 2, 2, 28.378);

        // The rows were added through Add rather than a property setter, so the Calculate button
        // is re-evaluated here.
        CalculateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The id is the row's position: after Clear the sample rows get ids 1 to 40 in the order they
    /// are added.
    /// </summary>
    private void Add(int teil, int pruefer, int wdh, double value) =>
        Measurements.Add(new GageRRMeasurementRow(Measurements.Count + 1, teil, pruefer, wdh, value));

    /// <summary>
    /// Set only by a successful Calculate and cleared by GenerateMeasurementPlan. Both the PDF
    /// export and the status display read it.
    /// </summary>
    private GageRRResult? _lastResult;

    private void Calculate()
    {
        // The counts can be edited after the plan was generated, so the row count is checked again
        // here. The button's enabled state is not relied on alone.
        var expectedCount = PartCount * OperatorCount * RepetitionCount;
        if (Measurements.Count != expectedCount)
        {
            MessageBox.Show(
                $"Exactly {expectedCount} measurement values are expected (parts x appraisers x repetitions). " +
                "Please click \"Generate Measurement Plan\" first and fill it in completely.",
                "Measurement Plan Incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Every row needs a value; one empty field blocks the whole calculation.
        if (Measurements.Any(m => !m.Value.HasValue))
        {
            MessageBox.Show("Please fill in all measurement value fields before calculating.", "Incomplete Measurement Values", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Plausibility check (soft warning): measurements far outside LSL/USL
        // almost always indicate a typing/reading error (e.g. 284.381 instead of
        // 28.381), which will falsely inflate the apparent measurement variation
        // AV/GRR. The user can still proceed explicitly.
        if (Usl is not null && Lsl is not null && Usl > Lsl)
        {
            // With the sample limits, 0.20 x 5 gives a margin of 1.0. Values below 27.26 or above
            // 29.46 are flagged, so 284.381 is caught while 28.50, just over USL, is not.
            var usl = Usl.Value;
            var lsl = Lsl.Value;
            var unplausibel = Measurements
                .Where(m => m.Value.HasValue && IstUnplausibel(m.Value.Value, usl, lsl))
                .Select(m => m.Value!.Value)
                .ToList();

            if (unplausibel.Count > 0)
            {
                // Formats with four decimals in the en-US culture, so the listed values use a dot
                // as the decimal separator whatever the UI culture.
                var beispiel = string.Join(", ", unplausibel.Select(w => w.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("en-US"))));
                if (EnglishYesNoDialog.Show(
                    $"The following measurement value(s) are far outside the tolerance (LSL {Lsl:0.0000} / USL {Usl:0.0000}):\n{beispiel}\n\n" +
                    "This looks like a typing or reading error. Calculate anyway?",
                    "Implausible Measurement Values", MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
        }

        // Value! cannot be null here because of the completeness check above. Tolerance is 0 when
        // the limits are missing or reversed. Alpha 0.05 is passed to the calculator.
        var input = new GageRRInput
        {
            Measurements = Measurements
                .Select(m => new GageRRMeasurement
                {
                    PartNumber = m.Teil,
                    OperatorNumber = m.Pruefer,
                    Repetition = m.Wiederholung,
                    Value = m.Value!.Value
                })
                .ToArray(),
            PartCount = PartCount,
            OperatorCount = OperatorCount,
            RepetitionCount = RepetitionCount,
            Tolerance = Toleranz,
            Alpha = 0.05
        };

        try
        {
            var result = GageRRCalculator.Calculate(input);

            // The "0.0%" format multiplies by 100, so a ratio of 0.123 prints as 12.3%. The last
            // line reports whether the interaction term was pooled, together with its p-value.
            ResultText =
                $"EV (Repeatability):          {result.StdDevEquipment:0.00000} mm   {result.PercentStudyVarEquipment:0.0%} StudyVar\n" +
                $"AV (Reproducibility):        {result.StdDevAppraiser:0.00000} mm   {result.PercentStudyVarAppraiser:0.0%} StudyVar\n" +
                $"GRR (Total Gage R&R):        {result.StdDevGrr:0.00000} mm   {result.PercentStudyVarGrr:0.0%} StudyVar\n" +
                $"PV (Part Variation):         {result.StdDevPart:0.00000} mm   {result.PercentStudyVarPart:0.0%} StudyVar\n\n" +
                $"ndc (number of distinct categories): {result.NumberOfDistinctCategories}\n" +
                $"Part x Appraiser Interaction: {(result.InteractionPooled ? "not significant (pooled)" : "significant (not pooled)")} (p={result.PValueInteraction:0.0000})";

            if (Toleranz > 0)
            {
                // The percent-of-tolerance line appears only when USL is above LSL. Otherwise
                // Toleranz is 0 and the line is omitted.
                ResultText += $"\n\nGRR % Tolerance: {result.PercentToleranceGrr:0.0%}";
            }

            // Stored only after the calculator returns. If it throws, the catch below runs and the
            // earlier _lastResult and status stay as they were.
            _lastResult = result;
            UpdateStatusDisplay();
            SavePdfCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // The message text comes from CoreMessages.Describe rather than the raw exception.
            MessageBox.Show("Error during calculation:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A measurement far outside the tolerance limits (> 5x the tolerance width
    /// beyond USL/LSL) almost certainly indicates a data entry/typing error, so a
    /// soft confirmation dialog (not a hard block) is shown.
    /// </summary>
    private bool IstUnplausibel(double wert, double usl, double lsl)
    {
        // The margin is five tolerance widths on each side. For USL 28.46 and LSL 28.26 it is 1.0.
        var schwelle = (usl - lsl) * AusreisserSchwellenfaktor;
        return wert < lsl - schwelle || wert > usl + schwelle;
    }

    /// <summary>
    /// The multiple of the tolerance width used as the outlier margin in IstUnplausibel.
    /// </summary>
    private const double AusreisserSchwellenfaktor = 5d;

    private void UpdateStatusDisplay()
    {
        // Before any calculation there is no rating to show, so edits to the release fields change
        // nothing yet.
        if (_lastResult is null)
        {
            return;
        }

        // Only a Capable rating counts as acceptable.
        IsFaehig = _lastResult.RatingCategory == GageRRRatingCategory.Capable;
        // The release text requires a ConditionallyCapable rating, the release flag and a non-blank
        // justification. Both setters call this method, so the text follows edits to the flag and
        // the justification.
        StatusText = IsConditionalRelease
            ? $"CONDITIONALLY RELEASED - {Msa2Labels.RatingText(_lastResult.RatingCategory)} {Msa2Labels.RatingBasisText(_lastResult.RatingBasis)}, see justification"
            : Msa2Labels.RatingText(_lastResult.RatingCategory) + " " + Msa2Labels.RatingBasisText(_lastResult.RatingBasis);
        // The deviation field is shown for every rating other than Capable, including
        // ConditionallyCapable, where it doubles as the release justification.
        ShowDeviationField = _lastResult.RatingCategory != GageRRRatingCategory.Capable;
        // IsConditionalRelease is computed from _lastResult and the two release fields, so its
        // binding must be told explicitly.
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    private void SavePdf()
    {
        if (_lastResult is null)
        {
            MessageBox.Show("Please calculate first before saving the report.", "No Result Available", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested name combines today's date and the part number. The start folder comes
        // from the archive folder helper for this product.
        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyy-MM-dd}_GageRR_MSA2_{Teilenummer}_Report.pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save Report as PDF",
            InitialDirectory = MsaArchivOrdnerHelper.AktuellerOrdnerOderLeer(ProductFolderName)
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The report number is requested only after the user has confirmed a path, so
            // cancelling the dialog never requests one.
            var reportNumber = ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            var document = Msa2ReportDocument.Build(this, _lastResult, reportNumber, branding);
            document.GeneratePdf(dialog.FileName);

            // Opening the file has its own try block, so a failure to open reports the saved path
            // instead of claiming the PDF generation failed.
            try
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception processEx)
            {
                MessageBox.Show(
                    $"The PDF was saved but could not be opened automatically:\n{dialog.FileName}\n\n({processEx.Message})",
                    "Report Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error generating the PDF:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
