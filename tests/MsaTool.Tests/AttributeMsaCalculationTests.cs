/*
 * Checks the attribute measurement-system analysis: repeatability, agreement with the reference,
 * Cohen's kappa per appraiser and overall, the category verdicts, input validation and the blind
 * test plan. Eingabe flattens the jagged array into one measurement per judgement, with 1-based
 * part, operator and repetition numbers taken from the nesting. It reads the operator and
 * repetition counts from the first part and first operator only, so every test passes rectangular
 * arrays.
 */
using MsaTool.App.ViewModels;
using MsaTool.Core.AttributeMsa;

namespace MsaTool.Tests;

public class AttributeMsaCalculationTests
{
    private const bool G = true;  // Gut
    private const bool S = false; // Schlecht

    // trials[part][operator] = judgements of the repetitions.
    private static AttributeMsaInput Eingabe(bool[] referenz, bool[][][] trials) => new()
    {
        Measurements =
        [
            .. from t in Enumerable.Range(0, trials.Length)
               from p in Enumerable.Range(0, trials[t].Length)
               from w in Enumerable.Range(0, trials[t][p].Length)
               select new AttributeMsaMeasurement(t + 1, p + 1, w + 1, trials[t][p][w])
        ],
        ReferenceValues = referenz,
        PartCount = trials.Length,
        OperatorCount = trials[0].Length,
        RepetitionCount = trials[0][0].Length
    };

    [Fact]
    public void TwoOperators_AgreementRepeatabilityKappaAndSuitability()
    {
        // Operator 1 wavers on part 4; operator 2 calls part 2 Schlecht throughout and wavers on part 5.
        var result = AttributeMsaCalculator.Calculate(Eingabe(
            [G, G, G, S, S, S],
            [
                [[G, G, G], [G, G, G]],
                [[G, G, G], [S, S, S]],
                [[G, G, G], [G, G, G]],
                [[G, S, S], [S, S, S]],
                [[S, S, S], [S, G, S]],
                [[S, S, S], [S, S, S]]
            ]));

        // Repeatability: each wavering cell agrees in 1 of 3 pairs, (5 + 1/3)/6 per operator.
        Assert.Equal(16.0 / 18.0, result.OverallRepeatabilityPercent, 1e-12);
        // Nine of the twelve operator–part cells match the reference in every repetition. Operator
        // 1 matches on all parts but part 4 (5/6), and operator 2 on all but parts 2 and 5 (4/6).
        Assert.Equal(9.0 / 12.0, result.OverallAgreementPercent, 1e-12);
        Assert.Equal(5.0 / 6.0, result.AppraiserResults[0].AgreementPercent, 1e-12);
        Assert.Equal(4.0 / 6.0, result.AppraiserResults[1].AgreementPercent, 1e-12);
        // statsmodels cohens_kappa on the trial tables [[9,1],[0,8]], [[6,1],[3,8]], [[15,2],[3,16]].
        Assert.Equal(0.8888888888888888, result.AppraiserResults[0].KappaVsReference!.Value, 1e-12);
        Assert.Equal(0.5555555555555556, result.AppraiserResults[1].KappaVsReference!.Value, 1e-12);
        Assert.Equal(0.7222222222222223, result.OverallKappaVsReference!.Value, 1e-12);

        // Repeatability 0.889, agreement 0.75 and overall kappa 0.722 each fall into their
        // asserted bands, and together they give NotSuitable.
        Assert.Equal(RepeatabilityCategory.LimitedStable, result.RepeatabilityCategory);
        Assert.Equal(AgreementCategory.NeedsImprovement, result.AgreementCategory);
        Assert.Equal(KappaCategory.ConditionallyAcceptable, result.KappaCategory);
        Assert.Equal(SuitabilityCategory.NotSuitable, result.Suitability);
    }

    [Fact]
    public void PerfectJudgements_AreSuitableOnlyWhenKappaIsDeterminable()
    {
        // Two operators with two repetitions each, all judging the part as v.
        bool[][] einig(bool v) => [[v, v], [v, v]];
        var mitSchlechtteil = AttributeMsaCalculator.Calculate(Eingabe([G, S, G], [einig(G), einig(S), einig(G)]));
        // Every reference and every judgement Gut: kappa cannot be computed.
        var nurGutteile = AttributeMsaCalculator.Calculate(Eingabe([G, G, G], [einig(G), einig(G), einig(G)]));

        Assert.Equal(1.0, mitSchlechtteil.OverallKappaVsReference);
        Assert.Equal(SuitabilityCategory.Suitable, mitSchlechtteil.Suitability);

        Assert.Equal(1.0, nurGutteile.OverallAgreementPercent);
        Assert.Equal(1.0, nurGutteile.OverallRepeatabilityPercent);
        // With every reference and every judgement in one class, the chance agreement pe is 1.
        // Kappa = (po − pe)/(1 − pe) would then divide by zero, so it is reported as null.
        Assert.Null(nurGutteile.OverallKappaVsReference);
        Assert.Equal(KappaCategory.NotDeterminable, nurGutteile.KappaCategory);
        // Perfect agreement and repeatability alone only reach LimitedSuitable; full suitability
        // needs a determinable kappa.
        Assert.Equal(SuitabilityCategory.LimitedSuitable, nurGutteile.Suitability);
    }

    [Fact]
    public void DuplicateReadingOrWrongReferenceCount_IsRefused()
    {
        // Two parts, two operators and two repetitions make eight readings.
        var gueltig = Eingabe([G, S], [[[G, G], [G, G]], [[S, S], [S, S]]]);
        // The reading count stays at eight, so only a check for a repeated
        // part/operator/repetition key can refuse this input.
        var doppelt = new AttributeMsaInput
        {
            // Part 1 / operator 1 / repetition 1 twice and the last reading missing: the count still matches.
            Measurements = [.. gueltig.Measurements.Take(7), new AttributeMsaMeasurement(1, 1, 1, G)],
            ReferenceValues = gueltig.ReferenceValues,
            PartCount = 2, OperatorCount = 2, RepetitionCount = 2
        };
        // One reference value is given for two parts.
        var referenzFehlt = new AttributeMsaInput
        {
            Measurements = gueltig.Measurements,
            ReferenceValues = [G],
            PartCount = 2, OperatorCount = 2, RepetitionCount = 2
        };

        Assert.Throws<ArgumentException>(() => AttributeMsaCalculator.Calculate(doppelt));
        Assert.Throws<ArgumentException>(() => AttributeMsaCalculator.Calculate(referenzFehlt));
    }

    [Fact]
    public void BlindTestPlan_EachSessionHoldsEveryPartOnceUnderDistinctCodes()
    {
        // The fixed seed makes the shuffle reproducible.
        var plan = BlindTestPlan.Generate(10, 3, 2, new Random(7));

        // Ten parts get ten distinct blind codes, and 3·2 = 6 sessions each hold a permutation of
        // parts 1 to 10.
        Assert.Equal(10, plan.BlindCodes.Values.Distinct().Count());
        Assert.Equal(6, plan.Sequences.Count);
        Assert.All(plan.Sequences.Values, reihe => Assert.Equal(Enumerable.Range(1, 10), reihe.Order()));
        // A single part is refused.
        Assert.Throws<ArgumentException>(() => BlindTestPlan.Generate(1, 3, 2));
    }
}
