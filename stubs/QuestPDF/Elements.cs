// Stand-in for QuestPDF (not served by NuGet here): the element tree behind the fluent API.
// Each element measures itself in a given space (Wrap: nothing fits, Partial: a part fits and the
// rest goes to the next page, Full: everything fits) and draws the part that fits, remembering where
// it stopped. Not the QuestPDF library.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Elements
{
    internal enum Fit { Wrap, Partial, Full }

    internal readonly record struct Plan(Fit Kind, float W, float H)
    {
        public static Plan Wrap => new(Fit.Wrap, 0, 0);
    }

    internal enum SizeKind { Constant, Relative, Auto }

    /// <summary>Per-page layout state shared by all elements.</summary>
    internal sealed class Ctx
    {
        public const float Eps = 0.01f;
        public required FontSet Fonts { get; init; }
        public SKCanvas? Canvas { get; set; }
        public int PageNumber { get; set; }
        public int TotalPages { get; set; }
        public TextStyle DefaultStyle { get; set; } = TextStyle.Default;
        /// <summary>Set when the content wrapped on an empty page: EnsureSpace then lets it through.</summary>
        public bool Force { get; set; }
    }

    internal abstract class Element
    {
        public abstract Plan Measure(Ctx c, float w, float h);
        public abstract void Draw(Ctx c, float x, float y, float w, float h);
        protected virtual IEnumerable<Element> Kids => [];
        protected virtual void ResetSelf() { }

        /// <summary>Forgets what was drawn, so the element lays out again from its start.</summary>
        public void Reset()
        {
            ResetSelf();
            foreach (var kid in Kids)
                kid.Reset();
        }

        protected static SKPaint Paint(Color color) => new() { Color = new SKColor(color.Argb), IsAntialias = true };
    }

    /// <summary>An IContainer: holds at most one element; empty it takes no space.</summary>
    internal sealed class Slot : Element, IContainer
    {
        public Element? Child { get; set; }
        public Element? Owner { get; init; }

        public override Plan Measure(Ctx c, float w, float h) => Child?.Measure(c, w, h) ?? new Plan(Fit.Full, 0, 0);
        public override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
        protected override IEnumerable<Element> Kids => Child is null ? [] : [Child];
    }

    /// <summary>An element with one inner slot, returned to the caller to go on with the chain.</summary>
    internal abstract class Wrapper : Element
    {
        public Slot Inner { get; }
        protected Wrapper() => Inner = new Slot { Owner = this };
        public override Plan Measure(Ctx c, float w, float h) => Inner.Measure(c, w, h);
        public override void Draw(Ctx c, float x, float y, float w, float h) => Inner.Draw(c, x, y, w, h);
        protected override IEnumerable<Element> Kids => [Inner];
    }

    internal sealed class PaddingElement(float left, float top, float right, float bottom) : Wrapper
    {
        public override Plan Measure(Ctx c, float w, float h)
        {
            var iw = w - left - right;
            var ih = h - top - bottom;
            if (iw < -Ctx.Eps || ih < -Ctx.Eps)
                return Plan.Wrap;
            var p = Inner.Measure(c, Math.Max(0, iw), Math.Max(0, ih));
            return p.Kind == Fit.Wrap ? Plan.Wrap : p with { W = p.W + left + right, H = p.H + top + bottom };
        }

        public override void Draw(Ctx c, float x, float y, float w, float h) =>
            Inner.Draw(c, x + left, y + top, Math.Max(0, w - left - right), Math.Max(0, h - top - bottom));
    }

    internal sealed class BackgroundElement(Color color) : Wrapper
    {
        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            if (c.Canvas is not null)
            {
                using var paint = Paint(color);
                c.Canvas.DrawRect(SKRect.Create(x, y, w, h), paint);
            }
            Inner.Draw(c, x, y, w, h);
        }
    }

    /// <summary>Border lines centred on the edges of the box; black unless BorderColor is set.</summary>
    internal sealed class BorderElement(float left, float top, float right, float bottom) : Wrapper
    {
        public Color Color { get; set; } = Colors.Black;

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            Inner.Draw(c, x, y, w, h);
            if (c.Canvas is null)
                return;
            using var paint = Paint(Color);
            float x0 = x - left / 2, x1 = x + w + right / 2, y0 = y - top / 2, y1 = y + h + bottom / 2;
            if (top > 0) c.Canvas.DrawRect(new SKRect(x0, y0, x1, y + top / 2), paint);
            if (bottom > 0) c.Canvas.DrawRect(new SKRect(x0, y + h - bottom / 2, x1, y1), paint);
            if (left > 0) c.Canvas.DrawRect(new SKRect(x0, y0, x + left / 2, y1), paint);
            if (right > 0) c.Canvas.DrawRect(new SKRect(x + w - right / 2, y0, x1, y1), paint);
        }
    }

    /// <summary>Places the child at its own size: horizontally (0 left .. 1 right) and/or vertically.</summary>
    internal sealed class AlignElement(float? horizontal, float? vertical) : Wrapper
    {
        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var p = Inner.Measure(c, w, h);
            if (p.Kind == Fit.Wrap)
                return;
            var cw = horizontal.HasValue ? Math.Min(p.W, w) : w;
            var ch = vertical.HasValue ? Math.Min(p.H, h) : h;
            Inner.Draw(c, x + (w - cw) * (horizontal ?? 0), y + (h - ch) * (vertical ?? 0), cw, ch);
        }
    }

    /// <summary>Width (exact, at most the space given), Height (exact), MaxHeight.</summary>
    internal sealed class ConstrainElement : Wrapper
    {
        public float? Width { get; init; }
        public float? Height { get; init; }
        public float? MaxHeight { get; init; }

        /// <summary>
        /// A Width larger than the space given is cut down to that space in this stub, while
        /// QuestPDF's width constraint then reports that the content does not fit.
        /// </summary>
        private float InnerW(float w) => Width.HasValue ? Math.Min(Width.Value, w) : w;
        private float InnerH(float h) => Height ?? Math.Min(h, MaxHeight ?? float.PositiveInfinity);

        public override Plan Measure(Ctx c, float w, float h)
        {
            if (Height > h + Ctx.Eps)
                return Plan.Wrap;
            var p = Inner.Measure(c, InnerW(w), InnerH(h));
            if (p.Kind == Fit.Wrap)
                return Plan.Wrap;
            return p with { W = Width.HasValue ? InnerW(w) : p.W, H = Height ?? p.H };
        }

        public override void Draw(Ctx c, float x, float y, float w, float h) => Inner.Draw(c, x, y, InnerW(w), InnerH(h));
    }

    /// <summary>Goes to the next page when it would be split with less than minHeight left.</summary>
    internal sealed class EnsureSpaceElement(float minHeight) : Wrapper
    {
        public override Plan Measure(Ctx c, float w, float h)
        {
            var p = Inner.Measure(c, w, h);
            return p.Kind == Fit.Partial && h < minHeight - Ctx.Eps && !c.Force ? Plan.Wrap : p;
        }
    }

    /// <summary>Never split: what does not fit whole goes to the next page (or fails on an empty one).</summary>
    internal sealed class ShowEntireElement : Wrapper
    {
        public override Plan Measure(Ctx c, float w, float h)
        {
            var p = Inner.Measure(c, w, h);
            return p.Kind == Fit.Partial ? Plan.Wrap : p;
        }
    }

    internal sealed class PageBreakElement : Element
    {
        private bool _done;
        public override Plan Measure(Ctx c, float w, float h) => new(_done ? Fit.Full : Fit.Partial, 0, 0);
        public override void Draw(Ctx c, float x, float y, float w, float h) => _done = true;
        protected override void ResetSelf() => _done = false;
    }

    internal sealed class LineElement(float thickness) : Element
    {
        public override Plan Measure(Ctx c, float w, float h) =>
            thickness > h + Ctx.Eps ? Plan.Wrap : new(Fit.Full, float.IsInfinity(w) ? 0 : w, thickness);

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            if (c.Canvas is null)
                return;
            using var paint = Paint(Colors.Black);
            c.Canvas.DrawRect(SKRect.Create(x, y, w, thickness), paint);
        }
    }

    /// <summary>Stacks items; breaks between items or inside the item that does not fit.</summary>
    internal sealed class ColumnElement : Element
    {
        public List<Slot> Items { get; } = new();
        private int _current;

        public override Plan Measure(Ctx c, float w, float h)
        {
            float used = 0, width = 0;
            for (var i = _current; i < Items.Count; i++)
            {
                var p = Items[i].Measure(c, w, Math.Max(0, h - used));
                if (p.Kind == Fit.Wrap)
                    return used <= 0 ? Plan.Wrap : new Plan(Fit.Partial, width, used);
                width = Math.Max(width, p.W);
                used += p.H;
                if (p.Kind == Fit.Partial)
                    return new Plan(Fit.Partial, width, used);
            }
            return new Plan(Fit.Full, width, used);
        }

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            float used = 0;
            while (_current < Items.Count)
            {
                var item = Items[_current];
                var p = item.Measure(c, w, Math.Max(0, h - used));
                if (p.Kind == Fit.Wrap)
                    return;
                item.Draw(c, x, y + used, w, p.H);
                used += p.H;
                if (p.Kind == Fit.Partial)
                    return;
                _current++;
            }
        }

        protected override IEnumerable<Element> Kids => Items;
        protected override void ResetSelf() => _current = 0;
    }

    /// <summary>Splits the width: constant items, then auto items (their natural width), the rest by
    /// relative weight. A row is never split across pages.</summary>
    internal sealed class RowElement : Element
    {
        public List<(SizeKind Kind, float Value, Slot Slot)> Items { get; } = new();

        private float[] Widths(Ctx c, float w, float h)
        {
            var widths = new float[Items.Count];
            float fixedWidth = 0, weights = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var (kind, value, slot) = Items[i];
                if (kind == SizeKind.Constant) widths[i] = value;
                else if (kind == SizeKind.Auto) widths[i] = slot.Measure(c, float.PositiveInfinity, h).W;
                else weights += value;
                fixedWidth += widths[i];
            }
            var rest = float.IsInfinity(w) ? 0 : Math.Max(0, w - fixedWidth);
            for (var i = 0; i < Items.Count; i++)
                if (Items[i].Kind == SizeKind.Relative)
                    widths[i] = weights > 0 ? rest * Items[i].Value / weights : 0;
            return widths;
        }

        public override Plan Measure(Ctx c, float w, float h)
        {
            var widths = Widths(c, w, h);
            float height = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var p = Items[i].Slot.Measure(c, widths[i], h);
                if (p.Kind != Fit.Full)
                    return Plan.Wrap;
                height = Math.Max(height, p.H);
            }
            return new Plan(Fit.Full, widths.Sum(), height);
        }

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var widths = Widths(c, w, h);
            for (var i = 0; i < Items.Count; i++)
            {
                Items[i].Slot.Draw(c, x, y, widths[i], h);
                x += widths[i];
            }
        }

        protected override IEnumerable<Element> Kids => Items.Select(i => i.Slot);
    }

    /// <summary>Cells fill the columns row by row; header cells repeat on each page; breaks between rows.</summary>
    internal sealed class TableElement : Element
    {
        public List<(SizeKind Kind, float Value)> Columns { get; } = new();
        public List<Slot> HeaderCells { get; } = new();
        public List<Slot> Cells { get; } = new();
        private int _nextRow;

        private int ColumnCount => Math.Max(1, Columns.Count);
        private int RowCount(List<Slot> cells) => (cells.Count + ColumnCount - 1) / ColumnCount;

        private float[] Widths(float w)
        {
            var widths = new float[ColumnCount];
            if (Columns.Count == 0) { widths[0] = w; return widths; }
            var fixedWidth = Columns.Where(x => x.Kind == SizeKind.Constant).Sum(x => x.Value);
            var weights = Columns.Where(x => x.Kind == SizeKind.Relative).Sum(x => x.Value);
            var rest = Math.Max(0, w - fixedWidth);
            for (var i = 0; i < Columns.Count; i++)
                widths[i] = Columns[i].Kind == SizeKind.Constant ? Columns[i].Value : weights > 0 ? rest * Columns[i].Value / weights : 0;
            return widths;
        }

        /// <summary>Height of one row, or null when a cell does not fit whole.</summary>
        private static float? RowHeight(Ctx c, List<Slot> cells, int row, float[] widths, float h)
        {
            float height = 0;
            for (var j = 0; j < widths.Length && row * widths.Length + j < cells.Count; j++)
            {
                var p = cells[row * widths.Length + j].Measure(c, widths[j], h);
                if (p.Kind != Fit.Full)
                    return null;
                height = Math.Max(height, p.H);
            }
            return height;
        }

        private static void DrawRow(Ctx c, List<Slot> cells, int row, float[] widths, float x, float y, float height)
        {
            for (var j = 0; j < widths.Length && row * widths.Length + j < cells.Count; j++)
            {
                cells[row * widths.Length + j].Draw(c, x, y, widths[j], height);
                x += widths[j];
            }
        }

        /// <summary>Walks header and body rows that fit; draws them when draw is set.</summary>
        private Plan Layout(Ctx c, float x, float y, float w, float h, bool draw)
        {
            var widths = Widths(w);
            var width = widths.Sum();
            float used = 0;
            foreach (var cell in HeaderCells)
                cell.Reset();
            for (var r = 0; r < RowCount(HeaderCells); r++)
            {
                var rh = RowHeight(c, HeaderCells, r, widths, h - used);
                if (rh is null)
                    return Plan.Wrap;
                if (draw) DrawRow(c, HeaderCells, r, widths, x, y + used, rh.Value);
                used += rh.Value;
            }
            var rows = RowCount(Cells);
            for (var r = _nextRow; r < rows; r++)
            {
                var rh = RowHeight(c, Cells, r, widths, h - used);
                if (rh is null)
                    return r == _nextRow && rows > 0 ? Plan.Wrap : new Plan(Fit.Partial, width, used);
                if (draw)
                {
                    DrawRow(c, Cells, r, widths, x, y + used, rh.Value);
                    _nextRow = r + 1;
                }
                used += rh.Value;
            }
            return new Plan(Fit.Full, width, used);
        }

        public override Plan Measure(Ctx c, float w, float h) => Layout(c, 0, 0, w, h, false);
        public override void Draw(Ctx c, float x, float y, float w, float h) => Layout(c, x, y, w, h, true);
        protected override IEnumerable<Element> Kids => HeaderCells.Concat(Cells);
        protected override void ResetSelf() => _nextRow = 0;
    }

    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class TextSpan(SpanKind kind, string text)
    {
        public SpanKind Kind { get; } = kind;
        public string Value { get; } = text;
        public TextStyle Style { get; set; } = TextStyle.Default;
    }

    /// <summary>Spans with their own styles, wrapped on spaces (and at line breaks); splits between lines.</summary>
    internal sealed class TextElement : Element
    {
        private sealed record Run(float X, string Text, SKFont Font, Color Color);
        private sealed class Line
        {
            public List<Run> Runs { get; } = new();
            public float Width, Height, Ascent;
        }

        public List<TextSpan> Spans { get; } = new();
        private int _firstLine;
        private (float W, int Page, int Total, TextStyle Style, List<Line> Lines)? _cache;

        private List<Line> Lines(Ctx c, float maxWidth)
        {
            if (_cache is { } k && k.W == maxWidth && k.Page == c.PageNumber && k.Total == c.TotalPages && k.Style == c.DefaultStyle)
                return k.Lines;

            var lines = new List<Line>();
            var line = new Line();
            lines.Add(line);

            void Grow(SKFont font)
            {
                line.Height = Math.Max(line.Height, font.Spacing);
                line.Ascent = Math.Max(line.Ascent, -font.Metrics.Ascent);
            }

            void NewLine(SKFont font)
            {
                line = new Line();
                lines.Add(line);
                Grow(font);
            }

            void Add(string text, SKFont font, Color color)
            {
                foreach (var (piece, pieceFont) in Pieces(c, text, font))
                {
                    line.Runs.Add(new Run(line.Width, piece, pieceFont, color));
                    line.Width += pieceFont.MeasureText(piece);
                    Grow(pieceFont);
                }
            }

            foreach (var span in Spans)
            {
                var style = span.Style.Over(c.DefaultStyle);
                var font = c.Fonts.Get(style.Size ?? 12, style.IsBold ?? false, style.IsItalic ?? false);
                var color = style.Fill ?? Colors.Black;
                var text = span.Kind switch
                {
                    SpanKind.PageNumber => c.PageNumber.ToString(),
                    SpanKind.TotalPages => c.TotalPages > 0 ? c.TotalPages.ToString() : "999",
                    _ => span.Value,
                };
                Grow(font);
                var spaceWidth = font.MeasureText(" ");
                var paragraphs = text.Replace("\r\n", "\n").Split('\n');
                for (var pi = 0; pi < paragraphs.Length; pi++)
                {
                    if (pi > 0)
                        NewLine(font);
                    var words = paragraphs[pi].Split(' ');
                    for (var wi = 0; wi < words.Length; wi++)
                    {
                        var word = words[wi];
                        var space = wi > 0 && line.Runs.Count > 0;
                        var wordWidth = Width(c, word, font);
                        if (line.Runs.Count > 0 && word.Length > 0 && line.Width + (space ? spaceWidth : 0) + wordWidth > maxWidth + Ctx.Eps)
                        {
                            NewLine(font);
                            space = false;
                        }
                        if (space)
                            Add(" ", font, color);
                        // A word wider than a whole line is broken between characters.
                        while (wordWidth > maxWidth - line.Width + Ctx.Eps && word.Length > 1)
                        {
                            var n = font.BreakText(word, Math.Max(0, maxWidth - line.Width));
                            if (n == 0 && line.Runs.Count > 0) { NewLine(font); continue; }
                            n = Math.Max(1, n);
                            var part = word[..n];
                            Add(part, font, color);
                            NewLine(font);
                            word = word[n..];
                            wordWidth = Width(c, word, font);
                        }
                        Add(word, font, color);
                    }
                }
            }

            // Trailing spaces take no width (they would shift right-aligned text).
            foreach (var l in lines)
            {
                var last = l.Runs.LastOrDefault(r => r.Text.Trim().Length > 0);
                l.Width = last is null ? 0 : last.X + last.Font.MeasureText(last.Text);
            }

            _cache = (maxWidth, c.PageNumber, c.TotalPages, c.DefaultStyle, lines);
            return lines;
        }

        /// <summary>Splits text into pieces of one font each: characters the font lacks get a fallback font.</summary>
        private static IEnumerable<(string Text, SKFont Font)> Pieces(Ctx c, string text, SKFont font)
        {
            var start = 0;
            SKFont? current = null;
            for (var i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                var f = c.Fonts.For(font, char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i) : text[i]);
                if (current is not null && f != current)
                {
                    yield return (text[start..i], current);
                    start = i;
                }
                current = f;
            }
            if (current is not null)
                yield return (text[start..], current);
        }

        private static float Width(Ctx c, string text, SKFont font) => Pieces(c, text, font).Sum(p => p.Font.MeasureText(p.Text));

        private (int Count, float Height) Fitting(List<Line> lines, float h)
        {
            float used = 0;
            var i = _firstLine;
            while (i < lines.Count && used + lines[i].Height <= h + Ctx.Eps)
                used += lines[i++].Height;
            return (i - _firstLine, used);
        }

        public override Plan Measure(Ctx c, float w, float h)
        {
            var lines = Lines(c, w);
            var (count, height) = Fitting(lines, h);
            var width = lines.Max(l => l.Width);
            if (_firstLine + count == lines.Count)
                return new Plan(Fit.Full, width, height);
            return count == 0 ? Plan.Wrap : new Plan(Fit.Partial, width, height);
        }

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var lines = Lines(c, w);
            var (count, _) = Fitting(lines, h);
            foreach (var line in lines.Skip(_firstLine).Take(count))
            {
                if (c.Canvas is not null)
                {
                    foreach (var run in line.Runs)
                    {
                        using var paint = Paint(run.Color);
                        c.Canvas.DrawText(run.Text, x + run.X, y + line.Ascent, SKTextAlign.Left, run.Font, paint);
                    }
                }
                y += line.Height;
            }
            _firstLine += count;
        }

        protected override void ResetSelf() => _firstLine = 0;
    }

    /// <summary>A picture scaled to fit its area (aspect ratio kept), placed top left.</summary>
    internal abstract class PictureElement : Element
    {
        protected abstract SKSize Size { get; }
        protected abstract void Render(SKCanvas canvas, SKRect target);

        private SKSize Fitted(float w, float h)
        {
            var size = Size;
            if (size.Width <= 0 || size.Height <= 0)
                return SKSize.Empty;
            var scale = Math.Min(w / size.Width, h / size.Height);
            if (float.IsInfinity(scale))
                scale = 1;
            return new SKSize(size.Width * scale, size.Height * scale);
        }

        public override Plan Measure(Ctx c, float w, float h)
        {
            var size = Fitted(w, h);
            return new Plan(Fit.Full, size.Width, size.Height);
        }

        public override void Draw(Ctx c, float x, float y, float w, float h)
        {
            var size = Fitted(w, h);
            if (c.Canvas is not null && size.Width > 0 && size.Height > 0)
                Render(c.Canvas, SKRect.Create(x, y, size.Width, size.Height));
        }
    }

    internal sealed class SvgElement(string svgText) : PictureElement
    {
        private SKSvg? _svg;
        private SKPicture? Picture
        {
            get
            {
                if (_svg is null)
                {
                    _svg = new SKSvg();
                    _svg.Settings.TypefaceProviders?.Insert(0, new Typefaces());
                    _svg.FromSvg(svgText);
                }
                return _svg.Picture;
            }
        }

        /// <summary>The charts name no font family: their text gets the report font, as in QuestPDF.</summary>
        private sealed class Typefaces : Svg.Skia.TypefaceProviders.ITypefaceProvider
        {
            public SKTypeface? FromFamilyName(string fontFamily, SKFontStyleWeight weight, SKFontStyleWidth width, SKFontStyleSlant slant) =>
                FontSet.Face(weight >= SKFontStyleWeight.SemiBold, slant != SKFontStyleSlant.Upright);
        }

        protected override SKSize Size => Picture?.CullRect.Size ?? SKSize.Empty;

        protected override void Render(SKCanvas canvas, SKRect target)
        {
            var picture = Picture!;
            var bounds = picture.CullRect;
            canvas.Save();
            canvas.Translate(target.Left, target.Top);
            canvas.Scale(target.Width / bounds.Width, target.Height / bounds.Height);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
            canvas.Restore();
        }
    }

    internal sealed class ImageElement(byte[] data) : PictureElement
    {
        private SKImage? _image;
        private bool _decoded;

        private SKImage? Image
        {
            get
            {
                if (!_decoded)
                {
                    // Data that SkiaSharp cannot decode leaves the image null here, so the picture
                    // takes no space and draws nothing, unlike QuestPDF, which throws when the
                    // image cannot be decoded.
                    _image = SKImage.FromEncodedData(data);
                    _decoded = true;
                }
                return _image;
            }
        }

        protected override SKSize Size => Image is { } image ? new SKSize(image.Width, image.Height) : SKSize.Empty;

        protected override void Render(SKCanvas canvas, SKRect target) =>
            canvas.DrawImage(Image!, target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}
