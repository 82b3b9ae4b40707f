// Stand-in for QuestPDF (not served by any registry here): the page sizes and colours the generator names.
namespace QuestPDF.Helpers;

public readonly record struct PageSize(float Width, float Height);

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    public static class Blue
    {
        public const string Medium = "#2196F3";
        public const string Darken2 = "#1976D2";
        public const string Lighten4 = "#BBDEFB";
    }

    public static class Grey
    {
        public const string Darken1 = "#757575";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten3 = "#EEEEEE";
    }
}
