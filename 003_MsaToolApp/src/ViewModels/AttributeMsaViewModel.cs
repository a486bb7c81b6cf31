/*
 * Drives the attribute MSA study. GenerateMeasurementPlan creates one reference row per part and
 * one reading row per part, appraiser and repetition. These rows are filled by hand, by pasted
 * text in the same order, by sample data, or by a blind test that shows only codes and writes each
 * answer into the matching row. Calculate checks that the plan matches the parameters and is
 * complete, builds an AttributeMsaInput, formats the calculator result and keeps it for SavePdf.
 * Collection and row change events are forwarded so the completion counters and status text stay
 * current while data is entered.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.Reports;
using MsaTool.Core.AttributeMsa;
using QuestPDF.Fluent;

namespace MsaTool.App.ViewModels;

public sealed class AttributeMsaViewModel : ObservableObject
{
    private const string ProductFolderName = "QM-Toolbox";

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
    /// The defaults of 10 parts, 2 appraisers and 2 repetitions give a plan of 10 references and 40
    /// readings.
    /// </summary>
    private int _partCount = 10;
    private int _operatorCount = 2;
    private int _repetitionCount = 2;

    public ObservableCollection<AttributeMsaAppraiserRow> Appraisers { get; } = new();
    public ObservableCollection<AttributeMsaReferenceRow> References { get; } = new();
    /// <summary>
    /// Kept in part, then appraiser, then repetition order. ImportValues assigns pasted values by
    /// index and relies on that order.
    /// </summary>
    public ObservableCollection<AttributeMsaMeasurementRow> Measurements { get; } = new();

    private string _importText = "";
    private string _resultText = "Noch keine Berechnung durchgeführt.";
    private string _statusText = "";
    private bool _isCritical;
    private bool _showDeviationField;
    private string _abweichungMassnahme = "";

    /// <summary>
    /// Null until Calculate succeeds; GenerateMeasurementPlan sets it back to null.
    /// </summary>
    private AttributeMsaResult? _lastResult;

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

    /// <summary>
    /// Changing the count does not rebuild any rows. Calculate and StartBlindTest compare the row
    /// counts with the parameters to detect an outdated plan.
    /// </summary>
    public int PartCount { get => _partCount; set => SetField(ref _partCount, value); }

    public int OperatorCount
    {
        get => _operatorCount;
        // Only the appraiser name rows follow immediately; the readings stay as they are until a
        // new plan is generated.
        set { if (SetField(ref _operatorCount, value)) SyncAppraiserRows(); }
    }

    public int RepetitionCount { get => _repetitionCount; set => SetField(ref _repetitionCount, value); }
    public string ImportText { get => _importText; set => SetField(ref _importText, value); }
    public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    public bool IsCritical { get => _isCritical; set => SetField(ref _isCritical, value); }
    public bool ShowDeviationField { get => _showDeviationField; private set => SetField(ref _showDeviationField, value); }
    public string AbweichungMassnahme { get => _abweichungMassnahme; set => SetField(ref _abweichungMassnahme, value); }
    public AttributeMsaResult? LastResult => _lastResult;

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

    // ---- Blindtest-Zustand ----

    private bool _isBlindTestActive;
    private bool _isBlindTestFinished;
    private BlindTestPlan? _blindTestPlan;
    /// <summary>
    /// Blind-test sessions in run order, one per appraiser and repetition pair.
    /// _blindTestSessionIndex selects the current session, and _blindTestPositionIndex indexes into
    /// that session's part order in the plan.
    /// </summary>
    private List<(int Pruefer, int Wiederholung)>? _blindTestSessionKeys;
    private int _blindTestSessionIndex;
    private int _blindTestPositionIndex;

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
    /// Derived from the two flags, so every place that changes them raises this name by hand.
    /// </summary>
    public bool IsBlindTestIdle => !IsBlindTestActive && !IsBlindTestFinished;

    private string _blindTestCurrentCode = "";
    public string BlindTestCurrentCode { get => _blindTestCurrentCode; private set => SetField(ref _blindTestCurrentCode, value); }

    private string _blindTestSessionText = "";
    public string BlindTestSessionText { get => _blindTestSessionText; private set => SetField(ref _blindTestSessionText, value); }

    private string _blindTestProgressText = "";
    public string BlindTestProgressText { get => _blindTestProgressText; private set => SetField(ref _blindTestProgressText, value); }

    private string _blindTestOverallProgressText = "";
    public string BlindTestOverallProgressText { get => _blindTestOverallProgressText; private set => SetField(ref _blindTestOverallProgressText, value); }

    private bool _hasValidationErrors;

    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        set { if (SetField(ref _hasValidationErrors, value)) CalculateCommand.RaiseCanExecuteChanged(); }
    }

    public AttributeMsaViewModel()
    {
        GenerateMeasurementPlanCommand = new RelayCommand(GenerateMeasurementPlan);
        ImportValuesCommand = new RelayCommand(ImportValues);
        CalculateCommand = new RelayCommand(
            Calculate,
            () => Measurements.Count > 0 && References.Count > 0 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult != null);
        // Enabled only when a plan exists and the reading count matches the current parameters,
        // for example 10 × 2 × 2 = 40.
        StartBlindTestCommand = new RelayCommand(
            StartBlindTest,
            () => _blindTestPlan != null && Measurements.Count == PartCount * OperatorCount * RepetitionCount);
        AnswerBlindTestInOrderCommand = new RelayCommand(() => AnswerBlindTest(inOrder: true));
        AnswerBlindTestNotInOrderCommand = new RelayCommand(() => AnswerBlindTest(inOrder: false));
        ResetBlindTestCommand = new RelayCommand(ResetBlindTest);
        PrintBlindCodeListCommand = new RelayCommand(PrintBlindCodeList, () => _blindTestPlan != null);

        // Creates the initial appraiser rows for the default OperatorCount of 2.
        SyncAppraiserRows();

        References.CollectionChanged += OnReferencesCollectionChanged;
        Measurements.CollectionChanged += OnMeasurementsCollectionChanged;
    }

    /// <summary>
    /// Hooks each added row and unhooks each removed one. Typing in any single row then also
    /// refreshes the completion counters, not just adding or removing rows.
    /// </summary>
    private void OnReferencesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (AttributeMsaReferenceRow row in e.OldItems)
                row.PropertyChanged -= OnDataRowPropertyChanged;
        if (e.NewItems != null)
            foreach (AttributeMsaReferenceRow row in e.NewItems)
                row.PropertyChanged += OnDataRowPropertyChanged;
        RaiseCompletionStatusChanged();
    }

    private void OnMeasurementsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (AttributeMsaMeasurementRow row in e.OldItems)
                row.PropertyChanged -= OnDataRowPropertyChanged;
        if (e.NewItems != null)
            foreach (AttributeMsaMeasurementRow row in e.NewItems)
                row.PropertyChanged += OnDataRowPropertyChanged;
        RaiseCompletionStatusChanged();
    }

    private void OnDataRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RaiseCompletionStatusChanged();

    /// <summary>
    /// All the completion properties are computed, so they are announced together after any
    /// collection or row change.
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

    public int ReferencesFilledCount => References.Count(r => r.Value.HasValue);

    public int MeasurementsFilledCount => Measurements.Count(m => m.Value.HasValue);

    /// <summary>
    /// Complete means a plan exists and every reference and reading parses. With 10 references and
    /// 39 of 40 readings it is false.
    /// </summary>
    public bool IsDataComplete =>
        HasMeasurementPlan
        && ReferencesFilledCount == References.Count
        && MeasurementsFilledCount == Measurements.Count;

    public string DataCompletionStatusText => HasMeasurementPlan
        ? $"Referenzwerte: {ReferencesFilledCount} von {References.Count} erfasst   |   Ablesungen: {MeasurementsFilledCount} von {Measurements.Count} erfasst"
        : "Noch kein Messplan erzeugt - bitte zuerst \"Messplan erzeugen\" klicken.";

    /// <summary>
    /// Trims or extends the appraiser rows to the target count, treating a negative count as 0.
    /// Kept rows keep their names, and new rows are numbered consecutively: going from 2 to 3 adds
    /// an empty row numbered 3.
    /// </summary>
    private void SyncAppraiserRows()
    {
        int target = Math.Max(OperatorCount, 0);
        while (Appraisers.Count > target)
            Appraisers.RemoveAt(Appraisers.Count - 1);
        while (Appraisers.Count < target)
            Appraisers.Add(new AttributeMsaAppraiserRow(Appraisers.Count + 1, ""));
    }

    public string GetAppraiserDisplayName(int operatorNumber)
    {
        var row = Appraisers.FirstOrDefault(a => a.Nr == operatorNumber);
        // Falls back to "Prüfer n" when no row has that number or its name is blank.
        return string.IsNullOrWhiteSpace(row?.Name) ? $"Prüfer {operatorNumber}" : row.Name;
    }

    private void GenerateMeasurementPlan()
    {
        // Each dimension needs at least 2 so that repeatability and appraiser comparisons are
        // possible.
        if (PartCount < 2 || OperatorCount < 2 || RepetitionCount < 2)
        {
            MessageBox.Show("Teile, Prüfer und Wiederholungen müssen jeweils mindestens 2 sein.",
                "Ungültige Studienparameter", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Measurements.Count > 0 || References.Count > 0)
        {
            var r = MessageBox.Show(
                "Soll ein neuer Messplan erzeugt werden?\nACHTUNG: Alle bisherigen Referenzwerte und Ablesungen werden dabei gelöscht!",
                "Neuer Messplan", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
        }

        // The old result no longer fits a new plan, so it is cleared together with its status
        // before the rows are rebuilt.
        _lastResult = null;
        ResultText = "Noch keine Berechnung durchgeführt.";
        StatusText = "";
        IsCritical = false;
        ShowDeviationField = false;
        SavePdfCommand.RaiseCanExecuteChanged();

        References.Clear();
        for (int t = 1; t <= PartCount; t++)
            References.Add(new AttributeMsaReferenceRow(t, ""));

        Measurements.Clear();
        // With 3 parts, 2 appraisers and 2 repetitions this creates 12 rows. Row 1 is part 1 /
        // appraiser 1 / repetition 1, row 2 is repetition 2, and row 3 is appraiser 2 / repetition
        // 1.
        int id = 1;
        for (int t = 1; t <= PartCount; t++)
            for (int p = 1; p <= OperatorCount; p++)
                for (int w = 1; w <= RepetitionCount; w++)
                    Measurements.Add(new AttributeMsaMeasurementRow(id++, t, p, w, ""));

        // A new blind plan is tied to the new parameters, and any session progress from an earlier
        // plan is discarded.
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

    private void ImportValues()
    {
        if (Measurements.Count == 0)
        {
            MessageBox.Show("Bitte zuerst oben \"Messplan erzeugen\" klicken, dann die Befunde einfügen.",
                "Kein Messplan vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Pasted readings are accepted only once every reference is filled, the same rule
        // StartBlindTest enforces.
        if (ReferencesFilledCount < References.Count)
        {
            MessageBox.Show(
                $"Bitte zuerst ALLE Referenzwerte eintragen (aktuell {ReferencesFilledCount} von {References.Count} erfasst, Tabelle links im Tab \"2. Messdaten\").\n\n" +
                "Der Referenzwert ist der Maßstab, gegen den die Prüfer-Urteile bewertet werden - ohne vollständige Referenz wäre das Ergebnis nicht aussagekräftig.",
                "Referenzwerte unvollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(ImportText))
        {
            MessageBox.Show("Bitte zuerst Befunde (i.O./n.i.O.) in das Textfeld einfügen (ein Wert pro Zeile, in Reihenfolge Teil -> Prüfer -> Wiederholung wie in der Tabelle).",
                "Keine Werte", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var rawLines = ImportText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        var parsed = new List<bool>();
        var unparseable = new List<string>();

        foreach (var line in rawLines)
        {
            if (AttributeValueParser.TryParse(line) is { } v)
                parsed.Add(v);
            else
                unparseable.Add(line);
        }

        // Unrecognized lines are dropped after confirmation, and at most ten are previewed. The
        // count check below then runs on the recognized values only.
        if (unparseable.Count > 0)
        {
            var preview = string.Join(", ", unparseable.Take(10)) + (unparseable.Count > 10 ? ", ..." : "");
            if (MessageBox.Show(
                    $"{unparseable.Count} Zeilen konnten nicht als i.O./n.i.O. erkannt werden und werden übersprungen:\n{preview}\n\nTrotzdem fortfahren?",
                    "Einige Werte nicht erkannt", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // The count must match exactly. With 40 rows, 41 pasted lines of which one is an
        // unrecognized header are accepted, but 39 valid values are refused.
        if (parsed.Count != Measurements.Count)
        {
            MessageBox.Show(
                $"Es wurden {parsed.Count} Befunde erkannt, der Messplan erwartet aber genau {Measurements.Count} " +
                $"(Teile x Prüfer x Wiederholungen), in der Reihenfolge Teil -> Prüfer -> Wiederholung wie in der Tabelle. Bitte prüfen.",
                "Anzahl stimmt nicht", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Writes the same canonical texts the other fill paths use, so each row's Value parses
        // back to the imported verdict.
        for (int i = 0; i < parsed.Count; i++)
            Measurements[i].WertText = parsed[i] ? "i.O." : "n.i.O.";

        ImportText = "";
        MessageBox.Show($"{parsed.Count} Befunde in den Messplan übernommen.", "Import erfolgreich",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Sets OperatorCount to 2 before naming Appraisers[0] and [1]; the setter syncs the rows, so
    /// both indexes exist. The readings are added in the same part, appraiser, repetition order as
    /// GenerateMeasurementPlan.
    /// </summary>
    private void LoadExampleData()
    {
        static string Text(bool v) => v ? "i.O." : "n.i.O.";

        Bauteil = "Musterbauteil"; Teilenummer = "MUSTER-0001"; Merkmal = "Mustermerkmal";
        Pruefmittel = "Musterprüfmittel"; PruefmittelNummer = "MUSTER-PM-01"; Kalibrierzertifikat = "MUSTER-KAL-01";
        Aufloesung = 0.1; Datum = DateTime.Today; Abteilung = "Musterabteilung"; Ersteller = "Musterprüfer";
        AbweichungMassnahme = "";
        PartCount = 10; OperatorCount = 2; RepetitionCount = 2;
        Appraisers[0].Name = "Anna Schmidt";
        Appraisers[1].Name = "Bernd Weber";

        References.Clear();
        Measurements.Clear();

        // Every judgement matches its reference except part 8, where both appraisers call
        // repetition 2 n.i.O. against an i.O. reference.
        var data = new[]
        {
            (Teil: 1, Ref: true, A11: true, A12: true, B11: true, B12: true),
            (Teil: 2, Ref: true, A11: true, A12: true, B11: true, B12: true),
            (Teil: 3, Ref: true, A11: true, A12: true, B11: true, B12: true),
            (Teil: 4, Ref: false, A11: false, A12: false, B11: false, B12: false),
            (Teil: 5, Ref: true, A11: true, A12: true, B11: true, B12: true),
            (Teil: 6, Ref: false, A11: false, A12: false, B11: false, B12: false),
            (Teil: 7, Ref: false, A11: false, A12: false, B11: false, B12: false),
            (Teil: 8, Ref: true, A11: true, A12: false, B11: true, B12: false),
            (Teil: 9, Ref: true, A11: true, A12: true, B11: true, B12: true),
            (Teil: 10, Ref: true, A11: true, A12: true, B11: true, B12: true),
        };

        int id = 1;
        foreach (var d in data)
        {
            References.Add(new AttributeMsaReferenceRow(d.Teil, Text(d.Ref)));
            Measurements.Add(new AttributeMsaMeasurementRow(id++, d.Teil, 1, 1, Text(d.A11)));
            Measurements.Add(new AttributeMsaMeasurementRow(id++, d.Teil, 1, 2, Text(d.A12)));
            Measurements.Add(new AttributeMsaMeasurementRow(id++, d.Teil, 2, 1, Text(d.B11)));
            Measurements.Add(new AttributeMsaMeasurementRow(id++, d.Teil, 2, 2, Text(d.B12)));
        }

        // Regenerated because the rows were replaced, exactly as at the end of
        // GenerateMeasurementPlan.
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
        int expected = PartCount * OperatorCount * RepetitionCount;
        // Catches an outdated plan. Changing PartCount from 10 to 12 without regenerating expects
        // 48 readings against 40 rows and stops here.
        if (Measurements.Count != expected || References.Count != PartCount)
        {
            MessageBox.Show(
                $"Es werden genau {PartCount} Referenzwerte und {expected} Ablesungen erwartet " +
                $"(Teile x Prüfer x Wiederholungen). Bitte zuerst \"Messplan erzeugen\" und vollständig ausfüllen.",
                "Messplan unvollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Missing entries are collected before building the input, which is what makes the Value!
        // dereferences below hold.
        var missingRefs = References.Where(r => r.Value == null).Select(r => r.Teil).ToList();
        var missingMeas = Measurements.Where(m => m.Value == null)
            .Select(m => $"Teil {m.Teil}/Prüfer {m.Pruefer}/Wdh {m.Wiederholung}").ToList();
        if (missingRefs.Count > 0 || missingMeas.Count > 0)
        {
            string msg = "Es fehlen noch Einträge (i.O./n.i.O.):\n";
            if (missingRefs.Count > 0)
                msg += $"Referenzwerte für Teil(e): {string.Join(", ", missingRefs)}\n";
            if (missingMeas.Count > 0)
            {
                var preview = string.Join(", ", missingMeas.Take(10)) + (missingMeas.Count > 10 ? ", ..." : "");
                msg += $"Ablesungen: {preview}";
            }
            MessageBox.Show(msg, "Eingaben unvollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var input = new AttributeMsaInput
        {
            Measurements = Measurements.Select(m => new AttributeMsaMeasurement(m.Teil, m.Pruefer, m.Wiederholung, m.Value!.Value)).ToArray(),
            ReferenceValues = References.OrderBy(r => r.Teil).Select(r => r.Value!.Value).ToArray(),
            PartCount = PartCount,
            OperatorCount = OperatorCount,
            RepetitionCount = RepetitionCount,
        };

        try
        {
            var result = AttributeMsaCalculator.Calculate(input);

            var lines = new List<string>
            {
                $"Gesamtübereinstimmung:  {result.OverallAgreementPercent:0.0%}   ({AttributeMsaLabels.AgreementText(result.AgreementCategory)})",
                $"Gesamtwiederholbarkeit:  {result.OverallRepeatabilityPercent:0.0%}   ({AttributeMsaLabels.RepeatabilityText(result.RepeatabilityCategory)})",
                $"Kappa gesamt (gegen Referenz):  {FormatKappa(result.OverallKappaVsReference)}   ({AttributeMsaLabels.KappaText(result.KappaCategory)})",
                "",
            };
            foreach (var a in result.AppraiserResults)
            {
                lines.Add($"{GetAppraiserDisplayName(a.OperatorNumber)}:  Übereinstimmung {a.AgreementPercent:0.0%}   " +
                          $"Wiederholbarkeit {a.RepeatabilityPercent:0.0%}   Kappa {FormatKappa(a.KappaVsReference)}");
            }

            ResultText = string.Join("\n", lines);
            StatusText = AttributeMsaLabels.OverallStatusText(result);

            IsCritical = result.IsCritical;
            // A critical result shows the field for the deviation measure; the text itself is not
            // part of the calculation.
            ShowDeviationField = result.IsCritical;

            _lastResult = result;
            SavePdfCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler bei der Berechnung:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SavePdf()
    {
        if (_lastResult == null)
        {
            MessageBox.Show("Bitte zuerst berechnen, bevor der Report gespeichert wird.", "Kein Ergebnis vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyyMMdd}_AttributMSA_MSA3_{Teilenummer}_Report.pdf",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            Title = "Report als PDF speichern",
            InitialDirectory = MsaArchivOrdnerHelper.AktuellerOrdnerOderLeer(ProductFolderName),
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            int reportNumber = ReportNumberProvider.GetNext();
            CompanyBranding branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            var document = AttributeMsaReportDocument.Build(this, _lastResult, reportNumber, branding);
            document.GeneratePdf(dialog.FileName);

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception openEx)
            {
                MessageBox.Show($"PDF wurde gespeichert, konnte aber nicht automatisch geöffnet werden:\n{dialog.FileName}\n\n({openEx.Message})",
                    "Report gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler beim Erzeugen der PDF:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StartBlindTest()
    {
        // MatchesParameters refuses a plan built for other counts, since its sessions and codes
        // would not fit the current readings.
        if (_blindTestPlan == null || !_blindTestPlan.MatchesParameters(PartCount, OperatorCount, RepetitionCount))
        {
            MessageBox.Show("Bitte zuerst (erneut) \"Messplan erzeugen\" klicken - es wurde noch kein Messplan erzeugt oder die Studienparameter haben sich seitdem geändert.",
                "Kein aktueller Messplan", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (ReferencesFilledCount < References.Count)
        {
            MessageBox.Show(
                $"Bitte zuerst ALLE Referenzwerte eintragen (aktuell {ReferencesFilledCount} von {References.Count} erfasst, Tabelle links im Tab \"2. Messdaten\").\n\n" +
                "Der Referenzwert ist der Maßstab, gegen den die Prüfer-Urteile im Blindtest bewertet werden - ohne vollständige Referenz wäre das Ergebnis nicht aussagekräftig.",
                "Referenzwerte unvollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Sessions run appraiser by appraiser. For 2 × 2 the order is (1,1), (1,2), (2,1), (2,2).
        // Existing readings are not cleared; answers overwrite them.
        _blindTestSessionKeys = new List<(int Pruefer, int Wiederholung)>();
        for (int p = 1; p <= OperatorCount; p++)
            for (int w = 1; w <= RepetitionCount; w++)
                _blindTestSessionKeys.Add((p, w));

        _blindTestSessionIndex = 0;
        _blindTestPositionIndex = 0;
        IsBlindTestFinished = false;
        IsBlindTestActive = true;
        OnPropertyChanged(nameof(IsBlindTestIdle));

        LoadCurrentBlindTestItem();
    }

    /// <summary>
    /// Looks up the current session's part order, takes the true part number at the current
    /// position and shows only its blind code. The progress texts are 1-based.
    /// </summary>
    private void LoadCurrentBlindTestItem()
    {
        if (_blindTestPlan == null || _blindTestSessionKeys == null) return;

        var (pruefer, wiederholung) = _blindTestSessionKeys[_blindTestSessionIndex];
        var order = _blindTestPlan.Sequences[(pruefer, wiederholung)];
        int truePartNumber = order[_blindTestPositionIndex];

        BlindTestCurrentCode = _blindTestPlan.BlindCodes[truePartNumber];
        BlindTestSessionText = $"Prüfer im Test (misst): {GetAppraiserDisplayName(pruefer)}   -   Wiederholung {wiederholung} von {RepetitionCount}";
        BlindTestProgressText = $"Teil {_blindTestPositionIndex + 1} von {order.Count}";
        BlindTestOverallProgressText = $"Sitzung {_blindTestSessionIndex + 1} von {_blindTestSessionKeys.Count}";
    }

    /// <summary>
    /// Stores the answer in the reading row for the true part, then advances. With 10 parts,
    /// answering position 9 wraps the position to 0 and moves to the next session. After the last
    /// session the index equals the session count and the test finishes.
    /// </summary>
    private void AnswerBlindTest(bool inOrder)
    {
        if (!IsBlindTestActive || _blindTestPlan == null || _blindTestSessionKeys == null) return;

        var (pruefer, wdh) = _blindTestSessionKeys[_blindTestSessionIndex];
        var order = _blindTestPlan.Sequences[(pruefer, wdh)];
        int teil = order[_blindTestPositionIndex];

        var row = Measurements.FirstOrDefault(m => m.Teil == teil && m.Pruefer == pruefer && m.Wiederholung == wdh);
        // No row is found when the readings were rebuilt since the test started; the test is then
        // stopped and not advanced.
        if (row == null)
        {
            MessageBox.Show("Interner Fehler: keine passende Messplan-Zeile gefunden. Bitte \"Blindtest zurücksetzen\" und den Messplan neu erzeugen.",
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            IsBlindTestActive = false;
            OnPropertyChanged(nameof(IsBlindTestIdle));
            return;
        }
        row.WertText = inOrder ? "i.O." : "n.i.O.";

        _blindTestPositionIndex++;
        if (_blindTestPositionIndex >= order.Count)
        {
            _blindTestPositionIndex = 0;
            _blindTestSessionIndex++;
        }

        if (_blindTestSessionIndex >= _blindTestSessionKeys.Count)
        {
            IsBlindTestActive = false;
            IsBlindTestFinished = true;
            OnPropertyChanged(nameof(IsBlindTestIdle));
            // Calculate may now be usable, because the blind test has filled the readings.
            CalculateCommand.RaiseCanExecuteChanged();
        }
        else
        {
            LoadCurrentBlindTestItem();
        }
    }

    private void ResetBlindTest()
    {
        if (MessageBox.Show(
                "Blindtest zurücksetzen?\nACHTUNG: Dabei werden ALLE bereits erfassten Ablesungen im Messplan gelöscht (unabhängig davon, ob per Blindtest, von Hand oder per Copy-Paste-Import eingetragen), und es wird ein neuer Blindcode-/Reihenfolgeplan erzeugt.",
                "Blindtest zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Only readings are cleared; references and appraiser names stay.
        foreach (var row in Measurements)
            row.WertText = "";

        // Without readings there is no plan to test, so the plan becomes null and both plan
        // commands are disabled.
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
    /// Saves the blind-code mapping as a separate PDF from the study report; it needs only a plan,
    /// not a running test.
    /// </summary>
    private void PrintBlindCodeList()
    {
        if (_blindTestPlan == null)
        {
            MessageBox.Show("Bitte zuerst \"Messplan erzeugen\" klicken.", "Kein Messplan vorhanden",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyyMMdd}_AttributMSA_Blindcodeliste_NUR_Pruefleiter.pdf",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            Title = "Blindcode-Zuordnungsliste als PDF speichern",
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            var document = BlindCodeListDocument.Build(this, _blindTestPlan);
            document.GeneratePdf(dialog.FileName);

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception openEx)
            {
                MessageBox.Show($"PDF wurde gespeichert, konnte aber nicht automatisch geöffnet werden:\n{dialog.FileName}\n\n({openEx.Message})",
                    "Liste gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler beim Erzeugen der PDF:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A missing kappa prints as "n/a"; 0.8123 prints as "0.812".
    /// </summary>
    internal static string FormatKappa(double? kappa) => kappa == null ? "n/a" : kappa.Value.ToString("0.000");
}
