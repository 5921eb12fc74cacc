/*
 * Builds the rows of one sales grid from three kinds of source: invoices (Sale), commercial
 * documents (SalesDocument) and customer credit notes. Each static factory copies ready-formatted
 * text, badge colours and tone keys from its source into init-only properties, then keeps a
 * reference to that source. A factory sets exactly one of the three source properties, and the
 * IsSale/IsCommercialDocument/IsCreditNote flags read that back. Action flags forward to the
 * commercial document only, so on invoice and credit-note rows they are false. SortDate and SortId
 * keep raw values beside the display strings so mixed rows can be ordered.
 */
using System;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Élément unifié affiché dans la grille Ventes : factures, devis/BL, et avoirs.
    /// </summary>
    public sealed class SalesUnifiedItem
    {
        // ── Identité ──────────────────────────────────────────────────────────────
        public string Numero { get; init; } = string.Empty;
        /// <summary>
        /// Raw DateTime from DateVente, DateEmission or the credit note's Date, kept apart from the
        /// display strings so ordering does not depend on the formatted text.
        /// </summary>
        public DateTime SortDate { get; init; }
        /// <summary>
        /// Copied from the source's own Id by each factory; nothing here combines it with the row's
        /// kind.
        /// </summary>
        public int SortId { get; init; }

        // ── Type de document ──────────────────────────────────────────────────────
        public string TypeLabel { get; init; } = string.Empty;
        /// <summary>
        /// These defaults equal the invoice colours that FromSale also sets explicitly;
        /// FromCreditNote replaces them with red and "danger", and FromCommercialDocument takes
        /// them from the document.
        /// </summary>
        public string TypeBadgeBg { get; init; } = "#EFF6FF";
        public string TypeBadgeFg { get; init; } = "#1D4ED8";
        public string TypeTone { get; init; } = "accent";

        // ── Date ──────────────────────────────────────────────────────────────────
        public string DateDisplay { get; init; } = string.Empty;
        /// <summary>
        /// The split date and time feed separate cells; credit notes fill only the date part, in
        /// dd/MM/yyyy form.
        /// </summary>
        public string DateOnlyDisplay { get; init; } = string.Empty;
        public string TimeOnlyDisplay { get; init; } = string.Empty;
        /// <summary>
        /// False for every credit-note row, because FromCreditNote sets TimeOnlyDisplay to an empty
        /// string.
        /// </summary>
        public bool HasTimeDisplay => !string.IsNullOrWhiteSpace(TimeOnlyDisplay);

        // ── Client / Tiers ────────────────────────────────────────────────────────
        public string Client { get; init; } = string.Empty;

        // ── Vendeur / Commercial ──────────────────────────────────────────────────
        public string Vendeur { get; init; } = "—";

        // ── Montant ───────────────────────────────────────────────────────────────
        public string TotalDisplay { get; init; } = string.Empty;
        /// <summary>
        /// Unlike TotalDisplay, it is copied unchanged from the source, so for a credit note
        /// TotalDisplay starts with "-" while this value has no sign added here.
        /// </summary>
        public string TotalNumberDisplay { get; init; } = string.Empty;

        // ── Mode / Référence ──────────────────────────────────────────────────────
        public string ModeOrRef { get; init; } = "—";

        // ── Statut ────────────────────────────────────────────────────────────────
        public string Statut { get; init; } = string.Empty;
        /// <summary>
        /// Green "success" is only a default; all three factories overwrite the status colours and
        /// tone.
        /// </summary>
        public string StatutBadgeBg { get; init; } = "#DCFCE7";
        public string StatutBadgeFg { get; init; } = "#15803D";
        public string StatutTone { get; init; } = "success";

        // ── Badge secondaire optionnel ────────────────────────────────────────────
        public bool ShowSecondaryBadge { get; init; }
        /// <summary>
        /// Off unless a factory turns it on: for invoices it follows the source's ShowAvoirBadge,
        /// for commercial documents HasSourceDocument, for credit notes an origin invoice text that
        /// is neither blank nor "—".
        /// </summary>
        public string SecondaryBadgeText { get; init; } = string.Empty;
        /// <summary>
        /// The purple defaults match what FromCommercialDocument sets; invoices use the source's
        /// avoir colours, and credit notes use a slate "neutral" badge.
        /// </summary>
        public string SecondaryBadgeBg { get; init; } = "#EDE9FE";
        public string SecondaryBadgeFg { get; init; } = "#7C3AED";
        public string SecondaryBadgeTone { get; init; } = "purple";

        // ── Source ────────────────────────────────────────────────────────────────
        /// <summary>Non-null pour les ventes classiques (Facture).</summary>
        public Sale?          Sale               { get; init; }
        /// <summary>Non-null pour les documents commerciaux (Devis/Proforma/BL).</summary>
        public SalesDocument? CommercialDocument { get; init; }
        /// <summary>Non-null pour les avoirs clients.</summary>
        public CreditNote?    CreditNote         { get; init; }

        /// <summary>
        /// Computed from the source references, not stored, so they stay consistent with whichever
        /// reference the factory filled.
        /// </summary>
        public bool IsSale              => Sale               != null;
        public bool IsCommercialDocument => CommercialDocument != null;
        public bool IsCreditNote        => CreditNote         != null;

        // ── Délégués → SalesDocument (faux si aucun document commercial) ──────────
        public bool CanEdit             => CommercialDocument?.CanEdit             ?? false;
        /// <summary>
        /// Every action uses the same pattern: a null CommercialDocument short-circuits to null,
        /// and ?? turns it into false, so invoice and credit-note rows never offer these actions.
        /// </summary>
        public bool CanConvertToInvoice => CommercialDocument?.CanConvertToInvoice ?? false;
        public bool CanConvertToProforma    => CommercialDocument?.CanConvertToProforma    ?? false;
        public bool CanConvertToDeliveryNote => CommercialDocument?.CanConvertToDeliveryNote ?? false;
        public bool CanCancelOrRefuse   => CommercialDocument?.CanCancelOrRefuse   ?? false;
        public bool CanValidateDraft    => CommercialDocument?.CanValidateDraft    ?? false;
        public bool CanDeleteDraft      => CommercialDocument?.CanDeleteDraft      ?? false;
        /// <summary>Vrai si au moins une action tertiaire est disponible (proforma, BL, refuser, supprimer brouillon).</summary>
        public bool HasCommercialMoreActions =>
            CanConvertToProforma || CanConvertToDeliveryNote || CanCancelOrRefuse || CanDeleteDraft;

        // ── Fabriques ─────────────────────────────────────────────────────────────

        public static SalesUnifiedItem FromSale(Sale s) => new()
        {
            SortDate           = s.DateVente,
            SortId             = s.Id,
            Numero             = s.NumeroDisplay,
            TypeLabel          = "Facture",
            TypeBadgeBg        = "#EFF6FF",
            TypeBadgeFg        = "#1D4ED8",
            TypeTone           = "accent",
            DateDisplay        = s.FormattedDate,
            DateOnlyDisplay    = s.FormattedDateOnly,
            TimeOnlyDisplay    = s.FormattedTimeOnly,
            Client             = s.ClientAffiche,
            Vendeur            = s.VendeurAffiche,
            TotalDisplay       = s.FormattedTotal,
            TotalNumberDisplay = s.FormattedTotalNumber,
            ModeOrRef          = string.IsNullOrWhiteSpace(s.ModePaiement) ? "—" : s.ModePaiement,
            Statut             = s.Statut,
            StatutBadgeBg      = s.StatutBadgeBg,
            StatutBadgeFg      = s.StatutBadgeFg,
            StatutTone         = s.StatutTone,
            ShowSecondaryBadge = s.ShowAvoirBadge,
            SecondaryBadgeText = s.AvoirBadgeText,
            SecondaryBadgeBg   = s.AvoirBadgeBg,
            SecondaryBadgeFg   = s.AvoirBadgeFg,
            SecondaryBadgeTone = s.AvoirTone,
            Sale               = s
        };

        /// <summary>
        /// ModeOrRef is picked in order: a source document wins and shows "← " plus its number, so
        /// a source numbered DV-12 gives "← DV-12". Without a source, a due date gives "Éch. " plus
        /// the formatted due date. Otherwise ConditionsLivraison is used. "—" is used only when
        /// that is null, because ?? does not replace an empty string. The secondary badge reuses
        /// the same "← number" text and is shown only in the source case. DateDisplay is formatted
        /// here as dd/MM/yyyy HH:mm, not taken from a preformatted property on the document.
        /// </summary>
        public static SalesUnifiedItem FromCommercialDocument(SalesDocument d) => new()
        {
            SortDate           = d.DateEmission,
            SortId             = d.Id,
            Numero             = d.Numero,
            TypeLabel          = d.TypeShortLabel,
            TypeBadgeBg        = d.TypeBadgeBg,
            TypeBadgeFg        = d.TypeBadgeFg,
            TypeTone           = d.TypeTone,
            DateDisplay        = d.DateEmission.ToString("dd/MM/yyyy HH:mm"),
            DateOnlyDisplay    = d.FormattedDateEmission,
            TimeOnlyDisplay    = d.FormattedTimeEmission,
            Client             = d.ClientAffiche,
            Vendeur            = d.CommercialAffiche,
            TotalDisplay       = d.FormattedTotalTtc,
            TotalNumberDisplay = d.FormattedTotalTtcNumber,
            ModeOrRef          = d.HasSourceDocument ? "← " + d.SourceDocumentNumero
                                 : d.DateEcheance.HasValue ? $"Éch. {d.FormattedDateEcheance}" : d.ConditionsLivraison ?? "—",
            Statut             = d.Statut,
            StatutBadgeBg      = d.StatutBadgeBg,
            StatutBadgeFg      = d.StatutBadgeFg,
            StatutTone         = d.StatutTone,
            ShowSecondaryBadge = d.HasSourceDocument,
            SecondaryBadgeText = d.HasSourceDocument ? "← " + d.SourceDocumentNumero : string.Empty,
            SecondaryBadgeBg   = "#EDE9FE",
            SecondaryBadgeFg   = "#7C3AED",
            SecondaryBadgeTone = "purple",
            CommercialDocument = d
        };

        /// <summary>
        /// Crée un élément d'affichage pour un avoir client.
        /// Montant affiché en négatif.
        /// </summary>
        public static SalesUnifiedItem FromCreditNote(CreditNote c) => new()
        {
            SortDate           = c.Date,
            SortId             = c.Id,
            Numero             = c.Numero,
            TypeLabel          = "Avoir",
            TypeBadgeBg        = "#FEF2F2",
            TypeBadgeFg        = "#DC2626",
            TypeTone           = "danger",
            DateDisplay        = c.Date.ToString("dd/MM/yyyy"),
            DateOnlyDisplay    = c.Date.ToString("dd/MM/yyyy"),
            TimeOnlyDisplay    = string.Empty,
            Client             = c.ClientAffiche,
            Vendeur            = "—",
            TotalDisplay       = "-" + AppConfig.FormatAmount(c.TotalTTC),
            TotalNumberDisplay = c.FormattedTotalTtcNumber,
            // La facture d'origine est le "document source" de l'avoir
            ModeOrRef          = c.FactureOrigineAffichee,
            Statut             = c.RemboursementAffiche,
            StatutBadgeBg      = "#FEE2E2",
            StatutBadgeFg      = "#B91C1C",
            StatutTone         = "danger",
            ShowSecondaryBadge = !string.IsNullOrWhiteSpace(c.FactureOrigineAffichee)
                                 && c.FactureOrigineAffichee != "—",
            SecondaryBadgeText = "← " + c.FactureOrigineAffichee,
            SecondaryBadgeBg   = "#F1F5F9",
            SecondaryBadgeFg   = "#475569",
            SecondaryBadgeTone = "neutral",
            CreditNote         = c
        };
    }
}
