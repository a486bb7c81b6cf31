/*
 * Drives a crossed gage R&R study screen and a search over archived reports. The study view model
 * keeps header fields, the study parameters and a measurement table. The table is filled by
 * generating an empty plan ordered part, then operator, then repetition, by pasting values that
 * are assigned by position, or by loading a sample set. Calculate checks the table, builds a
 * GageRRInput, stores the GageRRResult in _lastResult and formats it. That stored result drives
 * the status text, the justification field and whether a PDF report can be saved. The archive view
 * model reruns a repository search on every change of the search text and lists each hit with its
 * own open command.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

using MsaTool.App.Common;
using MsaTool.App.Reports;
using MsaTool.Core.GageRR;
using QuestPDF.Fluent;

namespace MsaTool.App.ViewModels;

/// <summary>
/// ViewModel fuer das Modul "Gage R&R (benutzerdefiniert)".
/// Ablauf: Studienparameter eingeben (Anzahl Teile, Pruefer, Wiederholungen),
/// "Messplan erzeugen" legt automatisch eine leere, korrekt vorgeordnete Tabelle
/// an; Messwerte einfach in der Reihenfolge Teil -> Pruefer -> Wiederholung
/// eintippen, dann "Berechnen" (als Alternative: Werte aus Excel einfuegen).
/// </summary>
public sealed class Msa2ViewModel : ObservableObject
{
    private const string ProductFolderName = "QM-Toolbox";

    // ------- Dokumentenkopf -------
    private string _empbNummer = "";
    public string EmpbNummer { get => _empbNummer; set => SetField(ref _empbNummer, value); }

    private string _bauteil = "";
    public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }

    private string _teilenummer = "";
    public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }

    private string _merkmal = "";
    public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }

    private string _pruefmittel = "";
    public string Pruefmittel { get => _pruefmittel; set => SetField(ref _pruefmittel, value); }

    private string _pruefmittelNummer = "";
    public string PruefmittelNummer { get => _pruefmittelNummer; set => SetField(ref _pruefmittelNummer, value); }

    private string _kalibrierzertifikat = "";
    public string Kalibrierzertifikat { get => _kalibrierzertifikat; set => SetField(ref _kalibrierzertifikat, value); }

    private DateTime? _kalibrierGueltigBis;
    public DateTime? KalibrierGueltigBis { get => _kalibrierGueltigBis; set => SetField(ref _kalibrierGueltigBis, value); }

    private double? _aufloesung;
    public double? Aufloesung { get => _aufloesung; set => SetField(ref _aufloesung, value); }

    private DateTime _datum = DateTime.Today;
    public DateTime Datum { get => _datum; set => SetField(ref _datum, value); }

    private string _abteilung = "";
    public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }

    private string _ersteller = "";
    public string Ersteller { get => _ersteller; set => SetField(ref _ersteller, value); }

    // ------- Studienparameter -------
    private int _partCount = 10;
    public int PartCount { get => _partCount; set => SetField(ref _partCount, value); }

    private int _operatorCount = 2;
    public int OperatorCount { get => _operatorCount; set => SetField(ref _operatorCount, value); }

    private int _repetitionCount = 2;
    public int RepetitionCount { get => _repetitionCount; set => SetField(ref _repetitionCount, value); }

    private double? _nominal;
    public double? Nominal { get => _nominal; set => SetField(ref _nominal, value); }

    private double? _usl;
    public double? Usl { get => _usl; set => SetField(ref _usl, value); }

    private double? _lsl;
    public double? Lsl { get => _lsl; set => SetField(ref _lsl, value); }

    /// <summary>
    /// Yields 0 unless both limits are set and USL is greater than LSL. With the sample limits
    /// 28.46 and 28.26 it gives 0.20. A value of 0 is passed on to the calculator, and Calculate
    /// then leaves out the percent-of-tolerance line.
    /// </summary>
    public double Toleranz => (Usl.HasValue && Lsl.HasValue && Usl.Value > Lsl.Value) ? Usl.Value - Lsl.Value : 0;

    private string _abweichungMassnahme = "";
    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        // The setter refreshes the status because IsConditionalRelease depends on a non-blank
        // justification.
        set { if (SetField(ref _abweichungMassnahme, value)) UpdateStatusDisplay(); }
    }

    /// <summary>
    /// Messplan-Tabelle mit allen Zeilen (Teil, Pruefer, Wiederholung).
    /// </summary>
    public ObservableCollection<GageRRMeasurementRow> Measurements { get; } = new();

    private string _importText = "";
    public string ImportText { get => _importText; set => SetField(ref _importText, value); }

    private string _resultText = "Noch keine Berechnung durchgeführt.";
    public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

    private bool _isFaehig;
    public bool IsFaehig { get => _isFaehig; set => SetField(ref _isFaehig, value); }

    private bool _showDeviationField;
    public bool ShowDeviationField
    {
        get => _showDeviationField;
        // The setter is private. The flag is set from the rating in UpdateStatusDisplay and is
        // cleared when a new plan is generated.
        private set => SetField(ref _showDeviationField, value);
    }

    private bool _isConditionallyReleased;
    public bool IsConditionallyReleased
    {
        get => _isConditionallyReleased;
        // The setter refreshes the status text, because the release flag is one of the inputs to
        // IsConditionalRelease.
        set { if (SetField(ref _isConditionallyReleased, value)) UpdateStatusDisplay(); }
    }

    /// <summary>
    /// True only if a result exists, it is rated ConditionallyCapable, the release flag is set
    /// and a non-blank justification is entered.
    /// </summary>
    public bool IsConditionalRelease =>
        _lastResult != null &&
        _lastResult.RatingCategory == GageRRRatingCategory.ConditionallyCapable &&
        IsConditionallyReleased &&
        !string.IsNullOrWhiteSpace(AbweichungMassnahme);

    public RelayCommand GenerateMeasurementPlanCommand { get; }
    public RelayCommand ImportValuesCommand { get; }
    public RelayCommand CalculateCommand { get; }
    public RelayCommand LoadExampleDataCommand { get; }
    public RelayCommand SavePdfCommand { get; }

    private bool _hasValidationErrors;
    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        // The setter re-evaluates the Calculate command, since validation errors are part of its
        // can-execute check.
        set { if (SetField(ref _hasValidationErrors, value)) CalculateCommand.RaiseCanExecuteChanged(); }
    }

    public Msa2ViewModel()
    {
        GenerateMeasurementPlanCommand = new RelayCommand(GenerateMeasurementPlan);
        ImportValuesCommand = new RelayCommand(ImportValues);
        // Calculate is enabled only when the table has exactly parts × operators × repetitions
        // rows and no validation error is flagged. Plan generation and example loading raise
        // CanExecuteChanged explicitly after they change the row count.
        CalculateCommand = new RelayCommand(Calculate, () =>
            Measurements.Count > 0 &&
            Measurements.Count == PartCount * OperatorCount * RepetitionCount &&
            !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        // Saving a report needs a stored calculation result.
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult != null);
    }

    /// <summary>
    /// Values more than five tolerance widths outside a limit are treated as implausible. With a
    /// width of 0.20 the band is 1.00, so values below 27.26 or above 29.46 are flagged.
    /// </summary>
    private const double AusreisserSchwellenfaktor = 5; // Mehrfache der Toleranzbreite

    /// <summary>
    /// Legt eine leere, korrekt vorgeordnete Messplan-Tabelle an (Teil -> Pruefer -> Wiederholung).
    /// Der Anwender muss dabei keine Reihenfolge denken, nur den Wert je Zeile eintragen.
    /// </summary>
    private void GenerateMeasurementPlan()
    {
        // Each of the three study parameters must be at least 2 before a plan is built.
        if (PartCount < 2 || OperatorCount < 2 || RepetitionCount < 2)
        {
            MessageBox.Show(
                "Teile, Prüfer und Wiederholungen müssen jeweils mindestens 2 sein.",
                "Ungültige Studienparameter", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Confirmation is asked only when rows already exist. Any answer other than Yes keeps the
        // current table untouched.
        if (Measurements.Count > 0 &&
            MessageBox.Show(
                "Soll ein neuer Messplan erzeugt werden?\nACHTUNG: Alle bisherigen Messwerte werden dabei gelöscht!",
                "Neuer Messplan",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        Measurements.Clear();
        // The old result is discarded together with its texts and flags. The computed release flag
        // and the PDF command are re-notified so the view drops them.
        _lastResult = null;
        ResultText = "Noch keine Berechnung durchgeführt.";
        StatusText = "";
        IsFaehig = false;
        ShowDeviationField = false;
        OnPropertyChanged(nameof(IsConditionalRelease));
        SavePdfCommand.RaiseCanExecuteChanged();
        // Rows are numbered from 1 in nesting order. For 10 parts, 2 operators and 2 repetitions
        // this gives 40 rows, and row 5 is part 2, operator 1, repetition 1.
        var laufendeNummer = 1;
        for (var t = 1; t <= PartCount; t++)
        {
            for (var p = 1; p <= OperatorCount; p++)
            {
                for (var w = 1; w <= RepetitionCount; w++)
                {
                    Measurements.Add(new GageRRMeasurementRow(laufendeNummer, t, p, w, null));
                    laufendeNummer++;
                }
            }
        }
        // The row count has changed, so Calculate must re-check its enable condition.
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void ImportValues()
    {
        // Pasted values are written into existing rows by position, so a plan must exist first.
        if (Measurements.Count == 0)
        {
            MessageBox.Show(
                "Bitte zuerst oben \"Messplan erzeugen\" klicken, dann die Messwerte einfügen.",
                "Kein Messplan vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(ImportText))
        {
            MessageBox.Show(
                "Bitte zuerst Messwerte in das Textfeld einfügen (ein Wert pro Zeile, in Reihenfolge Teil -> Prüfer -> Wiederholung wie in der Tabelle).",
                "Keine Werte", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Eine optionale Kopfzeile mit Spaltennamen (z.B. Excel-Export mit "Teil<TAB>P1<TAB>P2")
        // wird uebersprungen, sobald die erste Zeile einen Eintrag enthaelt, der keine Zahl ist.
        var rohZeilen = ImportText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // Lines are trimmed and blank lines are dropped, so empty trailing lines from a paste do
        // not count.
        var zeilen = rohZeilen.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Tab, semicolon and space all separate values. A multi-column paste is therefore read
        // line by line, left to right. Commas are not separators and stay inside a token.
        var trennzeichen = new[] { '\t', ';', ' ' };
        var startIndex = 0;
        if (zeilen.Count > 0)
        {
            var ersteZeileTokens = zeilen[0].Split(trennzeichen, StringSplitOptions.RemoveEmptyEntries);
            // If any token on the first line fails to parse, the whole first line is skipped,
            // including any numeric tokens on it.
            var enthaeltNichtZahl = ersteZeileTokens.Any(t => TryParseMesswert(t) == null);
            if (enthaeltNichtZahl)
            {
                startIndex = 1; // Kopfzeile ueberspringen
            }
        }

        var werte = new List<double>();
        var ungueltige = new List<string>();
        for (var i = startIndex; i < zeilen.Count; i++)
        {
            foreach (var token in zeilen[i].Split(trennzeichen, StringSplitOptions.RemoveEmptyEntries))
            {
                var wert = TryParseMesswert(token);
                if (wert != null) werte.Add(wert.Value);
                else ungueltige.Add(token.Trim());
            }
        }

        // Unparsable tokens after the header are collected. At most the first 10 are listed,
        // followed by an ellipsis, and the user can cancel the import.
        if (ungueltige.Count > 0)
        {
            var vorschau = string.Join(", ", ungueltige.Take(10)) + (ungueltige.Count > 10 ? ", ..." : "");
            if (MessageBox.Show(
                    $"{ungueltige.Count} Einträge konnten nicht als Zahl erkannt werden und werden übersprungen:\n{vorschau}\n\nTrotzdem fortfahren?",
                    "Einige Werte nicht erkannt", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The number of values must equal the row count exactly. On a mismatch no row is changed.
        if (werte.Count != Measurements.Count)
        {
            MessageBox.Show(
                $"Es wurden {werte.Count} Werte erkannt, der Messplan erwartet aber genau {Measurements.Count} Werte " +
                $"(Teile x Prüfer x Wiederholungen), in der Reihenfolge Teil -> Prüfer -> Wiederholung wie in der Tabelle. Bitte prüfen.",
                "Anzahl stimmt nicht", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The i-th value goes to the i-th row. This relies on Measurements still being in plan
        // order.
        for (var i = 0; i < werte.Count; i++)
        {
            Measurements[i].Value = werte[i];
        }

        // The paste box is cleared only after all values have been written.
        ImportText = "";
        MessageBox.Show(
            $"{werte.Count} Messwerte in den Messplan übernommen.",
            "Import erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Trims the token and delegates to the shared parser. Returns null when parsing fails, and
    /// callers use null to mean "not a number".
    /// </summary>
    internal static double? TryParseMesswert(string token) =>
        Shared.Validation.MeasurementValueParser.TryParse(token.Trim(), out var value)
            ? value
            : null;

    /// <summary>
    /// Musterdatensatz fuer einen Schnellstart/Selbsttest:
    /// 10 Bauteile, 2 Pruefer, 2 Wdh, OSG=28,46, USG=28,26.
    /// </summary>
    private void LoadExampleData()
    {
        EmpbNummer = "202607-201";
        Bauteil = "Musterbauteil";
        Teilenummer = "MUSTER-0001";
        Merkmal = "Mustermerkmal";
        Pruefmittel = "Musterprüfmittel";
        PruefmittelNummer = "MUSTER-PM-01";
        Kalibrierzertifikat = "MUSTER-KAL-01";
        KalibrierGueltigBis = new DateTime(2027, 5, 13);
        Aufloesung = 0.001;
        Datum = new DateTime(2026, 6, 5);
        Abteilung = "Musterabteilung";
        Ersteller = "Musterprüfer";
        Nominal = 28.36;
        Usl = 28.46;
        Lsl = 28.26;
        AbweichungMassnahme = "";
        IsConditionallyReleased = false;

        PartCount = 10;
        OperatorCount = 2;
        RepetitionCount = 2;

        Measurements.Clear();
        // Each row's running number is the current row count plus one, so the rows are numbered 1
        // to 40 in the order they are added.
        void Add(int teil, int pruefer, int wdh, double value) => Measurements.Add(new GageRRMeasurementRow(Measurements.Count + 1, teil, pruefer, wdh, value));
        Add(1, 1, 1, 28.381);
        Add(1, 1, 2, 28.381);
        Add(1, 2, 1, 28.392);
        Add(1, 2, 2, 28.374);
        Add(2, 1, 1, 28.339);
        Add(2, 1, 2, 28.349);
        Add(2, 2, 1, 28.350);
        Add(2, 2, 2, 28.361);
        Add(3, 1, 1, 28.385);
        Add(3, 1, 2, 28.381);
        Add(3, 2, 1, 28.409);
        Add(3, 2, 2, 28.396);
        Add(4, 1, 1, 28.437);
        Add(4, 1, 2, 28.425);
        Add(4, 2, 1, 28.437);
        Add(4, 2, 2, 28.442);
        Add(5, 1, 1, 28.339);
        Add(5, 1, 2, 28.351);
        Add(5, 2, 1, 28.348);
        Add(5, 2, 2, 28.351);
        Add(6, 1, 1, 28.343);
        Add(6, 1, 2, 28.363);
        Add(6, 2, 1, 28.353);
        Add(6, 2, 2, 28.345);
        Add(7, 1, 1, 28.446);
        Add(7, 1, 2, 28.429);
        Add(7, 2, 1, 28.446);
        Add(7, 2, 2, 28.428);
        Add(8, 1, 1, 28.388);
        Add(8, 1, 2, 28.400);
        Add(8, 2, 1, 28.409);
        Add(8, 2, 2, 28.405);
        Add(9, 1, 1, 28.336);
        Add(9, 1, 2, 28.334);
        Add(9, 2, 1, 28.330);
        Add(9, 2, 2, 28.336);
        Add(10, 1, 1, 28.383);
        Add(10, 1, 2, 28.396);
        Add(10, 2, 1, 28.395);
        Add(10, 2, 2, 28.378);

        // The row count now matches 10 × 2 × 2, so the enable state of Calculate is refreshed.
        CalculateCommand.RaiseCanExecuteChanged();
    }

    private void Calculate()
    {
        // The row count is checked again here, so a stale enable state or changed parameters
        // cannot reach the calculator with a table of the wrong size.
        var erwartet = PartCount * OperatorCount * RepetitionCount;
        if (Measurements.Count != erwartet)
        {
            MessageBox.Show(
                $"Es werden genau {erwartet} Messwerte erwartet (Teile x Prüfer x Wiederholungen). " +
                "Bitte zuerst \"Messplan erzeugen\" und vollständig ausfüllen.",
                "Messplan unvollständig", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Every row needs a value. Partly filled plans are rejected before any calculation.
        if (Measurements.Any(m => !m.Value.HasValue))
        {
            MessageBox.Show("Bitte alle Messwertfelder ausfüllen, bevor berechnet wird.",
                "Unvollständige Messwerte", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The plausibility check runs only when both limits are set and USL is greater than LSL.
        // Otherwise no band can be formed and it is skipped.
        if (Usl is { } modelUsl && Lsl is { } modelLsl && modelUsl > modelLsl)
        {
            var ausreisser = Measurements
                .Where(m => m.Value is { } wert && IstUnplausibel(wert, modelUsl, modelLsl))
                .Select(m => m.Value!.Value)
                .ToList();
            if (ausreisser.Count > 0)
            {
                // Flagged values are listed with four decimals in German number format.
                var vorschau = string.Join(", ", ausreisser.Select(w => w.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))));
                if (MessageBox.Show(
                        $"Folgende(r) Messwert(e) liegen weit außerhalb der Toleranz (USG {modelLsl:0.0000} / OSG {modelUsl:0.0000}):\n{vorschau}\n\n" +
                        "Das wirkt wie ein Tipp- oder Ablesefehler. Trotzdem berechnen?",
                        "Unplausible Messwerte", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
        }

        // Each row is mapped one-to-one into the core input. Tolerance may be 0, and Alpha is
        // fixed at 0.05.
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
            // Any exception from the calculator is shown in a message box. In that case ResultText
            // and _lastResult keep their previous contents.
            var result = GageRRCalculator.Calculate(input);

            // The percent format multiplies by 100, so a fraction of 0.123 is shown as 12.3%. The
            // last line states whether the part × operator interaction was pooled and gives its
            // p-value.
            ResultText =
                $"EV (Wiederholpräzision):    {result.StdDevEquipment:0.00000} mm   {result.PercentStudyVarEquipment:0.0%} StudyVar\n" +
                $"AV (Vergleichspräzision):   {result.StdDevAppraiser:0.00000} mm   {result.PercentStudyVarAppraiser:0.0%} StudyVar\n" +
                $"GRR (Gesamt-Messsystem):     {result.StdDevGrr:0.00000} mm   {result.PercentStudyVarGrr:0.0%} StudyVar\n" +
                $"PV (Teile-Streuung):         {result.StdDevPart:0.00000} mm   {result.PercentStudyVarPart:0.0%} StudyVar\n\n" +
                $"ndc (unterscheidbare Kategorien): {result.NumberOfDistinctCategories}\n" +
                $"Interaktion Teil x Prüfer: {(result.InteractionPooled ? "nicht signifikant (gepoolt)" : "signifikant (nicht gepoolt)")} (p={result.PValueInteraction:0.0000})";

            // The percent-of-tolerance line appears only when a usable tolerance exists.
            if (Toleranz > 0)
            {
                ResultText += $"\n\nGRR % Toleranz: {result.PercentToleranceGrr:0.0%}";
            }

            // The result must be stored before UpdateStatusDisplay runs, because that method
            // returns early while no result exists.
            _lastResult = result;
            UpdateStatusDisplay();

            SavePdfCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Fehler bei der Berechnung:\n" + ex.Message,
                "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Does nothing until a result exists. It sets IsFaehig from the rating and prefixes the status
    /// text with a conditional-release marker when IsConditionalRelease holds. It also shows the
    /// justification field for any rating other than Capable.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        if (_lastResult is null) return;
        IsFaehig = _lastResult.RatingCategory == GageRRRatingCategory.Capable;
        StatusText = IsConditionalRelease
            ? $"BEDINGT FREIGEGEBEN - {Common.Msa2Labels.RatingText(_lastResult.RatingCategory)} {Common.Msa2Labels.RatingBasisText(_lastResult.RatingBasis)}, siehe Begründung"
            : Common.Msa2Labels.RatingText(_lastResult.RatingCategory) + " " + Common.Msa2Labels.RatingBasisText(_lastResult.RatingBasis);
        // Any rating other than Capable shows the justification field.
        ShowDeviationField = !IsFaehig;
        // IsConditionalRelease is computed, so the view is told about it explicitly after its
        // inputs may have changed.
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    /// <summary>
    /// Returns true when the value lies farther than five tolerance widths below LSL or above USL.
    /// Values within that band pass even when they are out of tolerance.
    /// </summary>
    private bool IstUnplausibel(double wert, double usl, double lsl)
    {
        var grenze = (usl - lsl) * AusreisserSchwellenfaktor;
        return wert < lsl - grenze || wert > usl + grenze;
    }

    private void SavePdf()
    {
        if (_lastResult is null)
        {
            MessageBox.Show("Bitte zuerst berechnen, bevor der Report gespeichert wird.",
                "Kein Ergebnis vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested file name combines the current date and the part number. The start folder
        // comes from the archive folder helper.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyyMMdd}_GageRR_MSA2_{Teilenummer}_Report.pdf",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            Title = "Report als PDF speichern",
            InitialDirectory = Administration.MsaArchivOrdnerHelper.AktuellerOrdnerOderLeer(ProductFolderName)
        };
        // Cancelling the dialog ends the method without drawing a report number.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var reportNummer = ReportNumberProvider.GetNext();
            var branding = Administration.CompanyBrandingProvider.GetCurrent(ProductFolderName);
            // The report is built from this view model's fields together with the stored result,
            // the report number and the branding.
            var document = Msa2ReportDocument.Build(this, _lastResult, reportNummer, branding);
            document.GeneratePdf(dialog.FileName);
            // Opening the saved file is guarded on its own, so a failure to open still reports the
            // saved path instead of a generation error.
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

    /// <summary>
    /// Holds the last successful calculation result. It gates SavePdf and IsConditionalRelease, and
    /// it is cleared when a new plan is generated.
    /// </summary>
    private GageRRResult? _lastResult;
}

/// <summary>
/// One search hit for the archive list, carrying a command that opens that hit's file.
/// </summary>
public sealed class MsaArchivTrefferEintrag
{
    public required string Dateiname { get; init; }
    public required string Dateipfad { get; init; }
    public required DateTime GeaendertAm { get; init; }
    /// <summary>
    /// Shows the modification time as day.month.year with hours and minutes.
    /// </summary>
    public string GeaendertAmText => GeaendertAm.ToString("dd.MM.yyyy HH:mm");
    public required RelayCommand OeffnenCommand { get; init; }
}

/// <summary>
/// Lists archived report files that match a search text.
/// </summary>
public sealed class MsaArchivSucheViewModel : ObservableObject
{
    /// <summary>
    /// The repository is null when no archive folder is configured, and every search then reports
    /// that case.
    /// </summary>
    private readonly Core.Administration.MsaArchivRepository? _repository;
    private readonly string _archivOrdner;

    private string _suchtext = "";
    public string Suchtext
    {
        get => _suchtext;
        // Each change of the search text reruns the search at once, with no delay.
        set { if (SetField(ref _suchtext, value)) AktualisiereTreffer(); }
    }

    public ObservableCollection<MsaArchivTrefferEintrag> Treffer { get; } = new();

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public bool IstKonfiguriert => _repository is not null;

    public MsaArchivSucheViewModel(string archivOrdner)
    {
        _archivOrdner = archivOrdner;
        // A repository is created only for a non-blank folder path.
        _repository = string.IsNullOrWhiteSpace(archivOrdner)
            ? null
            : Core.Administration.MsaArchivRepository.ForDirectory(archivOrdner);
        // Runs the first search with an empty search text, so the list or status is filled at
        // construction.
        AktualisiereTreffer();
    }

    private void AktualisiereTreffer()
    {
        // The list is cleared first, so the unconfigured and unreachable states show an empty
        // list.
        Treffer.Clear();

        if (_repository is null)
        {
            StatusText = "Kein MSA-Archivordner hinterlegt. Bitte im Administrator-Menü unter '1. Speicher-/Sicherungspfade' einen Ordner festlegen.";
            return;
        }
        // Reachability is checked on each search, so a folder that comes back later is picked up
        // by the next search.
        if (!_repository.IstErreichbar)
        {
            StatusText = "Archivordner aktuell nicht erreichbar: " + _archivOrdner;
            return;
        }

        var ergebnis = _repository.Suche(Suchtext);
        foreach (var treffer in ergebnis)
        {
            // Each hit's path is copied into its own local, so every open command is bound to its
            // own file.
            var dateipfad = treffer.Dateipfad;
            Treffer.Add(new MsaArchivTrefferEintrag
            {
                Dateiname = treffer.Dateiname,
                Dateipfad = dateipfad,
                GeaendertAm = treffer.GeaendertAm,
                OeffnenCommand = new RelayCommand(() => Oeffnen(dateipfad))
            });
        }

        // The status reads "Keine Treffer." for none, "1 Treffer." for one, and the count
        // otherwise.
        StatusText = ergebnis.Count switch
        {
            0 => "Keine Treffer.",
            1 => "1 Treffer.",
            _ => $"{ergebnis.Count} Treffer."
        };
    }

    /// <summary>
    /// Opens the file with the shell's associated program. A failure is reported in a warning box
    /// instead of being thrown.
    /// </summary>
    private static void Oeffnen(string dateipfad)
    {
        try
        {
            Process.Start(new ProcessStartInfo(dateipfad) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Die Datei konnte nicht geöffnet werden:\n{dateipfad}\n\n({ex.Message})",
                "Öffnen fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
