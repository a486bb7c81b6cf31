namespace MsaTool.Core.Statistics;

/// <summary>
/// Cohens Kappa fuer eine 2×2-Tafel (Pruefurteil gegen Referenz).
/// </summary>
public static class CohenKappa
{
    /// <summary>
    /// κ = (po − pe) / (1 − pe) with a = Gut/ref Gut, b = Gut/ref Schlecht, c = Schlecht/ref Gut,
    /// d = Schlecht/ref Schlecht: po = (a + d) / n, pe = ((a + b)(a + c) + (c + d)(b + d)) / n².
    /// Null when not computable: an empty table, or pe = 1 (no variation, e.g. every judgement and
    /// every reference is Gut).
    /// </summary>
    public static double? Compute(int a, int b, int c, int d)
    {
        long n = (long)a + b + c + d;
        if (n <= 0)
        {
            return null;
        }

        // Compared in whole numbers, so pe = 1 is recognised exactly.
        long expectedAgreement = ((long)a + b) * ((long)a + c) + ((long)c + d) * ((long)b + d);
        long nSquared = n * n;
        if (expectedAgreement >= nSquared)
        {
            return null;
        }

        double po = (double)(a + (long)d) / n;
        double pe = (double)expectedAgreement / nSquared;
        return (po - pe) / (1.0 - pe);
    }
}
