namespace MsaTool.Core.DataStorage;

/// <summary>
/// Die Testmodus-Variable ist gesetzt, aber ungueltig. Die Software startet dann nicht.
/// </summary>
public sealed class TestModeConfigurationException : Exception
{
    public TestModeConfigurationException(string message) : base(message)
    {
    }
}
