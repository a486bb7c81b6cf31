/*
 * Hosts the setup overview. The constructor hands the frame, both optional repositories and an
 * optional module filter to the view model, and keeps only the page to return to.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;
using MsaTool.Core.SetupLibrary;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.Views;

public partial class SetupUebersichtPage : Page
{
    private readonly Frame _hostFrame;
    private readonly Page? _herkunftsSeite;

    public SetupUebersichtPage(Frame hostFrame, CpCpkSetupRepository? setupRepository,
        SeriesRepository? seriesRepository, string? modulFilter = null, Page? herkunftsSeite = null)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _herkunftsSeite = herkunftsSeite;
        DataContext = new SetupUebersichtViewModel(hostFrame, setupRepository, seriesRepository, modulFilter);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Without an origin page, as when opened from the start page, back builds a fresh
        // StartPage.
        _hostFrame.Navigate(_herkunftsSeite ?? new StartPage(_hostFrame));
    }
}
