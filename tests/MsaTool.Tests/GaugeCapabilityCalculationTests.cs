/*
 * Checks the Cg/Cgk gauge capability calculation on one normal-looking run of twelve readings
 * against a reference value. It also checks that unusable input is refused. A single helper fixes
 * the reference value, the specification limits and the required index, so each test only varies
 * the readings or the limits.
 */
using MsaTool.Core.GaugeCapability;

namespace MsaTool.Tests;

public class GaugeCapabilityCalculationTests
{
    /// <summary>
    /// The default limits give a tolerance of 0.1 around the reference value of 5.000.
    /// </summary>
    private static GaugeCapabilityResult Rechne(double[] werte, double usl = 5.05, double lsl = 4.95) =>
        GaugeCapabilityCalculator.Calculate(new GaugeCapabilityInput
        {
            Measurements = werte,
            ReferenceValue = 5.000,
            UpperSpecLimit = usl,
            LowerSpecLimit = lsl,
            RequiredIndex = 1.33
        });

    [Fact]
    public void TwelveReadingsOfANormal_GiveCgAndCgk()
    {
        // numpy: mean 5.001, s = 0.0015374; Cg = 0.2·0.1/(6s) = 2.16815, Cgk = (0.01 − 0.001)/(3s) = 1.95133.
        var result = Rechne([5.002, 4.999, 5.001, 5.003, 5.000, 5.002, 5.001, 4.998, 5.002, 5.001, 5.000, 5.003]);

        Assert.Equal(5.001, result.Mean, 1e-12);
        Assert.Equal(0.001537412229571603, result.StdDev, 1e-12);
        Assert.Equal(2.1681454519599868, result.Cg, 1e-6);
        Assert.Equal(1.9513309067639157, result.Cgk, 1e-6);
        Assert.Equal(12, result.SampleSize);
        Assert.True(result.IsCapable);
    }

    [Fact]
    public void BadInput_IsRefused()
    {
        // A single reading gives no sample standard deviation.
        Assert.Throws<ArgumentException>(() => Rechne([5.001]));
        // Equal upper and lower limits leave a tolerance of zero.
        Assert.Throws<ArgumentException>(() => Rechne([5.001, 5.002, 4.999], usl: 4.95, lsl: 4.95));
        // Identical readings give s = 0, which would divide Cg and Cgk by zero.
        Assert.Throws<ArgumentException>(() => Rechne([5.001, 5.001, 5.001]));
    }
}
