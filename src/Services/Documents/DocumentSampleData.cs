/*
 * Builds one fictitious document for previews and PDF checks. A fresh settings object takes the
 * requested template, format and colour pair and copies display options and texts from the current
 * global settings. A DocumentModel is then filled with a per-type number, company details read
 * from AppConfig, a fictitious customer, and either four fixed lines or 45 generated ones. After
 * that, totals are summed from the lines and transport is added for some short samples. The VAT
 * breakdown and the amount in words are computed last, from the final figures.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// Fabrique des documents fictifs réalistes pour tests visuels et vérification PDF.
/// </summary>
public static class DocumentSampleData
{
    /// <summary>
    /// isDark only switches between two primary/secondary colour pairs, and isLong replaces the
    /// four fixed lines with 45 generated ones and suppresses transport. docType must match one of
    /// the exact French labels below for its number, flags, references and transport to apply; any
    /// other label gets a generic number and empty references.
    /// </summary>
    public static DocumentModel CreateSampleDocument(string docType, string templateId, string format, bool isLong = false, bool isDark = true)
    {
        // Conserver les réglages globaux existants et n'appliquer que l'aperçu demandé.
        DocumentSettings baseSettings = DocumentSettingsManager.Current;

        // A separate settings object is built and filled here, so the values assigned below land
        // on it rather than on DocumentSettingsManager.Current, which is only read.
        DocumentSettings settings = new();
        // The colours are assigned after the template reset, so they take precedence over any
        // colour the reset sets.
        settings.ResetTemplateDefaults(templateId);
        settings.PrimaryColor = isDark ? "#0A1224" : "#0284C7";
        settings.SecondaryColor = isDark ? "#F8FAFC" : "#EFF6FF";
        settings.SetTemplateForType(docType, templateId);
        settings.SetFormatForType(docType, format);

        // Les préférences globales ne sont pas écrasées.
        settings.TableStyle = baseSettings.TableStyle;
        settings.EconomicPrinting = baseSettings.EconomicPrinting;
        settings.ShowReference = baseSettings.ShowReference;
        settings.ShowUnit = baseSettings.ShowUnit;
        settings.ShowUnitPrice = baseSettings.ShowUnitPrice;
        settings.ShowDiscount = baseSettings.ShowDiscount;
        settings.ShowVatRate = baseSettings.ShowVatRate;
        settings.ShowAmountInWords = baseSettings.ShowAmountInWords;
        settings.BankDetailsText = baseSettings.BankDetailsText;
        settings.MobilePaymentText = baseSettings.MobilePaymentText;
        settings.LegalMentions = baseSettings.LegalMentions;
        settings.TicketThankYouMessage = baseSettings.TicketThankYouMessage;
        settings.ShowSignature = baseSettings.ShowSignature;
        settings.SignatureImagePath = baseSettings.SignatureImagePath;

        // The number, draft and proforma flags, delivery-note reference and delivery conditions
        // depend on docType, while IsPaid is true for every type. The logo falls back from the
        // configured path to company_logo.png in the data directory, and stays null when neither
        // file exists. Dates come from DateTime.Now, so each call yields slightly different dates.
        var doc = new DocumentModel
        {
            DocumentType = docType,
            Numero = docType switch
            {
                "Facture" => "FAC-2026-0042",
                "Facture d'avoir" => "AV-2026-0012",
                "Devis / Proforma" => "DEV-2026-0089",
                "Bon de livraison" => "BL-2026-0042",
                "Reçu de paiement" => "REC-2026-0042",
                "Ticket de caisse" => "TCK-2026-0042",
                "Bon de commande fournisseur" => "CMD-2026-0015",
                _ => "DOC-2026-0001"
            },
            Date = DateTime.Now,
            DateEcheance = DateTime.Now.AddDays(30),
            ConditionsPaiement = "Comptant à réception",
            ModePaiement = "Orange Money / Espèces",
            Vendeur = "Paul Exemple",
            Notes = "Livraison directe sur site client. Garantie constructeur 12 mois avec assistance technique.",
            Statut = "Payée",
            IsDraft = docType == "Devis / Proforma",
            IsProforma = docType == "Devis / Proforma",
            IsPaid = true,
            IsDuplicate = false,
            IsFormation = AppEnvironment.IsFormation,

            // En-tête Société
            CompanyName = AppConfig.CompanyName,
            FormeJuridique = AppConfig.FormeJuridique,
            CapitalSocial = AppConfig.CapitalSocial,
            SecteurActivite = AppConfig.SecteurActivite,
            Adresse = AppConfig.Adresse,
            Telephone = AppConfig.Telephone,
            Email = AppConfig.Email,
            SiteWeb = AppConfig.SiteWeb,
            Rccm = AppConfig.Rccm,
            Ncc = AppConfig.Ncc,
            RegimeImposition = AppConfig.RegimeImposition,
            CentreImpots = AppConfig.CentreImpots,

            // Récupérer le véritable logo de la société s'il existe pour que les aperçus soient pro !
            LogoPath = !string.IsNullOrWhiteSpace(AppConfig.LogoPath) && System.IO.File.Exists(AppConfig.LogoPath)
                ? AppConfig.LogoPath
                : (System.IO.File.Exists(System.IO.Path.Combine(AppConfig.DataDirectory, "company_logo.png"))
                    ? System.IO.Path.Combine(AppConfig.DataDirectory, "company_logo.png")
                    : null),

            // En-tête Client
            CustomerName = "ENTREPRISE EXEMPLE (EXEMPLE SARL)",
            CustomerAddress = "12 Rue de l'Exemple, Ville Exemple",
            CustomerPhone = "+225 00 00 00 00 00",
            CustomerEmail = "achats@client.example",
            CustomerNcc = "1234567A",

            // B2B dates & references
            OrderReference = "BC-CLIENT-2026-094",
            DeliveryNoteReference = docType is "Facture" or "Bon de livraison" ? "BL-2026-0042" : string.Empty,
            ConditionsLivraison = docType is "Facture" or "Devis / Proforma" or "Bon de livraison" ? "Port forfaitaire" : string.Empty,

            Settings = settings
        };

        // Remplissage des articles
        if (isLong)
        {
            // The generated lines follow fixed cycles: quantity repeats 2, 3, 4, 1; every fifth
            // line has a 2000 discount; every third is at 0% VAT; unit price rises by 2500 from
            // 17500 to 127500.
            for (int i = 1; i <= 45; i++)
            {
                decimal price = 15000m + (i * 2500m);
                decimal discount = (i % 5 == 0) ? 2000m : 0m;
                decimal vatRate = (i % 3 == 0) ? 0m : 18m; // Certains articles sans TVA (Exonéré/Détaxé)
                decimal qty = (i % 4) + 1;
                // For example, i = 5 gives price 27500, quantity 2 and discount 2000, so lineHt =
                // 53000 and, at 18%, lineTtc = 62540. Because lineHt is always a multiple of 500,
                // the unrounded 18% result stays a whole amount.
                decimal lineHt = (price * qty) - discount;
                decimal lineTtc = lineHt * (1m + vatRate / 100m);

                // The unit TTC price uses Math.Round's default round-half-to-even. The gross total
                // below rounds away from zero instead.
                doc.Lines.Add(new DocumentLineItem
                {
                    Reference = $"ART-{i:D3}",
                    Designation = $"Fourniture et composant informatique standard réf #{i:D3} haute fiabilité",
                    VarianteLibelle = (i % 2 == 0) ? "Modèle Pro 16 Go" : "Standard",
                    OptionsDisplay = (i % 3 == 0) ? "Garantie J+1 · Câblage certifié" : "",
                    SerialNumber = (i % 6 == 0) ? $"SN-2026-{i:D5}" : "",
                    Quantite = qty,
                    Unite = "Pce",
                    PrixUnitaireHT = price,
                    PrixUnitaireTTC = Math.Round(price * (1m + vatRate / 100m), 0),
                    Remise = discount,
                    TauxTva = vatRate,
                    TotalHT = lineHt,
                    TotalTTC = lineTtc,
                    DureeGarantieMois = 12
                });
            }
        }
        else
        {
            // Jeu de données contractuel premium
            doc.Lines.Add(new DocumentLineItem
            {
                Reference = "LAP-DELL-5520",
                Designation = "Ordinateur Portable Dell Latitude 5520 15.6\" FHD",
                VarianteLibelle = "Intel Core i7 / 16 Go RAM / 512 Go SSD",
                OptionsDisplay = "Sacoche renforcée · Souris sans fil offerte",
                SerialNumber = "SN-DELL-98452-CI",
                Quantite = 2m,
                Unite = "Unité",
                PrixUnitaireHT = 550000m,
                PrixUnitaireTTC = 649000m,
                Remise = 25000m,
                TauxTva = 18m,
                TotalHT = 1075000m,
                TotalTTC = 1268500m,
                DureeGarantieMois = 24
            });

            // Fixed lines carry precomputed totals that nothing recomputes, so changing a price,
            // quantity or discount here means updating TotalHT and TotalTTC by hand. Here that is
            // 280000 HT and 330400 TTC at 18%.
            doc.Lines.Add(new DocumentLineItem
            {
                Reference = "IMP-HP-M428",
                Designation = "Imprimante Multifonction Laser HP LaserJet Pro M428fdw",
                VarianteLibelle = "Wi-Fi / Réseau / Recto-Verso automatique",
                OptionsDisplay = "Câble réseau blindé 3m",
                SerialNumber = "SN-HP-428-7712",
                Quantite = 1m,
                Unite = "Unité",
                PrixUnitaireHT = 280000m,
                PrixUnitaireTTC = 330400m,
                Remise = 0m,
                TauxTva = 18m,
                TotalHT = 280000m,
                TotalTTC = 330400m,
                DureeGarantieMois = 12
            });

            // 4 × 45000 = 180000, less a 5000 discount, gives 175000 HT and 206500 TTC. This line
            // carries a lot number and an expiry two years ahead instead of a warranty.
            doc.Lines.Add(new DocumentLineItem
            {
                Reference = "TON-HP-59A",
                Designation = "Cartouche de Toner Noir HP 59A Authentique (3 000 pages)",
                VarianteLibelle = "Origine constructeur",
                OptionsDisplay = "",
                SerialNumber = "",
                Quantite = 4m,
                Unite = "Cartouche",
                PrixUnitaireHT = 45000m,
                PrixUnitaireTTC = 53100m,
                Remise = 5000m,
                TauxTva = 18m,
                TotalHT = 175000m,
                TotalTTC = 206500m,
                LotNumero = "LOT-2026-B42",
                DateExpiration = DateTime.Now.AddYears(2)
            });

            doc.Lines.Add(new DocumentLineItem
            {
                Reference = "SRV-INST-CONF",
                Designation = "Prestation d'installation, mise en réseau et paramétrage",
                VarianteLibelle = "Forfait entreprise",
                OptionsDisplay = "",
                SerialNumber = "",
                Quantite = 1m,
                Unite = "Forfait",
                PrixUnitaireHT = 75000m,
                PrixUnitaireTTC = 75000m,
                Remise = 0m,
                TauxTva = 0m,
                TotalHT = 75000m,
                TotalTTC = 75000m
            });
        }

        // Sommation comptable exacte
        doc.TotalHT = 0m;
        // Totals start from zero and add the stored line totals rather than price × quantity, so
        // they always agree with what the lines declare.
        doc.TotalTTC = 0m;
        decimal gross = 0m;
        foreach (var line in doc.Lines)
        {
            // gross is the pre-discount amount: each line's quantity × unit HT, rounded to whole
            // units away from zero. For the fixed lines it is 1100000 + 280000 + 180000 + 75000 =
            // 1635000.
            gross += Math.Round(line.Quantite * line.PrixUnitaireHT, MidpointRounding.AwayFromZero);
            doc.TotalHT += line.TotalHT;
            doc.TotalTTC += line.TotalTTC;
        }

        // These are assigned before transport is added, so the net amounts exclude freight. For
        // the fixed lines TotalHT is 1605000, and the reductions are 1635000 − 1605000 = 30000,
        // the sum of the two discounts.
        doc.MontantBrutHT = gross;
        doc.NetCommercialHT = doc.TotalHT;
        doc.TotalReductionsCommercialesHT = Math.Max(0m, gross - doc.TotalHT);
        doc.NetFinancierHT = doc.TotalHT;

        // Transport si Facture ou BL ou Devis
        if (docType is "Facture" or "Devis / Proforma" or "Bon de livraison" && !isLong)
        {
            // The 2700 VAT is 18% of the 15000 fee and is written as a constant, so it must change
            // together with the fee and the rate. For a short invoice the totals become 1620000 HT
            // and 1880400 + 17700 = 1898100 TTC.
            doc.FraisTransportHT = 15000m;
            doc.TauxTvaTransport = 18m;
            doc.FraisTransportTVA = 2700m;
            doc.TotalHT += doc.FraisTransportHT;
            doc.TotalTTC += doc.FraisTransportHT + doc.FraisTransportTVA;
        }

        // VAT is taken as the difference, so it includes transport VAT: 1898100 − 1620000 = 278100
        // for a short invoice.
        doc.TotalTVA = doc.TotalTTC - doc.TotalHT;
        doc.NetAPayer = doc.TotalTTC;
        doc.ResteAPayer = 0m;
        doc.MontantRecu = doc.TotalTTC;
        doc.MonnaieRendue = 0m;

        // The breakdown is computed only once the lines and transport fields hold their final
        // values. The amount in words uses the final TotalTTC, transport included, with the
        // configured currency and French wording.
        doc.CalculateVatBreakdown();
        doc.AmountInWords = NumberToWordsConverter.ToFullSentence(doc.TotalTTC, AppConfig.Currency, docType, "fr");

        return doc;
    }
}
