/*
 * Records one change to a customer's loyalty point balance, optionally tied to a sale, with
 * display helpers for its timestamp and signed point delta.
 */
using Mon_Gestionnaire_Pro.Common;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models
{
    public class LoyaltyTransaction
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public Customer? Customer { get; set; }
        public int? SaleId { get; set; }
        public string Type { get; set; } = "Gain"; // Gain, Utilisation, Manuelle, Expiration
        public decimal PointsDelta { get; set; } // positif = Gain, negatif = Utilisation/Expiration
        public decimal FcfaValue { get; set; } // valeur FCFA au moment de la transaction (taux snapshot)
        public string? Note { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [NotMapped]
        public string FormattedDate => AppConfig.FormatDateTime(CreatedAt);
        /// <summary>
        /// Zero and positive deltas get an explicit plus sign, while negatives already carry their
        /// minus. G29 drops trailing decimal zeros, so 12.50 shows as "+12.5 pts" and -3 as "-3
        /// pts".
        /// </summary>
        [NotMapped]
        public string FormattedDelta => PointsDelta >= 0 ? $"+{PointsDelta:G29} pts" : $"{PointsDelta:G29} pts";
    }
}
