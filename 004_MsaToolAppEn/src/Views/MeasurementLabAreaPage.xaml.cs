/*
 * Measurement lab menu page: each button creates a new page bound to the same host frame and
 * navigates to it, and Back returns to a new start page. The archive search button first loads the
 * admin settings for a fixed product folder and passes the archive folder stored there to the
 * search page.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.Administration;

namespace MsaTool.App.En.Views;

public partial class MeasurementLabAreaPage : Page
{
    /// <summary>
    /// Decides which product's admin settings are loaded, so the search page receives whatever
    /// archive folder those settings hold.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox English";

    private readonly Frame _hostFrame;

    public MeasurementLabAreaPage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
    }

    private void MsaArchivSucheButton_Click(object sender, RoutedEventArgs e)
    {
        // Load the admin-configured archive folder and open the search page directly -
        // the folder was chosen centrally in the admin software, no second path prompt.
        var adminSettings = AdminSettingsRepository.ForProduct(ProductFolderName).Load();
        _hostFrame.Navigate(new MsaArchivSuchePage(_hostFrame, adminSettings.MsaArchivOrdner));
    }

    private void Msa1Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa1ModulePage(_hostFrame));
    }

    private void Msa2Button_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa2ModulePage(_hostFrame));
    }

    private void AttributeMsaButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new AttributeMsaModulePage(_hostFrame));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
