namespace MsaTool.App.ViewModels;

/// <summary>
/// Ein protokollierter Wert-Korrekturvorgang ("Wert bearbeiten") fuer die Anzeige im Modul.
/// </summary>
public sealed class SeriesKorrekturAnzeige
{
    public required string ZeitpunktText { get; init; }

    public required int Kavitaet { get; init; }

    /// <summary>False bei einem Einzelwerkzeug (Nest-Anzeige unterdrueckt).</summary>
    public required bool MehrfachwerkzeugAnzeigen { get; init; }

    public required string AlterWertText { get; init; }

    public required string NeuerWertText { get; init; }

    /// <summary>Wann die Korrektur vorgenommen wurde.</summary>
    public required string KorrigiertAmText { get; init; }

    /// <summary>
    /// For a single-cavity tool "-" is shown, although Kavitaet is still set.
    /// </summary>
    public string NestText => MehrfachwerkzeugAnzeigen ? $"Nest {Kavitaet}" : "-";
}
