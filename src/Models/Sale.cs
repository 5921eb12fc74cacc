/*
 * Stores a sale document: its totals, payment, mentions, fiscal certification fields, and its
 * lines, payments and credit notes. Display properties turn Statut into colors and tones. A chain
 * of credit note sums gives the net figures: TotalAvoirsTTC feeds NetFactureTTC,
 * TotalRemboursementsTTC feeds PayeNet, and ResteAPayerNet subtracts PayeNet from NetFactureTTC.
 * These read CreditNotes and each note's Refunds, so both must be loaded for the figures to be
 * right.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Vente (facture / ticket de caisse). Statut : "Brouillon", "Payée", "Partiellement payée",
/// "Annulée". Les avoirs émis sur la vente réduisent le net facturé (NetFactureTTC).
/// </summary>
public class Sale
{
    public int Id { get; set; }

    /// <summary>Identifiant unique (GUID) de la vente.</summary>
    public string SaleUid { get; set; } = string.Empty;

    /// <summary>Numéro de facture (vide pour un brouillon).</summary>
    public string Numero { get; set; } = string.Empty;

    public DateTime DateVente { get; set; } = DateTime.Now;
    public DateTime? DateEcheance { get; set; }

    // Origine du document : poste et utilisateur.
    public string? OriginDeviceCode { get; set; }
    public string? OriginDeviceId { get; set; }
    public string? OriginDeviceName { get; set; }
    public int? CreatedByUserId { get; set; }
    public string? CreatedByUserName { get; set; }
    /// <summary>
    /// Uses UTC, while DateVente defaults to local time.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public string? NomClient { get; set; }

    public int? VendeurId { get; set; }
    public User? Vendeur { get; set; }

    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }

    // Totaux
    public decimal TotalHT { get; set; }
    public decimal Remise { get; set; }
    public decimal TotalTVA { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// The amount collected on the sale. ResteAPayer and PayeNet both start from it.
    /// </summary>
    public decimal MontantPaye { get; set; }
    public decimal ArrondiCommercial { get; set; }

    public string Statut { get; set; } = "Payée";
    public string? ModePaiement { get; set; }
    public decimal MontantRecu { get; set; }
    public decimal MonnaieRendue { get; set; }

    // Mentions et frais annexes
    public string? ConditionsLivraison { get; set; }
    public string? ReferenceBonCommande { get; set; }
    public string? ReferenceBonLivraison { get; set; }
    public string? MentionExonerationTva { get; set; }
    public decimal TauxEscompte { get; set; }
    public decimal EscompteHT { get; set; }
    public decimal FraisTransportHT { get; set; }
    /// <summary>
    /// Defaults to 18 percent, while TauxTvaEmballages defaults to zero.
    /// </summary>
    public decimal TauxTvaTransport { get; set; } = 18m;
    public decimal FraisTransportTVA { get; set; }
    public decimal FraisTransportTTC { get; set; }
    /// <summary>Vrai : le port refacturé est un débours (compte d'attente), pas un produit.</summary>
    public bool IsPortDebours { get; set; }
    public decimal EmballagesHT { get; set; }
    public bool EmballagesConsignes { get; set; }
    public decimal TauxTvaEmballages { get; set; }
    public decimal EmballagesTVA { get; set; }
    public decimal AutresTaxes { get; set; }
    public decimal AcompteVerse { get; set; }

    public string? DocumentSnapshotJson { get; set; }

    /// <summary>État des avoirs de la vente : null (aucun), "Partiel" ou "Total".</summary>
    public string? EtatAvoir { get; set; }

    // Certification fiscale
    public string? FiscalStatut { get; set; }
    public string? FiscalSysteme { get; set; }
    public string? FiscalEnvironnement { get; set; }
    public string? FiscalNumero { get; set; }
    public string? FiscalQr { get; set; }
    public string? FiscalSceau { get; set; }
    public DateTime? FiscalDate { get; set; }
    public string? FiscalErreur { get; set; }
    public int FiscalTentatives { get; set; }
    public string? FiscalInvoiceId { get; set; }
    public string? FiscalItemsJson { get; set; }

    /// <summary>
    /// Start as empty lists. The credit note sums below treat a null CreditNotes list as zero.
    /// </summary>
    public List<SaleLine> Lines { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
    public List<CreditNote> CreditNotes { get; set; } = new();

    // ---------- Affichage (non mappé) ----------

    [NotMapped]
    public string NumeroDisplay => string.IsNullOrEmpty(Numero) ? $"#{Id}" : Numero;

    /// <summary>
    /// Same text as NumeroDisplay: a draft with an empty Numero shows "#" plus its Id, for example
    /// "#42".
    /// </summary>
    [NotMapped]
    public string FactureReference => NumeroDisplay;

    [NotMapped]
    public string FormattedDate => DateVente.ToString("dd/MM/yyyy HH:mm");
    [NotMapped]
    public string FormattedDateOnly => DateVente.ToString("dd/MM/yyyy");
    [NotMapped]
    public string FormattedTimeOnly => DateVente.ToString("HH:mm");

    /// <summary>
    /// Uses the linked customer's name first, then NomClient if it is not blank, and otherwise the
    /// cash-customer label.
    /// </summary>
    [NotMapped]
    public string ClientAffiche => Customer != null ? Customer.Nom : (!string.IsNullOrWhiteSpace(NomClient) ? NomClient! : "Client comptant");

    [NotMapped]
    public string VendeurAffiche => Vendeur?.Nom ?? CreatedByUserName ?? "—";

    [NotMapped] public string FormattedTotal => AppConfig.FormatAmount(Total);
    [NotMapped] public string FormattedTotalNumber => AppConfig.FormatNumber(Total);
    [NotMapped] public string FormattedTotalHT => AppConfig.FormatAmount(TotalHT);
    [NotMapped] public string FormattedTotalTVA => AppConfig.FormatAmount(TotalTVA);

    /// <summary>
    /// Never goes below zero: Total 100 with MontantPaye 120 gives 0, not -20. Credit notes are
    /// ignored here; ResteAPayerNet accounts for them.
    /// </summary>
    [NotMapped]
    public decimal ResteAPayer => Math.Max(0, Total - MontantPaye);
    [NotMapped]
    public string FormattedResteAPayer => AppConfig.FormatAmount(ResteAPayer);

    /// <summary>
    /// Adds the decimal quantities as they are, including fractions. A null Lines list gives 0.
    /// </summary>
    [NotMapped]
    public decimal NombreArticles => Lines?.Sum(l => l.Quantite) ?? 0;

    [NotMapped]
    public string StatutVente => Statut;

    /// <summary>
    /// An unknown status falls back to the default branch in both color switches.
    /// </summary>
    [NotMapped]
    public string StatutBadgeBg => Statut switch
    {
        "Payée" => "#DCFCE7",
        "Partiellement payée" => "#FEF3C7",
        "Brouillon" => "#F1F5F9",
        "Annulée" => "#FEE2E2",
        _ => "#E2E8F0"
    };

    [NotMapped]
    public string StatutBadgeFg => Statut switch
    {
        "Payée" => "#15803D",
        "Partiellement payée" => "#D97706",
        "Brouillon" => "#475569",
        "Annulée" => "#DC2626",
        _ => "#475569"
    };

    /// <summary>
    /// Brouillon has no case of its own, so it gets "neutral" through the default.
    /// </summary>
    [NotMapped]
    public string StatutTone => Statut switch
    {
        "Payée" => "success",
        "Partiellement payée" => "warning",
        "Annulée" => "danger",
        _ => "neutral"
    };

    // ---------- Avoirs ----------

    /// <summary>Total TTC des avoirs émis sur cette vente.</summary>
    [NotMapped]
    public decimal TotalAvoirsTTC => CreditNotes?.Sum(c => c.TotalTTC) ?? 0;

    /// <summary>Total remboursé au client au titre des avoirs.</summary>
    [NotMapped]
    public decimal TotalRemboursementsTTC => CreditNotes?.SelectMany(c => c.Refunds).Sum(r => r.Montant) ?? 0;

    /// <summary>
    /// True as soon as one credit note is loaded, whatever its amount.
    /// </summary>
    [NotMapped]
    public bool HasAvoir => CreditNotes != null && CreditNotes.Count > 0;

    /// <summary>Montant à payer de la facture, avant avoirs.</summary>
    [NotMapped]
    public decimal NetAPayer => Total;

    /// <summary>Net facturé après déduction des avoirs.</summary>
    [NotMapped]
    public decimal NetFactureTTC => Math.Max(0, NetAPayer - TotalAvoirsTTC);

    /// <summary>
    /// Payé net : encaissé, moins les remboursements et la part d'avoir restée disponible au client
    /// (ni imputée sur le reste dû, ni remboursée).
    /// </summary>
    [NotMapped]
    public decimal PayeNet => Math.Max(0, MontantPaye - TotalRemboursementsTTC
        - (CreditNotes?.Sum(c => Math.Max(0, c.TotalTTC - c.MontantImputeReste - c.Refunds.Sum(r => r.Montant))) ?? 0));

    /// <summary>
    /// Example: Total 100, MontantPaye 100, and one credit note of 30 with 10 refunded and 5 set
    /// against the balance. NetFactureTTC is 70. PayeNet is 100 - 10 - (30 - 5 - 10) = 75. The
    /// result is max(0, 70 - 75) = 0.
    /// </summary>
    [NotMapped]
    public decimal ResteAPayerNet => Math.Max(0, NetFactureTTC - PayeNet);
    [NotMapped]
    public string FormattedResteAPayerNet => AppConfig.FormatAmount(ResteAPayerNet);

    [NotMapped]
    public bool ShowAvoirBadge => HasAvoir;

    /// <summary>
    /// Total or partial is decided by comparing the credit note sum with Total. For example, Total
    /// 100 with notes of 60 and 40 gives "Avoir total".
    /// </summary>
    [NotMapped]
    public string AvoirBadgeText => !HasAvoir ? string.Empty
        : (TotalAvoirsTTC >= Total ? "Avoir total" : "Avoir partiel");

    /// <summary>
    /// Uses the same threshold as AvoirBadgeText. Credit notes at or above Total select the first
    /// color and the danger tone; otherwise the second color and warning.
    /// </summary>
    [NotMapped]
    public string AvoirBadgeBg => TotalAvoirsTTC >= Total ? "#FEE2E2" : "#FEF3C7";
    [NotMapped]
    public string AvoirBadgeFg => TotalAvoirsTTC >= Total ? "#B91C1C" : "#B45309";
    [NotMapped]
    public string AvoirTone => TotalAvoirsTTC >= Total ? "danger" : "warning";
}
