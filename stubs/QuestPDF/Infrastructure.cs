// Stand-in for QuestPDF (not served by NuGet here): only the types and members MsaTool's reports
// call, under the same names and namespaces. Not the QuestPDF library.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Nothing in this stub reads License, so a PDF is generated whether it is set or not;
        /// QuestPDF throws on generation until a license type is set.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community exists here; QuestPDF also has Professional and Enterprise.
    /// </summary>
    public enum LicenseType { Community }

    /// <summary>
    /// Only points and centimetres exist here; QuestPDF also offers millimetres, metres, inches,
    /// feet and mils.
    /// </summary>
    public enum Unit { Point, Centimetre }

    internal static class Units
    {
        public static float ToPoints(this Unit unit, float value) =>
            unit == Unit.Centimetre ? value * 72f / 2.54f : value;
    }

    /// <summary>An RGB(A) colour.</summary>
    public readonly struct Color
    {
        public uint Argb { get; }
        public Color(uint argb) => Argb = argb;

        /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
        public static implicit operator Color(string hex)
        {
            var h = hex.TrimStart('#');
            var v = Convert.ToUInt32(h, 16);
            return new Color(h.Length <= 6 ? 0xFF000000u | v : v);
        }
    }

    /// <summary>Text style: size, colour, bold, italic. Immutable.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal Color? Fill { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }

        internal static TextStyle Default { get; } = new();

        public TextStyle FontSize(float value) => this with { Size = value };

        /// <summary>Values set here win over those of <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Fill = Fill ?? parent.Fill,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
        };
    }

    /// <summary>A report document; made by <c>Document.Create</c>.</summary>
    public interface IDocument { }

    /// <summary>A slot that takes one element; the fluent extensions fill it.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }
}

namespace QuestPDF.Helpers
{
    public readonly struct PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height) { Width = width; Height = height; }
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }

    /// <summary>The palette values the reports use (Material colours).</summary>
    public static class Colors
    {
        public static readonly Color Black = new(0xFF000000);
        public static readonly Color White = new(0xFFFFFFFF);

        public static class Grey
        {
            public static readonly Color Lighten4 = new(0xFFF5F5F5);
            public static readonly Color Lighten3 = new(0xFFEEEEEE);
            public static readonly Color Darken1 = new(0xFF757575);
            public static readonly Color Darken2 = new(0xFF616161);
            public static readonly Color Darken3 = new(0xFF424242);
        }

        public static class Red
        {
            public static readonly Color Lighten5 = new(0xFFFFEBEE);
            public static readonly Color Lighten4 = new(0xFFFFCDD2);
            public static readonly Color Darken1 = new(0xFFE53935);
            public static readonly Color Darken2 = new(0xFFD32F2F);
        }

        public static class Green
        {
            public static readonly Color Lighten5 = new(0xFFE8F5E9);
            public static readonly Color Lighten4 = new(0xFFC8E6C9);
            public static readonly Color Darken1 = new(0xFF43A047);
            public static readonly Color Darken2 = new(0xFF388E3C);
        }

        public static class Orange
        {
            public static readonly Color Lighten5 = new(0xFFFFF3E0);
            public static readonly Color Lighten4 = new(0xFFFFE0B2);
            public static readonly Color Darken2 = new(0xFFF57C00);
            public static readonly Color Darken3 = new(0xFFEF6C00);
        }

        public static class Blue
        {
            public static readonly Color Lighten5 = new(0xFFE3F2FD);
            public static readonly Color Darken3 = new(0xFF1565C0);
        }
    }
}
