/*
 * Holds one sales document (invoice, quote, proforma, delivery note or credit note) and its lines,
 * with stored amounts, snapshots of party names and a link to the document it came from. Statut
 * and TypeDocument are plain strings matched against fixed French labels, and every badge colour,
 * tone and Can* flag switches on those exact labels. A label not listed, or spelled with other
 * case or accents, falls to each switch's default branch. All totals are stored values set
 * elsewhere; nothing here recomputes them from Lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    public class SalesDocument
    {
        public int Id { get; set; }
        /// <summary>
        /// Each new instance gets a fresh hyphenated GUID string at construction; a value loaded
        /// from storage replaces it.
        /// </summary>
        public string DocumentUid { get; set; } = Guid.NewGuid().ToString("D");
        public string Numero { get; set; } = string.Empty;
        /// <summary>
        /// CreatedAtUtc is UTC while DateCreation and DerniereModification default to local time,
        /// so these fields should not be compared directly.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public string? OriginDeviceCode { get; set; }
        public string? OriginDeviceId { get; set; }
        public string? OriginDeviceName { get; set; }
        public string? CreatedByUserName { get; set; }
        public string TypeDocument { get; set; } = "Facture de vente";
        /// <summary>
        /// DateEmission defaults to today at midnight, so FormattedTimeEmission shows 00:00 unless
        /// a time is set.
        /// </summary>
        public DateTime DateEmission { get; set; } = DateTime.Today;
        public DateTime? DateEcheance { get; set; }

        public int? CustomerId { get; set; }
        public Customer? Customer { get; set; }
        public string? NomClient { get; set; } // Pour les clients de passage ou snapshot rapide

        // Pipeline commercial : référence externe et commercial rattaché au document.
        public string? ReferenceExterne { get; set; }
        public int? CommercialId { get; set; }
        public User? Commercial { get; set; }
        /// <summary>
        /// NomCommercial is only read when the Commercial navigation is null, as the fallback in
        /// CommercialAffiche.
        /// </summary>
        public string? NomCommercial { get; set; }

        /// <summary>
        /// Statut and EstBrouillon are separate fields: the Can* flags test EstBrouillon, not
        /// Statut, and a new instance starts with Statut "Brouillon" but EstBrouillon false, so
        /// both must be set together.
        /// </summary>
        public string Statut { get; set; } = "Brouillon";
        public bool EstBrouillon { get; set; }
        public string ModeReglement { get; set; } = "Virement bancaire";
        public string ConditionsPaiement { get; set; } = "À 15 jours";
        public string ConditionsLivraison { get; set; } = "Retrait en magasin";
        public string? NotesClient { get; set; }
        public string? NotesInternes { get; set; }
        public string? ReferenceBonLivraison { get; set; }

        public decimal MontantBrutHt { get; set; }
        public decimal NetCommercialHt { get; set; }
        public decimal TauxEscompte { get; set; }
        public decimal EscompteHt { get; set; }
        public decimal NetFinancierHt { get; set; }

        public decimal FraisTransportHt { get; set; }
        public decimal FraisTransportTva { get; set; }
        public decimal FraisTransportTtc { get; set; }
        /// <summary>
        /// Transport VAT defaults to 18 percent, like the line rate, while packaging VAT defaults
        /// to zero.
        /// </summary>
        public decimal TauxTvaTransport { get; set; } = 18m;

        public decimal EmballagesHt { get; set; }
        public bool EmballagesConsignes { get; set; }
        public decimal TauxTvaEmballages { get; set; }
        public decimal EmballagesTva { get; set; }
        public decimal AutresTaxes { get; set; }
        public decimal AcompteVerse { get; set; }
        public string? MentionExonerationTva { get; set; }

        public decimal TotalHt { get; set; }
        public decimal TotalRemise { get; set; }
        public decimal TotalTva { get; set; }
        public decimal TotalTtc { get; set; }

        // Liaison documents (Facture du Bon de livraison, BL d'un devis, etc.)
        public int? SourceDocumentId { get; set; }
        /// <summary>
        /// HasSourceDocument tests this number, not SourceDocumentId, so a link with only an id set
        /// is not reported.
        /// </summary>
        public string? SourceDocumentNumero { get; set; }

        // Traçabilité : utilisateur ayant créé ce document.
        public int? CreeParUserId { get; set; }
        public User? CreeParUser { get; set; }

        // Instantané d'identité de l'établissement au moment de la validation.
        // Une facture validée doit rester lisible à l'identique même si les
        // coordonnées de l'établissement changent plus tard.
        public string? DocumentSnapshotJson { get; set; }

        public DateTime DateCreation { get; set; } = DateTime.Now;
        public DateTime DerniereModification { get; set; } = DateTime.Now;
        /// <summary>
        /// Starts as an empty list so code adding lines to a new document never meets null.
        /// </summary>
        public ICollection<SalesDocumentLine> Lines { get; set; } = new List<SalesDocumentLine>();

        [NotMapped]
        public string ClientAffiche => Customer != null ? Customer.Nom : (!string.IsNullOrWhiteSpace(NomClient) ? NomClient : "Client comptant");

        [NotMapped]
        public string CommercialAffiche => Commercial != null ? Commercial.Nom : (NomCommercial ?? "—");

        [NotMapped] public string FormattedTotalTtc => AppConfig.FormatAmount(TotalTtc);
        [NotMapped] public string FormattedTotalTtcNumber => AppConfig.FormatNumber(TotalTtc);
        [NotMapped] public string FormattedTotalHt => AppConfig.FormatAmount(TotalHt);
        [NotMapped] public string FormattedTotalTva => AppConfig.FormatAmount(TotalTva);
        [NotMapped] public string FormattedDateEmission => DateEmission.ToString("dd/MM/yyyy");
        [NotMapped] public string FormattedTimeEmission => DateEmission.ToString("HH:mm");
        [NotMapped] public string FormattedDateEcheance => DateEcheance?.ToString("dd/MM/yyyy") ?? "—";

        /// <summary>
        /// Masculine and feminine forms of each status share a branch because the same status is
        /// written in either form depending on the document type.
        /// </summary>
        [NotMapped]
        public string StatutBadgeBg => Statut switch
        {
            "Validée" or "Accepté" or "Payée" or "Livré" or "Acceptée" or "Validé" => "#DCFCE7",
            "Brouillon" => "#F1F5F9",
            "Envoyée" or "Envoyé" => "#E0EDFE",
            "Partiellement payée" => "#FEF3C7",
            "Expirée" or "Annulée" or "Refusé" or "Expiré" or "En retard" => "#FEE2E2",
            "Converti" or "Convertie" => "#EDE9FE",
            _ => "#E2E8F0"
        };

        /// <summary>
        /// Uses the same status groups as StatutBadgeBg and StatutTone; adding a status means
        /// updating all three switches.
        /// </summary>
        [NotMapped]
        public string StatutBadgeFg => Statut switch
        {
            "Validée" or "Accepté" or "Payée" or "Livré" or "Acceptée" or "Validé" => "#15803D",
            "Brouillon" => "#475569",
            "Envoyée" or "Envoyé" => "#0066FF",
            "Partiellement payée" => "#D97706",
            "Expirée" or "Annulée" or "Refusé" or "Expiré" or "En retard" => "#DC2626",
            "Converti" or "Convertie" => "#7C3AED",
            _ => "#475569"
        };

        [NotMapped]
        public string TypeBadgeBg => TypeDocument switch
        {
            "Facture de vente" => "#EFF6FF",
            "Devis" => "#F0FDF4",
            "Facture proforma" => "#FAF5FF",
            "Bon de livraison" => "#FFF7ED",
            "Avoir" => "#FEF2F2",
            _ => "#F1F5F9"
        };

        [NotMapped]
        public string TypeBadgeFg => TypeDocument switch
        {
            "Facture de vente" => "#1D4ED8",
            "Devis" => "#15803D",
            "Facture proforma" => "#7E22CE",
            "Bon de livraison" => "#C2410C",
            "Avoir" => "#DC2626",
            _ => "#475569"
        };

        /// <summary>
        /// "Brouillon" has no branch here and so maps to "neutral", like any unknown status.
        /// </summary>
        [NotMapped]
        public string StatutTone => Statut switch
        {
            "Validée" or "Accepté" or "Payée" or "Livré" or "Acceptée" or "Validé" => "success",
            "Envoyée" or "Envoyé" => "accent",
            "Partiellement payée" => "warning",
            "Expirée" or "Annulée" or "Refusé" or "Expiré" or "En retard" => "danger",
            "Converti" or "Convertie" => "purple",
            _ => "neutral"
        };

        [NotMapped]
        public string TypeTone => TypeDocument switch
        {
            "Facture de vente" => "accent",
            "Devis" => "success",
            "Facture proforma" => "purple",
            "Bon de livraison" => "warning",
            "Avoir" => "danger",
            _ => "neutral"
        };

        /// <summary>
        /// An unknown type returns TypeDocument itself as its short label.
        /// </summary>
        [NotMapped]
        public string TypeShortLabel => TypeDocument switch
        {
            "Facture de vente" => "Facture",
            "Devis" => "Devis",
            "Facture proforma" => "Proforma",
            "Bon de livraison" => "Bon de livraison",
            "Avoir" => "Avoir",
            _ => TypeDocument
        };

        /// <summary>
        /// Only cancelled, refused and converted statuses close a document; "Expirée", "Expiré" and
        /// "En retard" do not block the actions below.
        /// </summary>
        [NotMapped]
        public bool IsClosedOrConverted => Statut is "Annulée" or "Refusé" or "Converti" or "Convertie";

        /// <summary>
        /// Quotes and proformas qualify in any open status, delivery notes only once "Livré"; a
        /// non-draft delivery note in status "Envoyé" gives false, the same note in "Livré" gives
        /// true.
        /// </summary>
        [NotMapped]
        public bool CanConvertToInvoice => !EstBrouillon && !IsClosedOrConverted && (TypeDocument is "Devis" or "Facture proforma" || (TypeDocument == "Bon de livraison" && Statut == "Livré"));

        [NotMapped]
        public bool CanConvertToProforma => !EstBrouillon && !IsClosedOrConverted && (TypeDocument == "Devis");

        [NotMapped]
        public bool CanConvertToDeliveryNote => !EstBrouillon && !IsClosedOrConverted && (TypeDocument is "Devis" or "Facture proforma");

        [NotMapped]
        public bool CanCancelOrRefuse => !EstBrouillon && !IsClosedOrConverted && (TypeDocument is "Devis" or "Facture proforma");

        /// <summary>
        /// Same conditions as cancel or refuse, minus documents already in an accepted status.
        /// </summary>
        [NotMapped]
        public bool CanAccept => CanCancelOrRefuse && !(Statut == "Accepté" || Statut == "Acceptée");

        [NotMapped]
        public bool CanValidateDraft => EstBrouillon;

        [NotMapped]
        public bool CanDeleteDraft => EstBrouillon;

        /// <summary>
        /// Credit notes are never editable; drafts of other types are; a non-draft quote or
        /// proforma stays editable until closed or converted, while a non-draft sales invoice gives
        /// false.
        /// </summary>
        [NotMapped]
        public bool CanEdit => TypeDocument != "Avoir" && !IsClosedOrConverted && (EstBrouillon || TypeDocument is "Devis" or "Facture proforma");

        [NotMapped]
        public bool HasSourceDocument => !string.IsNullOrWhiteSpace(SourceDocumentNumero);
    }

    /// <summary>
    /// One row of a sales document, tied to it by SalesDocumentId, optionally to a product and
    /// variant, and ordered by OrdreAffichage.
    /// </summary>
    public class SalesDocumentLine
    {
        public int Id { get; set; }
        public int SalesDocumentId { get; set; }
        public SalesDocument? SalesDocument { get; set; }
        public int? ProductId { get; set; }
        public Product? Product { get; set; }
        public int? VariantId { get; set; }
        public ProductVariant? Variant { get; set; }
        public string Description { get; set; } = string.Empty;

        /// <summary>Détails saisissables : caractéristiques, spécifications, etc.
        /// (affichés en petit sous la désignation, reportés dans les copies).</summary>
        public string? Details { get; set; }

        /// <summary>
        /// Defaults to one unit so a freshly added line has a quantity.
        /// </summary>
        [QuantityColumn] public decimal Quantite { get; set; } = 1m;
        public decimal PrixUnitaire { get; set; }
        public decimal RemiseValeur { get; set; }
        public decimal RemisePourcentage { get; set; }
        public decimal TauxTva { get; set; } = 18m;
        /// <summary>
        /// Line totals are stored values like the document totals; they are not derived from
        /// quantity, price, discount and rate here.
        /// </summary>
        public decimal TotalLigneHt { get; set; }
        public decimal TotalLigneTva { get; set; }
        public decimal TotalLigneTtc { get; set; }
        public int OrdreAffichage { get; set; }

        [NotMapped] public string FormattedPrixUnitaire => AppConfig.FormatAmount(PrixUnitaire);
        [NotMapped] public string FormattedTotalLigneTtc => AppConfig.FormatAmount(TotalLigneTtc);
    }
}
