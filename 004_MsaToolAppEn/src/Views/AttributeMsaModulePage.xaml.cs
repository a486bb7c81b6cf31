using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

/// <summary>
/// Module page: Attribute MSA.
/// </summary>
public partial class AttributeMsaModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly AttributeMsaViewModel _viewModel;
    /// <summary>
    /// The count of validation errors still active on this page. Any value above 0 blocks OK.
    /// </summary>
    private int _validationErrorCount;

    /// <summary>
    /// Page ready.
    /// </summary>
    /// <param name="hostFrame">MainWindow Frame for in-window navigation.</param>
    public AttributeMsaModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = new AttributeMsaViewModel();
        DataContext = _viewModel;
        // Registered on the page so bubbled Validation.Error events from all fields are counted in
        // one place.
        AddHandler(Validation.ErrorEvent, (EventHandler<ValidationErrorEventArgs>)OnValidationError);
    }

    /// <summary>
    /// Tracks value errors binding of number fields; keeps OK disabled during invalid input and lets validation
    /// run across the whole page without relying on LostFocus order between two fields.
    /// </summary>
    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Every Added needs a matching Removed. Otherwise the count stays above 0 and OK remains
        // disabled.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    /// <summary>
    /// Back to start page.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Navigating back builds a new StartPage and drops this page's view model.
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
