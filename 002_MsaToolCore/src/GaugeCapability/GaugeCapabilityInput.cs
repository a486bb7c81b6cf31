namespace MsaTool.Core.GaugeCapability;

/// <summary>
/// Eingabe der Messmittelfaehigkeit (MSA Verfahren 1): wiederholte Messungen eines Normals.
/// </summary>
public sealed record GaugeCapabilityInput
{
    public required IReadOnlyList<double> Measurements { get; init; }

    /// <summary>
    /// Referenzwert des Normals.
    /// </summary>
    public double ReferenceValue { get; init; }

    public double UpperSpecLimit { get; init; }

    public double LowerSpecLimit { get; init; }

    /// <summary>
    /// Mindestanforderung fuer Cg und Cgk.
    /// </summary>
    public double RequiredIndex { get; init; } = 1.33;
}
