/*
 * Gathers template names as string constants so every use shares one exact spelling, accents and
 * spaces included.
 */
namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Template names a document layout can be set to.</summary>
public static class DocumentTemplates
{
    public const string StandardA4 = "Standard A4";
    public const string StandardA5 = "Standard A5";
    public const string StandardA6 = "Standard A6";
    public const string Proforma = "Proforma";
    public const string ProformaTelmevan = "Proforma Telmevan";
    public const string ProformaPlus = "Proforma Plus";
    /// <summary>
    /// Accents count: "Recapitulatif" without the é is a different string.
    /// </summary>
    public const string Recapitulatif = "Récapitulatif";
    public const string BonLivraison = "Bon de livraison";
    public const string Recu = "Reçu";
}
