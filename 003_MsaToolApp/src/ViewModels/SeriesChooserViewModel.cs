using System.Windows;
using System.Windows.Controls;
using MsaTool.App.Common;
using MsaTool.App.Views;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.ViewModels;

/// <summary>
/// Zwischenschritt vor <see cref="MsaTool.App.Views.SeriesModulePage"/>: der Anwender
/// waehlt die Teilenummer, deren Projektdatei ausgewertet werden soll.
/// Findet sich zur Teilenummer eine gespeicherte Projektdatei, wird sie direkt geladen
/// (<see cref="SeriesViewModel.LoadFromSetup"/>) statt nur die Nummer zu uebernehmen.
/// </summary>
public sealed class SeriesChooserViewModel : ObservableObject
{
    private readonly Frame _hostFrame;
    private readonly SeriesRepository _repository;
    private string _teilenummer = "";

    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    public RelayCommand OeffnenCommand { get; }

    public SeriesChooserViewModel(Frame hostFrame, SeriesRepository repository)
    {
        _hostFrame = hostFrame;
        _repository = repository;
        OeffnenCommand = new RelayCommand(Oeffnen);
    }

    private void Oeffnen()
    {
        // The trimmed number is used both for the lookup and as the number taken over, so
        // surrounding blanks never reach the repository.
        string nummer = Teilenummer.Trim();
        if (string.IsNullOrWhiteSpace(nummer))
        {
            MessageBox.Show("Bitte zuerst eine Teilenummer eingeben.", "Keine Teilenummer",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Created before loading so both branches fill the same instance that is handed to the
        // page.
        SeriesViewModel viewModel = new(_repository);

        bool geladen;
        SeriesSetup? setup;
        long revision;
        try
        {
            geladen = _repository.TryLoadSetup(nummer, out setup, out revision);
        }
        catch (DataStorageException ex)
        {
            MessageBox.Show("Die Serien-Bibliothek ist nicht lesbar:\n" + ex.Message, "Datenspeicher",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Findet sich keine verwertbare Projektdatei, wird nur die Teilenummer
        // uebernommen -- keine Fehlermeldung.
        if (geladen && setup is not null)
        {
            // In this branch the part number comes from the loaded setup; the typed value is not
            // assigned.
            viewModel.LoadFromSetup(setup, revision);
        }
        else
        {
            viewModel.Teilenummer = nummer;
        }

        _hostFrame.Navigate(new SeriesModulePage(_hostFrame, viewModel));
    }
}
