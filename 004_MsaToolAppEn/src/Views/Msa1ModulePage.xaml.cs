/*
 * Hosts a new MSA1 view model as data context and mirrors the page's WPF validation state into it,
 * counting validation error events bubbling up from child bindings so the view model knows whether
 * any are open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;


namespace MsaTool.App.En.Views;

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
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
    }

    private void OnValidationError(object? sender, ValidationErrorEventArgs e)
    {

        // Added raises the count, any other action lowers it; two errors followed by one fix
        // leaves 1, so the flag stays true.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
