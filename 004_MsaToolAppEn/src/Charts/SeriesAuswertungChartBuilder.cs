/*
 * Draws measurement values against their position in the series as a frozen WPF vector image, with
 * dashed spec limit lines and, for a frozen control chart result, dash-dot control limits. Build
 * splits the values into one series or one series per cavity, and works out a y range that covers
 * the data, the spec limits and the control limits, plus 8% padding. It then maps values to pixels
 * through the local functions YZu and XZu and draws the frame, the axis labels, the series
 * polylines and the legend into one DrawingGroup. The helper methods share the fixed layout and
 * format all text with the en-US culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MsaTool.Core.SeriesCapability;

namespace MsaTool.App.En.Charts;

/// <summary>
/// Lightweight chart for the Serien-Auswertung. Renders the measurement values over the
/// sample index, with USL/Nominal/LSL as reference lines. Plain code-behind drawing keeps
/// it simple.
/// </summary>
public static class SeriesAuswertungChartBuilder
{
    /// <summary>Eine deutliche, auf weißem Grund lesbare Farbe je Kavität (bis zu 16 Kavitäten).</summary>
    private static readonly Color[] KavitaetFarben =
    [
        Colors.RoyalBlue, Colors.OrangeRed, Colors.SeaGreen, Colors.DarkViolet,
        Colors.Goldenrod, Colors.Crimson, Colors.Teal, Colors.SaddleBrown,
        Colors.DeepPink, Colors.SlateGray, Colors.OliveDrab, Colors.Indigo,
        Colors.Chocolate, Colors.DarkCyan, Colors.Firebrick, Colors.MediumBlue
    ];

    /// <summary>Farbe einer Einzelmerkmal-Serie (wenn kein Mehrfachwerkzeug verwendet wird).</summary>
    private static readonly Color EinzelmerkmalFarbe = Colors.RoyalBlue;

    /// <summary>Eingriffsgrenzen (UCL/LCL) erhalten eine eigene Farbe.</summary>
    private static readonly Color EingriffsgrenzenFarbe = Colors.MediumBlue;

    /// <summary>
    /// With these margins the plot area spans x 68 to 724 and y 20 to 252 in device-independent
    /// units.
    /// </summary>
    private const double Width = 740;
    private const double Height = 300;
    private const double MarginLeft = 68;
    private const double MarginRight = 16;
    private const double MarginTop = 20;
    private const double MarginBottom = 48;

    public static ImageSource? Build(
        IReadOnlyList<SeriesMeasurementPoint> messwerte,
        double lsl, double nominal, double usl,
        bool mehrfachwerkzeug,
        int kavitaetenanzahl,
        SeriesControlChartResult? regelkarte = null)
    {
        // Null is also returned further down when every series is empty. For example, a
        // multi-cavity run whose cavity numbers all lie outside 1..count gives nothing to plot.
        if (messwerte.Count == 0 || usl <= lsl) return null;

        // Mehrfachwerkzeug: je Kavität eine eigene Linie/Farbe. Ohne Mehrfachwerkzeug:
        // genau eine neutrale Serie.
        var kavitaetenWerte = new List<(int Kavitaet, List<double> Werte)>();
        // The cavity count is clamped to the 16 available colours. A count of 20 becomes 16, so
        // values of cavities 17 to 20 are not drawn, and a count of 0 becomes 1.
        var anzahl = mehrfachwerkzeug ? Math.Clamp(kavitaetenanzahl, 1, KavitaetFarben.Length) : 1;
        for (var k = 1; k <= anzahl; k++)
        {
            // Each series keeps the input order, and x is the position inside its own series. A
            // cavity with fewer values therefore ends before the right edge.
            var werte = mehrfachwerkzeug
                ? [.. messwerte.Where(m => m.Kavitaet == k).Select(m => m.Wert)]
                : messwerte.Select(m => m.Wert).ToList();
            kavitaetenWerte.Add((k, werte));
        }

        // The longest series sets the x scale that all series share.
        var maxAnzahl = kavitaetenWerte.Max(l => l.Werte.Count);
        if (maxAnzahl == 0) return null;

        var datenMin = kavitaetenWerte.SelectMany(l => l.Werte).DefaultIfEmpty(nominal).Min();
        var datenMax = kavitaetenWerte.SelectMany(l => l.Werte).DefaultIfEmpty(nominal).Max();

        // Example: with LSL 9.9, USL 10.1 and all data inside, the span is 0.2 and the padding is
        // 0.016, which gives an axis from 9.884 to 10.116.
        var yMin = Math.Min(lsl, datenMin);
        var yMax = Math.Max(usl, datenMax);
        // An Eingefroren result is assumed to carry both control limits. If either is null, .Value throws.
        if (regelkarte is { Status: SeriesControlChartStatus.Eingefroren } regelkarteOk)
        {
            // Die Eingriffsgrenzen sollen ebenfalls im sichtbaren Bereich liegen.
            yMin = Math.Min(yMin, regelkarteOk.LowerControlLimit!.Value);
            yMax = Math.Max(yMax, regelkarteOk.UpperControlLimit!.Value);
        }

        var spanne = yMax - yMin;
        if (spanne <= 0) spanne = 1;
        var rand = spanne * 0.08;
        yMin -= rand;
        yMax += rand;

        double plotLeft = MarginLeft;
        const double plotRight = Width - MarginRight;
        double plotTop = MarginTop;
        const double plotBottom = Height - MarginBottom;
        var plotWidth = plotRight - plotLeft;
        var plotHeight = plotBottom - plotTop;

        // The y axis is inverted because screen y grows downward: yMin maps to 252, yMax to 20,
        // and the midpoint of the range to 136.
        double YZu(double wert)
        {
            var anteil = (wert - yMin) / (yMax - yMin);
            return plotBottom - anteil * plotHeight;
        }

        // With 5 values, index 2 maps to 68 + 0.5 * 656 = 396; a single value is centred at 396.
        double XZu(int index)
        {
            if (maxAnzahl > 1)
            {
                return plotLeft + (double)index / (maxAnzahl - 1) * plotWidth;
            }

            return plotLeft + plotWidth / 2.0;
        }

        var gruppe = new DrawingGroup();

        using (var dc = gruppe.Open())
        {
            // The white fill covers the whole canvas, so the image has no transparent areas.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Width, Height));

            var rahmen = new Pen(Brushes.DarkGray, 1);
            dc.DrawRectangle(null, rahmen, new Rect(plotLeft, plotTop, plotWidth, plotHeight));

            // USL, Nominal und LSL als gestrichelte Referenzlinien.
            ZeichneReferenzlinie(dc, usl, "USL", Colors.Firebrick, plotLeft, plotRight, YZu);
            ZeichneReferenzlinie(dc, nominal, "Nominal", Colors.DimGray, plotLeft, plotRight, YZu);
            ZeichneReferenzlinie(dc, lsl, "LSL", Colors.Firebrick, plotLeft, plotRight, YZu);

            if (regelkarte is { Status: SeriesControlChartStatus.Eingefroren } rkEingriff)
            {
                // Eingriffsgrenzen der Regelkarte.
                ZeichneEingriffsgrenzenlinie(dc, rkEingriff.UpperControlLimit!.Value, "UCL", plotLeft, plotRight, YZu);
                ZeichneEingriffsgrenzenlinie(dc, rkEingriff.LowerControlLimit!.Value, "LCL", plotLeft, plotRight, YZu);
            }

            // Five y labels are placed at 0, 25, 50, 75 and 100% of the padded range, with four
            // decimals, right-aligned 6 units left of the plot.
            for (var i = 0; i <= 4; i++)
            {
                var wert = yMin + (i / 4.0) * (yMax - yMin);
                var y = YZu(wert);
                var text = FormatText(wert.ToString("0.0000", CultureInfo.GetCultureInfo("en-US")), 10, Colors.Black);
                dc.DrawText(text, new Point(plotLeft - text.Width - 6, y - text.Height / 2.0));
            }

            // At most about 12 x labels are drawn, numbered from 1. For 30 values the step is 3,
            // so the labels are 1, 4, …, 28.
            var labelStep = Math.Max(1, (int)Math.Ceiling(maxAnzahl / 12.0));
            for (var i = 0; i < maxAnzahl; i += labelStep)
            {
                var x = XZu(i);
                var text = FormatText((i + 1).ToString(CultureInfo.InvariantCulture), 9, Colors.DimGray);
                dc.DrawText(text, new Point(x - text.Width / 2.0, plotBottom + 4));
            }

            var achsentext = FormatText("Measurement Values", 9, Colors.DimGray);
            dc.DrawText(achsentext, new Point(plotLeft + plotWidth / 2.0 - achsentext.Width / 2.0, plotBottom + 18));

            foreach (var (Kavitaet, Werte) in kavitaetenWerte)
            {
                // Alle Werte einer Serie der Reihe nach mit geraden Linien verbinden.
                if (Werte.Count == 0) continue;

                var farbe = mehrfachwerkzeug
                    ? KavitaetFarben[(Kavitaet - 1) % KavitaetFarben.Length]
                    : EinzelmerkmalFarbe;
                var linie = new Pen(new SolidColorBrush(farbe), 1.75);
                var geometrie = new StreamGeometry();
                using (var gc = geometrie.Open())
                {
                    // The figure is neither filled nor closed, so only an open polyline is
                    // stroked.
                    gc.BeginFigure(new Point(XZu(0), YZu(Werte[0])), false, false);
                    for (var i = 1; i < Werte.Count; i++)
                    {
                        gc.LineTo(new Point(XZu(i), YZu(Werte[i])), true, false);
                    }
                }
                // Freezing makes the geometry and the group immutable, which lets the finished
                // image be used on other threads.
                geometrie.Freeze();
                dc.DrawGeometry(null, linie, geometrie);
            }

            if (mehrfachwerkzeug)
            {
                // The legend sits in the top margin and lists every clamped cavity, including
                // empty ones. It wraps to a new row 14 units lower once x passes 660.
                var legendenX = plotLeft;
                var legendenY = 2.0;
                foreach (var l in kavitaetenWerte)
                {
                    var farbe = KavitaetFarben[(l.Kavitaet - 1) % KavitaetFarben.Length];
                    dc.DrawRectangle(new SolidColorBrush(farbe), null, new Rect(legendenX, legendenY + 2, 10, 10));
                    var beschriftung = FormatText($"Cavity {l.Kavitaet}", 9, Colors.Black);
                    dc.DrawText(beschriftung, new Point(legendenX + 14, legendenY));
                    legendenX += 14 + beschriftung.Width + 14;
                    if (legendenX > Width - 80)
                    {
                        legendenX = plotLeft;
                        legendenY += 14;
                    }
                }
            }
        }

        gruppe.Freeze();
        return new DrawingImage(gruppe);
    }

    /// <summary>Eingriffsgrenze (Regelkarte) in eigener Farbe, strichpunktiert.</summary>
    private static void ZeichneEingriffsgrenzenlinie(DrawingContext dc, double wert, string beschriftung, double plotLeft, double plotRight, Func<double, double> yFuer)
    {
        var y = yFuer(wert);
        var pen = new Pen(new SolidColorBrush(EingriffsgrenzenFarbe), 1.25)
        {
            DashStyle = DashStyles.DashDot
        };
        dc.DrawLine(pen, new Point(plotLeft, y), new Point(plotRight, y));
        var text = FormatText(beschriftung, 9, EingriffsgrenzenFarbe);
        dc.DrawText(text, new Point(plotLeft + 2, y - text.Height - 1));
    }

    /// <summary>
    /// The label is right-aligned just above the line in the same colour as the line.
    /// </summary>
    private static void ZeichneReferenzlinie(DrawingContext dc, double wert, string beschriftung, Color farbe, double plotLeft, double plotRight, Func<double, double> yFuer)
    {
        var y = yFuer(wert);
        var pen = new Pen(new SolidColorBrush(farbe), 1) { DashStyle = DashStyles.Dash };
        dc.DrawLine(pen, new Point(plotLeft, y), new Point(plotRight, y));
        var text = FormatText(beschriftung, 9, farbe);
        dc.DrawText(text, new Point(plotRight - text.Width - 2, y - text.Height - 1));
    }

    /// <summary>
    /// Text always uses the en-US culture and Segoe UI with a pixels-per-dip of 1.0, whatever the
    /// system settings are.
    /// </summary>
    private static FormattedText FormatText(string text, double groesse, Color farbe)
    {
        return new FormattedText(text, CultureInfo.GetCultureInfo("en-US"), FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), groesse, new SolidColorBrush(farbe), 1.0);
    }
}
