using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MsaTool.Core.GageRR;

namespace MsaTool.App.Reports;

/// <summary>
/// Stateless builders that return complete SVG documents as strings. Each chart hard-codes its own
/// plot margins, so every coordinate constant inside one chart has to stay in step with that
/// chart's margins.
/// </summary>
public static class Msa2Charts
{
    // AIAG control chart constants indexed by n (subgroup size = repetition count)
    // A2 is used for the X-bar limits: Xdbar ± A2 * Rbar; D4 for the range limit: UCL_R = D4 * Rbar
    private static readonly Dictionary<int, (double A2, double D4)> ControlChartConstants = new()
    {
        { 2, (1.880, 3.267) },
        { 3, (1.023, 2.574) },
        { 4, (0.729, 2.282) },
        { 5, (0.577, 2.114) },
        { 6, (0.483, 2.004) },
        { 7, (0.419, 1.924) }
    };

    private static (double A2, double D4) GetConstants(int r)
    {
        // The constants table only has keys 2 to 7, so the repetition count is clamped to that
        // range first; without the clamp the lookup throws KeyNotFoundException. For example, 1
        // repetition uses the n=2 constants and 10 repetitions use the n=7 constants.
        var n = Math.Clamp(r, 2, 7);
        return ControlChartConstants[n];
    }

    /// <summary>
    /// Builds a Range (R) chart SVG.
    /// X-axis = part number (1..partCount), one line per operator series.
    /// Y-axis = range per (part, operator) cell.
    /// UCL_R = D4 * Rbar is drawn as the only limit line.
    /// </summary>
    public static string BuildRangeChartSvg(
        IReadOnlyList<GageRRMeasurement> measurements,
        int partCount,
        int operatorCount,
        int repetitionCount,
        int width = 1200,
        int height = 260)
    {
        var constants = GetConstants(repetitionCount);
        var ranges = ComputeCellStatistic(measurements, partCount, operatorCount, repetitionCount, useMean: false);
        var rbar = ranges.Cast<double>().Average();
        var ucl = rbar * constants.D4; // UCL = D4 * Rbar (D4 > 1)
        // The 20% headroom keeps the UCL and the highest point off the top edge. For example, max
        // range 0.05 and UCL 0.0817 give yMax = 0.098.
        var yMax = Math.Max(ranges.Cast<double>().DefaultIfEmpty(0).Max(), ucl) * 1.2; // Always include UCL
        // When every range is 0, yMax is also 0, and Py would divide by zero (yMax - yMin).
        if (yMax <= 0)
        {
            yMax = 0.01; // fallback when rbar=0
        }

        return BuildOperatorLineChart(
            ranges,
            partCount,
            operatorCount,
            yMin: 0,
            yMax: yMax,
            upperLine: ucl,
            lowerLine: null,
            upperLineLabel: "OEG (Spannweite)",
            lowerLineLabel: null,
            width: width,
            height: height);
    }

    /// <summary>
    /// Builds an X-Bar chart SVG.
    /// Values = mean per (part, operator). Lines = UCL and LCL around Xdbar.
    /// Limits use the AIAG A2 constant based on subgroup size n (repetitions).
    /// </summary>
    public static string BuildXBarChartSvg(
        IReadOnlyList<GageRRMeasurement> measurements,
        int partCount,
        int operatorCount,
        int repetitionCount,
        int width = 1200,
        int height = 260)
    {
        var means = ComputeCellStatistic(measurements, partCount, operatorCount, repetitionCount, useMean: true);
        var ranges = ComputeCellStatistic(measurements, partCount, operatorCount, repetitionCount, useMean: false);

        // This is the mean of all raw values, not of the cell means. The two are equal only when
        // every cell has the same count.
        var xdbar = measurements.Average(m => m.Value);
        var rbar = ranges.Cast<double>().Average();

        var constants = GetConstants(repetitionCount);
        // For example, Xdbar 10.0, Rbar 0.05 and n=3 (A2 1.023) give UCL 10.0512 and LCL 9.9489.
        var ucl = xdbar + constants.A2 * rbar;
        var lcl = xdbar - constants.A2 * rbar;

        // limits may lie outside the data range; don't clamp, extend range instead.
        var dataMin = means.Cast<double>().Min();
        var dataMax = means.Cast<double>().Max();
        var min = Math.Min(Math.Min(lcl, dataMin), xdbar);
        var max = Math.Max(Math.Max(ucl, dataMax), xdbar);
        // The span is floored at 0.001 so that identical values cannot make yMax equal yMin. For
        // example, min 9.95 and max 10.05 give pad 0.02, so the scale runs from 9.93 to 10.07.
        var pad = (Math.Max(max - min, 0.001)) * 0.2;
        min -= pad;
        max += pad;

        return BuildOperatorLineChart(
            means,
            partCount,
            operatorCount,
            yMin: min,
            yMax: max,
            upperLine: ucl,
            lowerLine: lcl,
            upperLineLabel: "OEG",
            lowerLineLabel: "UEG",
            width: width,
            height: height,
            centerLine: xdbar);
    }

    /// <summary>
    /// Builds the components-of-variation bar chart SVG.
    /// One bar per component (EV, AV, GRR, PV) showing its percent of study variation,
    /// with the value above the bar and the component name below it.
    /// </summary>
    public static string BuildVarianceComponentsBarChartSvg(GageRRResult result, int width = 700, int height = 260)
    {
        // Bar order from left to right
        var componentRows = new (string Label, double Pct)[]
        {
            ("EV", result.PercentStudyVarEquipment),
            ("AV", result.PercentStudyVarAppraiser),
            ("GRR", result.PercentStudyVarGrr),
            ("PV", result.PercentStudyVarPart)
        };

        // Percentages are fractions (0.85 means 85%), because the "%" format multiplies by 100.
        // The 0.10 floor keeps the scale non-zero when every component is 0.
        var maxPctForScale = Math.Max(componentRows.Max(r => r.Pct) * 1.2, 0.10);

        double plotWidth = width - 55 - 20;
        double plotHeight = height - 15 - 30;

        var sb = new StringBuilder();
        // The invariant culture keeps the decimal point; a comma decimal separator would break the
        // SVG numbers.
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");
        // Y-axis grid lines (6 lines: 0%..100% of the scale maximum)
        for (int i = 0; i <= 5; i++)
        {
            var yValue = maxPctForScale * i / 5.0;
            var y = 15 + plotHeight - (yValue / maxPctForScale * plotHeight);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{55:F2}\" y1=\"{y:F2}\" x2=\"{width - 20:F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{49:F2}\" y=\"{y + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{yValue:0%}</text>");
        }

        // Bars with value above and component name below
        var barSlot = plotWidth / componentRows.Length;
        var barWidth = barSlot * 0.5;
        var colors = new[] { "#4472C4", "#ED7D31", "#C00000", "#548235" };
        for (var index = 0; index < componentRows.Length; index++)
        {
            var row = componentRows[index];
            var barHeight = row.Pct / maxPctForScale * plotHeight;
            // Each bar takes half of its slot and is centred in it. For example, width 700 gives a
            // 156.25 slot, a 78.125 bar and a first x of 94.06.
            var x = 55 + (barSlot * index) + ((barSlot - barWidth) / 2);
            var y = 15 + plotHeight - barHeight;
            sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x:F2}\" y=\"{y:F2}\" width=\"{barWidth:F2}\" height=\"{barHeight:F2}\" fill=\"{colors[index % colors.Length]}\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x + barWidth / 2:F2}\" y=\"{y - 4:F2}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{row.Pct:0.0%}</text>");
            // Component name below the bar
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x + barWidth / 2:F2}\" y=\"{height - 30 + 14:F2}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{row.Label}</text>");
        }

        // Axes
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{55:F2}\" y1=\"{15:F2}\" x2=\"{55:F2}\" y2=\"{height - 30:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{55:F2}\" y1=\"{height - 30:F2}\" x2=\"{width - 20:F2}\" y2=\"{height - 30:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Computes per-(part, operator) cell statistic across repetitions.
    /// useMean=true => mean; useMean=false => (max - min) = range.
    /// </summary>
    private static double[,] ComputeCellStatistic(
        IReadOnlyList<GageRRMeasurement> measurements,
        int partCount,
        int operatorCount,
        int repetitionCount,
        bool useMean)
    {
        var lists = new List<double>[partCount, operatorCount];
        for (var p = 0; p < partCount; p++)
        for (var o = 0; o < operatorCount; o++)
            lists[p, o] = new List<double>(repetitionCount);

        // Part and operator numbers are 1-based. A number outside 1..count throws
        // IndexOutOfRangeException. The repetition count only sets the list capacity; a cell
        // accepts any number of values.
        foreach (var m in measurements)
            lists[m.PartNumber - 1, m.OperatorNumber - 1].Add(m.Value);

        var result = new double[partCount, operatorCount];
        for (var p = 0; p < partCount; p++)
        for (var o = 0; o < operatorCount; o++)
        {
            var vals = lists[p, o];
            // Every cell must hold at least one measurement, because Average, Max and Min throw
            // InvalidOperationException on an empty list. A cell with a single value has a range
            // of 0.
            result[p, o] = useMean
                ? vals.Average()
                : vals.Max() - vals.Min();
        }

        return result;
    }

    /// <summary>
    /// Shared body: a polyline chart with one series per operator, the parts
    /// on the X-axis and an arbitrary Y scale with optional horizontal guide lines.
    /// </summary>
    private static string BuildOperatorLineChart(
        double[,] valuesByPartOperator,
        int partCount,
        int operatorCount,
        double yMin,
        double yMax,
        double? upperLine,
        double? lowerLine,
        string? upperLineLabel,
        string? lowerLineLabel,
        int width,
        int height,
        double? centerLine = null)
    {
        double plotWidth = width - 60 - 20;       // left padding for y-axis label
        double plotHeight = height - 15 - 28;      // bottom padding for x-axis labels

        // A single part is centred, which avoids dividing by partCount - 1 = 0.
        double Px(int partIndex) => partCount != 1
            ? 60 + plotWidth * partIndex / (partCount - 1)
            : 60 + plotWidth / 2;
        // SVG y grows downward, so yMin maps to the bottom edge (15 + plotHeight) and yMax to the
        // top (15). This requires yMax != yMin.
        double Py(double v) => 15 + plotHeight - ((v - yMin) / (yMax - yMin)) * plotHeight;

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // Horizontal grid lines (6 lines: 0%, 20%, 40%, 60%, 80%, 100%)
        for (int i = 0; i <= 5; i++)
        {
            var yValue = yMin + (yMax - yMin) * i / 5.0;
            var y = Py(yValue);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{60:F2}\" y1=\"{y:F2}\" x2=\"{width - 20:F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{54:F2}\" y=\"{y + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{yValue:0.000}</text>");
        }

        // X-axis labels (part numbers 1..partCount, thinned to about 20 labels)
        var stepForLabels = Math.Max(1, partCount / 20);
        for (int p = 0; p < partCount; p += stepForLabels)
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{Px(p):F2}\" y=\"{height - 28 + 12:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{p + 1}</text>");

        // Centerline (grey)
        if (centerLine.HasValue)
        {
            var y = Py(centerLine.Value);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{60:F2}\" y1=\"{y:F2}\" x2=\"{width - 20:F2}\" y2=\"{y:F2}\" stroke=\"#7F7F7F\" stroke-width=\"1.5\"/>");
        }

        // Control lines (red dotted)
        if (upperLine.HasValue)
        {
            var y = Py(upperLine.Value);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{60:F2}\" y1=\"{y:F2}\" x2=\"{width - 20:F2}\" y2=\"{y:F2}\" stroke=\"#C00000\" stroke-width=\"2\" stroke-dasharray=\"8,4\"/>");
            // The upper label sits above its line and the lower label sits below its line.
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{62:F2}\" y=\"{y - 4:F2}\" font-size=\"8\" font-weight=\"bold\" fill=\"#C00000\">{upperLineLabel}</text>");
        }

        if (lowerLine.HasValue)
        {
            var y = Py(lowerLine.Value);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{60:F2}\" y1=\"{y:F2}\" x2=\"{width - 20:F2}\" y2=\"{y:F2}\" stroke=\"#C00000\" stroke-width=\"2\" stroke-dasharray=\"8,4\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{62:F2}\" y=\"{y + 11:F2}\" font-size=\"8\" font-weight=\"bold\" fill=\"#C00000\">{lowerLineLabel}</text>");
        }

        // Operator series lines + markers + labels (right side)
        string[] colors = { "#4472C4", "#ED7D31", "#548235" };
        for (int o = 0; o < operatorCount; o++)
        {
            // Colours cycle after three operators, so the fourth series reuses the first colour.
            var color = colors[o % colors.Length];
            sb.Append(CultureInfo.InvariantCulture, $"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"1.5\" points=\"");
            for (int p = 0; p < partCount; p++)
                sb.Append(CultureInfo.InvariantCulture, $"{Px(p):F2},{Py(valuesByPartOperator[p, o]):F2} ");
            sb.Append("\"/>");
            for (int p = 0; p < partCount; p++)
                sb.Append(CultureInfo.InvariantCulture, $"<circle cx=\"{Px(p):F2}\" cy=\"{Py(valuesByPartOperator[p, o]):F2}\" r=\"2\" fill=\"{color}\"/>");
            // The series label is placed in the right margin at the height of the last part's
            // value.
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{width - 20 + 2:F2}\" y=\"{Py(valuesByPartOperator[partCount - 1, o]) + 3:F2}\" font-size=\"8\" font-weight=\"bold\" fill=\"{color}\">P{o + 1}</text>");
        }

        // Axes
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{60:F2}\" y1=\"{15:F2}\" x2=\"{60:F2}\" y2=\"{height - 28:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{60:F2}\" y1=\"{height - 28:F2}\" x2=\"{width - 20:F2}\" y2=\"{height - 28:F2}\" stroke=\"black\" stroke-width=\"1\"/>");

        sb.Append("</svg>");
        return sb.ToString();
    }
}
