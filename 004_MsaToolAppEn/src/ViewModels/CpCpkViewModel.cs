/*
 * Backs a screen for a single-characteristic capability study. It holds the header fields,
 * tolerance limits, method choice and an editable table of measurement rows. The rows come from
 * five empty defaults, example data, pasted import text or a setup-library record. Calculate
 * checks the inputs, builds a CapabilityInput, runs CapabilityCalculator.Calculate and turns the
 * result into ResultText. It keeps the result in _lastResult, which UpdateStatusDisplay,
 * IsConditionalRelease and SavePdf read. When a repository is supplied, a successful calculation
 * and every attachment change also save the record with an expected revision; a rejected or failed
 * save leaves a local backup through ConflictRecoveryStore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.App.Shared.Validation;
using MsaTool.App.En.Reports;
using MsaTool.Core.DataStorage;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SetupLibrary;
using Microsoft.Win32;
using QuestPDF.Fluent;
using CoreMessages = MsaTool.App.En.Common.CoreMessages;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Several setters use the bool returned by SetField as a change check, so dependent property
/// notifications and command re-queries fire only when the stored value really changed.
/// </summary>
public sealed class CpCpkViewModel : ObservableObject
{
    /// <summary>
    /// Used for the branding lookup in SavePdf and the local backup store in SichereEingaben. It is
    /// also the folder for the default requirement unless the constructor receives an override,
    /// which affects only that lookup.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox English";
    /// <summary>
    /// Multiplied by the tolerance width in IstUnplausibel; with the example limits USL 21.335 and
    /// LSL 21.175 the width is 0.16, so values below 20.375 or above 22.135 count as implausible.
    /// </summary>
    private const double AusreisserSchwellenfaktor = 5d;
    /// <summary>
    /// Null when the screen was not opened through the setup library; saving and attaching then
    /// stop with a message, or silently inside SaveToSetupLibrary.
    /// </summary>
    private readonly CpCpkSetupRepository? _setupRepository;
    /// <summary>
    /// Taken from a loaded record or set on the first successful save attempt, and then kept, so
    /// ErstelltAm stays fixed while GespeichertAm changes with each save.
    /// </summary>
    private DateTime? _erstelltAm;
    private string? _zeichnungDateipfad;
    private string? _zeichnungOriginalname;
    /// <summary>
    /// Revision returned by the repository on load or on the last successful save, paired with the
    /// trimmed part number it belongs to; ErwarteteRevision passes it on only while that part
    /// number is unchanged.
    /// </summary>
    private long _geladeneRevision;
    private string? _geladeneTeilenummer;
    /// <summary>
    /// Null until the first successful Calculate; SavePdfCommand, UpdateStatusDisplay and
    /// IsConditionalRelease depend on it.
    /// </summary>
    private CapabilityResult? _lastResult;

    public CpCpkViewModel(CpCpkSetupRepository? setupRepository = null, string? adminProductFolderNameOverride = null)
    {
        _setupRepository = setupRepository;
        // Each command wraps a private method; a null second argument leaves the command always
        // executable, while a lambda gives the condition that RaiseCanExecuteChanged re-queries.
        AddRowCommand = new RelayCommand(AddRow, null);
        RemoveLastRowCommand = new RelayCommand(RemoveLastRow, () => Measurements.Count > 0);
        // Calculate repeats the count check itself, and HasValidationErrors re-queries this
        // condition from its own setter.
        CalculateCommand = new RelayCommand(Calculate, () => Measurements.Count >= 2 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData, null);
        // Enabled only once a result exists; Calculate raises the re-query right after storing the
        // result.
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult != null);
        ImportMeasurementsCommand = new RelayCommand(ImportMeasurements, null);
        ZeichnungAuswaehlenCommand = new RelayCommand(ZeichnungAuswaehlen, null);
        SetupSpeichernCommand = new RelayCommand(SetupSpeichern, null);
        // The ZeichnungDateipfad setter re-queries this command whenever the path changes.
        OeffneZeichnungCommand = new RelayCommand(OeffneZeichnung, () => HatZeichnung);
        // MsaDoneAtEntry starts as null, so the question is shown until one of these two commands
        // sets it.
        SetMsaDoneCommand = new RelayCommand(() => MsaDoneAtEntry = true, null);
        SetMsaNotDoneCommand = new RelayCommand(() => MsaDoneAtEntry = false, null);
        DokumentHinzufuegenCommand = new RelayCommand(DokumentHinzufuegen, null);
        // AddRow, RemoveLastRow and the example data change the row count as well, so the count-based
        // commands are re-queried on every change of the table.
        Measurements.CollectionChanged += (_, _) => { RemoveLastRowCommand.RaiseCanExecuteChanged(); CalculateCommand.RaiseCanExecuteChanged(); };
        // Replaces the 1.33 field initializer, so the requirement shown at start comes from
        // administration; a record loaded later overrides it again.
        RequiredIndex = DefaultRequirementProvider.GetCurrentDefault(adminProductFolderNameOverride ?? ProductFolderName);

        // Starts with five empty rows numbered 1 to 5; Calculate refuses to run until every row
        // has a value.
        for (var i = 1; i <= 5; i++)
        {
            Measurements.Add(new MeasurementRow(i));
        }
    }

    private string _bauteil = "";
    public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
    private string _merkmal = "";
    public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
    private string _teilenummer = "";
    public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
    private string _zeichnungsrevision = "";
    public string Zeichnungsrevision { get => _zeichnungsrevision; set => SetField(ref _zeichnungsrevision, value); }

    public string? ZeichnungDateipfad
    {
        get => _zeichnungDateipfad;
        // ZeichnungDateiname and HatZeichnung are derived from the path, so both are notified with
        // it and the open-drawing command is re-queried. The private setter is used only by
        // LoadFromSetup and ZeichnungAuswaehlen.
        private set { if (SetField(ref _zeichnungDateipfad, value)) { OnPropertyChanged(nameof(ZeichnungDateiname)); OnPropertyChanged(nameof(HatZeichnung)); OeffneZeichnungCommand.RaiseCanExecuteChanged(); } }
    }

    public string? ZeichnungOriginalname
    {
        get => _zeichnungOriginalname;
        // Changing only the original name alters the displayed file name, so that property is
        // notified as well.
        private set { if (SetField(ref _zeichnungOriginalname, value)) OnPropertyChanged(nameof(ZeichnungDateiname)); }
    }

    /// <summary>
    /// With no path this returns the placeholder text; with a path it prefers the original name and
    /// otherwise uses the stored file's name. For example, a path ending in "a1.pdf" with no
    /// original name shows "a1.pdf".
    /// </summary>
    public string ZeichnungDateiname => ZeichnungDateipfad == null ? "No drawing attached." : (ZeichnungOriginalname ?? Path.GetFileName(ZeichnungDateipfad));
    public bool HatZeichnung => ZeichnungDateipfad != null;

    /// <summary>
    /// Each entry receives DokumentOeffnen and DokumentEntfernen as callbacks, so opening and
    /// removing go back through this view model.
    /// </summary>
    public ObservableCollection<CpCpkDokumentEintrag> Dokumente { get; } = [];
    private string _pruefmittel = "";
    public string Pruefmittel { get => _pruefmittel; set => SetField(ref _pruefmittel, value); }
    private string _maschine = "";
    public string Maschine { get => _maschine; set => SetField(ref _maschine, value); }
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
    private string _pruefer = "";
    public string Pruefer { get => _pruefer; set => SetField(ref _pruefer, value); }

    private double? _usl;
    public double? Usl { get => _usl; set => SetField(ref _usl, value); }
    private double? _lsl;
    public double? Lsl { get => _lsl; set => SetField(ref _lsl, value); }
    private double? _nominal;
    public double? Nominal { get => _nominal; set => SetField(ref _nominal, value); }

    // Default loaded from the product line's administration at startup.
    private double _requiredIndex = 1.33;

    /// <summary>
    /// The setter notifies IstAnforderungBenutzerdefiniert, which is derived from this value.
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
    /// True only when the value is more than 0.0001 away from both 1.33 and 1.67. For example, 1.5
    /// gives true and 1.33005 gives false.
    /// </summary>
    public bool IstAnforderungBenutzerdefiniert => Math.Abs(RequiredIndex - 1.33) > 0.0001
                                                   && Math.Abs(RequiredIndex - 1.67) > 0.0001;

    /// <summary>
    /// Holds a CapabilityMethod as an int; HeaderTitle and Calculate cast it back, and the setter
    /// notifies HeaderTitle.
    /// </summary>
    private int _selectedMethodIndex = (int)CapabilityMethod.ProcessCapability;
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
    /// An index that matches no listed method falls back to the Cp/Cpk title.
    /// </summary>
    public string HeaderTitle => (CapabilityMethod)SelectedMethodIndex switch
    {
        CapabilityMethod.MachineCapability => "Machine Capability (Cm/Cmk)",
        CapabilityMethod.ProcessPerformance => "Process Performance (Pp/Ppk)",
        CapabilityMethod.ProcessCapability => "Process Capability (Cp/Cpk)",
        _ => "Process Capability (Cp/Cpk)"
    };

    private string _abweichungMassnahme = "";
    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        // IsConditionalRelease requires a non-blank text here, so every change recomputes the
        // status line.
        set { if (SetField(ref _abweichungMassnahme, value)) UpdateStatusDisplay(); }
    }

    /// <summary>
    /// Passed to the calculator unchanged; the example data sets it to 1.
    /// </summary>
    private int _sampleGroupSize = 5;
    public int SampleGroupSize
    {
        get => _sampleGroupSize;
        set { if (SetField(ref _sampleGroupSize, value)) OnPropertyChanged(nameof(IsEinzelteileMode)); }
    }

    /// <summary>
    /// Any size of 1 or less, including 0 or negative values, counts as individual-value mode.
    /// </summary>
    public bool IsEinzelteileMode => SampleGroupSize <= 1;

    private bool _isChronological = true;
    /// <summary>
    /// Passed to the calculator; when the result reports that short-term values are unavailable,
    /// Calculate shows "n/a" for them.
    /// </summary>
    public bool IsChronological { get => _isChronological; set => SetField(ref _isChronological, value); }

    public ObservableCollection<MeasurementRow> Measurements { get; } = [];

    private string _importText = "";
    public string ImportText { get => _importText; set => SetField(ref _importText, value); }
    private string _resultText = "No calculation has been performed yet.";
    public string ResultText { get => _resultText; set => SetField(ref _resultText, value); }
    private string _statusText = "";
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    private bool _isCapable;
    public bool IsCapable { get => _isCapable; set => SetField(ref _isCapable, value); }

    private bool _showDeviationField;
    public bool ShowDeviationField
    {
        get => _showDeviationField;
        // Written only by UpdateStatusDisplay, from AllowsConditionalRelease of the last result.
        private set => SetField(ref _showDeviationField, value);
    }

    private bool _isConditionallyReleased;
    public bool IsConditionallyReleased
    {
        get => _isConditionallyReleased;
        // The status line depends on this flag through IsConditionalRelease, so it is recomputed
        // on change.
        set { if (SetField(ref _isConditionallyReleased, value)) UpdateStatusDisplay(); }
    }

    /// <summary>
    /// Computed on each read, not stored: it requires a result that allows conditional release, the
    /// flag set and a non-blank justification. UpdateStatusDisplay notifies it explicitly at its
    /// end.
    /// </summary>
    public bool IsConditionalRelease => _lastResult != null
                                        && _lastResult.AllowsConditionalRelease
                                        && IsConditionallyReleased
                                        && !string.IsNullOrWhiteSpace(AbweichungMassnahme);

    private bool? _msaDoneAtEntry;
    public bool? MsaDoneAtEntry
    {
        get => _msaDoneAtEntry;
        // Exactly one of the three Show properties is true for each of the values null, true and
        // false, so all three are notified together.
        set { if (SetField(ref _msaDoneAtEntry, value)) { OnPropertyChanged(nameof(ShowMsaPendingWarning)); OnPropertyChanged(nameof(ShowMsaDoneConfirmation)); OnPropertyChanged(nameof(ShowMsaQuestion)); } }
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
        // Set from outside this class; it re-queries CalculateCommand because its condition reads
        // this flag.
        set { if (SetField(ref _hasValidationErrors, value)) CalculateCommand.RaiseCanExecuteChanged(); }
    }

    private void AddRow()
    {
        // Continues from the last row's number rather than the count. For example, rows 1 to 30
        // give 31, and after removing row 5 of 1 to 5 the next row is 5 again.
        var nextNr = Measurements.Count == 0 ? 1 : Measurements[^1].Nr + 1;
        Measurements.Add(new MeasurementRow(nextNr));
    }

    private void RemoveLastRow()
    {
        // Guards the direct call as well, because the command condition is only checked by the
        // command.
        if (Measurements.Count > 0)
        {
            Measurements.RemoveAt(Measurements.Count - 1);
        }
    }

    /// <summary>
    /// Overwrites every header, tolerance and method field, sets individual mode (group size 1) and
    /// replaces the table with 30 values. Drawing and documents stay as they were. The part number
    /// changes as well, so a later save passes expected revision 0 unless the loaded part number
    /// was the same.
    /// </summary>
    private void LoadExampleData()
    {
        var exampleValues = new[]
        {
            21.255, 21.260, 21.250, 21.270, 21.240, 21.252, 21.258, 21.265, 21.245, 21.255,
            21.262, 21.248, 21.275, 21.235, 21.257, 21.253, 21.242, 21.268, 21.251, 21.259,
            21.261, 21.249, 21.247, 21.263, 21.254, 21.256, 21.246, 21.266, 21.244, 21.255
        };

        Bauteil = "Sample Part";
        Merkmal = "Sample Characteristic";
        Teilenummer = "SAMPLE-0001";
        Zeichnungsrevision = "Drw. SAMPLE-0001-Rev.A";
        Pruefmittel = "Sample Gauge";
        Maschine = "Sample Machine";
        PruefmittelNummer = "SAMPLE-EQ-01";
        Kalibrierzertifikat = "SAMPLE-CAL-01";
        KalibrierGueltigBis = new DateTime(2027, 3, 31);
        Aufloesung = 0.001;
        Datum = new DateTime(2026, 7, 2);
        Abteilung = "Sample Department";
        Pruefer = "Sample Examiner";
        Usl = 21.335;
        Lsl = 21.175;
        Nominal = 21.255;
        SelectedMethodIndex = (int)CapabilityMethod.ProcessCapability;
        SampleGroupSize = 1;
        RequiredIndex = 1.33;
        AbweichungMassnahme = "";
        IsConditionallyReleased = false;

        // Clearing and adding fire CollectionChanged, which re-queries the row-count commands.
        Measurements.Clear();
        for (var i = 0; i < exampleValues.Length; i++)
        {
            Measurements.Add(new MeasurementRow(i + 1, exampleValues[i]));
        }
    }

    /// <summary>
    /// Reads ImportText as numbers, split by tab, semicolon or space across lines, and replaces the
    /// whole table with them. It asks first if some tokens were not numbers.
    /// </summary>
    private void ImportMeasurements()
    {
        if (string.IsNullOrWhiteSpace(ImportText))
        {
            MessageBox.Show("Please paste measurement values into the text field first (one value per line).",
                "No Values", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Line endings are normalized before splitting, and lines are trimmed, with blank lines
        // dropped. For example, "12.5\r\n\r\n13.1" gives two lines.
        var lines = ImportText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        // A first line containing a non-numeric token is treated as a header and skipped.
        var separators = new[] { '\t', ';', ' ' };
        var startIndex = 0;
        // Only the first line is checked. If any one of its tokens fails to parse, the whole line
        // is dropped, including numeric tokens on it, and its tokens are not counted as skipped.
        // For example, "Value;Date" is removed.
        if (lines.Count > 0 && lines[0].Split(separators, StringSplitOptions.RemoveEmptyEntries).Any(t => !TryImportDecimal(t).HasValue))
        {
            startIndex = 1;
        }

        var values = new List<double>();
        var skippedTokens = new List<string>();
        // Starts after the header when one was found; numbers keep their text order, which becomes
        // the row order.
        for (var i = startIndex; i < lines.Count; i++)
        {
            var tokens = lines[i].Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                var value = TryImportDecimal(token);
                if (value != null)
                {
                    values.Add(value.Value);
                }
                else
                {
                    skippedTokens.Add(token.Trim());
                }
            }
        }

        // Nothing recognized leaves the table and the import text unchanged.
        if (values.Count == 0)
        {
            MessageBox.Show("No valid numbers could be recognized.", "Import Failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (skippedTokens.Count > 0)
        {
            // Shows at most ten skipped tokens. For example, 12 skipped tokens show the first ten
            // followed by ", ...".
            var preview = string.Join(", ", skippedTokens.Take(10)) + (skippedTokens.Count > 10 ? ", ..." : "");
            if (EnglishYesNoDialog.Show(
                    $"{skippedTokens.Count} entries could not be recognized as numbers and will be skipped:\n{preview}\n\n" +
                    $"Import the {values.Count} recognized values anyway (replaces the current table)?",
                    "Some Values Not Recognized",
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                // Declining keeps both the current table and the pasted text.
                return;
            }
        }

        // The table is replaced, not extended, and renumbered from 1.
        Measurements.Clear();
        for (var i = 0; i < values.Count; i++)
        {
            Measurements.Add(new MeasurementRow(i + 1, values[i]));
        }

        // The pasted text is cleared only after a successful import, so a failed or declined
        // import can be edited and retried.
        ImportText = "";
        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();
        MessageBox.Show($"{values.Count} measurement values imported.", "Import Successful",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Checks run in this order: row count, empty rows, required numbers, limit order and
    /// plausibility prompt. Any failed check returns before the calculator runs, so the previous
    /// result and status stay shown.
    /// </summary>
    private void Calculate()
    {
        if (Measurements.Count < 2)
        {
            MessageBox.Show("Please enter at least 2 measurement values.", "Too Few Measurement Values",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A single empty row blocks the calculation; this differs from saving, which drops empty
        // rows.
        if (Measurements.Any(m => m.Value == null))
        {
            MessageBox.Show("Please fill in all measurement value fields before calculating.", "Incomplete Measurement Values",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Aufloesung == null || Usl == null || Lsl == null || Nominal == null)
        {
            MessageBox.Show("Please fill in Resolution, USL, LSL, and Nominal before calculating.", "Incomplete Tolerance Data",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var usl = Usl.Value;
        var lsl = Lsl.Value;
        var nominal = Nominal.Value;

        // Equal limits are rejected too, because the tolerance width would be zero.
        if (usl <= lsl)
        {
            MessageBox.Show("USL must be greater than LSL.", "Invalid Tolerance Limits",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Plausibility warning: measurement values far outside the tolerance (e.g. '1,234' instead of '12,34') could
        // distort Cp/Cpk massively - confirm, do not block (a far-off value can also be a genuine out-of-control value).
        var implausible = Measurements
            .Where(m => m.Value is { } wert && IstUnplausibel(wert, usl, lsl))
            .Select(m => m.Value!.Value)
            .ToList();
        // With the example limits, a value of 2.1255 lies below 20.375 and is listed. The user may
        // continue, since the values are only flagged and not removed.
        if (implausible.Count > 0)
        {
            // The en-US format keeps the decimal point in the warning regardless of
            // the user's regional settings, with four decimals.
            var liste = string.Join(", ", implausible.Select(w => w.ToString("0.0000", CultureInfo.GetCultureInfo("en-US"))));
            // Any answer other than Yes returns without calculating.
            if (EnglishYesNoDialog.Show(
                    $"The following measurement value(s) are far outside the tolerance (LSL {lsl:0.0000} / USL {usl:0.0000}):\n{liste}\n\n" +
                    "This looks like a typing or reading error. Calculate anyway?",
                    "Implausible Measurement Values", MessageBoxImage.Warning, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Values are passed in table order; the order matters when IsChronological is set.
        var input = new CapabilityInput
        {
            Measurements = Measurements.Select(m => m.Value!.Value).ToArray(),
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
            // Any exception from the calculator is caught below, and _lastResult then keeps the
            // previous result.
            var result = CapabilityCalculator.Calculate(input);

            // When short-term values are unavailable, sigma, the short-term indices and the
            // short-term PPM show "n/a" instead of numbers.
            var sigmaDisplay = result.IsShortTermAvailable ? $"{result.StdDevShortTerm:0.00000}" : "n/a";
            var cpValue = result.IsShortTermAvailable ? $"{result.Cp:0.000}" : "n/a";
            var cpkValue = result.IsShortTermAvailable ? $"{result.Cpk:0.000}" : "n/a";
            // The note uses the result's own index labels, so it names whichever short-term pair
            // the chosen method reports.
            var notChronologicalNote = result.IsShortTermAvailable
                ? ""
                : "\n\nNote: measurement values not in chronological order (see Setup) - " + result.ShortTermIndexLabel + "/" +
                  result.ShortTermIndexKLabel + " and Sigma(Within) can therefore not be calculated " +
                  "(the moving-range method requires collection order). Pp/Ppk are unaffected.";
            var zeroVarianceWarning = result.HasZeroVarianceWarning
                ? "\n\nWARNING: result not plausible (zero variance) - all measurement values of the affected " +
                  "sample are identical. Most common cause: an incorrectly entered data set. " +
                  "Please check the measurement data."
                : "";
            // Adds a hint only when no sample value lay outside the limits.
            var ppmObservedNote = result.PpmObserved == 0
                ? " (0 in this sample - not a zero guarantee for the population, see PPM expected)"
                : "";
            var ppmExpectedWithinDisplay = result.IsShortTermAvailable
                ? $"{result.PpmExpectedWithin:0.0}"
                : "n/a";

            ResultText =
                $"Mean:                  {result.Mean:0.0000}\n" +
                $"Standard Deviation:    {sigmaDisplay}\n" +
                $"Sample Size:           {result.SampleSize}\n\n" +
                $"{result.ShortTermIndexLabel}:   {cpValue}\n" +
                $"{result.ShortTermIndexKLabel}:  {cpkValue}\n" +
                $"Pp:   {result.Pp:0.000}\n" +
                $"Ppk:  {result.Ppk:0.000}\n" +
                $"PPM Expected (Short-Term, from {result.ShortTermIndexLabel}/{result.ShortTermIndexKLabel}):  {ppmExpectedWithinDisplay}\n" +
                $"PPM Expected (Long-Term, from Pp/Ppk):  {result.PpmExpectedOverall:0.0}\n" +
                $"PPM Observed (from sample):             {result.PpmObserved:0.0}{ppmObservedNote}\n\n" +
                $"Anderson-Darling:  AD={result.Normality.AdValue:0.000}  " +
                $"p={CapabilityLabels.NormalityPValueText(result.Normality, 0.05)}\n" +
                $"Normality assumption:  {CapabilityLabels.NormalityStatusText(result.Normality.Status)}\n" +
                $"Stability (Control Chart):  {CapabilityLabels.ControlChartStatusText(result.Stability.IsStable)}" +
                notChronologicalNote + zeroVarianceWarning;

            // The result must be stored before UpdateStatusDisplay, which reads it. The save runs
            // last; without a repository or part number it does nothing, and its failures show
            // their own messages.
            _lastResult = result;
            UpdateStatusDisplay();
            SavePdfCommand.RaiseCanExecuteChanged();
            SaveToSetupLibrary();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error during calculation:\n" + CoreMessages.Describe(ex), "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the measurement data of a setup library entry (opened via 'Enter Part Number' on the start page).
    /// </summary>
    public void LoadFromSetup(CpCpkSetupRecord record)
    {
        // Rejects records without single-characteristic values before any field is changed, so a
        // failed load leaves the screen as it was.
        if (record.Measurements == null)
        {
            throw new ArgumentException("Record contains no single-characteristic measurement values (tool mode does not match).", nameof(record));
        }

        Bauteil = record.Bauteil;
        Merkmal = record.Merkmal;
        Teilenummer = record.Teilenummer;
        // Revision and trimmed part number are stored together so that ErwarteteRevision passes
        // this revision on the next save.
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
        // The record's requirement replaces the administration default set in the constructor.
        RequiredIndex = record.RequiredIndex;
        SelectedMethodIndex = record.SelectedMethodIndex;
        SampleGroupSize = record.SampleGroupSize;
        IsChronological = record.IsChronological;
        // These setters call UpdateStatusDisplay, which returns early while no result has been
        // calculated.
        AbweichungMassnahme = record.AbweichungMassnahme;
        IsConditionallyReleased = record.IsConditionallyReleased;
        ZeichnungDateipfad = record.ZeichnungDateipfad;
        ZeichnungOriginalname = record.ZeichnungOriginalname;
        // Rows are renumbered from 1 in stored order.
        Measurements.Clear();
        for (var i = 0; i < record.Measurements.Count; i++)
        {
            Measurements.Add(new MeasurementRow(i + 1, record.Measurements[i]));
        }

        // Entries are rebuilt with this view model's callbacks, since the stored records hold only
        // designation, path and original name.
        Dokumente.Clear();
        foreach (var dokument in record.Dokumente)
        {
            Dokumente.Add(new CpCpkDokumentEintrag(dokument.Bezeichnung, dokument.Dateipfad,
                DokumentOeffnen, DokumentEntfernen, dokument.Originalname));
        }

        // Restored so that a later save keeps the record's first creation time.
        _erstelltAm = record.ErstelltAm;
    }

    /// <summary>
    /// Explicit save: unlike SaveToSetupLibrary, which returns silently, it explains a missing
    /// repository or part number and confirms success.
    /// </summary>
    private void SetupSpeichern()
    {
        if (_setupRepository == null)
        {
            MessageBox.Show("Saving the setup is only possible via the setup library (open via 'Enter Part Number' on the start page).",
                "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (SaveToSetupLibrary())
        {
            MessageBox.Show($"Setup for part number '{Teilenummer}' has been saved.", "Saved",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The revision of the setup library entry as loaded/last saved. If the part number is changed after loading, no
    /// stale revision is passed along - such a record counts as new (protected against overwrites).
    /// </summary>
    private long ErwarteteRevision =>
        string.Equals(Teilenummer?.Trim(), _geladeneTeilenummer, StringComparison.Ordinal)
            ? _geladeneRevision
            : 0L;

    /// <summary>
    /// Persists the current UI state as a part record in the setup library. Does nothing if there is no repository
    /// (tool not started via a part number) or no part number.
    /// </summary>
    /// <returns>true if the state was saved, false if not (details have been shown in a message box).</returns>
    private bool SaveToSetupLibrary()
    {
        // Silent on purpose: Calculate and the attachment methods call this after every change and
        // must not show a message when no library is in use.
        if (_setupRepository == null || string.IsNullOrWhiteSpace(Teilenummer))
        {
            return false;
        }

        var now = DateTime.Now;
        // Set only if still empty, so the creation time survives repeated saves.
        _erstelltAm ??= now;
        // Only rows with a value are saved, so empty rows are lost and the table reloads
        // renumbered.
        var record = new CpCpkSetupRecord
        {
            Teilenummer = Teilenummer!,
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
            Measurements = Measurements.Where(m => m.Value.HasValue).Select(m => m.Value!.Value).ToArray(),
            ZeichnungDateipfad = ZeichnungDateipfad,
            ZeichnungOriginalname = ZeichnungOriginalname,
            Dokumente = Dokumente.Select(d => new CpCpkDokument
            {
                Bezeichnung = d.Bezeichnung,
                Dateipfad = d.Dateipfad,
                Originalname = d.Originalname
            }).ToArray(),
            ErstelltAm = _erstelltAm.Value,
            GespeichertAm = now
        };

        try
        {
            // The repository returns the new revision, stored with the trimmed part number so that
            // the next save expects it.
            _geladeneRevision = _setupRepository.Save(record, ErwarteteRevision);
            _geladeneTeilenummer = Teilenummer?.Trim();
            return true;
        }
        catch (DataConflictException e)
        {
            // On a revision conflict the record is backed up locally and the screen keeps all
            // entries. Revision and part number are not updated, so the next save meets the same
            // check.
            var sicherung = SichereEingaben("Setup library: data not current", record);
            MessageBox.Show("Your entries were NOT saved to the setup library:\n" + CoreMessages.Describe(e) +
                            "\n\nYour entries (and a result that was already calculated) remain on the screen. " +
                            "The data of the other workstation was not changed.\n\n" + sicherung +
                            $"\n\nTechnical details: key '{e.Schluessel}', expected revision {e.ErwarteteRevision}, " +
                            $"current revision {e.AktuelleRevision}.", "Data Not Current",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DataStorageException)
        {
            // Only these storage-related exceptions are handled here; any other exception
            // propagates to the caller.
            var sicherung = SichereEingaben("Setup library not reachable/writable: " + CoreMessages.Describe(e), record);
            MessageBox.Show("Your entries could not be saved to the setup library:\n" + CoreMessages.Describe(e) + "\n\n" +
                            sicherung, "Library Not Updated", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Reached only after a handled failure, whose message has already been shown.
        return false;
    }

    /// <summary>
    /// Secures the entries additionally in a local backup - measurement values as a separate text file.
    /// </summary>
    /// <returns>Note on the secured backup for display in a message box.</returns>
    private static string SichereEingaben(string grund, CpCpkSetupRecord record)
    {
        // Writes the whole record as JSON plus the measurement values as separate text. It always
        // uses the fixed ProductFolderName, even when the constructor received an override.
        var gesichert = ConflictRecoveryStore.ForProduct(ProductFolderName).TrySave(
            new ConflictRecoveryEntry
            {
                Art = "CpCpk",
                Schluessel = record.Teilenummer,
                Grund = grund,
                DatenJson = JsonSerializer.Serialize(record)
            },
            ConflictRecoveryStore.MesswerteText(record.Measurements ?? []));
        // A null path from TrySave means the backup failed; the returned text is added to the
        // caller's message box.
        return gesichert == null
            ? "An additional backup was not possible - please do not close the window."
            : "Additionally backed up locally:\n" + gesichert +
              "\nThe measurement values are next to it as a text file (.messwerte.txt) and can be pasted back into the import field.";
    }

    /// <summary>
    /// Recomputes IsCapable, ShowDeviationField and StatusText from the last result; before the
    /// first calculation it leaves them unchanged.
    /// </summary>
    private void UpdateStatusDisplay()
    {
        if (_lastResult == null)
        {
            return;
        }

        // A NaN index means the calculator could not compute the relevant index, so no capability
        // verdict is given and the deviation field is hidden.
        if (double.IsNaN(_lastResult.RelevantIndex))
        {
            // Relevant index not calculable because the measurement values are not in chronological order
            // - display 'not assessable' instead of a wrong capability statement.
            IsCapable = false;
            StatusText = "NOT ASSESSABLE - Cp/Cpk not available, because the measurement values are not in chronological order according to Setup.";
            ShowDeviationField = false;
            OnPropertyChanged(nameof(IsConditionalRelease));
            return;
        }

        var r = _lastResult;
        // Capable is shown only if the index meets the requirement and the process is stable,
        // normality is confirmed and the variance is not zero.
        IsCapable = r.IsCapable && r.IsStable && r.IsNormalityConfirmed && !r.HasZeroVarianceWarning;

        // The field for deviation/measure is shown whenever the result allows a conditional release.
        ShowDeviationField = r.AllowsConditionalRelease;

        // The first matching case wins: zero variance, then instability, then normality, then the
        // requirement. For example, a stable and normal result that misses the requirement gives
        // "NOT CAPABLE".
        var resultLine = r.HasZeroVarianceWarning
            ? $"RESULT NOT PLAUSIBLE (ZERO VARIANCE) - check measurement data ({r.ShortTermIndexKLabel}={r.RelevantIndex:0.000}, requirement {r.RequiredIndex:0.00})"
            : !r.IsStable
            ? $"UNSTABLE - CAPABILITY ASSESSMENT NOT RELIABLE ({r.ShortTermIndexKLabel}={r.RelevantIndex:0.000}, requirement {r.RequiredIndex:0.00})"
            : !r.IsNormalityConfirmed
            ? $"LIMITED ASSESSABILITY - normality assumption rejected or not testable ({r.ShortTermIndexKLabel}={r.RelevantIndex:0.000}, requirement {r.RequiredIndex:0.00})"
            : r.IsCapable
            ? $"CAPABLE (requirement {r.RequiredIndex:0.00} met)"
            : $"NOT CAPABLE (requirement {r.RequiredIndex:0.00} not met)";
        // The prefix needs AllowsConditionalRelease, the release flag and a non-blank
        // justification; otherwise only the result line is shown.
        StatusText = r.AllowsConditionalRelease && IsConditionalRelease
            ? "CONDITIONALLY RELEASED - " + resultLine + ", see justification"
            : resultLine;
        // Notified by hand because IsConditionalRelease is computed and depends on fields changed
        // above.
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    /// <summary>
    /// Copies a chosen file into the repository for this part number and saves the record pointing
    /// at it.
    /// </summary>
    private void ZeichnungAuswaehlen()
    {
        if (_setupRepository == null)
        {
            MessageBox.Show("Attaching drawings is only possible via the setup library (open via 'Enter Part Number' on the start page).",
                "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first before attaching a drawing.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Drawing",
            Filter = "Drawing (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The repository returns the stored path; the original file name is kept separately
            // for display.
            ZeichnungDateipfad = _setupRepository.SaveDrawing(CpCpkWerkzeugModus.Einzelmerkmal, Teilenummer!, dialog.FileName);
            ZeichnungOriginalname = Path.GetFileName(dialog.FileName);
            // Older drawings are removed only after the record with the new path was saved; if the
            // save fails they stay on disk.
            if (SaveToSetupLibrary())
            {
                _setupRepository.RemoveSupersededDrawings(CpCpkWerkzeugModus.Einzelmerkmal, Teilenummer!, ZeichnungDateipfad);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            MessageBox.Show("Drawing could not be attached:\n" + CoreMessages.Describe(ex), "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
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
            // Errors while opening do not change any state; they are only reported.
            DrawingViewer.OeffneZeichnung(ZeichnungDateipfad, ZeichnungOriginalname);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Drawing could not be opened:\n" + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DokumentHinzufuegen()
    {
        if (_setupRepository == null)
        {
            MessageBox.Show("Attaching documents is only possible via the setup library (open via 'Enter Part Number' on the start page).",
                "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Please enter a part number first before attaching a document.", "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Document",
            Filter = "Document (PDF, JPG, PNG)|*.pdf;*.jpg;*.jpeg;*.png"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The file name without its extension becomes the document's designation.
            var bezeichnung = Path.GetFileNameWithoutExtension(dialog.FileName);
            var dateipfad = _setupRepository.SaveDocument(CpCpkWerkzeugModus.Einzelmerkmal, Teilenummer!, bezeichnung, dialog.FileName);
            Dokumente.Add(new CpCpkDokumentEintrag(bezeichnung, dateipfad, DokumentOeffnen, DokumentEntfernen,
                Path.GetFileName(dialog.FileName)));
            // The entry is added to the list before saving, so it stays on screen even if the save
            // fails; the failure message comes from SaveToSetupLibrary.
            SaveToSetupLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            MessageBox.Show("Document could not be attached:\n" + CoreMessages.Describe(ex), "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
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
            MessageBox.Show("Document could not be opened:\n" + ex.Message, "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deletes the stored file and then removes the entry and saves the record.
    /// </summary>
    private void DokumentEntfernen(CpCpkDokumentEintrag eintrag)
    {
        try
        {
            // File.Delete does not throw for a file that no longer exists, so an entry whose file
            // is already gone is removed too.
            File.Delete(eintrag.Dateipfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Continue: remove anyway from the list.
        }

        // Runs even after a failed delete, so the list and the saved record no longer reference
        // the file.
        Dokumente.Remove(eintrag);
        SaveToSetupLibrary();
    }

    /// <summary>
    /// Writes the last result to a PDF chosen by the user and opens it with the shell.
    /// </summary>
    private void SavePdf()
    {
        if (_lastResult == null)
        {
            MessageBox.Show("Please calculate first before saving the report.", "No Result Available",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyy-MM-dd}_Process_Capability_Report.pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
            Title = "Save Report as PDF"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // A report number is obtained before the PDF is built, so a failure during generation
            // still uses up a number.
            var reportNumber = ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            // The report receives this view model together with the stored result, so header
            // fields are read as they are at export time, even if edited after the calculation.
            CpCpkReportDocument.Build(this, _lastResult, reportNumber, branding).GeneratePdf(dialog.FileName);
            // The PDF is already written at this point, so a failure to open it is shown as
            // information, not as an error.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dialog.FileName,
                    UseShellExecute = true
                });
            }
            catch (Exception openEx)
            {
                MessageBox.Show($"The PDF was saved but could not be opened automatically:\n{dialog.FileName}\n\n({openEx.Message})",
                    "Report Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error generating the PDF:\n" + CoreMessages.Describe(ex), "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// With USL 21.335 and LSL 21.175 the margin is 0.8: 20.375 and 22.135 pass, while 20.3 is
    /// implausible.
    /// </summary>
    private bool IstUnplausibel(double wert, double usl, double lsl)
    {
        var grenze = (usl - lsl) * AusreisserSchwellenfaktor; // 5x the tolerance width beyond the limits
        return wert < lsl - grenze || wert > usl + grenze;
    }

    /// <summary>
    /// Parses an import token with the shared measurement value parser; null if it is not a number.
    /// </summary>
    internal static double? TryImportDecimal(string token)
    {
        // The token is trimmed before parsing; any failure gives null, which callers count as a
        // non-number.
        if (!MeasurementValueParser.TryParse(token.Trim(), out var value))
        {
            return null;
        }

        return value;
    }
}
