/*
 * Turns a series' measurement points into frozen control-chart limits, either for one stream of
 * points (Calculate) or for several nests pooled into one chart (CalculatePooled). Both entry
 * points first validate the configured sample group size, then group the points into rounds
 * through SeriesRoundGrouper. While fewer than BaselineGroesse rounds exist they return an
 * Einlaufphase result that carries only counts. Otherwise only the first 25 rounds form the
 * baseline. A configured size of 1 or less is routed to the I-MR calculation and larger sizes to
 * the X-bar/R calculation, and each result is stamped Eingefroren with the local time of
 * calculation.
 */
namespace MsaTool.Core.SeriesCapability;

/// <summary>
/// Berechnet Regelkarten aus den Baseline-Runden einer Serie. Fuer Stichprobenumfang 1
/// wird eine Einzelwerte-/Moving-Range-Karte (I-MR, Konstante D2=1,128), fuer Stichprobenumfang 2-10
/// eine X-quer/R-Karte aufgebaut; baut auf der bestehenden <see cref="SeriesRoundGrouper"/>-Logik auf.
/// </summary>
public static class SeriesControlChartCalculator
{
    /// <summary>Fester Baseline-Umfang der Serie.</summary>
    public const int BaselineGroesse = 25;

    /// <summary>
    /// Shewhart-Konstante d2 fuer die Moving Range R_i = |x_i - x_(i-1)| (Breite 2).
    /// </summary>
    private const double D2ForMovingRangeOfTwo = 1.128;

    /// <summary>
    /// Konstante D3 fuer Moving Ranges der Breite 2; sie ist 0, die untere Streuungsgrenze liegt damit bei 0.
    /// </summary>
    private const double D3ForMovingRangeOfTwo = 0.0;

    /// <summary>
    /// Konstante D4 fuer Moving Ranges der Breite 2 (obere Streuungsgrenze der I-MR-Karte).
    /// </summary>
    private const double D4ForMovingRangeOfTwo = 3.267;

    /// <summary>
    /// Konstanten fuer die X-quer/R-Karte je Stichprobenumfang (2 bis 10): A2, D3, D4 und d2.
    /// </summary>
    private static readonly Dictionary<int, (double A2, double D3, double D4, double D2)> XbarRKonstanten = new()
    {
        [2] = (1.88, 0.0, 3.267, 1.128),
        [3] = (1.023, 0.0, 2.574, 1.693),
        [4] = (0.729, 0.0, 2.282, 2.059),
        [5] = (0.577, 0.0, 2.114, 2.326),
        [6] = (0.483, 0.0, 2.004, 2.534),
        [7] = (0.419, 0.076, 1.924, 2.704),
        [8] = (0.373, 0.136, 1.864, 2.847),
        [9] = (0.337, 0.184, 1.816, 2.970),
        [10] = (0.308, 0.223, 1.777, 3.078)
    };

    /// <summary>
    /// Chooses the chart type from the configured SampleGroupSize, not from the grouped data; the
    /// X-bar/R path later reads the actual group size from the first baseline round.
    /// </summary>
    public static SeriesControlChartResult Calculate(
        SeriesSetup setup,
        IReadOnlyList<SeriesMeasurementPoint> messwerte)
    {
        // The check runs before any grouping, so an invalid size throws ArgumentException even
        // when no measurements are passed.
        if (!SeriesSetupValidation.IsValidSampleGroupSize(setup.SampleGroupSize))
        {
            throw new ArgumentException(
                SeriesSetupValidation.InvalidSampleGroupSizeMessage(setup.SampleGroupSize), nameof(setup));
        }

        var runden = SeriesRoundGrouper.GruppiereRunden(messwerte);
        var chartTyp = setup.SampleGroupSize <= 1 ? SeriesChartTyp.EinzelwertImr : SeriesChartTyp.GruppeXbarR;

        // With 24 rounds only the counts are set and every limit, timestamp and line stays null.
        // With 30 rounds the check passes, VorhandeneRundenAnzahl reports 30, and the limits still
        // use only rounds 1 to 25.
        if (runden.Count < BaselineGroesse)
        {
            return new SeriesControlChartResult
            {
                Status = SeriesControlChartStatus.Einlaufphase,
                ChartTyp = chartTyp,
                BenoetigteBaselineAnzahl = BaselineGroesse,
                VorhandeneRundenAnzahl = runden.Count
            };
        }

        // Take keeps the grouper's order, so rounds beyond the 25th never shift the frozen limits.
        var baseline = runden.Take(BaselineGroesse).ToList();

        return chartTyp == SeriesChartTyp.EinzelwertImr
            ? BerechneImr(baseline, runden.Count)
            : BerechneXbarR(baseline, runden.Count);
    }

    /// <summary>
    /// Fasst die Baselines mehrerer Nester zu einer gemeinsamen Regelkarte zusammen.
    /// <paramref name="jeKavitaet"/> liefert je teilnehmendem Nest Kavitaet und Messwerte; je Nest werden
    /// die ersten <see cref="BaselineGroesse"/> Runden zur Baseline genommen. Die Einlaufphase richtet sich
    /// nach dem Nest mit den wenigsten Runden.
    /// </summary>
    public static SeriesControlChartResult CalculatePooled(
        SeriesSetup setup,
        IReadOnlyList<(int Kavitaet, IReadOnlyList<SeriesMeasurementPoint> Messwerte)> jeKavitaet)
    {
        // Same validation as Calculate; it also runs before an empty nest list is looked at.
        if (!SeriesSetupValidation.IsValidSampleGroupSize(setup.SampleGroupSize))
        {
            throw new ArgumentException(
                SeriesSetupValidation.InvalidSampleGroupSizeMessage(setup.SampleGroupSize), nameof(setup));
        }

        var chartTyp = setup.SampleGroupSize <= 1 ? SeriesChartTyp.EinzelwertImr : SeriesChartTyp.GruppeXbarR;

        // Each nest is grouped on its own, so rounds from different nests are never merged into
        // one round.
        var rundenJeNest = jeKavitaet
            .Select(k => (Kavitaet: k.Kavitaet, Runden: SeriesRoundGrouper.GruppiereRunden(k.Messwerte)))
            .ToList();

        // Einlaufphase: massgeblich ist das Nest mit den wenigsten Runden.
        var vorhandeneRunden = rundenJeNest.Count == 0
            ? 0
            : rundenJeNest.Min(r => r.Runden.Count);

        // An empty nest list yields 0 and therefore always ends here. With nests holding 40, 26
        // and 22 rounds, the minimum 22 keeps the whole pool in the Einlaufphase.
        if (vorhandeneRunden < BaselineGroesse)
        {
            return new SeriesControlChartResult
            {
                Status = SeriesControlChartStatus.Einlaufphase,
                ChartTyp = chartTyp,
                BenoetigteBaselineAnzahl = BaselineGroesse,
                VorhandeneRundenAnzahl = vorhandeneRunden
            };
        }

        // Every nest contributes exactly its first 25 rounds, so a nest with more rounds gains no
        // extra weight in the pooled limits.
        var baselineJeNest = rundenJeNest
            .Select(r => (r.Kavitaet, Baseline: r.Runden.Take(BaselineGroesse).ToList()))
            .ToList();

        // The reported round count is the minimum across nests, not the total.
        return chartTyp == SeriesChartTyp.EinzelwertImr
            ? BerechnePooledImr(baselineJeNest, vorhandeneRunden)
            : BerechnePooledXbarR(baselineJeNest, vorhandeneRunden);
    }

    /// <summary>
    /// I-MR-Pool: CL und Grenzen gelten fuer alle Einzelwerte der Nester; Moving Ranges werden nur
    /// innerhalb eines Nests gebildet. Jedes Nest bekommt seinen eigenen Baseline-Mittelwert.
    /// </summary>
    private static SeriesControlChartResult BerechnePooledImr(
        IReadOnlyList<(int Kavitaet, List<SeriesRunde> Baseline)> baselineJeNest,
        int vorhandeneRundenAnzahl)
    {
        // Three nests of 25 rounds give 75 pooled values but only 72 moving ranges, 24 per nest,
        // because no range spans the last value of one nest and the first value of the next.
        var nestMittelwerte = new List<SeriesNestBaselineMittelwert>();
        var allValues = new List<double>();
        var movingRanges = new List<double>();

        foreach (var nest in baselineJeNest)
        {
            // Only the first value of each round is read, which matches the single-value rounds
            // this path is chosen for.
            var nestValues = nest.Baseline.Select(r => r.Werte[0]).ToArray();
            nestMittelwerte.Add(new SeriesNestBaselineMittelwert
            {
                Kavitaet = nest.Kavitaet,
                Mittelwert = nestValues.Average()
            });
            allValues.AddRange(nestValues);
            for (var i = 1; i < nestValues.Length; i++)
            {
                movingRanges.Add(Math.Abs(nestValues[i] - nestValues[i - 1]));
            }
        }

        // The center line is the mean of all pooled values; since every nest supplies 25 values,
        // this equals the mean of the nest means.
        var mittelwert = allValues.Average();
        var rQuer = movingRanges.Average();
        // Dividing the average moving range by d2 turns it into a sigma estimate; the individual
        // limits then sit three of these above and below the center line.
        var streuung = rQuer / D2ForMovingRangeOfTwo;

        return new SeriesControlChartResult
        {
            Status = SeriesControlChartStatus.Eingefroren,
            ChartTyp = SeriesChartTyp.EinzelwertImr,
            BenoetigteBaselineAnzahl = BaselineGroesse,
            VorhandeneRundenAnzahl = vorhandeneRundenAnzahl,
            CenterLine = mittelwert,
            UpperControlLimit = mittelwert + 3 * streuung,
            LowerControlLimit = mittelwert - 3 * streuung,
            StreuungCenterLine = rQuer,
            StreuungUpperControlLimit = D4ForMovingRangeOfTwo * rQuer,
            StreuungLowerControlLimit = D3ForMovingRangeOfTwo * rQuer,
            BerechnetAm = DateTime.Now,
            NestMittelwerte = nestMittelwerte
        };
    }

    /// <summary>
    /// X-quer/R-Pool: CL = Mittel aller Gruppenmittelwerte, LCL/UCL = CL -/+ A2 * R_quer, Streuungslinie = R_quer
    /// mit D3/D4. Der Stichprobenumfang wird aus der ersten Runde des ersten Nests gelesen.
    /// </summary>
    private static SeriesControlChartResult BerechnePooledXbarR(
        IReadOnlyList<(int Kavitaet, List<SeriesRunde> Baseline)> baselineJeNest,
        int vorhandeneRundenAnzahl)
    {
        // The group size comes from the data rather than the setup, so a first round with 11
        // values throws InvalidOperationException here. Other rounds and nests are assumed to
        // match it.
        var sampleGroupSize = baselineJeNest[0].Baseline[0].Werte.Count;
        if (!XbarRKonstanten.TryGetValue(sampleGroupSize, out var konstanten))
        {
            throw new InvalidOperationException(
                $"Keine X-quer/R-Konstanten fuer Stichprobenumfang {sampleGroupSize} hinterlegt (unterstuetzt: 2-10).");
        }

        var nestMittelwerte = new List<SeriesNestBaselineMittelwert>();
        var allGroupMeans = new List<double>();
        var allRanges = new List<double>();

        foreach (var nest in baselineJeNest)
        {
            // Each round contributes its own mean and its range (max minus min). The nest mean
            // reported per cavity is the average of its 25 round means.
            var groupMeans = nest.Baseline.Select(r => r.Werte.Average()).ToArray();
            var ranges = nest.Baseline.Select(r => r.Werte.Max() - r.Werte.Min()).ToArray();
            nestMittelwerte.Add(new SeriesNestBaselineMittelwert
            {
                Kavitaet = nest.Kavitaet,
                Mittelwert = groupMeans.Average()
            });
            allGroupMeans.AddRange(groupMeans);
            allRanges.AddRange(ranges);
        }

        // The grand mean and the average range pool all rounds of all nests, so 3 nests yield 75
        // group means and 75 ranges.
        var gesamtMittelwert = allGroupMeans.Average();
        var rQuer = allRanges.Average();

        return new SeriesControlChartResult
        {
            Status = SeriesControlChartStatus.Eingefroren,
            ChartTyp = SeriesChartTyp.GruppeXbarR,
            BenoetigteBaselineAnzahl = BaselineGroesse,
            VorhandeneRundenAnzahl = vorhandeneRundenAnzahl,
            CenterLine = gesamtMittelwert,
            UpperControlLimit = gesamtMittelwert + konstanten.A2 * rQuer,
            LowerControlLimit = gesamtMittelwert - konstanten.A2 * rQuer,
            StreuungCenterLine = rQuer,
            StreuungUpperControlLimit = konstanten.D4 * rQuer,
            StreuungLowerControlLimit = konstanten.D3 * rQuer,
            BerechnetAm = DateTime.Now,
            NestMittelwerte = nestMittelwerte
        };
    }

    /// <summary>
    /// Single-stream variant of the I-MR chart; unlike the pooled version it leaves NestMittelwerte
    /// null.
    /// </summary>
    private static SeriesControlChartResult BerechneImr(
        IReadOnlyList<SeriesRunde> baseline,
        int vorhandeneRundenAnzahl)
    {
        var werte = baseline.Select(r => r.Werte[0]).ToArray();
        var mittelwert = werte.Average();
        var movingRanges = new List<double>();
        // Moving ranges need two neighbours, so 25 baseline values give 24 ranges and the average
        // is never taken over an empty list.
        for (var i = 1; i < werte.Length; i++)
        {
            movingRanges.Add(Math.Abs(werte[i] - werte[i - 1]));
        }

        var rQuer = movingRanges.Average();
        // Worked arithmetic with values 10, 12, 11: ranges 2 and 1 give rQuer 1.5, sigma 1.5 /
        // 1.128 ≈ 1.330, limits 11 ± 3.99. The moving-range chart then runs from 0 to 3.267 * 1.5
        // ≈ 4.90.
        var streuung = rQuer / D2ForMovingRangeOfTwo;

        return new SeriesControlChartResult
        {
            Status = SeriesControlChartStatus.Eingefroren,
            ChartTyp = SeriesChartTyp.EinzelwertImr,
            BenoetigteBaselineAnzahl = BaselineGroesse,
            VorhandeneRundenAnzahl = vorhandeneRundenAnzahl,
            CenterLine = mittelwert,
            UpperControlLimit = mittelwert + 3 * streuung,
            LowerControlLimit = mittelwert - 3 * streuung,
            StreuungCenterLine = rQuer,
            StreuungUpperControlLimit = D4ForMovingRangeOfTwo * rQuer,
            StreuungLowerControlLimit = D3ForMovingRangeOfTwo * rQuer,
            BerechnetAm = DateTime.Now
        };
    }

    /// <summary>
    /// Single-stream X-bar/R variant; the constants are chosen by the number of values in the first
    /// baseline round.
    /// </summary>
    private static SeriesControlChartResult BerechneXbarR(
        IReadOnlyList<SeriesRunde> baseline,
        int vorhandeneRundenAnzahl)
    {
        var sampleGroupSize = baseline[0].Werte.Count;
        // Only sizes 2 to 10 are in the table; any other count stops the calculation with
        // InvalidOperationException instead of producing limits.
        if (!XbarRKonstanten.TryGetValue(sampleGroupSize, out var konstanten))
        {
            throw new InvalidOperationException(
                $"Keine X-quer/R-Konstanten fuer Stichprobenumfang {sampleGroupSize} hinterlegt (unterstuetzt: 2-10).");
        }

        var groupMeans = baseline.Select(r => r.Werte.Average()).ToArray();
        // The range is the spread inside one round, e.g. 4.1, 3.9 and 4.3 give 0.4.
        var ranges = baseline.Select(r => r.Werte.Max() - r.Werte.Min()).ToArray();
        var gesamtMittelwert = groupMeans.Average();
        // With n = 5 (A2 0.577, D3 0, D4 2.114) and rQuer 2, the mean limits lie 1.154 above and
        // below the grand mean. The R chart then runs from 0 to 4.228.
        var rQuer = ranges.Average();

        return new SeriesControlChartResult
        {
            Status = SeriesControlChartStatus.Eingefroren,
            ChartTyp = SeriesChartTyp.GruppeXbarR,
            BenoetigteBaselineAnzahl = BaselineGroesse,
            VorhandeneRundenAnzahl = vorhandeneRundenAnzahl,
            CenterLine = gesamtMittelwert,
            UpperControlLimit = gesamtMittelwert + konstanten.A2 * rQuer,
            LowerControlLimit = gesamtMittelwert - konstanten.A2 * rQuer,
            StreuungCenterLine = rQuer,
            StreuungUpperControlLimit = konstanten.D4 * rQuer,
            StreuungLowerControlLimit = konstanten.D3 * rQuer,
            BerechnetAm = DateTime.Now
        };
    }
}
