using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

public partial class SeriesModulePage : Page
{
    private readonly Frame _hostFrame;
    private int _validationErrorCount;

    public SeriesModulePage(Frame hostFrame, SeriesViewModel viewModel)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        // Loaded and Unloaded can fire more than once for one page, so start and stop on the view
        // model must tolerate repeated calls.
        DataContext = viewModel;
        // Prüft, solange die Ansicht geladen ist, auf fremde Änderungen am Datenstand.
        Loaded += (_, _) => viewModel.StartePruefungAufAenderungen();
        // Beobachtung endet, sobald die Ansicht diesen Bildschirm verlaesst.
        Unloaded += (_, _) => viewModel.StoppePruefungAufAenderungen();
        // Counts the invalid fields of the page: a field with invalid text keeps the last valid
        // value in its binding, so the round must not be saved while the count is above zero.
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>((_, e) =>
        {
            _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
            viewModel.HasValidationErrors = _validationErrorCount > 0;
        }));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
