namespace MsaTool.App.En.ViewModels;

/// <summary>Display line of the round history (one entry per round).</summary>
public sealed record SeriesHistorieRundeAnzeige
{
    /// <summary>Round number.</summary>
    public required int RundeNr { get; init; }

    /// <summary>When the round was recorded.</summary>
    public required string ZeitpunktText { get; init; }

    /// <summary>All recorded values of the round.</summary>
    public required string WerteText { get; init; }

    /// <summary>Overall average of the round.</summary>
    public required string MittelwertText { get; init; }
}
