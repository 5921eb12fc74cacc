namespace Mon_Gestionnaire_Pro.Services.Help;

/// <summary>What a parsed help block is.</summary>
public enum MarkdownBlockKind
{
    Paragraph,
    Heading,
    BulletList,
    NumberedList,
    Table,
    Image,
    Callout,

    /// <summary>The parser's name for a bulleted list; the same kind as <see cref="BulletList"/>.</summary>
    Bullet = BulletList,

    /// <summary>The parser's name for a numbered list; the same kind as <see cref="NumberedList"/>.</summary>
    Number = NumberedList
}
