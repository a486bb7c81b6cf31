/*
 * Hosts the MSA 1 view model and counts the WPF validation errors raised by bound controls, so the
 * view model knows whether any input is currently invalid.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

public partial class Msa1ModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly Msa1ViewModel _viewModel;
    private int _validationErrorCount;

    public Msa1ModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = new Msa1ViewModel();
        DataContext = _viewModel;
        // Validation.ErrorEvent bubbles, so this page-level handler receives errors from child
        // bindings that have NotifyOnValidationError set.
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Each added error counts up and each removed one counts down; for example, two added and
        // one removed leaves 1, so HasValidationErrors stays true.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
