/*
 * Lists saved setups from two optional repositories: Cp/Cpk setups (single characteristic or
 * multi-cavity) and series setups. Entries are loaded once in the constructor. Each change of
 * Suchtext rebuilds the bound Eintraege collection by applying the module filter, then the search
 * text, then sorting newest first. Each entry carries a command that reloads the full record and
 * navigates the host frame to the matching module page with a new view model. A storage error
 * while listing leaves the list empty and shows the message in FilterHinweisText; an error while
 * opening shows a message box.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using MsaTool.App.En.Common;
using MsaTool.App.En.Views;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Eine Zeile in der Setup-Übersicht — ein gespeichertes Setup
/// (CP-CPK-Einzelmerkmal, CP-CPK-Mehrfachwerkzeug oder Serienmodus).
/// </summary>
public sealed class SetupUebersichtEintrag
{
    /// <summary>
    /// The part number is both the key used to reload the setup and one of the two searched fields.
    /// </summary>
    public required string Teilenummer { get; init; }

    /// <summary>Bauteilbezeichnung — leer, wenn für dieses Setup keine angegeben wurde.</summary>
    public string Bauteil { get; init; } = "";

    /// <summary>Quelle des Eintrags, z.B. "Cp/Cpk - Single Characteristic".</summary>
    public required string Quelle { get; init; }

    public required DateTime Datum { get; init; }

    public string DatumText => Datum.ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Built per entry during loading. It captures the part number (and the tool mode for Cp/Cpk)
    /// needed to reload the setup later.
    /// </summary>
    public required RelayCommand OeffnenCommand { get; init; }
}

/// <summary>
/// ViewModel der Setup-Übersicht. Listet alle in der Bibliothek gespeicherten
/// Setups (Initiale MSA, Serienmodus) mit Teilenummer, Quelle und zuletzt
/// gespeichertem Zeitpunkt — über alle drei Module hinweg. Per Teilenummer-
/// oder Bauteilbezeichnungs-Suche finden Prüfer ein Setup wieder und können es
/// per Klick zurück in die jeweilige Eingabemaske laden und weiter bearbeiten.
/// </summary>
public sealed class SetupUebersichtViewModel : ObservableObject
{
    /// <summary>
    /// The frame the opened module pages are navigated into.
    /// </summary>
    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository? _setupRepository;
    private readonly SeriesRepository? _seriesRepository;
    /// <summary>
    /// Fixed after construction. Searching only filters this list and never reloads from the
    /// repositories.
    /// </summary>
    private readonly List<SetupUebersichtEintrag> _alleEintraege;
    /// <summary>
    /// Compared by exact string equality with each entry's Quelle, so it must be one of the Quelle
    /// constants to match anything.
    /// </summary>
    private readonly string? _modulFilter;
    private string _suchtext = "";

    /// <summary>ID der Quelle "Serienmodus" (Produktionslos-Setups).</summary>
    public const string QuelleSerienModus = "Production Monitoring";

    /// <summary>ID der Quelle "CP/CPK-Einzelmerkmal".</summary>
    public const string QuelleCpCpkEinzelmerkmal = "Cp/Cpk - Single Characteristic";

    /// <summary>ID der Quelle "CP/CPK-Mehrfachwerkzeug".</summary>
    public const string QuelleCpCpkMehrfachwerkzeug = "Cp/Cpk - Multi-Cavity Tooling";

    /// <param name="modulFilter">
    /// Wenn angegeben (eine der Quelle*-Konstanten), erscheinen nur Einträge dieses Moduls.
    /// </param>
    public SetupUebersichtViewModel(
        Frame hostFrame,
        CpCpkSetupRepository? setupRepository,
        SeriesRepository? seriesRepository,
        string? modulFilter = null)
    {
        _hostFrame = hostFrame;
        _setupRepository = setupRepository;
        _seriesRepository = seriesRepository;
        _modulFilter = modulFilter;
        // The fields above must be set first because loading reads the repositories. The list must
        // exist before AktualisiereAnsicht filters it.
        _alleEintraege = LadeAlleEintraege();
        AktualisiereAnsicht();
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so the collection already exists
    /// when the constructor fills it.
    /// </summary>
    public ObservableCollection<SetupUebersichtEintrag> Eintraege { get; } = new();

    /// <summary>
    /// Set only during loading in the constructor, before any view binds. For that reason
    /// FilterHinweisText raises no change notification.
    /// </summary>
    private string LadeFehler { get; set; } = "";

    public string Suchtext
    {
        get => _suchtext;
        set
        {
            // When SetField reports that the value did not change, the list is not rebuilt.
            if (!SetField(ref _suchtext, value)) return;
            AktualisiereAnsicht();
        }
    }

    /// <summary>
    /// This depends on the collection count, so AktualisiereAnsicht raises its change notification
    /// by hand.
    /// </summary>
    public string AnzahlText => Eintraege.Count == 1 ? "1 entry" : $"{Eintraege.Count} entries";

    /// <summary>
    /// The two parts are joined: the filter note, then the load error on a new line. The result is
    /// empty when there is neither.
    /// </summary>
    public string FilterHinweisText =>
        (string.IsNullOrEmpty(_modulFilter) ? "" : $"Filtered to: {_modulFilter} (only entries of this module are shown)") +
        (string.IsNullOrEmpty(LadeFehler) ? "" : $"\nLibrary cannot be read: {LadeFehler}");

    /// <summary>Text des Zurück-Buttons: "&lt; Back", wenn ein Filter gesetzt ist (kehrt direkt ins Modul zurück), sonst "&lt; Back to Start".</summary>
    public string ZurueckButtonText =>
        string.IsNullOrEmpty(_modulFilter) ? "< Back to Start" : "< Back";

    /// <summary>
    /// Both ListAll calls share one try block, so a failure in the series listing also discards
    /// Cp/Cpk summaries that were already read, and an empty list is returned.
    /// </summary>
    private List<SetupUebersichtEintrag> LadeAlleEintraege()
    {
        var liste = new List<SetupUebersichtEintrag>();
        IReadOnlyList<CpCpkSetupSummary> cpCpk = Array.Empty<CpCpkSetupSummary>();
        IReadOnlyList<SeriesSetupSummary> series = Array.Empty<SeriesSetupSummary>();
        try
        {
            if (_setupRepository is not null)
                cpCpk = _setupRepository.ListAll();
            if (_seriesRepository is not null)
                series = _seriesRepository.ListAll();
        }
        catch (DataStorageException ex)
        {
            LadeFehler = CoreMessages.Describe(ex);
            return liste;
        }

        if (_setupRepository is not null)
        {
            foreach (var summary in cpCpk)
            {
                // Any tool mode other than Einzelmerkmal is shown as the multi-cavity source.
                var quelle = summary.Werkzeugmodus == CpCpkWerkzeugModus.Einzelmerkmal ? QuelleCpCpkEinzelmerkmal : QuelleCpCpkMehrfachwerkzeug;
                // The mode is copied into a local so the command's lambda keeps this entry's mode.
                var modus = summary.Werkzeugmodus;
                liste.Add(new SetupUebersichtEintrag
                {
                    Teilenummer = summary.Teilenummer,
                    Bauteil = summary.Bauteil,
                    Quelle = quelle,
                    Datum = summary.GespeichertAm,
                    OeffnenCommand = new RelayCommand(() => OeffneCpCpkSetup(modus, summary.Teilenummer))
                });
            }
        }

        if (_seriesRepository is not null)
        {
            foreach (var summary in series)
            {
                // Series entries take their date from ErstelltAm, whereas Cp/Cpk entries use
                // GespeichertAm.
                liste.Add(new SetupUebersichtEintrag
                {
                    Teilenummer = summary.Teilenummer,
                    Bauteil = summary.Bauteil,
                    Quelle = QuelleSerienModus,
                    Datum = summary.ErstelltAm,
                    OeffnenCommand = new RelayCommand(() => OeffneSeriesSetup(summary.Teilenummer))
                });
            }
        }

        return liste;
    }

    private void AktualisiereAnsicht()
    {
        // Trimming means a search of only spaces shows every entry.
        var filter = Suchtext.Trim();

        IEnumerable<SetupUebersichtEintrag> nachModul = string.IsNullOrEmpty(_modulFilter)
            ? _alleEintraege
            : _alleEintraege.Where(e => e.Quelle == _modulFilter);

        // The search is a case-insensitive substring match on the part number or the component. An
        // empty Bauteil never matches a non-empty search.
        IEnumerable<SetupUebersichtEintrag> nachSuchtext = string.IsNullOrEmpty(filter)
            ? nachModul
            : nachModul.Where(e =>
                e.Teilenummer.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                e.Bauteil.Contains(filter, StringComparison.OrdinalIgnoreCase));

        // The get-only bound collection is cleared and refilled rather than replaced, so the view
        // keeps the same instance.
        Eintraege.Clear();
        // OrderByDescending is stable, so entries with equal dates keep their load order, with
        // Cp/Cpk entries before series entries.
        foreach (var e in nachSuchtext.OrderByDescending(x => x.Datum))
            Eintraege.Add(e);
        OnPropertyChanged(nameof(AnzahlText));
    }

    /// <summary>
    /// Reloads the full record by mode and part number instead of reusing the summary. If the setup
    /// is no longer found, the method returns without a message.
    /// </summary>
    private void OeffneCpCpkSetup(CpCpkWerkzeugModus modus, string teilenummer)
    {
        if (_setupRepository is null) return;
        bool gefunden;
        CpCpkSetupRecord? record;
        try
        {
            gefunden = _setupRepository.TryLoad(modus, teilenummer, out record);
        }
        catch (DataStorageException ex)
        {
            System.Windows.MessageBox.Show($"The setup library cannot be read:\n{CoreMessages.Describe(ex)}",
                "Data Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        if (!gefunden || record is null) return;

        if (modus == CpCpkWerkzeugModus.Einzelmerkmal)
        {
            // The new view model gets the same repository the overview reads from, and
            // LoadFromSetup fills it before the page is created.
            var vm = new CpCpkViewModel(_setupRepository);
            vm.LoadFromSetup(record);
            _hostFrame.Navigate(new CpCpkModulePage(_hostFrame, vm));
        }
        else
        {
            var vm = new CpCpkMultiViewModel(_setupRepository);
            vm.LoadFromSetup(record);
            _hostFrame.Navigate(new CpCpkMultiModulePage(_hostFrame, vm));
        }
    }

    private void OeffneSeriesSetup(string teilenummer)
    {
        if (_seriesRepository is null) return;
        bool gefunden;
        SeriesSetup? setup;
        long revision;
        try
        {
            // Setup and revision come out of one call, so the two always belong together.
            gefunden = _seriesRepository.TryLoadSetup(teilenummer, out setup, out revision);
        }
        catch (DataStorageException ex)
        {
            System.Windows.MessageBox.Show($"The series library cannot be read:\n{CoreMessages.Describe(ex)}",
                "Data Storage", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }
        if (!gefunden || setup is null) return;

        var vm = new SeriesViewModel(_seriesRepository);
        // The revision from the same load call is handed on together with the setup.
        vm.LoadFromSetup(setup, revision);
        _hostFrame.Navigate(new SeriesModulePage(_hostFrame, vm));
    }
}
