namespace MsaTool.App.En.ViewModels;

/// <summary>Display line of a round correction of the series process capability module.</summary>
public sealed class SeriesKorrekturAnzeige
{
    public required string ZeitpunktText { get; init; }
    /// <summary>
    /// The cavity number is only shown for a multi-cavity tool. Otherwise NestText is "-".
    /// </summary>
    public required int Kavitaet { get; init; }

    /// <summary>True for a multi-cavity tool (nest column shown).</summary>
    public required bool MehrfachwerkzeugAnzeigen { get; init; }

    public required string AlterWertText { get; init; }
    public required string NeuerWertText { get; init; }
    public required string KorrigiertAmText { get; init; }

    /// <summary>Nest text ("Cavity n" if multi-cavity, otherwise "-").</summary>
    public string NestText => MehrfachwerkzeugAnzeigen ? $"Cavity {Kavitaet}" : "-";
}
