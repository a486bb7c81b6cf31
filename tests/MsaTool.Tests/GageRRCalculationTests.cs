/*
 * Checks the Gage R&R calculator end to end on two fixed crossed studies. The first has a weak
 * operator-by-part interaction, which the calculator should pool into repeatability. The second
 * has a strong interaction, which it should keep. Each test builds a GageRRInput from a jagged
 * array and calls Calculate once. It then compares the ANOVA table, the standard deviations, the
 * percentages, the number of distinct categories and the ratings with fixed reference values. A
 * last test checks that an incomplete plan, an out-of-range part and a single-operator plan are
 * refused.
 */
using MsaTool.Core.GageRR;

namespace MsaTool.Tests;

// 5 parts × 3 operators × 2 repetitions, indexed [part][operator][repetition]. Reference values:
// statsmodels anova_lm (two-way with interaction) and the AIAG variance components in numpy.
public class GageRRCalculationTests
{
    /// <summary>
    /// Study data in which the interaction F test is not significant at alpha 0.05, so the
    /// calculator takes the pooled path.
    /// </summary>
    private static readonly double[][][] OhneInteraktion =
    [
        [[10.0, 10.004], [10.016, 10.007], [9.983, 9.975]],
        [[10.121, 10.14], [10.133, 10.131], [10.117, 10.115]],
        [[9.922, 9.906], [9.94, 9.95], [9.89, 9.903]],
        [[10.171, 10.181], [10.192, 10.216], [10.171, 10.194]],
        [[9.852, 9.847], [9.832, 9.862], [9.839, 9.842]]
    ];

    /// <summary>
    /// Study data with a strong operator-by-part interaction, so the interaction term stays in the
    /// model.
    /// </summary>
    private static readonly double[][][] MitInteraktion =
    [
        [[9.985, 9.995], [10.06, 10.062], [9.951, 9.932]],
        [[10.17, 10.179], [10.084, 10.089], [10.111, 10.111]],
        [[9.858, 9.871], [9.954, 9.925], [9.969, 9.961]],
        [[10.194, 10.22], [10.178, 10.158], [10.241, 10.246]],
        [[9.898, 9.907], [9.869, 9.877], [9.804, 9.783]]
    ];

    /// <summary>
    /// Flattens the [part][operator][repetition] array into one measurement per reading, numbered
    /// from 1. The counts come from the first part and its first operator, so every inner array
    /// must have the same length as those. A tolerance of 0 stands for "no tolerance given".
    /// </summary>
    private static GageRRInput Eingabe(double[][][] werte, double toleranz = 1.0, double alpha = 0.05) => new()
    {
        Measurements =
        [
            .. from t in Enumerable.Range(0, werte.Length)
               from p in Enumerable.Range(0, werte[t].Length)
               from w in Enumerable.Range(0, werte[t][p].Length)
               select new GageRRMeasurement { PartNumber = t + 1, OperatorNumber = p + 1, Repetition = w + 1, Value = werte[t][p][w] }
        ],
        PartCount = werte.Length,
        OperatorCount = werte[0].Length,
        RepetitionCount = werte[0][0].Length,
        Tolerance = toleranz,
        Alpha = alpha
    };

    [Fact]
    public void CrossedStudy_AnovaComponentsPercentagesNdcAndRating()
    {
        var result = GageRRCalculator.Calculate(Eingabe(OhneInteraktion));

        // Interaction F = 1.944 on (8, 15) df, p = 0.1271 > 0.05: pooled into repeatability.
        Assert.True(result.InteractionPooled);
        Assert.Equal(0.12710796252420312, result.PValueInteraction, 1e-8);

        // With pooling, the interaction row keeps 0 df and its 8 df move into repeatability: 15 +
        // 8 = 23. Parts give 5 − 1 = 4, operators 3 − 1 = 2, and the total is 30 − 1 = 29.
        Assert.Equal([4, 2, 0, 23, 29], result.AnovaTable.Select(r => r.DegreesOfFreedom));
        Assert.Equal(0.482439200000003, result.AnovaTable[0].SumOfSquares, 1e-10);
        Assert.Equal(0.003131666666666784, result.AnovaTable[1].SumOfSquares, 1e-10);
        Assert.Equal(0.0, result.AnovaTable[2].SumOfSquares);
        // Repeatability now holds the pooled interaction sum of squares. The total equals the
        // other three rows added up: 0.4824392 + 0.0031317 + 0.003253 ≈ 0.4888239.
        Assert.Equal(0.003252999999995647, result.AnovaTable[3].SumOfSquares, 1e-10);
        Assert.Equal(0.48882386666666544, result.AnovaTable[4].SumOfSquares, 1e-10);

        Assert.Equal(0.011892635646007598, result.StdDevEquipment, 1e-9);
        Assert.Equal(0.011934816926644956, result.StdDevAppraiser, 1e-9);
        Assert.Equal(0.0, result.StdDevInteraction);
        // GRR is the root of the summed variances: sqrt(0.0118926² + 0.0119348² + 0) ≈ 0.0168486.
        Assert.Equal(0.016848579693292294, result.StdDevGrr, 1e-9);
        Assert.Equal(0.14169707431547354, result.StdDevPart, 1e-9);
        // A fraction, not a percentage. TV = sqrt(GRR² + PV²) = sqrt(0.00028387 + 0.0200780) ≈
        // 0.14270, and 0.0168486 / 0.14270 ≈ 0.11807.
        Assert.Equal(0.11807386177075029, result.PercentStudyVarGrr, 1e-8);
        // Six GRR standard deviations over the tolerance: 6 · 0.0168486 / 1.0 ≈ 0.10109.
        Assert.Equal(0.10109147815975376, result.PercentToleranceGrr!.Value, 1e-8);
        Assert.Equal(11, result.NumberOfDistinctCategories); // 1.41 · PV/GRR = 11.86, truncated

        // Because a positive tolerance was given, the rating uses %Tolerance, and about 10.1 %
        // lands in the conditionally capable category.
        Assert.Equal(GageRRRatingBasis.Tolerance, result.RatingBasis);
        Assert.Equal(GageRRRatingCategory.ConditionallyCapable, result.RatingCategory);
        Assert.Equal(GageRRStudyVarRatingCategory.Conditional, result.StudyVarRatingCategory);
    }

    [Fact]
    public void SignificantInteraction_IsKept_AndAppraiserTestedAgainstInteraction()
    {
        // F = 56.7 on (8, 15) df, p = 8.0e-10. MS(operator) < MS(interaction) gives appraiser 0.
        var result = GageRRCalculator.Calculate(Eingabe(MitInteraktion));

        Assert.False(result.InteractionPooled);
        Assert.Equal(8.014825775573173e-10, result.PValueInteraction, 1e-12);
        // Without pooling, the interaction keeps its 8 df and repeatability keeps only the 15 df
        // of the within-cell spread.
        Assert.Equal([4, 2, 8, 15, 29], result.AnovaTable.Select(r => r.DegreesOfFreedom));
        Assert.Equal(0.050357866666668145, result.AnovaTable[2].SumOfSquares, 1e-10);
        Assert.Equal(0.010538817137927281, result.StdDevEquipment, 1e-9);
        Assert.Equal(0.0, result.StdDevAppraiser);
        Assert.Equal(0.05560425643179797, result.StdDevInteraction, 1e-9);
        // sqrt(0.0105388² + 0 + 0.0556043²) = sqrt(0.00011107 + 0.0030919) ≈ 0.0565942, dominated
        // by the interaction.
        Assert.Equal(0.05659416931097951, result.StdDevGrr, 1e-9);
        Assert.Equal(0.139615334640098, result.StdDevPart, 1e-9);
        // 1.41 · 0.139615 / 0.0565942 ≈ 3.48, truncated to 3.
        Assert.Equal(3, result.NumberOfDistinctCategories);
        Assert.Equal(GageRRRatingCategory.NotCapable, result.RatingCategory);
    }

    [Fact]
    public void WithoutTolerance_RatesOnStudyVariation()
    {
        // A tolerance of 0 leaves %Tolerance unset, so the rating must fall back to study
        // variation.
        var result = GageRRCalculator.Calculate(Eingabe(MitInteraktion, toleranz: 0));

        Assert.Null(result.PercentToleranceGrr);
        Assert.Equal(GageRRRatingBasis.StudyVar, result.RatingBasis);
        // The %StudyVar fraction of the interaction study: TV = sqrt(0.0032029 + 0.0194924) ≈
        // 0.15065, and 0.0565942 / 0.15065 ≈ 0.37567.
        Assert.Equal(0.37566724258737016, result.RatingMetric, 1e-8);
        Assert.Equal(GageRRRatingCategory.NotCapable, result.RatingCategory);
    }

    [Fact]
    public void IncompleteOrOutOfRangePlan_IsRefused()
    {
        var voll = Eingabe(OhneInteraktion);
        // Drops the last of the 30 readings, so one part/operator cell lacks a repetition.
        var ohneLetzten = new GageRRInput
        {
            Measurements = voll.Measurements.Take(29).ToArray(),
            PartCount = 5, OperatorCount = 3, RepetitionCount = 2
        };
        // Replaces the last reading with one for part 6, while PartCount is 5.
        var teil6 = new GageRRInput
        {
            Measurements = [.. voll.Measurements.Take(29), new GageRRMeasurement { PartNumber = 6, OperatorNumber = 1, Repetition = 1, Value = 10 }],
            PartCount = 5, OperatorCount = 3, RepetitionCount = 2
        };
        // One operator leaves the operator and interaction terms with 0 df, so the plan is
        // refused.
        var einPruefer = new GageRRInput { Measurements = voll.Measurements.Take(10).ToArray(), PartCount = 5, OperatorCount = 1, RepetitionCount = 2 };

        // Assert.Throws matches the exact type. The distinction from ArgumentOutOfRangeException
        // on the next line is therefore checked, even though that type derives from
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => GageRRCalculator.Calculate(ohneLetzten));
        Assert.Throws<ArgumentOutOfRangeException>(() => GageRRCalculator.Calculate(teil6));
        Assert.Throws<ArgumentException>(() => GageRRCalculator.Calculate(einPruefer));
    }
}
