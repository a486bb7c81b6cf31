/*
 * Converts process capability results into English display strings. Status and method enums become
 * labels, the Anderson-Darling outcome becomes a normality status and a p-value text, and control
 * chart stability and violations become sentences. Unlisted enum values become "-" or an empty
 * string.
 */
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.App.En.Common;

public static class CapabilityLabels
{
    public static string StatusText(CapabilityStatusCategory category) => category switch
    {
        CapabilityStatusCategory.NotAssessable => "NOT ASSESSABLE",
        CapabilityStatusCategory.ImplausibleZeroVariance => "RESULT NOT PLAUSIBLE (ZERO VARIANCE) - CHECK MEASUREMENT DATA",
        CapabilityStatusCategory.Unstable => "UNSTABLE - CAPABILITY ASSESSMENT NOT RELIABLE",
        CapabilityStatusCategory.LimitedAssessability => "LIMITED ASSESSABILITY",
        CapabilityStatusCategory.Capable => "CAPABLE",
        CapabilityStatusCategory.NotCapable => "NOT CAPABLE",
        _ => "-"
    };

    /// <summary>
    /// Each method label names the index pair it reports, for example Cm/Cmk for machine
    /// capability.
    /// </summary>
    public static string MethodLabel(CapabilityMethod method) => method switch
    {
        CapabilityMethod.MachineCapability => "Machine Capability (Cm/Cmk)",
        CapabilityMethod.ProcessPerformance => "Process Performance (Pp/Ppk)",
        CapabilityMethod.ProcessCapability => "Process Capability (Cp/Cpk)",
        _ => "-"
    };

    /// <summary>
    /// The normality-test status, shown as the Capability column "Normality".
    /// </summary>
    public static string NormalityStatusText(NormalityStatus status) => status switch
    {
        NormalityStatus.NotComputable => "NOT DETERMINABLE",
        NormalityStatus.Confirmed => "NOT REJECTED",
        NormalityStatus.NotConfirmed => "REJECTED",
        _ => "-"
    };

    /// <summary>
    /// Renders the p-value with 3 decimals; if that rendering equals the alpha label, re-renders
    /// with 4 decimals. Non-computable → "-".
    /// </summary>
    public static string NormalityPValueText(AndersonDarlingResult normality, double alpha = 0.05)
    {
        // A non-computable result returns "-" before PValue is read.
        if (!normality.IsComputable) return "-";
        // Three decimals are used normally. If the rounded p-value equals the rounded alpha, for
        // example p = 0.0498 with alpha 0.05 where both give "0.050", four decimals ("0.0498")
        // show which side of alpha the value lies on.
        var text = normality.PValue.ToString("0.000");
        if (text == alpha.ToString("0.000")) text = normality.PValue.ToString("0.0000");
        return text;
    }

    /// <summary>
    /// Descriptive control chart stability status.
    /// </summary>
    public static string ControlChartStatusText(bool isStable) =>
        isStable ? "STABLE (no special causes detected)" : "UNSTABLE (special causes detected)";

    /// <summary>
    /// The value is printed with four decimals, and the run text cites the measurement number where
    /// the run ends.
    /// </summary>
    public static string FormatViolation(ControlChartViolation v) => v.Kind switch
    {
        ControlChartViolationKind.PointOutOfLimits => $"Measurement No. {v.MeasurementNumber} ({v.Value:0.0000}) is outside the control limits.",
        ControlChartViolationKind.RunOnOneSide => $"Run of {v.RunLength} consecutive values on the {(v.Side == ControlChartSide.Upper ? "upper" : "lower")} side of the mean (through No. {v.MeasurementNumber}).",
        _ => ""
    };
}
