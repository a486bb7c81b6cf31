/*
 * Pairs one cavity's measured values with its capability result and derives display texts for a
 * results table. Min, Max and Range return 0 for an empty value list. The short-term figures show
 * "n/v" whenever Capability reports them as unavailable.
 */
using MsaTool.App.Common;
using MsaTool.Core.ProcessCapability;

namespace MsaTool.App.ViewModels;

public sealed record CavityResult
{
    public required string Name { get; init; }

    public required IReadOnlyList<double> Values { get; init; }

    public required CapabilityResult Capability { get; init; }

    public double Min => Values.Count == 0 ? 0d : Values.Min();

    public double Max => Values.Count == 0 ? 0d : Values.Max();

    public double Range => Max - Min;

    /// <summary>
    /// Shows "i.O." or "n.i.O." only when normality could be computed, otherwise "n.b.".
    /// </summary>
    public string NormalityShortText => Capability.Normality.IsComputable
        ? (Capability.Normality.IsNormal ? "i.O." : "n.i.O.")
        : "n.b.";

    public string BewertungText => CapabilityLabels.StatusText(Capability.StatusCategory);

    /// <summary>
    /// The short-term sigma gets five decimals, Cp and Cpk three, and ppm one.
    /// </summary>
    public string SigmaWithinText => Capability.IsShortTermAvailable
        ? $"{Capability.StdDevShortTerm:0.00000}"
        : "n/v";

    public string CpText => Capability.IsShortTermAvailable
        ? $"{Capability.Cp:0.000}"
        : "n/v";

    public string CpkText => Capability.IsShortTermAvailable
        ? $"{Capability.Cpk:0.000}"
        : "n/v";

    public string PpmWithinText => Capability.IsShortTermAvailable
        ? $"{Capability.PpmExpectedWithin:0.0}"
        : "n/v";
}
