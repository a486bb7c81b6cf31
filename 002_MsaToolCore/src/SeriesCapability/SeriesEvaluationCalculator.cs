/*
 * Computes short-term and long-term process capability for a measurement series by running the
 * same capability calculation twice, once over all values and once over a window of the newest
 * rounds. Measurements are grouped into rounds by SeriesRoundGrouper, and the window is built from
 * the newest round backwards without splitting a round. The setup is validated before any
 * calculation, and fewer than two measurements give a result with no capability values.
 */
using System.Linq;
using MsaTool.Core.ProcessCapability;

namespace MsaTool.Core.SeriesCapability;

public static class SeriesEvaluationCalculator
{
    public const int StandardFensterGroesse = 40;

    /// <summary>
    /// The window size and the setup are checked first, so invalid arguments throw even for an
    /// empty measurement list.
    /// </summary>
    public static SeriesEvaluationResult Calculate(SeriesSetup setup, IReadOnlyList<SeriesMeasurementPoint> measurements, int windowSize = StandardFensterGroesse)
    {
        // Beide Auswertungen laufen fest mit der Methode ProcessCapability.
        if (windowSize < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(windowSize), "Fenstergroesse muss mindestens 2 sein.");
        }

        // Usl/Lsl muessen vom Aufrufer gesetzt sein.
        if (setup.Usl is null || setup.Lsl is null)
        {
            throw new InvalidOperationException("SeriesEvaluationCalculator.Calculate erfordert gesetzte Usl/Lsl - vom Aufrufer sicherzustellen.");
        }

        if (!SeriesSetupValidation.IsValidSampleGroupSize(setup.SampleGroupSize))
        {
            throw new ArgumentException(SeriesSetupValidation.InvalidSampleGroupSizeMessage(setup.SampleGroupSize), nameof(setup));
        }

        var usl = setup.Usl.Value;
        var lsl = setup.Lsl.Value;

        var count = measurements.Count;
        // With 0 or 1 measurements both results stay null, so IsAvailable is false, while
        // TotalSampleCount still reports the real count.
        if (count < 2)
        {
            return new SeriesEvaluationResult
            {
                ShortTerm = null,
                LongTerm = null,
                ShortTermSampleCount = 0,
                TotalSampleCount = count,
            };
        }

        var longTermValues = measurements.Select(m => m.Wert).ToArray();

        // Runden-bewusstes Fenster: das Fenster waechst rundenweise bis wenigstens
        // windowSize Proben - eine Runde wird nie zerrissen, daher kann die
        // Fenster-Stichprobenanzahl ueber windowSize liegen.
        var runden = SeriesRoundGrouper.GruppiereRunden(measurements);
        var shortTermRunden = new List<SeriesRunde>();
        var shortTermCount = 0;
        // Example: windowSize 40 with rounds of 6 values takes 7 rounds and 42 values. Insert(0)
        // keeps the rounds in chronological order for IsChronological, and if all values number
        // fewer than windowSize, every round is taken.
        for (var i = runden.Count - 1; i >= 0 && shortTermCount < windowSize; i--)
        {
            shortTermRunden.Insert(0, runden[i]);
            shortTermCount += runden[i].Werte.Count;
        }

        var shortTermValues = shortTermRunden.SelectMany(r => r.Werte).ToArray();
        // Taken from the collected values, not from windowSize, because whole rounds can overshoot
        // it.
        var shortTermSampleCount = shortTermValues.Length;

        var shortTermInput = new CapabilityInput
        {
            Measurements = shortTermValues,
            UpperSpecLimit = usl,
            LowerSpecLimit = lsl,
            Nominal = setup.Nominal,
            Method = CapabilityMethod.ProcessCapability,
            SampleGroupSize = setup.SampleGroupSize,
            RequiredIndex = setup.RequiredIndex,
            IsChronological = true,
        };

        var longTermInput = new CapabilityInput
        {
            Measurements = longTermValues,
            UpperSpecLimit = usl,
            LowerSpecLimit = lsl,
            Nominal = setup.Nominal,
            Method = CapabilityMethod.ProcessCapability,
            SampleGroupSize = setup.SampleGroupSize,
            RequiredIndex = setup.RequiredIndex,
            IsChronological = true,
        };

        // The two inputs differ only in Measurements, so any difference between the results comes
        // from the window alone.
        var shortTerm = CapabilityCalculator.Calculate(shortTermInput);
        var longTerm = CapabilityCalculator.Calculate(longTermInput);

        return new SeriesEvaluationResult
        {
            ShortTerm = shortTerm,
            LongTerm = longTerm,
            ShortTermSampleCount = shortTermSampleCount,
            TotalSampleCount = count,
        };
    }
}

public sealed record SeriesEvaluationResult
{
    public CapabilityResult? ShortTerm { get; init; }
    public CapabilityResult? LongTerm { get; init; }
    public required int ShortTermSampleCount { get; init; }
    public required int TotalSampleCount { get; init; }

    public bool IsAvailable => ShortTerm is not null && LongTerm is not null;
}
