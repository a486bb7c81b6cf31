using MsaTool.App.En.Common;
using MsaTool.App.En.Views;
using MsaTool.Core.DataStorage;
using MsaTool.Core.SeriesCapability;
using System.Windows;
using System.Windows.Controls;

namespace MsaTool.App.En.ViewModels;

// ------------------------------------------------------------------
// Purpose: ViewModel of the series chooser (library entry of the
//          series capability). The user enters a part number; on
//          "Open" the chooser either loads the saved series for exactly
//          this part number or opens a new empty series for it.
//          WPF-specific (RelayCommand, navigation).
// ------------------------------------------------------------------
public sealed class SeriesChooserViewModel : ObservableObject
{
    private readonly Frame _hostFrame;
    private readonly SeriesRepository _repository;

    private string _teilenummer = "";
    /// <summary>The part number entered.</summary>
    public string Teilenummer
    {
        get => _teilenummer;
        set => SetField(ref _teilenummer, value);
    }

    /// <summary>Loads the library entry of the part number or opens a new, empty series.</summary>
    public RelayCommand OeffnenCommand { get; }

    public SeriesChooserViewModel(Frame hostFrame, SeriesRepository repository)
    {
        _hostFrame = hostFrame;
        _repository = repository;
        OeffnenCommand = new RelayCommand(Oeffnen);
    }

    private void Oeffnen()
    {
        // Trimming keeps surrounding spaces from looking up a different part number.
        // Whitespace-only input ends up empty and is rejected below.
        var teilenummer = Teilenummer.Trim();
        if (string.IsNullOrWhiteSpace(teilenummer))
        {
            MessageBox.Show(
                "Please enter a part number first.",
                "No Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var viewModel = new SeriesViewModel(_repository);
        bool found;
        SeriesSetup? setup;
        long revision;
        // If storage cannot be read, a message is shown and no page is opened; the view model
        // created above is then dropped.
        try
        {
            found = _repository.TryLoadSetup(teilenummer, out setup, out revision);
        }
        catch (DataStorageException ex)
        {
            MessageBox.Show(
                "The series library cannot be read:\n" + CoreMessages.Describe(ex),
                "Data Storage", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Both a hit and a non-null setup are required. Otherwise a new, empty series starts with
        // only the trimmed part number.
        if (found && setup != null)
        {
            viewModel.LoadFromSetup(setup, revision);
        }
        else
        {
            viewModel.Teilenummer = teilenummer;
        }
        // Every open navigates to a new page with its own view model.
        _hostFrame.Navigate(new SeriesModulePage(_hostFrame, viewModel));
    }
}
