namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Gravité d'un problème relevé à l'import : une erreur rejette la ligne, un avertissement la laisse passer.
/// </summary>
public enum ImportSeverity
{
    Erreur,
    Avertissement
}
