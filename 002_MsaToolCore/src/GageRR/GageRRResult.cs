namespace MsaTool.Core.GageRR;

/// <summary>One row of the Gage R&amp;R two-way ANOVA table (interaction model).</summary>
public sealed record GageRRAnovaRow
{
    public required string Source { get; init; }
    public required int DegreesOfFreedom { get; init; }
    public required double SumOfSquares { get; init; }
    /// <summary>Mean square; null for SS(total).</summary>
    public double? MeanSquare { get; init; }
}

/// <summary>
/// Result of a Gage R&amp;R study: standard deviations of the variation components, percent study
/// variation (% Study Var), optional percent of tolerance, the number of
/// distinct categories and the AIAG/VDA ratings.
/// </summary>
public sealed record GageRRResult
{
    /// <summary>
    /// When true, the interaction SS and df sit in the equipment row, and the interaction deviation
    /// and its percentages are 0.
    /// </summary>
    public required bool InteractionPooled { get; init; }
    /// <summary>
    /// This is 1 when no F-test was possible. Pooling happened when this value exceeded alpha.
    /// </summary>
    public required double PValueInteraction { get; init; }

    /// <summary>
    /// Variances add up: GRR² = equipment² + appraiser² + interaction², and total² = GRR² + part².
    /// </summary>
    public required double StdDevEquipment { get; init; }
    public required double StdDevAppraiser { get; init; }
    public required double StdDevInteraction { get; init; }
    public required double StdDevGrr { get; init; }
    public required double StdDevPart { get; init; }
    public required double StdDevTotal { get; init; }

    /// <summary>Fraction of total study variation (0..1) - Equipment / Total.</summary>
    public required double PercentStudyVarEquipment { get; init; }
    /// <summary>Fraction of total study variation (0..1) - Appraiser / Total.</summary>
    public required double PercentStudyVarAppraiser { get; init; }
    /// <summary>Fraction of total study variation (0..1) - Interaction / Total.</summary>
    public required double PercentStudyVarInteraction { get; init; }
    /// <summary>Fraction of total study variation (0..1) - Gage R&amp;R / Total.</summary>
    public required double PercentStudyVarGrr { get; init; }
    /// <summary>Fraction of total study variation (0..1) - Part / Total.</summary>
    public required double PercentStudyVarPart { get; init; }

    /// <summary>Null when no tolerance is specified.</summary>
    public double? PercentToleranceEquipment { get; init; }
    public double? PercentToleranceAppraiser { get; init; }
    public double? PercentToleranceInteraction { get; init; }
    public double? PercentToleranceGrr { get; init; }
    public double? PercentTolerancePart { get; init; }

    /// <summary>
    /// Truncated 1.41 x part / GRR, capped at 999. It is also 999 when GRR is near zero.
    /// </summary>
    public required int NumberOfDistinctCategories { get; init; }

    /// <summary>
    /// Always five rows: part, operator, interaction, repetition, total. The df and SS of the first
    /// four add up to the total row, pooled or not.
    /// </summary>
    public required IReadOnlyList<GageRRAnovaRow> AnovaTable { get; init; }

    /// <summary>True when a tolerance/specification span was provided, so %P/TV percentages exist.</summary>
    public bool UsesTolerance => PercentToleranceGrr is not null;

    /// <summary>
    /// The percentage that the measurement-system rating is based on: % Tolerance Gage R&amp;R
    /// when a tolerance is provided (%P/TV, VDA MSA 5th edition), otherwise the % Study Var
    /// Gage R&amp;R, which is the fallback rating basis when no specification is known.
    /// </summary>
    public double RatingMetric => PercentToleranceGrr ?? PercentStudyVarGrr;

    /// <summary>
    /// VDA 5th Edition rating: &lt;= 10% capable, 10-30% conditionally capable, &gt; 30% not capable.
    /// Based on <see cref="RatingMetric"/> (% Tolerance when a tolerance is provided, otherwise
    /// the Study Var fallback).
    /// </summary>
    public GageRRRatingCategory RatingCategory
    {
        get
        {
            // A fraction, not a percent. The tolerance basis can exceed 1, e.g. 6 x 0.2 / 1.0 =
            // 1.2 is not capable.
            double value = RatingMetric;
            // The bounds are inclusive: exactly 0.1 is capable, and exactly 0.3 is conditionally
            // capable.
            if (value <= 0.1d)
            {
                return GageRRRatingCategory.Capable;
            }

            return value <= 0.3d ? GageRRRatingCategory.ConditionallyCapable : GageRRRatingCategory.NotCapable;
        }
    }

    /// <summary>
    /// Which metric <see cref="RatingMetric"/> and <see cref="RatingCategory"/> are based on:
    /// Tolerance (%P/TV) when a tolerance/specification span is known, otherwise the Study Var
    /// fallback - Gage R&amp;R is still rated for a crossed study without a specification rather
    /// than silently reporting the % Study Var only.
    /// </summary>
    public GageRRRatingBasis RatingBasis =>
        UsesTolerance ? GageRRRatingBasis.Tolerance : GageRRRatingBasis.StudyVar;

    /// <summary>
    /// AIAG / VDA rating based on % Study Var Gage R&amp;R (thresholds
    /// &lt;= 0.1 / &lt;= 0.3). Retained as a study-variation-based alternative to the % Tolerance
    /// based <see cref="RatingCategory"/>, which is the preferred metric per VDA MSA 5th edition.
    /// </summary>
    public GageRRStudyVarRatingCategory StudyVarRatingCategory
    {
        get
        {
            // Uses the same thresholds as RatingCategory but always on study variation, so the two
            // can disagree when a tolerance is given.
            if (PercentStudyVarGrr <= 0.1d)
            {
                return GageRRStudyVarRatingCategory.Good;
            }

            return PercentStudyVarGrr <= 0.3d ? GageRRStudyVarRatingCategory.Conditional : GageRRStudyVarRatingCategory.NotSuitable;
        }
    }
}
