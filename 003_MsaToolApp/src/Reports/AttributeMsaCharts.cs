/*
 * Builds two SVG documents as strings for attribute MSA results: a horizontal gauge that places
 * one measured fraction against four fixed colour zones, and a grouped bar chart with two bars per
 * appraiser taken from an AttributeMsaResult. Both methods are stateless and share only the
 * threshold and colour constants. Each one appends markup to a StringBuilder and formats every
 * coordinate under the invariant culture, so numbers keep a decimal point. The visible percentage
 * labels use the current culture. Values are fractions, where 1.0 means 100 %.
 */
using System.Globalization;
using System.Text;
using MsaTool.Core.AttributeMsa;

namespace MsaTool.App.Reports;

/// <summary>
/// Inline-SVG charts for the Attributiv-MSA results view and the PDF report: the gauge-R&amp;R acceptance
/// gauge with the AIAG thresholds and a per-operator bar chart.
/// </summary>
public static class AttributeMsaCharts
{
    private const double AiagDarkOrangeThreshold = 0.8; // < 80 % = red
    private const double AiagOrangeThreshold = 0.91;    // < 91 % = dark orange
    private const double AiagGreenThreshold = 0.95;     // < 95 % = orange; >= 95 % = green

    /// <summary>
    /// Fill colours for the four gauge zones, applied left to right from red up to green.
    /// </summary>
    private const string ColorRed = "#D9534F";
    private const string ColorDarkOrange = "#D9822B";
    private const string ColorOrange = "#F0AD4E";
    private const string ColorGreen = "#5CB85C";

    /// <summary>Horizontal coloured bar with the four AIAG zones and a marker at the measured value.</summary>
    public static string BuildGaugeSvg(double value, string label, int width = 700, int height = 90)
    {
        // Leaves a 10 px margin on each side, so the default width of 700 gives a plotWidth of
        // 680.
        var plotWidth = width - 10.0 - 10.0;

        // Maps a fraction to a pixel position and clamps it to 0..1. At width 700, 0.8 maps to
        // 554, 0.91 to 628.8, 0.95 to 656 and 1.0 to 690. Values such as 1.2 or -0.1 land on the
        // bar ends.
        double X(double fraction) => 10.0 + Math.Clamp(fraction, 0.0, 1.0) * plotWidth;

        var x1 = X(AiagDarkOrangeThreshold);
        var x2 = X(AiagOrangeThreshold);
        var x3 = X(AiagGreenThreshold);
        var x4 = X(1.0);

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture,
            $"<text x=\"{10.0:F2}\" y=\"16\" font-size=\"11\" font-weight=\"bold\" fill=\"#333333\">{label}</text>");
        // Each zone starts where the previous one ends and takes the difference as its width, so
        // the zones abut with no gaps. At width 700 the widths are 544, 74.8, 27.2 and 34.
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{10.0:F2}\" y=\"{26.0:F2}\" width=\"{x1 - 10.0:F2}\" height=\"{24.0:F2}\" fill=\"{ColorRed}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x1:F2}\" y=\"{26.0:F2}\" width=\"{x2 - x1:F2}\" height=\"{24.0:F2}\" fill=\"{ColorDarkOrange}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x2:F2}\" y=\"{26.0:F2}\" width=\"{x3 - x2:F2}\" height=\"{24.0:F2}\" fill=\"{ColorOrange}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x3:F2}\" y=\"{26.0:F2}\" width=\"{x4 - x3:F2}\" height=\"{24.0:F2}\" fill=\"{ColorGreen}\"/>");
        // The outline is appended after the fills so its stroke is drawn on top of them.
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{10.0:F2}\" y=\"{26.0:F2}\" width=\"{plotWidth:F2}\" height=\"{24.0:F2}\" fill=\"none\" stroke=\"#333333\" stroke-width=\"1\"/>");
        // Draws eleven ticks at 0 %, 10 % … 100 %, 68 px apart at width 700, hanging from the
        // bar's bottom edge at y=50.
        for (var i = 0; i <= 10; i++)
        {
            var fraction = i / 10.0;
            var tx = X(fraction);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{tx:F2}\" y1=\"{50.0:F2}\" x2=\"{tx:F2}\" y2=\"{54.0:F2}\" stroke=\"#333333\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{tx:F2}\" y=\"{64.0:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{fraction:0%}</text>");
        }
        // The marker uses the same clamp, so an out-of-range value is pinned to the edge while its
        // label still shows the unclamped percentage.
        var markerX = X(value);
        const double bodyBottom = 21.0;
        // The triangle's tip touches the top of the bar at y=26 and its base sits 5 px higher, so
        // it points down onto the bar. The value text sits 3 px above the base.
        sb.Append(CultureInfo.InvariantCulture, $"<polygon points=\"{markerX:F2},{26.0:F2} {markerX - 6.0:F2},{bodyBottom:F2} {markerX + 6.0:F2},{bodyBottom:F2}\" fill=\"#1E1E2F\"/>");
        sb.Append(CultureInfo.InvariantCulture,
            $"<text x=\"{markerX:F2}\" y=\"{bodyBottom - 3.0:F2}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#1E1E2F\">{value.ToString("0.0%", CultureInfo.CurrentCulture)}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Per-operator bar chart: blue Übereinstimmung bar + orange Wiederholbarkeit bar side by side per appraiser.</summary>
    public static string BuildAppraiserBarChartSvg(AttributeMsaResult result, Func<int, string>? appraiserName = null, int width = 700, int height = 300)
    {
        // Margins are 45 px left for the percent labels, 20 px right, 55 px top and 40 px bottom
        // for the names. The defaults give a 635×205 plot running from y=55 down to y=260.
        var plotWidth = width - 45.0 - 20.0;
        var plotHeight = height - 55.0 - 40.0;

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");
        for (var i = 0; i <= 5; i++)
        {
            var fraction = i / 5.0;
            // Flips SVG's downward y axis, so fraction 0 lands at y=260 and fraction 1 at y=55
            // with the defaults.
            var y = (55.0 + plotHeight) - fraction * plotHeight;
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{45.0:F2}\" y1=\"{y:F2}\" x2=\"{width - 20.0:F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{45.0 - 6.0:F2}\" y=\"{y + 3.0:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{fraction:0%}</text>");
        }
        var startX = 45.0;

        var appraiserCount = result.AppraiserResults.Count;
        // Max avoids a division by zero. With no appraisers the loop is skipped and only the grid,
        // legend and axes are drawn.
        var groupWidth = plotWidth / Math.Max(appraiserCount, 1);
        var barWidth = groupWidth * 0.3;
        for (var i = 0; i < appraiserCount; i++)
        {
            var entry = result.AppraiserResults[i];
            // With three appraisers at the defaults, each group is 211.67 px wide, each bar is
            // 63.5 px wide and the first group is centred at x=150.83.
            var groupCenter = startX + groupWidth * i + groupWidth / 2.0;

            // The local function captures this iteration's groupCenter together with the shared
            // barWidth and builder.
            void Bar(double value, double xOffset, string color)
            {
                // Bar height is proportional to the value, so 0.9 gives h=184.5 and a top at
                // by=75.5. The label is placed 4 px above the bar's top.
                var h = value * plotHeight;
                var bx = groupCenter + xOffset - barWidth / 2.0;
                var by = (55.0 + plotHeight) - h;
                var label = value.ToString("0.0%", CultureInfo.CurrentCulture);
                sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{bx:F2}\" y=\"{by:F2}\" width=\"{barWidth:F2}\" height=\"{h:F2}\" fill=\"{color}\"/>");
                sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{bx + barWidth / 2.0:F2}\" y=\"{by - 4.0:F2}\" font-size=\"8\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{label}</text>");
            }

            // Offsets of ±0.6 bar widths put the two bar centres 1.2 bar widths apart, which
            // leaves a gap of 0.2 bar widths (12.7 px in the example above).
            Bar(entry.AgreementPercent, -barWidth * 0.6, "#4472C4");
            Bar(entry.RepeatabilityPercent, +barWidth * 0.6, "#ED7D31");

            // The name is XML-escaped before insertion. It falls back to "Prüfer N" when no
            // delegate is given or the delegate returns null.
            var name = System.Security.SecurityElement.Escape(appraiserName?.Invoke(entry.OperatorNumber) ?? $"Prüfer {entry.OperatorNumber}");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{groupCenter:F2}\" y=\"{height - 40.0 + 14.0:F2}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{name}</text>");
        }

        // The legend is anchored to the right margin. At width 700 the squares sit at x=490 and
        // x=610, each with its text 14 px to the right.
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{width - 20.0 - 190.0:F2}\" y=\"4\" width=\"10\" height=\"10\" fill=\"#4472C4\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{width - 20.0 - 176.0:F2}\" y=\"13\" font-size=\"9\" fill=\"#333333\">Übereinstimmung</text>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{width - 20.0 - 70.0:F2}\" y=\"4\" width=\"10\" height=\"10\" fill=\"#ED7D31\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{width - 20.0 - 56.0:F2}\" y=\"13\" font-size=\"9\" fill=\"#333333\">Wiederholbarkeit</text>");
        // The axes are appended last so they overlay the gridlines and the bars' bottom edges.
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{45.0:F2}\" y1=\"{55.0:F2}\" x2=\"{45.0:F2}\" y2=\"{height - 40.0:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{45.0:F2}\" y1=\"{height - 40.0:F2}\" x2=\"{width - 20.0:F2}\" y2=\"{height - 40.0:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }
}
