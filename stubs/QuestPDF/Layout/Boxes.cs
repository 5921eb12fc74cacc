// Stand-in for QuestPDF (not served by any registry here): single-child layout elements (padding,
// backgrounds and borders, alignment, size constraints, paging controls).
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed class PaddingElement : Container
{
    public float Left, Top, Right, Bottom;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        float iw = Math.Max(0, width - Left - Right), ih = height - Top - Bottom;
        if (ih < -RenderContext.Epsilon && !ctx.Force) return SpacePlan.Wrap();
        var plan = Child?.Measure(ctx, iw, Math.Max(0, ih)) ?? SpacePlan.Full(0, 0);
        if (plan.Kind == SpaceKind.Wrap) return plan;
        return plan with { Width = plan.Width + Left + Right, Height = Math.Min(plan.Height + Top + Bottom, ctx.Force ? height : float.MaxValue) };
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        => Child?.Draw(ctx, x + Left, y + Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
}

/// <summary>Background fill, borders and rounded corners around one child.</summary>
internal sealed class StyledBox : Container
{
    public Color? Background;
    public float BorderLeft, BorderTop, BorderRight, BorderBottom;
    public Color BorderColor = Color.FromHex("#000000");
    public float RadiusTopLeft, RadiusTopRight, RadiusBottomRight, RadiusBottomLeft;

    public float CornerRadius
    {
        set => RadiusTopLeft = RadiusTopRight = RadiusBottomRight = RadiusBottomLeft = value;
    }

    private bool Rounded => RadiusTopLeft > 0 || RadiusTopRight > 0 || RadiusBottomRight > 0 || RadiusBottomLeft > 0;

    private XGraphicsPath Outline(float x, float y, float w, float h)
    {
        float Clamp(float r) => Math.Min(r, Math.Min(w, h) / 2);
        float tl = Clamp(RadiusTopLeft), tr = Clamp(RadiusTopRight), br = Clamp(RadiusBottomRight), bl = Clamp(RadiusBottomLeft);
        var path = new XGraphicsPath();
        if (tl > 0) path.AddArc(x, y, tl * 2, tl * 2, 180, 90);
        path.AddLine(x + tl, y, x + w - tr, y);
        if (tr > 0) path.AddArc(x + w - tr * 2, y, tr * 2, tr * 2, 270, 90);
        path.AddLine(x + w, y + tr, x + w, y + h - br);
        if (br > 0) path.AddArc(x + w - br * 2, y + h - br * 2, br * 2, br * 2, 0, 90);
        path.AddLine(x + w - br, y + h, x + bl, y + h);
        if (bl > 0) path.AddArc(x, y + h - bl * 2, bl * 2, bl * 2, 90, 90);
        path.AddLine(x, y + h - bl, x, y + tl);
        path.CloseFigure();
        return path;
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var g = ctx.Graphics;
        if (g != null && Background is { } bg && bg.Alpha > 0)
        {
            var brush = new XSolidBrush(RenderContext.ToX(bg));
            if (Rounded) g.DrawPath(brush, Outline(x, y, width, height));
            else g.DrawRectangle(brush, x, y, width, height);
        }
        Child?.Draw(ctx, x, y, width, height);
        if (g == null) return;
        bool uniform = BorderLeft > 0 && BorderLeft == BorderTop && BorderLeft == BorderRight && BorderLeft == BorderBottom;
        if (uniform)
        {
            var pen = new XPen(RenderContext.ToX(BorderColor), BorderLeft);
            if (Rounded) g.DrawPath(pen, Outline(x, y, width, height));
            else g.DrawRectangle(pen, x, y, width, height);
            return;
        }
        var color = RenderContext.ToX(BorderColor);
        if (BorderTop > 0) g.DrawLine(new XPen(color, BorderTop), x - BorderLeft / 2, y, x + width + BorderRight / 2, y);
        if (BorderBottom > 0) g.DrawLine(new XPen(color, BorderBottom), x - BorderLeft / 2, y + height, x + width + BorderRight / 2, y + height);
        if (BorderLeft > 0) g.DrawLine(new XPen(color, BorderLeft), x, y - BorderTop / 2, x, y + height + BorderBottom / 2);
        if (BorderRight > 0) g.DrawLine(new XPen(color, BorderRight), x + width, y - BorderTop / 2, x + width, y + height + BorderBottom / 2);
    }
}

internal enum HAlign { None, Left, Center, Right }
internal enum VAlign { None, Top, Middle, Bottom }

/// <summary>Gives the child its own size and places it inside the space drawn.</summary>
internal sealed class AlignmentElement : Container
{
    public HAlign Horizontal;
    public VAlign Vertical;

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        if (Child is null) return;
        var plan = Child.Measure(ctx, width, height);
        if (plan.Kind == SpaceKind.Wrap) return;
        float w = Horizontal == HAlign.None ? width : Math.Min(plan.Width, width);
        float h = Vertical == VAlign.None ? height : Math.Min(plan.Height, height);
        float dx = Horizontal switch { HAlign.Center => (width - w) / 2, HAlign.Right => width - w, _ => 0 };
        float dy = Vertical switch { VAlign.Middle => (height - h) / 2, VAlign.Bottom => height - h, _ => 0 };
        Child.Draw(ctx, x + dx, y + dy, w, h);
    }
}

/// <summary>Width/Height/Min/Max constraints.</summary>
internal sealed class ConstrainedElement : Container
{
    public float? MinWidth, MaxWidth, MinHeight, MaxHeight;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        if (MinWidth > width + RenderContext.Epsilon && !ctx.Force) return SpacePlan.Wrap();
        if (MinHeight > height + RenderContext.Epsilon && !ctx.Force) return SpacePlan.Wrap();
        float w = Math.Min(width, MaxWidth ?? width), h = Math.Min(height, MaxHeight ?? height);
        var plan = Child?.Measure(ctx, w, h) ?? SpacePlan.Full(0, 0);
        if (plan.Kind == SpaceKind.Wrap) return plan;
        float pw = Math.Clamp(plan.Width, Math.Min(MinWidth ?? 0, w), w), ph = Math.Clamp(plan.Height, Math.Min(MinHeight ?? 0, h), h);
        return plan with { Width = MinWidth.HasValue && MinWidth == MaxWidth ? w : pw, Height = ph };
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        float w = Math.Min(width, MaxWidth ?? width), h = Math.Min(height, MaxHeight ?? height);
        Child?.Draw(ctx, x, y, w, h);
    }
}

/// <summary>Takes all the space offered (ExtendHorizontal / ExtendVertical).</summary>
internal sealed class ExtendElement : Container
{
    public bool Horizontal, Vertical;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var plan = base.Measure(ctx, width, height);
        if (plan.Kind == SpaceKind.Wrap) return plan;
        return plan with { Width = Horizontal ? width : plan.Width, Height = Vertical ? height : plan.Height };
    }
}

/// <summary>Draws the child at its own size, top-left.</summary>
internal sealed class MinimalBoxElement : Container
{
    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        if (Child is null) return;
        var plan = Child.Measure(ctx, width, height);
        if (plan.Kind == SpaceKind.Wrap) return;
        Child.Draw(ctx, x, y, plan.Width, plan.Height);
    }
}

/// <summary>Moves the child to the next page rather than split it.</summary>
internal sealed class ShowEntireElement : Container
{
    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var plan = base.Measure(ctx, width, height);
        return plan.Kind == SpaceKind.Partial && !ctx.Force ? SpacePlan.Wrap() : plan;
    }
}

/// <summary>Starts the child on the next page unless at least MinHeight is left here.</summary>
internal sealed class EnsureSpaceElement : Container
{
    public float MinHeight;
    private bool _started;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var plan = base.Measure(ctx, width, height);
        if (!_started && !ctx.Force && plan.Kind == SpaceKind.Partial && height < MinHeight) return SpacePlan.Wrap();
        return plan;
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        _started = true;
        base.Draw(ctx, x, y, width, height);
    }

    protected override void ResetState() => _started = false;
}

internal sealed class PageBreakElement : Element
{
    private bool _done;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
        => _done ? SpacePlan.Full(0, 0) : SpacePlan.Partial(0, 0);

    public override void Draw(RenderContext ctx, float x, float y, float width, float height) => _done = true;

    protected override void ResetState() => _done = false;
}

/// <summary>Sets the text style its descendants inherit.</summary>
internal sealed class DefaultTextStyleElement : Container
{
    public TextStyle Style = TextStyle.Default;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var saved = ctx.Style;
        ctx.Style = Style.Over(saved);
        try { return base.Measure(ctx, width, height); }
        finally { ctx.Style = saved; }
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var saved = ctx.Style;
        ctx.Style = Style.Over(saved);
        try { base.Draw(ctx, x, y, width, height); }
        finally { ctx.Style = saved; }
    }
}

/// <summary>Rotation by any angle around the centre (drawing only) or by quarter turns (layout swaps width and height).</summary>
internal sealed class RotateElement : Container
{
    public float Angle;
    public int QuarterTurns; // -1 left, +1 right

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        if (QuarterTurns == 0) return base.Measure(ctx, width, height);
        var plan = base.Measure(ctx, height, width);
        return plan with { Width = plan.Height, Height = plan.Width };
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var g = ctx.Graphics;
        if (g == null)
        {
            if (QuarterTurns == 0) base.Draw(ctx, x, y, width, height);
            else base.Draw(ctx, x, y, height, width);
            return;
        }
        var state = g.Save();
        if (QuarterTurns == 0)
        {
            g.RotateAtTransform(Angle, new XPoint(x + width / 2, y + height / 2));
            base.Draw(ctx, x, y, width, height);
        }
        else if (QuarterTurns < 0)
        {
            g.TranslateTransform(x, y + height);
            g.RotateTransform(-90);
            base.Draw(ctx, 0, 0, height, width);
        }
        else
        {
            g.TranslateTransform(x + width, y);
            g.RotateTransform(90);
            base.Draw(ctx, 0, 0, height, width);
        }
        g.Restore(state);
    }
}

/// <summary>Scales the child down until it fits.</summary>
internal sealed class ScaleToFitElement : Container
{
    private float FindScale(RenderContext ctx, float width, float height)
    {
        if (Child is null) return 1;
        for (float s = 1; s > 0.05f; s *= 0.9f)
        {
            if (Child.Measure(ctx, width / s, height / s).Kind == SpaceKind.Full) return s;
        }
        return 0.05f;
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        if (Child is null) return SpacePlan.Full(0, 0);
        float s = FindScale(ctx, width, height);
        var plan = Child.Measure(ctx, width / s, height / s);
        return SpacePlan.Full(Math.Min(width, plan.Width * s), Math.Min(height, plan.Height * s));
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        if (Child is null) return;
        float s = FindScale(ctx, width, height);
        var g = ctx.Graphics;
        if (g == null) { Child.Draw(ctx, 0, 0, width / s, height / s); return; }
        var state = g.Save();
        g.TranslateTransform(x, y);
        g.ScaleTransform(s);
        Child.Draw(ctx, 0, 0, width / s, height / s);
        g.Restore(state);
    }
}

/// <summary>Keeps width/height at a fixed ratio.</summary>
internal sealed class AspectRatioElement : Container
{
    public float Ratio = 1;
    public bool FitArea;

    /// <summary>
    /// The height follows from the width unless FitArea shrinks both to fit the height; this stub
    /// has no height-first mode like QuestPDF's AspectRatioOption.FitHeight.
    /// </summary>
    private (float, float) Size(float width, float height)
    {
        float w = width, h = width / Ratio;
        if (FitArea && h > height) { h = height; w = height * Ratio; }
        return (w, h);
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var (w, h) = Size(width, height);
        if (h > height + RenderContext.Epsilon)
        {
            if (!ctx.Force) return SpacePlan.Wrap();
            h = height;
        }
        var plan = Child?.Measure(ctx, w, h) ?? SpacePlan.Full(0, 0);
        return plan.Kind == SpaceKind.Wrap ? plan : plan with { Width = w, Height = h };
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var (w, h) = Size(width, height);
        Child?.Draw(ctx, x, y, w, Math.Min(h, height));
    }
}

/// <summary>Draws the child on the first page it reaches only (ShowOnce) or skips that first page (SkipOnce).</summary>
internal sealed class OnceElement : Container
{
    public bool Skip;
    private int _firstPage;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        bool show = Skip ? _firstPage != 0 && ctx.PageNumber != _firstPage : _firstPage == 0 || ctx.PageNumber == _firstPage;
        return show ? base.Measure(ctx, width, height) : SpacePlan.Full(0, 0);
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        if (_firstPage == 0) _firstPage = ctx.PageNumber;
        bool show = Skip ? ctx.PageNumber != _firstPage : ctx.PageNumber == _firstPage;
        if (show) base.Draw(ctx, x, y, width, height);
    }

    protected override void ResetState() => _firstPage = 0;
}

/// <summary>Marks where a named section starts (for BeginPageNumberOfSection and SectionLink).</summary>
internal sealed class SectionElement : Container
{
    public string Name = "";

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        ctx.Sections.TryAdd(Name, ctx.PageNumber);
        base.Draw(ctx, x, y, width, height);
    }
}

/// <summary>A clickable area leading to the first page of a named section.</summary>
internal sealed class SectionLinkElement : Container
{
    public string Name = "";

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var plan = Child?.Measure(ctx, width, height) ?? SpacePlan.Full(0, 0);
        base.Draw(ctx, x, y, width, height);
        if (ctx.Graphics is { } g && ctx.Page is { } page && ctx.KnownSections.TryGetValue(Name, out var target))
        {
            var rect = new XRect(x, y, width, Math.Min(height, Math.Max(plan.Height, 1)));
            page.AddDocumentLink(new PdfRectangle(g.Transformer.WorldToDefaultPage(rect)), target);
        }
    }
}

/// <summary>A clickable area opening a web address.</summary>
internal sealed class HyperlinkElement : Container
{
    public string Url = "";

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        base.Draw(ctx, x, y, width, height);
        if (ctx.Graphics is { } g && ctx.Page is { } page)
            page.AddWebLink(new PdfRectangle(g.Transformer.WorldToDefaultPage(new XRect(x, y, width, height))), Url);
    }
}
