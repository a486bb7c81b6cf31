/*
 * Checks process and machine capability: within and overall sigma, Cp/Cpk, Pp/Ppk, expected and
 * observed ppm, the Anderson-Darling normality check, the stability chart and the status verdict.
 * It also covers the multi-cavity path through the pasted-table parser. Rechne puts the nominal
 * midway between the limits, fixes the required index at 1.33, and defaults to limits 9.9–10.1,
 * subgroups of 5 and chronological order, so each test changes only what it examines.
 */
using MsaTool.App.ViewModels;
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.Statistics;

namespace MsaTool.Tests;

// Reference values computed with numpy/scipy/statsmodels (ddof=1, c4(5) = 0.9400, normal_ad).
public class CapabilityCalculationTests
{
    // Four subgroups of 5, in production order; mean 10.001, s = 0.0204939, s_within = 0.0232176.
    private static readonly double[] Werte =
    [
        10.02, 9.98, 10.01, 10.00, 9.97, 10.03, 9.99, 10.01, 10.02, 9.98,
        10.00, 10.01, 9.96, 10.02, 10.00, 9.99, 10.04, 10.00, 9.98, 10.01
    ];

    private static CapabilityResult Rechne(IReadOnlyList<double> werte, CapabilityMethod methode, double usl = 10.1, double lsl = 9.9,
        int gruppe = 5, bool chronologisch = true) =>
        CapabilityCalculator.Calculate(new CapabilityInput
        {
            Measurements = werte,
            UpperSpecLimit = usl,
            LowerSpecLimit = lsl,
            Nominal = (usl + lsl) / 2,
            Method = methode,
            SampleGroupSize = gruppe,
            RequiredIndex = 1.33,
            IsChronological = chronologisch
        });

    [Fact]
    public void ProcessCapability_UsesPooledSubgroupSigma_WithNormalityAndStability()
    {
        // Cp = 0.2/(6·0.0232176) ≈ 1.4357. Cpk takes the nearer limit: (10.1 −
        // 10.001)/(3·0.0232176) ≈ 1.4213. Pp and Ppk repeat these with the overall s = 0.0204939.
        var result = Rechne(Werte, CapabilityMethod.ProcessCapability);

        Assert.Equal(10.001, result.Mean, 1e-12);
        Assert.Equal(0.023217585126350804, result.StdDevShortTerm, 1e-12);
        Assert.Equal(1.4356933829221343, result.Cp, 1e-9);
        Assert.Equal(1.4213364490929208, result.Cpk, 1e-9);
        Assert.Equal(1.6265001215809174, result.Pp, 1e-9);
        Assert.Equal(1.6102351203651173, result.Ppk, 1e-9);
        Assert.Equal(16.841744362263913, result.PpmExpectedWithin, 1e-6);
        Assert.Equal(1.0950017935658392, result.PpmExpectedOverall, 1e-6);
        // For process capability the verdict index is Cpk.
        Assert.Equal(result.Cpk, result.RelevantIndex);

        Assert.Equal(0.2616518530251817, result.Normality.AdValue, 1e-9);
        Assert.Equal(0.66794679205866, result.Normality.PValue, 1e-9);
        Assert.Equal(NormalityStatus.Confirmed, result.Normality.Status);
        // 10.0836 − 10.001 = 0.0826 = 3·0.02753, which is the moving-range sigma. So the stability
        // chart works on individual values even when the sigma for Cp comes from subgroups.
        Assert.Equal(10.08358678611422, result.Stability.UpperControlLimit, 1e-9);
        Assert.True(result.IsStable);
        Assert.Equal(CapabilityStatusCategory.Capable, result.StatusCategory);
        // A capable result does not also allow conditional release.
        Assert.False(result.AllowsConditionalRelease);
    }

    [Fact]
    public void MachineCapability_UsesOverallSigmaForCm_AndIsLabelledCm()
    {
        // Machine capability uses the overall sigma for its short-term index, so Cm/Cmk equal
        // Pp/Ppk and only the labels differ.
        var result = Rechne(Werte, CapabilityMethod.MachineCapability);

        Assert.Equal(1.6265001215809174, result.Cp, 1e-9);
        Assert.Equal(1.6102351203651173, result.Cpk, 1e-9);
        Assert.Equal(result.Pp, result.Cp, 1e-12);
        Assert.Equal("Cm", result.ShortTermIndexLabel);
        Assert.Equal("Cmk", result.ShortTermIndexKLabel);
        Assert.Equal(CapabilityStatusCategory.Capable, result.StatusCategory);
    }

    [Fact]
    public void UnorderedSingleValues_PerformanceStaysAssessable_CapabilityDoesNot()
    {
        // With subgroups of one and no production order, neither subgroups nor moving ranges can
        // give a within sigma.
        var performance = Rechne(Werte, CapabilityMethod.ProcessPerformance, gruppe: 1, chronologisch: false);
        var capability = Rechne(Werte, CapabilityMethod.ProcessCapability, gruppe: 1, chronologisch: false);

        Assert.False(performance.IsShortTermAvailable);
        Assert.True(double.IsNaN(performance.PpmExpectedWithin));
        // Performance still rates on Ppk = 1.6102. Capability has no Cpk and becomes not
        // assessable rather than failing.
        Assert.Equal(1.6102351203651173, performance.RelevantIndex, 1e-9);
        Assert.Equal(CapabilityStatusCategory.Capable, performance.StatusCategory);

        Assert.True(double.IsNaN(capability.RelevantIndex));
        Assert.Equal(CapabilityStatusCategory.NotAssessable, capability.StatusCategory);
        Assert.False(capability.IsCapable);
        Assert.False(capability.AllowsConditionalRelease);
    }

    [Fact]
    public void SingleValuesInProductionOrder_UseMovingRangeSigma()
    {
        // sigma = MR-bar / 1.128 = 0.0275289; Cpk 1.199 misses 1.33 on a stable, normal process.
        var result = Rechne(Werte, CapabilityMethod.ProcessCapability, gruppe: 1);

        // MR-bar/1.128 is larger than the pooled subgroup sigma here. So Cp = 0.2/(6·0.0275289) ≈
        // 1.2108 and Cpk = 0.099/(3·0.0275289) ≈ 1.1987, which is below 1.33.
        Assert.Equal(0.02752892870473999, result.StdDevShortTerm, 1e-12);
        Assert.Equal(1.2108474576271446, result.Cp, 1e-9);
        Assert.Equal(1.1987389830508755, result.Cpk, 1e-9);
        Assert.Equal(CapabilityStatusCategory.NotCapable, result.StatusCategory);
        // A stable process that misses the index allows conditional release.
        Assert.True(result.AllowsConditionalRelease);
    }

    [Fact]
    public void GroupedSigma_IgnoresIncompleteTrailingGroup()
    {
        // 23 values in groups of 5: the last 3 values do not enter the within-sigma.
        var result = Rechne([.. Werte, 9.90, 10.10, 9.95], CapabilityMethod.ProcessCapability);

        // The result equals the 20-value one because only the four complete groups count.
        Assert.Equal(0.023217585126350804, result.StdDevShortTerm, 1e-12);
    }

    [Fact]
    public void IdenticalValues_AreImplausibleZeroVariance_NotCapable()
    {
        // s = 0 would make every index infinite, so the result is flagged as implausible.
        // Normality cannot be tested on constant data.
        var result = Rechne([10.0, 10.0, 10.0, 10.0, 10.0, 10.0], CapabilityMethod.ProcessPerformance);

        Assert.True(result.HasZeroVarianceWarning);
        Assert.Equal(CapabilityStatusCategory.ImplausibleZeroVariance, result.StatusCategory);
        Assert.Equal(NormalityStatus.NotComputable, result.Normality.Status);
        Assert.False(result.AllowsConditionalRelease);
    }

    [Fact]
    public void StableButNormalityNotComputable_IsLimitedAssessability()
    {
        // Four values: the Anderson-Darling test needs at least five.
        var result = Rechne([10.00, 10.02, 9.99, 10.01], CapabilityMethod.ProcessPerformance);

        // The process is stable and capable, but with untested normality the verdict drops to
        // limited assessability. That verdict still allows conditional release.
        Assert.True(result.IsStable);
        Assert.True(result.IsCapable);
        Assert.Equal(CapabilityStatusCategory.LimitedAssessability, result.StatusCategory);
        Assert.True(result.AllowsConditionalRelease);
    }

    [Fact]
    public void UnstableAndTooLowIndex_IsReportedUnstable()
    {
        // A run of ten above the mean; Ppk ≈ 0.6 against 1.33.
        var result = Rechne(
            [9.9, 10.1, 9.9, 10.1, 10.05, 10.1, 10.05, 10.1, 10.05, 10.1, 10.05, 10.1, 10.05, 9.9, 10.1, 9.8, 9.9, 9.85],
            CapabilityMethod.ProcessPerformance, usl: 10.2, lsl: 9.8);

        // Both stability and the index fail here, and the category reported is Unstable.
        Assert.False(result.IsCapable);
        Assert.Equal(CapabilityStatusCategory.Unstable, result.StatusCategory);
    }

    [Fact]
    public void PpmObserved_CountsOnlyValuesStrictlyOutsideTheLimits()
    {
        // 10.1 lies on the upper limit (good), 10.12 beyond it: 1 of 6.
        var result = Rechne([10.0, 10.1, 10.05, 9.95, 10.12, 10.0], CapabilityMethod.ProcessPerformance);

        // 1,000,000/6 ≈ 166,667 ppm.
        Assert.Equal(1_000_000 / 6.0, result.PpmObserved, 1e-6);
    }

    [Fact]
    public void MultiCavity_PastedTable_EachCavityCalculated_WeakestFound()
    {
        // Pasted from a spreadsheet, one column a cavity: cavity 2 spreads three times as wide.
        var text = "Nest 1\tNest 2\n" + string.Join("\n",
            Werte.Select(w => FormattableString.Invariant($"{w:0.00}\t{10 + 3 * (w - 10):0.00}").Replace('.', ',')));

        // The parser takes the header line as cavity names and reads the comma decimals back into
        // doubles. For example, 10.02 is written as "10,02" in column 1 and "10,06" in column 2.
        var kavitaeten = CavityDataParser.Parse(text).Cavities;
        // One calculation a cavity, as the multi-cavity page does; the lowest index is the weakest.
        var ergebnisse = kavitaeten.Select(k => (k.Name, Ergebnis: Rechne(k.Values, CapabilityMethod.ProcessCapability))).ToList();
        // Tripling the spread cuts Cpk to about a third, near 0.47, so cavity 2 has the lowest
        // index.
        var schwaechste = ergebnisse.OrderBy(r => r.Ergebnis.RelevantIndex).First();

        // Two-decimal formatting loses nothing for these values, so the first column comes back
        // unchanged.
        Assert.Equal(Werte, kavitaeten[0].Values);
        Assert.Equal("Nest 2", schwaechste.Name);
        Assert.True(ergebnisse[0].Ergebnis.IsCapable);
        Assert.False(schwaechste.Ergebnis.IsCapable);
    }
}
