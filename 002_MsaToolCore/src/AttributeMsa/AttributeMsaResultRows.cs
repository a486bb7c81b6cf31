namespace MsaTool.Core.AttributeMsa;

/// <summary>
/// Per-operator result; both rates are fractions in 0..1 over that operator's parts, not
/// percentages.
/// </summary>
public sealed record AttributeMsaAppraiserResult
{
    /// <summary>
    /// Same 1-based number as the OperatorNumber of the input measurements.
    /// </summary>
    public required int OperatorNumber { get; init; }

    /// <summary>Wiederholungsgenauigkeit (Selbst-Uebereinstimmung) ueber Teile — Minitab-"Within Appraiser"</summary>
    public required double RepeatabilityPercent { get; init; }

    /// <summary>Uebereinstimmung mit dem bekannten Standard ueber Teile — Minitab-"Each Appraiser vs Standard"</summary>
    public required double AgreementPercent { get; init; }

    /// <summary>Cohens Kappa gegen den Referenzwert — null, falls nicht berechenbar</summary>
    public required double? KappaVsReference { get; init; }
}

/// <summary>
/// Eine Zeile in der Vergleichsbeurteilungs-Tabelle: ein Teil, ein Pruefer, alle seine
/// Wiederholungen. <see cref="IsSelfConsistent"/> und <see cref="MatchesReference"/>
/// bewerten die Zeile — nur beides zusammen bewertet einen Pruefer als bestanden.
/// </summary>
public sealed record AttributeMsaPartRow
{
    /// <summary>
    /// Part and operator numbers are 1-based, as assigned by the calculator.
    /// </summary>
    public required int PartNumber { get; init; }
    /// <summary>
    /// true means Gut, false means Schlecht.
    /// </summary>
    public required bool Reference { get; init; }
    public required int OperatorNumber { get; init; }
    /// <summary>
    /// An empty list counts as self-consistent but never matches the reference; the calculator
    /// always supplies RepetitionCount trials, at least 2.
    /// </summary>
    public required IReadOnlyList<bool> Trials { get; init; }

    /// <summary>true wenn alle Wiederholungen derselbe Wert sind (konsistent, unabhaengig vom Referenzwert)</summary>
    public bool IsSelfConsistent => Trials.Distinct().Count() <= 1;

    /// <summary>true wenn konsistent UND gleich dem Referenzwert (passt zur Referenz)</summary>
    public bool MatchesReference => IsSelfConsistent && Trials.Count > 0 && Trials[0] == Reference;
}
