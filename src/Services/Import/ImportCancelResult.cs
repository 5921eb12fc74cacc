namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Le résultat d'une annulation d'import : réussie, ou refusée avec les éléments déjà utilisés qui l'empêchent.
/// </summary>
public sealed class ImportCancelResult
{
    public bool Success { get; init; }
    public List<string> Blockers { get; init; } = new();

    /// <summary>Le message montré à l'utilisateur : la réussite, ou la liste de ce qui bloque.</summary>
    public string Message => Success
        ? "L'import a été annulé : les données qu'il avait créées sont supprimées et ses mises à jour rétablies."
        : "L'import ne peut pas être annulé : des données importées sont déjà utilisées.\n\n"
          + string.Join("\n", Blockers.Select(b => "• " + b));
}
