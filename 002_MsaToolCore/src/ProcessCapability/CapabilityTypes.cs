/// <summary>
/// Eingabeparameter und Ergebnisse der Fähigkeitsrechnung.
/// </summary>
namespace MsaTool.Core.ProcessCapability
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MsaTool.Core.Statistics;

    /// <summary>
    /// Berechnet Cm/Cp/Cpk, Pp/Ppk, PPM und Ziele aus fachlich getrennten Streuungsquellen.
    /// </summary>
    public static class CapabilityCalculator
    {
        /// <summary>
        /// Table of c4 correction factors, indexed by group size minus two, so its 24 entries cover
        /// group sizes 2 to 25; C4 handles every other size.
        /// </summary>
        private static readonly double[] C4Table =
        [
            0.7979, 0.8862, 0.9213, 0.9400, 0.9515,
            0.9594, 0.9650, 0.9693, 0.9727, 0.9754,
            0.9776, 0.9794, 0.9810, 0.9823, 0.9835,
            0.9845, 0.9854, 0.9862, 0.9869, 0.9876,
            0.9882, 0.9887, 0.9892, 0.9896
        ];

        /// <summary>
        /// Requires at least two measurements, so every standard deviation below has a nonzero n-1
        /// denominator. Short-term sigma feeds the Cp family and the within PPM; overall sigma
        /// feeds the Pp family and the overall PPM. A sigma of zero yields infinite indices, which
        /// the result reports through HasZeroVarianceWarning rather than by throwing.
        /// </summary>
        public static CapabilityResult Calculate(CapabilityInput input)
        {
            if (input.Measurements.Count < 2)
            {
                throw new ArgumentException("Es werden mindestens 2 Messwerte benoetigt.", nameof(input));
            }

            var data = input.Measurements;
            var mean = data.Average();

            // Short-term figures exist only with real subgroups or chronological order. With a
            // group size of 1 or less and IsChronological false, every short-term value below
            // becomes NaN.
            var hasShortTermData = input.SampleGroupSize > 1 || input.IsChronological;
            // Machine capability and process performance use the plain overall standard deviation
            // here, so with default settings Cm equals Pp. Only process capability uses subgroups
            // or moving ranges.
            var sigmaShortTerm = !hasShortTermData
                ? double.NaN
                : input.Method switch
                {
                    CapabilityMethod.MachineCapability => SampleStdDev(data, mean),
                    CapabilityMethod.ProcessPerformance => SampleStdDev(data, mean),
                    CapabilityMethod.ProcessCapability => CalculateGroupedSigma(data, input.SampleGroupSize, mean),
                    _ => SampleStdDev(data, mean)
                };
            var sigmaOverall = SampleStdDev(data, mean);

            var tolerance = input.Tolerance;
            // Each NaN guard repeats hasShortTermData so that Cp, Cpu, Cpl, Cpk and the within PPM
            // are either all set or all NaN.
            var cp = !hasShortTermData ? double.NaN : tolerance / (6 * sigmaShortTerm);
            var cpu = !hasShortTermData ? double.NaN : (input.UpperSpecLimit - mean) / (3 * sigmaShortTerm);
            var cpl = !hasShortTermData ? double.NaN : (mean - input.LowerSpecLimit) / (3 * sigmaShortTerm);
            var cpk = !hasShortTermData ? double.NaN : Math.Min(cpu, cpl);
            var pp = tolerance / (6 * sigmaOverall);
            var ppu = (input.UpperSpecLimit - mean) / (3 * sigmaOverall);
            var ppl = (mean - input.LowerSpecLimit) / (3 * sigmaOverall);
            var ppk = Math.Min(ppu, ppl);

            // Three times Ppu is the distance from the mean to the upper limit in sigma units. For
            // example, mean 10, upper limit 13 and sigma 1 give Ppu 1 and a z of 3. The two tail
            // probabilities are summed and scaled to parts per million.
            var ppmExpectedOverall =
                (NormalDistribution.UpperTailProbability(3 * ppu) + NormalDistribution.UpperTailProbability(3 * ppl)) * 1_000_000;
            var ppmExpectedWithin = !hasShortTermData
                ? double.NaN
                : (NormalDistribution.UpperTailProbability(3 * cpu) + NormalDistribution.UpperTailProbability(3 * cpl)) * 1_000_000;
            // Counts values strictly outside the limits, so a value exactly on a limit is in
            // tolerance. One value out of 50 gives 20000 PPM.
            var ppmObserved = data.Count(v => v < input.LowerSpecLimit || v > input.UpperSpecLimit) / (double)data.Count * 1_000_000;

            // The normality test runs at a 0.05 significance level. The stability check receives
            // the values in the order they were given, so it depends on that order.
            var normality = AndersonDarlingTest.Calculate(data, 0.05);
            var stability = ControlChartAnalysis.Calculate(data);

            // Process performance is judged by Ppk and every other method by Cpk. As a result,
            // non-process-performance methods without short-term data end up with a NaN relevant
            // index and the status NotAssessable.
            var relevantIndex = input.Method switch
            {
                CapabilityMethod.MachineCapability => cpk,
                CapabilityMethod.ProcessPerformance => ppk,
                CapabilityMethod.ProcessCapability => cpk,
                _ => cpk
            };

            return new CapabilityResult
            {
                Method = input.Method,
                Mean = mean,
                StdDevShortTerm = sigmaShortTerm,
                StdDevOverall = sigmaOverall,
                Cp = cp,
                Cpu = cpu,
                Cpl = cpl,
                Cpk = cpk,
                Pp = pp,
                Ppk = ppk,
                PpmExpectedOverall = ppmExpectedOverall,
                PpmExpectedWithin = ppmExpectedWithin,
                PpmObserved = ppmObserved,
                SampleSize = data.Count,
                RequiredIndex = input.RequiredIndex,
                Normality = normality,
                Stability = stability,
                RelevantIndex = relevantIndex
            };
        }

        /// <summary>
        /// Splits the data into consecutive, non-overlapping groups, averages the group standard
        /// deviations and divides by c4. Leftover values are ignored: 23 values with group size 5
        /// form 4 groups, and the last 3 values drop out. A group size of 1 or less switches to
        /// moving ranges, and too few values for one group fall back to the overall deviation.
        /// </summary>
        private static double CalculateGroupedSigma(IReadOnlyList<double> data, int groupSize, double overallMean)
        {
            if (groupSize <= 1)
            {
                return CalculateMovingRangeSigma(data);
            }

            if (data.Count < groupSize)
            {
                return SampleStdDev(data, overallMean);
            }

            var c4 = C4(groupSize);
            var sumOfGroupSigmas = 0.0;
            var groupCount = 0;

            for (var start = 0; start + groupSize <= data.Count; start += groupSize)
            {
                var group = data.Skip(start).Take(groupSize).ToArray();
                var groupMean = group.Average();
                sumOfGroupSigmas += SampleStdDev(group, groupMean);
                groupCount++;
            }

            if (groupCount == 0)
            {
                return SampleStdDev(data, overallMean);
            }

            return sumOfGroupSigmas / groupCount / c4;
        }

        /// <summary>
        /// Sizes below 2 get 1.0, which leaves sigma unchanged. Sizes up to 25 come from the table,
        /// and larger sizes use a closed-form approximation. For example, size 26 gives 100/101,
        /// about 0.990.
        /// </summary>
        private static double C4(int groupSize)
        {
            if (groupSize < 2)
            {
                return 1.0;
            }

            var index = groupSize - 2;
            if (index < C4Table.Length)
            {
                return C4Table[index];
            }

            return 4.0 * (groupSize - 1) / (4.0 * groupSize - 3.0);
        }

        /// <summary>
        /// Averages the absolute differences between neighbouring values and divides by 1.128. This
        /// relies on the input order being chronological and on at least two values, which
        /// Calculate ensures.
        /// </summary>
        private static double CalculateMovingRangeSigma(IReadOnlyList<double> data)
        {
            var rangeSum = 0.0;
            for (var i = 1; i < data.Count; i++)
            {
                rangeSum += Math.Abs(data[i] - data[i - 1]);
            }

            return rangeSum / (data.Count - 1) / 1.128;
        }

        /// <summary>
        /// Uses the n-1 sample denominator. A single value would give 0/0 and therefore NaN, but
        /// every caller passes at least two values.
        /// </summary>
        private static double SampleStdDev(IReadOnlyList<double> values, double mean)
        {
            return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
        }
    }

    /// <summary>
    /// Eingabe der Fähigkeitsanalyse.
    /// </summary>
    public sealed record CapabilityInput
    {
        /// <summary>
        /// The order of the values matters for moving ranges, subgrouping and the stability check.
        /// </summary>
        public required IReadOnlyList<double> Measurements { get; init; }

        public required double UpperSpecLimit { get; init; }

        public required double LowerSpecLimit { get; init; }

        public double? Nominal { get; init; }

        public required CapabilityMethod Method { get; init; }

        /// <summary>
        /// Only process capability reads this size for grouping. Together with IsChronological, a
        /// value of 1 or less also decides whether short-term figures exist at all.
        /// </summary>
        public int SampleGroupSize { get; init; } = 5;

        /// <summary>
        /// This value is copied into the result and compared with RelevantIndex by IsCapable.
        /// </summary>
        public double RequiredIndex { get; init; } = 1.33;

        /// <summary>
        /// Messdaten in chronologischer Erzeugungsreihenfolge.
        /// false entfernt bei Gruppengröße kleiner 2 Cm/Cp und kurzfristige/interne Aussagen.
        /// </summary>
        public bool IsChronological { get; init; } = true;

        /// <summary>
        /// Without an explicit nominal, the midpoint of the limits is used, for example 9.8 and
        /// 10.2 give 10.0.
        /// </summary>
        public double EffectiveNominal => Nominal ?? (UpperSpecLimit + LowerSpecLimit) / 2.0;

        /// <summary>
        /// Used as the numerator of Cp and Pp.
        /// </summary>
        public double Tolerance => UpperSpecLimit - LowerSpecLimit;
    }

    /// <summary>
    /// Ergebnis der Fähigkeitsrechnung.
    /// </summary>
    public sealed record CapabilityResult
    {
        /// <summary>
        /// Angewendete Methode / Aussageebene.
        /// </summary>
        public required CapabilityMethod Method { get; init; }

        /// <summary>
        /// Arithmetischer Mittelwert.
        /// </summary>
        public required double Mean { get; init; }

        /// <summary>
        /// Kurzzeitstreuung (interne Streuung bzw. Machine-Capability-Streuung).
        /// </summary>
        public required double StdDevShortTerm { get; init; }

        /// <summary>
        /// Gesamtstreuung (alle Messwerte).
        /// </summary>
        public required double StdDevOverall { get; init; }

        /// <summary>
        /// Potenzieller Prozessindex unter Verwendung der Kurzzeitstreuung.
        /// </summary>
        public required double Cp { get; init; }

        /// <summary>
        /// Oberer potenzieller Index Cpu.
        /// </summary>
        public required double Cpu { get; init; }

        /// <summary>
        /// Unterer potenzieller Index Cpl.
        /// </summary>
        public required double Cpl { get; init; }

        /// <summary>
        /// Potenzieller Prozessindex unter Verwendung der Kurzzeitstreuung bei Mittenverschiebung.
        /// </summary>
        public required double Cpk { get; init; }

        /// <summary>
        /// Gesamtindex nach AIAG/SPC unter Verwendung der Gesamtstreuung.
        /// </summary>
        public required double Pp { get; init; }

        /// <summary>
        /// Gesamtindex bei Mittenverschiebung.
        /// </summary>
        public required double Ppk { get; init; }

        /// <summary>
        /// Erwartete PPM außerhalb der Grenzen (Gesamtstreuung, angenäherte Normalverteilung).
        /// </summary>
        public required double PpmExpectedOverall { get; init; }

        /// <summary>
        /// Erwartete PPM außerhalb der Grenzen (Kurzzeitstreuung, angenäherte Normalverteilung).
        /// NaN wenn Kurzzeitstreuung nicht verwendbar.
        /// </summary>
        public required double PpmExpectedWithin { get; init; }

        /// <summary>
        /// Beobachtete PPM außerhalb der Grenzen.
        /// </summary>
        public required double PpmObserved { get; init; }

        /// <summary>
        /// Stichprobenumfang.
        /// </summary>
        public required int SampleSize { get; init; }

        /// <summary>
        /// Mindestanforderung für die relevante Eignungskennzahl.
        /// </summary>
        public required double RequiredIndex { get; init; }

        /// <summary>
        /// Ergebnis des Normalverteilungstests.
        /// </summary>
        public required AndersonDarlingResult Normality { get; init; }

        /// <summary>
        /// Ergebnis der Stabilitätsprüfung.
        /// </summary>
        public required ControlChartResult Stability { get; init; }

        /// <summary>
        /// Relevanter Eignungsindex für die Freigabeentscheidung.
        /// </summary>
        public required double RelevantIndex { get; init; }

        /// <summary>
        /// Cp is NaN exactly when Calculate had no short-term data.
        /// </summary>
        public bool IsShortTermAvailable => !double.IsNaN(Cp);

        /// <summary>
        /// Infinite indices arise from a standard deviation of zero with the mean inside the
        /// limits.
        /// </summary>
        public bool HasZeroVarianceWarning =>
            double.IsPositiveInfinity(Cp) ||
            double.IsPositiveInfinity(Cpk) ||
            double.IsPositiveInfinity(Pp) ||
            double.IsPositiveInfinity(Ppk);

        /// <summary>
        /// A NaN relevant index compares as false here, so it never counts as capable.
        /// </summary>
        public bool IsCapable => RelevantIndex >= RequiredIndex;

        public bool IsStable => Stability.IsStable;

        public bool IsNormalityConfirmed => Normality.IsComputable && Normality.IsNormal;

        /// <summary>
        /// The checks run in a fixed order of precedence, so only the first failing condition is
        /// reported. An unstable, non-normal, incapable process is therefore reported only as
        /// Unstable.
        /// </summary>
        public CapabilityStatusCategory StatusCategory
        {
            get
            {
                if (double.IsNaN(RelevantIndex))
                {
                    return CapabilityStatusCategory.NotAssessable;
                }

                if (HasZeroVarianceWarning)
                {
                    return CapabilityStatusCategory.ImplausibleZeroVariance;
                }

                if (!IsStable)
                {
                    return CapabilityStatusCategory.Unstable;
                }

                if (!IsNormalityConfirmed)
                {
                    return CapabilityStatusCategory.LimitedAssessability;
                }

                if (!IsCapable)
                {
                    return CapabilityStatusCategory.NotCapable;
                }

                return CapabilityStatusCategory.Capable;
            }
        }

        /// <summary>
        /// This is true exactly when StatusCategory is Unstable, LimitedAssessability or
        /// NotCapable. It is false for NotAssessable, for ImplausibleZeroVariance and for Capable.
        /// </summary>
        public bool AllowsConditionalRelease =>
            !double.IsNaN(RelevantIndex)
            && !HasZeroVarianceWarning
            && (!IsStable || !IsNormalityConfirmed || !IsCapable);

        /// <summary>
        /// Machine capability labels its short-term indices Cm and Cmk, while every other method
        /// uses Cp and Cpk for the same fields.
        /// </summary>
        public string ShortTermIndexLabel => Method == CapabilityMethod.MachineCapability ? "Cm" : "Cp";

        public string ShortTermIndexKLabel => Method == CapabilityMethod.MachineCapability ? "Cmk" : "Cpk";
    }
}
