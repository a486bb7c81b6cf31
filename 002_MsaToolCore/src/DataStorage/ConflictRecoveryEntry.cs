namespace MsaTool.Core.DataStorage;

/// <summary>
/// Lokale Sicherung ungespeicherter Eingaben, wenn das Speichern in die Bibliothek an einem
/// Konflikt oder Ausfall scheitert. Genau eines von <see cref="Runde"/> und
/// <see cref="Kavitaeten"/> ist bei Serien gefuellt.
/// </summary>
public sealed record ConflictRecoveryEntry
{
    /// <summary>Formatversion, die diese Programmversion schreibt und hoechstens liest.</summary>
    public const int AktuelleFormatversion = 1;

    public int Formatversion { get; init; } = AktuelleFormatversion;

    /// <summary>"Serie", "CpCpk" oder "CpCpkMehrfach".</summary>
    public required string Art { get; init; }

    /// <summary>Getrimmte Teilenummer.</summary>
    public required string Schluessel { get; init; }

    public string Grund { get; init; } = "";

    /// <summary>Der ganze Datensatz bzw. die Maske als JSON.</summary>
    public string DatenJson { get; init; } = "";

    public long ErwarteteRevision { get; init; }

    public int SampleGroupSize { get; init; }

    /// <summary>Name des SeriesWerkzeugModus (ToString).</summary>
    public string Werkzeugmodus { get; init; } = "";

    public int Kavitaetenanzahl { get; init; }

    public double?[]? Runde { get; init; }

    public double?[][]? Kavitaeten { get; init; }
}
