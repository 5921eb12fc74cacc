// Stand-in for QuestPDF (not served by any registry here): multi-child layouts (column, row, layers).
namespace QuestPDF.Layout;

/// <summary>Items stacked top to bottom; splits across pages between items or inside an item that splits.</summary>
internal sealed class ColumnElement : Element
{
    public readonly List<Container> Items = new();
    public float Spacing;
    private int _index;

    public override IEnumerable<Element> Children => Items;
    protected override void ResetState() => _index = 0;

    private SpacePlan Layout(RenderContext ctx, float x, float y, float width, float height, bool draw)
    {
        float used = 0, maxWidth = 0;
        bool placed = false;
        int i = _index;
        while (i < Items.Count)
        {
            float gap = placed ? Spacing : 0;
            float avail = height - used - gap;
            if (avail < -RenderContext.Epsilon) return SpacePlan.Partial(maxWidth, used);
            var plan = Items[i].Measure(ctx, width, Math.Max(0, avail));
            if (plan.Kind == SpaceKind.Wrap)
                return placed ? SpacePlan.Partial(maxWidth, used) : SpacePlan.Wrap();
            bool empty = plan.Height <= 0 && plan.Kind == SpaceKind.Full;
            if (!empty) used += gap;
            if (draw) Items[i].Draw(ctx, x, y + used, width, plan.Height);
            used += plan.Height;
            maxWidth = Math.Max(maxWidth, plan.Width);
            if (!empty) placed = true;
            if (plan.Kind == SpaceKind.Partial)
                return SpacePlan.Partial(maxWidth, used);
            i++;
            if (draw) _index = i;
        }
        return SpacePlan.Full(maxWidth, used);
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height) => Layout(ctx, 0, 0, width, height, false);

    public override void Draw(RenderContext ctx, float x, float y, float width, float height) => Layout(ctx, x, y, width, height, true);
}

internal enum RowItemKind { Constant, Relative, Auto }

internal sealed class RowItem : Container
{
    public RowItemKind Kind;
    public float Size;
    public bool Done;
}

/// <summary>Items side by side; each keeps its own progress when the row continues on the next page.</summary>
internal sealed class RowElement : Element
{
    public readonly List<RowItem> Items = new();
    public float Spacing;

    public override IEnumerable<Element> Children => Items;
    protected override void ResetState() { foreach (var item in Items) item.Done = false; }

    private float[] Widths(RenderContext ctx, float width, float height)
    {
        var widths = new float[Items.Count];
        float fixedSum = Spacing * Math.Max(0, Items.Count - 1), relative = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (item.Kind == RowItemKind.Constant) { widths[i] = item.Size; fixedSum += item.Size; }
            else if (item.Kind == RowItemKind.Relative) relative += item.Size;
        }
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind != RowItemKind.Auto) continue;
            var plan = Items[i].Measure(ctx, Math.Max(0, width - fixedSum), height);
            widths[i] = plan.Kind == SpaceKind.Wrap ? 0 : plan.Width;
            fixedSum += widths[i];
        }
        float rest = Math.Max(0, width - fixedSum);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == RowItemKind.Relative)
                widths[i] = relative > 0 ? rest * Items[i].Size / relative : 0;
        return widths;
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var widths = Widths(ctx, width, height);
        float h = 0;
        bool partial = false, anyRelative = Items.Any(i => i.Kind == RowItemKind.Relative);
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Done) continue;
            var plan = Items[i].Measure(ctx, widths[i], height);
            if (plan.Kind == SpaceKind.Wrap) return SpacePlan.Wrap();
            if (plan.Kind == SpaceKind.Partial) partial = true;
            h = Math.Max(h, plan.Height);
        }
        float w = anyRelative ? width : Math.Min(width, widths.Sum() + Spacing * Math.Max(0, Items.Count - 1));
        return partial ? SpacePlan.Partial(w, h) : SpacePlan.Full(w, h);
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var widths = Widths(ctx, width, height);
        float cx = x;
        for (int i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            if (!item.Done)
            {
                var plan = item.Measure(ctx, widths[i], height);
                if (plan.Kind != SpaceKind.Wrap)
                {
                    item.Draw(ctx, cx, y, widths[i], height);
                    if (plan.Kind == SpaceKind.Full) item.Done = true;
                }
            }
            cx += widths[i] + Spacing;
        }
    }
}

/// <summary>Layers drawn on top of each other; the primary layer decides the size and the paging.</summary>
internal sealed class LayersElement : Element
{
    public readonly List<(Container Layer, bool Primary)> Layers = new();

    public override IEnumerable<Element> Children => Layers.Select(l => (Element)l.Layer);

    /// <summary>
    /// With no primary layer this measures as empty, and with several only the first decides size
    /// and paging; QuestPDF instead rejects a Layers element that lacks exactly one primary layer.
    /// </summary>
    private Container? Primary => Layers.FirstOrDefault(l => l.Primary).Layer;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
        => Primary?.Measure(ctx, width, height) ?? SpacePlan.Full(0, 0);

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        foreach (var (layer, primary) in Layers)
        {
            if (primary) { layer.Draw(ctx, x, y, width, height); continue; }
            var plan = layer.Measure(ctx, width, height);
            if (plan.Kind != SpaceKind.Wrap) layer.Draw(ctx, x, y, width, height);
            layer.Reset();
        }
    }
}
