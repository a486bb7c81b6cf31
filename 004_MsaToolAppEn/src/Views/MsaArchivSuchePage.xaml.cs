/*
 * Wraps the given archive folder in a new view model set as data context; Back rebuilds the
 * measurement lab menu rather than the start page.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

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
