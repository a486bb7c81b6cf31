namespace MsaTool.Core.AttributeMsa;

/// <summary>
/// Eingabe fuer die Attribut-Vergleichsbeurteilung (Gut/Schlecht). Alle Teile, alle
/// Pruefer und alle Wiederholungen muessen vorhanden sein (kein fehlender Wert erlaubt),
/// und die Referenz-Zugehoerigkeit ist je Teil fest hinterlegt. "Gut" wird als <c>true</c>
/// kodiert, "Schlecht" als <c>false</c> — entsprechend alle <see cref="AttributeMsaMeasurement"/>-Werte.
/// </summary>
public sealed class AttributeMsaInput
{
    /// <summary>Alle Ablesungen. Genau PartCount x OperatorCount x RepetitionCount Stueck.</summary>
    public required IReadOnlyList<AttributeMsaMeasurement> Measurements { get; init; }

    /// <summary>Referenz-Zugehoerigkeit je Teil (1-basiert per Position, Index 0 = Teil 1). true = "Gut".</summary>
    public required IReadOnlyList<bool> ReferenceValues { get; init; }

    /// <summary>Anzahl Teile (1..n)</summary>
    public required int PartCount { get; init; }

    /// <summary>Anzahl Pruefer (1..k)</summary>
    public required int OperatorCount { get; init; }

    /// <summary>Anzahl Wiederholungen je Teil x Pruefer (1..m)</summary>
    public required int RepetitionCount { get; init; }
}

/// <summary>
/// Eine einzelne Ablesung: welcher Teil, welcher Pruefer hat welchen Wert bei welcher Wiederholung festgestellt.
/// <c>Value = true</c> heisst "Gut", <c>false</c> heisst "Schlecht".
/// </summary>
public sealed record AttributeMsaMeasurement(int PartNumber, int OperatorNumber, int Repetition, bool Value);
