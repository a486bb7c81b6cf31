/*
 * Translates attribute MSA classification enums into fixed English labels for agreement,
 * repeatability, kappa and overall suitability. Each method only renders a category that has
 * already been chosen and does not apply any thresholds. Every switch returns "-" for an unlisted
 * value.
 */
using MsaTool.Core.AttributeMsa;

namespace MsaTool.App.En.Common;

public static class AttributeMsaLabels
{
    /// <summary>
    /// There are three agreement levels. Any other enum value, including a default or cast value,
    /// shows as "-".
    /// </summary>
    public static string AgreementText(AgreementCategory category) => category switch
    {
        AgreementCategory.VeryGood => "Very Good Agreement",
        AgreementCategory.Good => "Good Agreement",
        AgreementCategory.NeedsImprovement => "Needs Improvement",
        _ => "-"
    };

    /// <summary>
    /// LimitedStable is rendered as "Limited Stability" rather than with its enum name.
    /// </summary>
    public static string RepeatabilityText(RepeatabilityCategory category) => category switch
    {
        RepeatabilityCategory.Stable => "Stable",
        RepeatabilityCategory.LimitedStable => "Limited Stability",
        RepeatabilityCategory.Unstable => "Unstable",
        _ => "-"
    };

    /// <summary>
    /// NotDeterminable is shown as its own text rather than as a quality level, since the data
    /// had no variation.
    /// </summary>
    public static string KappaText(KappaCategory category) => category switch
    {
        KappaCategory.NotDeterminable => "not determinable (no variation in the data)",
        KappaCategory.VeryGood => "Very Good Agreement (Kappa)",
        KappaCategory.ConditionallyAcceptable => "Conditionally Acceptable (Kappa)",
        KappaCategory.NotAcceptable => "Not Acceptable (Kappa)",
        _ => "-"
    };

    /// <summary>
    /// The arm order does not affect the result, because each arm matches exactly one distinct
    /// value.
    /// </summary>
    public static string SuitabilityText(SuitabilityCategory category) => category switch
    {
        SuitabilityCategory.Suitable => "Measurement System Suitable",
        SuitabilityCategory.NotSuitable => "Measurement System Not Suitable",
        SuitabilityCategory.LimitedSuitable => "Measurement System Suitable with Limitations",
        _ => "-"
    };

    /// <summary>Returns exactly the text of the stored suitability verdict.</summary>
    public static string OverallStatusText(AttributeMsaResult result) =>
        SuitabilityText(result.Suitability);
}
