using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using PDFtoImage;
using SkiaSharp;

namespace MsaTool.App.Common;

/// <summary>
/// Rendert die Seiten einer PDF-Datei als Bitmaps für die interne Anzeige (ZeichnungAnzeigeWindow).
/// Angezeigt werden höchstens <see cref="MaxAnzeigeSeiten"/> Seiten. Beide Apps nutzen diese Datei.
/// </summary>
public static class PdfSeitenRenderer
{
    /// <summary>Höchstzahl intern angezeigter Seiten (DrawingViewer nennt diese Grenze im Dialog).</summary>
    public const int MaxAnzeigeSeiten = 10;

    // Auflösung der gerenderten Seiten; das Fenster passt die Zoomstufe danach an.
    private const int AnzeigeDpi = 150;

    /// <summary>Seitenzahl der PDF-Datei; wirft bei unlesbarer oder beschädigter Datei.</summary>
    public static int ErmittleSeitenzahl(string dateipfad)
    {
        return Conversion.GetPageCount(File.ReadAllBytes(dateipfad));
    }

    /// <summary>True, wenn die PDF mehr Seiten hat, als intern angezeigt werden.</summary>
    public static bool UeberschreitetAnzeigegrenze(int seitenzahl) => seitenzahl > MaxAnzeigeSeiten;

    /// <summary>
    /// Rendert die ersten (höchstens <see cref="MaxAnzeigeSeiten"/>) Seiten; <paramref name="gesamtSeiten"/>
    /// erhält die Seitenzahl der ganzen Datei. Die Bitmaps sind eingefroren.
    /// </summary>
    public static IReadOnlyList<BitmapSource> RendereSeiten(string dateipfad, out int gesamtSeiten)
    {
        var pdf = File.ReadAllBytes(dateipfad);
        gesamtSeiten = Conversion.GetPageCount(pdf);
        var anzahl = Math.Min(gesamtSeiten, MaxAnzeigeSeiten);
        var seiten = new List<BitmapSource>(anzahl);
        for (var i = 0; i < anzahl; i++)
        {
            using SKBitmap bitmap = Conversion.ToImage(pdf, page: i, options: new RenderOptions(Dpi: AnzeigeDpi));
            seiten.Add(ZuBitmapSource(bitmap));
        }
        return seiten;
    }

    // Über PNG umkopiert, damit das Pixelformat von SkiaSharp keine Rolle spielt.
    private static BitmapSource ZuBitmapSource(SKBitmap bitmap)
    {
        using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var bild = new BitmapImage();
        bild.BeginInit();
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.StreamSource = new MemoryStream(png.ToArray());
        bild.EndInit();
        bild.Freeze();
        return bild;
    }
}
