namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Avancement d'un import : l'étape en cours et le nombre de lignes déjà écrites sur le total.
/// </summary>
public sealed record ImportProgress(string Message, int Done, int Total)
{
    /// <summary>Pourcentage de 0 à 100 ; 0 tant que le total n'est pas connu.</summary>
    public double Percent => Total > 0 ? Math.Min(100d, Done * 100d / Total) : 0d;
}
