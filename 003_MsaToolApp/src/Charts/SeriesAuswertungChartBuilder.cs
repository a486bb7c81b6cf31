/*
 * Renders measured values as a run chart into a frozen WPF DrawingImage of fixed size 740x300.
 * Build groups the values into one line per cavity, or a single line, and derives a y range
 * covering the values, the spec limits and, for a frozen control chart, the control limits. It
 * pads that range by 8 percent and maps values and indices to pixels through two local functions.
 * It then draws the background, plot frame, dashed reference lines, axis labels, data lines and,
 * for multi-cavity tools, a wrapping legend. It returns null when there is nothing to plot.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.Charts;

/// <summary>
/// Runfolgechart der Seriebewertung: zeichnet alle Messwerte der Reihe nach mit der
/// Spezifikation (USG/OSG), dem Nominalwert und - bei ausgewerteter Regelkarte - den
/// Eingriffsgrenzen (OEG/UEG). Im Mehrfachwerkzeug wird je Werkzeugnest eine eigene Linie
/// in einer festen Farbe gezeichnet.
/// </summary>
public static class SeriesAuswertungChartBuilder
{
    /// <summary>
    /// The plot area spans x 68..724 and y 20..252, which is 656 by 232 pixels.
    /// </summary>
    private const double Width = 740;
    private const double Height = 300;
    private const double MarginLeft = 68;
    private const double MarginRight = 16;
    private const double MarginTop = 20;
    private const double MarginBottom = 48;

    private static readonly Color EingriffsgrenzenFarbe = Colors.MediumBlue;

    /// <summary>
    /// Sixteen colours, indexed by cavity number minus one. Their count also caps the number of
    /// cavities drawn.
    /// </summary>
    private static readonly Color[] KavitaetFarben =
    [
        Colors.RoyalBlue,
        Colors.OrangeRed,
        Colors.SeaGreen,
        Colors.DarkViolet,
        Colors.Goldenrod,
        Colors.Crimson,
        Colors.Teal,
        Colors.SaddleBrown,
        Colors.DeepPink,
        Colors.SlateGray,
        Colors.OliveDrab,
        Colors.Indigo,
        Colors.Chocolate,
        Colors.DarkCyan,
        Colors.Firebrick,
        Colors.MediumBlue
    ];

    private static readonly Color EinzelmerkmalFarbe = Colors.RoyalBlue;

    public static ImageSource? Build(
        IReadOnlyList<SeriesMeasurementPoint> messwerte,
        double lsl,
        double nominal,
        double usl,
        bool mehrfachwerkzeug,
        int kavitaetenanzahl,
        SeriesControlChartResult? regelkarte = null)
    {
        // Null also when the specification range is empty or inverted, since the chart needs a
        // positive vertical extent.
        if (messwerte.Count == 0 || usl <= lsl)
        {
            return null;
        }

        // For example, 20 cavities are clamped to 16 and 0 becomes 1. Values whose Kavitaet lies
        // outside 1..anzahlKavitaeten are not drawn. In single mode there is one series holding
        // all values, numbered 1.
        var anzahlKavitaeten = mehrfachwerkzeug ? Math.Clamp(kavitaetenanzahl, 1, KavitaetFarben.Length) : 1;
        var serien = new List<(int Kavitaet, List<double> Werte)>();
        for (var kavitaet = 1; kavitaet <= anzahlKavitaeten; kavitaet++)
        {
            var werte = mehrfachwerkzeug
                ? messwerte.Where(m => m.Kavitaet == kavitaet).Select(m => m.Wert).ToList()
                : messwerte.Select(m => m.Wert).ToList();
            serien.Add((kavitaet, werte));
        }

        // All lines share this x spacing: index i of every cavity lands on the same x, so shorter
        // lines simply end earlier.
        var maxAnzahl = serien.Max(l => l.Werte.Count);
        if (maxAnzahl == 0)
        {
            return null;
        }

        var minWert = serien.SelectMany(l => l.Werte).DefaultIfEmpty(nominal).Min();
        var maxWert = serien.SelectMany(l => l.Werte).DefaultIfEmpty(nominal).Max();
        var yMin = Math.Min(lsl, minWert);
        var yMax = Math.Max(usl, maxWert);
        if (regelkarte is not null && regelkarte.Status == SeriesControlChartStatus.Eingefroren)
        {
            // Relies on both limits being set whenever Status is Eingefroren; a null limit here
            // throws InvalidOperationException.
            yMin = Math.Min(yMin, regelkarte.LowerControlLimit!.Value);
            yMax = Math.Max(yMax, regelkarte.UpperControlLimit!.Value);
        }
        var spanne = yMax - yMin;
        if (spanne <= 0)
        {
            spanne = 1.0;
        }
        // Example: lsl 9.9, usl 10.1, with all values inside that range, gives a span of 0.2 and a
        // padding of 0.016, so the axis runs from 9.884 to 10.116.
        var puffer = spanne * 0.08;
        yMin -= puffer;
        yMax += puffer;

        var plotLeft = MarginLeft;
        var plotRight = Width - MarginRight;
        var plotTop = MarginTop;
        var plotBottom = Height - MarginBottom;
        var plotWidth = plotRight - plotLeft;
        var plotHeight = plotBottom - plotTop;

        // yMin maps to plotBottom (252) and yMax to plotTop (20). XFuer puts index 0 at plotLeft
        // and the last index at plotRight, and centres a single value at x 396.
        double YFuer(double wert) => plotBottom - ((wert - yMin) / (yMax - yMin)) * plotHeight;
        double XFuer(int index) => maxAnzahl > 1
            ? plotLeft + (index / (double)(maxAnzahl - 1)) * plotWidth
            : plotLeft + plotWidth / 2;

        var dg = new DrawingGroup();
        using (var dc = dg.Open())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Width, Height));

            var achsenPen = new Pen(Brushes.DarkGray, 1);
            dc.DrawRectangle(null, achsenPen, new Rect(plotLeft, plotTop, plotWidth, plotHeight));

            ZeichneReferenzlinie(dc, usl, "OSG", Colors.Firebrick, plotLeft, plotRight, YFuer);
            ZeichneReferenzlinie(dc, nominal, "Nominal", Colors.DimGray, plotLeft, plotRight, YFuer);
            ZeichneReferenzlinie(dc, lsl, "USG", Colors.Firebrick, plotLeft, plotRight, YFuer);
            if (regelkarte is not null && regelkarte.Status == SeriesControlChartStatus.Eingefroren)
            {
                // Drawn with the same frozen-status condition as the range extension above, so
                // these lines always fall inside the y range.
                ZeichneEingriffsgrenzenlinie(dc, regelkarte.UpperControlLimit!.Value, "OEG", plotLeft, plotRight, YFuer);
                ZeichneEingriffsgrenzenlinie(dc, regelkarte.LowerControlLimit!.Value, "UEG", plotLeft, plotRight, YFuer);
            }

            const int yTicks = 4;
            // Five labels at 0, 25, 50, 75 and 100 percent of the padded range, with four decimals
            // and a German decimal comma, placed right-aligned left of the frame.
            for (var i = 0; i <= yTicks; i++)
            {
                var wert = yMin + (i / (double)yTicks) * (yMax - yMin);
                var y = YFuer(wert);
                var label = FormatText(wert.ToString("0.0000", CultureInfo.GetCultureInfo("de-DE")), 10, Colors.Black);
                dc.DrawText(label, new Point(plotLeft - label.Width - 6, y - label.Height / 2));
            }

            // Keeps roughly 12 labels at most: 50 values give xStep ceil(50/12) = 5, so the labels
            // read 1, 6, ..., 46.
            var xStep = Math.Max(1, (int)Math.Ceiling(maxAnzahl / 12.0));
            for (var i = 0; i < maxAnzahl; i += xStep)
            {
                var x = XFuer(i);
                var label = FormatText((i + 1).ToString(CultureInfo.InvariantCulture), 9, Colors.DimGray);
                dc.DrawText(label, new Point(x - label.Width / 2, plotBottom + 4));
            }

            var xLabel = FormatText("Messwerte", 9, Colors.DimGray);
            dc.DrawText(xLabel, new Point(plotLeft + plotWidth / 2 - xLabel.Width / 2, plotBottom + 18));

            // The data lines are drawn after the reference lines so they lie on top of them.
            foreach (var (kavitaet, werte) in serien)
            {
                if (werte.Count == 0)
                {
                    continue;
                }

                var pen = new Pen(
                    new SolidColorBrush(mehrfachwerkzeug ? KavitaetFarben[(kavitaet - 1) % KavitaetFarben.Length] : EinzelmerkmalFarbe),
                    1.75);
                var geometry = new StreamGeometry();
                using (var gc = geometry.Open())
                {
                    gc.BeginFigure(new Point(XFuer(0), YFuer(werte[0])), isFilled: false, isClosed: false);
                    for (var i = 1; i < werte.Count; i++)
                    {
                        gc.LineTo(new Point(XFuer(i), YFuer(werte[i])), isStroked: true, isSmoothJoin: false);
                    }
                }

                // The geometry is frozen before it is added to the drawing group, which is itself
                // frozen at the end.
                geometry.Freeze();
                dc.DrawGeometry(null, pen, geometry);
            }

            if (mehrfachwerkzeug)
            {
                // The legend sits in the top margin and lists every cavity, including those with
                // no values. It wraps to a new row 14 pixels lower once x passes plotRight - 64
                // (660).
                var legendX = plotLeft;
                var legendY = 2.0;
                foreach (var (kavitaet, _) in serien)
                {
                    var farbe = KavitaetFarben[(kavitaet - 1) % KavitaetFarben.Length];
                    dc.DrawRectangle(new SolidColorBrush(farbe), null, new Rect(legendX, legendY + 2, 10, 10));
                    var label = FormatText($"Nest {kavitaet}", 9, Colors.Black);
                    dc.DrawText(label, new Point(legendX + 14, legendY));
                    legendX += 14 + label.Width + 14;
                    if (legendX > plotRight - 64)
                    {
                        legendX = plotLeft;
                        legendY += 14;
                    }
                }
            }
        }

        // Freezing makes the drawing immutable, so the returned image can be used from threads
        // other than the one that built it.
        dg.Freeze();
        return new DrawingImage(dg);
    }

    /// <summary>
    /// The label goes at the left end above the line, while reference lines are labelled at the
    /// right end, so limits at similar heights do not overprint each other's text.
    /// </summary>
    private static void ZeichneEingriffsgrenzenlinie(
        DrawingContext dc,
        double wert,
        string beschriftung,
        double plotLeft,
        double plotRight,
        Func<double, double> yFuer)
    {
        var y = yFuer(wert);
        var pen = new Pen(new SolidColorBrush(EingriffsgrenzenFarbe), 1.25)
        {
            DashStyle = DashStyles.DashDot
        };
        dc.DrawLine(pen, new Point(plotLeft, y), new Point(plotRight, y));
        var label = FormatText(beschriftung, 9, EingriffsgrenzenFarbe);
        dc.DrawText(label, new Point(plotLeft + 2, y - label.Height - 1));
    }

    private static void ZeichneReferenzlinie(
        DrawingContext dc,
        double wert,
        string beschriftung,
        Color farbe,
        double plotLeft,
        double plotRight,
        Func<double, double> yFuer)
    {
        var y = yFuer(wert);
        var pen = new Pen(new SolidColorBrush(farbe), 1) { DashStyle = DashStyles.Dash };
        dc.DrawLine(pen, new Point(plotLeft, y), new Point(plotRight, y));
        var label = FormatText(beschriftung, 9, farbe);
        dc.DrawText(label, new Point(plotRight - label.Width - 2, y - label.Height - 1));
    }

    private static FormattedText FormatText(string text, double groesse, Color farbe) =>
        new(text, CultureInfo.GetCultureInfo("de-DE"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), groesse, new SolidColorBrush(farbe), 1.0);
}
