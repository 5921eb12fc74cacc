using System;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    private sealed partial record DocumentSettingPayload
    {
        /// <summary>
        /// Each flag defaults to false when a synced payload omits it, so a member missing from the
        /// incoming data turns that display option off rather than keeping the local value.
        /// </summary>
        public bool ShowUnitPrice { get; init; } = ShowUnitPrice;
        public bool ShowDiscount { get; init; } = ShowDiscount;
        public bool ShowVatRate { get; init; } = ShowVatRate;
        public bool ShowSellerName { get; init; } = ShowSellerName;
        public bool ShowCustomerNcc { get; init; } = ShowCustomerNcc;
        public bool ShowPaymentConditions { get; init; } = ShowPaymentConditions;
        public bool ShowAmountInWords { get; init; } = ShowAmountInWords;
        /// <summary>
        /// Text members start as an empty string instead of null, so an absent value arrives as
        /// empty text.
        /// </summary>
        public string BankDetailsText { get; init; } = BankDetailsText ?? string.Empty;
        public string MobilePaymentText { get; init; } = MobilePaymentText ?? string.Empty;
        public bool ShowPaymentDetailsOnInvoices { get; init; } = ShowPaymentDetailsOnInvoices;
        public bool ShowPaymentDetailsOnQuotes { get; init; } = ShowPaymentDetailsOnQuotes;
        public string LegalMentions { get; init; } = LegalMentions ?? string.Empty;
        public string TicketThankYouMessage { get; init; } = TicketThankYouMessage ?? string.Empty;
        public string QuoteMention { get; init; } = QuoteMention ?? string.Empty;
        public string InvoiceGeneralMention { get; init; } = InvoiceGeneralMention ?? string.Empty;
        public string DocumentLanguage { get; init; } = DocumentLanguage ?? string.Empty;
        public string LegalMentionsEn { get; init; } = LegalMentionsEn ?? string.Empty;
        public string TicketThankYouMessageEn { get; init; } = TicketThankYouMessageEn ?? string.Empty;
        public string QuoteMentionEn { get; init; } = QuoteMentionEn ?? string.Empty;
        /// <summary>
        /// Every member is init-only, so a received payload is never changed after it is built; a
        /// changed setting needs a new instance made with a with expression.
        /// </summary>
        public bool ShowDuplicateMention { get; init; } = ShowDuplicateMention;
        public string DuplicateText { get; init; } = DuplicateText ?? string.Empty;
        public bool PrintDualCopiesOnInvoice { get; init; } = PrintDualCopiesOnInvoice;
        public bool ShowWatermarkDraft { get; init; } = ShowWatermarkDraft;
        public bool ShowWatermarkProforma { get; init; } = ShowWatermarkProforma;
        public bool ShowWatermarkCancelled { get; init; } = ShowWatermarkCancelled;
        public bool ShowWatermarkPaid { get; init; } = ShowWatermarkPaid;
        public bool ShowSignature { get; init; } = ShowSignature;
        public string SignaturePosition { get; init; } = SignaturePosition ?? string.Empty;
        public string SignatureSize { get; init; } = SignatureSize ?? string.Empty;
        public string SignatureImageFormat { get; init; } = SignatureImageFormat ?? string.Empty;
        public string SignatureImageBase64 { get; init; } = SignatureImageBase64 ?? string.Empty;
        /// <summary>
        /// Nullable, so null stands for no recorded modification time, which is distinct from any
        /// real timestamp.
        /// </summary>
        public DateTime? LastModifiedUtc { get; init; } = LastModifiedUtc;
    }
}
