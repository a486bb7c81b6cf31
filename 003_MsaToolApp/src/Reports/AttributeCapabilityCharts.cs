/*
 * Renders an attribute control chart as a self-contained SVG string. BuildAttributeControlChartSvg
 * scales every point's value and control limits into a fixed plot area. It then appends gridlines,
 * labels, limit lines, the value series and the axes in that order, because SVG paints later
 * elements over earlier ones. The private helpers each append one fragment to the shared
 * StringBuilder, using the caller's coordinate mapping. An empty point list short-circuits to a
 * placeholder SVG with a message. Coordinates are written with invariant culture and two decimals,
 * so the markup reads the same under any locale.
 */
using System.Text;
using System.Security;
using MsaTool.Core.AttributeCapability;

namespace MsaTool.App.Reports
{
    public static class AttributeCapabilityCharts
    {
        public static string BuildAttributeControlChartSvg(AttributeControlChartResult chart, int width = 1200, int height = 230)
        {
            var points = chart.Points;
            // With no points there is nothing to scale, and the LINQ Min and Max below would throw
            // on an empty sequence, so a placeholder of the same size is returned instead.
            if (points.Count == 0)
            {
                return EmptyPlaceholder(width, height, "Keine Subgruppen für die Regelkarte vorhanden.");
            }

            var n = points.Count;
            // The vertical range covers both the values and every point's limits, so no limit line
            // falls outside the plot.
            var minValue = points.Min(p => Math.Min(p.Value, p.LowerControlLimit));
            var maxValue = points.Max(p => Math.Max(p.Value, p.UpperControlLimit));
            var range = maxValue - minValue;
            // Adds 20% of the range above and below; e.g. min 0.02 and max 0.12 give padding 0.02,
            // yMin 0 and yMax 0.14. When every value and limit is equal the range is 0, and the
            // fixed 0.01 keeps yMax - yMin nonzero for PY.
            var padding = range * 0.2;
            if (padding <= 0)
            {
                padding = 0.01;
            }
            // The lower bound is clamped at 0, so the axis never starts below zero even when the
            // padding would reach there.
            var yMin = Math.Max(0, minValue - padding);
            var yMax = maxValue + padding;

            const double leftMargin = 60d;
            const double topMargin = 15d;
            const double bottomMargin = 34d;
            const double rightMargin = 20d;
            // With the default 1200 x 230 the plot area is 1120 x 181 pixels.
            var plotWidth = width - leftMargin - rightMargin;
            var plotHeight = height - topMargin - bottomMargin;

            // Spreads points evenly across the plot width: for n = 5, index 2 maps to 60 + 1120 *
            // 2 / 4 = 620. A single point is centred, which also avoids dividing by n - 1 = 0.
            double PX(int index) => leftMargin + (n == 1 ? plotWidth / 2d : plotWidth * index / (n - 1));
            // Inverted because SVG y grows downward: with the default size, yMin lands at 15 + 181
            // = 196 and yMax at 15.
            double PY(double y) => topMargin + plotHeight - ((y - yMin) / (yMax - yMin)) * plotHeight;

            var sb = new StringBuilder();
            sb.Append(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">"));
            sb.Append(FormattableString.Invariant($"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>"));

            // gridlines and y labels, 6 ticks
            const int gridSteps = 5;
            for (var i = 0; i <= gridSteps; i++)
            {
                // Six evenly spaced values from yMin to yMax (i = 0 to 5), each drawn as a light
                // gridline with its label right-aligned 6 px left of the plot.
                var v = yMin + (yMax - yMin) * i / gridSteps;
                var py = PY(v);
                sb.Append(FormattableString.Invariant($"<line x1=\"{leftMargin:F2}\" y1=\"{py:F2}\" x2=\"{width - rightMargin:F2}\" y2=\"{py:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>"));
                sb.Append(FormattableString.Invariant($"<text x=\"{leftMargin - 6:F2}\" y=\"{py + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{FormatYAchse(chart, v)}</text>"));
            }

            // x labels
            for (var i = 0; i < n; i++)
            {
                var px = PX(i);
                // Labels are cut to their first 10 characters and XML-escaped, since they are
                // arbitrary text placed inside a text element.
                var label = points[i].Label.Length > 10 ? points[i].Label.Substring(0, 10) : points[i].Label;
                sb.Append(FormattableString.Invariant($"<text x=\"{px:F2}\" y=\"{height - bottomMargin + 14:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{SecurityElement.Escape(label)}</text>"));
            }

            // CL green solid
            AppendHorizontalLine(sb, PY(chart.CenterLine), leftMargin, width - rightMargin, "#548235", 1.5);
            // OEG and UEG orange dashed
            AppendStepLine(sb, points, p => p.UpperControlLimit, PX, PY, "#C55A11");
            AppendStepLine(sb, points, p => p.LowerControlLimit, PX, PY, "#C55A11");
            // OEG/UEG labels just above/below the first point's bound
            var yUpperLimit = PY(points[0].UpperControlLimit);
            // The OEG label normally sits 4 px above the first point's upper limit. When that
            // limit is within 29 px of the top edge, the label moves 12 px below it so it stays
            // inside the image.
            var yUpperLabel = (yUpperLimit - 15 < 14) ? (yUpperLimit + 12) : (yUpperLimit - 4);
            AppendLabelWithBackground(sb, leftMargin + 2, yUpperLabel, "OEG", "#C55A11");
            var yLowerLimit = PY(points[0].LowerControlLimit);
            // Likewise UEG goes 11 px below the lower limit, unless fewer than 14 px remain to the
            // x axis; in that case it goes 4 px above.
            var yLowerLabel = (height - bottomMargin - yLowerLimit < 14) ? (yLowerLimit - 4) : (yLowerLimit + 11);
            AppendLabelWithBackground(sb, leftMargin + 2, yLowerLabel, "UEG", "#C55A11");

            // main series, purple solid; outlier points get a larger red marker
            sb.Append("<polyline fill=\"none\" stroke=\"#7030A0\" stroke-width=\"1.5\" points=\"");
            // The series polyline is written before the markers so the circles sit on top of the
            // line.
            for (var i = 0; i < n; i++)
            {
                sb.Append(FormattableString.Invariant($"{PX(i):F2},{PY(points[i].Value):F2} "));
            }
            sb.Append("\"/>");
            for (var i = 0; i < n; i++)
            {
                // Points flagged as violations get a red marker of radius 3.4 instead of the
                // purple 2.2 one.
                var isOutlier = points[i].IsViolation;
                var color = isOutlier ? "#C00000" : "#7030A0";
                var radius = isOutlier ? 3.4 : 2.2;
                sb.Append(FormattableString.Invariant($"<circle cx=\"{PX(i):F2}\" cy=\"{PY(points[i].Value):F2}\" r=\"{radius:F2}\" fill=\"{color}\"/>"));
            }

            // axes
            sb.Append(FormattableString.Invariant($"<line x1=\"{leftMargin:F2}\" y1=\"{topMargin:F2}\" x2=\"{leftMargin:F2}\" y2=\"{height - bottomMargin:F2}\" stroke=\"black\" stroke-width=\"1\"/>"));
            // Both axes are appended after the series, so they paint over it at the plot edges.
            sb.Append(FormattableString.Invariant($"<line x1=\"{leftMargin:F2}\" y1=\"{height - bottomMargin:F2}\" x2=\"{width - rightMargin:F2}\" y2=\"{height - bottomMargin:F2}\" stroke=\"black\" stroke-width=\"1\"/>"));
            sb.Append("</svg>");

            return sb.ToString();
        }

        private static void AppendStepLine(
            StringBuilder sb,
            IReadOnlyList<AttributeControlChartPoint> points,
            Func<AttributeControlChartPoint, double> selector,
            Func<int, double> px,
            Func<double, double> py,
            string color)
        {
            // Writes one dashed polyline (8 px dash, 4 px gap) through every point's selected
            // value, using the caller's PX and PY so it lines up with the series.
            sb.Append(FormattableString.Invariant($"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"2\" stroke-dasharray=\"8,4\" points=\""));
            for (var i = 0; i < points.Count; i++)
            {
                sb.Append(FormattableString.Invariant($"{px(i):F2},{py(selector(points[i])):F2} "));
            }
            sb.Append("\"/>");
        }

        /// <summary>
        /// Beschriftung der Y-Achse: Prozent mit 1 Dezimale bei der binomialen Methode,
        /// sonst 3 Dezimalen.
        /// </summary>
        private static string FormatYAchse(AttributeControlChartResult chart, double value)
        {
            // Binomial results are shown as percentages, e.g. 0.125 becomes 12.5%; every other
            // method shows the raw value with three decimals, e.g. 0.125.
            return chart.Method == AttributeCapabilityMethod.Binomial
                ? (value * 100d).ToString("0.0") + "%"
                : value.ToString("0.000");
        }

        private static void AppendLabelWithBackground(StringBuilder sb, double x, double y, string text, string color)
        {
            // A white 26 x 11 box starting 2 px left of and 9 px above the text baseline masks the
            // gridlines and limit line behind the short label.
            sb.Append(FormattableString.Invariant($"<rect x=\"{x - 2:F2}\" y=\"{y - 9:F2}\" width=\"26\" height=\"11\" fill=\"white\"/>"));
            sb.Append(FormattableString.Invariant($"<text x=\"{x:F2}\" y=\"{y:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{color}\">{text}</text>"));
        }

        private static void AppendHorizontalLine(StringBuilder sb, double y, double left, double right, string color, double strokeWidth)
        {
            // Spans the whole plot width at one y; used for the centre line, which, unlike the
            // limits, is a single value for the chart.
            sb.Append(FormattableString.Invariant($"<line x1=\"{left:F2}\" y1=\"{y:F2}\" x2=\"{right:F2}\" y2=\"{y:F2}\" stroke=\"{color}\" stroke-width=\"{strokeWidth:F2}\"/>"));
        }

        private static string EmptyPlaceholder(int width, int height, string message)
        {
            // Uses the same frame and size as a real chart so the layout does not shift when there
            // is no data; the message is escaped before it goes into the text element.
            return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">" +
                   $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>" +
                   $"<text x=\"{width / 2}\" y=\"{height / 2}\" font-size=\"11\" text-anchor=\"middle\" fill=\"#666666\">{SecurityElement.Escape(message)}</text>" +
                   "</svg>";
        }
    }
}
