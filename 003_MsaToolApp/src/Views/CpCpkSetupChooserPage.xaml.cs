/*
 * Lets the user choose a Cp/Cpk setup from the repository for the given tool mode, with a chooser
 * view model doing the work through its commands. The code-behind adds an Enter shortcut on the
 * part-number box and navigation to the setup overview and back to the start page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MsaTool.App.ViewModels;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.Views;

public partial class CpCpkSetupChooserPage : Page
{
    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository _repository;

    public CpCpkSetupChooserPage(Frame hostFrame, CpCpkSetupRepository repository, CpCpkWerkzeugModus modus)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _repository = repository;
        DataContext = new CpCpkSetupChooserViewModel(hostFrame, repository, modus);
    }

    private void TeilenummerBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the open command only when CanExecute allows it, so the shortcut follows the
        // same rule as the bound button.
        if (e.Key == Key.Enter && DataContext is CpCpkSetupChooserViewModel viewModel && viewModel.OeffnenCommand.CanExecute(null))
        {
            viewModel.OeffnenCommand.Execute(null);
        }
    }

    private void SetupUebersichtButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CpCpkSetupChooserViewModel viewModel)
        {
            return;
        }

        // The overview receives the repository, the view model's module filter source and this
        // page instance. Its fourth argument is null.
        _hostFrame.Navigate(new SetupUebersichtPage(_hostFrame, _repository, null, viewModel.ModulFilterQuelle, this));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
