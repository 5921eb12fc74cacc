namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Modes de règlement proposés sur les documents de vente.</summary>
public static class PaymentMethods
{
    public static readonly string[] All = ["Espèces", "Mobile Money", "Virement bancaire", "Chèque", "Autre"];
}
