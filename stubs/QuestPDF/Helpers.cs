// Stand-in for QuestPDF: page sizes, colours and font names NorveVo uses (see README).
namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    /// <summary>Colours as hex strings (Material palette shades).</summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";

        public static class Blue
        {
            public const string Medium = "#2196F3";
            public const string Darken3 = "#1565C0";
        }

        public static class Orange
        {
            public const string Darken2 = "#F57C00";
        }

        public static class Grey
        {
            public const string Medium = "#9E9E9E";
            public const string Lighten2 = "#E0E0E0";
        }
    }

    public static class Fonts
    {
        public const string Arial = "Arial";
    }
}
