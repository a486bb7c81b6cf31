/*
 * Drives the gauge-capability screen. The user fills in header data and tolerances, then enters or
 * imports measurements into the row table, runs Calculate, and may save a PDF report. Calculate
 * validates the inputs, warns about far-out values, hands the numbers to GaugeCapabilityCalculator
 * and keeps the outcome in _lastResult. That field is the shared state: it enables the PDF
 * command, drives the status text and decides whether a conditional release applies. Setters for
 * the release flag and the justification text re-run the status update, so a release decision only
 * shows after a calculation. Command availability is re-queried whenever the table changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.Reports;
using MsaTool.App.Shared.Validation;
using MsaTool.Core.GaugeCapability;
using QuestPDF.Fluent;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Every user-facing problem is reported in a modal message box, and the method returns early
/// without changing state.
/// </summary>
public sealed class Msa1ViewModel : ObservableObject
{
    /// <summary>Produktordner für Berechtigungsgruppen, Firmendaten, MSA-Archiv
    /// und Report-Zähler.</summary>
    private const string ProductFolderName = "QM-Toolbox";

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
    /// The default matches one of the two standard values tested by
    /// IstAnforderungBenutzerdefiniert, so a new study does not count as user-defined.
    /// </summary>
    private double _requiredIndex = 1.33;
    private string _abweichungMassnahme = "";
    private string _importText = "";
    /// <summary>
    /// Shown until the first successful calculation overwrites it; a failed calculation leaves the
    /// previous text in place.
    /// </summary>
    private string _resultText = "Noch keine Berechnung durchgeführt.";
    private string _statusText = "";
    private bool _isCapable;
    private bool _showDeviationField;
    private bool _isConditionallyReleased;
    /// <summary>
    /// Null until a calculation succeeds. It stays in place through later edits to the table or
    /// tolerances until the next successful calculation replaces it. SavePdf, UpdateStatusDisplay
    /// and IsConditionalRelease all read it.
    /// </summary>
    private GaugeCapabilityResult? _lastResult;
    /// <summary>
    /// Set from outside through the public setter; while true, CalculateCommand is disabled.
    /// </summary>
    private bool _hasValidationErrors;

    /// <summary>Ausreißer-Schwelle für die Plausibilitätsprüfung vor der Berechnung:
    /// ein Wert mehr als diesen Faktor × Toleranzbreite außerhalb der Toleranz gilt
    /// als unplausibel (wirkt wie ein Tipp-/Ablesefehler).</summary>
    private const double AusreisserSchwellenfaktor = 5.0;

    public string Bauteil
    {
        get => _bauteil;
        set => SetField(ref _bauteil, value);
    }

    public string Merkmal
    {
        get => _merkmal;
        set => SetField(ref _merkmal, value);
    }

    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    public string Pruefmittel
    {
        get => _pruefmittel;
        set => SetField(ref _pruefmittel, value);
    }

    public string PruefmittelNummer
    {
        get => _pruefmittelNummer;
        set => SetField(ref _pruefmittelNummer, value);
    }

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

    public DateTime Datum
    {
        get => _datum;
        set => SetField(ref _datum, value);
    }

    public string Abteilung
    {
        get => _abteilung;
        set => SetField(ref _abteilung, value);
    }

    public string Pruefer
    {
        get => _pruefer;
        set => SetField(ref _pruefer, value);
    }

    public double? Usl
    {
        get => _usl;
        set => SetField(ref _usl, value);
    }

    public double? Lsl
    {
        get => _lsl;
        set => SetField(ref _lsl, value);
    }

    /// <summary>Sollwertvorgabe; wird vom Anwender eingegeben und nicht von der
    /// Software berechnet.</summary>
    public double? ReferenceValue
    {
        get => _referenceValue;
        set => SetField(ref _referenceValue, value);
    }

    /// <summary>Geforderter Fähigkeitsindex — Grenze für die bestanden/
    /// nicht-bestanden-Aussage (üblich 1,33, bei kritischen Merkmalen 1,67).
    /// Der Anwender setzt ihn gemäß seiner Merkmalsklassifizierung.</summary>
    public double RequiredIndex
    {
        get => _requiredIndex;
        set
        {
            if (SetField(ref _requiredIndex, value))
            {
                // IstAnforderungBenutzerdefiniert has no field of its own, so bindings only see it
                // change when it is re-announced here. For example, 1.5 yields true and 1.33
                // yields false; the 0.0001 margin absorbs floating-point noise from typed input.
                OnPropertyChanged(nameof(IstAnforderungBenutzerdefiniert));
            }
        }
    }

    /// <summary>Anzeige-/Druck-Hilfsgröße: true, wenn der aktuelle RequiredIndex
    /// weder 1,33 noch 1,67 ist.</summary>
    public bool IstAnforderungBenutzerdefiniert =>
        Math.Abs(RequiredIndex - 1.33) > 0.0001 && Math.Abs(RequiredIndex - 1.67) > 0.0001;

    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        set
        {
            // A conditional release needs non-blank justification text, so editing the text can
            // switch the status between the two failing variants.
            if (SetField(ref _abweichungMassnahme, value))
            {
                UpdateStatusDisplay();
            }
        }
    }

    /// <summary>
    /// Its CollectionChanged event is hooked in the constructor, so any add, remove or clear
    /// refreshes the row-dependent commands.
    /// </summary>
    public ObservableCollection<MeasurementRow> Measurements { get; } = new();

    public string ImportText
    {
        get => _importText;
        set => SetField(ref _importText, value);
    }

    /// <summary>Multiline-Ausgabe der Kennzahlen (Mittelwert, Standardabweichung,
    /// Cg, Cgk) für die Anzeige im Berechnungsbereich.</summary>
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

    public bool ShowDeviationField
    {
        get => _showDeviationField;
        // The setter is private; only UpdateStatusDisplay sets it, from the latest result.
        private set => SetField(ref _showDeviationField, value);
    }

    public bool IsConditionallyReleased
    {
        get => _isConditionallyReleased;
        set
        {
            // Ticking or unticking the release re-evaluates the status against the stored result
            // straight away.
            if (SetField(ref _isConditionallyReleased, value))
            {
                UpdateStatusDisplay();
            }
        }
    }

    /// <summary>
    /// True only when a result exists and failed, the release is ticked and the justification is
    /// not blank. A failed result with the box ticked but only spaces as text therefore still shows
    /// plain NICHT FAEHIG.
    /// </summary>
    public bool IsConditionalRelease =>
        _lastResult is { IsCapable: false } && IsConditionallyReleased &&
        !string.IsNullOrWhiteSpace(AbweichungMassnahme);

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
            if (SetField(ref _hasValidationErrors, value))
            {
                // The CanExecute of CalculateCommand reads this flag, so the button must be
                // re-queried whenever the flag changes.
                CalculateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public Msa1ViewModel()
    {
        AddRowCommand = new RelayCommand(AddRow);
        RemoveLastRowCommand = new RelayCommand(RemoveLastRow, () => Measurements.Count > 0);
        // Calculate checks the row count again itself, but it does not check HasValidationErrors.
        CalculateCommand = new RelayCommand(Calculate, () => Measurements.Count >= 2 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        // The PDF can only be saved once a calculation has stored a result.
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResult is not null);
        ImportMeasurementsCommand = new RelayCommand(ImportMeasurements);
        // Zeile hinzufuegen/entfernen und Beispieldaten aendern die Zeilenzahl ebenfalls: die davon
        // abhaengigen Befehle werden bei jeder Aenderung der Tabelle neu abgefragt.
        Measurements.CollectionChanged += (_, _) => { RemoveLastRowCommand.RaiseCanExecuteChanged(); CalculateCommand.RaiseCanExecuteChanged(); };

        // Five empty rows numbered 1 to 5 enable Calculate at once, but it stops at the empty-cell
        // check until every value is filled.
        for (var i = 1; i <= 5; i++)
        {
            Measurements.Add(new MeasurementRow(i));
        }
    }

    /// <summary>Fügt eine neue leere Zeile hinzu, fortlaufend zur letzten Nummer.</summary>
    private void AddRow()
    {
        // The next number follows the last row's Nr rather than Count. Rows can only be removed
        // from the end, so numbering stays contiguous: rows 1 to 5 give 6, and an empty table
        // gives 1.
        var nextNr = Measurements.Count == 0 ? 1 : Measurements[^1].Nr + 1;
        Measurements.Add(new MeasurementRow(nextNr));
    }

    /// <summary>Entfernt die letzte Zeile der Tabelle.</summary>
    private void RemoveLastRow()
    {
        // This guard covers direct calls; the command itself is already disabled at zero rows.
        if (Measurements.Count > 0)
        {
            Measurements.RemoveAt(Measurements.Count - 1);
        }
    }

    /// <summary>
    /// Lädt ein vollständiges Beispiel-Datenset mit Musterstammdaten und
    /// 50 Messwerten um den Sollwert 500 bei einer Toleranz von 499 bis 501.
    /// </summary>
    private void LoadExampleData()
    {
        // The example tolerance of 499 to 501 gives an outlier limit 10 beyond each bound, so no
        // example value triggers the plausibility prompt in Calculate.
        var values = new[]
        {
            499.997, 499.997, 499.998, 500.013, 499.998, 499.973, 500.006, 499.995, 499.996, 500.002,
            500.004, 500.021, 500.012, 500.002, 499.987, 499.982, 500.004, 500.024, 500.001, 499.998,
            500.010, 499.974, 499.994, 500.009, 500.016, 499.996, 500.007, 500.004, 500.014, 499.980,
            500.010, 499.973, 499.953, 499.989, 499.984, 500.016, 500.012, 499.978, 500.015, 499.982,
            499.998, 499.995, 500.002, 500.015, 500.011, 500.006, 500.012, 500.009, 499.989, 499.987
        };

        Bauteil = "Musterbauteil";
        Merkmal = "Mustermerkmal";
        Teilenummer = "MUSTER-0001";
        Pruefmittel = "Musterprüfmittel";
        PruefmittelNummer = "MUSTER-PM-01";
        Kalibrierzertifikat = "MUSTER-KAL-01";
        KalibrierGueltigBis = new DateTime(2027, 5, 31);
        Aufloesung = 0.001;
        Datum = new DateTime(2026, 5, 19);
        Abteilung = "Musterabteilung";
        Pruefer = "Musterprüfer";
        Usl = 501.0;
        Lsl = 499.0;
        ReferenceValue = 500.0;
        // These setters re-run UpdateStatusDisplay against any earlier result, clearing a
        // conditional release carried over from a previous study.
        RequiredIndex = 1.33;
        AbweichungMassnahme = "";
        IsConditionallyReleased = false;

        // Clearing and re-adding restarts numbering at 1; each Add raises CollectionChanged and
        // refreshes command availability.
        Measurements.Clear();
        for (var i = 0; i < values.Length; i++)
        {
            Measurements.Add(new MeasurementRow(i + 1, values[i]));
        }
    }

    /// <summary>
    /// Übernimmt Messwerte aus dem zuvor eingefügten Text (z. B. aus Excel):
    /// jeder durch Tab, Semikolon oder Leerzeichen getrennte Eintrag wird zu einem
    /// eigenen Messwert, fortlaufend nummeriert. Eine erste Zeile mit einem nicht
    /// als Zahl erkennbaren Eintrag (z. B. "Messwert" als Spaltenkopf) wird als
    /// Kopfzeile übersprungen. Jeder Eintrag wird durch
    /// <see cref="MeasurementValueParser"/> validiert — nicht erkannte Einträge werden
    /// nicht übernommen, sondern gemeldet.
    /// </summary>
    private void ImportMeasurements()
    {
        // If the text is empty or whitespace only, the method warns and leaves the table
        // untouched.
        if (string.IsNullOrWhiteSpace(ImportText))
        {
            System.Windows.MessageBox.Show(
                "Bitte zuerst Messwerte in das Textfeld einfügen (ein Wert pro Zeile).",
                "Keine Werte", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Windows CRLF and lone CR line ends are first turned into LF so every style splits alike;
        // trimmed blank lines are dropped.
        var lines = ImportText.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

        // Because space is a separator, a token containing a space is split into separate entries,
        // for example "1 000" becomes "1" and "000".
        char[] seps = ['\t', ';', ' '];

        // Eine erste Zeile mit einem nicht als Zahl erkennbaren Eintrag (z. B.
        // Spaltenkopf "Messwert") wird als Kopfzeile übersprungen.
        var startIndex = 0;
        // The whole first line is dropped if any one of its tokens fails to parse, for example
        // "Nr;Messwert". Entries on that line never reach the skipped list; a first line whose
        // tokens all parse is imported.
        if (lines.Count > 0 &&
            lines[0].Split(seps, StringSplitOptions.RemoveEmptyEntries).Any(t => ParseValue(t) is null))
        {
            startIndex = 1;
        }

        // Values are collected in reading order, line by line and left to right within a line,
        // which becomes the row order.
        var values = new List<double>();
        var skipped = new List<string>();
        for (var i = startIndex; i < lines.Count; i++)
        {
            foreach (var tok in lines[i].Split(seps, StringSplitOptions.RemoveEmptyEntries))
            {
                if (ParseValue(tok) is { } v)
                {
                    values.Add(v);
                }
                else
                {
                    // Unparsed tokens are collected only for the confirmation preview and are not
                    // imported.
                    skipped.Add(tok.Trim());
                }
            }
        }

        // If no token parsed, the current table is kept unchanged.
        if (values.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "Es konnten keine gültigen Zahlen erkannt werden.",
                "Import fehlgeschlagen", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (skipped.Count > 0)
        {
            // At most ten skipped entries are listed. For example, 12 skipped entries show the
            // first ten followed by ", ...".
            var preview = string.Join(", ", skipped.Take(10)) + (skipped.Count > 10 ? ", ..." : "");
            var confirm = System.Windows.MessageBox.Show(
                $"{skipped.Count} Einträge konnten nicht als Zahl erkannt werden und werden übersprungen:\n{preview}\n\n" +
                $"Trotzdem die {values.Count} erkannten Werte übernehmen (ersetzt die aktuelle Tabelle)?",
                "Einige Werte nicht erkannt",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            // Any answer other than Yes keeps the current table and leaves the import text as it
            // is.
            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The import replaces the table rather than appending, and numbering restarts at 1.
        Measurements.Clear();
        for (var i = 0; i < values.Count; i++)
        {
            Measurements.Add(new MeasurementRow(i + 1, values[i]));
        }
        // After clearing, a second click falls into the empty-text warning instead of importing
        // the same values again.
        ImportText = "";
        RemoveLastRowCommand.RaiseCanExecuteChanged();
        CalculateCommand.RaiseCanExecuteChanged();

        System.Windows.MessageBox.Show(
            $"{values.Count} Messwerte übernommen.",
            "Import erfolgreich", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Returns null for any token MeasurementValueParser rejects; the token is trimmed first, so
    /// surrounding whitespace does not cause a rejection.
    /// </summary>
    internal static double? ParseValue(string token) =>
        MeasurementValueParser.TryParse(token.Trim(), out var value) ? value : null;

    private void Calculate()
    {
        // This guard covers direct calls; the command's CanExecute applies the same minimum of two
        // rows.
        if (Measurements.Count < 2)
        {
            System.Windows.MessageBox.Show(
                "Bitte mindestens 2 Messwerte eingeben.",
                "Zu wenig Messwerte",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A single empty cell blocks the whole calculation; there is no partial computation over
        // the filled rows only.
        if (Measurements.Any(m => m.Value is null))
        {
            System.Windows.MessageBox.Show(
                "Bitte alle Messwertfelder ausfüllen, bevor berechnet wird.",
                "Unvollständige Messwerte",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // All four fields must be filled in before anything is computed.
        if (Aufloesung is null || Usl is null || Lsl is null || ReferenceValue is null)
        {
            System.Windows.MessageBox.Show(
                "Bitte Auflösung, OSG, USG und Sollwert ausfüllen, bevor berechnet wird.",
                "Unvollständige Toleranzangaben",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var usl = Usl.Value;
        var lsl = Lsl.Value;
        var referenceValue = ReferenceValue.Value;

        // Equal limits are rejected as well, so the tolerance width used below is always positive.
        if (usl <= lsl)
        {
            System.Windows.MessageBox.Show(
                "USG (Größtmaß) muss größer sein als LSL (Mindestmaß).",
                "Ungültige Toleranzgrenzen",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // For example, with USL 501 and LSL 499 the width is 2 and the limit is 10, so only values
        // below 489 or above 511 are listed.
        var unplausibleWerte = Measurements
            .Where(m => m.Value is not null && IstUnplausibel(m.Value.Value, usl, lsl))
            .Select(m => m.Value!.Value)
            .ToList();
        if (unplausibleWerte.Count > 0)
        {
            // German formatting uses a decimal comma, so 520.5 is listed as "520,5000".
            var liste = string.Join(", ", unplausibleWerte.Select(w => w.ToString("0.0000", CultureInfo.GetCultureInfo("de-DE"))));
            var confirm = System.Windows.MessageBox.Show(
                $"Folgende(r) Messwert(e) liegen weit außerhalb der Toleranz (USG {lsl:0.0000} / OSG {usl:0.0000}):\n{liste}\n\n" +
                "Das wirkt wie ein Tipp- oder Ablesefehler. Trotzdem berechnen?",
                "Unplausible Messwerte",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The empty-cell check above guarantees every value is set, which the null-forgiving
        // access here relies on.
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
            // If the calculator throws, the error is shown and _lastResult, ResultText and the
            // status all keep their previous values.
            var result = GaugeCapabilityCalculator.Calculate(input);
            ResultText =
                $"Mittelwert:            {result.Mean:0.0000}\n" +
                $"Standardabweichung:    {result.StdDev:0.00000}\n" +
                $"Stichprobengröße:    {result.SampleSize}\n" +
                $"\n" +
                $"Cg:   {result.Cg:0.000}\n" +
                $"Cgk:  {result.Cgk:0.000}\n" +
                $"\n" +
                $"Anforderung: {result.RequiredIndex:0.00}";

            // The result is stored before the status update and the PDF command refresh, because
            // both read _lastResult.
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

    private void UpdateStatusDisplay()
    {
        // Before the first calculation this does nothing, so release inputs edited earlier only
        // take effect once Calculate has run.
        if (_lastResult is null)
        {
            return;
        }

        // Priority of the status text: a capable result always wins; a failing result shows the
        // conditional-release text only if IsConditionalRelease holds, otherwise plain NICHT
        // FAEHIG.
        IsCapable = _lastResult.IsCapable;
        // Umlautfrei, mit geforderter Anforderung (wie im PDF-Report).
        StatusText = _lastResult.IsCapable
            ? $"FAEHIG (Anforderung {_lastResult.RequiredIndex:0.00} erreicht)"
            : IsConditionalRelease
                ? $"BEDINGT FREIGEGEBEN - NICHT FAEHIG (Anforderung {_lastResult.RequiredIndex:0.00} nicht erreicht), siehe Begründung"
                : $"NICHT FAEHIG (Anforderung {_lastResult.RequiredIndex:0.00} nicht erreicht)";

        // Die Abweichungserklärung ist nur bei Nichterfüllung sichtbar.
        ShowDeviationField = !_lastResult.IsCapable;
        // IsConditionalRelease is computed, so it is re-announced after each change to any of its
        // inputs.
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    private void SavePdf()
    {
        // This guard covers direct calls; the command is already disabled until a result exists.
        if (_lastResult is null)
        {
            System.Windows.MessageBox.Show(
                "Bitte zuerst berechnen, bevor der Report gespeichert wird.",
                "Kein Ergebnis vorhanden",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The name starts with today's date as yyyyMMdd and includes Teilenummer; an empty part
        // number leaves two adjacent underscores.
        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyyMMdd}_Pruefmittelfaehigkeit_MSA1_{Teilenummer}_Report.pdf",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            Title = "Report als PDF speichern",
            InitialDirectory = MsaArchivOrdnerHelper.AktuellerOrdnerOderLeer(ProductFolderName)
        };

        // If the user cancels, no report number is requested and no file is written.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var reportNumber = ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            // The report reads this view model's current header fields together with the stored
            // result, so edits made after calculating appear in the report.
            var document = Msa1ReportDocument.Build(this, _lastResult, reportNumber, branding);
            document.GeneratePdf(dialog.FileName);

            // The inner try keeps a viewer-launch failure separate: the file already exists, so it
            // is only reported as information, while the outer catch handles generation errors.
            try
            {
                // Automatisch im Standard-PDF-Viewer öffnen — nicht kritisch, falls
                // kein passendes Programm registriert ist.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                {
                    UseShellExecute = true
                });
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

    /// <summary>
    /// Plausibilitäts-/Ausreißerprüfung anhand der Toleranzgrenzen: ein Wert mehr als
    /// <see cref="AusreisserSchwellenfaktor"/> × (OSG − USG) außerhalb der Toleranz
    /// wird als Warnung gemeldet, nicht automatisch verworfen.
    /// </summary>
    private bool IstUnplausibel(double wert, double usl, double lsl)
    {
        // For example, USL 10.2 and LSL 9.8 give a width of 0.4 and a limit of 2.0 beyond each
        // bound.
        var toleranzbreite = usl - lsl;
        var grenze = toleranzbreite * AusreisserSchwellenfaktor;
        // The comparisons are strict, so a value exactly on lsl − grenze or usl + grenze is not
        // flagged; for the 499 to 501 tolerance, 489 passes.
        return wert < lsl - grenze || wert > usl + grenze;
    }
}
