/*
 * Backs an attribute process-capability screen. The user records subgroups of inspected and
 * defective counts by hand, by pasting text into ImportText, or from an example set, and picks a
 * binomial or Poisson evaluation through SelectedMethodIndex. Calculate copies the rows into an
 * AttributeCapabilityInput and runs AttributeCapabilityCalculator. When there are enough subgroups
 * it also runs AttributeControlChartAnalysis, then stores both results and writes a text summary.
 * UpdateStatusDisplay combines the stored result and chart into the status line, IsCapable and the
 * deviation-field flag, and runs again whenever the release flag or the justification changes.
 * SavePdf needs a stored result, and commands re-check their enable conditions only when
 * RaiseCanExecuteChanged is called.
 */
using System.Collections.ObjectModel;
using Microsoft.Win32;
using MsaTool.App.En.Common;
using MsaTool.Core.AttributeCapability;
using QuestPDF.Fluent;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// One editable row of the subgroup table: a label plus the inspected count and the defect count.
/// Every setter goes through SetField so the grid sees edits, and Calculate copies exactly these
/// three values into the core input.
/// </summary>
public sealed class AttributeCapabilitySubgroupRow : ObservableObject
{
    private string _label;
    private int _inspectedCount;
    private int _defectCount;

    public string Label
    {
        get => _label;
        set => SetField(ref _label, value);
    }

    public int InspectedCount
    {
        get => _inspectedCount;
        set => SetField(ref _inspectedCount, value);
    }

    public int DefectCount
    {
        get => _defectCount;
        set => SetField(ref _defectCount, value);
    }

    /// <summary>
    /// All arguments are optional, so AddRow and the view model constructor can create a row that
    /// carries only a label and starts at 0 inspected and 0 defects.
    /// </summary>
    public AttributeCapabilitySubgroupRow(string label = "", int inspectedCount = 0, int defectCount = 0)
    {
        _label = label;
        _inspectedCount = inspectedCount;
        _defectCount = defectCount;
    }
}

public sealed class AttributeCapabilityViewModel : ObservableObject
{
    /// <summary>
    /// Passed to CompanyBrandingProvider.GetCurrent when the PDF is saved, so the report uses the
    /// branding stored for this product folder.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox English";

    /// <summary>
    /// Header fields for the report. Calculate never reads them; SavePdf hands this whole view
    /// model to the report builder.
    /// </summary>
    private string _maschine = "";
    private string _bauteil = "";
    private string _merkmal = "";
    private string _teilenummer = "";
    private DateTime _datum = System.DateTime.Today;
    private string _abteilung = "";
    private string _ersteller = "";

    public string Maschine { get => _maschine; set => SetField(ref _maschine, value); }
    public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
    public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
    public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
    public DateTime Datum { get => _datum; set => SetField(ref _datum, value); }
    public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }
    public string Ersteller { get => _ersteller; set => SetField(ref _ersteller, value); }

    /// <summary>
    /// The constructor fills this with three rows. AddRow, RemoveLastRow, ImportSubgroups and the
    /// example loaders change it, and each of them (or LoadExampleData for the loaders) calls
    /// RaiseCanExecuteChanged, because the commands do not watch the collection themselves.
    /// </summary>
    public ObservableCollection<AttributeCapabilitySubgroupRow> Subgroups { get; } = [];

    // 2 = Poisson (defects per unit), any other value = Binomial (each part assessed once)
    private int _selectedMethodIndex = 1;
    /// <summary>
    /// Capability requirement handed to the calculator. Both example loaders reset it to 1.33, and
    /// the status line echoes the value stored in the result, not this field.
    /// </summary>
    private double _requiredIndex = 1.33;
    private string _importText = "";
    /// <summary>
    /// Replaced by each successful Calculate; a failed calculation leaves the previous text in
    /// place.
    /// </summary>
    private string _resultText = "No calculation has been performed yet.";
    private string _statusText = "";
    /// <summary>
    /// The justification text and release flag only matter through IsConditionalRelease, which
    /// ignores them unless the last assessment is not capable or not stable.
    /// </summary>
    private string _abweichungMassnahme = "";
    private bool _isConditionallyReleased;
    /// <summary>
    /// Tri-state answer: null means not yet answered, true means done and false means not done, so
    /// exactly one of the three Show properties is true at any time.
    /// </summary>
    private bool? _msaDoneAtEntry;
    private bool _isCapable;
    private bool _showDeviationField;

    public int SelectedMethodIndex
    {
        get => _selectedMethodIndex;
        set => SetField(ref _selectedMethodIndex, value);
    }

    public double RequiredIndex
    {
        get => _requiredIndex;
        set => SetField(ref _requiredIndex, value);
    }

    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        set
        {
            // SetField returns true only on a real change, so the status is rebuilt once per edit;
            // before the first calculation UpdateStatusDisplay returns at once.
            if (SetField(ref _abweichungMassnahme, value))
            {
                UpdateStatusDisplay();
            }
        }
    }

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
    /// Computed on each read, so it raises no notification of its own; UpdateStatusDisplay raises
    /// it. Example: a capable result with an unstable chart, the flag set and the text "100%
    /// sorting" gives true, while the same case with blank text gives false, as does a capable and
    /// stable result.
    /// </summary>
    public bool IsConditionalRelease =>
        _lastResult is not null && (!_lastResult.IsCapable || (_lastControlChart is not null && !_lastControlChart.IsStable))
        && IsConditionallyReleased && !string.IsNullOrWhiteSpace(AbweichungMassnahme);

    public bool? MsaDoneAtEntry
    {
        get => _msaDoneAtEntry;
        set
        {
            if (SetField(ref _msaDoneAtEntry, value))
            {
                // The three Show properties are derived from MsaDoneAtEntry, so the view must be
                // told about all of them after every change.
                OnPropertyChanged(nameof(ShowMsaPendingWarning));
                OnPropertyChanged(nameof(ShowMsaDoneConfirmation));
                OnPropertyChanged(nameof(ShowMsaQuestion));
            }
        }
    }

    public bool ShowMsaPendingWarning => MsaDoneAtEntry == false;
    public bool ShowMsaDoneConfirmation => MsaDoneAtEntry == true;
    public bool ShowMsaQuestion => MsaDoneAtEntry is null;

    public RelayCommand SetMsaDoneCommand { get; }
    public RelayCommand SetMsaNotDoneCommand { get; }

    public string ImportText
    {
        get => _importText;
        set => SetField(ref _importText, value);
    }

    public string ResultText
    {
        get => _resultText;
        set => SetField(ref _resultText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public bool IsCapable
    {
        get => _isCapable;
        set => SetField(ref _isCapable, value);
    }

    /// <summary>
    /// Only UpdateStatusDisplay sets this. It is true whenever the combined assessment is not
    /// capable, and an unstable chart counts as not capable.
    /// </summary>
    public bool ShowDeviationField
    {
        get => _showDeviationField;
        private set => SetField(ref _showDeviationField, value);
    }

    /// <summary>
    /// Stored only after a calculation succeeds. It enables SavePdfCommand and gates
    /// UpdateStatusDisplay and IsConditionalRelease.
    /// </summary>
    private AttributeCapabilityResult? _lastResult;
    public AttributeCapabilityResult? LastResult => _lastResult;

    /// <summary>
    /// Calculate sets this: a chart when there are enough subgroups, otherwise null.
    /// UpdateStatusDisplay treats null as stable.
    /// </summary>
    private AttributeControlChartResult? _lastControlChart;
    /// <summary>
    /// Stabilitäts-Analyse (p-/u-Chart) aus dem letzten Calculate();
    /// null wenn noch nicht berechnet oder weniger als 2 Subgruppen vorliegen.
    /// </summary>
    public AttributeControlChartResult? LastControlChart => _lastControlChart;

    public RelayCommand AddRowCommand { get; }
    public RelayCommand RemoveLastRowCommand { get; }
    public RelayCommand ImportSubgroupsCommand { get; }
    public RelayCommand CalculateCommand { get; }
    public RelayCommand LoadExampleDataCommand { get; }
    public RelayCommand SavePdfCommand { get; }

    /// <summary>
    /// The can-execute lambdas read Subgroups, HasValidationErrors and _lastResult. None of these
    /// raise command notifications by themselves, so every method that changes them calls
    /// RaiseCanExecuteChanged.
    /// </summary>
    public AttributeCapabilityViewModel()
    {
        AddRowCommand = new RelayCommand(AddRow);
        RemoveLastRowCommand = new RelayCommand(RemoveLastRow, () => Subgroups.Count > 0);
        ImportSubgroupsCommand = new RelayCommand(ImportSubgroups);
        CalculateCommand = new RelayCommand(Calculate, () => Subgroups.Count > 0 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult is not null);
        // These two commands only set the tri-state flag; its setter then refreshes the three Show
        // properties.
        SetMsaDoneCommand = new RelayCommand(() => MsaDoneAtEntry = true);
        SetMsaNotDoneCommand = new RelayCommand(() => MsaDoneAtEntry = false);

        // Default: 3 subgroups (e.g. 3 inspection periods) suffice to start
        for (int i = 0; i < 3; i++)
        {
            Subgroups.Add(new AttributeCapabilitySubgroupRow($"Day {i + 1}"));
        }
    }

    /// <summary>
    /// The new row is labelled by position, so with 3 rows it becomes "Day 4"; existing labels are
    /// never renumbered.
    /// </summary>
    private void AddRow()
    {
        Subgroups.Add(new AttributeCapabilitySubgroupRow($"Day {Subgroups.Count + 1}"));
        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void RemoveLastRow()
    {
        // Keeps a direct call on an empty table from throwing, independent of the command's
        // can-execute check.
        if (Subgroups.Count > 0)
        {
            Subgroups.RemoveAt(Subgroups.Count - 1);
        }

        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Replaces the whole table with rows parsed from ImportText. Nothing is changed when the text
    /// is blank or no line parses. When only some lines fail, the user must confirm, and answering
    /// anything but Yes also leaves the table unchanged.
    /// </summary>
    private void ImportSubgroups()
    {
        if (string.IsNullOrWhiteSpace(ImportText))
        {
            MessageBox.Show(
                "Please paste lines in the format \"Label;Inspected;Defects\" (or with spaces instead of semicolons) into the text field first (one entry per line).",
                "No Values",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Turns Windows and old Mac line endings into \n, trims each line and drops empty ones, so
        // trailing blank lines from a pasted spreadsheet range do not count as skipped.
        var lines = ImportText
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        var parsedRows = new List<AttributeCapabilitySubgroupRow>();
        var skippedLines = new List<string>();
        foreach (var line in lines)
        {
            if (TryParseSubgroupLine(line, out var row))
            {
                parsedRows.Add(row!);
            }
            else
            {
                skippedLines.Add(line);
            }
        }

        if (parsedRows.Count == 0)
        {
            MessageBox.Show(
                "No valid lines could be recognized. Each line is expected to contain a label followed by two numbers (Inspected, Defects) - separated by semicolon, tab, or simply spaces, e.g. \"Day 1;100;5\" or \"Day 1 100 5\".",
                "Import Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (skippedLines.Count > 0)
        {
            var skippedSample = string.Join(" | ", skippedLines.Take(5)) + (skippedLines.Count > 5 ? " | ..." : "");
            var ergebnis = EnglishYesNoDialog.Show(
                $"{skippedLines.Count} line(s) could not be recognized and will be skipped:\n{skippedSample}\n\n" +
                $"Import the {parsedRows.Count} recognized lines anyway (replaces the current table)?",
                "Some Lines Not Recognized",
                MessageBoxImage.Warning,
                MessageBoxResult.Yes);
            if (ergebnis != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The table is only cleared after parsing succeeded and any confirmation was given. The
        // import text is emptied only on this success path, so a cancelled import keeps the pasted
        // text for correction.
        Subgroups.Clear();
        foreach (var row in parsedRows)
        {
            Subgroups.Add(row);
        }

        ImportText = "";
        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();

        MessageBox.Show(
            $"{parsedRows.Count} subgroups imported.",
            "Import Successful",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    // Akzeptiert getrennte Felder (Semikolon/Tab) oder durch Leerzeichen getrennt -
    // letztere werden von hinten gezählt (letzte zwei Zahlen = Inspected/Defects,
    // Rest = Label), damit ein Label mit Leerzeichen ("3. Shift") noch funktioniert.
    private static bool TryParseSubgroupLine(string line, out AttributeCapabilitySubgroupRow? row)
    {
        // First try: exactly three fields split on tab or semicolon, so "Day 1;100;5" gives label
        // "Day 1", 100 and 5. A line with four semicolon fields, such as "A;B;100;5", falls
        // through to the whitespace split below.
        var fields = line.Split(['\t', ';'], StringSplitOptions.TrimEntries);
        if (fields.Length == 3
            && int.TryParse(fields[1], out int inspectedExplicit)
            && int.TryParse(fields[2], out int defectsExplicit))
        {
            row = new AttributeCapabilitySubgroupRow(fields[0], inspectedExplicit, defectsExplicit);
            return true;
        }

        // A null separator array splits on whitespace. "3. Shift 120 4" gives four tokens, the
        // last two become 120 and 4, and the remaining tokens joined with one space give the label
        // "3. Shift". "A;B;100;5" stays a single token and is rejected.
        var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length >= 3
            && int.TryParse(tokens[^2], out int inspected)
            && int.TryParse(tokens[^1], out int defects))
        {
            var label = string.Join(' ', tokens[..^2]);
            row = new AttributeCapabilitySubgroupRow(label, inspected, defects);
            return true;
        }

        row = null;
        return false;
    }

    /// <summary>
    /// Picks the example set that matches the currently selected method. Each loader overwrites the
    /// header, method, requirement and table but keeps the last result and status until the next
    /// Calculate.
    /// </summary>
    private void LoadExampleData()
    {
        if (SelectedMethodIndex == 2)
        {
            LoadPoissonExampleData();
        }
        else
        {
            LoadBinomialExampleData();
        }

        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Two batches totalling 176 inspected parts with 13 defective (5 + 8).
    /// </summary>
    private void LoadBinomialExampleData()
    {
        Maschine = "Sample Machine";
        Bauteil = "Sample Part";
        Merkmal = "Sample Characteristic";
        Teilenummer = "SAMPLE-0001";
        Datum = System.DateTime.Today;
        Abteilung = "Sample Department";
        Ersteller = "Sample Examiner";
        AbweichungMassnahme = "";

        SelectedMethodIndex = 1; // Binomial
        RequiredIndex = 1.33;

        Subgroups.Clear();
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Batch 1", 100, 5));
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Batch 2", 76, 8));
    }

    /// <summary>
    /// Two shifts totalling 95 units with 12 defects (7 + 5), with counts read as defects per unit.
    /// </summary>
    private void LoadPoissonExampleData()
    {
        Maschine = "Sample Machine";
        Bauteil = "Sample Part";
        Merkmal = "Sample Characteristic (count per part)";
        Teilenummer = "SAMPLE-0002";
        Datum = System.DateTime.Today;
        Abteilung = "Sample Department";
        Ersteller = "Sample Examiner";
        AbweichungMassnahme = "";

        SelectedMethodIndex = 2; // Poisson
        RequiredIndex = 1.33;

        Subgroups.Clear();
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Shift 1", 50, 7));
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Shift 2", 45, 5));
    }

    /// <summary>
    /// The empty check repeats the command's can-execute condition for direct calls.
    /// </summary>
    private void Calculate()
    {
        if (Subgroups.Count == 0)
        {
            MessageBox.Show("Please record at least one subgroup (e.g. an inspection period).", "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Mirrors the index rule used everywhere in this class: only index 2 means Poisson, and
        // every other value, including the default 1, means binomial.
        var selectedMethod = SelectedMethodIndex == 2
            ? AttributeCapabilityMethod.Poisson
            : AttributeCapabilityMethod.Binomial;

        // Builds new core subgroup objects from the rows, so edits made to the grid after this
        // point do not reach the result until the next Calculate.
        var input = new AttributeCapabilityInput
        {
            Method = selectedMethod,
            Subgroups = [.. Subgroups.Select(s => new AttributeCapabilitySubgroup
            {
                Label = s.Label,
                InspectedCount = s.InspectedCount,
                DefectCount = s.DefectCount
            })],
            RequiredIndex = RequiredIndex
        };

        try
        {
            AttributeCapabilityResult result = AttributeCapabilityCalculator.Calculate(input);

            string methodLabel = selectedMethod == AttributeCapabilityMethod.Binomial
                ? "Binomial (each part assessed once)"
                : "Poisson (defects per unit)";

            var lines = new List<string>
            {
                $"Method:                " + methodLabel,
                $"Total Inspected:       {result.TotalInspected}",
                $"Total Defects:         {result.TotalDefects}",
                $"Defect Rate:           {result.DefectRate:0.0000%}   ({result.Ppm:0} PPM)",
                ""
            };

            // Zero-defect and all-defective cases get explanatory text, because the sigma level
            // then rests on a confidence bound rather than the observed rate.
            if (result.IsZeroDefectEstimate)
            {
                lines.Add("Note: 0 defects observed - sigma level is based on the");
                lines.Add("95% confidence upper bound of the defect rate (not on the");
                lines.Add("mathematically undefined point estimate).");
                if (result.ZeroDefectUpperBoundPpm is double upperBoundPpm)
                {
                    lines.Add($"Specifically: one-sided 95% confidence upper bound of the defect rate = {upperBoundPpm:0.00} PPM.");
                }

                // Explains a NOT CAPABLE verdict with zero defects, and only when the calculator
                // supplied the sample size that would have been needed.
                if (!result.IsCapable && result.RequiredSampleSizeForZeroDefectClaim is int requiredParts)
                {
                    lines.Add("");
                    lines.Add($"Note: for a requirement of {RequiredIndex:0.00}, at least {requiredParts:N0} inspected parts");
                    lines.Add($"would be needed even with 0 defects (95% confidence) - with");
                    lines.Add($"{result.TotalInspected:N0} parts inspected, NOT CAPABLE despite 0 defects is");
                    lines.Add($"therefore statistically correct, not a sign of insufficient quality.");
                }

                lines.Add("");
            }
            else if (result.IsAllDefectiveEstimate)
            {
                lines.Add("Note: 100% defect rate observed - sigma level is based");
                lines.Add("on the 95% confidence lower bound of the defect rate.");
                lines.Add("");
            }

            lines.Add($"Sigma Level (Z-Bench): {result.ZBench:0.000}");
            lines.Add($"Cpk Equivalent:        {result.CpkEquivalent:0.000}");
            lines.Add("");

            if (result.IsSmallSampleWarning)
            {
                lines.Add("Note: significance is limited due to the small sample size.");
                lines.Add("");
            }

            // Stability check (p-/u-Chart, AIAG): with n>=2 subgroups a
            // center-line chart can be drawn - with n<2 the check is skipped.
            if (Subgroups.Count >= AttributeControlChartAnalysis.MinimumSubgroupCount)
            {
                // Uses the same copied subgroups and method as the capability calculation, so the
                // chart and the result describe identical data.
                AttributeControlChartResult chart = AttributeControlChartAnalysis.Calculate(input.Subgroups, selectedMethod);
                _lastControlChart = chart;

                string chartTypeName = selectedMethod == AttributeCapabilityMethod.Binomial ? "p-Chart" : "u-Chart";
                lines.Add($"Stability ({chartTypeName}, {chart.Points.Count} subgroups):");
                lines.Add($"  Center Line: {chart.CenterLine:0.0000}");
                lines.Add("  " + AttributeControlChartLabels.StatusText(chart.StatusCategory));
                // Lists at most three violations: with 5 violations, three are listed followed by
                // "... and 2 more".
                foreach (var violation in chart.Violations.Take(3))
                {
                    lines.Add("  - " + AttributeControlChartLabels.FormatViolation(violation));
                }

                if (chart.Violations.Count > 3)
                {
                    lines.Add($"  - ... and {chart.Violations.Count - 3} more (see PDF report)");
                }

                lines.Add("");

                if (!chart.IsStable)
                {
                    lines.Add("WARNING: the process is NOT stable - the assessment below therefore");
                    lines.Add("shows UNSTABLE instead of CAPABLE/NOT CAPABLE (AIAG order: stability");
                    lines.Add("first, then capability). Check the root cause, remove any special");
                    lines.Add("cause if applicable, and re-collect data.");
                    lines.Add("");
                }
            }
            else
            {
                _lastControlChart = null;
                lines.Add($"Stability check (control chart): requires at least {AttributeControlChartAnalysis.MinimumSubgroupCount} subgroups (currently {Subgroups.Count}).");
                lines.Add("");
            }

            // The text and both stored results are set before UpdateStatusDisplay, which reads
            // _lastResult and _lastControlChart to build the status.
            ResultText = string.Join("\n", lines);
            _lastResult = result;
            UpdateStatusDisplay();
            SavePdfCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // Any exception from the calculator or the chart analysis lands here. _lastResult
            // stays as it was, but a chart already stored in this run is not rolled back.
            MessageBox.Show("Error during calculation:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Stability comes before capability. With a capable result and an unstable chart, IsCapable is
    /// false, the deviation field shows and the base status reads UNSTABLE. With no chart,
    /// stability is assumed and the result alone decides.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        if (_lastResult is null)
        {
            return;
        }

        // Stabilität vor Fähigkeit: ein instabiler Prozess gilt als nicht fähig.
        bool isStable = _lastControlChart is null || _lastControlChart.IsStable;
        bool capable = _lastResult.IsCapable && isStable;
        // Deviation field: only shown when the process does not meet the
        // requirement or is not stable.
        bool isOnHold = !capable;
        IsCapable = capable;
        ShowDeviationField = isOnHold;

        // UNSTABLE is only reported when a chart exists and failed; otherwise the calculator's
        // IsCapable picks CAPABLE or NOT CAPABLE.
        string baseStatus = !isStable && _lastControlChart is not null
            ? $"UNSTABLE - CAPABILITY ASSESSMENT NOT RELIABLE (Cpk equivalent={_lastResult.CpkEquivalent:0.000}, requirement {_lastResult.RequiredIndex:0.00})"
            : _lastResult.IsCapable
                ? $"CAPABLE (requirement {_lastResult.RequiredIndex:0.00} met)"
                : $"NOT CAPABLE (requirement {_lastResult.RequiredIndex:0.00} not met)";
        // The conditional-release prefix applies only when the assessment is on hold and
        // IsConditionalRelease holds. For example, a NOT CAPABLE result with a justification
        // becomes "CONDITIONALLY RELEASED - NOT CAPABLE (...), see justification".
        StatusText = isOnHold && IsConditionalRelease
            ? $"CONDITIONALLY RELEASED - {baseStatus}, see justification"
            : baseStatus;
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    /// <summary>
    /// The setter is public and nothing in this class sets it. A change re-evaluates
    /// CalculateCommand, which stays disabled while this is true.
    /// </summary>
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

    private bool _hasValidationErrors;

    private void SavePdf()
    {
        if (_lastResult is null)
        {
            MessageBox.Show("Please calculate first before saving the report.", "No Result Available", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested file name carries today's date in yyyy-MM-dd form; cancelling the dialog
        // returns before anything is generated.
        var sfd = new SaveFileDialog
        {
            FileName = $"{System.DateTime.Now:yyyy-MM-dd}_Attribute_Capability_Report.pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save Report as PDF"
        };

        if (sfd.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The report number is requested only after a file name was confirmed. The builder
            // receives this view model for the header fields along with the stored result.
            int documentNumber = Reports.ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            var document = Reports.AttributeCapabilityReportDocument.Build(this, _lastResult, documentNumber, branding);
            document.GeneratePdf(sfd.FileName);

            // Opening the file runs in its own try, so a missing PDF viewer only produces an
            // information message and the saved file stays.
            try
            {
                var openPsi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = sfd.FileName,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(openPsi);
            }
            catch (Exception openEx)
            {
                MessageBox.Show(
                    $"The PDF was saved but could not be opened automatically:\n{sfd.FileName}\n\n({openEx.Message})",
                    "Report Saved",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error generating the PDF:\n" + CoreMessages.Describe(ex), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
