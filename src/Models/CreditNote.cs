using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Motifs d'avoir prédéfinis.
/// </summary>
public static class CreditNoteMotifs
{
    /// <summary>
    /// These strings are stored as given in CreditNote.Motif, so changing a value no longer matches
    /// records saved with the old text.
    /// </summary>
    public const string ProduitDefectueux = "Produit défectueux";
    public const string ErreurCommande = "Erreur de commande";
    public const string ClientInsatisfait = "Client insatisfait";
    public const string ErreurFacturation = "Erreur de facturation";
    public const string AnnulationVente = "Annulation de vente";
    public const string Autre = "Autre";

    /// <summary>
    /// This array holds the motifs in list order; a new constant must also be added here to appear
    /// in the list.
    /// </summary>
    public static readonly string[] All =
    [
        ProduitDefectueux, ErreurCommande, ClientInsatisfait,
        ErreurFacturation, AnnulationVente, Autre
    ];
}

/// <summary>
/// Note de crédit / avoir. Document commercial distinct (numérotation AV-YYYY-NNNN)
/// qui matérialise une écriture inverse d'une vente.
/// </summary>
public class CreditNote
{
    public int Id { get; set; }

    /// <summary>
    /// Identifiant unique (GUID) de l'avoir.
    /// </summary>
    public string CreditNoteUid { get; set; } = Guid.NewGuid().ToString("D");

    /// <summary>Numéro formaté AV-YYYY-NNNN.</summary>
    public string Numero { get; set; } = string.Empty;

    /// <summary>Horodatage UTC de création.</summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Terminal ayant émis l'opération.</summary>
    public string? OriginDeviceCode { get; set; }
    /// <summary>
    /// These fields are plain copies of the device and user details at the time the note was
    /// issued, with no navigation to the device or user.
    /// </summary>
    public string? OriginDeviceId { get; set; }
    public string? OriginDeviceName { get; set; }
    public string? CreatedByUserName { get; set; }

    public DateTime Date { get; set; } = DateTime.Today;

    /// <summary>
    /// The original sale is required (non-nullable key). FactureOrigineDisplay falls back to this
    /// id when Sale is not loaded.
    /// </summary>
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }

    /// <summary>null = client comptant (vente sans client nommé).</summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }

    /// <summary>Motif libre parmi <see cref="CreditNoteMotifs"/>.</summary>
    public string Motif { get; set; } = CreditNoteMotifs.ProduitDefectueux;
    public string? Commentaire { get; set; }

    /// <summary>
    /// Totaux de l'avoir (HT, TVA, TTC).
    /// </summary>
    public decimal TotalHT { get; set; }
    /// <summary>
    /// The totals are stored as given; nothing in this class recomputes them from Lines.
    /// </summary>
    public decimal TotalTVA { get; set; }
    public decimal TotalTTC { get; set; }

    // ---------------- Escompte et frais annexes HT + TVA ----------------
    /// <summary>Montant HT de l'escompte (remise commerciale) effectivement repris par l'avoir.</summary>
    public decimal EscompteHT { get; set; }
    public decimal FraisTransportHT { get; set; }
    public decimal FraisTransportTVA { get; set; }
    public decimal EmballagesHT { get; set; }
    public decimal EmballagesTVA { get; set; }
    public decimal AutresTaxes { get; set; }

    /// <summary>
    /// Montant de l'avoir remboursé au client.
    /// </summary>
    public decimal MontantRembourse { get; set; }
    /// <summary>Montant de l'avoir imputé sur le reste dû de la facture d'origine, sans sortie de cash.</summary>
    public decimal MontantImputeReste { get; set; }

    /// <summary>
    /// Montant de l'avoir déjà utilisé comme crédit client.
    /// </summary>
    public decimal MontantUtilise { get; set; }

    /// <summary>Session de caisse ouverte au moment du remboursement (null si pas de cash).</summary>
    public int? CashSessionId { get; set; }
    public CashSession? CashSession { get; set; }

    public int? UserId { get; set; }
    /// <summary>
    /// The fiscal fields stay null until the note is registered. FiscalTentatives counts attempts
    /// and starts at 0.
    /// </summary>
    public string? FiscalStatut { get; set; }
    public string? FiscalSysteme { get; set; }
    public string? FiscalEnvironnement { get; set; }
    public string? FiscalNumero { get; set; }
    public string? FiscalQr { get; set; }
    public DateTime? FiscalDate { get; set; }
    public string? FiscalErreur { get; set; }
    public int FiscalTentatives { get; set; }
    public User? User { get; set; }
    public string? AutorisePar { get; set; }
    public string? DocumentSnapshotJson { get; set; }
    public ICollection<CreditNoteLine> Lines { get; set; } = new List<CreditNoteLine>();

    public ICollection<Refund> Refunds { get; set; } = new List<Refund>();

    // ---------- Compatibilité UI ----------

    [NotMapped]
    public Refund? Refund => Refunds?.FirstOrDefault();

    /// <summary>
    /// When Numero is empty, a number is built from the year of Date and the Id, e.g. Date in 2025
    /// with Id 7 gives "AV-2025-0007". An unsaved note with Id 0 shows "AV-2025-0000".
    /// </summary>
    [NotMapped]
    public string NumeroDisplay => string.IsNullOrEmpty(Numero)
        ? $"AV-{Date.Year}-{Id:D4}"
        : Numero;

    [NotMapped]
    public string FormattedDate => Date.ToString("dd/MM/yyyy");

    /// <summary>
    /// The name comes first from the credit note's own customer, then from the sale's display, and
    /// finally the cash-client label.
    /// </summary>
    [NotMapped]
    public string ClientAffiche => Customer?.Nom ?? Sale?.ClientAffiche ?? "Client comptant";

    [NotMapped]
    public string ClientDisplay => ClientAffiche; // Alias for compatibility

    /// <summary>
    /// This fallback uses SaleId, e.g. 42 gives "FAC-0042", whenever Sale has not been loaded.
    /// </summary>
    [NotMapped]
    public string FactureOrigineDisplay => Sale?.NumeroDisplay ?? $"FAC-{SaleId:D4}";

    /// <summary>Alias d'affichage.</summary>
    [NotMapped]
    public string FactureOrigineAffichee => FactureOrigineDisplay;

    [NotMapped]
    public string FormattedTotalTTC => AppConfig.FormatAmount(TotalTTC);

    /// <summary>Montant négatif formaté pour la liste historique.</summary>
    [NotMapped]
    public string FormattedTotalTtcNumber => "-" + AppConfig.FormatNumber(TotalTTC);

    [NotMapped]
    public string FormattedTotalHT => AppConfig.FormatAmount(TotalHT);

    [NotMapped]
    public string FormattedTotalTVA => AppConfig.FormatAmount(TotalTVA);

    [NotMapped]
    public string FormattedMontantImputeReste => AppConfig.FormatAmount(MontantImputeReste);

    [NotMapped]
    public string FormattedMontantRembourse => AppConfig.FormatAmount(MontantRembourse);

    /// <summary>Vrai si cet avoir a donné lieu à un remboursement au client.</summary>
    [NotMapped]
    public bool HasRefund => MontantRembourse > 0;

    /// <summary>Montant du remboursement, ou « Aucun » si aucun remboursement n'a eu lieu.</summary>
    [NotMapped]
    public string RemboursementDisplay =>
        MontantRembourse > 0
            ? AppConfig.FormatAmount(MontantRembourse)
            : "Aucun (0 FCFA)";

    /// <summary>Alias d'affichage.</summary>
    [NotMapped]
    public string RemboursementAffiche => RemboursementDisplay;

    /// <summary>Solde restant disponible de l'avoir (jamais négatif).</summary>
    [NotMapped]
    public decimal SoldeDisponible => Math.Max(0, TotalTTC - MontantImputeReste - MontantRembourse - MontantUtilise);

    /// <summary>
    /// The check uses the clamped balance, so over-applied amounts read as no balance rather than a
    /// negative one. For example, TotalTTC 10000 with imputed 3000, refunded 2000 and used 5000
    /// leaves 0, so this is false.
    /// </summary>
    [NotMapped]
    public bool HasAvailableBalance => SoldeDisponible > 0;

    [NotMapped]
    public string FormattedSoldeDisponible => AppConfig.FormatAmount(SoldeDisponible);

    /// <summary>Libellé lisible pour afficher l'avoir comme bon d'achat réutilisable.</summary>
    [NotMapped]
    public string VoucherSummary => $"{NumeroDisplay} • {ClientAffiche} — Dispo : {FormattedSoldeDisponible}";
}
