// Stand-in for QuestPDF (not served by any registry here): the fluent extensions that wrap a slot.
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public static class PaddingExtensions
{
    private static IContainer Pad(IContainer c, float l, float t, float r, float b, Unit unit)
        => Container.Put(c, new PaddingElement { Left = l.ToPoints(unit), Top = t.ToPoints(unit), Right = r.ToPoints(unit), Bottom = b.ToPoints(unit) });

    public static IContainer Padding(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, value, value, value, value, unit);
    public static IContainer PaddingHorizontal(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, value, 0, value, 0, unit);
    public static IContainer PaddingVertical(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, value, 0, value, unit);
    public static IContainer PaddingTop(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, value, 0, 0, unit);
    public static IContainer PaddingBottom(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, 0, 0, value, unit);
    public static IContainer PaddingLeft(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, value, 0, 0, 0, unit);
    public static IContainer PaddingRight(this IContainer element, float value, Unit unit = Unit.Point) => Pad(element, 0, 0, value, 0, unit);
}

public static class StyledBoxExtensions
{
    /// <summary>Consecutive box calls (background, borders, colour, corners) style one box.</summary>
    private static StyledBox Box(IContainer c)
        => c is StyledBox { Child: null } box ? box : Container.Put(c, new StyledBox());

    public static IContainer Background(this IContainer element, Color color)
    {
        var box = Box(element);
        box.Background = color;
        return box;
    }

    public static IContainer Border(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var box = Box(element);
        box.BorderLeft = box.BorderTop = box.BorderRight = box.BorderBottom = value.ToPoints(unit);
        return box;
    }

    public static IContainer BorderTop(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var box = Box(element);
        box.BorderTop = value.ToPoints(unit);
        return box;
    }

    public static IContainer BorderBottom(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var box = Box(element);
        box.BorderBottom = value.ToPoints(unit);
        return box;
    }

    public static IContainer BorderLeft(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var box = Box(element);
        box.BorderLeft = value.ToPoints(unit);
        return box;
    }

    public static IContainer BorderRight(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var box = Box(element);
        box.BorderRight = value.ToPoints(unit);
        return box;
    }

    public static IContainer BorderColor(this IContainer element, Color color)
    {
        var box = Box(element);
        box.BorderColor = color;
        return box;
    }

    public static IContainer CornerRadius(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var box = Box(element);
        box.CornerRadius = value.ToPoints(unit);
        return box;
    }

    public static IContainer CornerRadiusTopLeft(this IContainer element, float value, Unit unit = Unit.Point) { var box = Box(element); box.RadiusTopLeft = value.ToPoints(unit); return box; }
    public static IContainer CornerRadiusTopRight(this IContainer element, float value, Unit unit = Unit.Point) { var box = Box(element); box.RadiusTopRight = value.ToPoints(unit); return box; }
    public static IContainer CornerRadiusBottomRight(this IContainer element, float value, Unit unit = Unit.Point) { var box = Box(element); box.RadiusBottomRight = value.ToPoints(unit); return box; }
    public static IContainer CornerRadiusBottomLeft(this IContainer element, float value, Unit unit = Unit.Point) { var box = Box(element); box.RadiusBottomLeft = value.ToPoints(unit); return box; }
}

public static class AlignmentExtensions
{
    private static AlignmentElement Align(IContainer c)
        => c is AlignmentElement { Child: null } a ? a : Container.Put(c, new AlignmentElement());

    public static IContainer AlignLeft(this IContainer element) { var a = Align(element); a.Horizontal = HAlign.Left; return a; }
    public static IContainer AlignCenter(this IContainer element) { var a = Align(element); a.Horizontal = HAlign.Center; return a; }
    public static IContainer AlignRight(this IContainer element) { var a = Align(element); a.Horizontal = HAlign.Right; return a; }
    public static IContainer AlignTop(this IContainer element) { var a = Align(element); a.Vertical = VAlign.Top; return a; }
    public static IContainer AlignMiddle(this IContainer element) { var a = Align(element); a.Vertical = VAlign.Middle; return a; }
    public static IContainer AlignBottom(this IContainer element) { var a = Align(element); a.Vertical = VAlign.Bottom; return a; }
}

public static class ConstrainedExtensions
{
    private static ConstrainedElement Box(IContainer c)
        => c is ConstrainedElement { Child: null } b ? b : Container.Put(c, new ConstrainedElement());

    public static IContainer Width(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var b = Box(element);
        b.MinWidth = b.MaxWidth = value.ToPoints(unit);
        return b;
    }

    public static IContainer MinWidth(this IContainer element, float value, Unit unit = Unit.Point) { var b = Box(element); b.MinWidth = value.ToPoints(unit); return b; }
    public static IContainer MaxWidth(this IContainer element, float value, Unit unit = Unit.Point) { var b = Box(element); b.MaxWidth = value.ToPoints(unit); return b; }

    public static IContainer Height(this IContainer element, float value, Unit unit = Unit.Point)
    {
        var b = Box(element);
        b.MinHeight = b.MaxHeight = value.ToPoints(unit);
        return b;
    }

    public static IContainer MinHeight(this IContainer element, float value, Unit unit = Unit.Point) { var b = Box(element); b.MinHeight = value.ToPoints(unit); return b; }
    public static IContainer MaxHeight(this IContainer element, float value, Unit unit = Unit.Point) { var b = Box(element); b.MaxHeight = value.ToPoints(unit); return b; }
}

public static class ElementExtensions
{
    public static void Element(this IContainer element, Action<IContainer> handler) => handler(element);
    public static IContainer Element(this IContainer element, Func<IContainer, IContainer> handler) => handler(element);

    public static IContainer ShowEntire(this IContainer element) => Container.Put(element, new ShowEntireElement());
    public static IContainer EnsureSpace(this IContainer element, float minHeight = 150) => Container.Put(element, new EnsureSpaceElement { MinHeight = minHeight });
    public static IContainer ShowOnce(this IContainer element) => Container.Put(element, new OnceElement());
    public static IContainer SkipOnce(this IContainer element) => Container.Put(element, new OnceElement { Skip = true });
    public static IContainer ShowIf(this IContainer element, bool condition) => condition ? element : new Container();
    public static void PageBreak(this IContainer element) => Container.Put(element, new PageBreakElement());
    public static IContainer MinimalBox(this IContainer element) => Container.Put(element, new MinimalBoxElement());
    public static IContainer ScaleToFit(this IContainer element) => Container.Put(element, new ScaleToFitElement());
    /// <summary>
    /// Unlike QuestPDF, which also takes an AspectRatioOption (FitWidth by default) to choose which
    /// side the ratio follows, this stub takes the ratio alone.
    /// </summary>
    public static IContainer AspectRatio(this IContainer element, float ratio) => Container.Put(element, new AspectRatioElement { Ratio = ratio });
    public static IContainer Extend(this IContainer element) => Container.Put(element, new ExtendElement { Horizontal = true, Vertical = true });
    public static IContainer ExtendHorizontal(this IContainer element) => Container.Put(element, new ExtendElement { Horizontal = true });
    public static IContainer ExtendVertical(this IContainer element) => Container.Put(element, new ExtendElement { Vertical = true });
    public static IContainer Section(this IContainer element, string sectionName) => Container.Put(element, new SectionElement { Name = sectionName });
    public static IContainer SectionLink(this IContainer element, string sectionName) => Container.Put(element, new SectionLinkElement { Name = sectionName });
    public static IContainer Hyperlink(this IContainer element, string url) => Container.Put(element, new HyperlinkElement { Url = url });

    public static IContainer DefaultTextStyle(this IContainer element, TextStyle textStyle)
        => Container.Put(element, new DefaultTextStyleElement { Style = textStyle });

    public static IContainer DefaultTextStyle(this IContainer element, Func<TextStyle, TextStyle> handler)
        => Container.Put(element, new DefaultTextStyleElement { Style = handler(TextStyle.Default) });
}

public static class RotateExtensions
{
    public static IContainer Rotate(this IContainer element, float angle) => Container.Put(element, new RotateElement { Angle = angle });
    public static IContainer RotateLeft(this IContainer element) => Container.Put(element, new RotateElement { QuarterTurns = -1 });
    public static IContainer RotateRight(this IContainer element) => Container.Put(element, new RotateElement { QuarterTurns = 1 });
}
