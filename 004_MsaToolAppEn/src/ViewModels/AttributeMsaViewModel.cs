/*
 * Backs an attribute measurement system analysis screen. GenerateMeasurementPlan builds one
 * reference row per part and one reading row per part, appraiser and repetition, plus a new
 * blind-test plan. Readings then come from manual edits, ImportValues or the blind test, which
 * walks each appraiser and repetition session through the plan's part order and shows only blind
 * codes. Calculate checks that the rows match the current counts and are fully filled, passes them
 * to AttributeMsaCalculator and keeps the result for SavePdf. Collection and row change events
 * drive the completion counters, while command enable states are refreshed explicitly after each
 * step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.En.Reports;
using MsaTool.Core.AttributeMsa;
using QuestPDF.Fluent;

namespace MsaTool.App.En.ViewModels;

public sealed class AttributeMsaViewModel : ObservableObject
{
    /// <summary>
    /// Used to look up the company branding and the archive folder offered as the PDF save
    /// location.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox English";

    private string _bauteil = "";
    private string _teilenummer = "";
    private string _merkmal = "";
    private string _pruefmittel = "";
    private string _pruefmittelNummer = "";
    private string _kalibrierzertifikat = "";
    private double _aufloesung = 0.1;
    private DateTime _datum = DateTime.Today;
    private string _abteilung = "";
    private string _ersteller = "";
    /// <summary>
    /// Study dimensions, each 2 by default. Only OperatorCount reacts to changes, by resizing the
    /// appraiser list. The measurement plan is rebuilt only by GenerateMeasurementPlan or
    /// LoadExampleData.
    /// </summary>
    private int _partCount = 10;
    private int _operatorCount = 2;
    private int _repetitionCount = 2;

    /// <summary>
    /// Appraisers is sized to OperatorCount. References hold one row per part, and Measurements
    /// hold one row per part, appraiser and repetition, in the order GenerateMeasurementPlan
    /// creates them.
    /// </summary>
    public ObservableCollection<AttributeMsaAppraiserRow> Appraisers { get; } = new();
    public ObservableCollection<AttributeMsaReferenceRow> References { get; } = new();
    public ObservableCollection<AttributeMsaMeasurementRow> Measurements { get; } = new();

    private string _importText = "";
    private string _resultText = "No calculation has been performed yet.";
    private string _statusText = "";
    private bool _isCritical;
    private bool _showDeviationField;
    private string _abweichungMassnahme = "";
    /// <summary>
    /// Set only by a successful Calculate and cleared by GenerateMeasurementPlan; SavePdfCommand is
    /// enabled only while it is set.
    /// </summary>
    private MsaTool.Core.AttributeMsa.AttributeMsaResult? _lastResult;

    /// <summary>
    /// Blind-test state: the plan with blind codes and per-session part orders, the list of
    /// (appraiser, repetition) sessions, and the current session and position within it. The key
    /// list stays null until StartBlindTest.
    /// </summary>
    private BlindTestPlan? _blindTestPlan;
    private List<(int Pruefer, int Wdh)>? _blindTestSessionKeys;
    private int _blindTestSessionIndex;
    private int _blindTestPositionIndex;
    private bool _isBlindTestActive;
    private bool _isBlindTestFinished;
    private string _blindTestCurrentCode = "";
    private string _blindTestSessionText = "";
    private string _blindTestProgressText = "";
    private string _blindTestOverallProgressText = "";
    private bool _hasValidationErrors;

    public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
    public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
    public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
    public string Pruefmittel { get => _pruefmittel; set => SetField(ref _pruefmittel, value); }
    public string PruefmittelNummer { get => _pruefmittelNummer; set => SetField(ref _pruefmittelNummer, value); }
    public string Kalibrierzertifikat { get => _kalibrierzertifikat; set => SetField(ref _kalibrierzertifikat, value); }
    public double Aufloesung { get => _aufloesung; set => SetField(ref _aufloesung, value); }
    public DateTime Datum { get => _datum; set => SetField(ref _datum, value); }
    public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }
    public string Ersteller { get => _ersteller; set => SetField(ref _ersteller, value); }
    public int PartCount { get => _partCount; set => SetField(ref _partCount, value); }

    public int OperatorCount
    {
        get => _operatorCount;
        // Renumbers nothing: growing appends rows with the next numbers and shrinking drops rows
        // from the end, so names typed for the remaining appraisers are kept.
        set { if (SetField(ref _operatorCount, value)) SyncAppraiserRows(); }
    }

    public int RepetitionCount { get => _repetitionCount; set => SetField(ref _repetitionCount, value); }
    public string ImportText { get => _importText; set => SetField(ref _importText, value); }
    public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    public bool IsCritical { get => _isCritical; set => SetField(ref _isCritical, value); }

    public bool ShowDeviationField
    {
        get => _showDeviationField;
        private set => SetField(ref _showDeviationField, value);
    }

    public string AbweichungMassnahme { get => _abweichungMassnahme; set => SetField(ref _abweichungMassnahme, value); }
    public MsaTool.Core.AttributeMsa.AttributeMsaResult? LastResult => _lastResult;

    public bool IsBlindTestActive
    {
        get => _isBlindTestActive;
        private set => SetField(ref _isBlindTestActive, value);
    }

    public bool IsBlindTestFinished
    {
        get => _isBlindTestFinished;
        private set => SetField(ref _isBlindTestFinished, value);
    }

    /// <summary>
    /// Exactly one of idle, active and finished holds. Because this is computed, every method that
    /// changes the two flags raises its notification by hand.
    /// </summary>
    public bool IsBlindTestIdle => !IsBlindTestActive && !IsBlindTestFinished;
    public string BlindTestCurrentCode { get => _blindTestCurrentCode; private set => SetField(ref _blindTestCurrentCode, value); }
    public string BlindTestSessionText { get => _blindTestSessionText; private set => SetField(ref _blindTestSessionText, value); }
    public string BlindTestProgressText { get => _blindTestProgressText; private set => SetField(ref _blindTestProgressText, value); }
    public string BlindTestOverallProgressText { get => _blindTestOverallProgressText; private set => SetField(ref _blindTestOverallProgressText, value); }

    public RelayCommand GenerateMeasurementPlanCommand { get; }
    public RelayCommand ImportValuesCommand { get; }
    public RelayCommand CalculateCommand { get; }
    public RelayCommand LoadExampleDataCommand { get; }
    public RelayCommand SavePdfCommand { get; }
    public RelayCommand StartBlindTestCommand { get; }
    public RelayCommand AnswerBlindTestInOrderCommand { get; }
    public RelayCommand AnswerBlindTestNotInOrderCommand { get; }
    public RelayCommand ResetBlindTestCommand { get; }
    public RelayCommand PrintBlindCodeListCommand { get; }

    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        set { if (SetField(ref _hasValidationErrors, value)) CalculateCommand.RaiseCanExecuteChanged(); }
    }

    public AttributeMsaViewModel()
    {
        GenerateMeasurementPlanCommand = new RelayCommand(GenerateMeasurementPlan);
        ImportValuesCommand = new RelayCommand(ImportValues);
        // Calculate needs a plan with references and readings. Completeness is checked inside
        // Calculate, so a half-filled plan still enables the button and then gets a message.
        CalculateCommand = new RelayCommand(
            Calculate,
            () => Measurements.Count > 0 && References.Count > 0 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult is not null);
        // Example: with 10 parts, 2 appraisers and 2 repetitions, the blind test is enabled only
        // when the plan exists and Measurements holds exactly 40 rows.
        StartBlindTestCommand = new RelayCommand(
            StartBlindTest,
            () => _blindTestPlan is not null && Measurements.Count == PartCount * OperatorCount * RepetitionCount);
        AnswerBlindTestInOrderCommand = new RelayCommand(() => AnswerBlindTest(true));
        AnswerBlindTestNotInOrderCommand = new RelayCommand(() => AnswerBlindTest(false));
        ResetBlindTestCommand = new RelayCommand(ResetBlindTest);
        PrintBlindCodeListCommand = new RelayCommand(PrintBlindCodeList, () => _blindTestPlan is not null);
        // Runs before the collection handlers are attached; Appraisers is not watched, so this
        // creates the default two appraiser rows only.
        SyncAppraiserRows();
        References.CollectionChanged += OnReferencesCollectionChanged;
        Measurements.CollectionChanged += OnMeasurementsCollectionChanged;
    }

    /// <summary>
    /// Subscribes to each added reference row and unsubscribes from removed ones, so typing into a
    /// reference cell refreshes the counters as well.
    /// </summary>
    private void OnReferencesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (AttributeMsaReferenceRow r in e.OldItems)
                r.PropertyChanged -= OnDataRowPropertyChanged;
        if (e.NewItems is not null)
            foreach (AttributeMsaReferenceRow r in e.NewItems)
                r.PropertyChanged += OnDataRowPropertyChanged;
        RaiseCompletionStatusChanged();
    }

    /// <summary>
    /// Same bookkeeping for reading rows; values written by ImportValues or the blind test arrive
    /// through these row subscriptions.
    /// </summary>
    private void OnMeasurementsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (AttributeMsaMeasurementRow m in e.OldItems)
                m.PropertyChanged -= OnDataRowPropertyChanged;
        if (e.NewItems is not null)
            foreach (AttributeMsaMeasurementRow m in e.NewItems)
                m.PropertyChanged += OnDataRowPropertyChanged;
        RaiseCompletionStatusChanged();
    }

    private void OnDataRowPropertyChanged(object? sender, PropertyChangedEventArgs e) => RaiseCompletionStatusChanged();

    /// <summary>
    /// The five completion properties are all computed from the collections, so each collection or
    /// row change raises all of them together.
    /// </summary>
    private void RaiseCompletionStatusChanged()
    {
        OnPropertyChanged(nameof(HasMeasurementPlan));
        OnPropertyChanged(nameof(ReferencesFilledCount));
        OnPropertyChanged(nameof(MeasurementsFilledCount));
        OnPropertyChanged(nameof(IsDataComplete));
        OnPropertyChanged(nameof(DataCompletionStatusText));
    }

    public bool HasMeasurementPlan => References.Count > 0 || Measurements.Count > 0;
    public int ReferencesFilledCount => References.Count(r => r.Value is not null);
    public int MeasurementsFilledCount => Measurements.Count(m => m.Value is not null);
    /// <summary>
    /// Example: 10 parts and 40 readings with 10 references and 38 readings filled gives false
    /// until the last two readings are entered.
    /// </summary>
    public bool IsDataComplete => HasMeasurementPlan && ReferencesFilledCount == References.Count && MeasurementsFilledCount == Measurements.Count;

    public string DataCompletionStatusText => HasMeasurementPlan
        ? $"Reference values: {ReferencesFilledCount} of {References.Count} recorded   |   Readings: {MeasurementsFilledCount} of {Measurements.Count} recorded"
        : "No measurement plan generated yet - please click \"Generate Measurement Plan\" first.";

    private void SyncAppraiserRows()
    {
        // Negative counts are treated as zero, which empties the list.
        int desired = Math.Max(OperatorCount, 0);
        while (Appraisers.Count > desired) Appraisers.RemoveAt(Appraisers.Count - 1);
        while (Appraisers.Count < desired) Appraisers.Add(new AttributeMsaAppraiserRow(Appraisers.Count + 1));
    }

    public string GetAppraiserDisplayName(int operatorNumber)
    {
        var row = Appraisers.FirstOrDefault(a => a.Nr == operatorNumber);
        // Falls back to a numbered label, such as "Appraiser 3", when the row is missing or its
        // name is blank.
        return string.IsNullOrWhiteSpace(row?.Name) ? $"Appraiser {operatorNumber}" : row!.Name;
    }

    private void GenerateMeasurementPlan()
    {
        // Each dimension must be at least 2.
        if (PartCount < 2 || OperatorCount < 2 || RepetitionCount < 2)
        {
           System.Windows.MessageBox.Show(
              "Parts, appraisers, and repetitions must each be at least 2.",
              "Invalid Study Parameters",
              System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Warning);
           return;
        }

        // An existing plan is only replaced after an explicit Yes; the dialog defaults to No.
        if (Measurements.Count > 0 || References.Count > 0)
        {
            if (MsaTool.App.En.Common.EnglishYesNoDialog.Show(
               "Generate a new measurement plan?\nWARNING: all existing reference values and readings will be deleted!",
               "New Measurement Plan",
               System.Windows.MessageBoxImage.Question,
               System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                return;
        }

        // The old result no longer matches the new rows, so result, status, critical flag and
        // deviation field are reset before the rows are rebuilt.
        _lastResult = null;
        ResultText = "No calculation has been performed yet.";
        StatusText = "";
        IsCritical = false;
        ShowDeviationField = false;
        SavePdfCommand.RaiseCanExecuteChanged();

        References.Clear();
        for (int p = 1; p <= PartCount; p++) References.Add(new AttributeMsaReferenceRow(p));

        Measurements.Clear();
        int nr = 1;
        // Rows are created part first, then appraiser, then repetition, so number = ((part - 1) ×
        // appraisers + (appraiser - 1)) × repetitions + repetition. With 2 appraisers and 2
        // repetitions, part 2 / appraiser 1 / repetition 2 is row 6. ImportValues relies on this
        // order.
        for (int p = 1; p <= PartCount; p++)
            for (int a = 1; a <= OperatorCount; a++)
                for (int w = 1; w <= RepetitionCount; w++)
                    Measurements.Add(new AttributeMsaMeasurementRow(nr++, p, a, w));

        // Fresh blind-test plan for the new study; no randomization seed - so this differs every time
        _blindTestPlan = BlindTestPlan.Generate(PartCount, OperatorCount, RepetitionCount);
        // Any running or finished blind test belonged to the old plan, so its session state is
        // dropped and the commands are re-evaluated against the new plan.
        _blindTestSessionKeys = null;
        _blindTestSessionIndex = 0;
        _blindTestPositionIndex = 0;
        IsBlindTestActive = false;
        IsBlindTestFinished = false;
        OnPropertyChanged(nameof(IsBlindTestIdle));
        CalculateCommand.RaiseCanExecuteChanged();
        StartBlindTestCommand.RaiseCanExecuteChanged();
        PrintBlindCodeListCommand.RaiseCanExecuteChanged();
    }

    private void ImportValues()
    {
        if (Measurements.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Please click \"Generate Measurement Plan\" above first, then paste the findings.",
                "No Measurement Plan Available", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Readings are only imported once every reference is filled, checked through the parsed
        // Value rather than the raw text.
        if (ReferencesFilledCount < References.Count)
        {
            System.Windows.MessageBox.Show(
                $"Please enter ALL reference values first (currently {ReferencesFilledCount} of {References.Count} recorded, table on the left of tab \"2. Measurement Data\").\n\n" +
                "The reference value is the standard against which the appraisers' judgments are evaluated - without a complete reference the result would not be meaningful.",
                "Reference Values Incomplete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(ImportText))
        {
            System.Windows.MessageBox.Show(
                "Please paste findings (Pass/Fail) into the text field first (one value per line, in the order Part -> Appraiser -> Repetition as in the table).",
                "No Values", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var lines = ImportText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // Each non-empty line is one finding. Lines the parser rejects are collected, and a
        // preview of at most ten is shown for confirmation.
        var values = new List<bool>();
        var unrecognized = new List<string>();
        foreach (var l in lines)
        {
            var parsed = AttributeValueParser.TryParse(l);
            if (parsed is not null) values.Add(parsed.Value);
            else unrecognized.Add(l);
        }

        if (unrecognized.Count > 0)
        {
            var preview = string.Join(", ", unrecognized.Take(10)) + (unrecognized.Count > 10 ? ", ..." : "");
            if (EnglishYesNoDialog.Show(
                $"{unrecognized.Count} lines could not be recognized as Pass/Fail and will be skipped:\n{preview}\n\nProceed anyway?",
                "Some Values Not Recognized", System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                return;
        }

        // The count must match exactly after skipped lines are removed, because values are
        // assigned by position. One skipped line in a 40-value paste leaves 39 and aborts without
        // any change.
        if (values.Count != Measurements.Count)
        {
            System.Windows.MessageBox.Show(
                $"{values.Count} findings were recognized, but the measurement plan expects exactly {Measurements.Count} " +
                $"(parts x appraisers x repetitions), in the order Part -> Appraiser -> Repetition as in the table. Please check.",
                "Count Mismatch", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Values are written as the canonical texts "Pass" and "Fail" in table order, which keeps
        // them parseable by Value and fires the row handlers that update the counters.
        for (int i = 0; i < values.Count; i++) Measurements[i].WertText = values[i] ? "Pass" : "Fail";
        ImportText = "";
        System.Windows.MessageBox.Show(
            $"{values.Count} findings imported into the measurement plan.",
            "Import Successful", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Loads a fixed 10-part, 2-appraiser, 2-repetition study. It rebuilds both collections
    /// directly instead of calling GenerateMeasurementPlan, so there is no confirmation and the
    /// previous result is kept until the next Calculate.
    /// </summary>
    private void LoadExampleData()
    {
        Bauteil = "Sample Part";
        Teilenummer = "SAMPLE-0001";
        Merkmal = "Sample Characteristic";
        Pruefmittel = "Sample Gauge";
        PruefmittelNummer = "SAMPLE-EQ-01";
        Kalibrierzertifikat = "SAMPLE-CAL-01";
        Aufloesung = 0.1;
        Datum = DateTime.Today;
        Abteilung = "Sample Department";
        Ersteller = "Sample Examiner";
        AbweichungMassnahme = "";
        PartCount = 10;
        OperatorCount = 2;
        RepetitionCount = 2;
        // The OperatorCount setter above has just sized Appraisers to exactly two rows, so indexes
        // 0 and 1 exist.
        Appraisers[0].Name = "Anna Miller";
        Appraisers[1].Name = "Ben Turner";

        References.Clear();
        Measurements.Clear();

        string Text(bool v) => v ? "Pass" : "Fail";

        // Each tuple holds a part, its reference, and the readings for appraiser 1 repetitions 1
        // and 2 and appraiser 2 repetitions 1 and 2. Part 8 is judged Pass by both appraisers on
        // repetition 1 and Fail on repetition 2, against a Pass reference.
        var parts = new (int Teil, bool Ref, bool E111, bool E112, bool E211, bool E212)[]
        {
            (1,  true,  true,  true,  true,  true),
            (2,  true,  true,  true,  true,  true),
            (3,  true,  true,  true,  true,  true),
            (4,  false, false, false, false, false),
            (5,  true,  true,  true,  true,  true),
            (6,  false, false, false, false, false),
            (7,  false, false, false, false, false),
            (8,  true,  true,  false, true,  false),
            (9,  true,  true,  true,  true,  true),
            (10, true,  true,  true,  true,  true)
        };

        // Adds the four readings per part in the same part, appraiser, repetition order as
        // GenerateMeasurementPlan, numbering rows 1 to 40.
        int nr = 1;
        foreach (var p in parts)
        {
            References.Add(new AttributeMsaReferenceRow(p.Teil, Text(p.Ref)));
            Measurements.Add(new AttributeMsaMeasurementRow(nr++, p.Teil, 1, 1, Text(p.E111)));
            Measurements.Add(new AttributeMsaMeasurementRow(nr++, p.Teil, 1, 2, Text(p.E112)));
            Measurements.Add(new AttributeMsaMeasurementRow(nr++, p.Teil, 2, 1, Text(p.E211)));
            Measurements.Add(new AttributeMsaMeasurementRow(nr++, p.Teil, 2, 2, Text(p.E212)));
        }

        // A new blind-test plan is generated for the example dimensions so that StartBlindTest's
        // parameter check passes.
        _blindTestPlan = BlindTestPlan.Generate(PartCount, OperatorCount, RepetitionCount);
        _blindTestSessionKeys = null;
        _blindTestSessionIndex = 0;
        _blindTestPositionIndex = 0;
        IsBlindTestActive = false;
        IsBlindTestFinished = false;
        OnPropertyChanged(nameof(IsBlindTestIdle));
        CalculateCommand.RaiseCanExecuteChanged();
        StartBlindTestCommand.RaiseCanExecuteChanged();
        PrintBlindCodeListCommand.RaiseCanExecuteChanged();
    }

    private void Calculate()
    {
        // Guards against dimensions changed after the plan was generated. Example: a plan for 10 ×
        // 2 × 2 has 40 readings, and raising RepetitionCount to 3 expects 60, so the calculation
        // stops.
        int expectedMeasurements = PartCount * OperatorCount * RepetitionCount;
        if (Measurements.Count != expectedMeasurements || References.Count != PartCount)
        {
            System.Windows.MessageBox.Show(
                $"Exactly {PartCount} reference values and {expectedMeasurements} readings are expected " +
                $"(parts x appraisers x repetitions). Please click \"Generate Measurement Plan\" first and fill it in completely.",
                "Measurement Plan Incomplete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Lists every gap, references by part number and readings by part/appraiser/repetition,
        // showing at most ten readings.
        var missingRef = References.Where(r => r.Value is null).Select(r => r.Teil).ToList();
        var missingMeasurements = Measurements
            .Where(m => m.Value is null)
            .Select(m => $"Part {m.Teil}/Appraiser {m.Pruefer}/Rep {m.Wiederholung}")
            .ToList();
        if (missingRef.Count > 0 || missingMeasurements.Count > 0)
        {
            var msg = "Entries (Pass/Fail) are still missing:\n";
            if (missingRef.Count > 0) msg += "Reference values for part(s): " + string.Join(", ", missingRef) + "\n";
            if (missingMeasurements.Count > 0)
            {
                var preview = string.Join(", ", missingMeasurements.Take(10)) + (missingMeasurements.Count > 10 ? ", ..." : "");
                msg += "Readings: " + preview;
            }
            System.Windows.MessageBox.Show(msg, "Entries Incomplete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The Value! accesses are covered by the completeness check above. References are sorted
        // by part number so that array index 0 holds part 1, whatever their order in the grid.
        var input = new AttributeMsaInput
        {
            Measurements = Measurements
                .Select(m => new AttributeMsaMeasurement(m.Teil, m.Pruefer, m.Wiederholung, m.Value!.Value))
                .ToArray(),
            ReferenceValues = References.OrderBy(r => r.Teil)
                .Select(r => r.Value!.Value)
                .ToArray(),
            PartCount = PartCount,
            OperatorCount = OperatorCount,
            RepetitionCount = RepetitionCount
        };

        try
        {
            var result = AttributeMsaCalculator.Calculate(input);

            var lines = new List<string>
            {
                $"Overall Agreement:      {result.OverallAgreementPercent:0.0%}   ({AttributeMsaLabels.AgreementText(result.AgreementCategory)})",
                $"Overall Repeatability:  {result.OverallRepeatabilityPercent:0.0%}   ({AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory)})",
                $"Kappa Overall (vs. Reference):  {Fmt(result.OverallKappaVsReference)}   ({AttributeMsaLabels.KappaText(result.KappaCategory)})",
                ""
            };

            // One line per appraiser result, using the name typed in the appraiser table when
            // present.
            foreach (var ap in result.AppraiserResults)
            {
                lines.Add($"{GetAppraiserDisplayName(ap.OperatorNumber)}:  "
                          + $"Agreement {ap.AgreementPercent:0.0%}   "
                          + $"Repeatability {ap.RepeatabilityPercent:0.0%}   "
                          + $"Kappa {Fmt(ap.KappaVsReference)}");
            }

            // Status, critical flag and deviation field all follow this result; the justification
            // text itself is not cleared.
            ResultText = string.Join("\n", lines);
            StatusText = AttributeMsaLabels.OverallStatusText(result);
            IsCritical = result.IsCritical;
            // The deviation field follows the last successful result. It is hidden again by a later
            // non-critical calculation or a new measurement plan.
            ShowDeviationField = result.IsCritical;
            _lastResult = result;
            SavePdfCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error during calculation:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void SavePdf()
    {
        if (_lastResult is null)
        {
            System.Windows.MessageBox.Show(
                "Please calculate first before saving the report.",
                "No Result Available", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The suggested name combines today's date and the part number, and the dialog starts in
        // the folder returned by the archive helper for this product.
        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyy-MM-dd}_Attribute_MSA3_{Teilenummer}_Report.pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save Report as PDF",
            InitialDirectory = MsaArchivOrdnerHelper.AktuellerOrdnerOderLeer(ProductFolderName)
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // A report number is requested only after a file name is confirmed; the builder reads
            // header fields and appraiser names from this view model.
            var reportNr = ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            var document = AttributeMsaReportDocument.Build(this, _lastResult, reportNr, branding);
            document.GeneratePdf(dialog.FileName);

            try
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception openEx)
            {
                // Report file exists even if opening it failed
                System.Windows.MessageBox.Show(
                    $"The PDF was saved but could not be opened automatically:\n{dialog.FileName}\n\n({openEx.Message})",
                    "Report Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error generating the PDF:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void StartBlindTest()
    {
        // The stored plan must match the current dimensions, because it was generated for the
        // counts at generation time.
        if (_blindTestPlan is null || !_blindTestPlan.MatchesParameters(PartCount, OperatorCount, RepetitionCount))
        {
           System.Windows.MessageBox.Show(
              "Please click \"Generate Measurement Plan\" (again) first - no measurement plan has been generated yet, or the study parameters have changed since.",
              "No Current Measurement Plan",
              System.Windows.MessageBoxButton.OK,
              System.Windows.MessageBoxImage.Warning);
           return;
        }

        if (ReferencesFilledCount < References.Count)
        {
            System.Windows.MessageBox.Show(
                $"Please enter ALL reference values first (currently {ReferencesFilledCount} of {References.Count} recorded, table on the left of tab \"2. Measurement Data\").\n\n" +
                "The reference value is the standard against which the appraisers' judgments are evaluated in the blind test - without a complete reference the result would not be meaningful.",
                "Reference Values Incomplete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Sessions run appraiser by appraiser, each through all its repetitions. With 2 appraisers
        // and 2 repetitions the order is (1,1), (1,2), (2,1), (2,2).
        _blindTestSessionKeys = new List<(int Pruefer, int Wdh)>();
        for (int a = 1; a <= OperatorCount; a++)
            for (int w = 1; w <= RepetitionCount; w++)
                _blindTestSessionKeys.Add((a, w));

        _blindTestSessionIndex = 0;
        _blindTestPositionIndex = 0;
        IsBlindTestFinished = false;
        IsBlindTestActive = true;
        OnPropertyChanged(nameof(IsBlindTestIdle));
        // Readings already present are not cleared here; the blind test overwrites each row it
        // reaches.
        LoadCurrentBlindTestItem();
    }

    /// <summary>
    /// Maps the current position to a real part through the session's sequence and shows only that
    /// part's blind code. The part number itself stays hidden from the appraiser.
    /// </summary>
    private void LoadCurrentBlindTestItem()
    {
        if (_blindTestPlan is null || _blindTestSessionKeys is null) return;

        // Callers keep both indexes in range: StartBlindTest starts at 0/0, and AnswerBlindTest
        // only calls this while the session index is below the session count.
        var key = _blindTestSessionKeys[_blindTestSessionIndex];
        int pruefer = key.Pruefer;
        int wdh = key.Wdh;
        var sequence = _blindTestPlan.Sequences[(pruefer, wdh)];
        int actualTeil = sequence[_blindTestPositionIndex];
        string code = _blindTestPlan.BlindCodes[actualTeil];

        BlindTestCurrentCode = code;
        BlindTestSessionText = $"Appraiser under test (measuring): {GetAppraiserDisplayName(pruefer)}   -   Repetition {wdh} of {RepetitionCount}";
        BlindTestProgressText = $"Part {_blindTestPositionIndex + 1} of {sequence.Count}";
        BlindTestOverallProgressText = $"Session {_blindTestSessionIndex + 1} of {_blindTestSessionKeys.Count}";
    }

    /// <summary>
    /// Records one answer for the part behind the current blind code, then advances. After the last
    /// position of a session, the position resets to 0 and the next session starts.
    /// </summary>
    private void AnswerBlindTest(bool value)
    {
        if (!IsBlindTestActive || _blindTestPlan is null || _blindTestSessionKeys is null) return;

        var key = _blindTestSessionKeys[_blindTestSessionIndex];
        int pruefer = key.Pruefer;
        int wdh = key.Wdh;
        var sequence = _blindTestPlan.Sequences[(pruefer, wdh)];
        int actualTeil = sequence[_blindTestPositionIndex];

        // The reading row is found by part, appraiser and repetition rather than by index, so it
        // does not depend on the row order of the plan.
        var row = Measurements.FirstOrDefault(m => m.Teil == actualTeil && m.Pruefer == pruefer && m.Wiederholung == wdh);

        if (row is null)
        {
            System.Windows.MessageBox.Show("Internal error: no matching measurement plan row found. Please \"Reset Blind Test\" and regenerate the measurement plan.",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            IsBlindTestActive = false;
            OnPropertyChanged(nameof(IsBlindTestIdle));
            return;
        }

        // Writing the canonical text fires the row handler and updates the completion counters.
        row.WertText = value ? "Pass" : "Fail";

        _blindTestPositionIndex++;
        if (_blindTestPositionIndex >= sequence.Count)
        {
            _blindTestPositionIndex = 0;
            _blindTestSessionIndex++;
        }

        // Example: with 4 sessions, finishing the last part of session index 3 raises the index to
        // 4, which ends the test and re-enables the calculation check.
        if (_blindTestSessionIndex >= _blindTestSessionKeys.Count)
        {
            IsBlindTestActive = false;
            IsBlindTestFinished = true;
            OnPropertyChanged(nameof(IsBlindTestIdle));
            CalculateCommand.RaiseCanExecuteChanged();
        }
        else
        {
            LoadCurrentBlindTestItem();
        }
    }

    private void ResetBlindTest()
    {
        if (EnglishYesNoDialog.Show(
              "Reset blind test?\nWARNING: this deletes ALL readings already recorded in the measurement plan (regardless of whether entered via blind test, by hand, or via copy-paste import), and generates a new blind code/order plan.",
              "Reset Blind Test",
              System.Windows.MessageBoxImage.Warning,
              System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
            return;

        // Only readings are cleared; reference values stay. A new plan is generated only when a
        // measurement plan exists, otherwise the blind-test commands stay disabled.
        foreach (var m in Measurements) m.WertText = "";
        _blindTestPlan = Measurements.Count > 0 ? BlindTestPlan.Generate(PartCount, OperatorCount, RepetitionCount) : null;
        _blindTestSessionKeys = null;
        _blindTestSessionIndex = 0;
        _blindTestPositionIndex = 0;
        IsBlindTestActive = false;
        IsBlindTestFinished = false;
        OnPropertyChanged(nameof(IsBlindTestIdle));
        CalculateCommand.RaiseCanExecuteChanged();
        StartBlindTestCommand.RaiseCanExecuteChanged();
        PrintBlindCodeListCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Saves the code-to-part assignment of the current plan as a PDF, using a file name that marks
    /// it for the lead appraiser.
    /// </summary>
    private void PrintBlindCodeList()
    {
        if (_blindTestPlan is null)
        {
            System.Windows.MessageBox.Show("Please click \"Generate Measurement Plan\" first.", "No Measurement Plan Available",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyy-MM-dd}_AttributeMSA_BlindCodeList_LEAD_APPRAISER_ONLY.pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save Blind Code Assignment List as PDF"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var document = BlindCodeListDocument.Build(this, _blindTestPlan);
            document.GeneratePdf(dialog.FileName);
            try
            {
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception openEx)
            {
                System.Windows.MessageBox.Show($"The PDF was saved but could not be opened automatically:\n{dialog.FileName}\n\n({openEx.Message})",
                    "List Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Error generating the PDF:\n{CoreMessages.Describe(ex)}",
                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Kappa can be undefined, so null prints as "n/a"; otherwise three decimals, e.g. 0.8123
    /// becomes "0.812".
    /// </summary>
    internal static string Fmt(double? kappa) => kappa.HasValue ? kappa.Value.ToString("0.000") : "n/a";
}
