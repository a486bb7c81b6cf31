/*
 * Shows the MSA archive search, whose view model is built from the archive folder passed in; the
 * back button returns to the measurement lab area page, not to the start page.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

/// <summary>
/// Messsystemfähigkeit → Suche im MSA-Archiv.
/// </summary>
public partial class MsaArchivSuchePage : Page
{
    private readonly Frame _hostFrame;

    public MsaArchivSuchePage(Frame hostFrame, string archivOrdner)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        DataContext = new MsaArchivSucheViewModel(archivOrdner);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new MeasurementLabAreaPage(_hostFrame));
    }
}
