// STAND-IN for QuestPDF (see Infrastructure.cs): page sizes and the colour shades the reports name.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points.</summary>
    public class PageSize
    {
        public float Width { get; }
        public float Height { get; }

        public PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 841.9f);
    }

    /// <summary>Material Design shades.</summary>
    public static class Colors
    {
        public static Color White => "#FFFFFF";
        public static Color Black => "#000000";

        public static class Blue
        {
            public static Color Lighten5 => "#E3F2FD";
            public static Color Darken2 => "#1976D2";
        }

        public static class Green
        {
            public static Color Lighten5 => "#E8F5E9";
            public static Color Medium => "#4CAF50";
            public static Color Darken2 => "#388E3C";
        }

        public static class Red
        {
            public static Color Lighten5 => "#FFEBEE";
            public static Color Medium => "#F44336";
            public static Color Darken2 => "#D32F2F";
        }

        public static class Orange
        {
            public static Color Medium => "#FF9800";
            public static Color Darken2 => "#F57C00";
        }

        public static class Grey
        {
            public static Color Lighten4 => "#F5F5F5";
            public static Color Lighten3 => "#EEEEEE";
            public static Color Lighten2 => "#E0E0E0";
            public static Color Medium => "#9E9E9E";
            public static Color Darken1 => "#757575";
            public static Color Darken2 => "#616161";
            public static Color Darken3 => "#424242";
        }
    }
}
