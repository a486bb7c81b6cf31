using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.Views;

/// <summary>
/// Capability "Setup selection" page: the user enters a part number and opens the matching setup
/// from the <see cref="CpCpkSetupRepository"/> via the view model.
/// </summary>
public partial class CpCpkSetupChooserPage : Page
{
    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository _repository;

    /// <param name="hostFrame">MainWindow frame for in-window navigation.</param>
    /// <param name="repository">Setup library repository.</param>
    /// <param name="modus">Tool mode passed to the view model.</param>
    public CpCpkSetupChooserPage(Frame hostFrame, CpCpkSetupRepository repository, CpCpkWerkzeugModus modus)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _repository = repository;
        DataContext = new CpCpkSetupChooserViewModel(hostFrame, repository, modus);
    }

    private void TeilenummerBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the part number box opens the setup, the same as the open command.
        if (e.Key == Key.Enter)
        {
            // CanExecute is checked first, so Enter does nothing while the command is disabled,
            // exactly as its button would.
            if (DataContext is CpCpkSetupChooserViewModel vm && vm.OeffnenCommand.CanExecute(null))
            {
                vm.OeffnenCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// Opens the setup overview page for the current module filter.
    /// </summary>
    private void SetupUebersichtButton_Click(object sender, RoutedEventArgs e)
    {
        // Without the chooser view model, no module filter exists to pass on, so nothing happens.
        if (DataContext is not CpCpkSetupChooserViewModel vm)
        {
            return;
        }

        // Passes this existing page instance along with the current module filter, instead of
        // creating a new chooser.
        _hostFrame.Navigate(new SetupUebersichtPage(_hostFrame, _repository, null, vm.ModulFilterQuelle, this));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
