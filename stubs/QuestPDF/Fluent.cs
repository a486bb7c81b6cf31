// Stand-in for QuestPDF (not served by NuGet here): the fluent API the reports call, building the
// element tree of Elements.cs. Not the QuestPDF library.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ElementBase = QuestPDF.Elements.Element;

namespace QuestPDF.Fluent
{
    /// <summary>Keeps the compose handler; it runs only when the PDF is generated.</summary>
    public sealed class Document : IDocument
    {
        internal Action<IDocumentContainer> Handler { get; }
        private Document(Action<IDocumentContainer> handler) => Handler = handler;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);
    }

    /// <summary>
    /// GeneratePdf casts to Document, so in this stub only documents made by Document.Create can be
    /// generated; QuestPDF also generates any class that implements IDocument with its own Compose
    /// method.
    /// </summary>
    public static class GenerateExtensions
    {
        /// <summary>Runs the compose handler, lays the pages out and writes the PDF file.</summary>
        public static void GeneratePdf(this IDocument document, string filePath) =>
            PdfWriter.Write((Document)document, filePath);
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        public List<PageDescriptor> Pages { get; } = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginPoints { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Slot HeaderSlot { get; } = new();
        internal Slot ContentSlot { get; } = new();
        internal Slot FooterSlot { get; } = new();

        public void Size(PageSize pageSize) => PageSize = pageSize;
        public void Margin(float value, Unit unit) => MarginPoints = unit.ToPoints(value);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal ColumnElement Column { get; } = new();

        public IContainer Item()
        {
            var slot = new Slot();
            Column.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal RowElement Row { get; } = new();

        private IContainer Add(SizeKind kind, float value)
        {
            var slot = new Slot();
            Row.Items.Add((kind, value, slot));
            return slot;
        }

        public IContainer RelativeItem(float size = 1) => Add(SizeKind.Relative, size);
        public IContainer ConstantItem(float size) => Add(SizeKind.Constant, size);
        public IContainer AutoItem() => Add(SizeKind.Auto, 0);
    }

    public sealed class TableDescriptor
    {
        internal TableElement Table { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(Table));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

        public IContainer Cell()
        {
            var slot = new Slot();
            Table.Cells.Add(slot);
            return slot;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        public void RelativeColumn(float size = 1) => _table.Columns.Add((SizeKind.Relative, size));
        public void ConstantColumn(float size) => _table.Columns.Add((SizeKind.Constant, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Slot> _cells;
        internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

        public IContainer Cell()
        {
            var slot = new Slot();
            _cells.Add(slot);
            return slot;
        }
    }

    public sealed class TextDescriptor
    {
        internal TextElement Text { get; } = new();

        private TextSpanDescriptor Add(SpanKind kind, string text)
        {
            var span = new TextSpan(kind, text);
            Text.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }

        public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? "");
        public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, "");
        public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, "");
    }

    public sealed class TextSpanDescriptor
    {
        private readonly TextSpan _span;
        internal TextSpanDescriptor(TextSpan span) => _span = span;

        public TextSpanDescriptor FontSize(float value) { _span.Style = _span.Style with { Size = value }; return this; }
        public TextSpanDescriptor FontColor(Color color) { _span.Style = _span.Style with { Fill = color }; return this; }
        public TextSpanDescriptor Bold() { _span.Style = _span.Style with { IsBold = true }; return this; }
        public TextSpanDescriptor Italic() { _span.Style = _span.Style with { IsItalic = true }; return this; }
    }

    /// <summary>Returned by Svg and Image; the picture always scales to fit its area.</summary>
    public sealed class ImageDescriptor
    {
        internal ImageDescriptor() { }
        /// <summary>
        /// This stub offers only FitArea, with an empty body, and scales every picture to its area;
        /// QuestPDF also has FitWidth, FitHeight and FitUnproportionally and applies the one
        /// chosen.
        /// </summary>
        public void FitArea() { }
    }

    public static class ElementExtensions
    {
        private static T Put<T>(IContainer container, T element) where T : ElementBase
        {
            ((Slot)container).Child = element;
            return element;
        }

        private static IContainer Pad(IContainer c, float left, float top, float right, float bottom) =>
            Put(c, new PaddingElement(left, top, right, bottom)).Inner;

        public static IContainer Padding(this IContainer c, float value) => Pad(c, value, value, value, value);
        public static IContainer PaddingTop(this IContainer c, float value) => Pad(c, 0, value, 0, 0);
        public static IContainer PaddingBottom(this IContainer c, float value) => Pad(c, 0, 0, 0, value);
        public static IContainer PaddingLeft(this IContainer c, float value) => Pad(c, value, 0, 0, 0);
        public static IContainer PaddingVertical(this IContainer c, float value) => Pad(c, 0, value, 0, value);
        public static IContainer PaddingHorizontal(this IContainer c, float value) => Pad(c, value, 0, value, 0);

        public static IContainer Background(this IContainer c, Color color) => Put(c, new BackgroundElement(color)).Inner;
        public static IContainer Border(this IContainer c, float value) => Put(c, new BorderElement(value, value, value, value)).Inner;
        public static IContainer BorderBottom(this IContainer c, float value) => Put(c, new BorderElement(0, 0, 0, value)).Inner;

        /// <summary>Colours the border whose inner slot is <paramref name="c"/> (written straight after Border).</summary>
        public static IContainer BorderColor(this IContainer c, Color color)
        {
            if (((Slot)c).Owner is BorderElement border)
                border.Color = color;
            return c;
        }

        public static IContainer AlignCenter(this IContainer c) => Put(c, new AlignElement(0.5f, null)).Inner;
        public static IContainer AlignRight(this IContainer c) => Put(c, new AlignElement(1f, null)).Inner;
        public static IContainer AlignMiddle(this IContainer c) => Put(c, new AlignElement(null, 0.5f)).Inner;

        public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) =>
            Put(c, new ConstrainElement { Width = unit.ToPoints(value) }).Inner;
        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) =>
            Put(c, new ConstrainElement { Height = unit.ToPoints(value) }).Inner;
        public static IContainer MaxHeight(this IContainer c, float value) =>
            Put(c, new ConstrainElement { MaxHeight = value }).Inner;

        public static IContainer EnsureSpace(this IContainer c, float minHeight) => Put(c, new EnsureSpaceElement(minHeight)).Inner;
        public static IContainer ShowEntire(this IContainer c) => Put(c, new ShowEntireElement()).Inner;
        public static void PageBreak(this IContainer c) => Put(c, new PageBreakElement());

        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);
        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

        public static void LineHorizontal(this IContainer c, float thickness) => Put(c, new LineElement(thickness));

        public static ImageDescriptor Svg(this IContainer c, string svg)
        {
            Put(c, new SvgElement(svg));
            return new ImageDescriptor();
        }

        public static ImageDescriptor Image(this IContainer c, byte[] imageData)
        {
            Put(c, new ImageElement(imageData));
            return new ImageDescriptor();
        }

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var descriptor = new TextDescriptor();
            Put(c, descriptor.Text);
            return descriptor.Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            Put(c, descriptor.Text);
            handler(descriptor);
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            Put(c, descriptor.Column);
            handler(descriptor);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            Put(c, descriptor.Row);
            handler(descriptor);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            Put(c, descriptor.Table);
            handler(descriptor);
        }
    }
}
