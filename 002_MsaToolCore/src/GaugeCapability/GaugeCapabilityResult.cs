namespace MsaTool.Core.GaugeCapability;

/// <summary>
/// Ergebnis der Messmittelfaehigkeit (MSA Verfahren 1).
/// </summary>
public sealed record GaugeCapabilityResult
{
    public required double Mean { get; init; }

    /// <summary>
    /// Standardabweichung der Messwerte (n − 1).
    /// </summary>
    public required double StdDev { get; init; }

    public required int SampleSize { get; init; }

    public required double Cg { get; init; }

    public required double Cgk { get; init; }

    public required double RequiredIndex { get; init; }

    /// <summary>
    /// Both Cg and Cgk must reach the requirement.
    /// </summary>
    public bool IsCapable => Cg >= RequiredIndex && Cgk >= RequiredIndex;
}
