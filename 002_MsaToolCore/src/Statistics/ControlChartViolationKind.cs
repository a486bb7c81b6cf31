/*
 * Control chart violation kinds, and which side a violation lies on.
 */
namespace MsaTool.Core.Statistics;

public enum ControlChartViolationKind
{
    PointOutOfLimits,

    RunOnOneSide,
}

public enum ControlChartSide
{
    Upper,

    Lower,
}
