using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

/// <summary>
/// Module page: capability index Cp/Cpk.
/// </summary>
public partial class CpCpkModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly CpCpkViewModel _viewModel;
    /// <summary>
    /// Errors still active on the page, kept as a count rather than a flag because several fields
    /// can be invalid at once.
    /// </summary>
    private int _validationErrorCount;

    /// <summary>
    /// Page with a new view model.
    /// </summary>
    public CpCpkModulePage(Frame hostFrame) : this(hostFrame, new CpCpkViewModel(null, null))
    {
    }

    /// <summary>
    /// Page with a given view model.
    /// </summary>
    public CpCpkModulePage(Frame hostFrame, CpCpkViewModel viewModel)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Handled at page level, so errors from every number field bubble into the same counter.
        AddHandler(Validation.ErrorEvent, (EventHandler<ValidationErrorEventArgs>)OnValidationError);
    }

    /// <summary>
    /// Tracks value errors binding of number fields; keeps OK disabled during invalid input and lets validation
    /// run across the whole page without relying on LostFocus order between two fields.
    /// </summary>
    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // A field can report a new error before its old one is removed. The counter stays above 0
        // throughout, so OK never flickers on.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    /// <summary>
    /// Back to start page.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // A new StartPage is created. Input on this page is not carried over.
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    /// <summary>
    /// Switches to the Msa1 module.
    /// </summary>
    private void Msa1Button_Click(object sender, RoutedEventArgs e)
    {
        // Each module switch creates a new page with its own view model, so capability inputs are
        // not passed to the Msa1 page.
        _hostFrame.Navigate(new Msa1ModulePage(_hostFrame));
    }

    /// <summary>
    /// Switches to the Msa2 module.
    /// </summary>
    private void Msa2Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa2ModulePage(_hostFrame));
    }
}
