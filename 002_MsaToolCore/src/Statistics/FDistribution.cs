namespace MsaTool.Core.Statistics;

/// <summary>
/// F distribution (Fisher-Snedecor).
/// </summary>
public static class FDistribution
{
    /// <summary>
    /// P(F ≤ f) with df1 and df2 degrees of freedom, as the regularized incomplete beta function
    /// I_x(df1/2, df2/2) at x = df1·f / (df1·f + df2). f ≤ 0 gives 0, f = +∞ gives 1.
    /// </summary>
    public static double Cdf(double f, int df1, int df2)
    {
        if (double.IsNaN(f))
        {
            return double.NaN;
        }

        if (f <= 0.0)
        {
            return 0.0;
        }

        if (double.IsPositiveInfinity(f))
        {
            return 1.0;
        }

        double x = df1 * f / (df1 * f + df2);
        return RegularizedIncompleteBeta(df1 / 2.0, df2 / 2.0, x);
    }

    /// <summary>
    /// I_x(a, b) by the continued fraction of the incomplete beta function (modified Lentz), using
    /// the symmetry I_x(a, b) = 1 − I_(1−x)(b, a) where the fraction converges slowly.
    /// </summary>
    private static double RegularizedIncompleteBeta(double a, double b, double x)
    {
        if (x <= 0.0)
        {
            return 0.0;
        }

        if (x >= 1.0)
        {
            return 1.0;
        }

        double logFront = LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) + b * Math.Log(1.0 - x);
        if (x < (a + 1.0) / (a + b + 2.0))
        {
            return Math.Exp(logFront) * BetaContinuedFraction(a, b, x) / a;
        }

        return 1.0 - Math.Exp(logFront) * BetaContinuedFraction(b, a, 1.0 - x) / b;
    }

    private static double BetaContinuedFraction(double a, double b, double x)
    {
        const int maxIterations = 500;
        const double epsilon = 1e-15;
        const double tiny = 1e-300;

        double qab = a + b;
        double qap = a + 1.0;
        double qam = a - 1.0;
        double c = 1.0;
        double d = 1.0 - qab * x / qap;
        if (Math.Abs(d) < tiny)
        {
            d = tiny;
        }

        d = 1.0 / d;
        double h = d;
        for (int m = 1; m <= maxIterations; m++)
        {
            int m2 = 2 * m;
            // Each iteration takes the even and then the odd term of the fraction.
            h *= Step(m * (b - m) * x / ((qam + m2) * (a + m2)));
            double delta = Step(-(a + m) * (qab + m) * x / ((a + m2) * (qap + m2)));
            h *= delta;
            if (Math.Abs(delta - 1.0) < epsilon)
            {
                break;
            }
        }

        return h;

        // One step of the modified Lentz method: updates d and c and returns their product.
        double Step(double aa)
        {
            d = 1.0 + aa * d;
            if (Math.Abs(d) < tiny)
            {
                d = tiny;
            }

            c = 1.0 + aa / c;
            if (Math.Abs(c) < tiny)
            {
                c = tiny;
            }

            d = 1.0 / d;
            return d * c;
        }
    }

    /// <summary>
    /// ln Γ(x) for x &gt; 0 by the Lanczos approximation (g = 7, 9 coefficients).
    /// </summary>
    private static double LogGamma(double x)
    {
        if (x < 0.5)
        {
            // Reflection: Γ(x)·Γ(1−x) = π / sin(πx).
            return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - LogGamma(1.0 - x);
        }

        x -= 1.0;
        double sum = LanczosCoefficients[0];
        for (int i = 1; i < LanczosCoefficients.Length; i++)
        {
            sum += LanczosCoefficients[i] / (x + i);
        }

        double t = x + 7.5;
        return 0.5 * Math.Log(2.0 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(sum);
    }

    private static readonly double[] LanczosCoefficients =
    [
        0.99999999999980993, 676.5203681218851, -1259.1392167224028,
        771.32342877765313, -176.61502916214059, 12.507343278686905,
        -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7
    ];
}
