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
        public bool ShowUnitPrice { get; init; }
        public bool ShowDiscount { get; init; }
        public bool ShowVatRate { get; init; }
        public bool ShowSellerName { get; init; }
        public bool ShowCustomerNcc { get; init; }
        public bool ShowPaymentConditions { get; init; }
        public bool ShowAmountInWords { get; init; }
        /// <summary>
        /// Text members start as an empty string instead of null, so an absent value arrives as
        /// empty text.
        /// </summary>
        public string BankDetailsText { get; init; } = string.Empty;
        public string MobilePaymentText { get; init; } = string.Empty;
        public bool ShowPaymentDetailsOnInvoices { get; init; }
        public bool ShowPaymentDetailsOnQuotes { get; init; }
        public string LegalMentions { get; init; } = string.Empty;
        public string TicketThankYouMessage { get; init; } = string.Empty;
        public string QuoteMention { get; init; } = string.Empty;
        public string InvoiceGeneralMention { get; init; } = string.Empty;
        public string DocumentLanguage { get; init; } = string.Empty;
        public string LegalMentionsEn { get; init; } = string.Empty;
        public string TicketThankYouMessageEn { get; init; } = string.Empty;
        public string QuoteMentionEn { get; init; } = string.Empty;
        /// <summary>
        /// Every member is init-only, so a received payload is never changed after it is built; a
        /// changed setting needs a new instance made with a with expression.
        /// </summary>
        public bool ShowDuplicateMention { get; init; }
        public string DuplicateText { get; init; } = string.Empty;
        public bool PrintDualCopiesOnInvoice { get; init; }
        public bool ShowWatermarkDraft { get; init; }
        public bool ShowWatermarkProforma { get; init; }
        public bool ShowWatermarkCancelled { get; init; }
        public bool ShowWatermarkPaid { get; init; }
        public bool ShowSignature { get; init; }
        public string SignaturePosition { get; init; } = string.Empty;
        public string SignatureSize { get; init; } = string.Empty;
        public string SignatureImageFormat { get; init; } = string.Empty;
        public string SignatureImageBase64 { get; init; } = string.Empty;
        /// <summary>
        /// Nullable, so null stands for no recorded modification time, which is distinct from any
        /// real timestamp.
        /// </summary>
        public DateTime? LastModifiedUtc { get; init; }
    }
}
