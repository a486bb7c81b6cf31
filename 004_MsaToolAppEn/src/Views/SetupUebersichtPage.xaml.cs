using System.Windows.Controls;
using MsaTool.App.En.ViewModels;
using MsaTool.Core.SeriesCapability;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.Views;

/// <summary>
/// Overview of all saved setups and SPC/Cpk configurations.
/// </summary>
public partial class SetupUebersichtPage : Page
{
    private readonly Frame _hostFrame;
    /// <summary>
    /// Optional; when null, Back opens a new start page instead.
    /// </summary>
    private readonly Page? _herkunftsSeite;

    public SetupUebersichtPage(Frame hostFrame, CpCpkSetupRepository setupRepository,
        SeriesRepository seriesRepository, string? modulFilter = null, Page? herkunftsSeite = null)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _herkunftsSeite = herkunftsSeite;
        // modulFilter is passed through unchanged to the view model, which builds the list shown.
        DataContext = new SetupUebersichtViewModel(hostFrame, setupRepository, seriesRepository, modulFilter);
    }

    // Back to the page we came from (e.g. the part number entry of the Production Monitoring)
    // rather than always to the start page - otherwise the part number list selection is lost.
    private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        => _hostFrame.Navigate(_herkunftsSeite ?? new StartPage(_hostFrame));
}
