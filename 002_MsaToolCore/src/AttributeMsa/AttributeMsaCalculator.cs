/*
 * Runs a yes/no attribute gauge study. It first validates the input shape and places every reading
 * into a 1-based part × operator grid of trial arrays. One pass over that grid then yields three
 * things: pairwise self-consistency per cell, per-trial tallies against each part's reference, and
 * cell-level reference matches. Per-operator and overall fractions are averages over cells, and
 * the tallies feed Cohen's kappa both per operator and summed across operators. All validation
 * finishes before any statistic is computed, so rejected input produces no partial result.
 */
using MsaTool.Core.Statistics;

namespace MsaTool.Core.AttributeMsa;

/// <summary>
/// MSA-Auswertung fuer Vergleichsbeurteilungen (ja/nein): je Teil × Pruefer werden die
/// Wiederholungen paarweise verglichen (Repeatability), die Uebereinstimmung mit dem
/// Referenzwert und Cohens Kappa gegen den Referenzwert ermittelt.
/// Pure Funktion, keine Persistenz, kein UI.
/// </summary>
public static class AttributeMsaCalculator
{
    public static AttributeMsaResult Calculate(AttributeMsaInput input)
    {
        int parts = input.PartCount;
        int operators = input.OperatorCount;
        int reps = input.RepetitionCount;

        if (parts < 1) throw new ArgumentException("Es wird mindestens 1 Teil benoetigt.", nameof(input));
        if (operators < 2) throw new ArgumentException("Es werden mindestens 2 Pruefer benoetigt.", nameof(input));
        if (reps < 2) throw new ArgumentException("Es werden mindestens 2 Wiederholungen benoetigt.", nameof(input));

        // The count check alone does not prove coverage; the range and duplicate checks below are
        // needed to establish exactly one value per slot.
        int expected = parts * operators * reps;
        if (input.Measurements.Count != expected)
        {
            throw new ArgumentException(
                $"Es werden genau {expected} Ablesungen erwartet (Teile x Pruefer x Wiederholungen), gefunden: {input.Measurements.Count}.",
                nameof(input));
        }
        if (input.ReferenceValues.Count != parts)
        {
            throw new ArgumentException(
                $"Es werden genau {parts} Referenzwerte erwartet (einer je Teil), gefunden: {input.ReferenceValues.Count}.",
                nameof(input));
        }

        // Grids are sized parts+1 by operators+1 so part and operator numbers index them directly;
        // row and column 0 stay null and are never read. `filled` tracks written slots because a
        // default false in `trials` cannot be told apart from a real "Schlecht" reading.
        var trials = new bool[parts + 1, operators + 1][];
        var filled = new bool[parts + 1, operators + 1][];
        for (int p = 1; p <= parts; p++)
            for (int o = 1; o <= operators; o++)
            {
                trials[p, o] = new bool[reps];
                filled[p, o] = new bool[reps];
            }

        foreach (var m in input.Measurements)
        {
            if (m.PartNumber < 1 || m.PartNumber > parts)
                throw new ArgumentOutOfRangeException(nameof(input), $"Teil-Nr. {m.PartNumber} liegt ausserhalb von 1..{parts}.");
            if (m.OperatorNumber < 1 || m.OperatorNumber > operators)
                throw new ArgumentOutOfRangeException(nameof(input), $"Pruefer-Nr. {m.OperatorNumber} liegt ausserhalb von 1..{operators}.");
            if (m.Repetition < 1 || m.Repetition > reps)
                throw new ArgumentOutOfRangeException(nameof(input), $"Wiederholung {m.Repetition} liegt ausserhalb von 1..{reps}.");
            // Repetition is 1-based in the input but the trial array is 0-based, hence the -1; a
            // second reading for an occupied slot is rejected rather than overwriting the first.
            if (filled[m.PartNumber, m.OperatorNumber][m.Repetition - 1])
            {
                throw new ArgumentException(
                    $"Doppelte Ablesung fuer Teil {m.PartNumber}, Pruefer {m.OperatorNumber}, Wiederholung {m.Repetition}.",
                    nameof(input));
            }
            filled[m.PartNumber, m.OperatorNumber][m.Repetition - 1] = true;
            trials[m.PartNumber, m.OperatorNumber][m.Repetition - 1] = m.Value;
        }

        for (int p = 1; p <= parts; p++)
            for (int o = 1; o <= operators; o++)
                if (filled[p, o].Any(seen => !seen))
                    throw new ArgumentException($"Es fehlt mindestens eine Wiederholung fuer Teil {p}, Pruefer {o}.", nameof(input));

        // Number of unordered trial pairs in one cell, n(n-1)/2; for example, reps = 3 gives 3
        // pairs and reps = 4 gives 6.
        int pairsPerCell = reps * (reps - 1) / 2;
        var partRows = new List<AttributeMsaPartRow>(parts * operators);
        // Per-operator accumulators, 1-based like the grids. The four tallies form each operator's
        // 2×2 table of appraiser value against reference, counted per trial, so each operator
        // contributes parts × reps entries.
        var repeatability = new double[operators + 1];
        var agreement = new double[operators + 1];
        var schlechtVsRefSchlecht = new int[operators + 1];
        var schlechtVsRefGut = new int[operators + 1];
        var gutVsRefGut = new int[operators + 1];
        var gutVsRefSchlecht = new int[operators + 1];

        double totalRepeatability = 0;
        int overallAgreementMatches = 0;

        for (int p = 1; p <= parts; p++)
        {
            bool reference = input.ReferenceValues[p - 1];
            for (int o = 1; o <= operators; o++)
            {
                var cellTrials = trials[p, o];

                // Compares every unordered pair once; with trials true, true, false only pair
                // (0,1) agrees, so selfConsistency = 1/3 ≈ 0.333.
                int agreeingPairs = 0;
                for (int i = 0; i < reps; i++)
                    for (int j = i + 1; j < reps; j++)
                        if (cellTrials[i] == cellTrials[j]) agreeingPairs++;

                double selfConsistency = pairsPerCell > 0 ? (double)agreeingPairs / pairsPerCell : 1.0;
                // Each cell carries equal weight in both the overall and the per-operator
                // repeatability.
                totalRepeatability += selfConsistency;
                repeatability[o] += selfConsistency;

                // Each single trial is counted against the reference, not the cell as a whole.
                foreach (var t in cellTrials)
                {
                    if (t && reference) gutVsRefGut[o]++;
                    else if (t) gutVsRefSchlecht[o]++;
                    else if (reference) schlechtVsRefGut[o]++;
                    else schlechtVsRefSchlecht[o]++;
                }

                var row = new AttributeMsaPartRow
                {
                    PartNumber = p,
                    Reference = reference,
                    OperatorNumber = o,
                    Trials = cellTrials.ToArray(),
                };
                partRows.Add(row);
                // Agreement is counted per cell rather than per trial, via the row's
                // MatchesReference, so one cell adds at most 1 to the overall and per-operator
                // counts.
                if (row.MatchesReference)
                {
                    overallAgreementMatches++;
                    agreement[o]++;
                }
            }
        }

        int totalCells = parts * operators;
        // Results are fractions in 0..1, not scaled by 100; for example, 10 parts × 3 operators
        // with 27 matching cells gives overallAgreement = 27/30 = 0.9.
        double overallRepeatability = totalRepeatability / totalCells;
        double overallAgreement = (double)overallAgreementMatches / totalCells;

        var appraiserResults = new List<AttributeMsaAppraiserResult>(operators);
        int totalSchlechtVsRefSchlecht = 0, totalSchlechtVsRefGut = 0, totalGutVsRefGut = 0, totalGutVsRefSchlecht = 0;
        for (int o = 1; o <= operators; o++)
        {
            totalSchlechtVsRefSchlecht += schlechtVsRefSchlecht[o];
            totalSchlechtVsRefGut += schlechtVsRefGut[o];
            totalGutVsRefGut += gutVsRefGut[o];
            totalGutVsRefSchlecht += gutVsRefSchlecht[o];

            appraiserResults.Add(new AttributeMsaAppraiserResult
            {
                OperatorNumber = o,
                RepeatabilityPercent = repeatability[o] / parts,
                AgreementPercent = agreement[o] / parts,
                KappaVsReference = CohenKappa.Compute(gutVsRefGut[o], gutVsRefSchlecht[o], schlechtVsRefGut[o], schlechtVsRefSchlecht[o]),
            });
        }

        // Overall kappa uses the tables summed across operators rather than an average of the
        // per-operator kappas. The argument order is the same as in the per-operator call:
        // Gut/Gut, Gut/Schlecht, Schlecht/Gut, Schlecht/Schlecht, with the appraiser value first.
        var overallKappa = CohenKappa.Compute(totalGutVsRefGut, totalGutVsRefSchlecht, totalSchlechtVsRefGut, totalSchlechtVsRefSchlecht);

        return new AttributeMsaResult
        {
            OverallAgreementPercent = overallAgreement,
            OverallRepeatabilityPercent = overallRepeatability,
            AppraiserResults = appraiserResults,
            PartRows = partRows,
            OverallKappaVsReference = overallKappa,
        };
    }
}
