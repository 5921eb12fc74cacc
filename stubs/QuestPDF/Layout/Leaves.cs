// Stand-in for QuestPDF (not served by any registry here): images and lines.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Layout;

internal enum ImageScaling { FitWidth, FitHeight, FitArea, Resize }

internal sealed class ImageElement : Element
{
    public Func<Stream>? Source;
    public ImageScaling Scaling = ImageScaling.FitWidth;
    private XImage? _image;
    private bool _loaded, _done;

    protected override void ResetState() => _done = false;

    private XImage? Image
    {
        get
        {
            if (_loaded) return _image;
            _loaded = true;
            // QuestPDF throws when image data cannot be decoded, but this stub swallows every
            // failure below except running out of memory.
            try
            {
                using var s = Source!();
                var ms = new MemoryStream();
                s.CopyTo(ms);
                ms.Position = 0;
                try { _image = XImage.FromStream(ms); }
                catch (InvalidOperationException)
                {
                    // PDFsharp reads no 1-bit grey or 16-bit PNG: such a picture is redrawn as 8-bit RGBA first
                    using var decoded = SKBitmap.Decode(ms.ToArray());
                    using var rgba = decoded.Copy(SKColorType.Rgba8888);
                    using var png = rgba.Encode(SKEncodedImageFormat.Png, 100);
                    _image = XImage.FromStream(new MemoryStream(png.ToArray()));
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // an unreadable picture takes no space, like an empty slot
                _image = null;
            }
            return _image;
        }
    }

    private (float W, float H) Size(float width, float height)
    {
        var img = Image;
        if (img is null || img.PixelWidth == 0 || img.PixelHeight == 0) return (0, 0);
        float ratio = (float)img.PixelWidth / img.PixelHeight;
        return Scaling switch
        {
            ImageScaling.FitHeight => (height * ratio, height),
            ImageScaling.FitArea => width / ratio <= height ? (width, width / ratio) : (height * ratio, height),
            ImageScaling.Resize => (width, height),
            _ => (width, width / ratio),
        };
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        if (_done) return SpacePlan.Full(0, 0);
        var (w, h) = Size(width, height);
        if (h > height + RenderContext.Epsilon || w > width + RenderContext.Epsilon)
        {
            if (!ctx.Force) return SpacePlan.Wrap();
            float s = Math.Min(width / Math.Max(w, 0.001f), height / Math.Max(h, 0.001f));
            (w, h) = (w * s, h * s);
        }
        return SpacePlan.Full(w, h);
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var plan = Measure(ctx, width, height);
        if (ctx.Graphics is { } g && Image is { } img && plan.Width > 0 && plan.Height > 0)
            g.DrawImage(img, x, y, plan.Width, plan.Height);
    }
}

internal sealed class LineElement : Element
{
    public bool Vertical;
    public float Thickness = 1;
    public Color Color = Color.FromHex("#000000");
    public float[]? Dash;

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        if (Vertical)
            return Thickness > width + RenderContext.Epsilon && !ctx.Force ? SpacePlan.Wrap() : SpacePlan.Full(Thickness, 0);
        return Thickness > height + RenderContext.Epsilon && !ctx.Force ? SpacePlan.Wrap() : SpacePlan.Full(width, Thickness);
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Graphics is not { } g || Thickness <= 0) return;
        var pen = new XPen(RenderContext.ToX(Color), Thickness);
        if (Dash is { Length: > 0 }) pen.DashPattern = Dash.Select(d => (double)d / Math.Max(Thickness, 0.01f)).ToArray();
        if (Vertical) g.DrawLine(pen, x + Thickness / 2, y, x + Thickness / 2, y + height);
        else g.DrawLine(pen, x, y + Thickness / 2, x + width, y + Thickness / 2);
    }
}
