/*
 * Builds the English verdict paragraph for an attribute MSA result. DescribeAnomalies lists the
 * parts whose appraiser rows were inconsistent or off-reference. SuitabilityNarrative picks one of
 * three templates from the result's IsFullyGood and IsCritical flags and fills in the percentages,
 * the kappa text and that anomaly list. The caller passes a function that turns an operator number
 * into the displayed appraiser name.
 */
using System.Linq;
using MsaTool.Core.AttributeMsa;

namespace MsaTool.App.En.Common;

public static class AttributeMsaNarrative
{
    public static string DescribeAnomalies(AttributeMsaResult result, Func<int, string> appraiserDisplayName)
    {
        // Keeps only rows that failed self-consistency or the reference match. It groups them by
        // part number in ascending order, so a part flagged for several appraisers becomes one
        // group.
        var problemRows = result.PartRows
            .Where(r => !r.IsSelfConsistent || !r.MatchesReference)
            .GroupBy(r => r.PartNumber)
            .OrderBy(g => g.Key)
            .ToList();

        // An empty string means there are no anomalies. SuitabilityNarrative tests its length to
        // decide whether to append anything.
        if (problemRows.Count == 0) return "";

        var segments = problemRows.Select(group =>
        {
            // Distinct collapses repeated names when one appraiser has several flagged rows for
            // the same part.
            string who = string.Join(", ", group.Select(r => appraiserDisplayName(r.OperatorNumber)).Distinct());
            bool inconsistent = group.Any(r => !r.IsSelfConsistent);
            bool deviates = group.Any(r => !r.MatchesReference);
            // For example, a part where one appraiser disagreed with their own repetitions and
            // another missed the reference yields (true, true).
            string what = (inconsistent, deviates) switch
            {
                (true, true) => "deviating and non-repeatable assessments",
                (true, false) => "non-repeatable assessments (the repetitions do not agree)",
                (false, true) => "assessments deviating from the reference",
                _ => "Anomalies"
            };
            // An example segment is "Part 7 (A, B): assessments deviating from the reference".
            // Segments are joined with "; " and the whole text ends with a period.
            return $"Part {group.Key} ({who}): {what}";
        });

        return "Anomalies: " + string.Join("; ", segments) + ".";
    }

    public static string SuitabilityNarrative(AttributeMsaResult result, Func<int, string> appraiserDisplayName)
    {
        // The "0%" format multiplies by 100, so a fraction such as 0.92 renders as "92%".
        string agreementPct = result.OverallAgreementPercent.ToString("0%");
        string repeatPct = result.OverallRepeatabilityPercent.ToString("0%");
        // A missing kappa is printed as "n/a"; otherwise it is shown with three decimals.
        string kappaStr = result.OverallKappaVsReference.HasValue ? result.OverallKappaVsReference.Value.ToString("0.000") : "n/a";

        string kappaLabel = AttributeMsaLabels.KappaText(result.KappaCategory);
        string anomalies = DescribeAnomalies(result, appraiserDisplayName);
        string anomalySuffix = anomalies.Length > 0 ? " " + anomalies : "";

        // The fully-good text leaves out the anomaly suffix. Because IsFullyGood is tested before
        // IsCritical, it wins if both flags are set. When neither flag is set, the limited
        // template at the end applies.
        if (result.IsFullyGood)
        {
            return $"The measurement system fully meets the requirements per AIAG MSA Type 3. " +
                   $"Overall agreement is {agreementPct}, overall repeatability {repeatPct}, " +
                   $"the kappa value {kappaStr} is classified as {kappaLabel}. " +
                   $"The gage can be used for production inspection without restriction.";
        }

        if (result.IsCritical)
        {
            return $"The measurement system does not meet the requirements per AIAG MSA Type 3. " +
                   $"Overall agreement is {agreementPct}, overall repeatability {repeatPct}, " +
                   $"the kappa value {kappaStr} is classified as {kappaLabel}.{anomalySuffix} " +
                   $"The gage is not released for production inspection - it must be reworked before use " +
                   $"or the cause of the deviation analyzed.";
        }

        // LIMITED — neither fully good nor critical.
        return $"Overall assessment: measurement system suitable with restrictions. " +
               $"Overall agreement is {agreementPct}, overall repeatability {repeatPct}. " +
               $"The kappa value of {kappaStr} is classified as {kappaLabel} according to the configured assessment criteria.{anomalySuffix} " +
               $"Before unrestricted use in production inspection, the deviations must be reviewed and suitable " +
               $"actions must be defined. Use requires release by the quality manager.";
    }
}
