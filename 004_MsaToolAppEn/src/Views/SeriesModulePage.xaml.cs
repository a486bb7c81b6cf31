using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

/// <summary>
/// The series module page: input for an ongoing control series path (narrow QS window) -
/// a new measurement and control-window evaluation per part number, without a file dialog.
/// </summary>
public partial class SeriesModulePage : Page
{
    private readonly Frame _hostFrame;
    private int _validationErrorCount;

    public SeriesModulePage(Frame hostFrame, SeriesViewModel viewModel)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        DataContext = viewModel;
        // Started as soon as the page is on screen: SPC warnings (notifications) are also
        // relevant during the 10-measurement entry, not only after evaluation.
        Loaded += (_, _) => viewModel.StartePruefungAufAenderungen();
        // Stopped on Unloaded so the check ends when navigating away; if the page is shown again,
        // Loaded restarts it.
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
        => _hostFrame.Navigate(new StartPage(_hostFrame));
}
