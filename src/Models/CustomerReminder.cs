using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Trace d'une relance de paiement envoyée (ou ajoutée manuellement) à un client.
    /// </summary>
    public class CustomerReminder
    {
        public int Id { get; set; }
        /// <summary>
        /// Stable GUID identifier, separate from the integer Id.
        /// </summary>
        public string ReminderUid { get; set; } = Guid.NewGuid().ToString("N");
        public int CustomerId { get; set; }
        public Customer? Customer { get; set; }

        /// <summary>
        /// Local time, unlike the UTC timestamps used by DocumentCounter and PeriodClosure.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Now;

        /// <summary>Montant impayé relancé (moment de la relance).</summary>
        public decimal Montant { get; set; }

        /// <summary>Canal d'envoi : WhatsApp, Email ou Note.</summary>
        public string Canal { get; set; } = "WhatsApp";

        /// <summary>Résumé des factures concernées (numéros de factures + montants).</summary>
        public string Factures { get; set; } = string.Empty;

        /// <summary>Texte brut du message envoyé.</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>Utilisateur ayant effectué la relance.</summary>
        public int? UserId { get; set; }
        /// <summary>
        /// Name kept alongside UserId so the trace still reads if the user is later changed.
        /// </summary>
        public string? UserName { get; set; }

        [NotMapped]
        public string FormattedDate => Date.ToString("dd/MM/yyyy HH:mm");

        [NotMapped]
        public string FormattedMontant => AppConfig.FormatAmount(Montant);
    }
}
