/*
 * Hosts the administration module in the shared frame with an AdminViewModel as data context, and
 * the back button replaces it with a new start page in that frame.
 */
using System.Windows;
using System.Windows.Controls;
using MsaTool.App.ViewModels;

namespace MsaTool.App.Views;

/// <summary>
/// Seite des Administrationsmoduls. "Zurück" führt zur Startseite.
/// </summary>
public partial class AdminModulePage : Page
{
    private readonly Frame _hostFrame;

    public AdminModulePage(Frame hostFrame)
    {
        InitializeComponent();
        _hostFrame = hostFrame;
        DataContext = new AdminViewModel();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        _hostFrame.Navigate(new StartPage(_hostFrame));
    }
}
