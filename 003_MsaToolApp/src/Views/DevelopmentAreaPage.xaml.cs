/*
 * Routes the development area's buttons to their next pages, each replacing the content of the
 * shared host frame. Both CP/CPK buttons open the same setup chooser page with the frame and setup
 * repository, and differ only in the CpCpkWerkzeugModus value they pass; the attribute capability
 * and back buttons need only the frame.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.Views;

/// <summary>
/// Développement — trois actions distinctes : CP/CPK, CP/CPK multi-cavités et
/// étude attributive de capabilité.
/// </summary>
public partial class DevelopmentAreaPage : Page
{
    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository _setupRepository;

    /// <summary>
    /// Frame and repository are kept so that pages opened later navigate within the same frame and
    /// read setups from the same repository.
    /// </summary>
    public DevelopmentAreaPage(Frame hostFrame, CpCpkSetupRepository setupRepository)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _setupRepository = setupRepository;
    }

    private void CpCpkButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(
            new CpCpkSetupChooserPage(
                _hostFrame,
                _setupRepository,
                CpCpkWerkzeugModus.Einzelmerkmal));
    }

    private void CpCpkMultiButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(
            new CpCpkSetupChooserPage(
                _hostFrame,
                _setupRepository,
                CpCpkWerkzeugModus.Mehrfachwerkzeug));
    }

    private void AttributeCapabilityButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new AttributeCapabilityModulePage(_hostFrame));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
