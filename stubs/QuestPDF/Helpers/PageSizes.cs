// Stand-in for QuestPDF (not served by any registry here): page sizes and font names.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public class PageSize
{
    public float Width { get; }
    public float Height { get; }

    public PageSize(float width, float height, Unit unit = Unit.Point)
    {
        Width = width.ToPoints(unit);
        Height = height.ToPoints(unit);
    }

    public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

/// <summary>
/// Only A3 to A6 here; QuestPDF's PageSizes also has others, such as A0 and Letter.
/// </summary>
public static class PageSizes
{
    public static readonly PageSize A3 = new(297, 420, Unit.Millimetre);
    public static readonly PageSize A4 = new(210, 297, Unit.Millimetre);
    public static readonly PageSize A5 = new(148, 210, Unit.Millimetre);
    public static readonly PageSize A6 = new(105, 148, Unit.Millimetre);
}

public static class Fonts
{
    public const string Arial = "Arial";
    public const string Courier = "Courier";
    public const string Verdana = "Verdana";
}
