/*
 * Holds one documentation page's id, title, markdown and sort order, and parses the markdown into
 * blocks on first read, keeping the result.
 */
namespace Mon_Gestionnaire_Pro.Services.Help;

/// <summary>One page of the documentation.</summary>
public sealed class HelpTopic
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Markdown { get; init; } = string.Empty;
    public int Order { get; init; }

    /// <summary>
    /// Stays null until Blocks is first read, after which the same parsed list is returned each
    /// time.
    /// </summary>
    private List<MarkdownBlock>? _blocks;

    /// <summary>The content, parsed once.</summary>
    public List<MarkdownBlock> Blocks => _blocks ??= Mon_Gestionnaire_Pro.Services.Help.Markdown.Parse(Markdown);

    public override string ToString() => Title;
}
