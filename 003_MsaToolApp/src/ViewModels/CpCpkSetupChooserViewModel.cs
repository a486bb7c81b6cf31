/*
 * Lets the user enter a part number, looks up a stored Cp/Cpk setup for it under the chooser's
 * mode, and opens the matching module page in the host frame. The view model on that page is
 * either filled from the found setup or starts with only the typed part number. The mode fixed at
 * construction picks the header text, the filter label, the lookup key and which page opens.
 */
using System.Windows;
using MsaTool.App.Common;
using MsaTool.App.Views;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.ViewModels;

public sealed class CpCpkSetupChooserViewModel : ObservableObject
{
    private readonly System.Windows.Controls.Frame _hostFrame;
    private readonly CpCpkSetupRepository _repository;
    private readonly CpCpkWerkzeugModus _modus;

    private string _teilenummer = "";
    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    /// <summary>
    /// Any mode other than Einzelmerkmal gets the multi-tool title, and ModulFilterQuelle below
    /// follows the same rule.
    /// </summary>
    public string HeaderTitle =>
        _modus != CpCpkWerkzeugModus.Einzelmerkmal
            ? "Prozessf\u00e4higkeit (Cp/Cpk) - Mehrfachwerkzeug"
            : "Prozessf\u00e4higkeit (Cp/Cpk) - Einzelmerkmal";

    public string ModulFilterQuelle => _modus != CpCpkWerkzeugModus.Einzelmerkmal
        ? "Cp/Cpk - Mehrfachwerkzeug"
        : "Cp/Cpk - Einzelmerkmal";

    public RelayCommand OeffnenCommand { get; }

    public CpCpkSetupChooserViewModel(
        System.Windows.Controls.Frame hostFrame,
        CpCpkSetupRepository repository,
        CpCpkWerkzeugModus modus)
    {
        _hostFrame = hostFrame;
        _repository = repository;
        _modus = modus;
        OeffnenCommand = new RelayCommand(Oeffnen);
    }

    private void Oeffnen()
    {
        // The trimmed value is used both for the lookup and for seeding a new view model, so "  A1
        // " and "A1" resolve to the same setup.
        var tn = Teilenummer.Trim();
        if (string.IsNullOrWhiteSpace(tn))
        {
            MessageBox.Show("Bitte zuerst eine Teilenummer eingeben.", "Keine Teilenummer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool exists;
        CpCpkSetupRecord? rec;
        try
        {
            // If reading the library throws DataStorageException, the user sees an error and no
            // page is opened.
            exists = _repository.TryLoad(_modus, tn, out rec);
        }
        catch (Core.DataStorage.DataStorageException ex)
        {
            MessageBox.Show("Die Setup-Bibliothek ist nicht lesbar:\n" + ex.Message, "Datenspeicher",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (_modus == CpCpkWerkzeugModus.Einzelmerkmal)
        {
            var vm = new CpCpkViewModel(_repository, null);
            // A setup is loaded only when TryLoad reports success and also returns a record;
            // otherwise the new view model keeps only the part number.
            if (exists && rec is not null)
            {
                vm.LoadFromSetup(rec);
            }
            else
            {
                vm.Teilenummer = tn;
            }
            _hostFrame.Navigate(new CpCpkModulePage(_hostFrame, vm));
        }
        else
        {
            var vm = new CpCpkMultiViewModel(_repository, null);
            if (exists && rec is not null)
            {
                vm.LoadFromSetup(rec);
            }
            else
            {
                vm.Teilenummer = tn;
            }
            _hostFrame.Navigate(new CpCpkMultiModulePage(_hostFrame, vm));
        }
    }
}
