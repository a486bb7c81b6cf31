/*
 * Runs a crossed gage repeatability-and-reproducibility analysis on one set of measurements. Each
 * measurement is identified by 1-based part, operator and repetition numbers. The code accumulates
 * sums, builds two-way ANOVA sums of squares and mean squares, and uses an F test to decide
 * whether to pool the part-by-operator interaction. Pooling changes the residual term that the
 * variance components use. Those components become standard deviations, fractions of total study
 * variation, optional fractions of tolerance, a distinct-category count and an ANOVA table, all
 * returned in one immutable result.
 */
namespace MsaTool.Core.GageRR;

using MsaTool.Core.Statistics;

/// <summary>
/// Calculates the metrics of a Gage R&amp;R study.
/// Components of variation are derived from the standard two-way ANOVA with interaction
/// (crossed Part x Operator x Repetition study). If the interaction is not significant at the
/// given alpha, it is pooled into the repeatability (equipment) component.
/// </summary>
public static class GageRRCalculator
{
    /// <summary>
    /// Calculation is a single pipeline in which every later stage depends on the sums gathered
    /// first. Invalid input throws ArgumentException or ArgumentOutOfRangeException before any
    /// result is built.
    /// </summary>
    public static GageRRResult Calculate(GageRRInput input)
    {
        int operatorCount = input.OperatorCount;
        int partCount = input.PartCount;
        int repetitionCount = input.RepetitionCount;

        // Requiring at least two parts, operators and repetitions keeps dfPart, dfOperator and
        // dfResidual at one or more, so the mean-square divisions below never divide by zero.
        if (partCount < 2)
        {
            throw new ArgumentException("Es werden mindestens 2 Teile benoetigt.", nameof(input));
        }

        if (operatorCount < 2)
        {
            throw new ArgumentException("Es werden mindestens 2 Pruefer benoetigt.", nameof(input));
        }

        if (repetitionCount < 2)
        {
            throw new ArgumentException("Es werden mindestens 2 Wiederholungen benoetigt.", nameof(input));
        }

        // In a crossed design every part-operator-repetition cell holds one value, so 10 parts, 3
        // operators and 2 repetitions require exactly 60 measurements.
        int expectedMeasurements = operatorCount * partCount * repetitionCount;
        if (input.Measurements.Count != expectedMeasurements)
        {
            throw new ArgumentException(
                $"Es werden genau {expectedMeasurements} Messwerte erwartet (Teile x Pruefer x Wiederholungen), gefunden: {input.Measurements.Count}.",
                nameof(input));
        }

        // --- Summen nach Teil, Pruefer und Kombination ---
        var partSum = new double[partCount + 1];
        // The arrays are one longer than the counts so that 1-based numbers index them directly.
        // Slot 0 stays zero and is never read.
        var operatorSum = new double[operatorCount + 1];
        var partOperatorSum = new double[partCount + 1, operatorCount + 1];
        double totalSum = 0d;

        // A single pass range-checks each measurement and adds its value to the part, operator,
        // cell and grand totals.
        foreach (GageRRMeasurement measurement in input.Measurements)
        {
            if (measurement.PartNumber < 1 || measurement.PartNumber > partCount)
            {
                throw new ArgumentOutOfRangeException(nameof(input), $"Teil-Nr. {measurement.PartNumber} liegt ausserhalb von 1..{partCount}.");
            }

            if (measurement.OperatorNumber < 1 || measurement.OperatorNumber > operatorCount)
            {
                throw new ArgumentOutOfRangeException(nameof(input), $"Pruefer-Nr. {measurement.OperatorNumber} liegt ausserhalb von 1..{operatorCount}.");
            }

            if (measurement.Repetition < 1 || measurement.Repetition > repetitionCount)
            {
                throw new ArgumentOutOfRangeException(nameof(input), $"Wiederholung {measurement.Repetition} liegt ausserhalb von 1..{repetitionCount}.");
            }

            partSum[measurement.PartNumber] += measurement.Value;
            operatorSum[measurement.OperatorNumber] += measurement.Value;
            partOperatorSum[measurement.PartNumber, measurement.OperatorNumber] += measurement.Value;
            totalSum += measurement.Value;
        }

        double totalObservations = expectedMeasurements;
        double grandMean = totalSum / totalObservations;

        // --- Quadratsummen ---
        double ssPart = 0d;
        for (int partIndex = 1; partIndex <= partCount; partIndex++)
        {
            // Each part mean is its sum divided by the O*R values that share that part.
            ssPart += Math.Pow((partSum[partIndex] / (operatorCount * repetitionCount)) - grandMean, 2d);
        }

        // Each squared deviation of a mean counts once per contributing observation, so the sum is
        // scaled by O*R.
        ssPart *= operatorCount * repetitionCount;

        double ssOperator = 0d;
        for (int operatorIndex = 1; operatorIndex <= operatorCount; operatorIndex++)
        {
            ssOperator += Math.Pow((operatorSum[operatorIndex] / (partCount * repetitionCount)) - grandMean, 2d);
        }

        ssOperator *= partCount * repetitionCount;

        double ssTotal = 0d;
        foreach (GageRRMeasurement measurement in input.Measurements)
        {
            ssTotal += Math.Pow(measurement.Value - grandMean, 2d);
        }

        // The cell means (part, operator) average the R repetitions. Their scaled spread is the
        // variation between subgroups.
        double ssSubgroups = 0d;
        for (int partIndex = 1; partIndex <= partCount; partIndex++)
        {
            for (int operatorIndex = 1; operatorIndex <= operatorCount; operatorIndex++)
            {
                ssSubgroups += Math.Pow((partOperatorSum[partIndex, operatorIndex] / repetitionCount) - grandMean, 2d);
            }
        }

        ssSubgroups *= repetitionCount;

        // Interaction is the subgroup variation left after removing part and operator effects. The
        // residual then equals total minus subgroup variation, which is the spread of repetitions
        // within cells.
        double ssPartOperator = ssSubgroups - ssPart - ssOperator;
        double ssResidual = ssTotal - ssPart - ssOperator - ssPartOperator;

        // --- Freiheitsgrade und mittlere Quadrate ---
        int dfPart = partCount - 1;
        int dfOperator = operatorCount - 1;
        int dfPartOperator = dfPart * dfOperator;
        int dfTotal = expectedMeasurements - 1;
        // For 10 parts, 3 operators and 2 repetitions: dfPart 9, dfOperator 2, dfPartOperator 18,
        // dfTotal 59, leaving dfResidual 30, which equals P*O*(R-1).
        int dfResidual = dfTotal - dfPart - dfOperator - dfPartOperator;

        double msPart = ssPart / dfPart;
        double msOperator = ssOperator / dfOperator;
        double msPartOperator = dfPartOperator > 0 ? ssPartOperator / dfPartOperator : 0d;
        double msResidual = dfResidual > 0 ? ssResidual / dfResidual : 0d;

        if (msPartOperator < 0)
        {
            msPartOperator = 0d; // negative mean squares are set to zero
        }

        // --- Poolungsentscheidung: ist die Interaktion signifikant? ---
        // Die Interaktion wird in die Wiederholbarkeit gepoolt, wenn der p-Wert des F-Tests
        // F = MS(PO) / MS(residual) ueber dem Signifikanzniveau liegt.
        double pValueInteraction;
        // If every cell's repetitions are identical, msResidual is zero and no ratio exists. The
        // p-value of 1 then pools the interaction for any alpha below 1.
        if (msResidual > 0d && dfPartOperator > 0)
        {
            // The upper tail of the F distribution with (dfPartOperator, dfResidual) degrees of
            // freedom gives the probability of a ratio at least this large.
            double fStat = msPartOperator / msResidual;
            pValueInteraction = 1d - FDistribution.Cdf(fStat, dfPartOperator, dfResidual);
        }
        else
        {
            pValueInteraction = 1d; // kein F-Test moeglich
        }

        // Pooling happens only when p is strictly above alpha, so p equal to alpha keeps the
        // interaction term.
        bool pool = pValueInteraction > input.Alpha;

        double ssPartOperatorUsed = ssPartOperator;
        int dfPartOperatorUsed = dfPartOperator;
        double msPartOperatorUsed = msPartOperator;

        double ssResidualUsed = ssResidual;
        int dfResidualUsed = dfResidual;
        double msResidualUsed = msResidual;

        if (pool)
        {
            // Pooling adds the interaction sums and degrees of freedom to the residual and
            // recomputes the mean square. In the 10x3x2 example the residual then has 30 + 18 = 48
            // degrees of freedom.
            ssResidualUsed = ssResidual + ssPartOperator;
            dfResidualUsed = dfResidual + dfPartOperator;
            msResidualUsed = dfResidualUsed > 0 ? ssResidualUsed / dfResidualUsed : 0d;

            ssPartOperatorUsed = 0d;
            dfPartOperatorUsed = 0;
            msPartOperatorUsed = 0d;
        }

        // --- Komponenten der Messsystemvariation: Equipment (Wiederholbarkeit),
        //     Appraiser, Interaktion, Gage R&R, Part ---
        double varEquipment = msResidualUsed;
        double varInteraction;
        double varAppraiser;
        if (!pool)
        {
            // The interaction mean square estimates the repeatability variance plus R times the
            // interaction variance, so their difference divided by R estimates the interaction
            // variance. Negative estimates are clamped to zero.
            varInteraction = Math.Max(0d, (msPartOperatorUsed - msResidualUsed) / repetitionCount);
            varAppraiser = Math.Max(0d, (msOperator - msPartOperatorUsed) / (partCount * repetitionCount));
        }
        else
        {
            varInteraction = 0d;
            // Without an interaction term, operator variance is the operator mean square minus the
            // pooled residual, divided by P*R. For example, (5 - 1) / 20 = 0.2.
            varAppraiser = Math.Max(0d, (msOperator - msResidualUsed) / (partCount * repetitionCount));
        }

        double varGrr = varEquipment + varAppraiser + varInteraction;
        // The part mean square is compared with the same error term used for operators: the pooled
        // residual, or the interaction when it is kept.
        double varPart = Math.Max(0d, (msPart - (pool ? msResidualUsed : msPartOperatorUsed)) / (operatorCount * repetitionCount));
        double varTotal = varGrr + varPart;

        // --- Standardabweichungen ---
        double stdDevEquipment = Math.Sqrt(varEquipment);
        double stdDevAppraiser = Math.Sqrt(varAppraiser);
        double stdDevInteraction = Math.Sqrt(varInteraction);
        double stdDevGrr = Math.Sqrt(varGrr);
        double stdDevPart = Math.Sqrt(varPart);
        double stdDevTotal = Math.Sqrt(varTotal);

        // --- Prozentwerte der Untersuchungsvariation ---
        double studyVarTotal = stdDevTotal;
        // These are fractions from 0 to 1 that compare standard deviations. Only the variances add
        // up to the total, so the fractions generally do not sum to 1.
        double percentStudyVarEquipment = studyVarTotal > 0d ? stdDevEquipment / studyVarTotal : 0d;
        double percentStudyVarAppraiser = studyVarTotal > 0d ? stdDevAppraiser / studyVarTotal : 0d;
        double percentStudyVarInteraction = studyVarTotal > 0d ? stdDevInteraction / studyVarTotal : 0d;
        double percentStudyVarGrr = studyVarTotal > 0d ? stdDevGrr / studyVarTotal : 0d;
        double percentStudyVarPart = studyVarTotal > 0d ? stdDevPart / studyVarTotal : 0d;

        // --- Prozent der Toleranz (6 Standardabweichungen) ---
        double? percentToleranceEquipment = null;
        double? percentToleranceAppraiser = null;
        double? percentToleranceInteraction = null;
        double? percentToleranceGrr = null;
        double? percentTolerancePart = null;
        // A tolerance of zero or less leaves every tolerance fraction null. The result's
        // UsesTolerance and RatingMetric depend on that.
        if (input.Tolerance > 0d)
        {
            // The spread is taken as six standard deviations. For example, 6 * 0.01 / 0.5 = 0.12.
            percentToleranceEquipment = (6d * stdDevEquipment) / input.Tolerance;
            percentToleranceAppraiser = (6d * stdDevAppraiser) / input.Tolerance;
            percentToleranceInteraction = (6d * stdDevInteraction) / input.Tolerance;
            percentToleranceGrr = (6d * stdDevGrr) / input.Tolerance;
            percentTolerancePart = (6d * stdDevPart) / input.Tolerance;
        }

        // --- Number of distinct categories ---
        // 1,41 x (Part / Gage R&R), abgeschnitten, hoechstens 999.
        int numberOfDistinctCategories = stdDevGrr > 1e-6
            ? (int)(1.41d * (stdDevPart / stdDevGrr))
            : 999;
        // The count is 1.41 times the part-to-gage ratio, truncated by the int cast. For example,
        // 1.41 * 2.0 / 0.5 = 5.64 gives 5. A near-zero gage deviation yields 999, and larger
        // ratios are capped at the same value.
        if (numberOfDistinctCategories > 999)
        {
            numberOfDistinctCategories = 999;
        }

        // The table rows are part, operator, interaction, residual and total, in that order.
        var anovaTable = new List<GageRRAnovaRow>
        {
            new() { Source = "Teil", DegreesOfFreedom = dfPart, SumOfSquares = ssPart, MeanSquare = msPart },
            new() { Source = "Pruefer", DegreesOfFreedom = dfOperator, SumOfSquares = ssOperator, MeanSquare = msOperator }
        };

        // After pooling, this row shows zero degrees of freedom, zero sum of squares and a null
        // mean square. Those values have moved into the residual row.
        var interactionRow = new GageRRAnovaRow
        {
            Source = "Teil x Pruefer (Interaktion)",
            DegreesOfFreedom = dfPartOperatorUsed,
            SumOfSquares = ssPartOperatorUsed,
            MeanSquare = dfPartOperatorUsed > 0 ? msPartOperatorUsed : null
        };
        anovaTable.Add(interactionRow);

        var residualRow = new GageRRAnovaRow
        {
            Source = "Wiederholung (Equipment)",
            DegreesOfFreedom = dfResidualUsed,
            SumOfSquares = ssResidualUsed,
            MeanSquare = dfResidualUsed > 0 ? msResidualUsed : null
        };
        anovaTable.Add(residualRow);

        anovaTable.Add(new GageRRAnovaRow
        {
            Source = "Gesamt",
            DegreesOfFreedom = dfTotal,
            SumOfSquares = ssTotal,
            MeanSquare = null
        });

        // The result carries both the pooling decision and its p-value, so callers can see which
        // error term the components were based on.
        return new GageRRResult
        {
            InteractionPooled = pool,
            PValueInteraction = pValueInteraction,

            StdDevEquipment = stdDevEquipment,
            StdDevAppraiser = stdDevAppraiser,
            StdDevInteraction = stdDevInteraction,
            StdDevGrr = stdDevGrr,
            StdDevPart = stdDevPart,
            StdDevTotal = stdDevTotal,

            PercentStudyVarEquipment = percentStudyVarEquipment,
            PercentStudyVarAppraiser = percentStudyVarAppraiser,
            PercentStudyVarInteraction = percentStudyVarInteraction,
            PercentStudyVarGrr = percentStudyVarGrr,
            PercentStudyVarPart = percentStudyVarPart,

            PercentToleranceEquipment = percentToleranceEquipment,
            PercentToleranceAppraiser = percentToleranceAppraiser,
            PercentToleranceInteraction = percentToleranceInteraction,
            PercentToleranceGrr = percentToleranceGrr,
            PercentTolerancePart = percentTolerancePart,

            NumberOfDistinctCategories = numberOfDistinctCategories,

            AnovaTable = anovaTable
        };
    }
}
