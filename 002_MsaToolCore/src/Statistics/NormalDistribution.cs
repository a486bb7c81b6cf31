namespace MsaTool.Core.Statistics;

/// <summary>
/// Standard normal distribution: tail probability, cumulative distribution, inverse and density.
/// </summary>
public static class NormalDistribution
{
    private const double SqrtTwoPi = 2.5066282746310002;

    /// <summary>
    /// P(Z &gt; z) for a standard normal Z. The tail is computed directly rather than as 1 − Φ(z), so
    /// it stays accurate (about 1e-14 absolute, 1e-8 relative at z = 8), never goes negative and underflows to 0 beyond
    /// |z| = 37 (e.g. z = 3.99 gives about 3.3e-5). NaN stays NaN.
    /// </summary>
    public static double UpperTailProbability(double z)
    {
        if (double.IsNaN(z))
        {
            return double.NaN;
        }

        double tail = UpperTailOfAbs(Math.Abs(z));
        return z >= 0 ? tail : 1.0 - tail;
    }

    /// <summary>
    /// Φ(x) = P(Z ≤ x) for a standard normal Z.
    /// </summary>
    public static double Cdf(double x) => UpperTailProbability(-x);

    /// <summary>
    /// Quantile z with Φ(z) = p. p = 0 gives −∞ and p = 1 gives +∞; outside [0, 1] the result is
    /// NaN. Example: p = 0.975 gives 1.95996.
    /// </summary>
    public static double InverseCdf(double p)
    {
        if (double.IsNaN(p) || p < 0.0 || p > 1.0)
        {
            return double.NaN;
        }

        if (p == 0.0)
        {
            return double.NegativeInfinity;
        }

        if (p == 1.0)
        {
            return double.PositiveInfinity;
        }

        // Rational approximation by P. J. Acklam (relative error below 1.15e-9), followed by one
        // Halley step against the accurate Cdf, which brings it to about 1e-9 relative.
        const double pLow = 0.02425;
        double x;
        if (p < pLow)
        {
            double q = Math.Sqrt(-2.0 * Math.Log(p));
            x = (((((C[0] * q + C[1]) * q + C[2]) * q + C[3]) * q + C[4]) * q + C[5])
                / ((((D[0] * q + D[1]) * q + D[2]) * q + D[3]) * q + 1.0);
        }
        else if (p <= 1.0 - pLow)
        {
            double q = p - 0.5;
            double r = q * q;
            x = (((((A[0] * r + A[1]) * r + A[2]) * r + A[3]) * r + A[4]) * r + A[5]) * q
                / (((((B[0] * r + B[1]) * r + B[2]) * r + B[3]) * r + B[4]) * r + 1.0);
        }
        else
        {
            double q = Math.Sqrt(-2.0 * Math.Log(1.0 - p));
            x = -(((((C[0] * q + C[1]) * q + C[2]) * q + C[3]) * q + C[4]) * q + C[5])
                / ((((D[0] * q + D[1]) * q + D[2]) * q + D[3]) * q + 1.0);
        }

        // The error is taken on the smaller tail so that it does not cancel for p near 1.
        // For p > 0.5, Φ(x) − p = (1 − p) − P(Z > x).
        double e = p <= 0.5 ? Cdf(x) - p : (1.0 - p) - UpperTailProbability(x);

        double u = e * SqrtTwoPi * Math.Exp(x * x / 2.0);
        x -= u / (1.0 + x * u / 2.0);
        return x;
    }

    /// <summary>
    /// Density of the normal distribution with the given mean and standard deviation. Example:
    /// σ = 0.02 gives a peak of 19.95 at the mean.
    /// </summary>
    public static double Pdf(double x, double mean, double stdDev)
    {
        double z = (x - mean) / stdDev;
        return Math.Exp(-0.5 * z * z) / (stdDev * SqrtTwoPi);
    }

    /// <summary>
    /// P(Z &gt; x) for x ≥ 0, by Hart's double-precision algorithm (as given by G. West, "Better
    /// approximations to cumulative normal functions", 2005). Beyond 37 the result is 0.
    /// </summary>
    private static double UpperTailOfAbs(double x)
    {
        if (x > 37.0)
        {
            return 0.0;
        }

        double exponential = Math.Exp(-x * x / 2.0);
        if (x < 7.07106781186547)
        {
            double numerator = 3.52624965998911E-02 * x + 0.700383064443688;
            numerator = numerator * x + 6.37396220353165;
            numerator = numerator * x + 33.912866078383;
            numerator = numerator * x + 112.079291497871;
            numerator = numerator * x + 221.213596169931;
            numerator = numerator * x + 220.206867912376;
            double denominator = 8.83883476483184E-02 * x + 1.75566716318264;
            denominator = denominator * x + 16.064177579207;
            denominator = denominator * x + 86.7807322029461;
            denominator = denominator * x + 296.564248779674;
            denominator = denominator * x + 637.333633378831;
            denominator = denominator * x + 793.826512519948;
            denominator = denominator * x + 440.413735824752;
            return exponential * numerator / denominator;
        }

        double fraction = x + 0.65;
        fraction = x + 4.0 / fraction;
        fraction = x + 3.0 / fraction;
        fraction = x + 2.0 / fraction;
        fraction = x + 1.0 / fraction;
        return exponential / fraction / SqrtTwoPi;
    }

    private static readonly double[] A =
    [
        -3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02,
        1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00
    ];

    private static readonly double[] B =
    [
        -5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02,
        6.680131188771972e+01, -1.328068155288572e+01
    ];

    private static readonly double[] C =
    [
        -7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00,
        -2.549732539343734e+00, 4.374664141464968e+00, 2.938163982698783e+00
    ];

    private static readonly double[] D =
    [
        7.784695709041462e-03, 3.224671290700398e-01, 2.445134137142996e+00,
        3.754408661907416e+00
    ];
}
