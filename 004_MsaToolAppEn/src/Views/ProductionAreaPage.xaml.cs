using System.Windows;
using System.Windows.Controls;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.Views;

/// <summary>
/// Production Monitoring area: control series via SPC measurements (Cp/Cpk). Entry point
/// for the control series path.
/// </summary>
public partial class ProductionAreaPage : Page
{
    private readonly Frame _hostFrame;
    private readonly SeriesRepository _seriesRepository;

    /// <summary>
    /// The repository is passed in rather than created here, so the series pages reached from this
    /// area share the instance the start page built.
    /// </summary>
    public ProductionAreaPage(Frame hostFrame, SeriesRepository seriesRepository)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _seriesRepository = seriesRepository;
    }

    private void SeriesButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new SeriesChooserPage(_hostFrame, _seriesRepository));

    private void BackButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new StartPage(_hostFrame));
}
