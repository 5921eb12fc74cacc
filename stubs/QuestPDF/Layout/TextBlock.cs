// Stand-in for QuestPDF (not served by any registry here): rich text with spans of their own style,
// page-number spans, word wrapping, alignment, and splitting between lines across pages.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed class TextRun
{
    public string? Text;
    public Func<RenderContext, string>? Dynamic;
    /// <summary>An element placed inline, like a word.</summary>
    public Container? Inline;
    public required TextSpanDescriptor Descriptor;
}

internal sealed partial class TextBlockElement : Element
{
    public readonly List<TextRun> Runs = new();
    public HAlign Align = HAlign.Left;
    public TextStyle BlockStyle = TextStyle.Default;
    public int? MaxLines;
    private int _line;

    private sealed class Piece
    {
        public string Text = "";
        public required XFont Font;
        public required TextStyle Style;
        public float Width;
        public Container? Inline;
        public float InlineHeight;
    }

    private sealed class Line
    {
        public readonly List<Piece> Pieces = new();
        public float Width, Ascent, Descent, Height;
    }

    private (float Width, TextStyle Style, int Page, int Total, List<Line> Lines)? _cache;

    protected override void ResetState() => _line = 0;

    [GeneratedRegex(@"\r?\n|[ \t]+|[^ \t\r\n]+")]
    private static partial Regex TokenRegex();

    private static readonly Dictionary<(XFont, string), float> WidthCache = new();

    private static float Measure(RenderContext ctx, XFont font, TextStyle style, string text)
    {
        float width;
        lock (WidthCache)
        {
            if (!WidthCache.TryGetValue((font, text), out width))
            {
                // Widths come from PDFsharp's plain string measurement. QuestPDF shapes text with
                // HarfBuzz, so kerning, ligatures and right-to-left scripts can measure and draw
                // differently in this stub.
                width = (float)ctx.Measurer.MeasureString(text, font).Width;
                if (WidthCache.Count > 200_000) WidthCache.Clear();
                WidthCache[(font, text)] = width;
            }
        }
        float spacing = (style.LetterSpacing ?? 0) * (style.Size ?? 12);
        return width + spacing * text.Length;
    }

    private static void Finish(Line line, List<Line> lines, XFont emptyFont, TextStyle emptyStyle)
    {
        // drop trailing spaces
        while (line.Pieces.Count > 0)
        {
            var last = line.Pieces[^1];
            if (last.Inline != null) break;
            var trimmed = last.Text.TrimEnd(' ', '\t');
            if (trimmed.Length == last.Text.Length) break;
            if (trimmed.Length == 0) { line.Width -= last.Width; line.Pieces.RemoveAt(line.Pieces.Count - 1); continue; }
            float cut = last.Width - (float)MeasureTrim(last, trimmed);
            last.Text = trimmed; last.Width -= cut; line.Width -= cut;
            break;
        }
        var fonts = line.Pieces.Count > 0 ? line.Pieces.Select(p => (p.Font, p.Style)).ToList() : new List<(XFont, TextStyle)> { (emptyFont, emptyStyle) };
        foreach (var (font, style) in fonts)
        {
            var m = font.Metrics;
            float size = (float)font.Size;
            float asc = (float)(m.Ascent * size / m.UnitsPerEm);
            float desc = (float)(Math.Abs(m.Descent) * size / m.UnitsPerEm);
            line.Ascent = Math.Max(line.Ascent, asc);
            line.Descent = Math.Max(line.Descent, desc);
            line.Height = Math.Max(line.Height, (float)font.GetHeight() * (style.LineHeight ?? 1));
        }
        foreach (var p in line.Pieces)
            if (p.Inline != null) line.Ascent = Math.Max(line.Ascent, p.InlineHeight);
        line.Height = Math.Max(line.Height, line.Ascent + line.Descent);
        lines.Add(line);
    }

    private static double MeasureTrim(Piece piece, string trimmed)
    {
        // width of the kept part, in the same terms as Piece.Width
        float spacing = (piece.Style.LetterSpacing ?? 0) * (piece.Style.Size ?? 12);
        var ctxMeasure = Measurer.Value!;
        return ctxMeasure.MeasureString(trimmed, piece.Font).Width + spacing * trimmed.Length;
    }

    private static readonly ThreadLocal<XGraphics> Measurer = new(() => XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards));

    private List<Line> Lines(RenderContext ctx, float width)
    {
        if (_cache is { } c && Math.Abs(c.Width - width) < 0.001f && ReferenceEquals(c.Style, ctx.Style)
            && c.Page == ctx.PageNumber && c.Total == ctx.TotalPages)
            return c.Lines;

        var lines = new List<Line>();
        var line = new Line();
        bool wrapped = false;
        var blockStyle = BlockStyle.Over(ctx.Style);
        XFont lastFont = FontSystem.GetFont(blockStyle);
        TextStyle lastStyle = blockStyle;

        void Append(Piece p)
        {
            if (p.Inline == null && line.Pieces.Count > 0 && line.Pieces[^1].Inline == null && ReferenceEquals(line.Pieces[^1].Style, p.Style))
            {
                line.Pieces[^1].Text += p.Text;
                line.Pieces[^1].Width += p.Width;
            }
            else line.Pieces.Add(p);
            line.Width += p.Width;
        }

        foreach (var run in Runs)
        {
            var style = run.Descriptor.Style.Over(blockStyle);
            var font = FontSystem.GetFont(style);
            lastFont = font; lastStyle = style;
            if (run.Inline != null)
            {
                var plan = run.Inline.Measure(ctx, width, 10000);
                float iw = plan.Kind == SpaceKind.Wrap ? 0 : plan.Width, ih = plan.Kind == SpaceKind.Wrap ? 0 : plan.Height;
                if (line.Width + iw > width + RenderContext.Epsilon && line.Pieces.Count > 0)
                {
                    Finish(line, lines, font, style);
                    line = new Line();
                    wrapped = true;
                }
                Append(new Piece { Text = "", Font = font, Style = style, Width = iw, Inline = run.Inline, InlineHeight = ih });
                continue;
            }
            var text = run.Dynamic != null ? run.Dynamic(ctx) : run.Text ?? "";
            foreach (Match m in TokenRegex().Matches(text))
            {
                var token = m.Value;
                if (token[^1] == '\n')
                {
                    Finish(line, lines, font, style);
                    line = new Line();
                    wrapped = false;
                    continue;
                }
                if (token[0] == ' ' || token[0] == '\t')
                {
                    if (wrapped && line.Pieces.Count == 0) continue;
                    token = token.Replace('\t', ' ');
                    Append(new Piece { Text = token, Font = font, Style = style, Width = Measure(ctx, font, style, token) });
                    continue;
                }
                float w = Measure(ctx, font, style, token);
                if (line.Width + w > width + RenderContext.Epsilon && line.Pieces.Any(p => p.Inline != null || p.Text.Trim().Length > 0))
                {
                    Finish(line, lines, font, style);
                    line = new Line();
                    wrapped = true;
                }
                if (w > width + RenderContext.Epsilon)
                {
                    // a word longer than the line: cut it where it stops fitting
                    int start = 0;
                    while (start < token.Length)
                    {
                        int len = 1;
                        while (start + len < token.Length && line.Width + Measure(ctx, font, style, token.Substring(start, len + 1)) <= width + RenderContext.Epsilon) len++;
                        var part = token.Substring(start, len);
                        Append(new Piece { Text = part, Font = font, Style = style, Width = Measure(ctx, font, style, part) });
                        start += len;
                        if (start < token.Length)
                        {
                            Finish(line, lines, font, style);
                            line = new Line();
                            wrapped = true;
                        }
                    }
                    continue;
                }
                Append(new Piece { Text = token, Font = font, Style = style, Width = w });
            }
        }
        if (line.Pieces.Count > 0 || lines.Count == 0) Finish(line, lines, lastFont, lastStyle);
        if (MaxLines is int max && lines.Count > max) lines.RemoveRange(max, lines.Count - max);

        _cache = (width, ctx.Style, ctx.PageNumber, ctx.TotalPages, lines);
        return lines;
    }

    private (int Count, float Height, float Width) Fit(RenderContext ctx, List<Line> lines, float height)
    {
        int count = 0;
        float used = 0, w = 0;
        for (int i = _line; i < lines.Count; i++)
        {
            if (used + lines[i].Height > height + RenderContext.Epsilon && !(ctx.Force && count == 0)) break;
            used += lines[i].Height;
            w = Math.Max(w, lines[i].Width);
            count++;
        }
        return (count, used, w);
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height)
    {
        var lines = Lines(ctx, width);
        if (_line >= lines.Count) return SpacePlan.Full(0, 0);
        var (count, used, w) = Fit(ctx, lines, height);
        if (count == 0) return SpacePlan.Wrap();
        return _line + count >= lines.Count ? SpacePlan.Full(w, used) : SpacePlan.Partial(w, used);
    }

    public override void Draw(RenderContext ctx, float x, float y, float width, float height)
    {
        var lines = Lines(ctx, width);
        if (_line >= lines.Count) return;
        var (count, _, _) = Fit(ctx, lines, height);
        var g = ctx.Graphics;
        float cy = y;
        for (int i = _line; i < _line + count; i++)
        {
            var line = lines[i];
            float cx = x + Align switch
            {
                HAlign.Center => (width - line.Width) / 2,
                HAlign.Right => width - line.Width,
                _ => 0
            };
            float baseline = cy + (line.Height - (line.Ascent + line.Descent)) / 2 + line.Ascent;
            foreach (var piece in line.Pieces.Where(p => p.Inline != null))
            {
                float px = cx + line.Pieces.TakeWhile(p => p != piece).Sum(p => p.Width);
                piece.Inline!.Draw(ctx, px, baseline - piece.InlineHeight, piece.Width, piece.InlineHeight);
                piece.Inline.Reset();
            }
            if (g != null)
            {
                foreach (var piece in line.Pieces)
                {
                    if (piece.Style.BackgroundColor is { } bg && bg.Alpha > 0)
                        g.DrawRectangle(new XSolidBrush(RenderContext.ToX(bg)), cx, cy, piece.Width, line.Height);
                    var brush = new XSolidBrush(RenderContext.ToX(piece.Style.FontColor ?? Color.FromHex("#000000")));
                    float spacing = (piece.Style.LetterSpacing ?? 0) * (piece.Style.Size ?? 12);
                    if (Math.Abs(spacing) > 0.001f)
                    {
                        float px = cx;
                        foreach (var ch in piece.Text)
                        {
                            var s = ch.ToString();
                            if (ch != ' ') g.DrawString(s, piece.Font, brush, px, baseline, XStringFormats.BaseLineLeft);
                            px += (float)g.MeasureString(s, piece.Font).Width + spacing;
                        }
                    }
                    else if (piece.Text.Trim().Length > 0)
                    {
                        g.DrawString(piece.Text, piece.Font, brush, cx, baseline, XStringFormats.BaseLineLeft);
                    }
                    cx += piece.Width;
                }
            }
            cy += line.Height;
        }
        _line += count;
    }
}
