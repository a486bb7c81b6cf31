/*
 * Entry page that creates the setup and series repositories for one product folder and hands them
 * to the area pages that need them. Other areas get only the frame. The admin area opens only
 * after a PIN dialog owned by the hosting window returns true.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.Administration;
using MsaTool.Core.SetupLibrary;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.Views;

public partial class StartPage : Page
{
    /// <summary>
    /// The same folder name goes to every ForProduct factory here, so setups, series data and the
    /// admin PIN share one product.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox";

    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository _setupRepository;
    private readonly SeriesRepository _seriesRepository;

    public StartPage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        // Repositories are created per StartPage instance, so each navigation that builds a new
        // StartPage creates them again.
        _setupRepository = CpCpkSetupRepository.ForProduct(ProductFolderName);
        _seriesRepository = SeriesRepository.ForProduct(ProductFolderName);
    }

    private void ProcessWizardButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new ProcessWizardPage(_hostFrame));
    }

    private void DevelopmentAreaButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new DevelopmentAreaPage(_hostFrame, _setupRepository));
    }

    private void ProductionAreaButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new ProductionAreaPage(_hostFrame, _seriesRepository));
    }

    private void MeasurementLabAreaButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new MeasurementLabAreaPage(_hostFrame));
    }

    private void SetupUebersichtButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new SetupUebersichtPage(_hostFrame, _setupRepository, _seriesRepository));
    }

    private void AdminButton_Click(object sender, RoutedEventArgs e)
    {
        var pinRepository = AdminPinRepository.ForProduct(ProductFolderName);
        var pinService = new AdminPinService(pinRepository, null);
        // Owner ties the modal dialog to the window that hosts this page.
        var gate = new AdminPinGateWindow(pinService)
        {
            Owner = Window.GetWindow(this),
        };
        // ShowDialog returns a nullable bool, and only an explicit true navigates. Cancelling or
        // closing the dialog leaves the start page shown.
        if (gate.ShowDialog() == true)
        {
            _hostFrame.Navigate(new AdminModulePage(_hostFrame));
        }
    }
}
