// Stand-in for QuestPDF (not served by any registry here): documents, pages and PDF generation.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _compose;

    private Document(Action<IDocumentContainer> compose) => _compose = compose;

    /// <summary>The composition runs each time the document is generated.</summary>
    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    public void Compose(IDocumentContainer container) => _compose(container);
}

public static class GenerateExtensions
{
    public static byte[] GeneratePdf(this IDocument document)
    {
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }

    public static void GeneratePdf(this IDocument document, string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        document.GeneratePdf(stream);
    }

    public static void GeneratePdf(this IDocument document, Stream stream)
    {
        using var pdf = DocumentRenderer.Render(document);
        pdf.Save(stream, false);
    }

    /// <summary>PDFtoImage (PDFium) renders the stand-in's own PDF; each page comes back as PNG bytes.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document)
    {
        foreach (var page in PDFtoImage.Conversion.ToImages(document.GeneratePdf(), options: new PDFtoImage.RenderOptions(Dpi: 144)))
        {
            using (page)
            using (var png = page.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                yield return png.ToArray();
        }
    }
}

public static class PageExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var set = new PageSet();
        ((DocumentContainer)document).Pages.Add(set);
        handler(new PageDescriptor(set));
    }
}

public sealed class PageDescriptor
{
    private readonly PageSet _set;

    internal PageDescriptor(PageSet set) => _set = set;

    public void Size(PageSize pageSize)
    {
        _set.Width = pageSize.Width;
        _set.Height = pageSize.Height;
        _set.Continuous = false;
    }

    public void Size(float width, float height, Unit unit = Unit.Point) => Size(new PageSize(width, height, unit));

    /// <summary>A page as wide as given and as tall as its content (receipt rolls).</summary>
    public void ContinuousSize(float width, Unit unit = Unit.Point)
    {
        _set.Width = width.ToPoints(unit);
        _set.Continuous = true;
    }

    public void Margin(float value, Unit unit = Unit.Point)
    {
        MarginVertical(value, unit);
        MarginHorizontal(value, unit);
    }

    public void MarginHorizontal(float value, Unit unit = Unit.Point)
    {
        MarginLeft(value, unit);
        MarginRight(value, unit);
    }

    public void MarginVertical(float value, Unit unit = Unit.Point)
    {
        MarginTop(value, unit);
        MarginBottom(value, unit);
    }

    public void MarginLeft(float value, Unit unit = Unit.Point) => _set.MarginLeft = value.ToPoints(unit);
    public void MarginRight(float value, Unit unit = Unit.Point) => _set.MarginRight = value.ToPoints(unit);
    public void MarginTop(float value, Unit unit = Unit.Point) => _set.MarginTop = value.ToPoints(unit);
    public void MarginBottom(float value, Unit unit = Unit.Point) => _set.MarginBottom = value.ToPoints(unit);

    public void PageColor(Color color) => _set.PageColor = color;

    public void DefaultTextStyle(TextStyle style) => _set.Style = style;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _set.Style = handler(TextStyle.Default);

    public IContainer Background() => _set.Background;
    public IContainer Foreground() => _set.Foreground;
    public IContainer Header() => _set.Header;
    public IContainer Content() => _set.Content;
    public IContainer Footer() => _set.Footer;
}
