namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Payment mode names as stored on documents.</summary>
public static class DocumentPaymentModes
{
    public const string Espece = "Espèces";
}
