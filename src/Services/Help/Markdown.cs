using System.Text.RegularExpressions;

namespace Mon_Gestionnaire_Pro.Services.Help;

/// <summary>A run of text inside a block, optionally bold or code.</summary>
public sealed record MarkdownSpan(string Text, bool Bold = false, bool Code = false);

public sealed class MarkdownBlock
{
    public MarkdownBlockKind Kind { get; init; }
    public int Level { get; init; }
    public CalloutTone Tone { get; init; }

    /// <summary>A heading, a paragraph, a quote, or the alternative text of an image.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>The items of a list, paired with their nesting depth.</summary>
    public List<(string Text, int Depth)> Items { get; init; } = [];

    public List<string[]> Rows { get; init; } = [];

    /// <summary>For an image, the name of the capture it shows.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    ///     For a quote, the word that names it ("Astuce", "Attention"), which also picks its tone.
    /// </summary>
    public string Label { get; init; } = string.Empty;
}

public static class Markdown
{
    private static readonly Regex Numbered = new(@"^(\s*)\d+\.\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex Bullet = new(@"^(\s*)[-*]\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex Inline = new(@"\*\*(.+?)\*\*|`([^`]+)`", RegexOptions.Compiled);
    private static readonly Regex ImageLine = new(@"^!\[(.*)\]\(capture:([A-Za-z0-9_\-]+)\)$", RegexOptions.Compiled);
    private static readonly Regex CalloutStart = new(@"^\*\*([^*]+?)\*\*\s*:?\s*(.*)$", RegexOptions.Compiled);

    /// <summary>
    ///     A quote is a callout, and the start of its label picks its tone. An unknown label is information.
    /// </summary>
    public static CalloutTone ToneOf(string label)
    {
        // Labels are matched by prefix, so "Attention :" or "Astuce du jour" still pick their
        // tone; the checks run in order and the first match wins.
        string key = label.Trim().ToLowerInvariant();
        if (key.StartsWith("attention") || key.StartsWith("à éviter") || key.StartsWith("piège"))
            return CalloutTone.Warning;
        if (key.StartsWith("important") || key.StartsWith("interdit") || key.StartsWith("obligatoire"))
            return CalloutTone.Important;
        if (key.StartsWith("astuce") || key.StartsWith("conseil") || key.StartsWith("bonne pratique"))
            return CalloutTone.Tip;
        if (key.StartsWith("exercice") || key.StartsWith("objectif") || key.StartsWith("mise en situation") ||
            key.StartsWith("à vous"))
            return CalloutTone.Exercise;
        return CalloutTone.Info;
    }

    /// <summary>
    ///     Reads headings, paragraphs, lists, tables, images and quotes. A quoted run of lines becomes a callout whose
    ///     leading bold words are its label.
    /// </summary>
    public static List<MarkdownBlock> Parse(string? markdown)
    {
        List<MarkdownBlock> blocks = [];
        // Windows line endings are folded so each line is split once and no stray carriage return
        // stays on a line.
        string[] lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        System.Text.StringBuilder paragraph = new();
        MarkdownBlock? list = null;
        MarkdownBlock? table = null;
        System.Text.StringBuilder? quote = null;

        void FlushQuote()
        {
            if (quote == null)
                return;
            string text = quote.ToString().Trim();
            quote = null;

            // A leading bold word is the label; without one the callout is "Bon à savoir".
            Match named = CalloutStart.Match(text);
            // For "**Attention :** ne pas…", the label is "Attention" and the body "Ne pas…", its
            // first letter raised in French casing.
            string label = named.Success ? named.Groups[1].Value.Trim().TrimEnd(':').Trim() : "Bon à savoir";
            string body = named.Success ? named.Groups[2].Value.Trim() : text;
            if (body.Length > 0 && char.IsLower(body[0]))
                body = char.ToUpper(body[0], System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + body[1..];

            blocks.Add(new MarkdownBlock { Kind = MarkdownBlockKind.Callout, Label = label, Tone = ToneOf(label), Text = body });
        }

        // Every block starter calls this so a pending quote, paragraph, list or table is closed
        // before the new block begins.
        void Flush()
        {
            FlushQuote();
            if (paragraph.Length > 0)
            {
                blocks.Add(new MarkdownBlock { Kind = MarkdownBlockKind.Paragraph, Text = paragraph.ToString().Trim() });
                paragraph.Clear();
            }

            list = null;
            table = null;
        }

        foreach (string raw in lines)
        {
            string line = raw.TrimEnd();
            // An empty line ends the block it follows.
            if (line.Trim().Length == 0)
            {
                Flush();
                continue;
            }

            // The quote goes first: a table inside one must stay part of it, not start a table of its own.
            if (line.TrimStart().StartsWith('>'))
            {
                if (quote == null)
                {
                    Flush();
                    quote = new System.Text.StringBuilder();
                }

                // The lines of a quote are joined with single spaces into one body; a bare ">"
                // adds nothing.
                string text = line.TrimStart().Substring(1).Trim();
                if (text.Length > 0)
                    quote.Append(quote.Length > 0 ? " " : string.Empty).Append(text);
                continue;
            }

            // Any other line ends a quote.
            if (quote != null)
                FlushQuote();

            // An image must fill the line alone and name a capture of letters, digits, "_" or "-";
            // anything else falls through as text.
            Match image = ImageLine.Match(line.Trim());
            if (image.Success)
            {
                Flush();
                blocks.Add(new MarkdownBlock
                    { Kind = MarkdownBlockKind.Image, Source = image.Groups[2].Value, Text = image.Groups[1].Value.Trim() });
                continue;
            }

            if (line.StartsWith('#'))
            {
                Flush();
                // Any number of "#" is counted, but the level is capped at 3, so "####" renders as
                // a level-3 heading.
                int level = line.TakeWhile(c => c == '#').Count();
                blocks.Add(new MarkdownBlock { Kind = MarkdownBlockKind.Heading, Level = Math.Min(level, 3), Text = line.Substring(level).Trim() });
                continue;
            }

            if (line.TrimStart().StartsWith('|'))
            {
                // Outer pipes are dropped before splitting, so "| a | b |" gives two cells, not
                // four.
                string[] cells = line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
                // The alignment row is chrome, not content.
                if (cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':')))
                    continue;
                if (table == null)
                {
                    Flush();
                    table = new MarkdownBlock { Kind = MarkdownBlockKind.Table };
                    blocks.Add(table);
                }

                table.Rows.Add(cells);
                continue;
            }

            Match number = Numbered.Match(line);
            Match bullet = number.Success ? Match.Empty : Bullet.Match(line);
            if (number.Success || bullet.Success)
            {
                Match item = number.Success ? number : bullet;
                // Two or more leading spaces mark a nested item; only one level of nesting exists.
                int depth = item.Groups[1].Value.Length >= 2 ? 1 : 0;
                MarkdownBlockKind kind = number.Success ? MarkdownBlockKind.Number : MarkdownBlockKind.Bullet;
                // A top-level item of another kind starts a new list.
                if (list == null || (depth == 0 && list.Kind != kind))
                {
                    // A nested item of another kind stays in the current list; only a top-level
                    // one, or an item with no list open, starts a new list.
                    if (depth == 0 || list == null)
                    {
                        Flush();
                        list = new MarkdownBlock { Kind = kind };
                        blocks.Add(list);
                    }
                }

                list.Items.Add((item.Groups[2].Value.Trim(), depth));
                continue;
            }

            // A plain line after a list or table closes it and starts a paragraph; consecutive
            // plain lines join into one paragraph.
            if (list != null || table != null)
                Flush();
            if (paragraph.Length > 0)
                paragraph.Append(' ');
            paragraph.Append(line.Trim());
        }

        // Closes whatever block is still open when the text ends without an empty line.
        Flush();
        return blocks;
    }

    /// <summary>The words that should stand out inside a block: **bold** and `code`.</summary>
    public static List<MarkdownSpan> Spans(string text)
    {
        List<MarkdownSpan> spans = [];
        int position = 0;
        // Text between matches becomes plain spans; bold is matched lazily, so "**a** and **b**"
        // gives two bold spans.
        foreach (Match match in Inline.Matches(text))
        {
            if (match.Index > position)
                spans.Add(new MarkdownSpan(text[position..match.Index]));
            spans.Add(match.Groups[1].Success ? new MarkdownSpan(match.Groups[1].Value, true) : new MarkdownSpan(match.Groups[2].Value, false, true));
            position = match.Index + match.Length;
        }

        if (position < text.Length)
            spans.Add(new MarkdownSpan(text[position..]));
        return spans;
    }

    /// <summary>The same text without its markers, for what must stay in one cell.</summary>
    public static string Plain(string text) =>
        Inline.Replace(text, match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value);
}
