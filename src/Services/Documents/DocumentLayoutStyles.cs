namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Page layout styles (DocumentSettings.LayoutStyle).</summary>
public static class DocumentLayoutStyles
{
    /// <summary>
    /// Each value is the same text as its name, and LayoutStyle holds this text, so changing a
    /// value changes which style it matches.
    /// </summary>
    public const string Standard = "Standard";
    public const string Sidebar = "Sidebar";
}
