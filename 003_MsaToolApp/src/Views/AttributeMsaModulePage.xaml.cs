/*
 * Hosts the attribute MSA module in the shared frame. It counts binding validation errors that
 * bubble up from its fields and sets HasValidationErrors on its own new view model while any
 * remain. Back creates a new start page in the frame.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

public partial class AttributeMsaModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly AttributeMsaViewModel _viewModel;
    private int _validationErrorCount;

    public AttributeMsaModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = new AttributeMsaViewModel();
        DataContext = _viewModel;

        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Example: a field that turns invalid and then valid again adds 1 and then removes 1, so
        // the count returns to 0 and clears the flag.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
