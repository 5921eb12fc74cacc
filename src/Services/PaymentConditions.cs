namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Conditions de paiement proposées sur les documents de vente.</summary>
public static class PaymentConditions
{
    public static readonly string[] All = ["Au comptant", "À 15 jours", "À 30 jours", "À 45 jours", "À 60 jours"];
}
