using System;
using System.Windows;
using MsaTool.Core.DataStorage;

namespace MsaTool.App;

/// <summary>
/// Liest die Testmodus-Kennung. Bei ungültiger Konfiguration: sofort Abbruch, kein
/// Fallback – nicht "irgendwas mit Normalmodus versuchen".
/// </summary>
internal static class TestModeGuard
{
    /// <summary>
    /// Only TestModeConfigurationException is handled. Any other exception from DataPaths
    /// propagates.
    /// </summary>
    internal static bool PruefeOderBeenden()
    {
        try
        {
            return DataPaths.IsTestMode;
        }
        catch (TestModeConfigurationException ex)
        {
            MessageBox.Show(
                "Der Testmodus ist ungueltig konfiguriert. Das Programm wird beendet, " +
                "ohne Daten zu lesen oder zu schreiben.\n\n" + ex.Message,
                "QM-Toolbox TESTMODUS - Abbruch",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Ends the process at once with exit code 2, so no data path is used afterwards.
            Environment.Exit(2);
            return false; // nicht erreichbar, Compiler-Hinweis
        }
    }
}
