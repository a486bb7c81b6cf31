/*
 * Wizard page for choosing between a variable and an attributive path and then opening the
 * matching capability module. Clicks on the selection cards are forwarded to the view model's
 * commands, while the MSA cards navigate the host frame straight to their module pages. On
 * proceed, the view model's selection flags pick the target page, and MsaDone is copied into that
 * page's view model before navigation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MsaTool.App.En.Views;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views;

public partial class ProcessWizardPage : System.Windows.Controls.Page
{
    private readonly Frame _hostFrame;

    public ProcessWizardPage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        DataContext = new ProcessWizardViewModel();
    }

    /// <summary>
    /// Throws InvalidCastException if DataContext ever holds another type; the constructor sets it
    /// to the wizard view model.
    /// </summary>
    private ProcessWizardViewModel ViewModel => (ProcessWizardViewModel)DataContext;

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }

    private void VariableCard_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel.SelectVariableCommand.Execute(null);
    }

    private void AttributiveCard_Click(object sender, MouseButtonEventArgs e)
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

    /// <summary>
    /// Variable is checked before attributive, so if both flags were true the variable branch wins;
    /// if neither is set, the click does nothing.
    /// </summary>
    private void ProceedToModule_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsVariableSelected)
        {
            if (ViewModel.IsMultiCavitySelected)
            {
                // Pass the MSA status along to the multi-cavity module.
                var multiPage = new CpCpkMultiModulePage(_hostFrame);
                // The type test skips the hand-over instead of failing when the page's data
                // context is not the expected view model; navigation still takes place.
                if (multiPage.DataContext is MsaTool.App.En.ViewModels.CpCpkMultiViewModel multiViewModel)
                {
                    multiViewModel.MsaDoneAtEntry = ViewModel.MsaDone;
                }
                _hostFrame.Navigate(multiPage);
            }
            else
            {
                var cpCpkPage = new CpCpkModulePage(_hostFrame);
                if (cpCpkPage.DataContext is CpCpkViewModel cpCpkViewModel)
                {
                    cpCpkViewModel.MsaDoneAtEntry = ViewModel.MsaDone;
                }
                _hostFrame.Navigate(cpCpkPage);
            }
        }
        else if (ViewModel.IsAttributiveSelected)
        {
            var capabilityPage = new AttributeCapabilityModulePage(_hostFrame);
            if (capabilityPage.DataContext is MsaTool.App.En.ViewModels.AttributeCapabilityViewModel capabilityViewModel)
            {
                capabilityViewModel.MsaDoneAtEntry = ViewModel.MsaDone;
            }
            _hostFrame.Navigate(capabilityPage);
        }
    }
}
