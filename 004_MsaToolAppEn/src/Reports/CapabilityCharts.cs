using System.Globalization;
using System.Text;
using MsaTool.Core.Statistics;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Builds the charts (histogram + normal distribution / normal probability plot / control chart)
/// as plain SVG strings. No third-party chart library is used on purpose - the charts are
/// plain, non-interactive report elements; the distribution functions come from the existing
/// statistics layer.
/// </summary>
public static class CapabilityCharts
{
    public const string HistogramNoDataText = "No measurement data available for the histogram.";
    public const string HistogramZeroVarianceText = "Histogram cannot be shown meaningfully because all measurement values are identical (spread = 0).";
    public const string ProbabilityPlotTooFewDataText = "Too few measurement data for the normality test.";
    public const string ProbabilityPlotZeroVarianceText = "Normality test cannot be determined because all measurement values are identical (spread = 0).";

    /// <summary>Histogram with equal class width plus normal density, and vertical lines for
    /// LSL/USL/nominal. The number of classes follows Sturges.</summary>
    public static string BuildHistogramSvg(IReadOnlyList<double> data, double lsl, double usl, double nominal, double mean, double stdDev, int width = 900, int height = 300)
    {
        // An empty list gets a notice instead of a chart, so Min, Max and Max over the buckets
        // below never run on an empty sequence.
        if (data.Count == 0)
        {
            return EmptyPlaceholder(width, height, HistogramNoDataText);
        }
        // A non-positive spread gets the notice, because the density curve below divides by
        // stdDev. With stdDev above zero, all-equal data are still drawn as a single class.
        if (stdDev <= 0d)
        {
            return EmptyPlaceholder(width, height, HistogramZeroVarianceText);
        }

        int count = data.Count;
        double min = data.Min();
        double max = data.Max();
        double range = max - min;
        // Twice the Sturges class count, limited to 10..30
        int bucketCount = Math.Clamp((int)Math.Ceiling(2d * (1d + 3.322 * Math.Log10(count))), 10, 30);
        // Identical values -> class width = spread (at least 0.001)
        double classWidth = range > 0 ? range / bucketCount : Math.Max(stdDev, 0.001);
        // Keeps the class width strictly positive, so xMax always exceeds xMin and the scaling in
        // Px never divides by zero.
        if (classWidth <= 0) { classWidth = 0.001; }
        int[] buckets = new int[bucketCount];
        foreach (double v in data)
        {
            // The maximum value lands exactly at index bucketCount. The clamp puts it, and any
            // rounding overshoot, into the last class. When all values are equal, everything goes
            // into class 0.
            int idx = range > 0 ? (int)((v - min) / classWidth) : 0;
            idx = Math.Clamp(idx, 0, bucketCount - 1);
            buckets[idx]++;
        }
        int maxBucket = buckets.Max();
        double xBegin = min;
        // When range > 0 this equals max. For all-equal data the axis instead spans bucketCount
        // spread widths from min.
        double xEnd = min + bucketCount * classWidth;

        // Scaling with some margin beyond the limits
        double xMin = Math.Min(lsl, xBegin) - classWidth * 2d;
        // Both specification limits are always inside the axis, plus two class widths of margin.
        // Only the nominal line can fall outside the plot area and be skipped.
        double xMax = Math.Max(usl, xEnd) + classWidth * 2d;
        // Normal density (count scale: density * n * binWidth)
        (double X, double Y)[] curve = new (double X, double Y)[140];
        // 140 points across the whole axis, so the curve reaches the margins.
        for (int i = 0; i < curve.Length; i++)
        {
            double x = xMin + (xMax - xMin) * i / (curve.Length - 1);
            // Scaling by count × class width makes the curve's area match the bar area. Example: n
            // = 50, width 0.01, σ = 0.02 gives a peak of 50 × 0.01 × 19.95 ≈ 9.97.
            double y = count * classWidth * NormalDistribution.Pdf(x, mean, stdDev);
            curve[i] = (x, y);
        }
        double curveMax = curve.Max(p => p.Y);
        // 20 % headroom above the taller of the highest bar and the curve peak.
        double yMax = Math.Max(maxBucket, curveMax) * 1.2;
        if (yMax <= 0) { yMax = 1d; }

        double plotLeft = 55d;     // room for the y-axis labels
        double plotRight = width - 20d;
        double plotTop = 22d;      // room for the limit labels
        double plotBottom = height - 45d;       // room for the x-axis labels
        double plotWidth = plotRight - plotLeft;
        double plotHeight = plotBottom - plotTop;

        double Px(double value) => plotLeft + (value - xMin) / (xMax - xMin) * plotWidth;
        // A count of 0 maps to plotBottom and yMax to plotTop.
        double Py(double value) => plotTop + plotHeight - value / yMax * plotHeight;

        StringBuilder sb = new();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // Horizontal grid lines (5 sections)
        for (int i = 0; i <= 5; i++)
        {
            double value = yMax * i / 5d;
            double y = Py(value);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{y:F2}\" x2=\"{plotRight:F2}\" y2=\"{y:F2}\" stroke=\"#e0e0e0\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotLeft - 6d:F2}\" y=\"{y + 3d:F2}\" font-size=\"9\" text-anchor=\"end\" fill=\"#333333\">{Math.Round(value)}</text>");
        }
        // x-axis labels (about 9)
        for (int i = 0; i <= 8; i++)
        {
            double value = xMin + (xMax - xMin) * i / 8d;
            double x = Px(value);
            string label = value.ToString("0.000");
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{x:F2}\" y1=\"{plotTop:F2}\" x2=\"{x:F2}\" y2=\"{plotBottom:F2}\" stroke=\"#f2f2f2\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x:F2}\" y=\"{plotBottom + 14d:F2}\" font-size=\"8\" text-anchor=\"middle\" fill=\"#333333\">{label}</text>");
        }

        // Bars
        double barBottom = Py(0d);
        for (int i = 0; i < bucketCount; i++)
        {
            // Empty classes are skipped, so no zero-height rectangles are emitted.
            if (buckets[i] == 0) { continue; }
            double binStart = min + i * classWidth;
            double x0 = Px(binStart);
            double x1 = Px(binStart + classWidth);
            double y = Py(buckets[i]);
            // Leaves a 1-pixel gap between neighbouring bars while never going below 1 pixel in
            // width.
            double barWidth = Math.Max(x1 - x0 - 1d, 1d);
            sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x0:F2}\" y=\"{y:F2}\" width=\"{barWidth:F2}\" height=\"{barBottom - y:F2}\" fill=\"#4472C4\" stroke=\"#2F528F\" stroke-width=\"0.5\"/>");
        }

        // Normal distribution curve (dark red)
        sb.Append("<polyline fill=\"none\" stroke=\"#C00000\" stroke-width=\"2\" points=\"");
        // The curve is drawn after the bars so it lies on top of them.
        foreach ((double x, double y) in curve)
        {
            sb.Append(CultureInfo.InvariantCulture, $"{Px(x):F2},{Py(y):F2} ");
        }
        sb.Append("\"/>");

        // Limit lines
        AppendVerticalLine(sb, Px(lsl), plotLeft, plotRight, plotTop, plotBottom, "#C00000", "LSL");
        AppendVerticalLine(sb, Px(usl), plotLeft, plotRight, plotTop, plotBottom, "#C00000", "USL");
        AppendVerticalLine(sb, Px(nominal), plotLeft, plotRight, plotTop, plotBottom, "#548235", "Nominal");

        // Axes drawn on top
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotTop:F2}\" x2=\"{plotLeft:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotBottom:F2}\" x2=\"{plotRight:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Normal probability plot. Values are sorted, assigned to the percentiles
    /// (i−0.5)/n and plotted against the z values (N(0;1)); the drawn straight line follows from
    /// mean/spread. The x axis carries the measurement values, the y axis the z values.</summary>
    public static string BuildProbabilityPlotSvg(IReadOnlyList<double> data, double mean, double stdDev, int width = 900, int height = 460)
    {
        // At least two values are needed for a meaningful plot. Zero spread gets its own notice
        // because the straight line would collapse.
        if (data.Count < 2)
        {
            return EmptyPlaceholder(width, height, ProbabilityPlotTooFewDataText);
        }
        if (stdDev <= 0d)
        {
            return EmptyPlaceholder(width, height, ProbabilityPlotZeroVarianceText);
        }

        double[] sorted = data.OrderBy(v => v).ToArray();
        int count = sorted.Length;
        (double X, double Z)[] points = new (double X, double Z)[count];
        for (int i = 0; i < count; i++)
        {
            // Percentiles (i + 0.5) / n never reach 0 or 1, so InverseCdf stays finite. Example n
            // = 4: 0.125, 0.375, 0.625, 0.875.
            double percentile = (i + 1 - 0.5) / count;
            points[i] = (sorted[i], NormalDistribution.InverseCdf(percentile));
        }

        // x axis in measurement units (with margin), y axis in z units (at least ±3)
        double xBegin = sorted[0];
        double xEnd = sorted[sorted.Length - 1];
        // The margin is 8 % of the data span but at least 0.15 σ. This keeps xMax above xMin even
        // when all sorted values are equal.
        double xRange = Math.Max((xEnd - xBegin) * 0.08, stdDev * 0.15);
        double xMin = xBegin - xRange;
        double xMax = xEnd + xRange;
        // The z axis always covers at least −3 to 3 and extends 0.5 past the outermost point.
        // Example n = 2: points at ±0.674, axis −3 to 3.
        double zMin = Math.Min(-3d, points.Min(p => p.Z) - 0.5);
        double zMax = Math.Max(3d, points.Max(p => p.Z) + 0.5);

        double plotLeft = 45d;
        double plotRight = width - 15d;
        double plotTop = 15d;
        double plotBottom = height - 40d;
        double plotWidth = plotRight - plotLeft;
        double plotHeight = plotBottom - plotTop;

        double Px(double value) => plotLeft + (value - xMin) / (xMax - xMin) * plotWidth;
        double Py(double z) => plotTop + plotHeight - (z - zMin) / (zMax - zMin) * plotHeight;

        StringBuilder sb = new();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");
        // Clip the plot area
        sb.Append(CultureInfo.InvariantCulture, $"<clipPath id=\"qqPlotArea\"><rect x=\"{plotLeft:F2}\" y=\"{plotTop:F2}\" width=\"{plotWidth:F2}\" height=\"{plotHeight:F2}\"/></clipPath>");

        // Horizontal grid lines for each integer z value
        for (int z = (int)Math.Ceiling(zMin); z <= (int)Math.Floor(zMax); z++)
        {
            double y = Py(z);
            string color = z == 0 ? "#bbbbbb" : "#eeeeee";
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{y:F2}\" x2=\"{plotRight:F2}\" y2=\"{y:F2}\" stroke=\"{color}\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotLeft - 6d:F2}\" y=\"{y + 3d:F2}\" font-size=\"9\" text-anchor=\"end\" fill=\"#333333\">{z}</text>");
        }
        // x-axis labels (6 sections)
        for (int i = 0; i <= 6; i++)
        {
            double t = xMin + (xMax - xMin) * i / 6d;
            double x = Px(t);
            string label = t.ToString("0.000");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x:F2}\" y=\"{plotBottom + 14d:F2}\" font-size=\"8\" text-anchor=\"middle\" fill=\"#333333\">{label}</text>");
        }

        // Fitted line (clipped to the plot area)
        double trendZLow = mean + zMin * stdDev;
        double trendZHigh = mean + zMax * stdDev;
        sb.Append(CultureInfo.InvariantCulture, $"<g clip-path=\"url(#qqPlotArea)\"><line x1=\"{Px(trendZLow):F2}\" y1=\"{Py(zMin):F2}\" x2=\"{Px(trendZHigh):F2}\" y2=\"{Py(zMax):F2}\" stroke=\"#7030A0\" stroke-width=\"2\"/></g>");

        // Data points
        foreach ((double x, double z) in points)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{Px(x):F2}\" cy=\"{Py(z):F2}\" r=\"2.6\" fill=\"#4472C4\"/>");
        }

        // Axes on top
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotTop:F2}\" x2=\"{plotLeft:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotBottom:F2}\" x2=\"{plotRight:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Individuals control chart: measurement values in their order with center line and
    /// dashed control limits UCL/LCL; values outside the control limits are marked red.</summary>
    public static string BuildControlChartSvg(IReadOnlyList<double> data, double centerLine, double ucl, double lcl, int width = 1200, int height = 230)
    {
        if (data.Count == 0)
        {
            return EmptyPlaceholder(width, height, "No measurement data available for the control chart.");
        }

        int count = data.Count;
        double min = data.Min();
        double max = data.Max();
        // The margin is 25 % of whichever is larger, the limit span or the data span. It falls
        // back to 0.01 only when both are zero or negative, so yMax always exceeds yMin.
        double pad = Math.Max(ucl - lcl, max - min) * 0.25;
        if (pad <= 0d) { pad = 0.01d; }
        double yMin = Math.Min(lcl, min) - pad;
        double yMax = Math.Max(ucl, max) + pad;

        double plotLeft = 60d;
        double plotRight = width - 20d;
        double plotTop = 15d;
        double plotBottom = height - 28d;       // for the sample interval labels
        double plotWidth = plotRight - plotLeft;
        double plotHeight = plotBottom - plotTop;

        // A single value sits in the middle. Otherwise the first value is at the left edge and the
        // last at the right edge.
        double Px(int index) => count == 1 ? plotLeft + plotWidth / 2d : plotLeft + plotWidth * index / (count - 1);
        double Py(double value) => plotTop + plotHeight - (value - yMin) / (yMax - yMin) * plotHeight;

        StringBuilder sb = new();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // Horizontal grid lines (5 sections)
        for (int i = 0; i <= 5; i++)
        {
            double value = yMin + (yMax - yMin) * i / 5d;
            double y = Py(value);
            string label = value.ToString("0.000");
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{y:F2}\" x2=\"{plotRight:F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotLeft - 6d:F2}\" y=\"{y + 3d:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{label}</text>");
        }
        // Sample interval labels (few labels, to avoid overlap)
        int labelStep = Math.Max(1, count / 20);
        for (int i = 0; i < count; i += labelStep)
        {
            double x = Px(i);
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x:F2}\" y=\"{plotBottom + 12d:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{i + 1}</text>");
        }

        // Control limits UCL/LCL (dashed)
        AppendHorizontalLine(sb, Py(ucl), plotLeft, plotRight, "#C55A11", 3.5, "10,5");
        AppendHorizontalLine(sb, Py(lcl), plotLeft, plotRight, "#C55A11", 3.5, "10,5");
        // Cover strips for the limit labels at the upper/lower left edge
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{plotLeft:F2}\" y=\"{Py(ucl) - 13d:F2}\" width=\"24\" height=\"11\" fill=\"white\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotLeft + 2d:F2}\" y=\"{Py(ucl) - 4d:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{"#C55A11"}\">UCL</text>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{plotLeft:F2}\" y=\"{Py(lcl) + 2d:F2}\" width=\"24\" height=\"11\" fill=\"white\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotLeft + 2d:F2}\" y=\"{Py(lcl) + 11d:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{"#C55A11"}\">LCL</text>");
        // Center line
        AppendHorizontalLine(sb, Py(centerLine), plotLeft, plotRight, "#548235", 1.5);

        // Data line
        sb.Append("<polyline fill=\"none\" stroke=\"#7030A0\" stroke-width=\"1.5\" points=\"");
        // The connecting line comes before the markers so the markers cover it.
        for (int i = 0; i < count; i++)
        {
            sb.Append(CultureInfo.InvariantCulture, $"{Px(i):F2},{Py(data[i]):F2} ");
        }
        sb.Append("\"/>");
        // Data points, values outside the control limits marked red
        for (int i = 0; i < count; i++)
        {
            // Comparison is strict: a value exactly on a limit keeps the normal colour.
            bool outside = data[i] > ucl || data[i] < lcl;
            string color = outside ? "#C00000" : "#7030A0";
            double radius = outside ? 3.2 : 2.0;
            sb.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{Px(i):F2}\" cy=\"{Py(data[i]):F2}\" r=\"{radius:F2}\" fill=\"{color}\"/>");
        }

        // Axes on top
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotTop:F2}\" x2=\"{plotLeft:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotBottom:F2}\" x2=\"{plotRight:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Cpk comparison bar chart: one bar per cavity, requirement line as a blue dashed
    /// horizontal line.</summary>
    public static string BuildCpkComparisonBarChartSvg(IReadOnlyList<(string Label, double Value)> data, double requiredIndex, int width = 900, int height = 220)
    {
        if (data.Count == 0)
        {
            return EmptyPlaceholder(width, height, "No cavities available for the comparison.");
        }

        // The requirement enters the maximum so its line always stays inside the plot. 15 %
        // headroom leaves room for the value labels above the bars.
        double max = Math.Max(data.Max(d => d.Value), requiredIndex);
        double yMax = max * 1.15;
        // If every value and the requirement are zero or negative, a scale of 1 avoids dividing by
        // zero in Py.
        if (yMax <= 0d) { yMax = 1d; }

        double plotLeft = 45d;
        double plotRight = width - 15d;
        double plotTop = 15d;
        double plotBottom = height - 30d;       // for the cavity labels
        double plotWidth = plotRight - plotLeft;
        double plotHeight = plotBottom - plotTop;

        double Py(double value) => plotTop + plotHeight - value / yMax * plotHeight;

        int count = data.Count;
        double slotWidth = plotWidth / count;
        // Example at width 900: the plot is 840 wide. 3 cavities give slots of 280 and bars capped
        // at 60. 20 cavities give slots of 42 and bars of 23.1.
        double barWidth = Math.Min(slotWidth * 0.55, 60d);

        StringBuilder sb = new();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // Horizontal grid lines (4 sections)
        for (int i = 0; i <= 4; i++)
        {
            double value = yMax * i / 4d;
            double y = Py(value);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{y:F2}\" x2=\"{plotRight:F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotLeft - 6d:F2}\" y=\"{y + 3d:F2}\" font-size=\"9\" text-anchor=\"end\" fill=\"#333333\">{value:F2}</text>");
        }

        // Bars + cavity labels
        for (int i = 0; i < count; i++)
        {
            (string label, double value) datum = data[i];
            string label = datum.label;
            double value = datum.value;
            double centerX = plotLeft + slotWidth * (i + 0.5);
            double barLeft = centerX - barWidth / 2d;
            // Negative values get a zero-height bar at the baseline, while the text above still
            // shows the actual value.
            double top = Py(Math.Max(value, 0d));
            double bottom = Py(0d);
            // A value equal to the requirement counts as met.
            string color = value >= requiredIndex ? "#548235" : "#C00000";
            sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{barLeft:F2}\" y=\"{top:F2}\" width=\"{barWidth:F2}\" height=\"{bottom - top:F2}\" fill=\"{color}\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{centerX:F2}\" y=\"{top - 4d:F2}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"{color}\">{value.ToString("0.00", CultureInfo.InvariantCulture)}</text>");
            // Labels are free text placed inside XML, so they are escaped.
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{centerX:F2}\" y=\"{plotBottom + 14d:F2}\" font-size=\"9\" text-anchor=\"middle\" fill=\"#333333\">{System.Security.SecurityElement.Escape(label)}</text>");
        }

        // Requirement line, blue dashed
        double requiredY = Py(requiredIndex);
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{requiredY:F2}\" x2=\"{plotRight:F2}\" y2=\"{requiredY:F2}\" stroke=\"#2E75B6\" stroke-width=\"2\" stroke-dasharray=\"6,4\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{plotRight:F2}\" y=\"{requiredY - 4d:F2}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"end\" fill=\"#2E75B6\">Requirement {requiredIndex.ToString("0.00", CultureInfo.InvariantCulture)}</text>");

        // Axes on top
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotTop:F2}\" x2=\"{plotLeft:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{plotLeft:F2}\" y1=\"{plotBottom:F2}\" x2=\"{plotRight:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    private static void AppendVerticalLine(StringBuilder sb, double x, double left, double right, double top, double bottom, string color, string label)
    {
        // Lines outside the plot area, allowing half a pixel of tolerance, are dropped entirely,
        // label included.
        if (x < left - 0.5 || x > right + 0.5) { return; }
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{x:F2}\" y1=\"{top:F2}\" x2=\"{x:F2}\" y2=\"{bottom:F2}\" stroke=\"{color}\" stroke-width=\"2\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x:F2}\" y=\"{top - 6d:F2}\" font-size=\"8\" text-anchor=\"middle\" fill=\"{color}\">{label}</text>");
    }

    private static void AppendHorizontalLine(StringBuilder sb, double y, double left, double right, string color, double strokeWidth, string? dashArray = null)
    {
        string dashAttr = dashArray is null ? "" : " stroke-dasharray=\"" + dashArray + "\"";
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{left:F2}\" y1=\"{y:F2}\" x2=\"{right:F2}\" y2=\"{y:F2}\" stroke=\"{color}\" stroke-width=\"{strokeWidth:F2}\"{dashAttr}/>");
    }

    private static string EmptyPlaceholder(int width, int height, string message)
    {
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">"
            + $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>"
            + $"<text x=\"{width / 2}\" y=\"{height / 2}\" font-size=\"11\" text-anchor=\"middle\" fill=\"#666666\">{System.Security.SecurityElement.Escape(message)}</text>"
            + "</svg>";
    }
}
