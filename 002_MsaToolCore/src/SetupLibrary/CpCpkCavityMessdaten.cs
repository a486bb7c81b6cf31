namespace MsaTool.Core.SetupLibrary;

/// <summary>
/// Messwerte einer Kavitaet im Mehrfachwerkzeug-Setup.
/// </summary>
public sealed record CpCpkCavityMessdaten
{
    public required string Name { get; init; }
    public required IReadOnlyList<double> Werte { get; init; }
}
