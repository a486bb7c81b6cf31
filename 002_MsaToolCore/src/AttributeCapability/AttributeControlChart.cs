/*
 * Holds the outcome of an attribute control chart: one point per subgroup with its own limits and
 * violation flag, the violations found, and the overall stability. The status category is derived
 * from stability, the point limits and the center line rather than being stored.
 */
using MsaTool.Core.Statistics;

namespace MsaTool.Core.AttributeCapability;

public sealed record AttributeControlChartPoint
{
    public required string Label { get; init; }

    public required int InspectedCount { get; init; }

    public required int DefectCount { get; init; }

    public required double Value { get; init; }

    /// <summary>
    /// Limits are kept on each point, so they can differ from one subgroup to the next.
    /// </summary>
    public required double UpperControlLimit { get; init; }

    public required double LowerControlLimit { get; init; }

    public required bool IsViolation { get; init; }
}

public sealed record AttributeControlChartViolation
{
    public required AttributeControlChartViolationKind Kind { get; init; }

    public string? SubgroupLabel { get; init; }

    public required int SubgroupNumber { get; init; }

    public double? Value { get; init; }

    public required ControlChartSide Side { get; init; }

    public int? RunLength { get; init; }
}

public sealed record AttributeControlChartResult
{
    public required AttributeCapabilityMethod Method { get; init; }

    public required double CenterLine { get; init; }

    public required IReadOnlyList<AttributeControlChartPoint> Points { get; init; }

    public required bool IsStable { get; init; }

    public required IReadOnlyList<AttributeControlChartViolation> Violations { get; init; }

    /// <summary>
    /// True only when every point's upper limit is at or below its lower limit; an empty point list
    /// gives false.
    /// </summary>
    public bool HasDegenerateControlLimits =>
        Points.Count > 0 && Points.All(p => p.UpperControlLimit <= p.LowerControlLimit);

    /// <summary>
    /// Instability takes precedence. With degenerate limits, a center line at or below zero means
    /// all good; any other value, NaN included, means all defective.
    /// </summary>
    public AttributeControlChartStatusCategory StatusCategory =>
        !IsStable
            ? AttributeControlChartStatusCategory.Unstable
            : HasDegenerateControlLimits
                ? !(CenterLine <= 0)
                    ? AttributeControlChartStatusCategory.DegenerateAllDefective
                    : AttributeControlChartStatusCategory.DegenerateAllGood
                : AttributeControlChartStatusCategory.Stable;
}
