/*
 * Opens the measurement-system modules from one page, with each button navigating the shared host
 * frame to a new page instance.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.Core.Administration;

namespace MsaTool.App.Views;

/// <summary>
/// Messsystemfähigkeit — Einstiegspunkt für alle MSA-bezogenen Module
/// (MSA 1, MSA 2, Attribute MSA, MSA-Archiv).
/// </summary>
public partial class MeasurementLabAreaPage : Page
{
    /// <summary>
    /// Passed to AdminSettingsRepository.ForProduct to locate the admin settings.
    /// </summary>
    private const string ProductFolderName = "QM-Toolbox";

    private readonly Frame _hostFrame;

    public MeasurementLabAreaPage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
    }

    private void MsaArchivSucheButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings are loaded on every click, so a changed archive folder takes effect the next
        // time the search page opens; only MsaArchivOrdner is passed on.
        AdminSettings settings = Administration.AdminSettingsRepository.ForProduct(ProductFolderName).Load();
        _hostFrame.Navigate(new MsaArchivSuchePage(_hostFrame, settings.MsaArchivOrdner));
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
