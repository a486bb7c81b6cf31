namespace MsaTool.App.En.ViewModels;

/// <summary>Display line of a measurement point that can be corrected in the round-correction dialog.</summary>
public sealed class SeriesMesswertKandidat
{
    /// <summary>Row ID of the measurement point (key of the correction).</summary>
    public required int RowIndex { get; init; }

    /// <summary>Display of the measuring (round) time.</summary>
    public required string ZeitpunktText { get; init; }
    /// <summary>
    /// The cavity number is only displayed when MehrfachwerkzeugAnzeigen is true.
    /// </summary>
    public required int Kavitaet { get; init; }

    /// <summary>True for a multi-cavity tool (nest column shown).</summary>
    public required bool MehrfachwerkzeugAnzeigen { get; init; }

    /// <summary>Current value.</summary>
    public required double Wert { get; init; }

    /// <summary>Nest text ("Cavity n" if multi-cavity, otherwise "-").</summary>
    public string NestText => MehrfachwerkzeugAnzeigen ? $"Cavity {Kavitaet}" : "-";

    /// <summary>
    /// The value is always shown with four decimals, e.g. 12.3 becomes "12.3000". The decimal
    /// separator follows the current culture.
    /// </summary>
    public string WertText => Wert.ToString("0.0000");
}
