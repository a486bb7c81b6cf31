using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

/// <summary>
/// Module page: capability index Cp/Cpk (multiple parts) — several capability analyses in one report.
/// </summary>
public partial class CpCpkMultiModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly CpCpkMultiViewModel _viewModel;
    private int _validationErrorCount;

    /// <summary>
    /// Page with a new view model.
    /// </summary>
    public CpCpkMultiModulePage(Frame hostFrame) : this(hostFrame, new CpCpkMultiViewModel(null, null))
    {
    }

    /// <summary>
    /// Page with a given view model.
    /// </summary>
    public CpCpkMultiModulePage(Frame hostFrame, CpCpkMultiViewModel viewModel)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = viewModel;
        DataContext = _viewModel;
        // The page-level handler catches the bubbled Validation.Error events of all fields,
        // including the per-part ones.
        AddHandler(Validation.ErrorEvent, (EventHandler<ValidationErrorEventArgs>)OnValidationError);
    }

    /// <summary>
    /// Tracks value errors binding of number fields; keeps OK disabled during invalid input and lets validation
    /// run across the whole page without relying on LostFocus order between two fields.
    /// </summary>
    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // Added raises and Removed lowers the count. OK is enabled again only when no error
        // remains anywhere on the page.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    /// <summary>
    /// Back to start page.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    /// <summary>
    /// Switches to the Msa1 module.
    /// </summary>
    private void Msa1Button_Click(object sender, RoutedEventArgs e)
    {
        // The new Msa1 page gets a view model of its own. The multi-part inputs here are not
        // handed over.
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
