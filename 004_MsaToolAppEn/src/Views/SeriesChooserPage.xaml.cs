/*
 * Lets the user choose a part number for the control series path. A SeriesChooserViewModel built
 * from the same frame and repository does the work, and this code-behind only adds Enter-to-open,
 * the setup overview link and Back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.Views;

public partial class SeriesChooserPage : Page
{
    private readonly Frame _hostFrame;
    private readonly SeriesRepository _repository;

    public SeriesChooserPage(Frame hostFrame, SeriesRepository repository)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _repository = repository;
        DataContext = new SeriesChooserViewModel(hostFrame, repository);
    }

    private void TeilenummerBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the part number box runs the same open command as the button, but only when
        // CanExecute allows it, so an entry the command rejects does nothing.
        if (e.Key == Key.Enter && DataContext is SeriesChooserViewModel vm && vm.OeffnenCommand.CanExecute(null))
            vm.OeffnenCommand.Execute(null);
    }

    /// <summary>
    /// Passing this page as the origin makes Back on the overview return here with the selection
    /// intact, filtered to the Production Monitoring module.
    /// </summary>
    private void SetupUebersichtButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new SetupUebersichtPage(_hostFrame, null!, _repository, "Production Monitoring", this));

    private void BackButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new Views.StartPage(_hostFrame));
}
