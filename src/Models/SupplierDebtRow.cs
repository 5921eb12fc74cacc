using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>Statuts des dettes fournisseurs : À échoir · Échue ·
    /// Partiellement payée · Payée.</summary>
    public static class DebtStatus
    {
        public const string AEchoir = "À échoir";
        public const string Echue = "Échue";
        public const string PartiellementPayee = "Partiellement payée";
        public const string Payee = "Payée";

        public static readonly string[] All = { AEchoir, Echue, PartiellementPayee, Payee };

        /// <summary>
        /// Any status other than the three listed, including null, is shown as "À échoir".
        /// </summary>
        public static string BadgeBg(string? statut) => statut switch
        {
            Echue => "#FEE2E2",
            PartiellementPayee => "#FEF3C7",
            Payee => "#DCFCE7",
            _ => "#E0EDFE"     // À échoir
        };

        public static string BadgeFg(string? statut) => statut switch
        {
            Echue => "#DC2626",
            PartiellementPayee => "#D97706",
            Payee => "#15803D",
            _ => "#0066FF"
        };
    }

    /// <summary>Modes de règlement fournisseur (saisie du versement) — la
    /// valeur persistée est le libellé, sauf « Crédit fournisseur ».</summary>
    public static class SupplierPaymentMode
    {
        public const string Especes = "Espèces";
        public const string MobileMoney = "Mobile Money";
        public const string Virement = "Virement";
        public const string Cheque = "Chèque";
        /// <summary>
        /// Persisted as a code without space or accent; Display maps it to the readable label.
        /// </summary>
        public const string CreditFournisseur = "CreditFournisseur";

        /// <summary>
        /// Excludes CreditFournisseur, so supplier credit is never offered as a payment entry
        /// choice.
        /// </summary>
        public static readonly string[] All = { Especes, MobileMoney, Virement, Cheque };
        public static readonly string[] Operateurs = { "Orange Money", "MTN MoMo", "Moov Money", "Wave" };

        public static string Display(string mode) => mode == CreditFournisseur
            ? "Crédit fournisseur" : mode;

        /// <summary>Type de compte de trésorerie du mode ; null pour les
        /// autres modes.</summary>
        public static string? TreasuryAccountType(string mode) => mode switch
        {
            MobileMoney => "MobileMoney",
            Virement or Cheque => "Banque",
            _ => null
        };

        /// <summary>Code du journal de trésorerie alimenté par le versement
        /// (CAI / MM / BQ).</summary>
        public static string JournalCode(string mode) => mode switch
        {
            Especes => "CAI",
            MobileMoney => "MM",
            _ => "BQ"
        };
    }

    /// <summary>
    /// Ligne du suivi des dettes fournisseurs : Date / Échéance / Fournisseur /
    /// Nature / Pièce / Montant TTC / Déjà réglé / Avoirs imputés / Reste.
    /// </summary>
    public class SupplierDebtRow
    {
        /// <summary>
        /// SourceId alone is not unique across source types; use Key to identify a row.
        /// </summary>
        public int SourceId { get; set; }
        public int? SupplierId { get; set; }

        /// <summary>Type de la source ("Reception" par défaut).</summary>
        public string SourceType { get; set; } = "Reception";

        /// <summary>SourceType:SourceId.</summary>
        [NotMapped] public string Key => $"{SourceType}:{SourceId}";

        public string SupplierName { get; set; } = string.Empty;

        /// <summary>N° pièce (numéro du fournisseur) ou référence interne de la livraison.</summary>
        public string Piece { get; set; } = string.Empty;

        [NotMapped] public string NatureDisplay
            => SourceType is "Expense" or "MiscOperation" ? "Dépense"
             : SourceType == "OpeningBalance" ? "Solde d'ouverture"
             : SourceType == "ReceptionFee" ? "Frais d'approche"
             : "Réception";

        [NotMapped] public string FormattedDate => AppConfig.FormatDate(Date);
        [NotMapped] public string FormattedEcheance => AppConfig.FormatDate(DateEcheance);

        [NotMapped] public string FormattedMontantTTC => AppConfig.FormatAmount(MontantTTC);
        [NotMapped] public string FormattedDejaRegle => AppConfig.FormatAmount(DejaRegle);
        [NotMapped] public string FormattedAvoirsImputes
            => AvoirsImputes > 0L ? AppConfig.FormatAmount(AvoirsImputes) : "—";
        [NotMapped] public string FormattedReste => AppConfig.FormatAmount(Reste);

        public string Statut { get; set; } = DebtStatus.AEchoir;

        [NotMapped] public string StatutBadgeBg => DebtStatus.BadgeBg(Statut);
        [NotMapped] public string StatutBadgeFg => DebtStatus.BadgeFg(Statut);

        public DateTime Date { get; set; }
        public DateTime DateEcheance { get; set; }
        /// <summary>
        /// Amounts are whole long values, not decimal, so they carry no fractional part.
        /// </summary>
        public long MontantTTC { get; set; }
        public long DejaRegle { get; set; }
        public long AvoirsImputes { get; set; }
        public long Reste { get; set; }
        /// <summary>
        /// Paying is possible only while some balance remains; zero or an overpaid negative Reste
        /// disables it.
        /// </summary>
        [NotMapped] public bool CanPay => Reste > 0;
    }
}
