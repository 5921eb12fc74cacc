// Stand-in for QuestPDF (not served by any registry here): the layout core. Every element measures
// itself in the space it is offered, then draws what fits and remembers where it stopped, so the
// next page carries on from there.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal enum SpaceKind { Wrap, Partial, Full }

internal readonly record struct SpacePlan(SpaceKind Kind, float Width, float Height)
{
    public static SpacePlan Wrap() => new(SpaceKind.Wrap, 0, 0);
    public static SpacePlan Full(float w, float h) => new(SpaceKind.Full, w, h);
    public static SpacePlan Partial(float w, float h) => new(SpaceKind.Partial, w, h);
}

internal sealed class RenderContext
{
    public const float Epsilon = 0.01f;

    /// <summary>Null during the first (counting) pass: nothing is drawn then.</summary>
    public XGraphics? Graphics;
    public PdfPage? Page;
    public readonly XGraphics Measurer = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
    public int PageNumber;
    public int TotalPages;
    /// <summary>First page of each named section, as found by the previous pass.</summary>
    public Dictionary<string, int> KnownSections = new();
    public Dictionary<string, int> Sections = new();
    /// <summary>Set when content does not fit even an empty page: leaves then take what space there is.</summary>
    public bool Force;
    public TextStyle Style = FontSystem.BaseStyle;

    public bool Drawing => Graphics != null;

    public static XColor ToX(Color c) => XColor.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
}

internal abstract class Element
{
    public abstract SpacePlan Measure(RenderContext ctx, float width, float height);
    public abstract void Draw(RenderContext ctx, float x, float y, float width, float height);
    protected virtual void ResetState() { }
    public virtual IEnumerable<Element> Children => Array.Empty<Element>();

    /// <summary>Back to the state before anything was drawn (for the next pass or the next page of a repeated part).</summary>
    public void Reset()
    {
        ResetState();
        foreach (var child in Children) child.Reset();
    }
}

/// <summary>An element with one child slot; the fluent extensions fill the slot.</summary>
internal class Container : Element, IContainer
{
    public Element? Child;

    public override IEnumerable<Element> Children => Child is null ? Array.Empty<Element>() : new[] { Child };

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
        => Child?.Measure(ctx, width, height) ?? SpacePlan.Full(0, 0);

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        => Child?.Draw(ctx, x, y, width, height);

    public static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }
}
