/*
 * Builds a print-ready model of a sale invoice, credit note, supplier purchase order or sales
 * document from stored records and current document settings. Each static factory fills the
 * header, customer block and totals, then overlays the frozen snapshot through ApplySnapshot,
 * appends lines, runs CalculateVatBreakdown and stores the amount in words; FromSale and
 * FromCreditNote then add fiscal certification data. That order matters: the snapshot must come
 * after the initializer so frozen values win, and the VAT breakdown must come after the lines
 * because it reads them. The Effective* properties rebuild the commercial discount cascade when
 * stored totals are zero, and T and Mention translate texts according to Language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Fiscal;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public partial class DocumentModel
{
    // Entreprise
    public string CompanyName { get; set; } = AppConfig.CompanyName;
    public string FormeJuridique { get; set; } = AppConfig.FormeJuridique;
    public string CapitalSocial { get; set; } = AppConfig.CapitalSocial;
    public string SecteurActivite { get; set; } = AppConfig.SecteurActivite;
    public string Adresse { get; set; } = AppConfig.Adresse;
    public string Telephone { get; set; } = AppConfig.Telephone;
    public string Email { get; set; } = AppConfig.Email;
    public string SiteWeb { get; set; } = AppConfig.SiteWeb;
    public string Rccm { get; set; } = AppConfig.Rccm;
    public string Ncc { get; set; } = AppConfig.Ncc;
    public string RegimeImposition { get; set; } = AppConfig.RegimeImposition;
    public string CentreImpots { get; set; } = AppConfig.CentreImpots;
    public string LogoPath { get; set; } = AppConfig.LogoPath;

    // Client
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public string CustomerNcc { get; set; } = string.Empty;
    /// <summary>
    /// Both fields are nullable but start empty; ApplySnapshot replaces them only with non-blank
    /// snapshot values.
    /// </summary>
    public string? CustomerRegimeImposition { get; set; } = string.Empty;
    public string? CustomerRccm { get; set; } = string.Empty;

    // Document
    public string DocumentType { get; set; } = "Facture"; // Facture, Bon de commande, etc.
    public string Numero { get; set; } = string.Empty;
    /// <summary>
    /// Set at construction; every factory overwrites it with the source record's date.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;
    public DateTime? DateEcheance { get; set; }
    public string ConditionsPaiement { get; set; } = "Comptant";
    public string ModePaiement { get; set; } = "Espèces";
    public string Vendeur { get; set; } = "—";
    public string Notes { get; set; } = string.Empty;
    public string Statut { get; set; } = "Validé";
    public bool IsDraft { get; set; }
    public bool IsProforma { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsPaid { get; set; }
    public bool IsFormation { get; set; }
    public bool IsDuplicate { get; set; }
    /// <summary>
    /// Only FromSale and FromSalesDocument set this, and only for a non-duplicate "Facture"; the
    /// sales-document path also excludes drafts.
    /// </summary>
    public bool IncludeDualCopies { get; set; }

    // POS Info
    public string PointDeVente { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;

    // Conditions commerciales — totaux et références
    public decimal MontantBrutHT { get; set; }
    /// <summary>
    /// These cascade amounts are copied as stored and may be zero on the sale path, so rendering
    /// should read the Effective* properties, which rebuild missing steps.
    /// </summary>
    public decimal TotalReductionsCommercialesHT { get; set; }
    public decimal NetCommercialHT { get; set; }
    public decimal TauxEscompte { get; set; }
    public decimal EscompteHT { get; set; }
    public decimal NetFinancierHT { get; set; }
    public decimal FraisTransportHT { get; set; }
    public decimal FraisTransportTVA { get; set; }
    public decimal EmballagesHT { get; set; }
    public bool EmballagesConsignes { get; set; }
    public decimal TauxTvaEmballages { get; set; }
    public decimal EmballagesTVA { get; set; }
    public decimal AutresTaxes { get; set; }
    public decimal AcompteVerse { get; set; }
    public decimal TotalHT { get; set; }
    public decimal RemiseGlobale { get; set; }
    public decimal TotalTVA { get; set; }
    public decimal TotalTTC { get; set; }
    /// <summary>
    /// FromSale stores credit notes TTC plus deposit here; FromSalesDocument stores the deposit
    /// alone.
    /// </summary>
    public decimal AcomptesAvoirsDeduits { get; set; }
    /// <summary>
    /// Factories floor this at 0, so a deposit larger than the invoice never gives a negative
    /// amount due.
    /// </summary>
    public decimal NetAPayer { get; set; }
    public decimal ResteAPayer { get; set; }
    public decimal MontantRecu { get; set; }
    public decimal MonnaieRendue { get; set; }
    public string OrderReference { get; set; } = string.Empty;
    public string DeliveryNoteReference { get; set; } = string.Empty;
    public string ConditionsLivraison { get; set; } = string.Empty;
    public string ExemplaireMention { get; set; } = string.Empty;
    /// <summary>
    /// Stays at 18 when a factory does not copy a transport rate; with FraisTransportHT at 0
    /// CalculateVatBreakdown skips transport, so the default then has no effect on the breakdown.
    /// </summary>
    public decimal TauxTvaTransport { get; set; } = 18m;
    public string MentionExonerationTva { get; set; } = string.Empty;

    // Lines
    public List<DocumentLineItem> Lines { get; set; } = new();

    // Fiscal breakdown
    public List<VatRateBreakdown> VatBreakdown { get; set; } = new();
    /// <summary>
    /// Defaults to "FNE" even for uncertified documents; HasFneData, not this value, tells whether
    /// certification data is present.
    /// </summary>
    public string? FiscalCertificationSystem { get; set; } = "FNE";

    // QR code fiscal — payload et sceau déjà calculés (les valeurs certifiées sont
    // figées avec la vente et restent réimprimables à l'identique).
    public bool HasFneData { get; set; }
    public string? FneNumero { get; set; }
    public string? FneQrCodePayload { get; set; }
    /// <summary>
    /// Only ApplyFiscalCertification fills the seal; the credit-note path sets number and payload
    /// but leaves the seal null.
    /// </summary>
    public string? FneCertificationSeal { get; set; }

    // Les champs stockés peuvent valoir 0 (chemin standard Sale/Vente). Les documents
    // doivent toujours reconstituer la même cascade que dans l'interface.
    public decimal EffectiveLinesGrossHT => Lines.Sum(l => Math.Round(l.Quantite * l.PrixUnitaireHT, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Falls back from the stored gross amount to the sum of line gross amounts, then to TotalHT.
    /// Each line gross is quantity × HT unit price rounded to a whole unit away from zero, e.g. 3 ×
    /// 0.5 = 1.5 gives 2.
    /// </summary>
    public decimal EffectiveMontantBrutHT => MontantBrutHT > 0 ? MontantBrutHT
        : (EffectiveLinesGrossHT > 0 ? EffectiveLinesGrossHT : TotalHT);

    /// <summary>
    /// When no net commercial amount is stored, it is rebuilt from TotalHT by removing transport
    /// and packaging and adding back the cash discount: TotalHT 1000, transport 100, packaging 50,
    /// discount 30 gives 880, floored at 0.
    /// </summary>
    public decimal EffectiveNetCommercialHT => NetCommercialHT > 0
        ? NetCommercialHT
        : Math.Max(0, TotalHT - FraisTransportHT - EmballagesHT + EscompteHT);

    /// <summary>
    /// Derived as gross minus net commercial when not stored: gross 1000 and net commercial 880
    /// give 120 of reductions; never negative.
    /// </summary>
    public decimal EffectiveReductionsCommercialesHT => TotalReductionsCommercialesHT > 0
        ? TotalReductionsCommercialesHT
        : Math.Max(0, EffectiveMontantBrutHT - EffectiveNetCommercialHT);

    /// <summary>
    /// Net commercial minus cash discount when not stored: 880 − 30 gives 850, floored at 0.
    /// </summary>
    public decimal EffectiveNetFinancierHT => NetFinancierHT > 0
        ? NetFinancierHT
        : Math.Max(0, EffectiveNetCommercialHT - EscompteHT);

    /// <summary>
    /// Any non-zero cascade amount turns on the extended totals block; "Franco de port" terms
    /// (case-insensitive) also turn it on with all amounts at zero.
    /// </summary>
    public bool HasSyscohadaCascadeExtras => EffectiveReductionsCommercialesHT > 0 || EscompteHT > 0
        || FraisTransportHT > 0 || EmballagesHT > 0 || AutresTaxes > 0 || AcompteVerse > 0
        || string.Equals(ConditionsLivraison, "Franco de port", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when an exemption text is set, when a 0% rate carries a positive base, or more broadly
    /// whenever a positive HT total has zero VAT.
    /// </summary>
    public bool HasVatExemption => !string.IsNullOrWhiteSpace(MentionExonerationTva)
        || VatBreakdown.Any(v => v.Taux == 0m && v.BaseHT > 0m)
        || (TotalHT > 0 && TotalTVA == 0);

    /// <summary>
    /// The default sentence goes through T and so follows Language; a custom mention is returned as
    /// typed, without translation.
    /// </summary>
    public string EffectiveVatExemptionText => string.IsNullOrWhiteSpace(MentionExonerationTva)
        ? T("Exonération de TVA conformément aux dispositions fiscales en vigueur.")
        : MentionExonerationTva;

    /// <summary>
    /// Priority: an explicit copy mention (translated), then the duplicate text when the document
    /// is a duplicate and the setting allows it, then the original-client badge for invoices and
    /// credit notes, otherwise nothing. A duplicate with the setting off falls through to the third
    /// branch.
    /// </summary>
    public string EffectiveExemplaireBadge => !string.IsNullOrWhiteSpace(ExemplaireMention)
        ? T(ExemplaireMention)
        : IsDuplicate && Settings.ShowDuplicateMention ? DuplicateText
        : DocumentType is "Facture" or "Facture d'avoir" ? T("ORIGINAL — CLIENT") : string.Empty;

    // Signature
    public string? SignaturePath { get; set; }

    // Settings
    public DocumentSettings Settings { get; set; } = DocumentSettingsManager.Current;
    /// <summary>
    /// Initial value from current settings; each factory sets it again from its language argument
    /// or the same setting.
    /// </summary>
    public string Language { get; set; } = LocalizationService.NormalizeLanguageCode(DocumentSettingsManager.Current.DocumentLanguage);
    /// <summary>
    /// Exact comparison with "en", which relies on the code having gone through
    /// NormalizeLanguageCode.
    /// </summary>
    public bool IsEnglish => Language == "en";
    /// <summary>
    /// English uses en-US formatting; otherwise the current thread culture is used, whatever it is.
    /// </summary>
    public System.Globalization.CultureInfo Culture => IsEnglish
        ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
        : System.Globalization.CultureInfo.CurrentCulture;
    /// <summary>
    /// The plain overload translates a French text; the params overload formats a French pattern
    /// with arguments in the document language.
    /// </summary>
    public string T(string french) => LocalizationService.Instance.TranslateDocumentText(french, Language);
    public string T(string frenchFormat, params object[] args) => LocalizationService.Instance.FormatDocumentText(Language, frenchFormat, args);
    /// <summary>
    /// Keeps French texts unchanged (null becomes empty). In English, a text still equal to the
    /// French setting uses the English setting when that is filled; anything else, such as an
    /// edited or snapshot text, is translated through T.
    /// </summary>
    public string Mention(string french, string settingsFrench, string settingsEnglish)
    {
        if (!IsEnglish || string.IsNullOrWhiteSpace(french)) return french ?? string.Empty;
        return french == settingsFrench && !string.IsNullOrWhiteSpace(settingsEnglish) ? settingsEnglish : T(french);
    }
    public string LegalMentionsText => Mention(LegalMentions, Settings.LegalMentions, Settings.LegalMentionsEn);
    public string ThankYouMessageText => Mention(ThankYouMessage, Settings.TicketThankYouMessage, Settings.TicketThankYouMessageEn);
    /// <summary>
    /// The setting is passed as both text and reference, so in English the English quote mention is
    /// used whenever it is filled.
    /// </summary>
    public string QuoteMentionText => Mention(Settings.QuoteMention, Settings.QuoteMention, Settings.QuoteMentionEn);
    public string DuplicateText => T(Settings.DuplicateText);
    /// <summary>
    /// Factories fill this in French, since they pass no language to the converter; English output
    /// comes from AmountInWordsText.
    /// </summary>
    public string AmountInWords { get; set; } = string.Empty;
    /// <summary>
    /// English recomputes the words from NetAPayer, or TotalTTC when NetAPayer is 0, the same
    /// choice the factories make for the French text.
    /// </summary>
    public string AmountInWordsText => IsEnglish
        ? NumberToWordsConverter.ToFullSentence(NetAPayer > 0 ? NetAPayer : TotalTTC, AppConfig.Currency, DocumentType, Language)
        : AmountInWords;
    public string BankDetails { get; set; } = string.Empty;
    public string MobilePayment { get; set; } = string.Empty;
    public string LegalMentions { get; set; } = string.Empty;
    public string ThankYouMessage { get; set; } = string.Empty;
    public string CustomMention { get; set; } = string.Empty;

    // ==================== FACTORY METHODS ====================

    public static DocumentModel FromSale(Sale sale, string docType = "Facture", bool isDuplicate = false, string? language = null)
    {
        // Settings are read once so every field below comes from the same settings object.
        var settings = DocumentSettingsManager.Current;
        // Only payments dated the same day as the sale count as paid at the counter; with no
        // payment records the stored paid amount is used.
        var paymentsDuJour = sale.Payments?.Count > 0
            ? sale.Payments.Where(p => p.Date.Date == sale.DateVente.Date).Sum(p => p.Montant)
            : sale.MontantPaye;
        // A positive sale counts as credit when nothing was paid on the sale day: total 10000 with
        // a single 10000 payment dated the next day gives paymentsDuJour 0 and credit.
        var estCredit = sale.Total > 0 && paymentsDuJour <= 0;
        // && binds tighter than ||: "Comptant" when the total is zero or negative, or when
        // same-day payments cover the total and the mode is not "À crédit". Total 10000 with 6000
        // paid the same day gives "À crédit".
        var conditionsPaiement = sale.Total <= 0 || paymentsDuJour >= sale.Total && sale.ModePaiement != "À crédit"
            ? "Comptant" : "À crédit";

        // ModePaiement is forced to "À crédit" only in the nothing-paid case; a partly paid sale
        // keeps its real mode while its conditions show credit.
        var model = new DocumentModel
        {
            Language = LocalizationService.NormalizeLanguageCode(language ?? settings.DocumentLanguage),
            DocumentType = docType,
            Numero = sale.NumeroDisplay,
            Date = sale.DateVente,
            DateEcheance = CustomerDueDateService.EffectiveDueDate(sale),
            ModePaiement = estCredit ? "À crédit" : sale.ModePaiement,
            ConditionsPaiement = conditionsPaiement,
            Vendeur = sale.VendeurAffiche,
            Statut = sale.Statut,
            IsDraft = sale.Statut == "Brouillon",
            IsCancelled = sale.Statut == "Annulée",
            IsPaid = sale.Statut == "Payée",
            IsDuplicate = isDuplicate,
            IsFormation = AppEnvironment.IsFormation,
            TotalHT = sale.TotalHT,
            RemiseGlobale = sale.Remise,
            TotalTVA = sale.TotalTVA,
            TotalTTC = sale.Total,
            ConditionsLivraison = sale.ConditionsLivraison ?? string.Empty,
            OrderReference = sale.ReferenceBonCommande ?? string.Empty,
            DeliveryNoteReference = sale.ReferenceBonLivraison ?? string.Empty,
            TauxEscompte = sale.TauxEscompte,
            EscompteHT = sale.EscompteHT,
            FraisTransportHT = sale.FraisTransportHT,
            TauxTvaTransport = sale.TauxTvaTransport,
            FraisTransportTVA = sale.FraisTransportTVA,
            EmballagesHT = sale.EmballagesHT,
            EmballagesConsignes = sale.EmballagesConsignes,
            TauxTvaEmballages = sale.TauxTvaEmballages,
            EmballagesTVA = sale.EmballagesTVA,
            AutresTaxes = sale.AutresTaxes,
            AcompteVerse = sale.AcompteVerse,
            MentionExonerationTva = sale.MentionExonerationTva ?? string.Empty,
            AcomptesAvoirsDeduits = sale.TotalAvoirsTTC + sale.AcompteVerse,
            NetAPayer = Math.Max(0, sale.NetFactureTTC - sale.AcompteVerse),
            ResteAPayer = sale.ResteAPayerNet,
            MontantRecu = sale.MontantRecu,
            MonnaieRendue = sale.MonnaieRendue,
            IncludeDualCopies = settings.PrintDualCopiesOnInvoice && docType == "Facture" && !isDuplicate,

            CustomerName = sale.ClientAffiche,
            CustomerAddress = sale.Customer?.Adresse ?? string.Empty,
            CustomerPhone = sale.Customer?.Telephone ?? string.Empty,
            CustomerEmail = sale.Customer?.Email ?? string.Empty,
            CustomerNcc = sale.Customer?.Ncc ?? string.Empty,
            CustomerRccm = sale.Customer?.Rccm ?? string.Empty,
            CustomerRegimeImposition = sale.Customer?.RegimeImposition ?? string.Empty,

            // Snapshot depuis les paramètres actuels
            ThankYouMessage = settings.TicketThankYouMessage,
            LegalMentions = settings.LegalMentions,
            BankDetails = settings.BankDetailsText,
            MobilePayment = settings.MobilePaymentText,
            SignaturePath = settings.ShowSignature ? settings.SignatureImagePath : null
        };

        // ── Overlay du snapshot figé ──
        // Les caractéristiques fiscales/juridiques du vendeur proviennent du snapshot,
        // pour qu'un document historique ne change pas avec un paramétrage ultérieur.
        if (!string.IsNullOrWhiteSpace(sale.DocumentSnapshotJson))
        {
            // A snapshot that yields null is skipped, and the current settings and customer values
            // from the initializer stay.
            var snap = DocumentSnapshot.FromJson(sale.DocumentSnapshotJson);
            if (snap != null)
                model.ApplySnapshot(snap);
        }

        // Lines
        if (sale.Lines != null)
        {
            // Ordered by Id so the printout follows the entry order of the lines.
            foreach (var line in sale.Lines.OrderBy(x => x.Id))
            {
                // The sale line price is the TTC unit price; HT is derived from it, e.g. 11800 at
                // 18% gives 11800 / 1.18 = 10000, rounded to 2 decimals with the default banker's
                // rounding.
                model.Lines.Add(new DocumentLineItem
                {
                    Reference = line.EffectiveReference,
                    Designation = line.EffectiveProductName,
                    VarianteLibelle = line.Variant?.Libelle ?? string.Empty,
                    OptionsDisplay = line.OptionsDisplay,
                    SerialNumber = line.SerialNumber?.Numero ?? string.Empty,
                    Quantite = line.Quantite,
                    Unite = line.Product?.UniteMesure ?? "U",
                    PrixUnitaireHT = line.TauxTva > 0
                        ? Math.Round(line.PrixUnitaire / (1 + line.TauxTva / 100m), 2)
                        : line.PrixUnitaire,
                    PrixUnitaireTTC = line.PrixUnitaire,
                    Remise = line.Remise,
                    TauxTva = line.TauxTva,
                    TotalHT = line.TotalHT,
                    TotalTTC = line.TotalTTC,
                    DureeGarantieMois = line.DureeGarantieMois,
                });
            }
        }

        // Must run after the lines are added, since the breakdown is built from Lines plus the
        // transport and packaging fields.
        model.CalculateVatBreakdown();
        // The amount due is used when positive; a fully deposited or zero net invoice shows
        // TotalTTC in words instead.
        model.AmountInWords = NumberToWordsConverter.ToFullSentence(
            model.NetAPayer > 0 ? model.NetAPayer : model.TotalTTC,
            AppConfig.Currency, docType);
        // Runs last and works alone from the snapshot; it changes only fiscal certification
        // fields.
        ApplyFiscalCertification(model, sale);

        return model;
    }

    /// <summary>Injecte la certification fiscale (FNE / e-MECeF) dans un document.
    /// Le payload est relu de la vente : rien n'est recalculé, donc une vente certifiée
    /// a le même QR et le même sceau à chaque réimpression.</summary>
    public static void ApplyFiscalCertification(DocumentModel model, Sale sale)
    {
        // Only a certified sale with a fiscal number gets certification data; otherwise the
        // defaults stay and HasFneData remains false.
        if (sale.FiscalStatut != "Certifiée" || string.IsNullOrWhiteSpace(sale.FiscalNumero))
            return;

        // The sale's system code is resolved through the catalog, and that code decides the label
        // printed.
        var sys = FiscalCatalog.System(sale.FiscalSysteme);
        model.HasFneData = true;
        // « FNE » sur un document e-MECeF serait un mensonge fiscal.
        model.FiscalCertificationSystem = sys.Code == "EMECEF" ? "e-MECeF" : sys.Code;
        // Appended after the label is chosen, so test certifications read e.g. "e-MECeF — TEST,
        // sans valeur fiscale".
        if (sale.FiscalEnvironnement == "Test")
            model.FiscalCertificationSystem += " — TEST, sans valeur fiscale";
        model.FneNumero = sale.FiscalNumero;
        // Payload and seal are copied from the sale as stored, so a reprint gives the same QR code
        // and seal.
        model.FneQrCodePayload = sale.FiscalQr;
        model.FneCertificationSeal = sale.FiscalSceau;
    }

    /// <summary>
    /// A credit note is always shown as a validated "Facture d'avoir" with nothing left to pay; no
    /// thank-you message is set and payment conditions keep the "Comptant" default.
    /// </summary>
    public static DocumentModel FromCreditNote(CreditNote cn, bool isDuplicate = false, string? language = null)
    {
        var settings = DocumentSettingsManager.Current;
        var model = new DocumentModel
        {
            Language = LocalizationService.NormalizeLanguageCode(language ?? settings.DocumentLanguage),
            DocumentType = "Facture d'avoir",
            Numero = cn.NumeroDisplay,
            Date = cn.Date,
            ModePaiement = "Avoir commercial",
            Vendeur = cn.User?.Nom ?? "—",
            Statut = "Validé",
            IsDuplicate = isDuplicate,
            IsFormation = AppEnvironment.IsFormation,
            TotalHT = cn.TotalHT,
            TotalTVA = cn.TotalTVA,
            TotalTTC = cn.TotalTTC,
            NetAPayer = cn.TotalTTC,
            ResteAPayer = 0,
            CustomerName = cn.ClientAffiche,
            CustomerAddress = cn.Customer?.Adresse ?? string.Empty,
            CustomerPhone = cn.Customer?.Telephone ?? string.Empty,
            CustomerEmail = cn.Customer?.Email ?? string.Empty,
            CustomerNcc = cn.Customer?.Ncc ?? string.Empty,
            CustomerRccm = cn.Customer?.Rccm ?? string.Empty,
            CustomerRegimeImposition = cn.Customer?.RegimeImposition ?? string.Empty,
            LegalMentions = settings.LegalMentions,
            BankDetails = settings.BankDetailsText,
            MobilePayment = settings.MobilePaymentText,
            SignaturePath = settings.ShowSignature ? settings.SignatureImagePath : null
        };
        // Set before the snapshot overlay; ApplySnapshot fills OrderReference only when blank, so
        // this reference to the original invoice survives.
        model.OrderReference = model.T("Réf. facture d'origine : {0}", cn.FactureOrigineDisplay);
        // The reason is translated, while the free comment is appended as typed after a dash.
        model.Notes = model.T("Motif : {0}", model.T(cn.Motif)) + (string.IsNullOrWhiteSpace(cn.Commentaire) ? "" : " — " + cn.Commentaire);

        // Overlay du snapshot de la facture d'origine : l'avoir affiche alors le
        // MÊME bloc vendeur (forme juridique, centre des impôts, RCCM, capital,
        // secteur, coordonnées) que la facture référencée — sinon il retombe ligne
        // pour ligne sur l'identité vendeur courante et diverge (infidélité fiscale).
        if (!string.IsNullOrWhiteSpace(cn.DocumentSnapshotJson))
        {
            // The snapshot replaces seller identity, bank details, legal mentions and signature
            // taken from current settings above.
            var snap = DocumentSnapshot.FromJson(cn.DocumentSnapshotJson);
            if (snap != null)
                model.ApplySnapshot(snap);
        }

        if (cn.Lines != null)
        {
            // Lines are taken in collection order, without the explicit sort used for sales.
            foreach (var line in cn.Lines)
            {
                // Le taux se lit sur la ligne de vente liée ; à défaut, il se déduit des
                // totaux de la ligne d'avoir (arrondis à l'unité, donc approchés).
                var taux = line.SaleLine?.TauxTva ?? (line.TotalHT > 0 && line.TotalTVA > 0
                    ? Math.Round(line.TotalTVA / line.TotalHT * 100m, 2)
                    : 0m);
                // A derived rate rounds to 2 decimals, e.g. HT 10000 and VAT 1800 give 18.00; with
                // a positive rate the HT unit price comes from TTC: 1180 at 18% gives 1000.
                model.Lines.Add(new DocumentLineItem
                {
                    Reference = line.ProductReference,
                    Designation = line.ProductName,
                    VarianteLibelle = line.Variant?.Libelle ?? string.Empty,
                    Quantite = line.Quantite,
                    PrixUnitaireTTC = line.PrixUnitaireTTC,
                    PrixUnitaireHT = taux > 0 ? Math.Round(line.PrixUnitaireTTC / (1 + taux / 100m), 2) : line.PrixUnitaireTTC,
                    TauxTva = taux,
                    TotalHT = line.TotalHT,
                    TotalTTC = line.TotalTTC,
                });
            }
        }
        // Groups lines by their possibly derived rate; the credit note has no transport or
        // packaging amounts, so only line rates appear.
        model.CalculateVatBreakdown();
        // A credit note has no deposit, so the words always state TotalTTC.
        model.AmountInWords = NumberToWordsConverter.ToFullSentence(model.TotalTTC, AppConfig.Currency, "Facture d'avoir");

        // Certification FNE : l'avoir a son propre compteur fiscal — on le signale sur le PDF.
        if (cn.FiscalStatut == "Certifiée" && !string.IsNullOrWhiteSpace(cn.FiscalNumero))
        {
            // The catalog code is printed as returned, plus the test suffix when applicable; no
            // seal is copied for credit notes.
            model.HasFneData = true;
            model.FiscalCertificationSystem = FiscalCatalog.System(cn.FiscalSysteme).Code
                + (cn.FiscalEnvironnement == "Test" ? " — TEST, sans valeur fiscale" : string.Empty);
            model.FneNumero = cn.FiscalNumero;
            model.FneQrCodePayload = cn.FiscalQr;
        }

        return model;
    }

    /// <summary>
    /// The supplier is placed in the Customer* fields so the same layout prints it; the whole TTC
    /// stays due and the legal mention is a fixed French sentence.
    /// </summary>
    public static DocumentModel FromPurchaseOrder(PurchaseOrder po, bool isDuplicate = false, string? language = null)
    {
        var settings = DocumentSettingsManager.Current;
        var model = new DocumentModel
        {
            Language = LocalizationService.NormalizeLanguageCode(language ?? settings.DocumentLanguage),
            DocumentType = "Bon de commande fournisseur",
            Numero = po.Numero,
            Date = po.DateCommande,
            DateEcheance = po.DateLivraisonPrevue,
            ModePaiement = po.Supplier?.ConditionsPaiement ?? "Comptant",
            Vendeur = po.CreeParUser?.Nom ?? "—",
            Statut = po.Statut,
            IsDuplicate = isDuplicate,
            IsFormation = AppEnvironment.IsFormation,

            TotalHT = po.TotalHT,
            TotalTVA = po.TotalTVA,
            TotalTTC = po.TotalTTC,
            NetAPayer = po.TotalTTC,
            ResteAPayer = po.TotalTTC,

            CustomerName = po.Supplier?.Name ?? po.SupplierName,
            CustomerAddress = po.Supplier?.Adresse ?? string.Empty,
            CustomerPhone = po.Supplier?.Telephone ?? string.Empty,
            CustomerEmail = po.Supplier?.Email ?? po.SupplierEmail,
            CustomerNcc = po.Supplier?.NCC ?? string.Empty,

            Notes = po.Notes ?? string.Empty,
            LegalMentions = "Bon de commande valant engagement sous réserve d'acceptation par le fournisseur.",
            SignaturePath = settings.ShowSignature ? settings.SignatureImagePath : null
        };
        // ApplySnapshot also overwrites LegalMentions, bank details and signature, so a snapshot
        // replaces the fixed purchase-order mention set above.
        if (!string.IsNullOrWhiteSpace(po.DocumentSnapshotJson))
        {
            var snap = DocumentSnapshot.FromJson(po.DocumentSnapshotJson);
            if (snap != null)
                model.ApplySnapshot(snap);
        }

        if (po.Lines != null)
        {
            foreach (var line in po.Lines)
            {
                // The supplier price is already HT; TTC is derived without rounding, e.g. 1000 at
                // 18% gives 1180.000.
                model.Lines.Add(new DocumentLineItem
                {
                    Reference = line.EffectiveReference,
                    Designation = line.EffectiveProductName,
                    VarianteLibelle = line.Variant?.Libelle ?? string.Empty,
                    Quantite = line.Quantite,
                    Unite = line.Product?.UniteMesure ?? "U",
                    PrixUnitaireHT = line.PrixAchatUnitaire,
                    PrixUnitaireTTC = line.PrixAchatUnitaire * (1m + line.TauxTVA / 100m),
                    TauxTva = line.TauxTVA,
                    TotalHT = line.TotalHT,
                    TotalTTC = line.TotalTTC
                });
            }
        }

        // Only line rates feed the breakdown here, since the purchase order copies no transport or
        // packaging amounts.
        model.CalculateVatBreakdown();
        // The words always use TotalTTC, which is also NetAPayer for purchase orders.
        model.AmountInWords = NumberToWordsConverter.ToFullSentence(model.TotalTTC, AppConfig.Currency, "Bon de commande fournisseur");
        return model;
    }

    /// <summary>Rejoue l'identité vendeur, les coordonnées bancaires et les mentions
    /// captées au moment de la création. Les données client du snapshot priment
    /// lorsqu'elles sont renseignées ; les références de la transaction déjà saisies
    /// sont conservées.</summary>
    public void ApplySnapshot(DocumentSnapshot snap)
    {
        // Seller identity is overwritten without checks, so blank snapshot values replace the
        // defaults from AppConfig.
        CompanyName = snap.CompanyName;
        FormeJuridique = snap.FormeJuridique;
        CapitalSocial = snap.CapitalSocial;
        SecteurActivite = snap.SecteurActivite;
        Adresse = snap.Adresse;
        Telephone = snap.Telephone;
        Email = snap.Email;
        SiteWeb = snap.SiteWeb;
        Rccm = snap.Rccm;
        Ncc = snap.Ncc;
        RegimeImposition = snap.RegimeImposition;
        CentreImpots = snap.CentreImpots;
        LogoPath = snap.LogoPath;
        // Customer contact fields change only when the snapshot holds a non-blank value, so live
        // customer data fills the gaps.
        if (!string.IsNullOrWhiteSpace(snap.CustomerName)) CustomerName = snap.CustomerName;
        if (!string.IsNullOrWhiteSpace(snap.CustomerAddress)) CustomerAddress = snap.CustomerAddress;
        if (!string.IsNullOrWhiteSpace(snap.CustomerPhone)) CustomerPhone = snap.CustomerPhone;
        if (!string.IsNullOrWhiteSpace(snap.CustomerEmail)) CustomerEmail = snap.CustomerEmail;
        if (!string.IsNullOrWhiteSpace(snap.CustomerNcc)) CustomerNcc = snap.CustomerNcc;
        // Bank details, mobile payment, legal mentions and signature are replaced without checks;
        // a snapshot signature path prints even if the signature setting is now off.
        BankDetails = snap.BankDetails;
        MobilePayment = snap.MobilePayment;
        LegalMentions = snap.LegalMentions;
        SignaturePath = snap.SignaturePath;
        // Conditions and due date move together only when the snapshot carries conditions, so the
        // due date may then become null.
        if (snap.ConditionsPaiement != null)
        {
            ConditionsPaiement = snap.ConditionsPaiement;
            DateEcheance = snap.DateEcheance;
        }
        // These four references fill only fields the factory left blank, so values read from the
        // transaction win over the snapshot.
        if (!string.IsNullOrWhiteSpace(snap.ConditionsLivraison) && string.IsNullOrWhiteSpace(ConditionsLivraison)) ConditionsLivraison = snap.ConditionsLivraison;
        if (!string.IsNullOrWhiteSpace(snap.ReferenceBonCommande) && string.IsNullOrWhiteSpace(OrderReference)) OrderReference = snap.ReferenceBonCommande;
        if (!string.IsNullOrWhiteSpace(snap.ReferenceBonLivraison) && string.IsNullOrWhiteSpace(DeliveryNoteReference)) DeliveryNoteReference = snap.ReferenceBonLivraison;
        if (!string.IsNullOrWhiteSpace(snap.MentionExonerationTva) && string.IsNullOrWhiteSpace(MentionExonerationTva)) MentionExonerationTva = snap.MentionExonerationTva;
        // Customer RCCM and tax regime follow the same non-blank rule as the contact fields above.
        if (!string.IsNullOrWhiteSpace(snap.CustomerRccm)) CustomerRccm = snap.CustomerRccm;
        if (!string.IsNullOrWhiteSpace(snap.CustomerRegimeImposition)) CustomerRegimeImposition = snap.CustomerRegimeImposition;
    }

    /// <summary>
    /// Unlike FromSale, this copies the stored cascade amounts directly and computes the amount due
    /// as TTC minus deposit, with nothing left to pay when the status is "Payée".
    /// </summary>
    public static DocumentModel FromSalesDocument(SalesDocument doc, bool isDuplicate = false, string? language = null)
    {
        var settings = DocumentSettingsManager.Current;
        // Quotes and proformas share one printed type, and any unknown type prints as "Facture".
        var documentType = doc.TypeDocument switch
        {
            "Facture de vente" => "Facture",
            "Devis" => "Devis / Proforma",
            "Facture proforma" => "Devis / Proforma",
            "Bon de livraison" => "Bon de livraison",
            "Avoir" => "Facture d'avoir",
            _ => "Facture"
        };

        // IsProforma relies on the raw type, since the mapped type no longer tells a quote from a
        // proforma.
        var model = new DocumentModel
        {
            Language = LocalizationService.NormalizeLanguageCode(language ?? settings.DocumentLanguage),
            DocumentType = documentType,
            Numero = doc.Numero,
            Date = doc.DateEmission,
            DateEcheance = doc.DateEcheance,
            ModePaiement = doc.ModeReglement ?? "Virement bancaire",
            ConditionsPaiement = doc.ConditionsPaiement ?? "Au comptant",
            ConditionsLivraison = doc.ConditionsLivraison ?? string.Empty,
            OrderReference = doc.ReferenceExterne ?? string.Empty,
            DeliveryNoteReference = doc.ReferenceBonLivraison ?? string.Empty,
            Vendeur = doc.CommercialAffiche,
            Notes = doc.NotesClient ?? string.Empty,
            Statut = doc.Statut,
            IsDraft = doc.EstBrouillon,
            IsProforma = doc.TypeDocument == "Facture proforma",
            IsCancelled = doc.Statut == "Annulée",
            IsPaid = doc.Statut == "Payée",
            IsDuplicate = isDuplicate,
            IsFormation = AppEnvironment.IsFormation,
            IncludeDualCopies = settings.PrintDualCopiesOnInvoice && documentType == "Facture" && !isDuplicate && !doc.EstBrouillon,

            MontantBrutHT = doc.MontantBrutHt,
            TotalReductionsCommercialesHT = doc.TotalRemise,
            NetCommercialHT = doc.NetCommercialHt,
            TauxEscompte = doc.TauxEscompte,
            EscompteHT = doc.EscompteHt,
            NetFinancierHT = doc.NetFinancierHt,
            FraisTransportHT = doc.FraisTransportHt,
            TauxTvaTransport = doc.TauxTvaTransport,
            FraisTransportTVA = doc.FraisTransportTva,
            EmballagesHT = doc.EmballagesHt,
            EmballagesConsignes = doc.EmballagesConsignes,
            TauxTvaEmballages = doc.TauxTvaEmballages,
            EmballagesTVA = doc.EmballagesTva,
            AutresTaxes = doc.AutresTaxes,
            AcompteVerse = doc.AcompteVerse,
            MentionExonerationTva = doc.MentionExonerationTva ?? string.Empty,
            TotalHT = doc.TotalHt,
            RemiseGlobale = doc.TotalRemise,
            TotalTVA = doc.TotalTva,
            TotalTTC = doc.TotalTtc,
            AcomptesAvoirsDeduits = doc.AcompteVerse,
            NetAPayer = Math.Max(0, doc.TotalTtc - doc.AcompteVerse),
            ResteAPayer = doc.Statut == "Payée" ? 0 : Math.Max(0, doc.TotalTtc - doc.AcompteVerse),

            CustomerName = doc.ClientAffiche,
            CustomerAddress = doc.Customer?.Adresse ?? string.Empty,
            CustomerPhone = doc.Customer?.Telephone ?? string.Empty,
            CustomerEmail = doc.Customer?.Email ?? string.Empty,
            CustomerNcc = doc.Customer?.Ncc ?? string.Empty,
            CustomerRccm = doc.Customer?.Rccm ?? string.Empty,
            CustomerRegimeImposition = doc.Customer?.RegimeImposition ?? string.Empty,

            ThankYouMessage = settings.TicketThankYouMessage,
            LegalMentions = settings.LegalMentions,
            BankDetails = settings.BankDetailsText,
            MobilePayment = settings.MobilePaymentText,
            SignaturePath = settings.ShowSignature ? settings.SignatureImagePath : null
        };

        // Applied after the initializer so frozen seller data and snapshot customer values replace
        // the current ones.
        if (!string.IsNullOrWhiteSpace(doc.DocumentSnapshotJson))
        {
            var snap = DocumentSnapshot.FromJson(doc.DocumentSnapshotJson);
            if (snap != null)
                model.ApplySnapshot(snap);
        }

        if (doc.Lines != null)
        {
            // Display order first, with Id as tie-breaker so lines of equal order keep a stable
            // order.
            foreach (var line in doc.Lines.OrderBy(x => x.OrdreAffichage).ThenBy(x => x.Id))
            {
                // For a percentage discount the amount is rebuilt: 3 × 333.33 = 999.99 rounds to
                // 1000, and 10% of it gives 100, rounded away from zero.
                model.Lines.Add(new DocumentLineItem
                {
                    Reference = line.Product?.Reference ?? string.Empty,
                    Designation = line.Description,
                    VarianteLibelle = line.Variant?.Libelle ?? string.Empty,
                    Quantite = line.Quantite,
                    Unite = line.Product?.UniteMesure ?? "U",
                    PrixUnitaireHT = line.PrixUnitaire,
                    PrixUnitaireTTC = Math.Round(line.PrixUnitaire * (1 + line.TauxTva / 100m), 2),
                    // A percentage line keeps RemiseValeur at 0, so its amount is taken from the percentage.
                    Remise = line.RemisePourcentage > 0
                        ? Math.Round(Math.Round(line.Quantite * line.PrixUnitaire, MidpointRounding.AwayFromZero) * line.RemisePourcentage / 100m, MidpointRounding.AwayFromZero)
                        : line.RemiseValeur,
                    TauxTva = line.TauxTva,
                    TotalHT = line.TotalLigneHt,
                    TotalTTC = line.TotalLigneTtc
                });
            }
        }

        // Reads the cascade fields copied above, so transport and packaging bases appear next to
        // line rates.
        model.CalculateVatBreakdown();
        // Same choice as FromSale: the amount due when positive, otherwise TotalTTC.
        model.AmountInWords = NumberToWordsConverter.ToFullSentence(model.NetAPayer > 0 ? model.NetAPayer : model.TotalTTC, AppConfig.Currency, documentType);
        return model;
    }

    /// <summary>
    /// Rebuilds the list from scratch on each call, so calling it again does not duplicate rows;
    /// rates come out in ascending order because of the SortedDictionary.
    /// </summary>
    public void CalculateVatBreakdown()
    {
        VatBreakdown.Clear();
        var byRate = new SortedDictionary<decimal, (decimal BaseHT, decimal Tva)>();
        // Skips entries where base and VAT are both zero, and merges bases and VAT of sources
        // sharing a rate, e.g. 18% lines plus 18% transport give one row.
        void AddRate(decimal rate, decimal baseHt, decimal vat)
        {
            if (baseHt == 0 && vat == 0) return;
            if (byRate.TryGetValue(rate, out var existing))
                byRate[rate] = (existing.BaseHT + baseHt, existing.Tva + vat);
            else
                byRate[rate] = (baseHt, vat);
        }

        // L'escompte réduit la base HT de tous les taux d'articles au prorata. La TVA
        // est alors recalculée depuis la base réduite au lieu de conserver la TVA
        // brute des produits.
        var articlesHT = Lines.Sum(l => l.TotalHT);
        var ratioEscompte = EscompteHT > 0 && articlesHT > 0
            ? Math.Clamp((articlesHT - EscompteHT) / articlesHT, 0m, 1m)
            : 1m;
        // One group per line rate, smallest rate first.
        foreach (var group in Lines.GroupBy(l => l.TauxTva).OrderBy(g => g.Key))
        {
            // Rounded to a whole unit away from zero: an 18% group of 10000 with ratio 0.98 gives
            // 9800.
            var baseHt = Math.Round(group.Sum(x => x.TotalHT) * ratioEscompte, MidpointRounding.AwayFromZero);
            // With a discount, VAT is recomputed from the reduced base, 9800 × 18% = 1764; without
            // one, it is the sum of each line's TTC minus HT.
            var tva = EscompteHT > 0
                ? Math.Round(baseHt * group.Key / 100m, MidpointRounding.AwayFromZero)
                : group.Sum(x => x.TotalTTC - x.TotalHT);
            AddRate(group.Key, baseHt, tva);
        }
        // Les transports et emballages portent souvent le même taux: les bases
        // doivent se cumuler pour reconstituer un bloc fiscal SYSCOHADA propre.
        if (FraisTransportHT > 0 && !string.Equals(ConditionsLivraison, "Port débours", StringComparison.OrdinalIgnoreCase))
        {
            // Transport counts unless terms are "Port débours". A stored VAT is kept when positive
            // or when the rate is 0; otherwise it is computed, e.g. 5000 at 18% gives 900.
            var tva = FraisTransportTVA > 0 || TauxTvaTransport == 0
                ? FraisTransportTVA
                : Math.Round(FraisTransportHT * TauxTvaTransport / 100m, MidpointRounding.AwayFromZero);
            AddRate(TauxTvaTransport, FraisTransportHT, tva);
        }
        // Consigned packaging adds no taxable base; otherwise VAT follows the same
        // stored-or-computed rule as transport.
        if (EmballagesHT > 0 && !EmballagesConsignes)
        {
            var tva = EmballagesTVA > 0 || TauxTvaEmballages == 0
                ? EmballagesTVA
                : Math.Round(EmballagesHT * TauxTvaEmballages / 100m, MidpointRounding.AwayFromZero);
            AddRate(TauxTvaEmballages, EmballagesHT, tva);
        }
        // The merged totals become VatBreakdown rows in ascending rate order.
        foreach (var entry in byRate)
            VatBreakdown.Add(new VatRateBreakdown { Taux = entry.Key, BaseHT = entry.Value.BaseHT, MontantTva = entry.Value.Tva });
    }
}
