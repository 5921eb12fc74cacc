namespace Mon_Gestionnaire_Pro.Common;

/// <summary>Libellés d'état de stock d'un article (Product.EtatStock).</summary>
public static class StockStates
{
    public const string Out = "Rupture";
    public const string Critical = "Critique";
    public const string AlertLevel = "Alerte";
}
