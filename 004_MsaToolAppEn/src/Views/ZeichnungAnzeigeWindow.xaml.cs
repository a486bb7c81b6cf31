using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MsaTool.App.En.Common;

namespace MsaTool.App.En.Views;

/// <summary>
/// Zoomable/movable view for a PDF or image - the measuring principle, the mold drawing,
/// or anything else opened from the setup page. Zoom with the mouse wheel, move with a
/// left-click-and-drag; the view is fitted to the window when it opens. Loading runs under
/// a busy cursor.
/// </summary>
public partial class ZeichnungAnzeigeWindow : Window
{
    private const double ZoomFaktorProSchritt = 1.1;
    private const double MinZoom = 0.1;
    private const double MaxZoom = 8;
    /// <summary>
    /// Gap below each page, only applied when more than one page is shown.
    /// </summary>
    private const double AbstandZwischenSeiten = 8;

    private bool _wirdVerschoben;
    private Point _verschiebenStart;
    private double _scrollStartHorizontal;
    private double _scrollStartVertikal;
    /// <summary>
    /// Content size at zoom 1, summed from the page images; used to fit the view once the window is
    /// laid out.
    /// </summary>
    private double _inhaltBreite;
    private double _inhaltHoehe;
    private bool _mehrereSeiten;
    private int _gesamtSeiten;

    public ZeichnungAnzeigeWindow(string dateipfad, string? anzeigename = null,
        string titelPraefix = "Drawing")
    {
        InitializeComponent();
        var name = string.IsNullOrWhiteSpace(anzeigename) ? Path.GetFileName(dateipfad) : anzeigename;
        Title = titelPraefix + " - " + name;
        DateinameText.Text = name;

        var bilder = LadeSeiten(dateipfad, out _gesamtSeiten);
        _mehrereSeiten = bilder.Count > 1;
        foreach (var bild in bilder)
        {
            SeitenPanel.Children.Add(new Image
            {
                Source = bild,
                Stretch = Stretch.None,
                Width = bild.PixelWidth,
                Height = bild.PixelHeight,
                Margin = new Thickness(0, 0, 0, _mehrereSeiten ? AbstandZwischenSeiten : 0)
            });
            _inhaltBreite = Math.Max(_inhaltBreite, bild.PixelWidth);
            // The gap is counted after every page, e.g. two pages of 800 give 800 + 8 + 800 + 8 =
            // 1616.
            _inhaltHoehe += bild.PixelHeight + (_mehrereSeiten ? AbstandZwischenSeiten : 0);
        }

        // The renderer may return fewer pages than the document has; the label then states how
        // many were loaded.
        if (_gesamtSeiten > bilder.Count)
            SeitenText.Text = "  (first " + bilder.Count + " of " + _gesamtSeiten + " pages)";
        else if (_mehrereSeiten)
            SeitenText.Text = "  (" + bilder.Count + " pages)";

        // Fitting waits for Loaded because the scroller has no actual size before layout.
        Loaded += (_, _) => AnFensterAnpassen();
    }

    // A PNG/JPG is just the one page; a PDF is rendered page by page, which can take a few
    // seconds - hence the busy cursor while loading.
    private static IReadOnlyList<BitmapSource> LadeSeiten(string dateipfad, out int gesamtSeiten)
    {
        gesamtSeiten = 1;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            if (string.Equals(Path.GetExtension(dateipfad), ".pdf", StringComparison.OrdinalIgnoreCase))
                return PdfSeitenRenderer.RendereSeiten(dateipfad, out gesamtSeiten);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit, so the file is not kept open afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.UriSource = new Uri(dateipfad, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return new[] { bitmap };
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void AnFensterAnpassen()
    {
        // Nothing loaded or zero-size pages: the zoom stays as it is, which avoids dividing by
        // zero.
        if (_inhaltBreite <= 0 || _inhaltHoehe <= 0) return;
        // Margins keep the fitted content clear of the edges; multi-page views reserve more width
        // because their height will scroll.
        var breite = Scroller.ActualWidth - (_mehrereSeiten ? 24 : 4);
        var hoehe = Scroller.ActualHeight - 4;
        if (breite <= 0 || hoehe <= 0) return;
        // Several pages: width from the start instead of height, so the page is readable and
        // can be zoomed/scrolled through, rather than being scaled to the window height.
        var zoom = _mehrereSeiten
            ? breite / _inhaltBreite
            : Math.Min(breite / _inhaltBreite, hoehe / _inhaltHoehe);
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = zoom;
        ZoomTransform.ScaleY = zoom;
    }

    private void Scroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // One step per wheel event in either direction, e.g. 1.0, 1.1, 1.21 going in, dividing by
        // 1.1 going out, held within 0.1 to 8.
        var faktor = e.Delta > 0 ? ZoomFaktorProSchritt : 1.0 / ZoomFaktorProSchritt;
        var neuerZoom = Math.Clamp(ZoomTransform.ScaleX * faktor, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = neuerZoom;
        ZoomTransform.ScaleY = neuerZoom;
        // Marked handled so the scroller does not also scroll on the same wheel event.
        e.Handled = true;
    }

    private void SeitenPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _wirdVerschoben = true;
        _verschiebenStart = e.GetPosition(Scroller);
        _scrollStartHorizontal = Scroller.HorizontalOffset;
        _scrollStartVertikal = Scroller.VerticalOffset;
        // Capture keeps move and button-up events arriving while the pointer leaves the panel
        // during a drag.
        SeitenPanel.CaptureMouse();
    }

    private void SeitenPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _wirdVerschoben = false;
        SeitenPanel.ReleaseMouseCapture();
    }

    private void SeitenPanel_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_wirdVerschoben) return;
        var position = e.GetPosition(Scroller);
        // Offsets are computed from the drag start, not step by step: dragging 50 right puts the
        // view 50 left of where it began.
        Scroller.ScrollToHorizontalOffset(_scrollStartHorizontal - (position.X - _verschiebenStart.X));
        Scroller.ScrollToVerticalOffset(_scrollStartVertikal - (position.Y - _verschiebenStart.Y));
    }
}
