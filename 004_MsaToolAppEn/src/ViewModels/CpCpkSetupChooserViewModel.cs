/*
 * Lets the user enter a part number and opens the matching Cp/Cpk module page for the tooling mode
 * fixed at construction. The open command trims the number, asks the repository for a stored setup
 * under that mode and number, and builds the mode's view model from the setup or with only the
 * part number set. It then navigates the shared host frame to the new page, handing on the frame.
 * A setup-library read error is shown in a message box and stops the command before any
 * navigation.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.Common;
using MsaTool.App.En.Views;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.ViewModels;

/// <summary>
/// Setup-Auswahl/-Anlage fuer CP-CPK (1 oder Mehrfach-Werkzeug).
/// </summary>
public sealed class CpCpkSetupChooserViewModel : ObservableObject
{
    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository _repository;
    private readonly CpCpkWerkzeugModus _modus;
    private string _teilenummer = "";

    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    /// <summary>
    /// The mode field is readonly, so this title and ModulFilterQuelle stay fixed after
    /// construction and raise no change notification.
    /// </summary>
    public string HeaderTitle => _modus == CpCpkWerkzeugModus.Einzelmerkmal
        ? "Capability & Performance – Single Characteristic"
        : "Process Capability (Cp/Cpk) - Multi-Cavity Tooling";

    public string ModulFilterQuelle => _modus == CpCpkWerkzeugModus.Einzelmerkmal
        ? "Cp/Cpk - Single Characteristic"
        : "Cp/Cpk - Multi-Cavity Tooling";

    public RelayCommand OeffnenCommand { get; }

    public CpCpkSetupChooserViewModel(Frame hostFrame, CpCpkSetupRepository repository, CpCpkWerkzeugModus modus)
    {
        _hostFrame = hostFrame;
        _repository = repository;
        _modus = modus;
        OeffnenCommand = new RelayCommand(Oeffnen);
    }

    private void Oeffnen()
    {
        string tn = Teilenummer.Trim();

        // Input of only spaces trims to an empty string, so "   " shows this warning and nothing
        // is looked up.
        if (string.IsNullOrWhiteSpace(tn))
        {
            MessageBox.Show(
                "Please enter a part number first.",
                "No Part Number",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        bool exists;
        CpCpkSetupRecord? record;
        try
        {
            exists = _repository.TryLoad(_modus, tn, out record);
        }
        catch (Core.DataStorage.DataStorageException ex)
        {
            MessageBox.Show(
                $"The setup library cannot be read:\n{CoreMessages.Describe(ex)}",
                "Data Storage",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        if (_modus == CpCpkWerkzeugModus.Einzelmerkmal)
        {
            var vm = new CpCpkViewModel(_repository);
            // A stored setup is applied only when TryLoad returns true and also yields a record;
            // otherwise the trimmed number seeds an empty view model.
            if (exists && record is not null)
                vm.LoadFromSetup(record);
            else
                vm.Teilenummer = tn;

            _hostFrame.Navigate(new CpCpkModulePage(_hostFrame, vm));
            return;
        }

        // Reached for every mode other than Einzelmerkmal.
        var vmMulti = new CpCpkMultiViewModel(_repository);
        if (exists && record is not null)
            vmMulti.LoadFromSetup(record);
        else
            vmMulti.Teilenummer = tn;

        _hostFrame.Navigate(new CpCpkMultiModulePage(_hostFrame, vmMulti));
    }
}
