using System;
using System.Collections.Generic;
using MsaTool.Core.Statistics;

namespace MsaTool.Core.AttributeCapability;

public sealed record AttributeCapabilityResult
{
    private const int MinimumEventCountForReliableEstimate = 5;

    public required AttributeCapabilityMethod Method { get; init; }
    public required int TotalInspected { get; init; }
    public required int TotalDefects { get; init; }
    public required double DefectRate { get; init; }
    public double Ppm => DefectRate * 1_000_000;
    public required double ZBench { get; init; }
    public required bool IsZeroDefectEstimate { get; init; }
    public required bool IsAllDefectiveEstimate { get; init; }
    /// <summary>
    /// Example: ZBench 3.99 gives a CpkEquivalent of 1.33.
    /// </summary>
    public double CpkEquivalent => ZBench / 3.0;
    public required double RequiredIndex { get; init; }
    public bool IsCapable => CpkEquivalent >= RequiredIndex;
    /// <summary>
    /// Zero-defect and all-defective results rest on confidence bounds, so no warning is raised for
    /// them. Binomial additionally needs at least 5 good parts.
    /// </summary>
    public bool IsSmallSampleWarning =>
        !IsZeroDefectEstimate && !IsAllDefectiveEstimate &&
        (Method == AttributeCapabilityMethod.Poisson
            ? TotalDefects < MinimumEventCountForReliableEstimate
            : TotalDefects < MinimumEventCountForReliableEstimate || TotalInspected - TotalDefects < MinimumEventCountForReliableEstimate);

    /// <summary>
    /// Bei 0 Fehlern: mit Konfidenz alpha (95%) obere Grenze des wahren Fehleranteils
    /// (Binomial: ≈ 1 - alpha^(1/n), Clopper-Pearson, exakt; Poisson: -ln(alpha)/n).
    /// Null, wenn mindestens ein Fehler gefunden wurde.
    /// </summary>
    public double? ZeroDefectUpperBoundRate { get; init; }

    /// <summary>
    /// Stays null whenever the rate is null.
    /// </summary>
    public double? ZeroDefectUpperBoundPpm => ZeroDefectUpperBoundRate * 1_000_000;

    /// <summary>
    /// Fuer den Claim "Anteil ≤ RequiredIndex*3Sigma" auf Basis von 0 Fehlern bei n=TotalInspected:
    /// minimaler Stichprobenumfang N mit P(keine defekten Teile) = (1-p)^N ≤ alpha, p = normcdf(-RequiredIndex*3).
    /// Null, wenn nicht gerade "0 Fehler" als Ergebnis vorliegt, p nicht groesser 0 ist oder N den int-Bereich uebersteigt.
    /// </summary>
    public int? RequiredSampleSizeForZeroDefectClaim
    {
        get
        {
            if (!IsZeroDefectEstimate)
            {
                return null;
            }

            double p = NormalDistribution.UpperTailProbability(RequiredIndex * 3.0);
            // p is 0 once the tail probability underflows for a very large RequiredIndex.
            if (p <= 0)
            {
                return null;
            }

            // Example: RequiredIndex 1.33 gives z = 3.99 and p ≈ 3.3e-5, so N ≈ 2.996 / 3.3e-5,
            // about 91,000 parts.
            double logOneMinusP = 1 - p == 1 ? -p : Math.Log(1 - p);
            double requiredSampleSize = Math.Ceiling(Math.Log(0.05) / logOneMinusP);
            if (requiredSampleSize > int.MaxValue)
            {
                return null;
            }

            return (int)requiredSampleSize;
        }
    }

    public required IReadOnlyList<AttributeCapabilitySubgroup> Subgroups { get; init; }
}
