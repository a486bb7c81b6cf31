/*
 * Page for choosing a series whose view model gets the same frame and repository. Enter in the
 * part-number box runs the view model's open command, and the buttons lead to a filtered setup
 * overview or a new start page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MsaTool.App.ViewModels;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.Views;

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

    /// <summary>
    /// Enter in der Teilenummer-Suche lädt die gesuchte Serie direkt.
    /// </summary>
    private void TeilenummerBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The pattern match skips a replaced DataContext. CanExecute is checked first, so Enter
        // does nothing whenever the open command is disabled.
        if (e.Key == Key.Enter && DataContext is SeriesChooserViewModel viewModel
            && viewModel.OeffnenCommand.CanExecute(null))
        {
            viewModel.OeffnenCommand.Execute(null);
        }
    }

    private void SetupUebersichtButton_Click(object sender, RoutedEventArgs e)
    {
        // No setup repository is passed, and the overview is filtered to the series mode. Passing
        // this page as origin makes the overview's back button return to this same instance,
        // keeping its view model state.
        _hostFrame.Navigate(new SetupUebersichtPage(_hostFrame, setupRepository: null,
            _repository, "Serien-Modus", herkunftsSeite: this));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
