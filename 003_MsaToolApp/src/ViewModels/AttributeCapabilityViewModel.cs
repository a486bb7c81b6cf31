/*
 * Runs the attribute process-capability screen. Subgroup rows of inspected and defective counts
 * come from manual entry, pasted text or sample data. Calculate copies them into an
 * AttributeCapabilityInput and writes the AttributeCapabilityCalculator result as text into
 * ResultText. When there are enough subgroups it also adds a p- or u-chart stability check. The
 * result and chart are stored in _lastResult and _lastControlChart, which UpdateStatusDisplay,
 * IsConditionalRelease and SavePdf read, so the verdict and the PDF follow the last successful
 * calculation rather than later grid edits. The commands re-query their enabled state whenever the
 * row set or the result changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.Core.AttributeCapability;
using MsaTool.App.Reports;
using QuestPDF.Fluent;

namespace MsaTool.App.ViewModels;

/// <summary>
/// One editable subgroup in the grid. Calculate copies its three values into core
/// AttributeCapabilitySubgroup objects, so these view rows never reach the calculator themselves.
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
    /// The defaults let callers create an empty row with just a label and zero counts, as the
    /// constructor and AddRow do.
    /// </summary>
    public AttributeCapabilitySubgroupRow(string label = "", int inspectedCount = 0, int defectCount = 0)
    {
        _label = label;
        _inspectedCount = inspectedCount;
        _defectCount = defectCount;
    }
}

/// <summary>
/// Only Calculate writes _lastResult and _lastControlChart. Everything that shows a verdict reads
/// those two fields, not the current contents of Subgroups.
/// </summary>
public sealed class AttributeCapabilityViewModel : ObservableObject
{
    /// <summary>
    /// Passed to CompanyBrandingProvider.GetCurrent when a report is built.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox";

    private string _maschine = "";
    private string _bauteil = "";
    private string _merkmal = "";
    private string _teilenummer = "";
    private DateTime _datum = DateTime.Today;
    private string _abteilung = "";
    private string _ersteller = "";
    /// <summary>
    /// Every reader treats 2 as Poisson; any other value, including this default of 1, means
    /// Binomial.
    /// </summary>
    private int _selectedMethodIndex = 1;
    /// <summary>
    /// Threshold passed as RequiredIndex into the calculator; both sample-data loaders reset it to
    /// 1.33.
    /// </summary>
    private double _requiredIndex = 1.33;
    private string _abweichungMassnahme = "";
    private bool _isConditionallyReleased;
    /// <summary>
    /// Null until the user answers the entry question; the three Show* properties are derived from
    /// its three states.
    /// </summary>
    private bool? _msaDoneAtEntry;

    public string Maschine { get => _maschine; set => SetField(ref _maschine, value); }
    public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
    public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
    public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
    public DateTime Datum { get => _datum; set => SetField(ref _datum, value); }
    public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }
    public string Ersteller { get => _ersteller; set => SetField(ref _ersteller, value); }

    public int SelectedMethodIndex { get => _selectedMethodIndex; set => SetField(ref _selectedMethodIndex, value); }
    public double RequiredIndex { get => _requiredIndex; set => SetField(ref _requiredIndex, value); }

    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        set
        {
            // A non-blank justification is one of the IsConditionalRelease conditions, so the
            // status text must be rebuilt whenever it changes.
            if (SetField(ref _abweichungMassnahme, value))
                UpdateStatusDisplay();
        }
    }

    public bool IsConditionallyReleased
    {
        get => _isConditionallyReleased;
        set
        {
            if (SetField(ref _isConditionallyReleased, value))
                UpdateStatusDisplay();
        }
    }

    /// <summary>
    /// True only when a result exists and fails: either it is not capable, or a chart was computed
    /// and found the process unstable. The user must also have ticked the release box and written a
    /// justification. When no chart exists (too few subgroups), only the capability verdict can
    /// make it true. It has no backing field, so UpdateStatusDisplay raises its change
    /// notification.
    /// </summary>
    public bool IsConditionalRelease => _lastResult is not null
        && (!_lastResult.IsCapable || (_lastControlChart is not null && !_lastControlChart.IsStable))
        && IsConditionallyReleased
        && !string.IsNullOrWhiteSpace(AbweichungMassnahme);

    /// <summary>false, wenn der Nutzer die vorgeschaltete "MSA bereits durchgefuehrt?"-Frage mit "Nein" beantwortet hat - dann wird eine Hinweisbox direkt vor der Eingabe eingeblendet.</summary>
    public bool? MsaDoneAtEntry
    {
        get => _msaDoneAtEntry;
        set
        {
            // The Show* properties are computed from MsaDoneAtEntry, so they must be notified by
            // hand; exactly one of them is true for any value.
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
    public bool ShowMsaQuestion => MsaDoneAtEntry is null;
    public RelayCommand SetMsaDoneCommand { get; }
    public RelayCommand SetMsaNotDoneCommand { get; }

    /// <summary>
    /// Collection order becomes the subgroup order in the calculator input and in the control chart
    /// points.
    /// </summary>
    public ObservableCollection<AttributeCapabilitySubgroupRow> Subgroups { get; } = new();

    private string _importText = "";
    public string ImportText { get => _importText; set => SetField(ref _importText, value); }

    private string _resultText = "Noch keine Berechnung durchgeführt.";
    public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

    private bool _isCapable;
    public bool IsCapable { get => _isCapable; set => SetField(ref _isCapable, value); }

    private bool _showDeviationField;
    public bool ShowDeviationField { get => _showDeviationField; private set => SetField(ref _showDeviationField, value); }

    /// <summary>
    /// Null until the first successful Calculate and never reset to null in this class. SavePdf
    /// therefore stays enabled after later edits to the grid.
    /// </summary>
    private AttributeCapabilityResult? _lastResult;
    public AttributeCapabilityResult? LastResult => _lastResult;
    /// <summary>
    /// Replaced on every successful Calculate: either a new chart or null when there are too few
    /// subgroups. Null counts as stable everywhere.
    /// </summary>
    private AttributeControlChartResult? _lastControlChart;
    public AttributeControlChartResult? LastControlChart => _lastControlChart;

    public RelayCommand AddRowCommand { get; }
    public RelayCommand RemoveLastRowCommand { get; }
    public RelayCommand ImportSubgroupsCommand { get; }
    public RelayCommand CalculateCommand { get; }
    public RelayCommand LoadExampleDataCommand { get; }
    public RelayCommand SavePdfCommand { get; }

    private bool _hasValidationErrors;
    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        set
        {
            // CalculateCommand's can-execute reads this flag, so a change must re-raise it.
            if (SetField(ref _hasValidationErrors, value))
                CalculateCommand.RaiseCanExecuteChanged();
        }
    }

    public AttributeCapabilityViewModel()
    {
        AddRowCommand = new RelayCommand(AddRow);
        RemoveLastRowCommand = new RelayCommand(RemoveLastRow, () => Subgroups.Count > 0);
        ImportSubgroupsCommand = new RelayCommand(ImportSubgroups);
        // Calculate needs at least one row and no validation errors; the empty check inside
        // Calculate repeats the first condition.
        CalculateCommand = new RelayCommand(Calculate, () => Subgroups.Count > 0 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult is not null);
        SetMsaDoneCommand = new RelayCommand(() => MsaDoneAtEntry = true);
        SetMsaNotDoneCommand = new RelayCommand(() => MsaDoneAtEntry = false);

        // Standardmäßig drei leere Subgruppen anbieten
        for (var i = 0; i < 3; i++)
        {
            Subgroups.Add(new AttributeCapabilitySubgroupRow($"Tag {i + 1}"));
        }
    }

    private void AddRow()
    {
        // The label number follows the current row count, not existing labels. After three rows it
        // yields "Tag 4"; after an import of two rows it yields "Tag 3" whatever those rows are
        // called.
        Subgroups.Add(new AttributeCapabilitySubgroupRow($"Tag {Subgroups.Count + 1}"));
        // Both can-execute checks depend on Subgroups.Count, which the commands do not observe
        // themselves.
        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void RemoveLastRow()
    {
        if (Subgroups.Count > 0)
        {
            Subgroups.RemoveAt(Subgroups.Count - 1);
        }

        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void ImportSubgroups()
    {
        if (string.IsNullOrWhiteSpace(ImportText))
        {
            System.Windows.MessageBox.Show(
                "Bitte zuerst Zeilen im Format \"Label;Geprüft;Fehler\" (oder mit Leerzeichen statt Semikolon) "
                + "in das Textfeld einfügen (ein Eintrag pro Zeile).",
                "Keine Werte",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // CRLF is replaced first, then any remaining CR, so Windows, Unix and lone-CR line breaks
        // all split alike. Lines that are empty after trimming are dropped.
        var lines = ImportText
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        var parsed = new List<AttributeCapabilitySubgroupRow>();
        var bad = new List<string>();

        foreach (var line in lines)
        {
            if (TryParseSubgroupLine(line, out var row))
            {
                parsed.Add(row!);
            }
            else
            {
                bad.Add(line);
            }
        }

        // When nothing parses, the existing table is left untouched.
        if (parsed.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Es konnten keine gültigen Zeilen erkannt werden. Erwartet wird pro Zeile ein Label gefolgt von zwei Zahlen (Geprüft, Fehler) - "
                + "getrennt durch Semikolon, Tab oder auch einfach Leerzeichen, z.B. \"Tag 1;100;5\" oder \"Tag 1 100 5\".",
                "Import fehlgeschlagen",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (bad.Count > 0)
        {
            // At most five rejected lines are shown. With seven bad lines, the first five appear
            // joined by " | " followed by " | ...".
            var preview = string.Join(" | ", bad.Take(5)) + (bad.Count > 5 ? " | ..." : "");
            var confirm = System.Windows.MessageBox.Show(
                $"{bad.Count} Zeile(n) konnten nicht erkannt werden und werden übersprungen:\n{preview}\n\n"
                + $"Trotzdem die {parsed.Count} erkannten Zeilen übernehmen (ersetzt die aktuelle Tabelle)?",
                "Einige Zeilen nicht erkannt",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;
        }

        // A confirmed import replaces the whole table instead of appending to it.
        Subgroups.Clear();
        foreach (var row in parsed)
            Subgroups.Add(row);

        // Clearing the text keeps the same paste from being imported a second time.
        ImportText = "";
        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();

        System.Windows.MessageBox.Show(
            $"{parsed.Count} Subgruppen übernommen.",
            "Import erfolgreich",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Tries two layouts. The first splits on tab or semicolon and needs exactly three fields, so
    /// labels may contain spaces: "Tag 1;100;5" gives label "Tag 1", 100 inspected, 5 defects. If
    /// that fails, it falls back to whitespace. Neither path checks ranges, so negative numbers or
    /// more defects than inspected parts are taken over as written.
    /// </summary>
    private static bool TryParseSubgroupLine(string line, out AttributeCapabilitySubgroupRow? row)
    {
        var semi = line.Split(new[] { '\t', ';' }, StringSplitOptions.TrimEntries);
        if (semi.Length == 3
            && int.TryParse(semi[1], out var inspected)
            && int.TryParse(semi[2], out var defects))
        {
            row = new AttributeCapabilitySubgroupRow(semi[0], inspected, defects);
            return true;
        }

        // A null separator array splits on any whitespace. The last two tokens are the counts and
        // everything before them is the label. "Tag 1 100 5" gives ["Tag","1","100","5"] and label
        // "Tag 1". A line of only two numbers fails because it has fewer than three tokens.
        var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3
            && int.TryParse(parts[^2], out var inspected2)
            && int.TryParse(parts[^1], out var defects2))
        {
            var label = string.Join(' ', parts[..^2]);
            row = new AttributeCapabilitySubgroupRow(label, inspected2, defects2);
            return true;
        }

        row = null;
        return false;
    }

    /// <summary>
    /// Picks the sample set matching the current method, and each loader then sets
    /// SelectedMethodIndex to match. ResultText and the stored result are not touched here.
    /// </summary>
    private void LoadExampleData()
    {
        if (SelectedMethodIndex == 2)
            LoadPoissonExampleData();
        else
            LoadBinomialExampleData();

        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void LoadBinomialExampleData()
    {
        // Neutral-abstrakte Musterdaten - bewusst kein spezieller realer Prozess, damit das Werkzeug nicht nach
        // einer bestimmten Prozessart oder -methode aussieht.
        Maschine = "Mustermaschine";
        Bauteil = "Musterbauteil";
        Merkmal = "Mustermerkmal";
        Teilenummer = "MUSTER-0001";
        Datum = DateTime.Today;
        Abteilung = "Musterabteilung";
        Ersteller = "Musterprüfer";
        // Goes through the setter, so the status is refreshed if a justification was present.
        AbweichungMassnahme = "";
        SelectedMethodIndex = 1;
        RequiredIndex = 1.33;

        Subgroups.Clear();
        // Two batches, 176 inspected in total with 13 defective.
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Charge 1", 100, 5));
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Charge 2", 76, 8));
    }

    private void LoadPoissonExampleData()
    {
        // Neutral-abstrakte Musterdaten (z.B. Oberflaechenmerkmal, Anzahl Fehler je gefertigter Einheit) - bewusst kein spezieller
        // realer Prozess.
        Maschine = "Mustermaschine";
        Bauteil = "Musterbauteil";
        Merkmal = "Mustermerkmal (Anzahl je Bauteil gezählt)";
        Teilenummer = "MUSTER-0002";
        Datum = DateTime.Today;
        Abteilung = "Musterabteilung";
        Ersteller = "Musterprüfer";
        AbweichungMassnahme = "";
        SelectedMethodIndex = 2;
        RequiredIndex = 1.33;

        Subgroups.Clear();
        // Two shifts, 95 units in total with 12 counted defects.
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Schicht 1", 50, 7));
        Subgroups.Add(new AttributeCapabilitySubgroupRow("Schicht 2", 45, 5));
    }

    private void Calculate()
    {
        if (Subgroups.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Bitte mindestens eine Subgruppe (z.B. einen Prüfzeitraum) erfassen.",
                "Keine Daten",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var method = SelectedMethodIndex == 2
            ? AttributeCapabilityMethod.Poisson
            : AttributeCapabilityMethod.Binomial;

        // Builds fresh core objects into an array, so the calculation works on a snapshot of the
        // grid as it is now.
        var input = new AttributeCapabilityInput
        {
            Method = method,
            Subgroups = Subgroups.Select(s => new AttributeCapabilitySubgroup
            {
                Label = s.Label,
                InspectedCount = s.InspectedCount,
                DefectCount = s.DefectCount
            }).ToArray(),
            RequiredIndex = RequiredIndex
        };

        // If anything in this block throws, only a message box appears. ResultText and _lastResult
        // keep their earlier values.
        try
        {
            var result = AttributeCapabilityCalculator.Calculate(input);

            var methodLabel = method == AttributeCapabilityMethod.Binomial
                ? "Binomial (jedes Teil einmal bewertet)"
                : "Poisson (Fehler pro Einheit)";

            // The "%" format multiplies by 100, so a DefectRate of 0.05 prints as "5.0000%".
            var lines = new List<string>
            {
                $"Methode:               {methodLabel}",
                $"Geprüft gesamt:       {result.TotalInspected}",
                $"Fehler gesamt:         {result.TotalDefects}",
                $"Fehlerrate:            {result.DefectRate:0.0000%}   ({result.Ppm:0} PPM)",
                "",
            };

            // Zero-defect and all-defective are exclusive branches. Each explains that the sigma
            // level comes from a 95% confidence bound instead of the point estimate.
            if (result.IsZeroDefectEstimate)
            {
                lines.Add("Hinweis: 0 Fehler beobachtet - Sigma-Level basiert auf der");
                lines.Add("95%-Konfidenz-Obergrenze der Fehlerrate (nicht auf dem");
                lines.Add("rechnerisch undefinierten Punktschätzer).");
                if (result.ZeroDefectUpperBoundPpm is { } upperBoundPpm)
                    lines.Add($"Konkret: einseitige 95%-Konfidenzobergrenze der Fehlerrate = {upperBoundPpm:0.00} PPM.");

                // The sample-size hint appears only when the result is not capable and the
                // calculator supplied a non-null size.
                if (!result.IsCapable && result.RequiredSampleSizeForZeroDefectClaim is int requiredSampleSize)
                {
                    lines.Add("");
                    lines.Add($"Hinweis: Für eine Anforderung von {RequiredIndex:0.00} wären selbst bei 0");
                    lines.Add($"Fehlern mindestens {requiredSampleSize:N0} geprüfte Teile nötig (95%-Konfidenz) -");
                    lines.Add($"bei {result.TotalInspected:N0} geprüften Teilen ist NICHT FAEHIG trotz 0");
                    lines.Add($"Fehlern daher statistisch korrekt, keine zu geringe Qualität.");
                }
                lines.Add("");
            }
            else if (result.IsAllDefectiveEstimate)
            {
                lines.Add("Hinweis: 100% Fehleranteil beobachtet - Sigma-Level basiert");
                lines.Add("auf der 95%-Konfidenz-Untergrenze der Fehlerrate.");
                lines.Add("");
            }

            lines.Add($"Sigma-Level (Z-Bench): {result.ZBench:0.000}");
            lines.Add($"Cpk-Aequivalent:       {result.CpkEquivalent:0.000}");
            lines.Add("");

            if (result.IsSmallSampleWarning)
            {
                lines.Add("Hinweis: Die Aussagekraft ist aufgrund der kleinen Stichprobe eingeschränkt.");
                lines.Add("");
            }

            // The chart uses the same subgroup array as the capability calculation. Binomial is
            // shown as a p-chart and Poisson as a u-chart.
            if (Subgroups.Count >= AttributeControlChartAnalysis.MinimumSubgroupCount)
            {
                var chart = AttributeControlChartAnalysis.Calculate(input.Subgroups, method);
                _lastControlChart = chart;
                var chartLabel = method == AttributeCapabilityMethod.Binomial ? "p-Chart" : "u-Chart";
                lines.Add($"Stabilität ({chartLabel}, {chart.Points.Count} Subgruppen):");
                lines.Add($"  Mittellinie: {chart.CenterLine:0.0000}");
                lines.Add("  " + AttributeControlChartLabels.StatusText(chart.StatusCategory));
                // Only three violations are listed. With five, the text shows three and then "...
                // und 2 weitere".
                foreach (var violation in chart.Violations.Take(3))
                    lines.Add("  - " + AttributeControlChartLabels.FormatViolation(violation));
                if (chart.Violations.Count > 3)
                    lines.Add($"  - ... und {chart.Violations.Count - 3} weitere (siehe PDF-Report)");
                lines.Add("");

                if (!chart.IsStable)
                {
                    lines.Add("ACHTUNG: Der Prozess ist NICHT stabil - die Bewertung unten zeigt");
                    lines.Add("deshalb NICHT STABIL statt FAEHIG/NICHT FAEHIG (AIAG-Reihenfolge: erst");
                    lines.Add("Stabilität, dann Fähigkeit). Ursache prüfen, ggf. Sonderursache");
                    lines.Add("beseitigen und neu erfassen.");
                    lines.Add("");
                }
            }
            else
            {
                // Reset so that a chart from an earlier, larger data set cannot mark this result
                // as unstable.
                _lastControlChart = null;
                lines.Add($"Stabilitätsprüfung (Regelkarte): benötigt mindestens 2 Subgruppen (aktuell {Subgroups.Count}).");
                lines.Add("");
            }

            // _lastResult must be assigned before UpdateStatusDisplay, which returns early while
            // it is null. The PDF command is re-queried after that.
            ResultText = string.Join("\n", lines);
            _lastResult = result;
            UpdateStatusDisplay();
            SavePdfCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Fehler bei der Berechnung:\n" + ex.Message,
                "Fehler",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Does nothing before the first calculation. A missing chart counts as stable, and instability
    /// overrides the capability verdict. For example, a capable but unstable result gives IsCapable
    /// false, shows the deviation field and reports "NICHT STABIL". A stable, incapable result
    /// reports "NICHT FAEHIG". Either one gets the "BEDINGT FREIGEGEBEN" prefix once
    /// IsConditionalRelease holds.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        if (_lastResult is null)
            return;

        var isStable = _lastControlChart is null || _lastControlChart.IsStable;

        // AIAG-Reihenfolge: erst Stabilität, erst dann Fähigkeit. Ein instabiler Prozess wird - unabhängig vom
        // rechnerischen Fähigkeitsindex - als eigener Status gemeldet.
        IsCapable = _lastResult.IsCapable && isStable;
        ShowDeviationField = !_lastResult.IsCapable || !isStable;

        var statusLabel = !isStable
            ? $"NICHT STABIL - FAEHIGKEIT NICHT BELASTBAR (Cpk-Aequivalent={_lastResult.CpkEquivalent:0.000}, Anforderung {_lastResult.RequiredIndex:0.00})"
            : _lastResult.IsCapable
                ? $"FAEHIG (Anforderung {_lastResult.RequiredIndex:0.00} erreicht)"
                : $"NICHT FAEHIG (Anforderung {_lastResult.RequiredIndex:0.00} nicht erreicht)";
        StatusText = ShowDeviationField && IsConditionalRelease
            ? "BEDINGT FREIGEGEBEN - " + statusLabel + ", siehe Begründung"
            : statusLabel;
        // IsConditionalRelease is computed, so it is announced here after every status rebuild.
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    private void SavePdf()
    {
        if (_lastResult is null)
        {
            System.Windows.MessageBox.Show(
                "Bitte zuerst berechnen, bevor der Report gespeichert wird.",
                "Kein Ergebnis vorhanden",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The default name starts with the current date as yyyyMMdd.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyyMMdd}_AttributiveFaehigkeit_Report.pdf",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            Title = "Report als PDF speichern"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The report is built from this view model and the stored result, so it shows the last
            // calculated verdict even if the grid changed since.
            var reportNumber = ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            var document = AttributeCapabilityReportDocument.Build(this, _lastResult, reportNumber, branding);
            document.GeneratePdf(dialog.FileName);

            try
            {
                // Shell execute opens the file in the default PDF viewer. A failure there is
                // reported only as information, because the file has already been written.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception openEx)
            {
                System.Windows.MessageBox.Show(
                    $"PDF wurde gespeichert, konnte aber nicht automatisch geöffnet werden:\n{dialog.FileName}\n\n({openEx.Message})",
                    "Report gespeichert",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Fehler beim Erzeugen der PDF:\n" + ex.Message,
                "Fehler",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }
}
