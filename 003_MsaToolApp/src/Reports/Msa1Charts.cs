/*
 * Renders a measurement series as a standalone SVG string for a stability chart: the values are
 * drawn as a polyline with dots against dashed upper and lower limit lines and a solid reference
 * line. BuildStabilityChartSvg finds a padded y-range that covers the data, both limits and the
 * reference value. It maps each index and value to pixels with local functions, then appends
 * elements in paint order so later ones lie on top. AppendHorizontalLine writes the three
 * reference lines, and EmptyPlaceholder returns a framed message when there is no data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace MsaTool.App.Reports;

/// <summary>
/// Voll lokale SVG-Charts für den MSA-1-Bericht: der Stabilitätsverlauf
/// wird direkt als vektorisiertes SVG-Fragment gerendert, ohne externe
/// Diagramm-Bibliothek.
/// </summary>
public static class Msa1Charts
{
    private const string ColorOsg = "#C00000";
    private const string ColorSollwert = "#548235";

    public static string BuildStabilityChartSvg(
        IReadOnlyList<double> data,
        double referenceValue,
        double lsl,
        double usl,
        int width = 1200,
        int height = 260)
    {
        // Without values Min/Max would throw, so an empty series returns the placeholder instead.
        if (data.Count == 0)
        {
            return EmptyPlaceholder(width, height, "Keine Messdaten für den Stabilitätsverlauf vorhanden.");
        }

        var n = data.Count;
        var min = data.Min();
        var max = data.Max();

        var yMin = Math.Min(Math.Min(lsl, referenceValue), min);
        var yMax = Math.Max(Math.Max(usl, referenceValue), max);
        // The padding is 15% of the span, so the extremes stay off the frame; e.g. a span from 9.9
        // to 10.1 gives a pad of 0.03 and a range of 9.87 to 10.13. The 0.001 floor keeps yMax -
        // yMin above zero when every value equals both limits, so Py never divides by zero.
        var yPad = Math.Max(yMax - yMin, 0.001) * 0.15;
        yMin -= yPad;
        yMax += yPad;

        const double padLeft = 60d;
        const double padRight = 20d;
        const double padTop = 15d;
        const double padBottom = 28d;
        var plotWidth = width - padLeft - padRight;
        var plotHeight = height - padTop - padBottom;

        // Indices spread evenly over the plot width; with width 1200 the plot is 1120 wide, so for
        // n = 5 index 2 lands at 60 + 560 = 620. A single point is centred, because n - 1 would be
        // zero.
        double Px(int index) => n != 1 ? padLeft + plotWidth * index / (n - 1) : padLeft + plotWidth / 2d;
        // SVG y grows downward, so the value is flipped: yMin maps to the bottom edge (232 for
        // height 260) and yMax to padTop.
        double Py(double v) => padTop + plotHeight - (((v - yMin) / (yMax - yMin)) * plotHeight);

        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(inv, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">");
        sb.Append(inv, $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>");

        // Horizontales Raster + Achsenbeschriftung (Y)
        const int yTicks = 5;
        // The inclusive bound yields six gridlines, from yMin to yMax.
        for (var tick = 0; tick <= yTicks; tick++)
        {
            var value = yMin + ((yMax - yMin) * tick / yTicks);
            var y = Py(value);
            var label = value.ToString("0.000");
            sb.Append(inv, $"<line x1=\"{padLeft:F2}\" y1=\"{y:F2}\" x2=\"{width - padRight:F2}\" y2=\"{y:F2}\" stroke=\"#eeeeee\" stroke-width=\"1\"/>");
            sb.Append(inv, $"<text x=\"{padLeft - 6:F2}\" y=\"{y + 3:F2}\" font-size=\"8\" text-anchor=\"end\" fill=\"#333333\">{label}</text>");
        }

        // X-Achsenbeschriftung (Messung-Index)
        var step = Math.Max(1, n / 20);
        // Integer division keeps the labels to roughly twenty; e.g. n = 50 gives step 2 and labels
        // 1, 3, …, 49, shown 1-based.
        for (var i = 0; i < n; i += step)
        {
            var x = Px(i);
            sb.Append(inv, $"<text x=\"{x:F2}\" y=\"{height - padBottom + 12:F2}\" font-size=\"7\" text-anchor=\"middle\" fill=\"#333333\">{i + 1}</text>");
        }

        // OSG / USG / Sollwert Referenzlinien
        AppendHorizontalLine(sb, Py(usl), padLeft, width - padRight, ColorOsg, 2.5, "10,5");
        // The white box hides the gridlines behind the OSG label, which sits just above the upper
        // limit line, while USG sits just below the lower one.
        sb.Append(inv, $"<rect x=\"{padLeft:F2}\" y=\"{Py(usl) - 13:F2}\" width=\"28\" height=\"11\" fill=\"white\"/>");
        sb.Append(inv, $"<text x=\"{padLeft + 2:F2}\" y=\"{Py(usl) - 4:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{ColorOsg}\">OSG</text>");

        AppendHorizontalLine(sb, Py(lsl), padLeft, width - padRight, ColorOsg, 2.5, "10,5");
        sb.Append(inv, $"<rect x=\"{padLeft:F2}\" y=\"{Py(lsl) + 2:F2}\" width=\"28\" height=\"11\" fill=\"white\"/>");
        sb.Append(inv, $"<text x=\"{padLeft + 2:F2}\" y=\"{Py(lsl) + 11:F2}\" font-size=\"9\" font-weight=\"bold\" fill=\"{ColorOsg}\">USG</text>");

        AppendHorizontalLine(sb, Py(referenceValue), padLeft, width - padRight, ColorSollwert, 1.5);
        sb.Append(inv, $"<text x=\"{width - padRight:F2}\" y=\"{Py(referenceValue) - 4:F2}\" font-size=\"9\" font-weight=\"bold\" text-anchor=\"end\" fill=\"{ColorSollwert}\">Sollwert</text>");

        // Messwert-Linie + Punkte
        sb.Append("<polyline fill=\"none\" stroke=\"#7030A0\" stroke-width=\"1.5\" points=\"");
        for (var i = 0; i < n; i++)
        {
            sb.Append(inv, $"{Px(i):F2},{Py(data[i]):F2} ");
        }
        sb.Append("\"/>");

        // Dots are appended after the polyline so they are painted over it.
        for (var i = 0; i < n; i++)
        {
            // A value exactly on a limit counts as in spec; only values strictly outside are drawn
            // red and larger.
            var outOfSpec = data[i] > usl || data[i] < lsl;
            var color = outOfSpec ? ColorOsg : "#7030A0";
            var radius = outOfSpec ? 3.2 : 2.0;
            sb.Append(inv, $"<circle cx=\"{Px(i):F2}\" cy=\"{Py(data[i]):F2}\" r=\"{radius:F2}\" fill=\"{color}\"/>");
        }

        // Achsen
        sb.Append(inv, $"<line x1=\"{padLeft:F2}\" y1=\"{padTop:F2}\" x2=\"{padLeft:F2}\" y2=\"{height - padBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");
        sb.Append(inv, $"<line x1=\"{padLeft:F2}\" y1=\"{height - padBottom:F2}\" x2=\"{width - padRight:F2}\" y2=\"{height - padBottom:F2}\" stroke=\"black\" stroke-width=\"1\"/>");

        sb.Append("</svg>");
        return sb.ToString();
    }

    private static void AppendHorizontalLine(StringBuilder sb, double y, double left, double right, string color, double strokeWidth, string? dashArray = null)
    {
        // A null dash array omits the attribute entirely, which gives the solid reference line.
        var dash = dashArray is null ? "" : " stroke-dasharray=\"" + dashArray + "\"";
        sb.Append(CultureInfo.InvariantCulture, $"<line x1=\"{left:F2}\" y1=\"{y:F2}\" x2=\"{right:F2}\" y2=\"{y:F2}\" stroke=\"{color}\" stroke-width=\"{strokeWidth:F2}\"{dash}/>");
    }

    private static string EmptyPlaceholder(int width, int height, string message)
    {
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\">" +
               $"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height}\" fill=\"white\" stroke=\"#999999\" stroke-width=\"1\"/>" +
               $"<text x=\"{width / 2}\" y=\"{height / 2}\" font-size=\"11\" text-anchor=\"middle\" fill=\"#666666\">{SecurityElement.Escape(message)}</text>" +
               "</svg>";
    }
}
