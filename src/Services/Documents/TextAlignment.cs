namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Horizontal alignment of a PDF table cell's text.</summary>
public enum TextAlignment
{
    Start,
    Center,
    Right
}
