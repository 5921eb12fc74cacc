/*
 * Holds the data records that module sync payloads carry for document settings, fiscal
 * certification of sales and credit notes, customer categories and installment lines. The
 * document-setting record gets a hand-written Deconstruct that copies its values out in a fixed
 * positional order, so callers can unpack it with a tuple pattern. The other records are
 * positional, so their constructor order, deconstruction order and value equality all follow the
 * order of their parameters. Only the sale record has optional members, which default to null when
 * a caller omits them.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private sealed partial record DocumentSettingPayload
    {
        /// <summary>
        /// The order of these out parameters is the position order a caller's tuple pattern must
        /// follow. A property added to the record is invisible to deconstruction until both a
        /// parameter and a matching assignment are added here. The body groups the copies into
        /// tuple assignments of at most four values each. These only read the record's properties
        /// and write the outs, so the grouping and its order do not change any result.
        /// LastModifiedUtc comes out as null when the record holds no value.
        /// </summary>
        public void Deconstruct(
            out string FactureTemplate,
            out string AvoirTemplate,
            out string DevisTemplate,
            out string BonLivraisonTemplate,
            out string BonCommandeTemplate,
            out string RecuPaiementTemplate,
            out string TicketCaisseTemplate,
            out string BonPreparationTemplate,
            out string FactureFormat,
            out string AvoirFormat,
            out string DevisFormat,
            out string BonLivraisonFormat,
            out string BonCommandeFormat,
            out string RecuPaiementFormat,
            out string TicketCaisseFormat,
            out string BonPreparationFormat,
            out string PrimaryColor,
            out string SecondaryColor,
            out string FontFamilyName,
            out string FontSizeOption,
            out string LogoPosition,
            out string LogoSize,
            out string Margins,
            out string TableStyle,
            out bool EconomicPrinting,
            out bool ApplyThemeToReports,
            out bool ShowReference,
            out bool ShowUnit,
            out bool ShowUnitPrice,
            out bool ShowDiscount,
            out bool ShowVatRate,
            out bool ShowSellerName,
            out bool ShowCustomerNcc,
            out bool ShowPaymentConditions,
            out bool ShowAmountInWords,
            out string BankDetailsText,
            out string MobilePaymentText,
            out bool ShowPaymentDetailsOnInvoices,
            out bool ShowPaymentDetailsOnQuotes,
            out string LegalMentions,
            out string TicketThankYouMessage,
            out string QuoteMention,
            out string InvoiceGeneralMention,
            out string DocumentLanguage,
            out string LegalMentionsEn,
            out string TicketThankYouMessageEn,
            out string QuoteMentionEn,
            out bool ShowDuplicateMention,
            out string DuplicateText,
            out bool PrintDualCopiesOnInvoice,
            out bool ShowWatermarkDraft,
            out bool ShowWatermarkProforma,
            out bool ShowWatermarkCancelled,
            out bool ShowWatermarkPaid,
            out bool ShowSignature,
            out string SignaturePosition,
            out string SignatureSize,
            out string SignatureImageFormat,
            out string SignatureImageBase64,
            out DateTime? LastModifiedUtc)
        {
            (FactureTemplate, AvoirTemplate, DevisTemplate, BonLivraisonTemplate) =
                (this.FactureTemplate, this.AvoirTemplate, this.DevisTemplate, this.BonLivraisonTemplate);
            (BonCommandeTemplate, RecuPaiementTemplate, TicketCaisseTemplate, BonPreparationTemplate) =
                (this.BonCommandeTemplate, this.RecuPaiementTemplate, this.TicketCaisseTemplate, this.BonPreparationTemplate);
            (FactureFormat, AvoirFormat, DevisFormat, BonLivraisonFormat) =
                (this.FactureFormat, this.AvoirFormat, this.DevisFormat, this.BonLivraisonFormat);
            (BonCommandeFormat, RecuPaiementFormat, TicketCaisseFormat, BonPreparationFormat) =
                (this.BonCommandeFormat, this.RecuPaiementFormat, this.TicketCaisseFormat, this.BonPreparationFormat);
            (PrimaryColor, SecondaryColor, FontFamilyName, FontSizeOption) =
                (this.PrimaryColor, this.SecondaryColor, this.FontFamilyName, this.FontSizeOption);
            (LogoPosition, LogoSize, Margins, TableStyle) =
                (this.LogoPosition, this.LogoSize, this.Margins, this.TableStyle);
            (EconomicPrinting, ApplyThemeToReports, ShowReference, ShowUnit) =
                (this.EconomicPrinting, this.ApplyThemeToReports, this.ShowReference, this.ShowUnit);
            (ShowUnitPrice, ShowDiscount, ShowVatRate, ShowSellerName) =
                (this.ShowUnitPrice, this.ShowDiscount, this.ShowVatRate, this.ShowSellerName);
            (ShowCustomerNcc, ShowPaymentConditions, ShowAmountInWords) =
                (this.ShowCustomerNcc, this.ShowPaymentConditions, this.ShowAmountInWords);
            (BankDetailsText, MobilePaymentText, ShowPaymentDetailsOnInvoices, ShowPaymentDetailsOnQuotes) =
                (this.BankDetailsText, this.MobilePaymentText, this.ShowPaymentDetailsOnInvoices, this.ShowPaymentDetailsOnQuotes);
            (LegalMentions, TicketThankYouMessage, QuoteMention, InvoiceGeneralMention) =
                (this.LegalMentions, this.TicketThankYouMessage, this.QuoteMention, this.InvoiceGeneralMention);
            (DocumentLanguage, LegalMentionsEn, TicketThankYouMessageEn, QuoteMentionEn) =
                (this.DocumentLanguage, this.LegalMentionsEn, this.TicketThankYouMessageEn, this.QuoteMentionEn);
            (ShowDuplicateMention, DuplicateText, PrintDualCopiesOnInvoice) =
                (this.ShowDuplicateMention, this.DuplicateText, this.PrintDualCopiesOnInvoice);
            (ShowWatermarkDraft, ShowWatermarkProforma, ShowWatermarkCancelled, ShowWatermarkPaid) =
                (this.ShowWatermarkDraft, this.ShowWatermarkProforma, this.ShowWatermarkCancelled, this.ShowWatermarkPaid);
            (ShowSignature, SignaturePosition, SignatureSize, SignatureImageFormat) =
                (this.ShowSignature, this.SignaturePosition, this.SignatureSize, this.SignatureImageFormat);
            (SignatureImageBase64, LastModifiedUtc) =
                (this.SignatureImageBase64, this.LastModifiedUtc);
        }
    }

    /// <summary>
    /// Ties a position in a line list and an item identifier to a decimal quantity. Decimal keeps
    /// fractional quantities free of binary rounding. As a positional record it compares by value,
    /// so two entries with the same three fields are equal.
    /// </summary>
    internal sealed record FiscalItemPayload(
        int LineIndex,
        string ItemId,
        decimal Quantity);

    /// <summary>
    /// InvoiceId and Items are optional parameters that default to null, so a sale payload can be
    /// built with only the seven required values. A null Items and an empty list are different
    /// states that readers have to tell apart. Record equality compares the Items list by
    /// reference, so two payloads holding separate but identical lists are not equal.
    /// </summary>
    internal sealed record SaleFiscalPayload(
        string SaleUid,
        string Systeme,
        string Environnement,
        string Numero,
        string Qr,
        string Sceau,
        DateTime CertifieeUtc,
        string? InvoiceId = null,
        List<FiscalItemPayload>? Items = null);

    /// <summary>
    /// Carries the same certification fields as the sale record except the seal, and has no invoice
    /// link or item list. All six values are required by the constructor.
    /// </summary>
    internal sealed record CreditNoteFiscalPayload(
        string CreditNoteUid,
        string Systeme,
        string Environnement,
        string Numero,
        string Qr,
        DateTime CertifieeUtc);

    /// <summary>
    /// Pairs a customer identifier with a category string. Value equality means two payloads match
    /// only when both strings are equal.
    /// </summary>
    internal sealed record CustomerFiscalPayload(
        string CustomerUid,
        string Categorie);

    /// <summary>
    /// Describes one installment by its rank, its date and its amount. Montant is decimal, so sums
    /// of installments stay exact. Nothing here enforces that ranks are unique or ordered.
    /// </summary>
    internal sealed record InstallmentItemPayload(
        int Rang,
        DateTime DateUtc,
        decimal Montant);
}
