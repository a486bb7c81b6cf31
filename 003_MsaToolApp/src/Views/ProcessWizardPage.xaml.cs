/*
 * Lets the user choose between variable and attributive analysis and then opens the matching
 * module page in the host frame. Card clicks run the view model's selection commands.
 * ProceedToModule_Click reads the resulting flags and copies MsaDone into the new page's view
 * model before navigating. The MSA card handlers navigate directly without using the view model.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

/// <summary>
/// Code-behind für den Prozess-Assistenten.
/// Dient als einfache Navigation zur Auswahl des Analysetyps.
/// </summary>
public partial class ProcessWizardPage : Page
{
    private readonly Frame _hostFrame;

    public ProcessWizardPage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        DataContext = new ProcessWizardViewModel();
    }

    /// <summary>
    /// The cast relies on DataContext still holding the ProcessWizardViewModel set in the
    /// constructor.
    /// </summary>
    private ProcessWizardViewModel ViewModel => (ProcessWizardViewModel)DataContext;

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    private void VariableCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ViewModel.SelectVariableCommand.Execute(null);
    }

    private void AttributiveCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        ViewModel.SelectAttributiveCommand.Execute(null);
    }

    private void Msa1Card_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa1ModulePage(_hostFrame));
    }

    private void Msa2Card_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new Msa2ModulePage(_hostFrame));
    }

    private void AttributeMsaCard_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new AttributeMsaModulePage(_hostFrame));
    }

    private void ProceedToModule_Click(object sender, RoutedEventArgs e)
    {
        // Variable takes precedence if both flags are set; if neither is set, the click does
        // nothing.
        if (ViewModel.IsVariableSelected)
        {
            if (ViewModel.IsMultiCavitySelected)
            {
                CpCpkMultiModulePage multiPage = new(_hostFrame);
                // The pattern match skips the MsaDone hand-over when the page's DataContext is not
                // the expected view model type, but navigation still happens.
                if (multiPage.DataContext is ViewModels.CpCpkMultiViewModel multiVm)
                {
                    multiVm.MsaDoneAtEntry = ViewModel.MsaDone;
                }
                _hostFrame.Navigate(multiPage);
            }
            else
            {
                CpCpkModulePage cpCpkPage = new(_hostFrame);
                if (cpCpkPage.DataContext is ViewModels.CpCpkViewModel cpCpkVm)
                {
                    cpCpkVm.MsaDoneAtEntry = ViewModel.MsaDone;
                }
                _hostFrame.Navigate(cpCpkPage);
            }
        }
        else if (ViewModel.IsAttributiveSelected)
        {
            AttributeCapabilityModulePage attrPage = new(_hostFrame);
            // The same hand-over is used as for the variable pages, so the attribute capability
            // module also receives the MsaDone state from the wizard.
            if (attrPage.DataContext is ViewModels.AttributeCapabilityViewModel attrVm)
            {
                attrVm.MsaDoneAtEntry = ViewModel.MsaDone;
            }
            _hostFrame.Navigate(attrPage);
        }
    }
}
