/*
 * Hosts the attribute capability module in the shared frame, with a new view model as its data
 * context. Bubbling binding validation errors are counted so that the view model knows when any
 * field is invalid. The buttons navigate the same frame to new start or attribute MSA pages.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

public partial class AttributeCapabilityModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly AttributeCapabilityViewModel _viewModel;
    private int _validationErrorCount;

    public AttributeCapabilityModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = new AttributeCapabilityViewModel();
        DataContext = _viewModel;

        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Added counts up and Removed counts down. With two invalid fields the count is 2, fixing
        // one leaves 1, and the flag stays true.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    private void Msa3Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new AttributeMsaModulePage(_hostFrame));
    }
}
