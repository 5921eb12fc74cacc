/*
 * Holds one customer record: the persisted identity, contact, tax, credit and loyalty fields, plus
 * [NotMapped] members that are not stored and exist only for display. The statistics TotalAchats,
 * SoldeDu and DernierAchat are plain settable values that start at zero or null, so the caller
 * must fill them in before the formatted, color and HasSoldeDu properties show real figures. The
 * other display members are computed on each read from Actif, Nom, Telephone, PlafondCredit and
 * the loyalty balance, and amounts and dates go through AppConfig formatting.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    public class Customer
    {
        public int Id { get; set; }
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        public string CustomerUid { get; set; } = Guid.NewGuid().ToString("N");
        public string Nom { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Adresse { get; set; } = string.Empty;
        public bool Actif { get; set; } = true;
        /// <summary>
        /// IsEntreprise compares this value case-insensitively, so "entreprise" also counts as a
        /// company.
        /// </summary>
        public string Type { get; set; } = "Particulier"; // Particulier, Entreprise

        // Identifiants et régime fiscaux
        public string? CategorieFiscale { get; set; }   // Ex: Assujetti à la TVA, Non assujetti
        public string? Ncc { get; set; }                 // Numéro Contribuable (NCC) — optionnel
        public string? Rccm { get; set; }                // Registre du Commerce (pour entreprises)
        public string? RegimeImposition { get; set; }    // Ex: Réel, Forfaitaire
        public string? Notes { get; set; }                // Notes internes (ex: retardataire, VIP)

        [NotMapped]
        public bool IsEntreprise => string.Equals(Type, "Entreprise", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses local time, not UTC, taken when the object is built.
        /// </summary>
        public DateTime DateCreation { get; set; } = DateTime.Now;

        // Plafond de crédit en FCFA
        public decimal? PlafondCredit { get; set; }

        // Délai de paiement préférentiel en JOURS (ex: 45 jours pour un client fidèle)
        public int? DelaiPaiementJours { get; set; }

        // Grille tarifaire associée ('Détail' | 'Gros' | 'Partenaire')
        public string TarifGrille { get; set; } = "Détail";

        // Programme de fidélité : solde de points et total cumulé.
        // La valeur d'un point vaut AppConfig.LoyaltyPointValueFcfa.
        public decimal LoyaltyPoints { get; set; }
        public decimal LoyaltyTotalEarned { get; set; }

        /// <summary>
        /// Math.Round with no mode rounds half to even to whole units. For example, with a point
        /// value of 5, 12.5 points give 62.5, which becomes 62.
        /// </summary>
        [NotMapped]
        public decimal LoyaltyBalanceFcfa => Math.Round(LoyaltyPoints * AppConfig.LoyaltyPointValueFcfa);

        /// <summary>
        /// N0 shows the point count with no decimals and the culture's group separator, followed by
        /// the rounded FCFA balance.
        /// </summary>
        [NotMapped]
        public string FormattedLoyaltyPoints => $"{LoyaltyPoints:N0} pts ({AppConfig.FormatAmount(LoyaltyBalanceFcfa)})";

        /// <summary>
        /// Adds the phone in parentheses only when it is not blank, for example "Boutique Alpha
        /// (0102030405)"; otherwise it is just the name.
        /// </summary>
        [NotMapped]
        public string DisplayName => !string.IsNullOrWhiteSpace(Telephone) ? $"{Nom} ({Telephone})" : Nom;

        [NotMapped]
        public string StatutDisplay => Actif ? "Actif" : "Archivé";

        /// <summary>
        /// These two colors follow Actif, the same way StatutDisplay and ToggleStatusActionText do.
        /// </summary>
        [NotMapped]
        public string StatutBadgeBg => Actif ? "#DCFCE7" : "#FEE2E2";

        [NotMapped]
        public string StatutBadgeFg => Actif ? "#15803D" : "#991B1B";

        [NotMapped]
        public string ToggleStatusActionText => Actif ? "Archiver le client" : "Réactiver le client";

        // --- Statistiques computed (Not Mapped) ---
        [NotMapped]
        public decimal TotalAchats { get; set; }

        [NotMapped]
        public decimal SoldeDu { get; set; }

        [NotMapped]
        public DateTime? DernierAchat { get; set; }

        // --- Formatage et couleurs ---
        [NotMapped]
        public string FormattedTotalAchats => AppConfig.FormatAmount(TotalAchats);

        [NotMapped]
        public string FormattedSoldeDu => AppConfig.FormatAmount(SoldeDu);

        /// <summary>
        /// Only a strictly positive balance counts as owed. Zero or a negative balance uses the
        /// neutral color, and HasSoldeDu is false for it.
        /// </summary>
        [NotMapped]
        public string SoldeDuColor => SoldeDu > 0 ? "#DC2626" : "#64748B";

        [NotMapped]
        public bool HasSoldeDu => SoldeDu > 0;

        [NotMapped]
        public string DernierAchatDisplay => DernierAchat.HasValue 
            ? AppConfig.FormatDate(DernierAchat.Value) 
            : "Aucun achat";

        /// <summary>
        /// A null, zero or negative ceiling all show as "Non plafonné".
        /// </summary>
        [NotMapped]
        public string FormattedPlafondCredit => PlafondCredit.HasValue && PlafondCredit.Value > 0
            ? AppConfig.FormatAmount(PlafondCredit.Value)
            : "Non plafonné";

        /// <summary>
        /// A customer is the cash customer only by name, matched ignoring case; no flag marks it.
        /// </summary>
        [NotMapped]
        public bool IsClientComptant => Nom.Equals("Client comptant", StringComparison.OrdinalIgnoreCase);

        [NotMapped]
        public string Initiales
        {
            get
            {
                // A blank or null name falls back to "CL".
                if (string.IsNullOrWhiteSpace(Nom)) return "CL";
                var parts = Nom.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Two or more words take the first letter of the first two words, for example
                // "jean kouadio" gives "JK".
                if (parts.Length >= 2) return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
                if (Nom.Length < 2) return Nom.ToUpperInvariant();
                // A single word takes its first two characters in upper case, for example "Paul"
                // gives "PA"; a one-character name is returned whole.
                return Nom.Substring(0, 2).ToUpperInvariant();
            }
        }

        [NotMapped]
        public string InitialsBg
        {
            get
            {
                string[] colors = { "#0066FF", "#10B981", "#8B5CF6", "#F59E0B", "#EF4444", "#0284C7", "#6366F1", "#0D9488" };
                // The name's hash picks one of the 8 colors, so the same name gets the same color
                // within one run; a null name is hashed as empty.
                int hash = Math.Abs((Nom ?? string.Empty).GetHashCode());
                return colors[hash % colors.Length];
            }
        }
    }
}
