namespace MsaTool.App.ViewModels;

/// <summary>
/// Ein Auswahlkandidat (Zeitstempel + Nest + alter Wert) fuer eine "Wert bearbeiten"-Anforderung.
/// </summary>
public sealed class SeriesMesswertKandidat
{
    public required int RowIndex { get; init; }

    public required string ZeitpunktText { get; init; }

    public required int Kavitaet { get; init; }

    /// <summary>False bei einem Einzelwerkzeug (Nest-Anzeige unterdrueckt).</summary>
    public required bool MehrfachwerkzeugAnzeigen { get; init; }

    public required double Wert { get; init; }

    public string NestText => MehrfachwerkzeugAnzeigen ? $"Nest {Kavitaet}" : "-";

    /// <summary>
    /// Always four decimals with the current culture's separator, e.g. 12.5 gives "12.5000" or
    /// "12,5000".
    /// </summary>
    public string WertText => Wert.ToString("0.0000");
}
