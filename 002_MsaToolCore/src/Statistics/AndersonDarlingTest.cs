namespace MsaTool.Core.Statistics;

/// <summary>
/// Anderson-Darling-Test auf Normalverteilung mit aus der Stichprobe geschaetztem Mittelwert und
/// Standardabweichung.
/// </summary>
public static class AndersonDarlingTest
{
    /// <summary>
    /// Mindestanzahl Messwerte fuer den Test.
    /// </summary>
    public const int MinimumSampleSize = 5;

    /// <summary>
    /// A² = −n − (1/n)·Σ (2i − 1)·[ln Φ(z_i) + ln(1 − Φ(z_(n+1−i)))] over the sorted values, with
    /// z = (x − mean) / s and s with n − 1. The p-value comes from the small-sample corrected
    /// A* = A²·(1 + 0.75/n + 2.25/n²) by the usual piecewise approximation (D'Agostino and
    /// Stephens, 1986, case of estimated mean and variance). Fewer than 5 values or no spread
    /// (s = 0) is not computable.
    /// </summary>
    public static AndersonDarlingResult Calculate(IReadOnlyList<double> data, double alpha)
    {
        int n = data.Count;
        var sorted = data.OrderBy(v => v).ToArray();
        if (n < MinimumSampleSize || sorted[0] == sorted[n - 1])
        {
            return new AndersonDarlingResult
            {
                IsComputable = false,
                IsNormal = false,
                AdValue = double.NaN,
                PValue = double.NaN,
                Status = NormalityStatus.NotComputable
            };
        }

        double mean = sorted.Average();
        double s = Math.Sqrt(sorted.Sum(v => (v - mean) * (v - mean)) / (n - 1));

        // ln Φ(z) is taken as ln P(Z > −z), so neither tail loses precision to 1 − Φ.
        double sum = 0.0;
        for (int i = 0; i < n; i++)
        {
            double zLow = (sorted[i] - mean) / s;
            double zHigh = (sorted[n - 1 - i] - mean) / s;
            sum += (2.0 * (i + 1) - 1.0)
                * (Math.Log(NormalDistribution.UpperTailProbability(-zLow)) + Math.Log(NormalDistribution.UpperTailProbability(zHigh)));
        }

        double a2 = -n - sum / n;
        double aStar = a2 * (1.0 + 0.75 / n + 2.25 / ((double)n * n));

        double p;
        if (aStar >= 0.6)
        {
            // The quadratic term turns this curve upward beyond its minimum near A* = 153.5, where
            // p is already below 1e-180, so larger values give 0.
            p = aStar < 153.0 ? Math.Exp(1.2937 - 5.709 * aStar + 0.0186 * aStar * aStar) : 0.0;
        }
        else if (aStar >= 0.34)
        {
            p = Math.Exp(0.9177 - 4.279 * aStar - 1.38 * aStar * aStar);
        }
        else if (aStar >= 0.2)
        {
            p = 1.0 - Math.Exp(-8.318 + 42.796 * aStar - 59.938 * aStar * aStar);
        }
        else
        {
            p = 1.0 - Math.Exp(-13.436 + 101.14 * aStar - 223.73 * aStar * aStar);
        }

        bool isNormal = p >= alpha;
        return new AndersonDarlingResult
        {
            IsComputable = true,
            IsNormal = isNormal,
            AdValue = a2,
            PValue = p,
            Status = isNormal ? NormalityStatus.Confirmed : NormalityStatus.NotConfirmed
        };
    }
}
