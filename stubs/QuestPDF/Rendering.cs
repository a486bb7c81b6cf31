// Stand-in for QuestPDF (not served by NuGet here): page engine and SkiaSharp back end.
// Not the QuestPDF library.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements
{
    /// <summary>Fonts by size and style: the first family that exists (Lato, QuestPDF's default, then
    /// Arial, Liberation Sans, DejaVu Sans), with synthetic bold/italic when the face lacks the style.</summary>
    internal sealed class FontSet : IDisposable
    {
        private static readonly string[] Families = ["Lato", "Arial", "Liberation Sans", "DejaVu Sans"];
        private readonly Dictionary<(float, bool, bool), SKFont> _fonts = new();
        private readonly Dictionary<(string, float, bool, float, int, SKFontStyleSlant), SKFont> _fallbacks = new();

        public static SKTypeface Face(bool bold, bool italic)
        {
            var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            foreach (var family in Families)
            {
                var face = SKFontManager.Default.MatchFamily(family, style);
                if (face is not null)
                    return face;
            }
            return SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
        }

        public SKFont Get(float size, bool bold, bool italic)
        {
            if (_fonts.TryGetValue((size, bold, italic), out var font))
                return font;
            var face = Face(bold, italic);
            font = new SKFont(face, size)
            {
                Subpixel = true,
                LinearMetrics = true,
                Edging = SKFontEdging.Antialias,
                Embolden = bold && face.FontWeight < (int)SKFontStyleWeight.SemiBold,
                SkewX = italic && face.FontSlant == SKFontStyleSlant.Upright ? -0.2f : 0,
            };
            _fonts[(size, bold, italic)] = font;
            return font;
        }

        /// <summary>The font, or for a character it lacks a font of the same size and style that has it
        /// (QuestPDF falls back to another installed font the same way).</summary>
        public SKFont For(SKFont font, int codepoint)
        {
            if (font.Typeface.ContainsGlyph(codepoint))
                return font;
            var face = SKFontManager.Default.MatchCharacter(null, font.Typeface.FontStyle, null, codepoint);
            if (face is null)
                return font;
            var key = (face.FamilyName, font.Size, font.Embolden, font.SkewX, face.FontWeight, face.FontSlant);
            if (!_fallbacks.TryGetValue(key, out var fallback))
                _fallbacks[key] = fallback = new SKFont(face, font.Size)
                {
                    Subpixel = true, LinearMetrics = true, Edging = SKFontEdging.Antialias, Embolden = font.Embolden, SkewX = font.SkewX,
                };
            return fallback;
        }

        public void Dispose()
        {
            foreach (var font in _fonts.Values.Concat(_fallbacks.Values))
                font.Dispose();
        }
    }

    /// <summary>Lays the page templates out (pass 1 counts the pages for "page n of N") and draws them
    /// into a PDF through SKDocument (pass 2).</summary>
    internal static class PdfWriter
    {
        private const int MaxPages = 5000;

        public static void Write(Document document, string filePath)
        {
            var container = new DocumentContainer();
            document.Handler(container);

            using var fonts = new FontSet();
            var ctx = new Ctx { Fonts = fonts };
            var total = Layout(container.Pages, ctx, null);

            foreach (var page in container.Pages)
            {
                page.HeaderSlot.Reset();
                page.ContentSlot.Reset();
                page.FooterSlot.Reset();
            }
            ctx.TotalPages = total;

            using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            using var pdf = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata
            {
                Creation = DateTime.Now,
                Modified = DateTime.Now,
                RasterDpi = 300,
            });
            Layout(container.Pages, ctx, pdf);
            pdf.Close();
        }

        private static int Layout(List<PageDescriptor> pages, Ctx ctx, SKDocument? pdf)
        {
            var number = 0;
            foreach (var page in pages)
            {
                ctx.DefaultStyle = page.Style;
                float pageW = page.PageSize.Width, pageH = page.PageSize.Height, margin = page.MarginPoints;
                float w = pageW - 2 * margin, h = pageH - 2 * margin;
                while (true)
                {
                    if (++number > MaxPages)
                        throw new InvalidOperationException($"The document exceeds {MaxPages} pages; the layout does not end.");
                    ctx.PageNumber = number;

                    page.HeaderSlot.Reset();
                    page.FooterSlot.Reset();
                    var header = page.HeaderSlot.Measure(ctx, w, h);
                    var footer = page.FooterSlot.Measure(ctx, w, h - header.H);
                    // Layout failures throw InvalidOperationException in this stub, where QuestPDF
                    // throws its DocumentLayoutException.
                    if (header.Kind != Fit.Full || footer.Kind != Fit.Full)
                        throw new InvalidOperationException($"Page {number}: header and footer do not fit on the page.");
                    var contentH = h - header.H - footer.H;

                    ctx.Force = false;
                    var content = page.ContentSlot.Measure(ctx, w, contentH);
                    if (content.Kind == Fit.Wrap)
                    {
                        ctx.Force = true;
                        content = page.ContentSlot.Measure(ctx, w, contentH);
                        if (content.Kind == Fit.Wrap)
                            throw new InvalidOperationException($"Page {number}: content does not fit on an empty page.");
                    }

                    ctx.Canvas = pdf?.BeginPage(pageW, pageH);
                    page.HeaderSlot.Draw(ctx, margin, margin, w, header.H);
                    page.ContentSlot.Draw(ctx, margin, margin + header.H, w, contentH);
                    page.FooterSlot.Draw(ctx, margin, pageH - margin - footer.H, w, footer.H);
                    if (pdf is not null)
                        pdf.EndPage();
                    ctx.Canvas = null;
                    ctx.Force = false;

                    if (content.Kind == Fit.Full)
                        break;
                }
            }
            return number;
        }
    }
}
