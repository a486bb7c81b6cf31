/*
 * Renders a series of measurements as a standalone SVG trend chart with spec limits and a
 * reference line, and returns the markup as a string. BuildStabilityChartSvg first fixes a padded
 * value range. It then defines local mappers from point index and value to pixel positions. With
 * those it appends the grid, index labels, limit lines, data line, dots and axes in that order, so
 * later elements paint over earlier ones. Coordinates are written with invariant culture so
 * decimals always use dots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MsaTool.App.En.Reports
{
    /// <summary>
    /// SVG-based charts for the MSA-1 stability report. Returns
    /// pure SVG text that can be inlined directly into the generated HTML.
    /// </summary>
    public static class Msa1Charts
    {
        public static string BuildStabilityChartSvg(
            IReadOnlyList<double> data,
            double referenceValue,
            double lsl,
            double usl,
            int width = 1200,
            int height = 260)
        {
            // Returning early also keeps data.Min() and data.Max() from throwing on an empty
            // sequence.
            if (data.Count == 0)
            {
                return EmptyPlaceholder(width, height, "No measurement data available for the stability trend.");
            }

            int n = data.Count;
            double dataMin = data.Min();
            double dataMax = data.Max();

            // The range spans the limits and the reference as well as the data, so all three lines
            // stay on the chart even when every point sits between them.
            var yMin = Math.Min(Math.Min(lsl, referenceValue), dataMin);
            var yMax = Math.Max(Math.Max(usl, referenceValue), dataMax);
            // The padding is 15% of the span. The 0.001 floor keeps the range non-zero when the
            // data and limits all coincide, which would otherwise divide by zero in Py. Example:
            // lsl 9.9, usl 10.1 and data inside give a span of 0.2 and a pad of 0.03, so the range
            // is 9.87 to 10.13.
            var yPad = Math.Max((yMax - yMin), 0.001) * 0.15;
            yMin -= yPad;
            yMax += yPad;

            // The left margin leaves room for value labels and the bottom margin for index labels.
            double plotLeft = 60;
            double plotRight = width - 20;
            double plotTop = 15;
            double plotBottom = height - 28;
            double plotWidth = plotRight - plotLeft;
            double plotHeight = plotBottom - plotTop;

            // A single point is centred because n - 1 would be zero. Example: width 1200 gives
            // plotWidth 1120, so with n = 5, index 2 maps to 60 + 560 = 620.
            double Px(int index) => n == 1
                ? plotLeft + plotWidth / 2.0
                : plotLeft + plotWidth * index / (n - 1);
            // SVG y grows downward, so yMin maps to plotBottom and yMax to plotTop.
            double Py(double y) => plotTop + plotHeight - (y - yMin) / (yMax - yMin) * plotHeight;

            var sb = new StringBuilder();
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">"));
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>"));

            // With i running from 0 to nGrid inclusive, this draws six lines, including both range
            // edges.
            const int nGrid = 5;
            for (int i = 0; i <= nGrid; i++)
            {
                var yVal = yMin + (yMax - yMin) * i / nGrid;
                var yPx = Py(yVal);
                var label = yVal.ToString("0.000");
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"<line x1=\"{plotLeft:F2}\" y1=\"{yPx:F2}\" x2=\"{plotRight:F2}\" y2=\"{yPx:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>"));
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"<text x=\"{plotLeft - 6:F2}\" y=\"{yPx + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{label}</text>"));
            }

            // Integer division caps the index labels at roughly 20. Example: n = 100 gives step 5
            // and labels 1, 6, 11 and so on, while any n below 40 labels every point. Labels are
            // 1-based.
            var step = Math.Max(1, n / 20);
            for (int i = 0; i < n; i++)
            {
                if (i % step != 0)
                {
                    continue;
                }
                var x = Px(i);
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"<text x=\"{x:F2}\" y=\"{plotBottom + 12:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{i + 1}</text>"));
            }

            AppendHorizontalLine(sb, Py(usl), plotLeft, plotRight, color: "#C00000", strokeWidth: 2.5, dashArray: "10,5");
            // The white box sits under the label so the dashed line does not run through the text.
            // USL is labelled above its line and LSL below its own.
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<rect x=\"{plotLeft:F2}\" y=\"{Py(usl) - 13:F2}\" width=\"28\" height=\"11\" fill=\"white\"/>"));
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<text x=\"{plotLeft + 2:F2}\" y=\"{Py(usl) - 4:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{"#C00000"}\">USL</text>"));

            AppendHorizontalLine(sb, Py(lsl), plotLeft, plotRight, color: "#C00000", strokeWidth: 2.5, dashArray: "10,5");
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<rect x=\"{plotLeft:F2}\" y=\"{Py(lsl) + 2:F2}\" width=\"28\" height=\"11\" fill=\"white\"/>"));
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<text x=\"{plotLeft + 2:F2}\" y=\"{Py(lsl) + 11:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{"#C00000"}\">LSL</text>"));

            AppendHorizontalLine(sb, Py(referenceValue), plotLeft, plotRight, color: "#548235", strokeWidth: 1.5);
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<text x=\"{plotRight:F2}\" y=\"{Py(referenceValue) - 4:F2}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"end\" fill=\"{"#548235"}\">Reference</text>"));

            // The polyline is drawn before the dots so the markers sit on top of it.
            sb.Append("<polyline fill=\"none\" stroke=\"#7030A0\" stroke-width=\"1.5\" points=\"");
            for (int i = 0; i < n; i++)
            {
                sb.Append(string.Create(CultureInfo.InvariantCulture, $"{Px(i):F2},{Py(data[i]):F2} "));
            }
            sb.Append("\"/>");

            for (int i = 0; i < n; i++)
            {
                // Only values strictly beyond a limit count as out of spec; a value equal to a
                // limit keeps the normal colour and size.
                var outOfSpec = data[i] > usl || data[i] < lsl;
                var dotColor = outOfSpec ? "#C00000" : "#7030A0";
                var radius = outOfSpec ? 3.2 : 2.0;
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"<circle cx=\"{Px(i):F2}\" cy=\"{Py(data[i]):F2}\" r=\"{radius:F2}\" fill=\"{dotColor}\"/>"));
            }

            // The axes are drawn last so they overlay any data line that touches the plot edges.
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<line x1=\"{plotLeft:F2}\" y1=\"{plotTop:F2}\" x2=\"{plotLeft:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>"));
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<line x1=\"{plotLeft:F2}\" y1=\"{plotBottom:F2}\" x2=\"{plotRight:F2}\" y2=\"{plotBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>"));

            sb.Append("</svg>");
            return sb.ToString();
        }

        private static void AppendHorizontalLine(StringBuilder sb, double y, double left, double right, string color, double strokeWidth, string? dashArray = null)
        {
            // A null dashArray omits the attribute, which gives a solid line.
            var dash = dashArray == null ? "" : $" stroke-dasharray=\"{dashArray}\"";
            sb.Append(string.Create(CultureInfo.InvariantCulture,
                $"<line x1=\"{left:F2}\" y1=\"{y:F2}\" x2=\"{right:F2}\" y2=\"{y:F2}\" stroke=\"{color}\" stroke-width=\"{strokeWidth:F2}\"{dash}/>"));
        }

        private static string EmptyPlaceholder(int width, int height, string message)
        {
            // The message is escaped as XML text. The centre uses integer division of the size.
            return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">" +
                   $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>" +
                   $"<text x=\"{width / 2}\" y=\"{height / 2}\" font-size=\"11\" text-anchor=\"middle\" fill=\"#666666\">" +
                   System.Security.SecurityElement.Escape(message) + "</text>" +
                   "</svg>";
        }
    }
}
