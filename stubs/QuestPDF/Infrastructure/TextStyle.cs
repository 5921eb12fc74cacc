// Stand-in for QuestPDF (not served by any registry here): an immutable text style; unset values inherit.
namespace QuestPDF.Infrastructure;

public sealed record TextStyle
{
    internal float? Size { get; init; }
    internal Color? FontColor { get; init; }
    internal Color? BackgroundColor { get; init; }
    internal string? FontFamily { get; init; }
    internal int? FontWeight { get; init; }
    internal bool? IsItalic { get; init; }
    internal bool? HasUnderline { get; init; }
    internal bool? HasStrikethrough { get; init; }
    internal float? LineHeight { get; init; }
    internal float? LetterSpacing { get; init; }

    public static TextStyle Default { get; } = new();

    /// <summary>Values set here win; unset ones come from <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        FontColor = FontColor ?? parent.FontColor,
        BackgroundColor = BackgroundColor ?? parent.BackgroundColor,
        FontFamily = FontFamily ?? parent.FontFamily,
        FontWeight = FontWeight ?? parent.FontWeight,
        IsItalic = IsItalic ?? parent.IsItalic,
        HasUnderline = HasUnderline ?? parent.HasUnderline,
        HasStrikethrough = HasStrikethrough ?? parent.HasStrikethrough,
        LineHeight = LineHeight ?? parent.LineHeight,
        LetterSpacing = LetterSpacing ?? parent.LetterSpacing,
    };
}
