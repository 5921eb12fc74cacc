namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Nature d'une colonne du modèle d'import : elle fixe le format de la colonne et sa liste déroulante.
/// </summary>
public enum ImportFieldKind
{
    Text,
    Amount,
    Quantity,
    Percent,
    Date,
    Boolean,
    Choice
}
