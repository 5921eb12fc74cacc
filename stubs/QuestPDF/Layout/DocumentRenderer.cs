// Stand-in for QuestPDF (not served by any registry here): lays pages out in two passes (the first
// counts pages and finds sections, the second draws with PDFsharp) and saves the PDF.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed class PageSet
{
    public float Width = PageSizes.A4.Width, Height = PageSizes.A4.Height;
    public bool Continuous;
    public float MarginLeft, MarginTop, MarginRight, MarginBottom;
    public Color? PageColor;
    public TextStyle Style = TextStyle.Default;
    public readonly Container Background = new(), Foreground = new(), Header = new(), Content = new(), Footer = new();

    public IEnumerable<Element> All => new Element[] { Background, Foreground, Header, Content, Footer };
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageSet> Pages = new();
}

internal static class DocumentRenderer
{
    private const float MaxContinuousHeight = 14400;
    private const int PageLimit = 100_000;

    public static PdfDocument Render(IDocument document)
    {
        FontSystem.EnsureInstalled();
        var container = new DocumentContainer();
        document.Compose(container);

        // pass 1: count pages, find where sections start
        var counting = new RenderContext();
        foreach (var set in container.Pages) RenderSet(counting, set, null);

        foreach (var set in container.Pages) foreach (var e in set.All) e.Reset();

        var pdf = new PdfDocument();
        var ctx = new RenderContext { TotalPages = counting.PageNumber, KnownSections = counting.Sections };
        foreach (var set in container.Pages) RenderSet(ctx, set, pdf);
        if (pdf.PageCount == 0) pdf.AddPage();
        return pdf;
    }

    private static void RenderSet(RenderContext ctx, PageSet set, PdfDocument? pdf)
    {
        ctx.Style = set.Style.Over(FontSystem.BaseStyle);
        float innerW = Math.Max(0, set.Width - set.MarginLeft - set.MarginRight);
        int pagesInSet = 0;
        while (true)
        {
            ctx.PageNumber++;
            pagesInSet++;
            if (pagesInSet > PageLimit) throw new InvalidOperationException("The document layout does not end (page limit reached).");

            float pageH = set.Height;
            if (set.Continuous)
            {
                float hh0 = Height(ctx, set.Header, innerW, MaxContinuousHeight);
                float fh0 = Height(ctx, set.Footer, innerW, MaxContinuousHeight);
                var c = set.Content.Measure(ctx, innerW, MaxContinuousHeight - set.MarginTop - set.MarginBottom - hh0 - fh0);
                pageH = Math.Min(MaxContinuousHeight, set.MarginTop + set.MarginBottom + hh0 + fh0 + c.Height);
            }
            float innerH = Math.Max(0, pageH - set.MarginTop - set.MarginBottom);

            if (pdf != null)
            {
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(set.Width);
                page.Height = XUnit.FromPoint(pageH);
                ctx.Page = page;
                ctx.Graphics = XGraphics.FromPdfPage(page);
            }

            if (ctx.Graphics is { } g && set.PageColor is { } pc)
                g.DrawRectangle(new XSolidBrush(RenderContext.ToX(pc)), 0, 0, set.Width, pageH);

            DrawFixed(ctx, set.Background, 0, 0, set.Width, pageH);

            float hh = Height(ctx, set.Header, innerW, innerH);
            float fh = Height(ctx, set.Footer, innerW, innerH - hh);
            float contentH = Math.Max(0, innerH - hh - fh);

            var plan = set.Content.Measure(ctx, innerW, contentH);
            // Content that wraps on a new page is measured again with Force set, so leaves take
            // what space there is; QuestPDF throws a DocumentLayoutException for such content,
            // while this stub throws only if it still wraps.
            if (plan.Kind == SpaceKind.Wrap)
            {
                ctx.Force = true;
                plan = set.Content.Measure(ctx, innerW, contentH);
            }
            if (plan.Kind != SpaceKind.Wrap)
                set.Content.Draw(ctx, set.MarginLeft, set.MarginTop + hh, innerW, contentH);
            bool forced = ctx.Force;
            ctx.Force = false;

            DrawFixed(ctx, set.Header, set.MarginLeft, set.MarginTop, innerW, hh);
            DrawFixed(ctx, set.Footer, set.MarginLeft, set.MarginTop + innerH - fh, innerW, fh);
            DrawFixed(ctx, set.Foreground, 0, 0, set.Width, pageH);

            ctx.Graphics?.Dispose();
            ctx.Graphics = null;
            ctx.Page = null;

            if (plan.Kind == SpaceKind.Full) break;
            if (plan.Kind == SpaceKind.Wrap && forced)
                throw new InvalidOperationException("Some content cannot fit on a page, even an empty one.");
        }
    }

    private static float Height(RenderContext ctx, Container part, float width, float height)
    {
        if (part.Child is null) return 0;
        var plan = part.Measure(ctx, width, height);
        return plan.Kind == SpaceKind.Wrap ? 0 : plan.Height;
    }

    /// <summary>Header, footer, background, foreground: drawn whole on every page.</summary>
    private static void DrawFixed(RenderContext ctx, Container part, float x, float y, float width, float height)
    {
        if (part.Child is null) return;
        var plan = part.Measure(ctx, width, height);
        if (plan.Kind != SpaceKind.Wrap) part.Draw(ctx, x, y, width, height);
        part.Reset();
    }
}
