/*
 * Declares the shapes of two kinds of data for cloud module sync, as private records nested in
 * CloudModuleSyncPayload, so only code inside that class can build or read them.
 * DocumentSettingPayload holds a flat copy of document layout settings: a template and a format
 * string for each document kind, colours, fonts, visibility flags, payment and legal texts with
 * optional English variants, watermark and signature options, and a nullable LastModifiedUtc.
 * Being positional records, both get a constructor whose parameters match the properties,
 * init-only properties and value-based equality.
 */
using Mon_Gestionnaire_Pro.Data;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private sealed partial record DocumentSettingPayload(
        string FactureTemplate,
        string AvoirTemplate,
        string DevisTemplate,
        string BonLivraisonTemplate,
        string BonCommandeTemplate,
        string RecuPaiementTemplate,
        string TicketCaisseTemplate,
        string BonPreparationTemplate,
        string FactureFormat,
        string AvoirFormat,
        string DevisFormat,
        string BonLivraisonFormat,
        string BonCommandeFormat,
        string RecuPaiementFormat,
        string TicketCaisseFormat,
        string BonPreparationFormat,
        string PrimaryColor,
        string SecondaryColor,
        string FontFamilyName,
        string FontSizeOption,
        string LogoPosition,
        string LogoSize,
        string Margins,
        string TableStyle,
        bool EconomicPrinting,
        bool ApplyThemeToReports,
        bool ShowReference,
        bool ShowUnit,
        bool ShowUnitPrice,
        bool ShowDiscount,
        bool ShowVatRate,
        bool ShowSellerName,
        bool ShowCustomerNcc,
        bool ShowPaymentConditions,
        bool ShowAmountInWords,
        string? BankDetailsText,
        string? MobilePaymentText,
        bool ShowPaymentDetailsOnInvoices,
        bool ShowPaymentDetailsOnQuotes,
        string LegalMentions,
        string TicketThankYouMessage,
        string QuoteMention,
        string InvoiceGeneralMention,
        string DocumentLanguage,
        string? LegalMentionsEn,
        string? TicketThankYouMessageEn,
        string? QuoteMentionEn,
        bool ShowDuplicateMention,
        string DuplicateText,
        bool PrintDualCopiesOnInvoice,
        bool ShowWatermarkDraft,
        bool ShowWatermarkProforma,
        bool ShowWatermarkCancelled,
        bool ShowWatermarkPaid,
        bool ShowSignature,
        string SignaturePosition,
        string SignatureSize,
        string SignatureImageFormat,
        string? SignatureImageBase64,
        DateTime? LastModifiedUtc);

    /// <summary>
    /// Records one closed accounting period: the cut-off date, who closed it and when, the identity
    /// of the device that made the closure, the reason, the sales and entry counts, and an
    /// integrity hash. None of its members is nullable, so every value must be supplied when one is
    /// built.
    /// </summary>
    private sealed record PeriodClosurePayload(
        DateTime ClosedUntilDateUtc,
        string ClosedByUserName,
        string OriginDeviceCode,
        string OriginDeviceId,
        string OriginDeviceName,
        DateTime ClosedAtUtc,
        string Motif,
        int SalesCount,
        int EntriesCount,
        string IntegrityHash);
}
