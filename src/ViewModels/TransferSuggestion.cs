namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une proposition d'article pour la saisie d'un transfert : le produit,
/// sa variante éventuelle, son libellé et sa référence.
/// </summary>
public sealed record TransferSuggestion(int ProductId, int? VariantId, string Article, string Reference);
