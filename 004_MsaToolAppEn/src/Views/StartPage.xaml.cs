/*
 * Start menu of the app. It builds the setup and series repositories from the English data root
 * and hands them to the area pages that need them, while the process wizard and measurement lab
 * pages get only the frame. The admin module opens only after a PIN dialog succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.En.Administration;
using MsaTool.App.En.Common;
using MsaTool.Core.SeriesCapability;
using MsaTool.Core.SetupLibrary;

namespace MsaTool.App.En.Views;

public partial class StartPage : Page
{
    /// <summary>
    /// Product folder name from which the admin PIN repository is resolved.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox English";

    private readonly Frame _hostFrame;
    private readonly CpCpkSetupRepository _setupRepository;
    private readonly SeriesRepository _seriesRepository;

    public StartPage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        // Back buttons elsewhere create a new StartPage, so both repositories are rebuilt from the
        // current data root each time the start menu is shown.
        _setupRepository = CpCpkSetupRepository.ForRoot(EnDataRoot.Current());
        _seriesRepository = SeriesRepository.ForRoot(EnDataRoot.Current());
    }

    private void ProcessWizardButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new ProcessWizardPage(_hostFrame));

    private void DevelopmentAreaButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new DevelopmentAreaPage(_hostFrame, _setupRepository));

    private void ProductionAreaButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new ProductionAreaPage(_hostFrame, _seriesRepository));

    private void MeasurementLabAreaButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new MeasurementLabAreaPage(_hostFrame));

    private void SetupUebersichtButton_Click(object sender, RoutedEventArgs e)
        => _hostFrame.Navigate(new SetupUebersichtPage(_hostFrame, _setupRepository, _seriesRepository));

    private void AdminButton_Click(object sender, RoutedEventArgs e)
    {
        var pinService = new AdminPinService(AdminPinRepository.ForProduct(ProductFolderName), null);
        var pinDialog = new AdminPinGateWindow(pinService) { Owner = Window.GetWindow(this) };
        // ShowDialog returns a nullable bool, and only true opens the admin module. Closing or
        // cancelling the PIN dialog leaves the user on this page.
        if (pinDialog.ShowDialog() == true)
            _hostFrame.Navigate(new AdminModulePage(_hostFrame));
    }
}
