using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MsaTool.App.Common;

namespace MsaTool.App.Views;

public partial class ZeichnungAnzeigeWindow : Window
{
    // Vergroeßerung um diesen Faktor pro Mausradschritt.
    private const double ZoomFaktorProSchritt = 1.1;
    /// <summary>
    /// At 1.1 per step, going from 1.0 to the 8.0 limit takes 22 steps, because 1.1^22 ≈ 8.14 and
    /// the last step is clamped.
    /// </summary>
    private const double MinZoom = 0.1;
    private const double MaxZoom = 8.0;
    /// <summary>
    /// Spacing goes below every page including the last one, and _inhaltHoehe counts it each time.
    /// </summary>
    private const double AbstandZwischenSeiten = 8.0;

    private bool _wirdVerschoben;
    private Point _verschiebenStart;
    private double _scrollStartHorizontal;
    private double _scrollStartVertikal;
    private double _inhaltBreite;
    private double _inhaltHoehe;
    private bool _mehrereSeiten;
    private int _gesamtSeiten;

    /// <param name="dateipfad">Pfad der anzuzeigenden Datei (PDF, PNG, JPG, BMP oder GIF).</param>
    /// <param name="anzeigename">Name für Fenstertitel und Kopfzeile; ohne Angabe der Dateiname aus dem Pfad.</param>
    /// <param name="titelPraefix">Wort vorweg im Fenstertitel.</param>
    public ZeichnungAnzeigeWindow(string dateipfad, string? anzeigename = null, string titelPraefix = "Zeichnung")
    {
        InitializeComponent();
        string verkuerzterName = string.IsNullOrWhiteSpace(anzeigename)
            ? Path.GetFileName(dateipfad) : anzeigename;
        Title = titelPraefix + " - " + verkuerzterName;
        DateinameText.Text = verkuerzterName;
        // The total page count can exceed the number of rendered pages. The header reports that
        // case.
        IReadOnlyList<BitmapSource> seiten = LadeSeiten(dateipfad, out _gesamtSeiten);
        _mehrereSeiten = seiten.Count > 1;
        foreach (BitmapSource seite in seiten)
        {
            SeitenPanel.Children.Add(new Image
            {
                Source = seite,
                // Jede Seite behaelt ihre eigene Pixelgroeße.
                Stretch = Stretch.None,
                Width = seite.PixelWidth,
                Height = seite.PixelHeight,
                Margin = new Thickness(0, 0, 0, _mehrereSeiten ? AbstandZwischenSeiten : 0),
            });
            // Example with pages 800×1100 and 600×900: width 800, height 1100+8+900+8 = 2016.
            _inhaltBreite = Math.Max(_inhaltBreite, seite.PixelWidth);
            _inhaltHoehe += seite.PixelHeight + (_mehrereSeiten ? AbstandZwischenSeiten : 0);
        }
        if (_gesamtSeiten > seiten.Count)
        {
            SeitenText.Text = "  (erste " + seiten.Count.ToString() + " von " + _gesamtSeiten.ToString() + " Seiten)";
        }
        else if (_mehrereSeiten)
        {
            SeitenText.Text = $"  ({seiten.Count} Seiten)";
        }
        // Die Zoomstufe wird einmalig beim Oeffnen an die Fenstergroeße angepasst; spaeteres
        // Aendern der Fenstergroeße aendert die Zoomstufe nicht.
        Loaded += (_, _) => AnFensterAnpassen();
    }

    /// <summary>
    /// PDF wird seitenweise gerendert (PdfSeitenRenderer) und jede Seite einzeln angezeigt.
    /// Pixelbilder (PNG/JPG/BMP/GIF) werden als einzelne Seite geladen. Waehrend des Ladens
    /// wird der Wartecursor angezeigt.
    /// </summary>
    private static IReadOnlyList<BitmapSource> LadeSeiten(string dateipfad, out int gesamtSeiten)
    {
        // Images always count as one page. Only the PDF path overwrites this value.
        gesamtSeiten = 1;
        // The finally block resets the cursor even when loading throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            if (string.Equals(Path.GetExtension(dateipfad), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return PdfSeitenRenderer.RendereSeiten(dateipfad, out gesamtSeiten);
            }
            // OnLoad liest die Datei sofort vollstaendig ein und gibt sie danach wieder frei.
            var bild = new BitmapImage();
            bild.BeginInit();
            bild.CacheOption = BitmapCacheOption.OnLoad;
            // This ignores any cached bitmap for the same URI, so a file changed on disk is read
            // again.
            bild.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // A relative path throws UriFormatException here.
            bild.UriSource = new Uri(dateipfad, UriKind.Absolute);
            bild.EndInit();
            // Freezing makes the bitmap immutable and usable from other threads.
            bild.Freeze();
            return [bild];
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Passt die Zoomstufe einmalig so an, dass der Inhalt in den sichtbaren Bereich
    /// passt - bei mehreren Seiten genügt die Breite,
    /// bei einem Einzelbild gilt die gleiche Streckung in beide Richtungen.
    /// </summary>
    private void AnFensterAnpassen()
    {
        // No pages means zero size. Returning here avoids dividing by zero.
        if (_inhaltBreite <= 0 || _inhaltHoehe <= 0)
        {
            return;
        }
        double verfuegbareBreite = Scroller.ActualWidth - (_mehrereSeiten ? 24 : 4);
        double verfuegbareHoehe = Scroller.ActualHeight - 4;
        // Before layout completes, the actual sizes can still be zero.
        if (verfuegbareBreite <= 0 || verfuegbareHoehe <= 0)
        {
            return;
        }
        // Example with one image: 976×696 available and a 2000×1000 image gives min(0.488, 0.696)
        // = 0.488.
        double passend = _mehrereSeiten
            ? verfuegbareBreite / _inhaltBreite
            : Math.Min(verfuegbareBreite / _inhaltBreite, verfuegbareHoehe / _inhaltHoehe);
        passend = Math.Clamp(passend, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = passend;
        ZoomTransform.ScaleY = passend;
    }

    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Mausrad nach vorn vergroeßert, nach hinten verkleinert - begrenzt auf MinZoom bis MaxZoom.
        double faktor = e.Delta > 0 ? ZoomFaktorProSchritt : 1.0 / ZoomFaktorProSchritt;
        // ScaleX stands for the current zoom, because ScaleX and ScaleY are always set to the same
        // value.
        double neuerMassstab = Math.Clamp(ZoomTransform.ScaleX * faktor, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = neuerMassstab;
        ZoomTransform.ScaleY = neuerMassstab;
        // Marking the event handled keeps the ScrollViewer from also scrolling on the wheel.
        e.Handled = true;
    }

    // Verschieben der Ansicht durch Ziehen mit gedrueckter linker Maustaste.
    private void SeitenPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _wirdVerschoben = true;
        _verschiebenStart = e.GetPosition(Scroller);
        _scrollStartHorizontal = Scroller.HorizontalOffset;
        _scrollStartVertikal = Scroller.VerticalOffset;
        // Capture keeps MouseMove and MouseLeftButtonUp arriving when the cursor leaves the panel
        // mid-drag.
        SeitenPanel.CaptureMouse();
    }

    private void SeitenPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _wirdVerschoben = false;
        SeitenPanel.ReleaseMouseCapture();
    }

    private void SeitenPanel_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_wirdVerschoben)
        {
            return;
        }
        // Positions are taken relative to the Scroller, not the panel. The panel itself moves and
        // scales while dragging, which would feed back into the offset.
        Point aktuell = e.GetPosition(Scroller);
        // Dragging right moves the content right, so the offset shrinks by the same distance.
        Scroller.ScrollToHorizontalOffset(_scrollStartHorizontal - (aktuell.X - _verschiebenStart.X));
        Scroller.ScrollToVerticalOffset(_scrollStartVertikal - (aktuell.Y - _verschiebenStart.Y));
    }
}
