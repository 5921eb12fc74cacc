/*
 * Holds the print settings for business documents: a template name and paper format for each of
 * eight document types, plus colours, table style, visible columns, legal texts, signature,
 * watermark and archive options. The four type-keyed methods use the same eight type strings, each
 * mapped to its own pair of template and format properties. ResetTemplateDefaults overwrites only
 * the appearance fields that its case names and leaves every other field as it was. The preview
 * code in DocumentSampleData relies on this: on a fresh instance it calls ResetTemplateDefaults,
 * then sets its own colours, then calls SetTemplateForType and SetFormatForType, and finally
 * copies several global preferences over the template values.
 */
using Mon_Gestionnaire_Pro.Common;
using System;
using System.IO;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// Centre de réglages par catégorie d'impression et par format de papier.
/// </summary>
public partial class DocumentSettings
{
    /// <summary>
    /// ResetTemplateDefaults sets this to true for Sobre and the four ticket templates and to false
    /// for the other listed templates. The preview code then replaces it with the global value, so
    /// previews follow the user's choice rather than the template's.
    /// </summary>
    public bool EconomicPrinting { get; set; }
    public bool FollowLogoColors { get; set; }
    public string? SignatureImagePath { get; set; }
    public bool ShowSignature { get; set; }
    public bool PrintDualCopiesOnInvoice { get; set; }
    public bool ShowWatermarkPaid { get; set; }
    public DateTime? LastModifiedUtc { get; set; }

    /// <summary>
    /// The configured folder is used only if it exists; otherwise the default folder under the data
    /// directory is returned, without being created.
    /// </summary>
    public string GetEffectiveArchiveDirectory()
    {
        // The whitespace test runs first, so Directory.Exists is never called with an empty
        // setting. A configured folder that has since been deleted silently falls back to the
        // default path.
        if (!string.IsNullOrWhiteSpace(ArchiveDirectory) && Directory.Exists(ArchiveDirectory))
        {
            return ArchiveDirectory;
        }
        return Path.Combine(AppConfig.DataDirectory, "archives_factures");
    }

    /// <summary>
    /// Unknown types fall back to Classique. The keys here must stay identical to those in
    /// SetTemplateForType and in the samples.
    /// </summary>
    public string GetTemplateForType(string docType) => docType switch
    {
        "Facture" => FactureTemplate,
        "Facture d'avoir" => AvoirTemplate,
        "Devis / Proforma" => DevisTemplate,
        "Bon de livraison" => BonLivraisonTemplate,
        "Bon de commande fournisseur" => BonCommandeTemplate,
        "Reçu de paiement" => RecuPaiementTemplate,
        "Ticket de caisse" => TicketCaisseTemplate,
        "Bon de préparation" => BonPreparationTemplate,
        _ => "Classique"
    };

    /// <summary>
    /// An unknown type is ignored silently, and nothing is changed.
    /// </summary>
    public void SetTemplateForType(string docType, string templateId)
    {
        // A switch on a string compares exact characters, so a different case or spacing, such as
        // "facture" or "Devis/Proforma", matches no case and the call does nothing.
        switch (docType)
        {
            case "Facture": FactureTemplate = templateId; break;
            case "Facture d'avoir": AvoirTemplate = templateId; break;
            case "Devis / Proforma": DevisTemplate = templateId; break;
            case "Bon de livraison": BonLivraisonTemplate = templateId; break;
            case "Bon de commande fournisseur": BonCommandeTemplate = templateId; break;
            case "Reçu de paiement": RecuPaiementTemplate = templateId; break;
            case "Ticket de caisse": TicketCaisseTemplate = templateId; break;
            // Bon de préparation has a template and a format slot here. The sample numbering has
            // no entry for it, so a preview of this type gets the generic number DOC-2026-0001.
            case "Bon de préparation": BonPreparationTemplate = templateId; break;
        }
    }

    /// <summary>
    /// Unknown types read as A4, but setting the format for them has no effect.
    /// </summary>
    public string GetFormatForType(string docType) => docType switch
    {
        "Facture" => FactureFormat,
        "Facture d'avoir" => AvoirFormat,
        "Devis / Proforma" => DevisFormat,
        "Bon de livraison" => BonLivraisonFormat,
        "Bon de commande fournisseur" => BonCommandeFormat,
        "Reçu de paiement" => RecuPaiementFormat,
        "Ticket de caisse" => TicketCaisseFormat,
        "Bon de préparation" => BonPreparationFormat,
        _ => "A4"
    };

    /// <summary>
    /// Format strings are stored as given, without any check. The ticket samples pass "80 mm" and
    /// "58 mm" with a space, matching the defaults of TicketCaisseFormat and BonPreparationFormat.
    /// </summary>
    public void SetFormatForType(string docType, string format)
    {
        switch (docType)
        {
            case "Facture": FactureFormat = format; break;
            case "Facture d'avoir": AvoirFormat = format; break;
            case "Devis / Proforma": DevisFormat = format; break;
            case "Bon de livraison": BonLivraisonFormat = format; break;
            case "Bon de commande fournisseur": BonCommandeFormat = format; break;
            case "Reçu de paiement": RecuPaiementFormat = format; break;
            case "Ticket de caisse": TicketCaisseFormat = format; break;
            case "Bon de préparation": BonPreparationFormat = format; break;
        }
    }

    /// <summary>
    /// Restaure les valeurs par défaut recommandées pour un modèle donné.
    /// </summary>
    public void ResetTemplateDefaults(string templateId)
    {
        // Only the listed templates change values, and only those they name. Margins, font size
        // and logo position keep earlier values for the other templates, so resetting Compact then
        // Moderne keeps narrow margins.
        switch (templateId)
        {
            // Classique is also the name GetTemplateForType returns for an unknown type, so these
            // are the values that go with that fallback.
            case "Classique":
                PrimaryColor = "#1E293B";
                SecondaryColor = "#F8FAFC";
                TableStyle = "Bordures complètes";
                EconomicPrinting = false;
                break;
            case "Moderne":
                PrimaryColor = "#0066FF";
                SecondaryColor = "#EFF6FF";
                TableStyle = "Lignes alternées";
                EconomicPrinting = false;
                break;
            case "Sobre":
                PrimaryColor = "#0F172A";
                SecondaryColor = "#F1F5F9";
                TableStyle = "Sans bordure";
                EconomicPrinting = true;
                break;
            case "Compact":
                PrimaryColor = "#0284C7";
                SecondaryColor = "#F0F9FF";
                TableStyle = "Lignes alternées";
                Margins = "Étroites";
                FontSizeOption = "Petite";
                EconomicPrinting = false;
                break;
            case "Bandeau Noir":
                PrimaryColor = "#000000";
                SecondaryColor = "#F1F5F9";
                TableStyle = "Bordures complètes";
                EconomicPrinting = false;
                break;
            case "Bandeau Latéral":
                PrimaryColor = "#000000";
                SecondaryColor = "#F8FAFC";
                TableStyle = "Lignes alternées";
                EconomicPrinting = false;
                break;
            // Only Facture FNE and SYSCOHADA Révisé touch LogoPosition. After resetting Facture
            // FNE, a later reset to any other template except SYSCOHADA Révisé keeps the logo on
            // the right.
            case "Facture FNE":
                PrimaryColor = "#000000";
                SecondaryColor = "#F8FAFC";
                TableStyle = "Bordures complètes";
                LogoPosition = "Droite";
                EconomicPrinting = false;
                break;
            // SYSCOHADA Révisé has defaults here but is not among the verification samples, so its
            // look is not covered by the generated PDFs.
            case "SYSCOHADA Révisé":
                PrimaryColor = "#1E3A8A";
                SecondaryColor = "#F8FAFC";
                TableStyle = "Bordures complètes";
                LogoPosition = "Gauche";
                EconomicPrinting = false;
                break;
            // The four ticket templates share monochrome economical settings.
            case "Standard 80 mm":
            case "Compact 58 mm":
            case "Détaillé":
            case "Reçu FNE":
                PrimaryColor = "#000000";
                SecondaryColor = "#FFFFFF";
                TableStyle = "Sans bordure";
                EconomicPrinting = true;
                break;
        }
    }

    // --- Gabarits ---
    public string FactureTemplate { get; set; } = "Moderne";
    public string AvoirTemplate { get; set; } = "Moderne";
    public string DevisTemplate { get; set; } = "Moderne";
    public string BonLivraisonTemplate { get; set; } = "Classique";
    public string BonCommandeTemplate { get; set; } = "Classique";
    public string RecuPaiementTemplate { get; set; } = "Classique";
    public string TicketCaisseTemplate { get; set; } = "Standard 80 mm";
    /// <summary>
    /// Bon de préparation defaults to the same ticket template and 80 mm format as the cash ticket,
    /// not to an A4 template.
    /// </summary>
    public string BonPreparationTemplate { get; set; } = "Standard 80 mm";

    // --- Format de papier par document ---
    public string FactureFormat { get; set; } = "A4";
    public string AvoirFormat { get; set; } = "A4";
    public string DevisFormat { get; set; } = "A4";
    public string BonLivraisonFormat { get; set; } = "A4";
    public string BonCommandeFormat { get; set; } = "A4";
    public string RecuPaiementFormat { get; set; } = "A4";
    public string TicketCaisseFormat { get; set; } = "80 mm";
    public string BonPreparationFormat { get; set; } = "80 mm";

    // --- Apparence & Marque ---
    public string PrimaryColor { get; set; } = "#0066FF";
    public string SecondaryColor { get; set; } = "#F1F5F9";
    public string FontFamilyName { get; set; } = "Inter";
    public string FontSizeOption { get; set; } = "Normale"; // "Petite", "Normale", "Grande"
    public string LogoPosition { get; set; } = "Gauche"; // "Gauche", "Centre", "Droite"
    public string LogoSize { get; set; } = "Moyen"; // "Petit", "Moyen", "Grand"
    public string Margins { get; set; } = "Normales"; // "Étroites", "Normales", "Larges"
    public string TableStyle { get; set; } = "Lignes alternées"; // "Sans bordure", "Bordures complètes", "Lignes alternées"
    public bool ApplyThemeToReports { get; set; } = true;

    // --- Colonnes ---
    public bool ShowReference { get; set; } = true;
    public bool ShowDesignation { get; set; } = true;
    public bool ShowQuantity { get; set; } = true;
    public bool ShowUnit { get; set; } = true;
    public bool ShowUnitPrice { get; set; } = true;
    public bool ShowDiscount { get; set; } = true;
    public bool ShowVatRate { get; set; } = true;
    public bool ShowTotal { get; set; } = true;

    // --- Infos complémentaires ---
    public bool ShowSellerName { get; set; } = true;
    public bool ShowCustomerNcc { get; set; } = true;
    public bool ShowPaymentConditions { get; set; } = true;
    public bool ShowAmountInWords { get; set; } = true;
    /// <summary>
    /// These texts are empty by default, so a preview shows them only once the user has filled them
    /// in globally.
    /// </summary>
    public string BankDetailsText { get; set; } = string.Empty;
    public string MobilePaymentText { get; set; } = string.Empty;
    public bool ShowPaymentDetailsOnInvoices { get; set; } = true;
    public bool ShowPaymentDetailsOnQuotes { get; set; } = true;

    /// <summary>
    /// This is the default shown until the user changes it; it is copied as is into the samples.
    /// </summary>
    public string LegalMentions { get; set; } = "Pénalités de retard : 3 fois le taux d'intérêt légal. Indemnité forfaitaire de compensation pour frais de recouvrement : 25 000 FCFA. Les marchandises restent la propriété du vendeur jusqu'au complet paiement du prix.";
    public string TicketThankYouMessage { get; set; } = "Nous vous remercions pour votre confiance ! À très bientôt.";
    public string QuoteMention { get; set; } = "Document non fiscal";
    public string InvoiceGeneralMention { get; set; } = string.Empty;

    // --- Signature ---
    public string SignaturePosition { get; set; } = "Droite"; // "Gauche", "Droite"
    public string SignatureSize { get; set; } = "Moyen"; // "Petit", "Moyen", "Grand"

    public bool ShowDuplicateMention { get; set; } = true;
    public string DuplicateText { get; set; } = "DUPLICATA";

    /// <summary>
    /// Previews copy none of the watermark flags, so they keep these true defaults. The Devis /
    /// Proforma sample sets both IsDraft and IsProforma.
    /// </summary>
    public bool ShowWatermarkDraft { get; set; } = true;
    public bool ShowWatermarkProforma { get; set; } = true;
    public bool ShowWatermarkCancelled { get; set; } = true;

    /// <summary>
    /// The sample documents always pass "fr" when writing the amount in words, whatever language is
    /// chosen here. The English texts below default to empty.
    /// </summary>
    public string DocumentLanguage { get; set; } = "fr";
    public string LegalMentionsEn { get; set; } = string.Empty;
    public string TicketThankYouMessageEn { get; set; } = string.Empty;
    public string QuoteMentionEn { get; set; } = string.Empty;

    /// <summary>
    /// While ArchiveDirectory stays empty, GetEffectiveArchiveDirectory returns the
    /// archives_factures folder under the data directory.
    /// </summary>
    public bool AutoArchivePdf { get; set; } = true;
    /// <summary>
    /// Only a path to a folder that already exists replaces the default archive folder.
    /// </summary>
    public string ArchiveDirectory { get; set; } = string.Empty;
    public bool IncludeArchiveInBackup { get; set; } = true;
}
