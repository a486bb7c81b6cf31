/*
 * Control chart status categories, including the all-good and all-defective cases, plus the two
 * violation kinds.
 */
namespace MsaTool.Core.AttributeCapability;

public enum AttributeControlChartStatusCategory
{
    Unstable,

    DegenerateAllGood,

    DegenerateAllDefective,

    Stable,
}

public enum AttributeControlChartViolationKind
{
    PointOutOfLimits,

    RunOnOneSide,
}
