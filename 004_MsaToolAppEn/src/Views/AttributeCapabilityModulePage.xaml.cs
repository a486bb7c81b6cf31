using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

/// <summary>
/// Module page: attribute capability.
/// </summary>
public partial class AttributeCapabilityModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly AttributeCapabilityViewModel _viewModel;
    /// <summary>
    /// The number of validation errors currently active anywhere on the page.
    /// </summary>
    private int _validationErrorCount;

    /// <summary>
    /// Page ready.
    /// </summary>
    /// <param name="hostFrame">MainWindow Frame for in-window navigation.</param>
    public AttributeCapabilityModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = new AttributeCapabilityViewModel();
        DataContext = _viewModel;
        // The handler sits on the page, so errors bubbling from every child binding arrive here.
        // WPF raises Validation.Error only for bindings with NotifyOnValidationError set.
        AddHandler(Validation.ErrorEvent, (EventHandler<ValidationErrorEventArgs>)OnValidationError);
    }

    /// <summary>
    /// Tracks value errors binding of number fields; keeps OK disabled during invalid input and lets validation
    /// run across the whole page without relying on LostFocus order between two fields.
    /// </summary>
    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Added counts up and Removed counts down. The count returns to 0 only when every error
        // has been cleared again.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    /// <summary>
    /// Back to start page.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // A fresh StartPage is created each time. This page's view model and its inputs are not
        // kept.
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    /// <summary>
    /// Switches to the attribute MSA module.
    /// </summary>
    private void Msa3Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new AttributeMsaModulePage(_hostFrame));
    }
}
