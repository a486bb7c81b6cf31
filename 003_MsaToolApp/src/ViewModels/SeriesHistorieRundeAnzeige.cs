namespace MsaTool.App.ViewModels;

/// <summary>
/// Eine gespeicherte Messrunde (eine Zeitstempelzeile) samt ihrer Messwerte
/// als Anzeigetexte.
/// </summary>
public sealed record SeriesHistorieRundeAnzeige
{
    public required int RundeNr { get; init; }

    /// <summary>
    /// All fields arrive as finished display text; this record formats nothing itself.
    /// </summary>
    public required string ZeitpunktText { get; init; }

    public required string WerteText { get; init; }

    public required string MittelwertText { get; init; }
}
