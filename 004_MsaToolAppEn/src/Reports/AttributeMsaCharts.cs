/*
 * Renders Attribute MSA results as standalone SVG markup strings: a horizontal gauge that places a
 * value marker over four colored bands split at the threshold constants, and a grouped bar chart
 * with two bars per appraiser. Both methods append elements to a StringBuilder in paint order, so
 * later elements draw over earlier ones. Coordinates are formatted with the invariant culture,
 * while percentage labels use the current culture.
 */
using System.Globalization;
using System.Text;
using MsaTool.Core.AttributeMsa;

namespace MsaTool.App.En.Reports;

/// <summary>
/// Builds thematically-colored SVG gauges for Attribute MSA PDF reports.
/// </summary>
public static class AttributeMsaCharts
{
    // AIAG MSA-3 Visual Aid thresholds mapped onto 0..1 fractions (80%, 91%, 95%).
    private const double AiagDarkOrangeThreshold = 0.80;
    private const double AiagOrangeThreshold = 0.91;
    private const double AiagGreenThreshold = 0.95;

    /// <summary>
    /// Band fills, ordered from the lowest threshold band (red) to the highest (green).
    /// </summary>
    private const string ColorRed = "#D9534F";
    private const string ColorDarkOrange = "#D9822B";
    private const string ColorOrange = "#F0AD4E";
    private const string ColorGreen = "#5CB85C";

    /// <summary>
    /// Expects value as a 0..1 fraction; label is written into the SVG text as given.
    /// </summary>
    public static string BuildGaugeSvg(double value, string label, int width = 700, int height = 90)
    {
        // The plot keeps a 10-unit margin on each side, so with the default width of 700 it runs
        // from x=10 to x=690.
        var plotWidth = width - 10 - 10;

        // X maps a fraction to a pixel position, clamping it so out-of-range values pin to the
        // gauge ends. For example, with width 700, X(0.80) = 10 + 0.80 * 680 = 554.
        double X(double fraction) => 10 + (Math.Clamp(fraction, 0.0, 1.0) * plotWidth);

        var xd = X(AiagDarkOrangeThreshold);
        var xo = X(AiagOrangeThreshold);
        var xg = X(AiagGreenThreshold);
        var xEnd = X(1.0);

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");

        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{10:F2}\" y=\"16\" font-size=\"11\" font-weight=\"bold\" fill=\"#333333\">{label}</text>");

        // The four bands tile the bar exactly: 10 to 554 red, 554 to 628.8 dark orange, 628.8 to
        // 656 orange, and 656 to 690 green (default width).
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{10:F2}\" y=\"{26:F2}\" width=\"{xd - 10:F2}\" height=\"{24:F2}\" fill=\"{ColorRed}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{xd:F2}\" y=\"{26:F2}\" width=\"{xo - xd:F2}\" height=\"{24:F2}\" fill=\"{ColorDarkOrange}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{xo:F2}\" y=\"{26:F2}\" width=\"{xg - xo:F2}\" height=\"{24:F2}\" fill=\"{ColorOrange}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{xg:F2}\" y=\"{26:F2}\" width=\"{xEnd - xg:F2}\" height=\"{24:F2}\" fill=\"{ColorGreen}\"/>");

        // The outline is drawn after the bands so that its stroke stays visible over the fills.
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{10:F2}\" y=\"{26:F2}\" width=\"{plotWidth:F2}\" height=\"{24:F2}\" fill=\"none\" stroke=\"#333333\" stroke-width=\"1\"/>");

        // Eleven ticks are drawn, at 0%, 10% and so on up to 100%, below the bar (y 50 to 54).
        for (int i = 0; i <= 10; i++)
        {
            var fraction = i / 10.0;
            var x = X(fraction);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{x:F2}\" y1=\"{50:F2}\" x2=\"{x:F2}\" y2=\"{54:F2}\" stroke=\"#333333\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x:F2}\" y=\"{64:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{fraction:0%}</text>");
        }

        var xp = X(value);
        var tipY = 26.0;
        var baseY = tipY - 5;
        // The marker position is clamped but this text is not, so a value of 1.2 sits at the right
        // end yet reads as 120.0%.
        var valueText = value.ToString("0.0%", CultureInfo.CurrentCulture);
        // A downward triangle whose tip touches the top of the bar at y=26, with its base 5 units
        // higher; the value text sits 3 units above the base.
        sb.Append(CultureInfo.InvariantCulture, $"<polygon points=\"{xp:F2},{tipY:F2} {xp - 6:F2},{baseY:F2} {xp + 6:F2},{baseY:F2}\" fill=\"#1E1E2F\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{xp:F2}\" y=\"{baseY - 3:F2}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#1E1E2F\">{valueText}</text>");

        sb.Append("</svg>");
        return sb.ToString();
    }

    public static string BuildAppraiserBarChartSvg(AttributeMsaResult result, Func<int, string>? appraiserName = null, int width = 700, int height = 300)
    {
        // With the defaults, the plot area is 700-45-20 = 635 wide and 300-55-40 = 205 tall; the
        // top margin leaves room for the legend and the value labels.
        var leftAxis = 45.0;
        var topMargin = 55.0;
        var bottomMargin = 40.0;
        var rightMargin = 20.0;
        var legendWidth = 190.0;
        var barColorAgreement = "#4472C4";
        var barColorRepeatability = "#ED7D31";

        var plotHeight = height - topMargin - bottomMargin;
        var plotWidth = width - leftAxis - rightMargin;

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // Six gridlines, at 0% to 100% in steps of 20%, with y measured upward from the bottom of
        // the plot.
        for (int i = 0; i <= 5; i++)
        {
            var fraction = i / 5.0;
            var y = topMargin + plotHeight - (fraction * plotHeight);
            sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{leftAxis:F2}\" y1=\"{y:F2}\" x2=\"{(width - rightMargin):F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{leftAxis - 6:F2}\" y=\"{y + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{fraction:0%}</text>");
        }

        var barsCount = result.AppraiserResults.Count;
        // Math.Max avoids dividing by zero when there are no appraisers; in that case the loop
        // draws nothing and only the grid, legend and axes appear. With 3 appraisers, spacing =
        // 211.67 and barWidth = 63.5.
        var spacing = plotWidth / Math.Max(barsCount, 1);
        var barWidth = spacing * 0.30;

        for (int i = 0; i < barsCount; i++)
        {
            var app = result.AppraiserResults[i];
            var groupCenter = leftAxis + (spacing * i) + (spacing / 2);

            // Bar height scales linearly with no clamping, so 1.0 reaches exactly topMargin and
            // larger values extend into the margin.
            void Bar(double value, double xOffset, string color)
            {
                var h = value * plotHeight;
                var x = groupCenter + xOffset - (barWidth / 2);
                var y = topMargin + plotHeight - h;
                var txt = value.ToString("0.0%", CultureInfo.CurrentCulture);
                sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{x:F2}\" y=\"{y:F2}\" width=\"{barWidth:F2}\" height=\"{h:F2}\" fill=\"{color}\"/>");
                sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{x + (barWidth / 2):F2}\" y=\"{y - 4:F2}\" font-size=\"8\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{txt}</text>");
            }

            // Offsets of ±0.6·barWidth put the two bar centers 1.2 bar widths apart, which leaves
            // a gap of 0.2 bar widths between them.
            Bar(app.AgreementPercent, -barWidth * 0.6, barColorAgreement);
            Bar(app.RepeatabilityPercent, barWidth * 0.6, barColorRepeatability);

            // Falls back to a numbered label when no callback is given or when it returns null.
            // The label is XML-escaped because it may contain markup characters.
            var label = appraiserName?.Invoke(app.OperatorNumber) ?? $"Appraiser {app.OperatorNumber}";
            sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{groupCenter:F2}\" y=\"{(height - bottomMargin) + 14:F2}\" font-size=\"10\" font-weight=\"bold\" text-anchor=\"middle\" fill=\"#333333\">{System.Security.SecurityElement.Escape(label)}</text>");
        }

        // Legend items are placed at fixed offsets from the right edge: the first swatch is at
        // x=490 and the second at x=610 with the default width.
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{width - rightMargin - legendWidth:F2}\" y=\"4\" width=\"10\" height=\"10\" fill=\"{barColorAgreement}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{width - rightMargin - legendWidth + 14:F2}\" y=\"13\" font-size=\"9\" fill=\"#333333\">Agreement</text>");
        sb.Append(CultureInfo.InvariantCulture, $"<rect x=\"{width - rightMargin - 70:F2}\" y=\"4\" width=\"10\" height=\"10\" fill=\"{barColorRepeatability}\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<text x=\"{width - rightMargin - 56:F2}\" y=\"13\" font-size=\"9\" fill=\"#333333\">Repeatability</text>");

        // The axes are drawn last so that they sit on top of the bars and gridlines.
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{leftAxis:F2}\" y1=\"{topMargin:F2}\" x2=\"{leftAxis:F2}\" y2=\"{(height - bottomMargin):F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{leftAxis:F2}\" y1=\"{(height - bottomMargin):F2}\" x2=\"{(width - rightMargin):F2}\" y2=\"{(height - bottomMargin):F2}\" stroke=\"black\" stroke-width=\"1\"/>");

        sb.Append("</svg>");
        return sb.ToString();
    }
}
