namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Horizontal alignment of a table cell's text.</summary>
public enum Align
{
    Left,
    Center,
    Right
}
