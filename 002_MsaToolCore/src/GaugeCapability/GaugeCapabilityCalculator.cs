namespace MsaTool.Core.GaugeCapability;

/// <summary>
/// Berechnet Cg/Cgk (MSA Verfahren 1).
/// </summary>
public static class GaugeCapabilityCalculator
{
    /// <summary>
    /// The usual type-1 definition (20 % of the tolerance against a 6s spread): Cg = 0.2·T / (6·s)
    /// and Cgk = (0.1·T − |mean − reference|) / (3·s), with T = USL − LSL and the sample standard
    /// deviation s (n − 1). Example: T = 2, s = 0.05, bias 0.02 gives Cg = 1.333 and Cgk = 1.2.
    /// </summary>
    public static GaugeCapabilityResult Calculate(GaugeCapabilityInput input)
    {
        // At least 2 values are needed so that the n−1 denominator is never 0.
        if (input.Measurements.Count < 2)
        {
            throw new ArgumentException("Es werden mindestens 2 Messwerte benoetigt.", nameof(input));
        }

        if (input.UpperSpecLimit <= input.LowerSpecLimit)
        {
            throw new ArgumentException("OSG muss groesser sein als USG.", nameof(input));
        }

        var data = input.Measurements;
        // Identical readings give no spread (s = 0), so Cg and Cgk would be infinite; this is
        // checked on the values, since rounding can leave s slightly above 0.
        if (data.Max() == data.Min())
        {
            throw new ArgumentException("Die Messwerte haben keine Streuung (alle gleich), Cg/Cgk sind nicht berechenbar.", nameof(input));
        }

        var mean = data.Average();
        var stdDev = Math.Sqrt(data.Sum(v => (v - mean) * (v - mean)) / (data.Count - 1));
        var tolerance = input.UpperSpecLimit - input.LowerSpecLimit;

        var cg = 0.2 * tolerance / (6 * stdDev);
        var cgk = (0.1 * tolerance - Math.Abs(mean - input.ReferenceValue)) / (3 * stdDev);

        return new GaugeCapabilityResult
        {
            Mean = mean,
            StdDev = stdDev,
            SampleSize = data.Count,
            Cg = cg,
            Cgk = cgk,
            RequiredIndex = input.RequiredIndex
        };
    }
}
