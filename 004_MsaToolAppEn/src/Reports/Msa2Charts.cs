using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MsaTool.Core.GageRR;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Inline SVG charts for the English MSA PDF report.
/// </summary>
public static class Msa2Charts
{
    // Control chart constants table (A2 and D4 by subgroup size n=2..7).
    private static readonly Dictionary<int, (double A2, double D4)> ControlChartConstants = new()
    {
        [2] = (1.88, 3.267),
        [3] = (1.023, 2.574),
        [4] = (0.729, 2.282),
        [5] = (0.577, 2.114),
        [6] = (0.483, 2.004),
        [7] = (0.419, 1.924)
    };

    private static (double A2, double D4) GetConstants(int r)
    {
        // Out-of-table counts take the nearest entry, so the lookup below never throws: 1 trial
        // uses the n=2 constants and 10 trials use the n=7 ones.
        var n = Math.Clamp(r, 2, 7);
        return ControlChartConstants[n];
    }

    /// <summary>
    /// Range chart (range across trials by part, one line per operator). UCL(R) = D4·R-bar; LCL = 0 (n=2..6): only the UCL is plotted.
    /// </summary>
    public static string BuildRangeChartSvg(IReadOnlyList<GageRRMeasurement> measurements, int partCount,
        int operatorCount, int repetitionCount, int width = 1200, int height = 260)
    {
        // Control-chart constant D4 for the range chart, n=2..7
        var (_, d4) = GetConstants(repetitionCount);

        // Cell ranges also feed R-bar, so every part-by-operator cell needs at least one trial or
        // ComputeCellStatistic throws.
        var rangeMatrix = ComputeCellStatistic(measurements, partCount, operatorCount, repetitionCount, useMean: false);
        // R-bar = global mean of range matrix; UCL(R)=D4·R-bar; LCL(R)=D3·R-bar, D3=0 for n=2..6.
        var meanRangeValue = rangeMatrix.Cast<double>().Average();
        var ucl = meanRangeValue * d4;
        var yMin = 0.0;
        // Scale to the larger of max(R) and UCL(R) with 20% headroom so the UCL line always renders; at least 0.01.
        var yMax = Math.Max(rangeMatrix.Cast<double>().DefaultIfEmpty(0).Max(), ucl) * 1.2;
        // When all ranges are zero, yMax is 0; a positive floor keeps yMax - yMin nonzero for the
        // y mapping.
        if (yMax <= 0) { yMax = 0.01; }

        return BuildOperatorLineChart(rangeMatrix, partCount, operatorCount, yMin, yMax,
            upperLine: ucl, lowerLine: null, upperLineLabel: "UCL (Range)", lowerLineLabel: null,
            width: width, height: height);
    }

    /// <summary>
    /// X-bar chart (mean per part-by-operator cell, one line per operator, with center and control lines).
    /// </summary>
    public static string BuildXBarChartSvg(IReadOnlyList<GageRRMeasurement> measurements, int partCount,
        int operatorCount, int repetitionCount, int width = 1200, int height = 260)
    {
        var meanMatrix = ComputeCellStatistic(measurements, partCount, operatorCount, repetitionCount, useMean: true);
        var rangeMatrix = ComputeCellStatistic(measurements, partCount, operatorCount, repetitionCount, useMean: false);

        // Grand mean over all raw values; it equals the mean of the cell means only when every
        // cell holds the same number of trials.
        var meanValues = measurements.Average(m => m.Value);
        var meanRange = rangeMatrix.Cast<double>().Average();

        var (a2, _) = GetConstants(repetitionCount);
        // Example: grand mean 10.0, R-bar 0.2 and 3 trials (A2 = 1.023) give UCL 10.2046 and LCL
        // 9.7954.
        var ucl = meanValues + (a2 * meanRange);
        var lcl = meanValues - (a2 * meanRange);

        // The range covers both limits, every cell mean and the center line, so none of them falls
        // outside the plot.
        double minBase = Math.Min(Math.Min(lcl, meanMatrix.Cast<double>().Min()), meanValues);
        double maxBase = Math.Max(Math.Max(ucl, meanMatrix.Cast<double>().Max()), meanValues);
        // The floor keeps the range nonzero when all values coincide, which would otherwise divide
        // by zero in the y mapping.
        double span = Math.Max(maxBase - minBase, 0.001);
        // 20% of the span is added on each side; a span of 0.42 adds 0.084 above and below.
        double pad = span * 0.2;

        var yMin = minBase - pad;
        var yMax = maxBase + pad;

        return BuildOperatorLineChart(meanMatrix, partCount, operatorCount, yMin, yMax,
            upperLine: ucl, lowerLine: lcl, upperLineLabel: "UCL", lowerLineLabel: "LCL",
            width: width, height: height, centerLine: meanValues);
    }

    /// <summary>
    /// Variance-component bar chart: one vertical bar each for EV, AV, GRR and PV as % study variation.
    /// </summary>
    public static string BuildVarianceComponentsBarChartSvg(GageRRResult result, int width = 700, int height = 260)
    {
        var components = new[]
        {
            ("EV", result.PercentStudyVarEquipment),
            ("AV", result.PercentStudyVarAppraiser),
            ("GRR", result.PercentStudyVarGrr),
            ("PV", result.PercentStudyVarPart)
        };
        // The vertical scale: the tallest bar plus 20% headroom, at least 0.1 so an all-zero
        // result still divides safely.
        var yMax = Math.Max(components.Max(c => c.Item2) * 1.2, 0.1);

        // Axis label zones.
        const double leftLabelWidth = 55.0;
        const double rightLabelWidth = 20.0;

        var plotWidth = width - leftLabelWidth - rightLabelWidth;
        // The 15 top and 30 bottom literals recur in the bar, grid and axis coordinates below and
        // must stay in step with this line.
        var plotHeight = height - 15.0 - 30.0; // Top padding and bottom label zone.
        var sb = new StringBuilder();

        // Invariant culture keeps "." as the decimal separator in SVG coordinates whatever the UI
        // culture.
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture,
            $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        for (int i = 0; i <= 5; i++)
        {
            var yVal = yMax * i / 5.0;
            var py = 15.0 + plotHeight - (yVal / yMax) * plotHeight;
            sb.Append(CultureInfo.InvariantCulture,
                $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{py:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{py:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            // The "0%" format multiplies by 100, so components are fractions: 0.25 prints as 25%.
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{leftLabelWidth - 6.0:F2}\" y=\"{py + 3.0:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{yVal:0%}</text>");
        }

        // Each component gets an equal slot with its bar centered in the middle half; at width 700
        // the slot is 156.25, the bar 78.13 and the inset 39.06.
        double barSlot = plotWidth / components.Length;
        double barWidth = barSlot * 0.5;
        var colors = new[] { "#4472C4", "#ED7D31", "#C00000", "#548235" };

        for (int i = 0; i < components.Length; i++)
        {
            var (label, value) = components[i];
            var barHeight = (value / yMax) * plotHeight;
            var px = leftLabelWidth + (barSlot * i) + ((barSlot - barWidth) / 2);
            var py = 15.0 + plotHeight - barHeight;

            var color = colors[i % colors.Length];
            sb.Append(CultureInfo.InvariantCulture,
                $"<rect x=\"{px:F2}\" y=\"{py:F2}\" width=\"{barWidth:F2}\" height=\"{barHeight:F2}\" fill=\"{color}\"/>");

            // Bar value above the bar, component label below the axis.
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{px + barWidth / 2:F2}\" y=\"{py - 4.0:F2}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{value:0.0%}</text>");
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{px + barWidth / 2:F2}\" y=\"{height - 30.0 + 14.0:F2}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{label}</text>");
        }

        sb.Append(CultureInfo.InvariantCulture,
            $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{15.0:F2}\" x2=\"{leftLabelWidth:F2}\" y2=\"{height - 30.0:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture,
            $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{height - 30.0:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{height - 30.0:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Groups raw values into a part-by-operator grid and reduces each cell to its mean or its
    /// max-minus-min range. Part and operator numbers are 1-based and must lie within the counts,
    /// or the indexing throws.
    /// </summary>
    private static double[,] ComputeCellStatistic(IReadOnlyList<GageRRMeasurement> measurements, int partCount, int operatorCount, int repetitionCount, bool useMean)
    {
        var cellGroups = new List<double>[partCount, operatorCount];
        for (int i = 0; i < partCount; i++)
            for (int j = 0; j < operatorCount; j++)
                cellGroups[i, j] = new List<double>(repetitionCount);

        foreach (var m in measurements)
            cellGroups[m.PartNumber - 1, m.OperatorNumber - 1].Add(m.Value);

        var result = new double[partCount, operatorCount];

        for (int i = 0; i < partCount; i++)
        {
            for (int j = 0; j < operatorCount; j++)
            {
                var cell = cellGroups[i, j];
                // An empty cell throws here; a cell with one trial has range 0.
                result[i, j] = useMean ? cell.Average() : cell.Max() - cell.Min();
            }
        }

        return result;
    }

    /// <summary>
    /// Line chart renderer supporting optional control lines; part labels are thinned out for large part counts (e.g. 60).
    /// The x-axis plots parts in arithmetic order (1..PartCount). <paramref name="centerLine"/> draws a solid center line (the X-chart's Xbar.bar).
    /// </summary>
    private static string BuildOperatorLineChart(double[,] valuesByPartOperator, int partCount,
        int operatorCount, double yMin, double yMax, double? upperLine, double? lowerLine,
        string? upperLineLabel, string? lowerLineLabel, int width, int height,
        double? centerLine = null)
    {
        const double leftLabelWidth = 60.0;
        const double rightLabelWidth = 20.0;
        const double plotPad = 15.0;
        const double bottomLabelHeight = 28.0;
        var plotWidth = width - leftLabelWidth - rightLabelWidth;
        var plotHeight = height - plotPad - bottomLabelHeight;

        // A single part is centered to avoid dividing by partCount - 1 = 0; with 5 parts and a
        // plot width of 1120, parts sit at x = 60 + 280·i.
        double Px(int partIndex) => partCount == 1
            ? leftLabelWidth + plotWidth / 2.0
            : leftLabelWidth + (plotWidth * partIndex / (partCount - 1));
        // SVG y grows downward, so yMin maps to the bottom of the plot and yMax to the top;
        // callers must pass yMax > yMin.
        double Py(double y) => plotPad + plotHeight - ((y - yMin) / (yMax - yMin) * plotHeight);

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture,
            $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // y grid and axis labels.
        for (int i = 0; i <= 5; i++)
        {
            var yVal = yMin + ((yMax - yMin) * i / 5.0);
            var py = Py(yVal);
            sb.Append(CultureInfo.InvariantCulture,
                $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{py:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{py:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{leftLabelWidth - 6.0:F2}\" y=\"{py + 3.0:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{yVal:0.000}</text>");
        }

        // When there are many parts, show only a sparse subset of labels (every n-th) so they don't cram together on one row.
        var partLabelStep = Math.Max(1, partCount / 20);
        // Example: 60 parts give a step of 3 and labels 1, 4, ..., 58; below 40 parts every part
        // is labeled.
        for (int i = 0; i < partCount; i += partLabelStep)
        {
            var px = Px(i);
            // Labels are 1-based part numbers.
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{px:F2}\" y=\"{height - bottomLabelHeight + 12.0:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{i + 1}</text>");
        }

        // Center line (the X-chart's Xbar.bar), drawn before the control lines so they sit on top of it.
        if (centerLine.HasValue)
        {
            var cPy = Py(centerLine.Value);
            sb.Append(CultureInfo.InvariantCulture,
                $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{cPy:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{cPy:F2}\" stroke=\"#7F7F7F\" stroke-width=\"1.5\"/>");
        }

        // Control lines (C00000, 2px, dashed).
        if (upperLine is not null)
        {
            double py = Py(upperLine.Value);
            sb.Append(CultureInfo.InvariantCulture,
                $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{py:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{py:F2}\" stroke=\"#C00000\" stroke-width=\"2\" stroke-dasharray=\"8,4\"/>");
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{leftLabelWidth + 2:F2}\" y=\"{py - 4:F2}\" font-size=\"8\" font-weight=\"bold\" fill=\"#C00000\">{upperLineLabel}</text>");
        }
        if (lowerLine is not null)
        {
            var py = Py(lowerLine.Value);
            sb.Append(CultureInfo.InvariantCulture,
                $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{py:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{py:F2}\" stroke=\"#C00000\" stroke-width=\"2\" stroke-dasharray=\"8,4\"/>");
            // The lower label sits below its line and the upper one above, so they stay apart when
            // the limits are close.
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{leftLabelWidth + 2.0:F2}\" y=\"{py + 11.0:F2}\" font-size=\"8\" font-weight=\"bold\" fill=\"#C00000\">{lowerLineLabel}</text>");
        }

        // Data: each operator draws one polyline (leftmost -> rightmost part in arithmetic order) with point markers, plus a label at the end.
        var colors = new[] { "#4472C4", "#ED7D31", "#548235" };
        // Later SVG elements paint over earlier ones, so the data lines are drawn over the grid
        // and control lines.
        for (int j = 0; j < operatorCount; j++)
        {
            // There are three colors only; a fourth operator reuses the first.
            var color = colors[j % colors.Length];
            sb.Append(CultureInfo.InvariantCulture, $"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"1.5\" points=\"");
            for (int i = 0; i < partCount; i++)
            {
                sb.Append(CultureInfo.InvariantCulture, $"{Px(i):F2},{Py(valuesByPartOperator[i, j]):F2} ");
            }
            sb.Append("\"/>");

            for (int i = 0; i < partCount; i++)
            {
                sb.Append(CultureInfo.InvariantCulture,
                    $"<circle cx=\"{Px(i):F2}\" cy=\"{Py(valuesByPartOperator[i, j]):F2}\" r=\"2\" fill=\"{color}\"/>");
            }

            // The end label follows the last part's value, so partCount must be at least 1.
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{width - rightLabelWidth + 2.0:F2}\" y=\"{Py(valuesByPartOperator[partCount - 1, j]) + 3.0:F2}\" font-size=\"8\" font-weight=\"bold\" fill=\"{color}\">A{j + 1}</text>");
        }

        // The axes are drawn last so they sit on top of the grid and data.
        sb.Append(CultureInfo.InvariantCulture,
            $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{plotPad:F2}\" x2=\"{leftLabelWidth:F2}\" y2=\"{height - bottomLabelHeight:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture,
            $"<line x1=\"{leftLabelWidth:F2}\" y1=\"{height - bottomLabelHeight:F2}\" x2=\"{width - rightLabelWidth:F2}\" y2=\"{height - bottomLabelHeight:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }
}
