// Stand-in for QuestPDF written for this project (PelraLio): it keeps the names the app calls and
// draws with PDFsharp. This file holds the settings, enums, page sizes, colours and text styles.
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Kept so the callers compile; this library has no licensing and ignores it.</summary>
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>Every length in this library is in points (1/72 inch).</summary>
    public enum Unit { Point }

    /// <summary>A slot that receives exactly one element through the QuestPDF.Fluent extension methods.</summary>
    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    /// <summary>Immutable text style; every unset value is inherited from the enclosing style.</summary>
    public sealed class TextStyle
    {
        internal float? Size, Height;
        internal int? Weight; // 400 regular, 600 semibold, 700 bold
        internal bool? IsItalic;
        internal string? Color, Family;

        internal static readonly TextStyle Empty = new();
        internal static readonly TextStyle Default = new() { Size = 12, Weight = 400, IsItalic = false, Color = "#000000", Family = "Inter" };

        private TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }

        public TextStyle FontSize(float value) => With(s => s.Size = value);
        /// <summary>Stored, but every family is drawn with Inter (see FontLoader).</summary>
        public TextStyle FontFamily(string value) => With(s => s.Family = value);
        /// <summary>Line height as a multiple of the font size.</summary>
        public TextStyle LineHeight(float value) => With(s => s.Height = value);
        internal TextStyle Weighted(int weight) => With(s => s.Weight = weight);
        internal TextStyle Italicised() => With(s => s.IsItalic = true);
        internal TextStyle Coloured(string color) => With(s => s.Color = color);

        /// <summary>Returns this style with the unset values taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, Height = Height ?? parent.Height, Weight = Weight ?? parent.Weight,
            IsItalic = IsItalic ?? parent.IsItalic, Color = Color ?? parent.Color, Family = Family ?? parent.Family,
        };
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        internal readonly float Width, Height;
        public PageSize(float width, float height) { Width = width; Height = height; }
    }

    public static class PageSizes
    {
        /// <summary>210 × 297 mm.</summary>
        public static PageSize A4 => new(595.28f, 841.89f);
    }

    /// <summary>Hex colours, from the Material palette.</summary>
    public static class Colors
    {
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Lighten2 = "#E0E0E0";
            public const string Medium = "#9E9E9E";
            public const string Darken1 = "#757575";
        }
    }
}
