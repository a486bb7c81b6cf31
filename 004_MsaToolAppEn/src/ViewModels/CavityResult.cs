/*
 * Holds the measured values and capability result for one cavity and turns them into display text.
 * The sigma, Cp, Cpk and expected ppm texts show "n/a" unless short-term capability is available.
 * The normality text shows "n/a" unless a normality check could be computed.
 */
using MsaTool.Core.ProcessCapability;

namespace MsaTool.App.En.ViewModels;

/// <summary>Per-cavity capability of one model part.</summary>
public sealed record CavityResult
{
    public required string Name { get; init; }
    public required IReadOnlyList<double> Values { get; init; }
    public required CapabilityResult Capability { get; init; }

    /// <summary>
    /// Min and Max return 0 for an empty value list instead of letting Enumerable.Min or Max throw,
    /// so Range is then 0 as well.
    /// </summary>
    public double Min => Values.Count > 0 ? Values.Min() : 0;
    public double Max => Values.Count > 0 ? Values.Max() : 0;
    public double Range => Max - Min;

    public string NormalityShortText
        => Capability.Normality.IsComputable
            ? (Capability.Normality.IsNormal ? "not rejected" : "rejected")
            : "n/a";

    public string BewertungText
        => Common.CapabilityLabels.StatusText(Capability.StatusCategory);


    public string SigmaWithinText
        => Capability.IsShortTermAvailable ? $"{Capability.StdDevShortTerm:0.00000}" : "n/a";

    public string CpText
        => Capability.IsShortTermAvailable ? $"{Capability.Cp:0.000}" : "n/a";

    public string CpkText
        => Capability.IsShortTermAvailable ? $"{Capability.Cpk:0.000}" : "n/a";

    public string PpmWithinText
        => Capability.IsShortTermAvailable ? $"{Capability.PpmExpectedWithin:0.0}" : "n/a";
}
