/*
 * Defines the string constants for document types, paper formats and template names, plus the
 * default template and format for each type. GetDefaultTemplateForType sends any thermal format,
 * or the till and preparation types, to a ticket template, and other types to Moderne or
 * Classique. GetDefaultFormatForType gives 80 mm for those two ticket types and A4 otherwise.
 */
namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static class DocumentTypes
    {
        public const string Facture = "Facture";
        public const string Avoir = "Facture d'avoir";
        public const string Devis = "Devis / Proforma";
        public const string BonLivraison = "Bon de livraison";
        public const string RecuPaiement = "Reçu de paiement";
        public const string TicketCaisse = "Ticket de caisse";
        public const string BonCommande = "Bon de commande fournisseur";
        public const string BonPreparation = "Bon de préparation";
        /// <summary>
        /// Lists the eight type constants above in declaration order.
        /// </summary>
        public static readonly string[] All = new[] 
        { 
            Facture, Avoir, Devis, BonLivraison, RecuPaiement, TicketCaisse, BonCommande, BonPreparation
        };
    }

    public static class DocumentFormats
    {
        public const string A4 = "A4";
        public const string A5 = "A5";
        public const string Ticket80mm = "80 mm";
        public const string Ticket58mm = "58 mm";
        /// <summary>
        /// PageFormats and ThermalFormats split All into page sizes and receipt-printer widths.
        /// </summary>
        public static readonly string[] PageFormats = new[] { A4, A5 };
        public static readonly string[] ThermalFormats = new[] { Ticket80mm, Ticket58mm };
        public static readonly string[] All = new[] { A4, A5, Ticket80mm, Ticket58mm };
    }

    public static class DocumentTemplateIds
    {
        public const string Classique = "Classique";
        public const string Moderne = "Moderne";
        public const string Sobre = "Sobre";
        public const string Compact = "Compact";
        public const string BandeauNoir = "Bandeau Noir";
        public const string BandeauLateral = "Bandeau Latéral";
        public const string FactureFne = "Facture FNE";
        public const string Syscohada = "SYSCOHADA Révisé";
        public const string Standard80 = "Standard 80 mm";
        public const string Compact58 = "Compact 58 mm";
        public const string Detaillee = "Détaillé";
        public const string Boutique = "Boutique (Style MyKomela)";
        public const string ModerneBarcode = "Moderne avec code-barres";
        public const string Minimaliste = "Épuré / Reçu de caisse";
        public const string FideliteAvis = "Fidélité & Avis client";
        public const string RecuFne = "Reçu FNE";

        public static string GetDefaultTemplateForType(string docType, string format)
        {
            // The thermal check comes first, so a ticket format overrides the type, and a till or
            // preparation type gets a ticket template even with A4. For example, TicketCaisse with
            // A4 returns Standard 80 mm.
            if (format == DocumentFormats.Ticket80mm || format == DocumentFormats.Ticket58mm || 
                docType == DocumentTypes.TicketCaisse || docType == DocumentTypes.BonPreparation)
            {
                // Only an explicit 58 mm format picks Compact58; every other case in this branch
                // gets Standard80.
                return format == DocumentFormats.Ticket58mm ? Compact58 : Standard80;
            }

            // Invoices, credit notes and quotes default to Moderne; every other type, unknown
            // strings included, to Classique.
            return docType switch
            {
                DocumentTypes.Facture => Moderne,
                DocumentTypes.Avoir => Moderne,
                DocumentTypes.Devis => Moderne,
                DocumentTypes.BonLivraison => Classique,
                DocumentTypes.BonCommande => Classique,
                DocumentTypes.RecuPaiement => Classique,
                _ => Classique
            };
        }

        public static string GetDefaultFormatForType(string docType)
        {
            // Unknown types fall back to A4.
            return docType switch
            {
                DocumentTypes.TicketCaisse => DocumentFormats.Ticket80mm,
                DocumentTypes.BonPreparation => DocumentFormats.Ticket80mm,
                _ => DocumentFormats.A4
            };
        }
        
        /// <summary>
        /// Templates for page formats; TicketTemplates holds those for thermal widths. Each default
        /// returned above appears in its matching list.
        /// </summary>
        public static readonly string[] A4Templates = new[] 
        { 
            Classique, Moderne, Sobre, Compact, BandeauNoir, BandeauLateral, FactureFne, Syscohada
        };
        
        public static readonly string[] TicketTemplates = new[] 
        { 
            Standard80, Compact58, Detaillee, Boutique, ModerneBarcode, Minimaliste, FideliteAvis, RecuFne
        };
    }
}
