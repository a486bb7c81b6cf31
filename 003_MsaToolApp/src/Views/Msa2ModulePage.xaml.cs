/*
 * Hosts the MSA 2 view model and keeps a running count of validation errors from bound controls,
 * and it mirrors whether that count is above zero into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

public partial class Msa2ModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly Msa2ViewModel _viewModel;
    private int _validationErrorCount;

    public Msa2ModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = new Msa2ViewModel();
        DataContext = _viewModel;
        // The handler on the page catches the bubbling ErrorEvent from every child binding that
        // notifies on validation errors.
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // For example, one error added and then removed returns the count to 0, which clears
        // HasValidationErrors.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
