/*
 * Runs a process capability evaluation for a multi-cavity tool. Pasted measurement columns are
 * parsed into one value list per cavity. Each list with enough values goes through the capability
 * calculator with shared tolerance and method settings, and the results are combined into one
 * overall status text. _cavityData holds the current lists: ImportMeasurements or LoadFromSetup
 * fill it, and Calculate and SaveToSetupLibrary read it. _lastResults holds the last successful
 * calculation and controls PDF export and conditional release. With a setup repository, drawings,
 * documents, calculations and explicit saves write the whole input as one record checked against
 * an expected revision; on conflict or storage failure the record also goes to a local recovery
 * store.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using MsaTool.App.Administration;
using MsaTool.App.Common;
using MsaTool.App.Reports;
using MsaTool.Core.DataStorage;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SetupLibrary;
using MsaTool.Core.Statistics;
using QuestPDF.Fluent;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Every bindable property goes through SetField, which reports whether the value changed.
/// Dependent notifications and command refreshes are raised only in that case.
/// </summary>
public sealed class CpCpkMultiViewModel : ObservableObject
{
    private string _bauteil = "";
    private string _merkmal = "";
    private string _teilenummer = "";
    private string _zeichnungsrevision = "";

    /// <summary>
    /// Path returned by the setup repository for its stored copy of the drawing, not the path the
    /// user picked.
    /// </summary>
    private string? _zeichnungDateipfad;
    /// <summary>
    /// File name the user originally picked. ZeichnungDateiname prefers it for display, and
    /// OeffneZeichnung passes it to the viewer.
    /// </summary>
    private string? _zeichnungOriginalname;

    /// <summary>
    /// Each entry carries the DokumentOeffnen and DokumentEntfernen callbacks, so a bound entry can
    /// open or remove itself through this view model.
    /// </summary>
    public ObservableCollection<CpCpkDokumentEintrag> Dokumente { get; } = new();
    private string _werkzeugNummer = "";
    private string _pruefmittel = "";
    private string _pruefmittelNummer = "";
    private string _kalibrierzertifikat = "";
    private DateTime? _kalibrierGueltigBis;
    private string _maschine = "";
    /// <summary>
    /// Calculate insists that this value is present, although CapabilityInput does not receive it.
    /// It travels only into the saved setup record.
    /// </summary>
    private double? _aufloesung;
    private DateTime _datum = DateTime.Today;
    private string _abteilung = "";
    private string _pruefer = "";
    private double? _usl;
    private double? _lsl;
    private double? _nominal;
    /// <summary>
    /// Initial value only; the constructor immediately replaces it with the administrative default.
    /// </summary>
    private double _requiredIndex = 1.33;
    private int _selectedMethodIndex = 3; // Default Cp/Cpk
    /// <summary>
    /// A value of 1 or less switches IsEinzelteileMode on; the value is passed unchanged as
    /// SampleGroupSize to every cavity's calculation.
    /// </summary>
    private int _sampleGroupSize = 5;
    private bool _isChronological = true;
    private string _abweichungMassnahme = "";
    private bool _isConditionallyReleased;
    private string _importText = "";
    private string _importSummary = "Noch keine Messwerte eingefügt.";
    /// <summary>
    /// One entry per cavity, with its name and its values in paste order. It is replaced as a whole
    /// by a successful import or a setup load. A failed import leaves the previous contents in
    /// place.
    /// </summary>
    private List<(string Name, List<double> Values)> _cavityData = new();
    /// <summary>
    /// Null means the MSA question has not been answered yet. Each state makes exactly one of
    /// ShowMsaQuestion, ShowMsaDoneConfirmation and ShowMsaPendingWarning true.
    /// </summary>
    private bool? _msaDoneAtEntry;
    public ObservableCollection<CavityResult> CavityResults { get; } = new();
    private string _overallStatusText = "";
    private bool _overallIsCapable;
    /// <summary>
    /// Replaced only when a calculation produces at least one cavity result. While it is empty,
    /// SavePdfCommand is disabled and UpdateStatusDisplay does nothing.
    /// </summary>
    private List<CavityResult> _lastResults = new();
    private bool _showDeviationField;
    private bool _hasValidationErrors;
    private readonly CpCpkSetupRepository? _setupRepository;
    /// <summary>
    /// Creation time kept across saves. It is taken from a loaded record, otherwise set at the
    /// first successful call of SaveToSetupLibrary, and never reset afterwards.
    /// </summary>
    private DateTime? _erstelltAm;
    private const string ProductFolderName = "QM-Toolbox";
    /// <summary>Revision, mit der diese Eingabe geladen oder zuletzt gespeichert wurde.</summary>
    private long _geladeneRevision;
    /// <summary>
    /// Trimmed part number that _geladeneRevision belongs to. ErwarteteRevision compares the
    /// current part number against it.
    /// </summary>
    private string? _geladeneTeilenummer;
    /// <summary>
    /// Example: with USG 46.2 and OSG 46.6 the spec width is 0.4 and the margin is 2.0. Values from
    /// 44.2 to 48.6 pass without a prompt.
    /// </summary>
    private const double AusreisserSchwellenfaktor = 5.0;


    /// <summary>
    /// The can-execute predicates read _cavityData, HasValidationErrors, _lastResults and
    /// HatZeichnung. Any code that changes these must call RaiseCanExecuteChanged on the matching
    /// command. The override folder name affects only the default requirement lookup; branding and
    /// recovery storage always use ProductFolderName.
    /// </summary>
    public CpCpkMultiViewModel(CpCpkSetupRepository? setupRepository = null, string? adminProductFolderNameOverride = null)
    {
        _setupRepository = setupRepository;
        ImportMeasurementsCommand = new RelayCommand(ImportMeasurements);
        CalculateCommand = new RelayCommand(Calculate, () => _cavityData.Count > 0 && !HasValidationErrors);
        LoadExampleDataCommand = new RelayCommand(LoadExampleData);
        SavePdfCommand = new RelayCommand(SavePdf, () => _lastResults.Count > 0);
        ZeichnungAuswaehlenCommand = new RelayCommand(ZeichnungAuswaehlen);
        SetupSpeichernCommand = new RelayCommand(SetupSpeichern);
        OeffneZeichnungCommand = new RelayCommand(OeffneZeichnung, () => HatZeichnung);
        DokumentHinzufuegenCommand = new RelayCommand(DokumentHinzufuegen);
        SetMsaDoneCommand = new RelayCommand(() => MsaDoneAtEntry = true);
        SetMsaNotDoneCommand = new RelayCommand(() => MsaDoneAtEntry = false);
        // Assigning through the property rather than the field also notifies
        // IstAnforderungBenutzerdefiniert.
        RequiredIndex = DefaultRequirementProvider.GetCurrentDefault(adminProductFolderNameOverride ?? ProductFolderName);
    }

    /// <summary>
    /// Copies the chosen file into the library, then saves the record. Older drawings for this part
    /// number are removed only after the save succeeds. If the save fails, the earlier files remain
    /// on disk while the view model already points to the new copy.
    /// </summary>
    private void ZeichnungAuswaehlen()
    {
        if (_setupRepository is null)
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

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The stored path replaces the current drawing immediately, before the record is
            // saved. This also enables OeffneZeichnungCommand through the property setter.
            ZeichnungDateipfad = _setupRepository.SaveDrawing(CpCpkWerkzeugModus.Mehrfachwerkzeug, Teilenummer, dialog.FileName);
            ZeichnungOriginalname = Path.GetFileName(dialog.FileName);
            if (SaveToSetupLibrary())
            {
                // The new path is passed along so the repository can tell which drawing to keep
                // for this part number and tool mode.
                _setupRepository.RemoveSupersededDrawings(CpCpkWerkzeugModus.Mehrfachwerkzeug, Teilenummer, ZeichnungDateipfad);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            MessageBox.Show($"Zeichnung konnte nicht hinterlegt werden:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The command is disabled while no drawing exists; the null check also covers direct calls.
    /// Any viewer exception is caught and shown.
    /// </summary>
    private void OeffneZeichnung()
    {
        if (ZeichnungDateipfad is null)
        {
            return;
        }

        try
        {
            DrawingViewer.OeffneZeichnung(ZeichnungDateipfad, ZeichnungOriginalname);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Zeichnung konnte nicht geöffnet werden:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the picked file name without its extension as the label. The entry is added to the list
    /// first and the record saved afterwards. If that save fails, the entry and the stored file
    /// remain and are written at the next successful save.
    /// </summary>
    private void DokumentHinzufuegen()
    {
        if (_setupRepository is null)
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
            var bezeichnung = Path.GetFileNameWithoutExtension(dialog.FileName);
            var dateipfad = _setupRepository.SaveDocument(
                CpCpkWerkzeugModus.Mehrfachwerkzeug, Teilenummer, bezeichnung, dialog.FileName);
            // The original file name is kept separately from the stored path, so the viewer can
            // present the document under the name the user chose.
            Dokumente.Add(new CpCpkDokumentEintrag(
                bezeichnung, dateipfad, DokumentOeffnen, DokumentEntfernen,
                Path.GetFileName(dialog.FileName)));
            SaveToSetupLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DataStorageException)
        {
            MessageBox.Show($"Dokument konnte nicht hinterlegt werden:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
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
            MessageBox.Show($"Dokument konnte nicht geöffnet werden:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deleting the stored file is best effort: IO and access errors are ignored. The entry still
    /// leaves the list and the record is saved without it. Other exception types propagate before
    /// the list changes.
    /// </summary>
    private void DokumentEntfernen(CpCpkDokumentEintrag eintrag)
    {
        try
        {
            File.Delete(eintrag.Dateipfad);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        Dokumente.Remove(eintrag);
        SaveToSetupLibrary();
    }

    /// <summary>
    /// The parser returns cavities plus warnings. The import is rejected only when no cavity exists
    /// or every cavity is empty. A cavity with zero values is therefore kept when another cavity
    /// has values; Calculate later skips it as too small.
    /// </summary>
    private void ImportMeasurements()
    {
        if (string.IsNullOrWhiteSpace(ImportText))
        {
            MessageBox.Show("Bitte zuerst die Messwerttabelle einfügen (z.B. aus Excel kopiert, eine Spalte je Kavität).",
                "Keine Werte", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = CavityDataParser.Parse(ImportText);
        if (result.Cavities.Count == 0 || result.Cavities.All(c => c.Values.Count == 0))
        {
            MessageBox.Show("Es konnten keine gültigen Messwerte erkannt werden.", "Import fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _cavityData = result.Cavities.Select(c => (c.Name, c.Values)).ToList();
        // Example summary: "2 Kavitäten erkannt: Nest 1 (40), Nest 2 (38)".
        var cavitySummary = string.Join(", ", _cavityData.Select(c => $"{c.Name} ({c.Values.Count})"));
        var summary = $"{_cavityData.Count} Kavitäten erkannt: {cavitySummary}";

        if (result.Warnings.Count > 0)
        {
            // Only the first ten warnings are listed, but the count shows the total. With 12
            // warnings the text reads "12 Hinweis(e):", then ten lines, then "...".
            var warningsText = string.Join("\n", result.Warnings.Take(10));
            summary += $"\n\n{result.Warnings.Count} Hinweis(e):\n{warningsText}{(result.Warnings.Count > 10 ? "\n..." : "")}";
        }

        ImportSummary = summary;
        // CalculateCommand's predicate depends on _cavityData.Count, so the button state must be
        // refreshed after replacing the data.
        CalculateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Checks run in a fixed order: data present, tolerance fields filled, OSG above USG, user
    /// confirmation for implausible values. Then each cavity is calculated, skipped cavities are
    /// reported, and finally results are published and saved. Any early return leaves the previous
    /// results and status untouched.
    /// </summary>
    private void Calculate()
    {
        if (_cavityData.Count == 0)
        {
            MessageBox.Show("Bitte zuerst Messwerte importieren.", "Keine Messwerte", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Aufloesung is null || Usl is null || Lsl is null || Nominal is null)
        {
            MessageBox.Show("Bitte Auflösung, OSG, USG und Nennmaß ausfüllen, bevor berechnet wird.", "Unvollständige Toleranzangaben", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var usl = Usl.Value;
        var lsl = Lsl.Value;
        var nominal = Nominal.Value;
        // Equal limits are rejected too. This guarantees a positive spec width, which
        // IstUnplausibel needs for a meaningful margin.
        if (usl <= lsl)
        {
            MessageBox.Show("OSG muss größer sein als USG.", "Ungültige Toleranzgrenzen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Values of all cavities are checked together, so the user answers a single prompt listing
        // every suspicious value.
        var unplausible = _cavityData.SelectMany(c => c.Values).Where(wert => IstUnplausibel(wert, usl, lsl)).ToList();
        if (unplausible.Count > 0)
        {
            // Formatted with a comma and four decimals, so a mistyped 4638 appears as "4638,0000".
            var werteText = string.Join(", ", unplausible.Select(w => w.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))));
            var antwort = MessageBox.Show(
                $"Folgende(r) Messwert(e) liegen weit außerhalb der Toleranz (USG {lsl:0.0000} / OSG {usl:0.0000}):\n{werteText}\n\n" +
                "Das wirkt wie ein Tipp- oder Ablesefehler. Trotzdem berechnen?",
                "Unplausible Messwerte",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (antwort != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var results = new List<CavityResult>();
        var zuWenigeWerte = new List<string>();
        // Cavities below AndersonDarlingTest.MinimumSampleSize are collected instead of
        // calculated. The later message names 5 as a fixed number in its text.
        foreach (var (name, values) in _cavityData)
        {
            if (values.Count < AndersonDarlingTest.MinimumSampleSize)
            {
                zuWenigeWerte.Add(name);
                continue;
            }

            // All cavities share the same limits, method, group size and requirement. Method is a
            // plain cast of SelectedMethodIndex, so the UI's index order must match the
            // CapabilityMethod values.
            var input = new CapabilityInput
            {
                Measurements = values,
                UpperSpecLimit = usl,
                LowerSpecLimit = lsl,
                Nominal = nominal,
                Method = (CapabilityMethod)SelectedMethodIndex,
                SampleGroupSize = SampleGroupSize,
                RequiredIndex = RequiredIndex,
                IsChronological = IsChronological
            };

            // The first cavity that throws aborts the whole run. Results of earlier cavities are
            // discarded, and CavityResults, _lastResults and the status stay as they were.
            try
            {
                var capability = CapabilityCalculator.Calculate(input);
                results.Add(new CavityResult { Name = name, Values = values, Capability = capability });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Fehler bei der Berechnung für {name}:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        // Shown even when other cavities were calculated, so the user sees that those cavities are
        // missing from the result.
        if (zuWenigeWerte.Count > 0)
        {
            MessageBox.Show(
                $"Folgende Kavitäten haben weniger als 5 Messwerte (Mindestanzahl für den Anderson-Darling-Test) und wurden übersprungen: {string.Join(", ", zuWenigeWerte)}",
                "Zu wenig Messwerte",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // When every cavity was skipped, the previously displayed results stay visible and nothing
        // is saved.
        if (results.Count == 0)
        {
            return;
        }

        // The bound collection is cleared and refilled in place, because the view binds to this
        // instance, which is never replaced.
        CavityResults.Clear();
        foreach (var r in results)
        {
            CavityResults.Add(r);
        }

        // _lastResults must be set before UpdateStatusDisplay reads it and before SavePdfCommand
        // re-evaluates. The final save silently returns false when no repository is present.
        _lastResults = results;
        UpdateStatusDisplay();
        SavePdfCommand.RaiseCanExecuteChanged();
        SaveToSetupLibrary();
    }

    /// <summary>
    /// Lädt einen abgelegten Setup-Datensatz (Werkzeug-Ebene) aus der Setup-Bibliothek.
    /// Identifikations- und Toleranzfelder, Zeichnung und Dokumente werden übernommen,
    /// die Messwerte je Kavität stehen anschließend für die Berechnung bereit.
    /// </summary>
    public void LoadFromSetup(CpCpkSetupRecord record)
    {
        // Checked before any field is touched, so a record for the other tool mode leaves the view
        // model unchanged.
        if (record.Cavities is null)
        {
            throw new ArgumentException("Datensatz enthält keine Mehrfachwerkzeug-Messwerte (Werkzeugmodus stimmt nicht).", nameof(record));
        }

        Bauteil = record.Bauteil;
        Merkmal = record.Merkmal;
        Teilenummer = record.Teilenummer;
        // Revision and trimmed part number are stored as a pair. ErwarteteRevision returns this
        // revision only while the part number still matches.
        _geladeneRevision = record.Revision;
        _geladeneTeilenummer = record.Teilenummer.Trim();
        Zeichnungsrevision = record.Zeichnungsrevision;
        // The record's tool number may be null; the view model always holds a string.
        WerkzeugNummer = record.WerkzeugNummer ?? "";
        Pruefmittel = record.Pruefmittel;
        PruefmittelNummer = record.PruefmittelNummer;
        Kalibrierzertifikat = record.Kalibrierzertifikat;
        KalibrierGueltigBis = record.KalibrierGueltigBis;
        Maschine = record.Maschine;
        Aufloesung = record.Aufloesung;
        Datum = record.Datum;
        Abteilung = record.Abteilung;
        Pruefer = record.Pruefer;
        Usl = record.Usl;
        Lsl = record.Lsl;
        Nominal = record.Nominal;
        RequiredIndex = record.RequiredIndex;
        SelectedMethodIndex = record.SelectedMethodIndex;
        SampleGroupSize = record.SampleGroupSize;
        IsChronological = record.IsChronological;
        // These two setters call UpdateStatusDisplay, which works on whatever _lastResults
        // currently holds.
        AbweichungMassnahme = record.AbweichungMassnahme;
        IsConditionallyReleased = record.IsConditionallyReleased;
        ZeichnungDateipfad = record.ZeichnungDateipfad;
        ZeichnungOriginalname = record.ZeichnungOriginalname;
        Dokumente.Clear();
        foreach (var dok in record.Dokumente)
        {
            Dokumente.Add(new CpCpkDokumentEintrag(dok.Bezeichnung, dok.Dateipfad, DokumentOeffnen, DokumentEntfernen, dok.Originalname));
        }

        // ToList gives each cavity a List<double>, the type _cavityData holds and that Calculate
        // passes on as measurements.
        _cavityData = record.Cavities.Select(c => (c.Name, Values: c.Werte.ToList())).ToList();
        var cavitySummary = string.Join(", ", _cavityData.Select(c => $"{c.Name} ({c.Values.Count})"));
        ImportSummary = $"{_cavityData.Count} Kavitäten aus der Setup-Bibliothek geladen: {cavitySummary}";
        CalculateCommand.RaiseCanExecuteChanged();
        // Kept from the record, so later saves write the original creation time instead of the
        // load time.
        _erstelltAm = record.ErstelltAm;
    }

    /// <summary>
    /// Explicit save. SaveToSetupLibrary shows its own messages for conflicts and storage errors,
    /// so only success is reported here.
    /// </summary>
    private void SetupSpeichern()
    {
        if (_setupRepository is null)
        {
            MessageBox.Show("Setup speichern ist nur über die Setup-Bibliothek möglich (Aufruf über 'Teilenummer eingeben' auf der Startseite).",
                "Nicht verfügbar", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(Teilenummer))
        {
            MessageBox.Show("Bitte zuerst eine Teilenummer eintragen.", "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (SaveToSetupLibrary())
        {
            MessageBox.Show($"Setup für Teilenummer '{Teilenummer}' wurde gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Erwartete Revision fuer das kollisionssichere Speichern: haelt der Nutzer den
    /// Datensatz aus der Bibliothek offen, wurde er genau so geladen.
    /// </summary>
    private long ErwarteteRevision =>
        string.Equals(Teilenummer?.Trim(), _geladeneTeilenummer, StringComparison.Ordinal) ? _geladeneRevision : 0;

    /// <summary>
    /// Returns false without a message when there is no repository or no part number. Otherwise it
    /// writes a complete snapshot of all inputs, measurements, drawing and documents. On success
    /// the returned revision and the trimmed part number become the new baseline for the next save.
    /// Conflicts and storage errors lead to a local backup and a message, then false. Other
    /// exceptions propagate.
    /// </summary>
    private bool SaveToSetupLibrary()
    {
        if (_setupRepository is null || string.IsNullOrWhiteSpace(Teilenummer))
        {
            return false;
        }

        var now = DateTime.Now;
        // The creation time is set only once; GespeichertAm gets the current time on every
        // attempt.
        _erstelltAm ??= now;

        var record = new CpCpkSetupRecord
        {
            Teilenummer = Teilenummer,
            Werkzeugmodus = CpCpkWerkzeugModus.Mehrfachwerkzeug,
            Bauteil = Bauteil,
            Merkmal = Merkmal,
            Zeichnungsrevision = Zeichnungsrevision,
            WerkzeugNummer = WerkzeugNummer,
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
            Cavities = _cavityData.Select(c => new CpCpkCavityMessdaten { Name = c.Name, Werte = c.Values }).ToArray(),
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
            // The revision returned by the repository becomes the expected revision for the next
            // save of this part number.
            _geladeneRevision = _setupRepository.Save(record, ErwarteteRevision);
            _geladeneTeilenummer = Teilenummer?.Trim();
            return true;
        }
        catch (DataConflictException cex)
        {
            // Nothing was written to the library. The full record, measurements included, is
            // backed up locally so the input survives closing the window.
            var gesichert = SichereEingaben("Setup-Bibliothek: Stand nicht aktuell", record);
            MessageBox.Show(
                "Ihre Eingaben wurden NICHT in der Setup-Bibliothek gespeichert:\n" +
                cex.Message + "\n\nIhre Eingaben (und ein bereits berechnetes Ergebnis) bleiben auf dem Bildschirm erhalten. Der Stand des anderen Arbeitsplatzes wurde nicht verändert.\n\n" +
                gesichert + $"\n\nTechnische Angabe: Schlüssel '{cex.Schluessel}', erwartete Revision {cex.ErwarteteRevision}, aktuelle Revision {cex.AktuelleRevision}.",
                "Stand nicht aktuell", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DataStorageException)
        {
            var gesichert = SichereEingaben("Setup-Bibliothek nicht erreichbar/beschreibbar: " + ex.Message, record);
            MessageBox.Show($"Ihre Eingaben konnten nicht in der Setup-Bibliothek gespeichert werden:\n{ex.Message}\n\n{gesichert}",
                "Bibliothek nicht aktualisiert", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return false;
    }

    /// <summary>Zusätzliche lokale Sicherung (Entwurf inkl. Messwerten) bei Konflikt oder Ausfall.</summary>
    private static string SichereEingaben(string grund, CpCpkSetupRecord record)
    {
        var gesichert = ConflictRecoveryStore.ForProduct(ProductFolderName).TrySave(
            new ConflictRecoveryEntry
            {
                Art = "CpCpkMehrfach",
                Schluessel = record.Teilenummer,
                Grund = grund,
                DatenJson = System.Text.Json.JsonSerializer.Serialize(record)
            },
            ConflictRecoveryStore.MesswerteTextMehrfach(
                (record.Cavities ?? Array.Empty<CpCpkCavityMessdaten>()).Select(c => (c.Name, (IReadOnlyList<double>)c.Werte.ToArray())).ToList()));

        return gesichert is not null
            ? $"Zusätzlich lokal gesichert:\n{gesichert}\nDie Messwerte stehen daneben als Textdatei (.messwerte.txt) und lassen sich im Importfeld wieder einfügen."
            : "Eine zusätzliche Sicherung war nicht möglich - bitte das Fenster nicht schließen.";
    }

    /// <summary>
    /// Runs after each calculation and whenever the justification or the release flag changes. A
    /// status is chosen by priority: all cavities without an index, then zero variance, then
    /// instability, then non-normal data, then all capable, then not all capable. Example: A is
    /// fine and B unstable, so OverallIsCapable is false, release becomes possible, and the core
    /// text reads "NICHT STABIL ... betroffen: B".
    /// </summary>
    private void UpdateStatusDisplay()
    {
        if (_lastResults.Count == 0)
        {
            return;
        }

        // Laut Setup nicht chronologisch: Cp/Cpk sind für keine Kavität verfügbar.
        if (_lastResults.All(r => double.IsNaN(r.Capability.RelevantIndex)))
        {
            OverallIsCapable = false;
            OverallStatusText = "NICHT BEWERTBAR - Cp/Cpk nicht verfügbar, da die Messwerte laut Setup nicht in chronologischer Reihenfolge vorliegen.";
            ShowDeviationField = false;
            OnPropertyChanged(nameof(IsConditionalRelease));
            return;
        }

        // OrderBy is stable, so when several cavities share the lowest or highest index, the
        // earliest one in list order is shown.
        var schwaechste = _lastResults.OrderBy(r => r.Capability.RelevantIndex).First();
        var staerkste = _lastResults.OrderByDescending(r => r.Capability.RelevantIndex).First();

        var nullstreu = _lastResults.Where(r => r.Capability.HasZeroVarianceWarning).ToList();
        var instabil = _lastResults.Where(r => !r.Capability.IsStable).ToList();
        var nichtNormalverteilt = _lastResults.Where(r => !r.Capability.IsNormalityConfirmed).ToList();
        var alleFaehig = _lastResults.All(r => r.Capability.IsCapable);

        // Builds a name with its index, such as "Nest 3 (Cpk=1.123)". The label switches to Cmk
        // for index 1, while the value always comes from the Cpk property.
        string ZeilenName(CavityResult r) => $"{r.Name} ({r.Capability.ShortTermIndexKLabel}={r.Capability.Cpk:0.000})";

        // Das Ergebnis gilt nur als bestätigt, wenn keine Kavität eine Streuung von 0 zeigt
        // und alle Kavitäten fähig, stabil und normalverteilt sind.
        OverallIsCapable = alleFaehig && nullstreu.Count == 0 && instabil.Count == 0 && nichtNormalverteilt.Count == 0;

        // Kein Auslöser für die bedingte Freigabe: Ergebnis nicht plausibel (Eingabe überprüfen).
        var kannBedingtFreigeben = nullstreu.Count == 0 && (instabil.Count > 0 || nichtNormalverteilt.Count > 0 || !alleFaehig);

        var statusKern = nullstreu.Count > 0
            ? "ERGEBNIS NICHT PLAUSIBEL (STREUUNG = 0) - Messdaten prüfen bei: " + string.Join(", ", nullstreu.Select(r => r.Name))
            : instabil.Count > 0
                ? "NICHT STABIL - FAEHIGKEIT NICHT BELASTBAR - betroffen: " + string.Join(", ", instabil.Select(r => r.Name))
                : nichtNormalverteilt.Count > 0
                    ? "EINGESCHRAENKT BEWERTBAR - Normalverteilung nicht bestätigt bei: " + string.Join(", ", nichtNormalverteilt.Select(r => r.Name))
                    : alleFaehig
                        ? $"ALLE {_lastResults.Count} KAVITAETEN FAEHIG (Anforderung {RequiredIndex:0.00} erreicht) - schwächste: {ZeilenName(schwaechste)}, stärkste: {ZeilenName(staerkste)}"
                        : $"NICHT ALLE KAVITAETEN FAEHIG - schwächste: {ZeilenName(schwaechste)}, Anforderung {RequiredIndex:0.00} nicht erreicht";

        // The prefix needs both this method's own trigger and IsConditionalRelease. The latter
        // also requires a result that allows conditional release, the manual flag and a non-blank
        // justification.
        OverallStatusText = kannBedingtFreigeben && IsConditionalRelease
            ? $"BEDINGT FREIGEGEBEN - {statusKern}, siehe Begründung"
            : statusKern;

        // The justification field appears whenever a conditional release is possible, even before
        // the user sets the flag.
        ShowDeviationField = kannBedingtFreigeben;

        // IsConditionalRelease is computed from _lastResults and other fields, so it must be
        // re-notified after every status update.
        OnPropertyChanged(nameof(IsConditionalRelease));
    }

    /// <summary>
    /// Fills every identification and tolerance field, then runs the normal import on generated
    /// text. It leaves IsChronological and the release flag alone and does not calculate. Because
    /// it sets a part number, a following calculation with a repository present saves the example
    /// under that number.
    /// </summary>
    private void LoadExampleData()
    {
        Bauteil = "Musterbauteil";
        Merkmal = "Mustermerkmal";
        Teilenummer = "MUSTER-0001";
        Zeichnungsrevision = "Zng. MUSTER-0001-Rev.A";
        WerkzeugNummer = "MUSTER-WKZ-01";
        Pruefmittel = "Musterprüfmittel";
        PruefmittelNummer = "MUSTER-PM-01";
        Kalibrierzertifikat = "MUSTER-KAL-01";
        KalibrierGueltigBis = new DateTime(2027, 5, 31);
        Maschine = "Mustermaschine";
        Aufloesung = 0.001;
        Datum = DateTime.Today;
        Abteilung = "Musterabteilung";
        Pruefer = "Musterprüfer";
        Usl = 46.6;
        Lsl = 46.2;
        Nominal = 46.4;
        SelectedMethodIndex = 3; // Cp/Cpk
        SampleGroupSize = 1; // Einzelteile (Nest-Daten sind je Nest bereits nacheinander)
        RequiredIndex = 1.33;
        AbweichungMassnahme = "";

        ImportText = BuildExampleNestData();
        ImportMeasurements();
    }

    /// <summary>
    /// Produces tab-separated text in the same shape as a paste: a header row with four nest names,
    /// then one row per measurement round. Each value gets three decimals with a comma, so 46.403
    /// becomes "46,403".
    /// </summary>
    private static string BuildExampleNestData()
    {
        var headers = new[] { "Nest 1", "Nest 2", "Nest 3", "Nest 4" };
        var data = new double[,]
        {
            { 46.403, 46.409, 46.381, 46.488 }, { 46.396, 46.418, 46.423, 46.439 }, { 46.432, 46.396, 46.380, 46.456 },
            { 46.438, 46.413, 46.394, 46.463 }, { 46.394, 46.415, 46.345, 46.448 }, { 46.403, 46.462, 46.297, 46.448 },
            { 46.479, 46.391, 46.334, 46.488 }, { 46.438, 46.381, 46.424, 46.462 }, { 46.388, 46.369, 46.446, 46.447 },
            { 46.397, 46.403, 46.397, 46.465 }, { 46.373, 46.424, 46.419, 46.451 }, { 46.393, 46.426, 46.422, 46.439 },
            { 46.415, 46.444, 46.370, 46.460 }, { 46.406, 46.431, 46.432, 46.464 }, { 46.430, 46.424, 46.408, 46.465 },
            { 46.436, 46.409, 46.408, 46.494 }, { 46.462, 46.442, 46.375, 46.439 }, { 46.401, 46.427, 46.448, 46.442 },
            { 46.439, 46.417, 46.413, 46.457 }, { 46.409, 46.322, 46.414, 46.458 }, { 46.408, 46.396, 46.430, 46.441 },
            { 46.399, 46.412, 46.435, 46.443 }, { 46.391, 46.440, 46.400, 46.431 }, { 46.371, 46.394, 46.343, 46.452 },
            { 46.420, 46.430, 46.414, 46.427 }, { 46.365, 46.405, 46.387, 46.474 }, { 46.361, 46.397, 46.435, 46.431 },
            { 46.382, 46.409, 46.394, 46.436 }, { 46.409, 46.371, 46.393, 46.411 }, { 46.425, 46.376, 46.410, 46.471 },
            { 46.406, 46.411, 46.399, 46.461 }, { 46.381, 46.412, 46.410, 46.471 }, { 46.420, 46.411, 46.373, 46.472 },
            { 46.397, 46.413, 46.355, 46.458 }, { 46.450, 46.407, 46.329, 46.474 }, { 46.396, 46.460, 46.342, 46.427 },
            { 46.400, 46.400, 46.428, 46.446 }, { 46.401, 46.410, 46.406, 46.420 }, { 46.431, 46.437, 46.437, 46.438 },
            { 46.386, 46.395, 46.357, 46.471 },
        };

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join("\t", headers));
        // Taking the bounds from the array lets rows be added or removed without touching the
        // loops.
        int rows = data.GetLength(0), cols = data.GetLength(1);
        for (int r = 0; r < rows; r++)
        {
            var cells = new string[cols];
            for (int c = 0; c < cols; c++)
            {
                cells[c] = data[r, c].ToString("0.000", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            }
            sb.AppendLine(string.Join("\t", cells));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The report number is drawn only after the user confirms a file name, so cancelling does not
    /// use up a number. A failure to open the finished file is reported separately as information,
    /// because the PDF already exists at that point.
    /// </summary>
    private void SavePdf()
    {
        if (_lastResults.Count == 0)
        {
            MessageBox.Show("Bitte zuerst berechnen, bevor der Report gespeichert wird.", "Kein Ergebnis vorhanden", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"{DateTime.Now:yyyyMMdd}_Prozessfaehigkeit_Mehrfachwerkzeug_Report.pdf",
            Filter = "PDF-Dateien (*.pdf)|*.pdf",
            Title = "Report als PDF speichern"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var reportNumber = ReportNumberProvider.GetNext();
            var branding = CompanyBrandingProvider.GetCurrent(ProductFolderName);
            var document = CpCpkMultiReportDocument.Build(this, _lastResults, reportNumber, branding);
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
            MessageBox.Show($"Fehler beim Erzeugen der PDF:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public string Bauteil { get => _bauteil; set => SetField(ref _bauteil, value); }
    public string Merkmal { get => _merkmal; set => SetField(ref _merkmal, value); }
    public string Teilenummer { get => _teilenummer; set => SetField(ref _teilenummer, value); }
    public string Zeichnungsrevision { get => _zeichnungsrevision; set => SetField(ref _zeichnungsrevision, value); }

    /// <summary>Dateipfad der hinterlegten Zeichnung (nur intern setzbar).</summary>
    public string? ZeichnungDateipfad
    {
        get => _zeichnungDateipfad;
        private set
        {
            // Dependents are notified only on an actual change; HatZeichnung drives
            // OeffneZeichnungCommand, so that command is refreshed too.
            if (SetField(ref _zeichnungDateipfad, value))
            {
                OnPropertyChanged(nameof(ZeichnungDateiname));
                OnPropertyChanged(nameof(HatZeichnung));
                OeffneZeichnungCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? ZeichnungOriginalname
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
    /// Falls back in steps: a fixed text without a drawing, then the original name, then the file
    /// name of the stored path.
    /// </summary>
    public string ZeichnungDateiname => ZeichnungDateipfad is null ? "Keine Zeichnung hinterlegt." : ZeichnungOriginalname ?? Path.GetFileName(ZeichnungDateipfad);
    public bool HatZeichnung => ZeichnungDateipfad is not null;

    public string WerkzeugNummer { get => _werkzeugNummer; set => SetField(ref _werkzeugNummer, value); }
    public string Pruefmittel { get => _pruefmittel; set => SetField(ref _pruefmittel, value); }
    public string PruefmittelNummer { get => _pruefmittelNummer; set => SetField(ref _pruefmittelNummer, value); }
    public string Kalibrierzertifikat { get => _kalibrierzertifikat; set => SetField(ref _kalibrierzertifikat, value); }
    public DateTime? KalibrierGueltigBis { get => _kalibrierGueltigBis; set => SetField(ref _kalibrierGueltigBis, value); }
    public string Maschine { get => _maschine; set => SetField(ref _maschine, value); }
    public double? Aufloesung { get => _aufloesung; set => SetField(ref _aufloesung, value); }
    public DateTime Datum { get => _datum; set => SetField(ref _datum, value); }
    public string Abteilung { get => _abteilung; set => SetField(ref _abteilung, value); }
    public string Pruefer { get => _pruefer; set => SetField(ref _pruefer, value); }
    public double? Usl { get => _usl; set => SetField(ref _usl, value); }
    public double? Lsl { get => _lsl; set => SetField(ref _lsl, value); }
    public double? Nominal { get => _nominal; set => SetField(ref _nominal, value); }
    public double RequiredIndex
    {
        get => _requiredIndex;
        set
        {
            if (SetField(ref _requiredIndex, value))
            {
                // Notifies the derived flag, which is computed from this value and stores nothing
                // itself.
                OnPropertyChanged(nameof(IstAnforderungBenutzerdefiniert));
            }
        }
    }

    /// <summary>
    /// True unless the value lies within 0.0001 of 1.33 or 1.67. For example 1.5 gives true, 1.67
    /// gives false.
    /// </summary>
    public bool IstAnforderungBenutzerdefiniert => Math.Abs(RequiredIndex - 1.33) > 0.0001 && Math.Abs(RequiredIndex - 1.67) > 0.0001;

    public int SelectedMethodIndex
    {
        get => _selectedMethodIndex;
        set
        {
            // Title and both labels derive from this index, so all three are re-notified when it
            // changes.
            if (SetField(ref _selectedMethodIndex, value))
            {
                OnPropertyChanged(nameof(HeaderTitle));
                OnPropertyChanged(nameof(ShortTermIndexLabel));
                OnPropertyChanged(nameof(ShortTermIndexKLabel));
            }
        }
    }

    /// <summary>
    /// Any index that does not match the two named methods falls back to the Cp/Cpk title.
    /// </summary>
    public string HeaderTitle => (CapabilityMethod)SelectedMethodIndex switch
    {
        CapabilityMethod.MachineCapability => "Maschinenfähigkeit (Cm/Cmk) - Mehrfachwerkzeug",
        CapabilityMethod.ProcessPerformance => "Prozessleistung (Pp/Ppk) - Mehrfachwerkzeug",
        _ => "Prozessfähigkeit (Cp/Cpk) - Mehrfachwerkzeug"
    };

    /// <summary>
    /// Only index 1 selects the Cm labels; every other index uses Cp.
    /// </summary>
    public string ShortTermIndexLabel => SelectedMethodIndex == 1 ? "Cm" : "Cp";
    public string ShortTermIndexKLabel => SelectedMethodIndex == 1 ? "Cmk" : "Cpk";

    public int SampleGroupSize
    {
        get => _sampleGroupSize;
        set
        {
            if (SetField(ref _sampleGroupSize, value))
            {
                // A group size of 0 or 1 turns IsEinzelteileMode on.
                OnPropertyChanged(nameof(IsEinzelteileMode));
            }
        }
    }

    /// <summary>True, wenn die Messwerte nacheinander (Einzelteile/Teilefolge) vorliegen.</summary>
    public bool IsEinzelteileMode => SampleGroupSize <= 1;

    /// <summary>
    /// True, wenn die Teilemessungen chronologisch vorliegen - gilt einheitlich für alle
    /// Kavitäten, da es sich um dieselben Teile handelt.
    /// </summary>
    public bool IsChronological { get => _isChronological; set => SetField(ref _isChronological, value); }

    /// <summary>
    /// Schilderung der Abweichung / Maßnahme, die im PDF-Report dokumentiert wird
    /// (Pflichtfeld, wenn der Bewerter manuell "Bedingt freigegeben" setzt).
    /// </summary>
    public string AbweichungMassnahme
    {
        get => _abweichungMassnahme;
        set
        {
            if (SetField(ref _abweichungMassnahme, value))
            {
                // Re-evaluates the status because IsConditionalRelease needs non-blank text.
                // Clearing the text removes the "BEDINGT FREIGEGEBEN" prefix.
                UpdateStatusDisplay();
            }
        }
    }

    /// <summary>
    /// Manuell setzbarer Ausnahmemodus "Bedingt freigegeben". Jede Änderung
    /// aktualisiert die Statusanzeige.
    /// </summary>
    public bool IsConditionallyReleased
    {
        get => _isConditionallyReleased;
        set
        {
            if (SetField(ref _isConditionallyReleased, value))
            {
                // Setting the flag alone does not change the status text until a justification is
                // present and a result allows release.
                UpdateStatusDisplay();
            }
        }
    }

    /// <summary>
    /// True nur, wenn Ergebnisse vorliegen, alle Kavitäten bewertbar sind, keine Streuung von 0
    /// auftritt, mindestens eine Kavität eine bedingte Freigabe zulässt, der Ausnahmemodus
    /// manuell gesetzt wurde und die Begründung ausgefüllt ist.
    /// </summary>
    public bool IsConditionalRelease =>
        _lastResults.Count > 0 &&
        _lastResults.All(r => !double.IsNaN(r.Capability.RelevantIndex)) &&
        _lastResults.All(r => !r.Capability.HasZeroVarianceWarning) &&
        _lastResults.Any(r => r.Capability.AllowsConditionalRelease) &&
        IsConditionallyReleased &&
        !string.IsNullOrWhiteSpace(AbweichungMassnahme);

    /// <summary>
    /// Three states: null asks the question, true confirms, false warns. The three Show flags are
    /// all re-notified so exactly one stays visible.
    /// </summary>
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
    public bool ShowMsaQuestion => MsaDoneAtEntry is null;
    public RelayCommand SetMsaDoneCommand { get; }
    public RelayCommand SetMsaNotDoneCommand { get; }
    public string ImportText { get => _importText; set => SetField(ref _importText, value); }
    public string ImportSummary { get => _importSummary; set => SetField(ref _importSummary, value); }
    public string OverallStatusText { get => _overallStatusText; set => SetField(ref _overallStatusText, value); }
    public bool OverallIsCapable { get => _overallIsCapable; set => SetField(ref _overallIsCapable, value); }
    /// <summary>
    /// Only UpdateStatusDisplay sets this, through the private setter.
    /// </summary>
    public bool ShowDeviationField { get => _showDeviationField; private set => SetField(ref _showDeviationField, value); }

    public RelayCommand ImportMeasurementsCommand { get; }
    public RelayCommand CalculateCommand { get; }
    public RelayCommand LoadExampleDataCommand { get; }
    public RelayCommand SavePdfCommand { get; }
    public RelayCommand ZeichnungAuswaehlenCommand { get; }
    public RelayCommand OeffneZeichnungCommand { get; }
    public RelayCommand SetupSpeichernCommand { get; }
    public RelayCommand DokumentHinzufuegenCommand { get; }

    /// <summary>
    /// Inhaltliche Plausibilitätsprüfung - liefert true, wenn ein Messwert um mehr als
    /// das Fünffache der Spezifikationsbreite außerhalb von USG/OSG liegt (Tipp- oder
    /// Ablesefehler wie "4638" statt "46,38"). Solche Werte werden vor der Berechnung
    /// zur Bestätigung angezeigt.
    /// </summary>
    private bool IstUnplausibel(double wert, double usl, double lsl)
    {
        // Example: USG 46.2 and OSG 46.6 give a margin of 2.0. The value 48.6 passes and 48.7 is
        // flagged; both comparisons are strict, so values exactly on the boundary pass.
        var grenze = (usl - lsl) * AusreisserSchwellenfaktor;
        return wert < lsl - grenze || wert > usl + grenze;
    }

    /// <summary>
    /// Set from outside this class. A change refreshes CalculateCommand, and true keeps it disabled
    /// even when measurements are loaded.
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
}
