/*
 * Holds the calculator's overall and per-operator figures and derives every classification from
 * the stored fractions each time it is read. Suitability is Suitable only when IsFullyGood holds,
 * NotSuitable when IsCritical holds, and LimitedSuitable otherwise.
 */
using System.Collections.Generic;

namespace MsaTool.Core.AttributeMsa;

public sealed record AttributeMsaResult
{
    public required double OverallAgreementPercent { get; init; }
    public required double OverallRepeatabilityPercent { get; init; }
    public required IReadOnlyList<AttributeMsaAppraiserResult> AppraiserResults { get; init; }
    public required IReadOnlyList<AttributeMsaPartRow> PartRows { get; init; }

    public required double? OverallKappaVsReference { get; init; }

    /// <summary>
    /// VeryGood requires exactly 1.0, meaning every part × operator cell matched its reference.
    /// </summary>
    public AgreementCategory AgreementCategory =>
        OverallAgreementPercent >= 1.0 ? AgreementCategory.VeryGood :
        OverallAgreementPercent >= 0.90 ? AgreementCategory.Good : AgreementCategory.NeedsImprovement;

    public RepeatabilityCategory RepeatabilityCategory =>
        OverallRepeatabilityPercent >= 0.90 ? RepeatabilityCategory.Stable :
        OverallRepeatabilityPercent >= 0.80 ? RepeatabilityCategory.LimitedStable : RepeatabilityCategory.Unstable;

    public KappaCategory KappaCategory =>
        OverallKappaVsReference is null ? KappaCategory.NotDeterminable :
        OverallKappaVsReference >= 0.90 ? KappaCategory.VeryGood :
        OverallKappaVsReference >= 0.70 ? KappaCategory.ConditionallyAcceptable : KappaCategory.NotAcceptable;

    /// <summary>
    /// A null kappa gives NotDeterminable, which meets neither this test nor IsCritical, so it caps
    /// suitability at LimitedSuitable unless another threshold is missed.
    /// </summary>
    public bool IsFullyGood =>
        OverallAgreementPercent >= 1.0 && OverallRepeatabilityPercent >= 0.90 && KappaCategory == KappaCategory.VeryGood;

    public bool IsCritical =>
        OverallAgreementPercent < 0.90 || OverallRepeatabilityPercent < 0.80 || KappaCategory == KappaCategory.NotAcceptable;

    /// <summary>
    /// For example, agreement 0.95, repeatability 0.85 and kappa 0.80 is not fully good (agreement
    /// is below 1.0) and not critical, so the result is LimitedSuitable.
    /// </summary>
    public SuitabilityCategory Suitability =>
        IsFullyGood ? SuitabilityCategory.Suitable :
        IsCritical ? SuitabilityCategory.NotSuitable : SuitabilityCategory.LimitedSuitable;
}
