/*
 * Checks the statistics routines against fixed reference values: normal tail probabilities and
 * quantiles, the F distribution CDF, Cohen's kappa, the Anderson–Darling normality test and
 * control-chart limits. Each test calls a static calculation and compares it within a tolerance,
 * so the tests share no state and run in any order.
 */
using MsaTool.Core.Statistics;

namespace MsaTool.Tests;

// Reference values from scipy 1.10 / statsmodels 0.13 (norm.sf, norm.ppf, f.cdf, cohens_kappa, normal_ad).
public class StatisticsCalculationTests
{
    [Fact]
    public void NormalTail_KeepsPrecisionInBothTailsAndFarOut()
    {
        Assert.Equal(3.3036647629402356e-05, NormalDistribution.UpperTailProbability(3.99), 1e-14);
        Assert.Equal(0.8413447460685429, NormalDistribution.UpperTailProbability(-1.0), 1e-14);
        // Far tail: relative precision (the Hart/West tail keeps about 1e-8 there), not 1 − Φ cancelling to 0.
        Assert.Equal(1.0, NormalDistribution.UpperTailProbability(10.0) / 7.61985302416047e-24, 1e-8);
        // At z = 40 the true tail lies far below the smallest positive double, so exactly 0.0 is
        // the only representable result.
        Assert.Equal(0.0, NormalDistribution.UpperTailProbability(40.0));
    }

    [Fact]
    public void NormalInverse_MatchesQuantilesInCentreAndTails_AndBoundsOutsideUnitInterval()
    {
        Assert.Equal(1.959963984540054, NormalDistribution.InverseCdf(0.975), 1e-12);
        Assert.Equal(-0.5244005127080409, NormalDistribution.InverseCdf(0.3), 1e-12);
        // The 1e-10 quantile sits deep in the lower tail, hence the looser tolerance than the
        // central quantiles.
        Assert.Equal(-6.361340902404056, NormalDistribution.InverseCdf(1e-10), 1e-9);
        Assert.Equal(3.090232306167813, NormalDistribution.InverseCdf(0.999), 1e-11);
        // The bounds 0 and 1 map to infinities, while arguments outside the unit interval yield
        // NaN instead of throwing.
        Assert.Equal(double.NegativeInfinity, NormalDistribution.InverseCdf(0.0));
        Assert.Equal(double.PositiveInfinity, NormalDistribution.InverseCdf(1.0));
        Assert.True(double.IsNaN(NormalDistribution.InverseCdf(1.5)));
    }

    [Fact]
    public void FCdf_MatchesReferenceOnBothContinuedFractionBranches()
    {
        // x = 0.13 lies below (a+1)/(a+b+2) = 0.29: direct fraction; x = 0.33 above 0.21: symmetry.
        Assert.Equal(0.30937775446644245, FDistribution.Cdf(0.5, 3, 10), 1e-12);
        Assert.Equal(0.9248533703647253, FDistribution.Cdf(2.5, 4, 20), 1e-12);
        // An F variate is never negative, so the CDF below zero is exactly 0.
        Assert.Equal(0.0, FDistribution.Cdf(-1.0, 4, 20));
    }

    [Fact]
    public void CohenKappa_KnownTable()
    {
        // With rows (10, 2) and (3, 5), n = 20: observed agreement 15/20 = 0.75, expected (12·13 +
        // 8·7)/400 = 0.53, kappa = 0.22/0.47 ≈ 0.4681.
        Assert.Equal(0.4680851063829787, CohenKappa.Compute(10, 2, 3, 5)!.Value, 1e-12);
    }

    [Fact]
    public void AndersonDarling_SkewedData_RejectsNormality()
    {
        // A* = 1.339: the branch A* ≥ 0.6 of the p-value approximation.
        var result = AndersonDarlingTest.Calculate([1, 1, 1, 1, 2, 2, 3, 5, 8, 13, 21], 0.05);

        // AdValue is the unadjusted statistic; for n = 11 the factor 1 + 0.75/11 + 2.25/121 ≈
        // 1.0868 gives the A* of 1.339.
        Assert.Equal(1.232300872585876, result.AdValue, 1e-9);
        Assert.Equal(0.001802395535144563, result.PValue, 1e-9);
        // The p-value 0.0018 is below the 0.05 level passed in, so normality is not confirmed.
        Assert.False(result.IsNormal);
        Assert.Equal(NormalityStatus.NotConfirmed, result.Status);
    }

    [Fact]
    public void ControlChart_ReportsPointBeyondLimit()
    {
        // The limits lie symmetric about the mean 130.6/13 ≈ 10.046, and only the thirteenth
        // value, 10.6, exceeds the upper limit.
        var result = ControlChartAnalysis.Calculate([10.0, 10.1, 9.9, 10.05, 9.95, 10.0, 10.1, 9.9, 10.0, 10.05, 9.95, 10.0, 10.6]);

        Assert.Equal(10.445090016366613, result.UpperControlLimit, 1e-9);
        Assert.Equal(9.647217675941079, result.LowerControlLimit, 1e-9);
        var violation = Assert.Single(result.Violations);
        Assert.Equal(ControlChartViolationKind.PointOutOfLimits, violation.Kind);
        Assert.Equal(13, violation.MeasurementNumber);
        Assert.Equal(ControlChartSide.Upper, violation.Side);
        Assert.Equal(10.6, violation.Value);
        Assert.False(result.IsStable);
    }
}
