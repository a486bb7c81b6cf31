/*
 * Turns attribute control chart results into English display text. A stability category becomes a
 * fixed status sentence, and each detected violation becomes one descriptive line. For enum values
 * they do not handle, the two methods return a placeholder: "-" for the status and an empty string
 * for a violation.
 */
using MsaTool.Core.AttributeCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.App.En.Common;

public static class AttributeControlChartLabels
{
    public static string StatusText(AttributeControlChartStatusCategory category) => category switch
    {
        AttributeControlChartStatusCategory.Unstable =>
            "UNSTABLE (special causes detected)",
        AttributeControlChartStatusCategory.DegenerateAllGood =>
            "Stability cannot be assessed separately - 0 defects were observed in all subgroups.",
        AttributeControlChartStatusCategory.DegenerateAllDefective =>
            "Stability cannot be assessed separately - only defective parts were observed in all subgroups.",
        AttributeControlChartStatusCategory.Stable =>
            "STABLE (no special causes detected)",
        _ => "-"
    };

    public static string FormatViolation(AttributeControlChartViolation v)
    {
        // The value is printed with four decimals, so 0.12345 shows as "0.1235". In the run text,
        // SubgroupNumber is where the run ends ("through No."). Kinds not listed here yield an
        // empty string.
        return v.Kind switch
        {
            AttributeControlChartViolationKind.PointOutOfLimits =>
                $"Subgroup \"{v.SubgroupLabel}\" (No. {v.SubgroupNumber}): value {v.Value:0.0000} is outside the control limits.",
            AttributeControlChartViolationKind.RunOnOneSide =>
                $"Run of {v.RunLength} consecutive subgroups on the {(v.Side == ControlChartSide.Upper ? "upper" : "lower")} side of the center line (through No. {v.SubgroupNumber}).",
            _ => string.Empty
        };
    }
}
