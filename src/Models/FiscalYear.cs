using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Exercice fiscal / période de gestion pour clôture et archivage des données.
    /// </summary>
    public class FiscalYear
    {
        public int Id { get; set; }
        public string Libelle { get; set; } = string.Empty; // Ex: "2023", "Exercice Juillet 2023", etc.
        public DateTime DateDebut { get; set; }
        public DateTime DateFin { get; set; }
        /// <summary>
        /// Only the exact string "Ouvert" counts as open; any other value reads as closed.
        /// </summary>
        public string Statut { get; set; } = "Ouvert"; // "Ouvert" ou "Clôturé"

        public DateTime? DateCloture { get; set; }
        public int? ClotureParUserId { get; set; }

        public decimal? StockFinalCloture { get; set; }
        public decimal? ResultatCloture { get; set; }

        /// <summary>
        /// Justification saisie à la clôture lorsque la valorisation du stock déclarée
        /// (StockFinalCloture) diffère de la valeur comptable du stock.
        /// Null/vide = aucun écart expliqué (ou pas encore de clôture).
        /// </summary>
        public string? MotifAjustementStock { get; set; }

        [NotMapped]
        public bool IsOpen => Statut == "Ouvert";

        /// <summary>
        /// Dates always in day/month/year order, independent of the culture used by
        /// AppConfig.FormatDate.
        /// </summary>
        [NotMapped]
        public string PeriodeDisplay => $"{DateDebut:dd/MM/yyyy} — {DateFin:dd/MM/yyyy}";

        [NotMapped]
        public string DisplayText => $"{Libelle} ({PeriodeDisplay}) [{(IsOpen ? "Ouvert" : "Clôturé")}]";

        [NotMapped]
        public string StatutBadgeBg => IsOpen ? "#DCFCE7" : "#F1F5F9";

        [NotMapped]
        public string StatutBadgeFg => IsOpen ? "#15803D" : "#64748B";

        /// <summary>
        /// A year can be closed only from the day after DateFin: ending 31/12, closable from 1/1.
        /// </summary>
        [NotMapped]
        public bool CanBeClosedNow => IsOpen && DateFin.Date < DateTime.Today.Date;

        /// <summary>
        /// Indique si une date donnée tombe dans la période de cet exercice.
        /// </summary>
        public bool ContainsDate(DateTime date)
        {
            // Time parts are dropped on both sides, so DateFin includes its whole last day.
            var d = date.Date;
            return d >= DateDebut.Date && d <= DateFin.Date;
        }
    }
}
