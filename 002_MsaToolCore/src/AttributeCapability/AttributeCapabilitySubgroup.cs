namespace MsaTool.Core.AttributeCapability;

/// <summary>
/// Both calculators require InspectedCount &gt; 0 and DefectCount &gt;= 0. Binomial capability also
/// rejects defects above the inspected count.
/// </summary>
public sealed record AttributeCapabilitySubgroup
{
    /// <summary>Anzeigebezeichnung der Subgruppe, z. B. "Woche 17" oder ein Zeitraumsname.</summary>
    public required string Label { get; init; }

    /// <summary>Anzahl gepruefter bzw. produzierter Teile (Stichprobengroesse n).</summary>
    public required int InspectedCount { get; init; }

    /// <summary>Anzahl gefundener Fehler in der Subgruppe.</summary>
    public required int DefectCount { get; init; }
}
