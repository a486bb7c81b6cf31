/*
 * Navigation page that passes its host frame and series repository on. One button opens the series
 * chooser with both, and the back button replaces the page with a fresh start page.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.Views;

public partial class ProductionAreaPage : Page
{
    private readonly Frame _hostFrame;
    private readonly SeriesRepository _seriesRepository;

    public ProductionAreaPage(Frame hostFrame, SeriesRepository seriesRepository)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        _seriesRepository = seriesRepository;
    }

    private void SeriesButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new SeriesChooserPage(_hostFrame, _seriesRepository));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // A new StartPage is built instead of going back in the frame journal, so its constructor
        // runs again and creates its repositories anew.
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
