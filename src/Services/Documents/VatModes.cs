namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>How a document states VAT (DocumentSettings.VatMode).</summary>
public static class VatModes
{
    public const string Standard = "Standard";
    public const string HorsTaxe = "HorsTaxe";
    public const string Mixte = "Mixte";
    public const string Franchise = "Franchise";
    public const string IfuHybrid = "IfuHybrid";
}
