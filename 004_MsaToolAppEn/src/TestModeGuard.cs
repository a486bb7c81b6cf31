using System;
using System.Windows;
using MsaTool.Core.DataStorage;

namespace MsaTool.App.En
{
    /// <summary>
    /// Startup check of the test mode.
    /// </summary>
    internal static class TestModeGuard
    {
        /// <summary>
        /// Reads DataPaths.IsTestMode. With an invalid test-mode configuration the program
        /// exits right away without reading or writing any data.
        /// </summary>
        internal static bool PruefeOderBeenden()
        {
            // Only TestModeConfigurationException is caught. Any other exception from
            // DataPaths.IsTestMode propagates.
            try
            {
                return DataPaths.IsTestMode;
            }
            catch (TestModeConfigurationException fehler)
            {
                MessageBox.Show(
                    "The test mode is configured incorrectly. The program will exit without reading or writing any data.\n\n" +
                    MsaTool.App.En.Common.CoreMessages.TranslateText(fehler.Message),
                    "QM-Toolbox TEST MODE - aborted",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code 2 ends the process here, before any window opens. The return below
                // only satisfies the compiler.
                Environment.Exit(2);
                return false;
            }
        }
    }
}
