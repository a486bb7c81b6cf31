namespace MsaTool.Core.Statistics;

/// <summary>
/// Einzelwert-Regelkarte (I-Karte) fuer die Stabilitaetspruefung der Faehigkeitsrechnung.
/// </summary>
public static class ControlChartAnalysis
{
    /// <summary>
    /// Seven consecutive points strictly on one side of the center line count as a run.
    /// </summary>
    private const int RunLength = 7;

    /// <summary>
    /// d2 for moving ranges of two consecutive values.
    /// </summary>
    private const double D2ForMovingRangeOfTwo = 1.128;

    public const int MinimumMeasurementCount = 2;

    /// <summary>
    /// CL = mean, limits = CL ± 3·MR-bar/1.128, as in the series I-MR chart. A point strictly
    /// outside the limits is a violation, and a run of 7 strictly on one side of CL is reported
    /// once, at its 7th point, as in the attribute control chart.
    /// </summary>
    public static ControlChartResult Calculate(IReadOnlyList<double> data)
    {
        if (data.Count < MinimumMeasurementCount)
        {
            throw new ArgumentException($"Fuer eine Regelkarte werden mindestens {MinimumMeasurementCount} Messwerte benoetigt.", nameof(data));
        }

        double centerLine = data.Average();
        double movingRangeSum = 0.0;
        for (int i = 1; i < data.Count; i++)
        {
            movingRangeSum += Math.Abs(data[i] - data[i - 1]);
        }

        double sigma = movingRangeSum / (data.Count - 1) / D2ForMovingRangeOfTwo;
        double ucl = centerLine + 3 * sigma;
        double lcl = centerLine - 3 * sigma;

        var violations = new List<ControlChartViolation>();

        for (int i = 0; i < data.Count; i++)
        {
            if (data[i] > ucl || data[i] < lcl)
            {
                violations.Add(new ControlChartViolation
                {
                    Kind = ControlChartViolationKind.PointOutOfLimits,
                    MeasurementNumber = i + 1,
                    Value = data[i],
                    Side = data[i] > ucl ? ControlChartSide.Upper : ControlChartSide.Lower
                });
            }
        }

        int sameSideRun = 0;
        int previousSign = 0;
        for (int i = 0; i < data.Count; i++)
        {
            // A point exactly on the center line resets the run to 0.
            int currentSign = data[i] > centerLine ? 1 : data[i] < centerLine ? -1 : 0;

            sameSideRun = currentSign != 0 && currentSign == previousSign ? sameSideRun + 1
                : currentSign != 0 ? 1 : 0;

            // Equality reports a long run once, at its seventh point.
            if (sameSideRun == RunLength)
            {
                violations.Add(new ControlChartViolation
                {
                    Kind = ControlChartViolationKind.RunOnOneSide,
                    MeasurementNumber = i + 1,
                    Side = currentSign > 0 ? ControlChartSide.Upper : ControlChartSide.Lower,
                    RunLength = RunLength
                });
            }

            previousSign = currentSign;
        }

        return new ControlChartResult
        {
            CenterLine = centerLine,
            UpperControlLimit = ucl,
            LowerControlLimit = lcl,
            IsStable = violations.Count == 0,
            Violations = violations
        };
    }
}
