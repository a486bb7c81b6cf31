/*
 * Immutable settings of one series: Teilenummer and ErstelltAm must be set at creation, and every
 * other field falls back to an empty string, null or a fixed default.
 */
namespace MsaTool.Core.SeriesCapability;

public sealed record SeriesSetup
{
    public required string Teilenummer { get; init; }
    public string Bauteil { get; init; } = "";
    public string Merkmal { get; init; } = "";
    public string Zeichnungsrevision { get; init; } = "";
    public string Pruefmittel { get; init; } = "";
    public string Maschine { get; init; } = "";
    public string PruefmittelNummer { get; init; } = "";
    public string Kalibrierzertifikat { get; init; } = "";
    public DateTime? KalibrierGueltigBis { get; init; }
    public double? Aufloesung { get; init; }
    public string Abteilung { get; init; } = "";
    public string Pruefer { get; init; } = "";
    public double? Usl { get; init; }
    public double? Lsl { get; init; }
    public double? Nominal { get; init; }
    public double RequiredIndex { get; init; } = 1.33;
    /// <summary>
    /// The default of 5 lies inside the 1 to 10 range that SeriesSetupValidation accepts, but the
    /// record itself does not check values set here.
    /// </summary>
    public int SampleGroupSize { get; init; } = 5;
    public SeriesWerkzeugModus Werkzeugmodus { get; init; } = SeriesWerkzeugModus.Einzelmerkmal;
    public int Kavitaetenanzahl { get; init; } = 1;
    public string? ZeichnungDateipfad { get; init; }
    public string? ZeichnungOriginalname { get; init; }
    /// <summary>
    /// Defaults to an empty list, not null; record equality compares this list by reference, so
    /// separate list instances make setups unequal.
    /// </summary>
    public IReadOnlyList<SeriesDokument> Dokumente { get; init; } = [];
    public required DateTime ErstelltAm { get; init; }
}
