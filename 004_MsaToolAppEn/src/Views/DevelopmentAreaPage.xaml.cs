/*
 * Development area menu: each click handler builds a fresh page and navigates the host frame to
 * it, passing that same frame on so the target page can navigate further. Both Cp/Cpk buttons open
 * the same setup chooser with the shared repository and differ only in the mode value they pass.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.Views;

public partial class DevelopmentAreaPage : Page
{
    private readonly Frame _hostFrame;
    /// <summary>
    /// Only handed on to the setup chooser pages; this page never reads it itself.
    /// </summary>
    private readonly CpCpkSetupRepository _setupRepository;

    public DevelopmentAreaPage(Frame hostFrame, CpCpkSetupRepository setupRepository)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _setupRepository = setupRepository;
    }

    private void CpCpkButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new CpCpkSetupChooserPage(_hostFrame, _setupRepository, CpCpkWerkzeugModus.Einzelmerkmal));
    }

    private void CpCpkMultiButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new CpCpkSetupChooserPage(_hostFrame, _setupRepository, CpCpkWerkzeugModus.Mehrfachwerkzeug));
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
