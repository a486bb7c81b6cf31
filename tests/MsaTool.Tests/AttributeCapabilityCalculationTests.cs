/*
 * Checks the attribute capability calculator and the attribute control chart on small subgroup
 * tables. Gruppen turns (inspected, defective) pairs into subgroups labelled by week, counting
 * from 1. Rechne runs the calculator with a required index of 1.33, so every Z-based verdict here
 * is judged against Z = 3·1.33 = 3.99. Where a test checks both the calculator and the chart, it
 * feeds them the same subgroups so their numbers can be traced against each other.
 */
using MsaTool.Core.AttributeCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.Tests;

// Reference values: scipy norm.isf / norm.ppf / norm.sf.
public class AttributeCapabilityCalculationTests
{
    private static AttributeCapabilitySubgroup[] Gruppen(params (int Geprueft, int Fehler)[] werte) =>
        [.. werte.Select((w, i) => new AttributeCapabilitySubgroup { Label = $"Woche {i + 1}", InspectedCount = w.Geprueft, DefectCount = w.Fehler })];

    private static AttributeCapabilityResult Rechne(AttributeCapabilityMethod methode, AttributeCapabilitySubgroup[] gruppen) =>
        AttributeCapabilityCalculator.Calculate(new AttributeCapabilityInput { Method = methode, Subgroups = gruppen, RequiredIndex = 1.33 });

    [Fact]
    public void Binomial_ZBenchAndPChart_FlagTheOutlyingWeek()
    {
        // The totals are 16 defectives in 1750 parts (2+3+1+10 and 3·500+250). Week 4 alone runs
        // at 10/250 = 0.04, far above the other weeks.
        var gruppen = Gruppen((500, 2), (500, 3), (500, 1), (250, 10));

        var result = Rechne(AttributeCapabilityMethod.Binomial, gruppen);
        var chart = AttributeControlChartAnalysis.Calculate(gruppen, AttributeCapabilityMethod.Binomial);

        // p = 16/1750; Z.Bench = norm.isf(p).
        Assert.Equal(16.0 / 1750.0, result.DefectRate, 1e-15);
        // The Z.Bench for p ≈ 0.00914 is about 2.36, so the Cpk equivalent Z/3 ≈ 0.787 falls short
        // of 1.33 and the result is not capable.
        Assert.Equal(2.3597812446791666, result.ZBench, 1e-9);
        Assert.Equal(2.3597812446791666 / 3, result.CpkEquivalent, 1e-9);
        Assert.False(result.IsCapable);
        Assert.False(result.IsZeroDefectEstimate);

        // Per-subgroup limits p̄ ± 3·sqrt(p̄(1−p̄)/n), lower limit clipped at 0.
        Assert.Equal(16.0 / 1750.0, chart.CenterLine, 1e-15);
        // For n = 500 the limit is 0.009143 + 3·sqrt(0.009143·0.990857/500) ≈ 0.009143 + 0.012769
        // = 0.021913. The smaller n = 250 of week 4 widens its limit to about 0.0272 and pushes
        // its lower limit below zero, so that limit is held at 0.
        Assert.Equal(0.021912617340691873, chart.Points[0].UpperControlLimit, 1e-12);
        Assert.Equal(0.027202025202887156, chart.Points[3].UpperControlLimit, 1e-12);
        Assert.Equal(0.0, chart.Points[3].LowerControlLimit);
        // Week 4 at 0.04 is the only point above its upper limit, so there is exactly one
        // violation, numbered from 1 and carrying the week label.
        var violation = Assert.Single(chart.Violations);
        Assert.Equal(AttributeControlChartViolationKind.PointOutOfLimits, violation.Kind);
        Assert.Equal(4, violation.SubgroupNumber);
        Assert.Equal("Woche 4", violation.SubgroupLabel);
        Assert.Equal(ControlChartSide.Upper, violation.Side);
        Assert.Equal(AttributeControlChartStatusCategory.Unstable, chart.StatusCategory);
    }

    [Fact]
    public void Poisson_ZBenchFromDefectsPerUnit_MoreDefectsThanUnits_UChartNotCapped()
    {
        var result = Rechne(AttributeCapabilityMethod.Poisson, Gruppen((500, 2), (500, 4), (500, 3)));
        // Binomial refuses what Poisson accepts: 12 defects on 10 units.
        var mehrFehlerAlsTeile = Gruppen((10, 12), (10, 3));

        // 9 defects on 1500 units give 0.006 defects per unit. exp(−0.006) is the Poisson yield,
        // and its normal quantile is the Z.Bench.
        Assert.Equal(2.5132022633690023, result.ZBench, 1e-9); // norm.ppf(exp(−9/1500))
        Assert.Equal(15.0 / 20.0, Rechne(AttributeCapabilityMethod.Poisson, mehrFehlerAlsTeile).DefectRate, 1e-15);
        // Binomial needs the defect count not to exceed the inspected count, and here 12 > 10.
        // Poisson counts defects per unit and accepts 15/20 = 0.75.
        Assert.Throws<ArgumentException>(() => Rechne(AttributeCapabilityMethod.Binomial, mehrFehlerAlsTeile));
        // u-chart: ū + 3·sqrt(ū/n) = 0.75 + 3·sqrt(0.075), not capped at 1.
        var chart = AttributeControlChartAnalysis.Calculate(mehrFehlerAlsTeile, AttributeCapabilityMethod.Poisson);
        // With n = 10 the limit is 0.75 + 3·sqrt(0.075) ≈ 0.75 + 0.8216. Both points, 1.2 and 0.3,
        // stay inside it, so the chart is stable.
        Assert.Equal(1.5715838362577492, chart.Points[0].UpperControlLimit, 1e-12);
        Assert.True(chart.IsStable);
    }

    [Fact]
    public void ZeroDefects_UseTheUpperConfidenceBound_AndNameTheSampleSizeNeeded()
    {
        // 100 parts have no defect. A point estimate of 0 would give an infinite Z, so the 95 %
        // upper bound 1 − 0.05^(1/100) ≈ 0.0295 is used, which gives Z ≈ 1.888.
        var result = Rechne(AttributeCapabilityMethod.Binomial, Gruppen((60, 0), (40, 0)));

        Assert.True(result.IsZeroDefectEstimate);
        Assert.Equal(0.029513049607039932, result.ZeroDefectUpperBoundRate!.Value, 1e-12); // 1 − 0.05^(1/100)
        Assert.Equal(1.8879988918577366, result.ZBench, 1e-9);
        Assert.False(result.IsSmallSampleWarning);
        // ceil(ln 0.05 / ln(1 − norm.sf(3.99))) = ceil(90677.57).
        Assert.Equal(90678, result.RequiredSampleSizeForZeroDefectClaim);
        // A required index of 2.0 needs about 3e9 parts, more than an int holds: no number is named.
        var streng = AttributeCapabilityCalculator.Calculate(new AttributeCapabilityInput
        {
            Method = AttributeCapabilityMethod.Binomial, Subgroups = Gruppen((60, 0), (40, 0)), RequiredIndex = 2.0,
        });
        // Z = 3·2.0 = 6 has a tail of roughly 1e-9, so the needed sample size passes int.MaxValue
        // and the calculator reports null instead of a count.
        Assert.Null(streng.RequiredSampleSizeForZeroDefectClaim);
    }

    [Fact]
    public void AllDefective_UsesTheMirroredBound()
    {
        // This mirrors the zero-defect case: all 100 parts defective gives the same bound from the
        // other side. Z.Bench is therefore the negated 1.888, and no zero-defect bound is set.
        var result = Rechne(AttributeCapabilityMethod.Binomial, Gruppen((100, 100)));

        Assert.True(result.IsAllDefectiveEstimate);
        Assert.Null(result.ZeroDefectUpperBoundRate);
        Assert.Equal(-1.8879988918577366, result.ZBench, 1e-9);
    }

    [Fact]
    public void ControlChart_RunOfEightBelowCentre_IsReportedOnce()
    {
        // p̄ = 18/1000; eight weeks at 0.01, then two at 0.05 (below UCL 0.0579).
        var chart = AttributeControlChartAnalysis.Calculate(
            Gruppen((100, 1), (100, 1), (100, 1), (100, 1), (100, 1), (100, 1), (100, 1), (100, 1), (100, 5), (100, 5)),
            AttributeCapabilityMethod.Binomial);

        // The 0.05 weeks stay below UCL 0.018 + 3·sqrt(0.018·0.982/100) ≈ 0.0579. So the only
        // violation is the run of eight weeks at 0.01 below the centre of 0.018, reported once for
        // the whole run.
        var violation = Assert.Single(chart.Violations);
        Assert.Equal(AttributeControlChartViolationKind.RunOnOneSide, violation.Kind);
        Assert.Equal(7, violation.SubgroupNumber);
        Assert.Equal(ControlChartSide.Lower, violation.Side);
    }

    [Fact]
    public void ControlChart_WithoutAnyDefect_IsDegenerateAllGood()
    {
        // With no defect, p̄ = 0 and the centre and both limits all collapse to zero. The chart
        // still counts this as stable but flags the limits as degenerate and gives it its own
        // status.
        var chart = AttributeControlChartAnalysis.Calculate(Gruppen((100, 0), (100, 0), (100, 0)), AttributeCapabilityMethod.Binomial);

        Assert.True(chart.IsStable);
        Assert.True(chart.HasDegenerateControlLimits);
        Assert.Equal(AttributeControlChartStatusCategory.DegenerateAllGood, chart.StatusCategory);
    }
}
