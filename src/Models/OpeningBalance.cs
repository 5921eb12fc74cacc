using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>Sens du solde (débiteur / créditeur) d'une ligne de reprise.</summary>
    public static class OpeningSens
    {
        public const string Debit = "Debit";
        public const string Credit = "Credit";

        /// <summary>
        /// Anything other than "Credit", including null, is shown as Débit.
        /// </summary>
        public static string Label(string sens) => sens == Credit ? "Crédit" : "Débit";
    }

    /// <summary>
    /// Ligne de balance d'ouverture : un solde à la date de bascule pour un compte
    /// du PCG/SYSCOHADA.
    /// </summary>
    public class OpeningDraftLine
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public Account? Account { get; set; }

        /// <summary>Débiteur ou Créditeur (voir <see cref="OpeningSens"/>).</summary>
        public string Sens { get; set; } = OpeningSens.Debit;

        /// <summary>Montant absolu du solde (positif).</summary>
        public decimal Montant { get; set; }

        /// <summary>immos | stocks | clientsDivers | banque | caisse | fournisseurs | capital | autre</summary>
        public string Type { get; set; } = "Autre";

        public string Libelle { get; set; } = string.Empty;

        #region Métadonnées UI (non mappées)

        /// <summary>Débit saisi (renseigné uniquement quand Sens = Debit).</summary>
        [NotMapped] public decimal Debit => Sens == OpeningSens.Debit ? Montant : 0;

        /// <summary>Crédit saisi (renseigné uniquement quand Sens = Credit).</summary>
        [NotMapped] public decimal Credit => Sens == OpeningSens.Credit ? Montant : 0;

        #endregion
    }

    /// <summary>
    /// Reconstitution des soldes clients/fournisseurs à la date T0 de bascule :
    /// une facture ouverte par ligne (référencée au tiers).
    /// </summary>
    public class OpeningBalanceItem
    {
        public int Id { get; set; }

        /// <summary>"Client" ou "Fournisseur".</summary>
        public string Type { get; set; } = "Client";

        /// <summary>
        /// Points to a customer or a supplier depending on Type; no navigation property ties it to
        /// either table.
        /// </summary>
        public int TiersId { get; set; }

        /// <summary>Date de la pièce (facture) d'origine.</summary>
        public DateTime DatePiece { get; set; }

        /// <summary>Date d'échéance de la créance/dette.</summary>
        public DateTime? DateEcheance { get; set; }

        /// <summary>Numéro de facture d'origine (saisi manuellement).</summary>
        public string Reference { get; set; } = string.Empty;

        public decimal MontantTTC { get; set; }

        /// <summary>Brouillon | Valide</summary>
        public string Statut { get; set; } = "Brouillon";

        #region Métadonnées UI (non mappées)

        /// <summary>Raison sociale du tiers, renseignée par le service lors du chargement.</summary>
        [NotMapped] public string TiersNom { get; set; } = string.Empty;

        [NotMapped] public string FormattedDatePiece => AppConfig.FormatDate(DatePiece);
        [NotMapped] public string FormattedEcheance => DateEcheance.HasValue ? AppConfig.FormatDate(DateEcheance.Value) : "—";
        [NotMapped] public string FormattedMontant => AppConfig.FormatAmount(MontantTTC);
        /// <summary>
        /// A blank reference is shown as an opening balance.
        /// </summary>
        [NotMapped] public string ReferenceDisplay => string.IsNullOrWhiteSpace(Reference) ? "Solde d'ouverture" : Reference;

        #endregion
    }
}
