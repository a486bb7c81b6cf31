/*
 * Administrator page shown in the main frame and bound to a new AdminViewModel; it keeps the host
 * frame only for returning.
 */
using System.Windows.Controls;
using MsaTool.App.En.ViewModels;

namespace MsaTool.App.En.Views
{
    /// <summary>
    /// Administrator area, reachable from the start screen.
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

        private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Navigates to a new StartPage rather than going back, so the start screen is rebuilt.
            _hostFrame.Navigate(new StartPage(_hostFrame));
        }
    }
}
