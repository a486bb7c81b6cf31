/*
 * Builds a searchable, newest-first list of saved setups from the Cp/Cpk and series repositories,
 * and lets each row reopen its setup in the matching module page. The constructor loads every
 * summary once into _alleEintraege. After that, changes to Suchtext and the optional module filter
 * only re-filter that list into the bound Eintraege collection, without touching storage. Each row
 * carries a RelayCommand that captures the part number, plus the tool mode for Cp/Cpk rows. When
 * run, the command loads the full record, builds the matching view model and navigates the shared
 * host frame. Read errors while listing are kept as text for the hint line; errors while opening
 * are shown in a message box.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.Common;
using MsaTool.App.Views;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.ViewModels
{
    /// <summary>
    /// Eine Zeile der Setup-Übersicht. Serien- und Cp/Cpk-Setups landen in einer
    /// gemeinsamen ObservableCollection und setzen dieselben Properties.
    /// </summary>
    public sealed class SetupUebersichtEintrag
    {
        /// <summary> „Serien-Modus“ oder „Cp/Cpk - Einzelmerkmal“ / „Cp/Cpk - Mehrfachwerkzeug“. </summary>
        public required string Quelle { get; init; }
        public required string Teilenummer { get; init; }
        public string Bauteil { get; init; } = "";
        public required DateTime Datum { get; init; }
        /// <summary>
        /// Display form of Datum, day first, with hours and minutes.
        /// </summary>
        public string DatumText => Datum.ToString("dd.MM.yyyy HH:mm");
        /// <summary>
        /// Running it loads the full setup behind this row and navigates to its module page.
        /// </summary>
        public required RelayCommand OeffnenCommand { get; init; }
    }

    /// <summary>
    /// Sammelt vorhandene Setups quellenübergreifend in einer gemeinsamen Übersicht.
    /// Jede Zeile kann das Setup in die Modulseite der jeweiligen Quelle laden
    /// (Serien → SeriesModulePage, Cp/Cpk → CpCpkModulePage bzw. CpCpkMultiModulePage).
    /// </summary>
    public sealed class SetupUebersichtViewModel : ObservableObject
    {
        /// <summary>
        /// These strings are both the displayed Quelle and the values the module filter is compared
        /// against, so a filter must equal one of them exactly to match any row.
        /// </summary>
        public const string QuelleSerienModus = "Serien-Modus";
        public const string QuelleCpCpkEinzelmerkmal = "Cp/Cpk - Einzelmerkmal";
        public const string QuelleCpCpkMehrfachwerkzeug = "Cp/Cpk - Mehrfachwerkzeug";

        private readonly Frame _hostFrame;
        private readonly CpCpkSetupRepository? _setupRepository;
        private readonly SeriesRepository? _seriesRepository;
        /// <summary>
        /// When set, only rows whose Quelle equals it are shown, and the hint and back-button texts
        /// change.
        /// </summary>
        private readonly string? _modulFilter;
        /// <summary>
        /// Filled once by the constructor; searching filters this list and never reloads from the
        /// repositories.
        /// </summary>
        private readonly List<SetupUebersichtEintrag> _alleEintraege;
        private string _suchtext = "";

        public string Suchtext
        {
            get => _suchtext;
            // Re-filters only when SetField reports a changed value, so setting the same text
            // again does no work.
            set { if (SetField(ref _suchtext, value)) AktualisiereAnsicht(); }
        }

        public ObservableCollection<SetupUebersichtEintrag> Eintraege { get; } = [];

        /// <summary>
        /// Uses the singular for exactly one row; any other count, including 0, gets the plural,
        /// e.g. 0 Einträge.
        /// </summary>
        public string AnzahlText => Eintraege.Count == 1 ? "1 Eintrag" : $"{Eintraege.Count} Einträge";

        /// <summary>
        /// Joins the module-filter note and any load error; the result is empty when neither
        /// applies.
        /// </summary>
        public string FilterHinweisText =>
            (string.IsNullOrEmpty(_modulFilter) ? "" : $"Gefiltert auf: {_modulFilter} (nur Eintraege dieses Moduls werden angezeigt)") +
            (string.IsNullOrEmpty(LadeFehler) ? "" : $"\nBibliothek nicht lesbar: {LadeFehler}");

        public string ZurueckButtonText => string.IsNullOrEmpty(_modulFilter) ? "< Zurück zum Start" : "< Zurück";

        /// <summary>
        /// Set only by LadeAlleEintraege during construction, which is why FilterHinweisText raises
        /// no change notification for it.
        /// </summary>
        private string LadeFehler { get; set; } = "";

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
            // Loading must come before AktualisiereAnsicht, which filters _alleEintraege.
            _alleEintraege = LadeAlleEintraege();
            AktualisiereAnsicht();
        }

        private List<SetupUebersichtEintrag> LadeAlleEintraege()
        {
            var eintraege = new List<SetupUebersichtEintrag>();
            // Starting empty lets a null repository simply contribute no rows.
            IReadOnlyList<CpCpkSetupSummary> cpkSetups = [];
            IReadOnlyList<SeriesSetupSummary> serienSetups = [];
            try
            {
                // Both lists are read inside one try. If either read throws, the error text is
                // kept and the overview stays empty, including setups the other repository had
                // already returned.
                if (_setupRepository != null) cpkSetups = _setupRepository.ListAll();
                if (_seriesRepository != null) serienSetups = _seriesRepository.ListAll();
            }
            catch (DataStorageException ex)
            {
                LadeFehler = ex.Message;
                return eintraege;
            }

            if (_setupRepository != null)
            {
                foreach (var summary in cpkSetups)
                {
                    // Any mode other than Einzelmerkmal is labelled Mehrfachwerkzeug.
                    var quelle = summary.Werkzeugmodus == CpCpkWerkzeugModus.Einzelmerkmal
                        ? QuelleCpCpkEinzelmerkmal
                        : QuelleCpCpkMehrfachwerkzeug;
                    // The mode is copied into a local so that each row's command lambda captures
                    // that row's own value.
                    var modus = summary.Werkzeugmodus;
                    eintraege.Add(new SetupUebersichtEintrag
                    {
                        Quelle = quelle,
                        Teilenummer = summary.Teilenummer,
                        Bauteil = summary.Bauteil,
                        Datum = summary.GespeichertAm,
                        OeffnenCommand = new RelayCommand(() => OeffneCpCpkSetup(modus, summary.Teilenummer))
                    });
                }
            }
            if (_seriesRepository != null)
            {
                foreach (var summary in serienSetups)
                {
                    eintraege.Add(new SetupUebersichtEintrag
                    {
                        Quelle = QuelleSerienModus,
                        Teilenummer = summary.Teilenummer,
                        Bauteil = summary.Bauteil,
                        Datum = summary.ErstelltAm,
                        OeffnenCommand = new RelayCommand(() => OeffneSeriesSetup(summary.Teilenummer))
                    });
                }
            }
            return eintraege;
        }

        private void AktualisiereAnsicht()
        {
            // Surrounding spaces are ignored; an empty or blank search shows every row of the base
            // set.
            var filter = Suchtext.Trim();
            var basis = string.IsNullOrEmpty(_modulFilter)
                ? _alleEintraege
                : _alleEintraege.Where(e => e.Quelle == _modulFilter);
            // Matches case-insensitively in either part number or component, e.g. a search for abc
            // finds part number XABC-1.
            var gefiltert = string.IsNullOrEmpty(filter)
                ? basis
                : basis.Where(e => e.Teilenummer.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                   || e.Bauteil.Contains(filter, StringComparison.OrdinalIgnoreCase));

            // The bound collection is cleared and refilled, because the get-only property keeps
            // one instance for the view; rows are ordered newest first by Datum.
            Eintraege.Clear();
            foreach (var eintrag in gefiltert.OrderByDescending(e => e.Datum))
            {
                Eintraege.Add(eintrag);
            }
            // AnzahlText is computed from Eintraege, so its change has to be raised by hand after
            // each refill.
            OnPropertyChanged(nameof(AnzahlText));
        }

        private void OeffneCpCpkSetup(CpCpkWerkzeugModus modus, string teilenummer)
        {
            if (_setupRepository == null) return;
            CpCpkSetupRecord? record;
            try
            {
                // A setup that TryLoad does not find leaves the overview as it is without any
                // message; only storage errors reach the user.
                if (!_setupRepository.TryLoad(modus, teilenummer, out record)) return;
            }
            catch (DataStorageException ex)
            {
                MessageBox.Show($"Die Setup-Bibliothek ist nicht lesbar:\n{ex.Message}", "Datenspeicher", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Guards against TryLoad reporting success without supplying a record.
            if (record == null) return;

            // Single-feature setups open in CpCpkModulePage and every other mode in the multi-tool
            // page, each with a view model filled by LoadFromSetup before navigation.
            if (modus == CpCpkWerkzeugModus.Einzelmerkmal)
            {
                var vm = new CpCpkViewModel(_setupRepository, null);
                vm.LoadFromSetup(record);
                _hostFrame.Navigate(new CpCpkModulePage(_hostFrame, vm));
            }
            else
            {
                var vm = new CpCpkMultiViewModel(_setupRepository, null);
                vm.LoadFromSetup(record);
                _hostFrame.Navigate(new CpCpkMultiModulePage(_hostFrame, vm));
            }
        }

        private void OeffneSeriesSetup(string teilenummer)
        {
            if (_seriesRepository == null) return;
            SeriesSetup? setup;
            long revision;
            try
            {
                // Besides the setup, the stored revision is read and handed on to the view model
                // together with it.
                if (!_seriesRepository.TryLoadSetup(teilenummer, out setup, out revision)) return;
            }
            catch (DataStorageException ex)
            {
                MessageBox.Show($"Die Serien-Bibliothek ist nicht lesbar:\n{ex.Message}", "Datenspeicher", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (setup == null) return;

            var vm = new SeriesViewModel(_seriesRepository, null);
            vm.LoadFromSetup(setup, revision);
            _hostFrame.Navigate(new SeriesModulePage(_hostFrame, vm));
        }
    }
}
