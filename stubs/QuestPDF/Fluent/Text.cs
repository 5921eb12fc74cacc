// Stand-in for QuestPDF (not served by any registry here): text blocks, spans, page numbers and text styles.
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public class TextSpanDescriptor
{
    internal TextStyle Style = TextStyle.Default;
}

public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal Func<int?, string> Formatter = n => n?.ToString() ?? "";

    public TextPageNumberDescriptor Format(Func<int?, string?> formatter)
    {
        Formatter = n => formatter(n) ?? "";
        return this;
    }
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal readonly TextBlockElement Block;
    internal TextBlockDescriptor(TextBlockElement block) => Block = block;

    public TextBlockDescriptor AlignLeft() { Block.Align = HAlign.Left; return this; }
    public TextBlockDescriptor AlignCenter() { Block.Align = HAlign.Center; return this; }
    public TextBlockDescriptor AlignRight() { Block.Align = HAlign.Right; return this; }
    /// <summary>Lines are set flush left (no stretching of spaces in this stand-in).</summary>
    public TextBlockDescriptor Justify() { Block.Align = HAlign.Left; return this; }
    public TextBlockDescriptor ClampLines(int maxLines) { Block.MaxLines = maxLines; return this; }
}

public sealed class TextDescriptor
{
    internal readonly TextBlockElement Block = new();

    public void AlignLeft() => Block.Align = HAlign.Left;
    public void AlignCenter() => Block.Align = HAlign.Center;
    public void AlignRight() => Block.Align = HAlign.Right;
    /// <summary>Lines are set flush left (no stretching of spaces in this stand-in).</summary>
    public void Justify() => Block.Align = HAlign.Left;
    public void ClampLines(int maxLines) => Block.MaxLines = maxLines;

    public void DefaultTextStyle(TextStyle style) => Block.BlockStyle = style;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Block.BlockStyle = handler(TextStyle.Default);

    public TextSpanDescriptor Span(string? text)
    {
        var d = new TextSpanDescriptor();
        Block.Runs.Add(new TextRun { Text = text ?? "", Descriptor = d });
        return d;
    }

    public TextSpanDescriptor Line(string? text) => Span((text ?? "") + "\n");

    public TextSpanDescriptor EmptyLine() => Span("\n");

    /// <summary>An element placed inline in the text, sized by its content.</summary>
    public IContainer Element()
    {
        var slot = new Container();
        Block.Runs.Add(new TextRun { Inline = slot, Descriptor = new TextSpanDescriptor() });
        return slot;
    }

    private TextPageNumberDescriptor Dynamic(Func<RenderContext, int?> value)
    {
        var d = new TextPageNumberDescriptor();
        Block.Runs.Add(new TextRun { Dynamic = ctx => d.Formatter(value(ctx)), Descriptor = d });
        return d;
    }

    public TextPageNumberDescriptor CurrentPageNumber() => Dynamic(ctx => ctx.PageNumber);
    public TextPageNumberDescriptor TotalPages() => Dynamic(ctx => ctx.TotalPages);

    public TextPageNumberDescriptor BeginPageNumberOfSection(string sectionName)
        => Dynamic(ctx => ctx.KnownSections.TryGetValue(sectionName, out var page) ? page : null);
}

public static class TextExtensions
{
    public static TextBlockDescriptor Text(this IContainer element, string? text)
    {
        var block = new TextBlockElement();
        var d = new TextBlockDescriptor(block);
        block.Runs.Add(new TextRun { Text = text ?? "", Descriptor = d });
        Container.Put(element, block);
        return d;
    }

    public static void Text(this IContainer element, Action<TextDescriptor> content)
    {
        var d = new TextDescriptor();
        content(d);
        Container.Put(element, d.Block);
    }
}

public static class TextSpanDescriptorExtensions
{
    private static T With<T>(T d, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        d.Style = change(d.Style);
        return d;
    }

    public static T Style<T>(this T d, TextStyle style) where T : TextSpanDescriptor => With(d, s => style.Over(s));
    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => With(d, s => s.FontSize(value));
    public static T FontColor<T>(this T d, Color color) where T : TextSpanDescriptor => With(d, s => s.FontColor(color));
    public static T BackgroundColor<T>(this T d, Color color) where T : TextSpanDescriptor => With(d, s => s.BackgroundColor(color));
    public static T FontFamily<T>(this T d, params string[] values) where T : TextSpanDescriptor => With(d, s => s.FontFamily(values));
    public static T LineHeight<T>(this T d, float? factor) where T : TextSpanDescriptor => With(d, s => s.LineHeight(factor));
    public static T LetterSpacing<T>(this T d, float factor = 0) where T : TextSpanDescriptor => With(d, s => s.LetterSpacing(factor));
    public static T Italic<T>(this T d, bool value = true) where T : TextSpanDescriptor => With(d, s => s.Italic(value));
    public static T Underline<T>(this T d, bool value = true) where T : TextSpanDescriptor => With(d, s => s.Underline(value));
    public static T Strikethrough<T>(this T d, bool value = true) where T : TextSpanDescriptor => With(d, s => s.Strikethrough(value));
    public static T Light<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.Light());
    public static T NormalWeight<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.NormalWeight());
    public static T Medium<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.Medium());
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.SemiBold());
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.Bold());
    public static T ExtraBold<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.ExtraBold());
    public static T Black<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.Black());
    public static T ExtraBlack<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.ExtraBlack());
}

public static class TextStyleExtensions
{
    public static TextStyle FontSize(this TextStyle s, float value) => s with { Size = value };
    public static TextStyle FontColor(this TextStyle s, Color color) => s with { FontColor = color };
    public static TextStyle BackgroundColor(this TextStyle s, Color color) => s with { BackgroundColor = color };
    /// <summary>
    /// Keeps only the first family name and drops the rest (an empty list gives null), unlike
    /// QuestPDF, which keeps every name given and falls back through them in order for characters
    /// the first font lacks.
    /// </summary>
    public static TextStyle FontFamily(this TextStyle s, params string[] values) => s with { FontFamily = values.FirstOrDefault() };
    public static TextStyle LineHeight(this TextStyle s, float? factor) => s with { LineHeight = factor ?? 1 };
    public static TextStyle LetterSpacing(this TextStyle s, float factor = 0) => s with { LetterSpacing = factor };
    public static TextStyle Italic(this TextStyle s, bool value = true) => s with { IsItalic = value };
    public static TextStyle Underline(this TextStyle s, bool value = true) => s with { HasUnderline = value };
    public static TextStyle Strikethrough(this TextStyle s, bool value = true) => s with { HasStrikethrough = value };
    public static TextStyle Light(this TextStyle s) => s with { FontWeight = 300 };
    public static TextStyle NormalWeight(this TextStyle s) => s with { FontWeight = 400 };
    public static TextStyle Medium(this TextStyle s) => s with { FontWeight = 500 };
    public static TextStyle SemiBold(this TextStyle s) => s with { FontWeight = 600 };
    public static TextStyle Bold(this TextStyle s) => s with { FontWeight = 700 };
    public static TextStyle ExtraBold(this TextStyle s) => s with { FontWeight = 800 };
    public static TextStyle Black(this TextStyle s) => s with { FontWeight = 900 };
    public static TextStyle ExtraBlack(this TextStyle s) => s with { FontWeight = 1000 };
}
