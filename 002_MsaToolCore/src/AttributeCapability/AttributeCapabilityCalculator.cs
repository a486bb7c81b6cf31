/*
 * Turns attribute inspection counts from one or more subgroups into a capability figure. It
 * validates every subgroup, pools the inspected and defect counts, and derives an effective defect
 * proportion (binomial) or defect rate (Poisson). That value is mapped through
 * NormalDistribution.InverseCdf to ZBench. When no defects are found, a 95% upper confidence bound
 * replaces the zero estimate. The results are returned in one AttributeCapabilityResult, together
 * with the input's method, required index and subgroups.
 */
using System;
using System.Linq;
using MsaTool.Core.Statistics;

namespace MsaTool.Core.AttributeCapability;

public static class AttributeCapabilityCalculator
{
    /// <summary>
    /// Alpha of the one-sided 95% bound, used in both the zero-defect and the all-defective cases;
    /// ln(0.05) ≈ -2.996.
    /// </summary>
    private const double ConfidenceAlpha = 0.05;

    /// <summary>
    /// Berechnet das Bench Mark passend zur gewaehlten <see cref="AttributeCapabilityMethod"/>:
    /// - Binomial: geschaetzter Anteil p = Fehler / geprueft und Z.Bench = normsinv(1 - p) bzw.
    ///   - bei 0 Fehlern p aus einer Obergrenze p ≈ 1 - alpha^(1/n) des exakten (Clopper-Pearson)
    ///     Konfidenzintervalls,
    ///   - bzw. p = alpha^(1/n), wenn jedes Teil fehlerhaft ist.
    /// - Poisson: geschaetzte Fehlerrate lambda = Fehler / geprueft und Z.Bench = normsinv(e^(-lambda)).
    ///   Bei 0 Fehlern kann nur mit Konfidenz eine Obergrenze angegeben werden: lambda_max = -ln(alpha)/n.
    /// </summary>
    public static AttributeCapabilityResult Calculate(AttributeCapabilityInput input)
    {
        if (input.Subgroups.Count == 0)
        {
            throw new ArgumentException("Mindestens eine Subgruppe (z.B. ein Pruefzeitraum) wird benoetigt.");
        }

        // Validation runs over all subgroups before any arithmetic. A positive InspectedCount in
        // each subgroup guarantees totalInspected > 0 for the division below. Poisson allows more
        // defects than parts because it counts defects, not defective parts.
        foreach (var subgroup in input.Subgroups)
        {
            if (subgroup.InspectedCount <= 0)
            {
                throw new ArgumentException($"Subgruppe \"{subgroup.Label}\": geprueft/produzierte Teile muss groesser 0 sein.");
            }

            if (subgroup.DefectCount < 0)
            {
                throw new ArgumentException($"Subgruppe \"{subgroup.Label}\": Fehleranzahl darf nicht negativ sein.");
            }

            if (input.Method == AttributeCapabilityMethod.Binomial && subgroup.DefectCount > subgroup.InspectedCount)
            {
                throw new ArgumentException($"Subgruppe \"{subgroup.Label}\": bei Binomial (jedes Teil wird genau einmal bewertet) kann die Fehleranzahl nicht groesser sein als die Anzahl gepruefter Teile.");
            }
        }

        // Enumerable.Sum on int is checked, so totals beyond int.MaxValue throw OverflowException
        // instead of wrapping.
        int totalInspected = input.Subgroups.Sum(s => s.InspectedCount);
        int totalDefects = input.Subgroups.Sum(s => s.DefectCount);
        double defectRate = (double)totalDefects / totalInspected;
        bool zeroDefects = totalDefects == 0;
        bool allDefective = false;
        double? upperBound = null;
        double zBench;

        if (input.Method == AttributeCapabilityMethod.Binomial)
        {
            double effectiveRate;

            if (zeroDefects)
            {
                // Example: 0 defects in 100 parts gives 1 - 0.05^(1/100) ≈ 0.0295 instead of the
                // observed 0.
                effectiveRate = 1.0 - Math.Pow(ConfidenceAlpha, 1.0 / totalInspected);
                upperBound = effectiveRate;
            }
            else if (totalDefects == totalInspected)
            {
                allDefective = true;
                // This mirrors the zero-defect case: 100 defective out of 100 gives p ≈ 0.9705 and
                // ZBench near -1.89, while DefectRate stays 1.
                effectiveRate = Math.Pow(ConfidenceAlpha, 1.0 / totalInspected);
            }
            else
            {
                effectiveRate = defectRate;
            }

            zBench = NormalDistribution.InverseCdf(1.0 - effectiveRate);
        }
        else
        {
            // Zero defects in 100 units gives lambda ≈ 2.996 / 100 ≈ 0.030. Otherwise the observed
            // rate is used, e.g. 2 in 400 = 0.005, which gives InverseCdf(e^-0.005 ≈ 0.995) ≈
            // 2.58.
            double effectiveLambda = zeroDefects
                ? -Math.Log(ConfidenceAlpha) / totalInspected
                : defectRate;

            if (zeroDefects)
            {
                upperBound = effectiveLambda;
            }

            zBench = NormalDistribution.InverseCdf(Math.Exp(-effectiveLambda));
        }

        return new AttributeCapabilityResult
        {
            Method = input.Method,
            TotalInspected = totalInspected,
            TotalDefects = totalDefects,
            DefectRate = defectRate,
            ZBench = zBench,
            IsZeroDefectEstimate = zeroDefects,
            IsAllDefectiveEstimate = allDefective,
            ZeroDefectUpperBoundRate = upperBound,
            RequiredIndex = input.RequiredIndex,
            Subgroups = input.Subgroups
        };
    }
}
