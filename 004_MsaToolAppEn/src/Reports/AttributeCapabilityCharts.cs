/*
 * Renders an attribute control chart as one complete SVG string, or a placeholder SVG with a
 * message when there are no points. BuildAttributeControlChartSvg maps each point's value and
 * control limits into a plot area inside fixed margins. It then appends, in paint order, the
 * background, grid with tick labels, x labels, center line, dashed limit curves, UCL/LCL tags, the
 * value line with markers, and finally the axes, so later elements cover earlier ones. The private
 * helpers each append one fragment to the same StringBuilder.
 */
using System.Security;
using System.Text;
using MsaTool.Core.AttributeCapability;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Erzeugung einer SVG-Signifikanzkarte aus einem <see cref="AttributeControlChartResult"/>.
/// Die resultierende Zeichenkette ist ein vollständiges SVG-Dokument.
/// </summary>
public static class AttributeCapabilityCharts
{
    /// <summary>
    /// Baut ein SVG für die Signifikanzkarte: Messwert-Linie mit Stichproben, zentrale Linie
    /// und die gestrichelten Kurven der unteren/oberen Eingriffsgrenze. Verletzungen werden
    /// rot und vergrößert markiert.
    /// </summary>
    public static string BuildAttributeControlChartSvg(
        AttributeControlChartResult chart,
        int width = 1200, int height = 230)
    {
        var points = chart.Points;
        // Besides drawing the placeholder, this return protects the later reads of points[0] and
        // the Min/Max calls, which would fail on an empty list.
        if (points.Count == 0)
            return EmptyPlaceholder(width, height, "No subgroups available for the control chart.");

        int n = points.Count;
        const double marginLeft = 60, marginRight = 20, marginTop = 15, marginBottom = 34;

        // The y range must hold every value and both limits, not just the values, so the limit
        // curves never leave the plot.
        double allMin = points.Min(p => Math.Min(p.Value, p.LowerControlLimit));
        double allMax = points.Max(p => Math.Max(p.Value, p.UpperControlLimit));
        double span = allMax - allMin;
        // 20% of the span is added on both sides. For example, min 0.02 and max 0.12 give a span
        // of 0.1 and padding of 0.02, so the range is 0.00 to 0.14. When all numbers are equal the
        // span is 0, and the 0.01 fallback keeps yMax above yMin so uy never divides by zero.
        double padding = span * 0.2;
        if (padding <= 0) padding = 0.01;
        // The lower bound is clamped at 0, so padding never pushes the axis into negative values.
        double yMin = Math.Max(0, allMin - padding);
        double yMax = allMax + padding;

        double plotWidth = width - marginLeft - marginRight;
        double plotHeight = height - marginTop - marginBottom;

        // A single point sits in the middle. Otherwise the points are spread evenly from the left
        // margin to the right edge of the plot. With the defaults, plotWidth is 1120, so for n = 5
        // index 2 lands at 60 + 560 = 620.
        double ux(int index) => n == 1
            ? marginLeft + plotWidth / 2.0
            : marginLeft + plotWidth * index / (n - 1);
        // The axis is flipped because SVG y grows downward. With the default height, plotHeight is
        // 181, so yMin maps to y = 196 (the x axis) and yMax maps to y = 15.
        double uy(double y) => marginTop + plotHeight - (y - yMin) / (yMax - yMin) * plotHeight;

        // With Binomial, ticks are shown as percent, e.g. 0.035 gives "3.5%".
        string FormatYTick(double v)
            => chart.Method == AttributeCapabilityMethod.Binomial
                ? (v * 100).ToString("0.0") + "%"
                : v.ToString("0.000");

        var sb = new StringBuilder();
        sb.Append(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">"));
        sb.Append(FormattableString.Invariant($"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>"));

        // Six lines (t = 0..5) divide the range into five equal steps. Each label is right-aligned
        // 6 px left of the plot and shifted down 3 px to sit level with its line.
        const int yGridLines = 5;
        for (int t = 0; t <= yGridLines; t++)
        {
            double yv = yMin + (yMax - yMin) * t / yGridLines;
            double py = uy(yv);
            sb.Append(FormattableString.Invariant($"<line x1=\"{marginLeft:F2}\" y1=\"{py:F2}\" x2=\"{width - marginRight:F2}\" y2=\"{py:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>"));
            sb.Append(FormattableString.Invariant($"<text x=\"{marginLeft - 6:F2}\" y=\"{py + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{FormatYTick(yv)}</text>"));
        }
        for (int i = 0; i < n; i++)
        {
            double px = ux(i);
            // Labels are cut to 10 characters so they don't overlap, and they are escaped because
            // they become SVG text content.
            string label = points[i].Label.Length > 10 ? points[i].Label.Substring(0, 10) : points[i].Label;
            sb.Append(FormattableString.Invariant($"<text x=\"{px:F2}\" y=\"{height - marginBottom + 14:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{SecurityElement.Escape(label)}</text>"));
        }

        // Zentrale Linie.
        AppendHorizontalLine(sb, uy(chart.CenterLine), marginLeft, width - marginRight, "#548235", 1.5);

        // Grenzkurven (gestrichelt).
        AppendStepLine(sb, points, p => p.UpperControlLimit, ux, uy, "#C55A11");
        // Both limits go through the same helper with a different selector. Each limit is drawn
        // point by point because it may differ per subgroup, and straight segments join
        // neighbouring points.
        AppendStepLine(sb, points, p => p.LowerControlLimit, ux, uy, "#C55A11");

        // The UCL tag normally sits 4 px above the first point's UCL. If that line is within 29 px
        // of the top (ucl0y - 15 < 14), the tag moves 12 px below it so it stays inside the frame.
        double ucl0y = uy(points[0].UpperControlLimit);
        double uclLabelY = ucl0y - 15 < 14 ? ucl0y + 12 : ucl0y - 4;
        AppendLabelWithBackground(sb, marginLeft + 2, uclLabelY, "UCL", "#C55A11");
        double lcl0y = uy(points[0].LowerControlLimit);
        // The LCL tag normally goes 11 px below the first point's LCL. If the x axis is less than
        // 14 px below that line, the tag goes above it. For example, lcl0y = 190 leaves 6 px to
        // the axis at 196, so the tag is placed at 186.
        double lclLabelY = height - marginBottom - lcl0y < 14 ? lcl0y - 4 : lcl0y + 11;
        AppendLabelWithBackground(sb, marginLeft + 2, lclLabelY, "LCL", "#C55A11");

        // Messwert-Linie + Marker.
        sb.Append("<polyline fill=\"none\" stroke=\"#7030A0\" stroke-width=\"1.5\" points=\"");
        // The values are joined in index order with the same ux/uy mapping used for the limits, so
        // each value lines up with its own limits.
        for (int i = 0; i < n; i++)
            sb.Append(FormattableString.Invariant($"{ux(i):F2},{uy(points[i].Value):F2} "));
        sb.Append("\"/>");
        for (int i = 0; i < n; i++)
        {
            // The markers are drawn after the line so they sit on top of it.
            string color = points[i].IsViolation
                ? "#C00000"
                : "#7030A0";
            double radius = points[i].IsViolation ? 3.4 : 2.2;
            sb.Append(FormattableString.Invariant($"<circle cx=\"{ux(i):F2}\" cy=\"{uy(points[i].Value):F2}\" r=\"{radius:F2}\" fill=\"{color}\"/>"));
        }

        // The axes are drawn last so the grid lines and curves never cover them.
        sb.Append(FormattableString.Invariant($"<line x1=\"{marginLeft:F2}\" y1=\"{marginTop:F2}\" x2=\"{marginLeft:F2}\" y2=\"{height - marginBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>"));
        sb.Append(FormattableString.Invariant($"<line x1=\"{marginLeft:F2}\" y1=\"{height - marginBottom:F2}\" x2=\"{width - marginRight:F2}\" y2=\"{height - marginBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>"));

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// px and py are the caller's coordinate mappings, so this curve shares the value line's scale.
    /// The dash pattern 8,4 sets limit curves apart from the solid center and value lines.
    /// </summary>
    private static void AppendStepLine(
        StringBuilder sb,
        IReadOnlyList<AttributeControlChartPoint> points,
        Func<AttributeControlChartPoint, double> selector,
        Func<int, double> px,
        Func<double, double> py,
        string color)
    {
        sb.Append(FormattableString.Invariant($"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"2\" stroke-dasharray=\"8,4\" points=\""));
        for (int i = 0; i < points.Count; i++)
            sb.Append(FormattableString.Invariant($"{px(i):F2},{py(selector(points[i])):F2} "));
        sb.Append("\"/>");
    }

    /// <summary>Beschriftung mit weißer Hinterlegung (überdeckt Kurven bzw. Rahmen).</summary>
    private static void AppendLabelWithBackground(StringBuilder sb, double x, double y, string text, string color)
    {
        // The 26×11 white box starts 2 px left of the text and 9 px above its baseline, covering
        // the curve behind a short tag such as "UCL".
        sb.Append(FormattableString.Invariant($"<rect x=\"{x - 2:F2}\" y=\"{y - 9:F2}\" width=\"26\" height=\"11\" fill=\"white\"/>"));
        sb.Append(FormattableString.Invariant($"<text x=\"{x:F2}\" y=\"{y:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{color}\">{text}</text>"));
    }

    private static void AppendHorizontalLine(StringBuilder sb, double y, double left, double right, string color, double strokeWidth)
        => sb.Append(FormattableString.Invariant($"<line x1=\"{left:F2}\" y1=\"{y:F2}\" x2=\"{right:F2}\" y2=\"{y:F2}\" stroke=\"{color}\" stroke-width=\"{strokeWidth:F2}\"/>"));

    /// <summary>
    /// This uses the same frame as a real chart so reports keep their layout. The message is
    /// centered using integer halves of the size and is escaped.
    /// </summary>
    private static string EmptyPlaceholder(int width, int height, string message)
    {
        var sb = new StringBuilder();
        sb.Append(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">"));
        sb.Append(FormattableString.Invariant($"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>"));
        sb.Append(FormattableString.Invariant($"<text x=\"{width / 2}\" y=\"{height / 2}\" font-size=\"11\" text-anchor=\"middle\" fill=\"#666666\">{SecurityElement.Escape(message)}</text>"));
        sb.Append("</svg>");
        return sb.ToString();
    }
}
