/*
 * Builds a p chart (Binomial) or u chart (Poisson) from the subgroups. The pooled defect rate is
 * the center line, and each subgroup gets its own three-sigma limits from its sample size. Two
 * passes over the resulting points then collect violations: the first flags points outside their
 * limits, the second flags runs of seven consecutive points on one side of the center line. The
 * chart counts as stable only when neither pass finds anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsaTool.Core.Statistics;

namespace MsaTool.Core.AttributeCapability;

public static class AttributeControlChartAnalysis
{
    private const int RunLength = 7;

    public const int MinimumSubgroupCount = 2;

    public static AttributeControlChartResult Calculate(IReadOnlyList<AttributeCapabilitySubgroup> subgroups, AttributeCapabilityMethod method)
    {
        // Checked before count validation, so a single subgroup fails here even if its counts are
        // valid.
        if (subgroups.Count < MinimumSubgroupCount)
        {
            throw new ArgumentException($"Fuer eine Regelkarte werden mindestens {MinimumSubgroupCount} Subgruppen benoetigt.", nameof(subgroups));
        }

        foreach (var subgroup in subgroups)
        {
            if (subgroup.InspectedCount <= 0)
            {
                throw new ArgumentException($"Subgruppe \"{subgroup.Label}\": geprueft/produzierte Teile muss groesser 0 sein.");
            }

            if (subgroup.DefectCount < 0)
            {
                throw new ArgumentException($"Subgruppe \"{subgroup.Label}\": Fehleranzahl darf nicht negativ sein.");
            }
        }

        int totalInspected = subgroups.Sum(s => s.InspectedCount);
        int totalDefects = subgroups.Sum(s => s.DefectCount);
        // The rate is pooled, not averaged: 2/100 and 6/200 give 8/300 ≈ 0.0267, whereas the mean
        // of 0.02 and 0.03 would be 0.025.
        double centerLine = (double)totalDefects / totalInspected;

        var points = new List<AttributeControlChartPoint>(subgroups.Count);
        foreach (var subgroup in subgroups)
        {
            double value = (double)subgroup.DefectCount / subgroup.InspectedCount;

            double ucl;
            double lcl;
            if (method == AttributeCapabilityMethod.Binomial)
            {
                // With center 0.0267 and n = 100, sigma ≈ 0.0161, so UCL ≈ 0.075 and the lower
                // limit 0.0267 - 0.048 is clamped to 0. The upper limit is capped at 1 because a
                // proportion cannot exceed it.
                double sigma = Math.Sqrt(centerLine * (1 - centerLine) / subgroup.InspectedCount);
                ucl = Math.Min(1.0, centerLine + 3 * sigma);
                lcl = Math.Max(0.0, centerLine - 3 * sigma);
            }
            else
            {
                // Poisson rates may exceed 1, so only the lower limit is clamped. If no defects
                // occur at all, sigma and both limits are 0 and no point is flagged.
                double sigma = Math.Sqrt(centerLine / subgroup.InspectedCount);
                ucl = centerLine + 3 * sigma;
                lcl = Math.Max(0.0, centerLine - 3 * sigma);
            }

            // IsViolation uses strict comparisons, so a value exactly equal to a limit is not
            // flagged.
            points.Add(new AttributeControlChartPoint
            {
                Label = subgroup.Label,
                InspectedCount = subgroup.InspectedCount,
                DefectCount = subgroup.DefectCount,
                Value = value,
                UpperControlLimit = ucl,
                LowerControlLimit = lcl,
                IsViolation = value > ucl || value < lcl
            });
        }

        var violations = new List<AttributeControlChartViolation>();

        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].IsViolation)
            {
                violations.Add(new AttributeControlChartViolation
                {
                    Kind = AttributeControlChartViolationKind.PointOutOfLimits,
                    SubgroupLabel = points[i].Label,
                    SubgroupNumber = i + 1,
                    Value = points[i].Value,
                    Side = points[i].Value > points[i].UpperControlLimit ? ControlChartSide.Upper : ControlChartSide.Lower
                });
            }
        }

        int sameSideRun = 0;
        int previousSign = 0;
        for (int i = 0; i < points.Count; i++)
        {
            // A point exactly on the center line gets sign 0, which resets the run to 0.
            int currentSign = points[i].Value > centerLine ? 1 : points[i].Value < centerLine ? -1 : 0;

            sameSideRun = currentSign != 0 && currentSign == previousSign ? sameSideRun + 1
                : currentSign != 0 ? 1 : 0;

            // Testing for equality instead of >= reports each run once: nine points above the line
            // starting at subgroup 1 yield one violation at subgroup 7.
            if (sameSideRun == RunLength)
            {
                violations.Add(new AttributeControlChartViolation
                {
                    Kind = AttributeControlChartViolationKind.RunOnOneSide,
                    SubgroupNumber = i + 1,
                    Side = currentSign > 0 ? ControlChartSide.Upper : ControlChartSide.Lower,
                    RunLength = RunLength
                });
            }

            previousSign = currentSign;
        }

        return new AttributeControlChartResult
        {
            Method = method,
            CenterLine = centerLine,
            Points = points,
            IsStable = violations.Count == 0,
            Violations = violations
        };
    }
}
