/*
 * Hosts the Cp/Cpk module in the shared frame, either with a view model passed in by the caller or
 * with a default one. It counts bubbling validation errors into HasValidationErrors. The buttons
 * navigate the frame to new start, MSA 1 or MSA 2 pages.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

public partial class CpCpkModulePage : Page
{
    private readonly Frame _hostFrame;
    private readonly CpCpkViewModel _viewModel;
    private int _validationErrorCount;

    /// <summary>
    /// The single-argument form builds a view model with both constructor arguments null and
    /// delegates to the two-argument constructor.
    /// </summary>
    public CpCpkModulePage(Frame hostFrame)
        : this(hostFrame, new CpCpkViewModel(null, null))
    {
    }

    public CpCpkModulePage(Frame hostFrame, CpCpkViewModel viewModel)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _viewModel = viewModel;
        DataContext = _viewModel;

        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>(OnValidationError));
    }

    private void OnValidationError(object sender, ValidationErrorEventArgs e)
    {
        // The count is shared by all fields on the page, so the flag clears only when every added
        // error has been removed.
        _validationErrorCount += e.Action == ValidationErrorEventAction.Added ? 1 : -1;
        _viewModel.HasValidationErrors = _validationErrorCount > 0;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    private void Msa1Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa1ModulePage(_hostFrame));
    }

    private void Msa2Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa2ModulePage(_hostFrame));
    }
}
