/*
 * Two immutable records hold a saved Cp/Cpk setup and the documents listed in its Dokumente. Both
 * use init-only members, so changes are made by copying with a with-expression.
 */
using System.Text.Json.Serialization;

namespace MsaTool.Core.SetupLibrary;

public sealed record CpCpkDokument
{
    public required string Bezeichnung { get; init; }
    public required string Dateipfad { get; init; }
    /// <summary>
    /// This is not required and has no default, so it stays null when omitted.
    /// </summary>
    public string Originalname { get; init; }
}

public sealed record CpCpkSetupRecord
{
    public required string Teilenummer { get; init; }
    public required CpCpkWerkzeugModus Werkzeugmodus { get; init; }
    public string Bauteil { get; init; } = "";
    public string Merkmal { get; init; } = "";
    public string Zeichnungsrevision { get; init; } = "";
    public string WerkzeugNummer { get; init; } = "";
    public string Pruefmittel { get; init; } = "";
    public string Maschine { get; init; } = "";
    public string PruefmittelNummer { get; init; } = "";
    public string Kalibrierzertifikat { get; init; } = "";
    public DateTime? KalibrierGueltigBis { get; init; }
    public double? Aufloesung { get; init; }
    /// <summary>
    /// This is evaluated for each new instance, giving today's local date at midnight, and JSON
    /// input overwrites it when present.
    /// </summary>
    public DateTime Datum { get; init; } = DateTime.Today;
    public string Abteilung { get; init; } = "";
    public string Pruefer { get; init; } = "";
    public double? Usl { get; init; }
    public double? Lsl { get; init; }
    public double? Nominal { get; init; }
    public double RequiredIndex { get; init; } = 1.33;
    public int SelectedMethodIndex { get; init; } = 3;
    public int SampleGroupSize { get; init; } = 5;
    public bool IsChronological { get; init; } = true;
    public string AbweichungMassnahme { get; init; } = "";
    public bool IsConditionallyReleased { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so equal values held in separate lists
    /// make the records unequal.
    /// </summary>
    public IReadOnlyList<double> Measurements { get; init; } = [];
    public IReadOnlyList<CpCpkCavityMessdaten> Cavities { get; init; } = [];
    public string ZeichnungDateipfad { get; init; } = "";
    public string ZeichnungOriginalname { get; init; } = "";
    public IReadOnlyList<CpCpkDokument> Dokumente { get; init; } = [];
    public required DateTime ErstelltAm { get; init; }
    public required DateTime GespeichertAm { get; init; }

    /// <summary>
    /// System.Text.Json skips this in both directions, so a deserialized record has Revision 0
    /// until it is set.
    /// </summary>
    [JsonIgnore]
    public long Revision { get; init; }
}
