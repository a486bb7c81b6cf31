/*
 * Checks the series capability evaluation and the control charts of the series tool on generated
 * rounds of readings. Wert produces a fixed pattern around a base value, and Runden groups it into
 * rounds that share one timestamp, 30 minutes apart. Evaluation tests check the short-term window
 * and the long-term totals. Chart tests check the run-in phase, limits frozen on the first 25
 * rounds for I-MR and X̄-R charts, and pooling across nests with moving ranges kept inside each
 * nest.
 */
using MsaTool.Core.ProcessCapability;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.Tests;

// Reference values: numpy (c4(3) = 0.8862, A2(5) = 0.577, D4(5) = 2.114, d2 = 1.128, D4(2) = 3.267).
public class SeriesCalculationTests
{
    private static readonly DateTime Start = new(2026, 3, 2, 6, 0, 0);

    // A repeating pattern around 10 (period 11): 9.95, 10.02, 9.98, 10.05, ...
    private static double Wert(int i, double basis = 10.0) => Math.Round(basis + 0.01 * ((i * 7 % 11) - 5), 3);

    /// <summary>
    /// The reading index runs on across rounds (r·jeRunde + k), so consecutive rounds continue the
    /// pattern instead of repeating it.
    /// </summary>
    private static List<SeriesMeasurementPoint> Runden(int runden, int jeRunde, double basis = 10.0, int kavitaet = 1) =>
    [
        .. from r in Enumerable.Range(0, runden)
           from k in Enumerable.Range(0, jeRunde)
           select new SeriesMeasurementPoint { Zeitpunkt = Start.AddMinutes(30 * r), Wert = Wert(r * jeRunde + k, basis), Kavitaet = kavitaet }
    ];

    /// <summary>
    /// Limits lie ±0.2 around the nominal, and SampleGroupSize equals the readings per round, which
    /// selects the chart type.
    /// </summary>
    private static SeriesSetup Setup(int jeRunde) => new()
    {
        Teilenummer = "4711",
        ErstelltAm = Start,
        Usl = 10.2,
        Lsl = 9.8,
        Nominal = 10.0,
        SampleGroupSize = jeRunde
    };

    [Fact]
    public void Evaluation_ShortTermTakesWholeNewestRounds_LongTermAll()
    {
        // 20 rounds of 3: a window of 40 takes the newest 14 rounds (42 values), never part of a round.
        var result = SeriesEvaluationCalculator.Calculate(Setup(3), Runden(20, 3), 40);

        Assert.True(result.IsAvailable);
        Assert.Equal(42, result.ShortTermSampleCount);
        Assert.Equal(60, result.TotalSampleCount);
        Assert.Equal(CapabilityMethod.ProcessCapability, result.ShortTerm!.Method);
        Assert.Equal(1.633632367185547, result.ShortTerm.Cp, 1e-9);
        Assert.Equal(1.631687566748415, result.ShortTerm.Cpk, 1e-9);
        Assert.Equal(1.6149492874944136, result.LongTerm!.Cp, 1e-9);
        Assert.Equal(2.073337392869766, result.LongTerm.Ppk, 1e-9);
    }

    [Fact]
    public void Evaluation_BelowTwoValues_IsNotAvailable_AndMissingLimitsAreRefused()
    {
        // A single reading is fewer than the two needed for any spread.
        Assert.False(SeriesEvaluationCalculator.Calculate(Setup(1), Runden(1, 1)).IsAvailable);
        // A missing upper limit leaves nothing to rate capability against.
        Assert.Throws<InvalidOperationException>(() =>
            SeriesEvaluationCalculator.Calculate(Setup(1) with { Usl = null }, Runden(5, 1)));
    }

    [Fact]
    public void ControlChart_StaysInRunInPhaseUntil25Rounds()
    {
        var result = SeriesControlChartCalculator.Calculate(Setup(1), Runden(24, 1));

        Assert.Equal(SeriesControlChartStatus.Einlaufphase, result.Status);
        Assert.Equal(24, result.VorhandeneRundenAnzahl);
        Assert.Equal(25, result.BenoetigteBaselineAnzahl);
        Assert.Null(result.CenterLine);
        Assert.Null(result.UpperControlLimit);
    }

    [Fact]
    public void ImrChart_LimitsFrozenOnTheFirst25Rounds()
    {
        // Rounds 26..30 are far off; they must not move the limits.
        var messwerte = Runden(25, 1);
        // Rounds with index 25 to 29 read 11.0, far outside any limit computed from the first 25.
        messwerte.AddRange(Enumerable.Range(25, 5).Select(r => new SeriesMeasurementPoint { Zeitpunkt = Start.AddMinutes(30 * r), Wert = 11.0 }));

        var result = SeriesControlChartCalculator.Calculate(Setup(1), messwerte);

        Assert.Equal(SeriesControlChartStatus.Eingefroren, result.Status);
        Assert.Equal(SeriesChartTyp.EinzelwertImr, result.ChartTyp);
        Assert.Equal(30, result.VorhandeneRundenAnzahl);
        // Over indices 0–24, two full periods cancel out, and indices 22, 23 and 24 add −5, +2 and
        // −2 hundredths. That makes −0.05 / 25 = −0.002, so the center line is 9.998.
        Assert.Equal(9.998, result.CenterLine!.Value, 1e-12);
        // 9.998 + 3 · 0.05125 / 1.128 ≈ 9.998 + 0.136303.
        Assert.Equal(10.13430319148936, result.UpperControlLimit!.Value, 1e-9);
        Assert.Equal(9.861696808510638, result.LowerControlLimit!.Value, 1e-9);
        Assert.Equal(0.051249999999999574, result.StreuungCenterLine!.Value, 1e-12);
        // D4(2) · MR-bar = 3.267 · 0.05125 ≈ 0.167434.
        Assert.Equal(0.1674337499999986, result.StreuungUpperControlLimit!.Value, 1e-9);
    }

    [Fact]
    public void XbarRChart_UsesA2AndD4ForRoundsOfFive()
    {
        // The baseline is the first 25 rounds, 125 values. Eleven full periods plus the offsets
        // −5, +2, −2 and +5 sum to zero, so the grand mean is exactly 10.0.
        var result = SeriesControlChartCalculator.Calculate(Setup(5), Runden(27, 5));

        Assert.Equal(SeriesChartTyp.GruppeXbarR, result.ChartTyp);
        Assert.Equal(SeriesControlChartStatus.Eingefroren, result.Status);
        Assert.Equal(10.0, result.CenterLine!.Value, 1e-12);
        // 10.0 + A2 · R-bar = 10.0 + 0.577 · 0.0848.
        Assert.Equal(10.0489296, result.UpperControlLimit!.Value, 1e-9);
        Assert.Equal(9.9510704, result.LowerControlLimit!.Value, 1e-9);
        Assert.Equal(0.0848, result.StreuungCenterLine!.Value, 1e-12);
        Assert.Equal(0.1792672, result.StreuungUpperControlLimit!.Value, 1e-9);
        // For groups of five, the lower range limit is 0.
        Assert.Equal(0.0, result.StreuungLowerControlLimit);
    }

    [Fact]
    public void PooledImrChart_FormsMovingRangesWithinEachNestOnly()
    {
        // Nest 2 runs 1.0 higher; a range across the nests would raise MR-bar to 0.07.
        var result = SeriesControlChartCalculator.CalculatePooled(Setup(1),
        [
            (1, Runden(25, 1, 10.0, 1)),
            (2, Runden(26, 1, 11.0, 2))
        ]);

        Assert.Equal(SeriesControlChartStatus.Eingefroren, result.Status);
        Assert.Equal(25, result.VorhandeneRundenAnzahl);
        Assert.Equal(0.051249999999999574, result.StreuungCenterLine!.Value, 1e-12);
        // The mean of the two nest means: (9.998 + 10.998) / 2 = 10.498. Adding 0.136303 from the
        // same MR-bar gives the upper limit.
        Assert.Equal(10.498, result.CenterLine!.Value, 1e-12);
        Assert.Equal(10.63430319148936, result.UpperControlLimit!.Value, 1e-9);
        Assert.Equal([9.998, 10.998], result.NestMittelwerte!.Select(n => Math.Round(n.Mittelwert, 9)));
    }
}
