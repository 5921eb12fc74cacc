using Mon_Gestionnaire_Pro.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Ecriture comptable enregistree dans le Journal General (systeme SYSCOHADA).
    /// Une ecriture appartient a un journal ET a un exercice.
    /// </summary>
    public class JournalEntry
    {
        public int Id { get; set; }
        /// <summary>
        /// Stays empty until the entry is saved, because the number is assigned at recording.
        /// </summary>
        public string Numero { get; set; } = string.Empty; // ex: VT-000000001 (attribue a l'enregistrement)
        public DateTime Date { get; set; } = DateTime.Now;
        public string JournalCode { get; set; } = string.Empty; // VT, AC, CAI, BQ, MM, OD, AN
        public Journal? Journal { get; set; }
        public int FiscalYearId { get; set; }
        public FiscalYear? FiscalYear { get; set; }
        public string Piece { get; set; } = string.Empty;
        public string Libelle { get; set; } = string.Empty;
        public string Source { get; set; } = "Manuelle"; // Vente, Reception, MouvementCaisse, Manuelle, ContrePassation, Remplacement, Reprise
        public string? SourceType { get; set; } // type de piece source, utilise avec SourceId
        public int? SourceId { get; set; } // Id de la piece d'origine
        public int? ContrePasseDeId { get; set; } // null = ecriture normale ; renseigne = écriture de contre-passation
        public JournalEntry? ContrePasseDe { get; set; }
        /// <summary>
        /// Marks the original of a reversed pair; the reversing entry instead carries
        /// ContrePasseDeId, so the two flags sit on different entries.
        /// </summary>
        public bool EstContrePassee { get; set; } // true = cette ecriture a ete remplacee/contre-passee
        public int? ContrePasseeParId { get; set; } // ecriture de contre-passation/remplacement liée (Id de l'autre ecriture du couple)
        public bool AReclasser { get; set; } // ecriture de regularisation a corriger a la main

        /// <summary>
        /// Utilisateur connecte ayant cree l'ecriture. Autorise le filtrage
        /// par caissier pour les ecritures de caisse.
        /// </summary>
        public int CreeParUserId { get; set; }
        public User? CreePar { get; set; }

        /// <summary>
        /// Poste/appareil d'origine de l'ecriture locale.
        /// </summary>
        public string? OriginDeviceCode { get; set; }
        public string? OriginDeviceId { get; set; }
        public string? OriginDeviceName { get; set; }

        /// <summary>
        /// Email ou identifiant de l'utilisateur au moment de l'ecriture.
        /// Reste present meme si l'utilisateur est renomme ou supprime.
        /// </summary>
        public string? CreatedByUserName { get; set; }
        /// <summary>
        /// CreatedAtUtc keeps UTC while Date and DateCreation use local time; avoid comparing them
        /// with each other.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime DateCreation { get; set; } = DateTime.Now;
        public List<JournalLine> Lines { get; set; } = new();

        // Totaux calcules (non sauvegardes)
        [NotMapped]
        public decimal TotalDebit => Lines.Sum(l => l.Debit);
        
        [NotMapped]
        public decimal TotalCredit => Lines.Sum(l => l.Credit);
        
        // Montant principal de l'écriture (pour affichage simple)
        [NotMapped]
        public decimal MontantTotal => Math.Max(TotalDebit, TotalCredit);

        /// <summary>
        /// Balanced means equal debit and credit totals and at least two lines, so an empty entry
        /// (0 = 0) or a single line carrying both sides never counts as balanced.
        /// </summary>
        [NotMapped]
        public bool IsEquilibree => TotalDebit == TotalCredit && Lines.Count >= 2;
        
        // Alias français
        [NotMapped]
        public bool EstEquilibree => IsEquilibree;
        
        // Alias ergonomiques pour l'affichage.
        [NotMapped]
        public decimal DebitTotal => TotalDebit;

        [NotMapped]
        public decimal CreditTotal => TotalCredit;

        /// <summary>
        /// Absolute gap between the totals, always zero or more; it does not show which side is
        /// heavier.
        /// </summary>
        [NotMapped]
        public decimal Ecart => Math.Abs(TotalDebit - TotalCredit);
        
        /// <summary>
        /// N0 rounds to whole units for display, so 1500.6 shows as 1,501 followed by the currency,
        /// while the stored amount keeps its decimals.
        /// </summary>
        [NotMapped]
        public string FormattedTotal => $"{MontantTotal:N0} {AppConfig.Currency}";
        [NotMapped]
        public string FormattedDate => Date.ToString("dd/MM/yyyy");

        /// <summary>
        /// Transitoire : indique que l'ecriture appartient a une periode verrouillee,
        /// pour desactiver la contre-passation a l'affichage.
        /// </summary>
        [NotMapped]
        public bool IsPeriodLocked { get; set; }

        // --- Helpers affichage sources ---
        [NotMapped]
        public string SourceBadgeText => Source switch
        {
            "Vente"                 => "Vente",
            "Paiement"              => "Paiement",
            "Reception"             => "Achat",
            "MouvementCaisse"       => "Caisse",
            "Manuelle"              => "Manuelle",
            "ContrePassation"       => "Contre-passation",
            "Reprise"               => "Reprise",
            "LiquidationTva"        => "Liquidation TVA",
            "PaiementTva"           => "Paiement TVA",
            "Cloture"               => "Clôture",
            "A_Nouveaux"            => "À-nouveaux",
            "Avoir"                 => "Avoir",
            "Remboursement"         => "Remboursement",
            "ReglementFournisseur"  => "Règlement fournisseur",
            "Depense"               => "Dépense",
            "AvoirFournisseur"      => "Avoir fournisseur",
            "RemboursementFournisseur" => "Remboursement fournisseur",
            _                        => Source
        };

        [NotMapped]
        public string SourceDisplay => SourceBadgeText;

        [NotMapped]
        public string SourceBadgeBg => Source switch
        {
            "Vente"                 => "#DCFCE7",
            "Paiement"              => "#E0E7FF",
            "Reception"             => "#FEE2E2",
            "MouvementCaisse"       => "#FEF3C7",
            "Manuelle"              => "#F1F5F9",
            "ContrePassation"       => "#FDE047",
            "Reprise"               => "#E2E8F0",
            "LiquidationTva"        => "#FEF3C7",
            "PaiementTva"           => "#EFF6FF",
            "Cloture"               => "#F1F5F9",
            "A_Nouveaux"            => "#E0E7FF",
            "Avoir"                 => "#FEE2E2",
            "Remboursement"         => "#FEF3C7",
            "ReglementFournisseur"  => "#E0E7FF",
            "Depense"               => "#FFEDD5",
            "AvoirFournisseur"      => "#DCFCE7",
            "RemboursementFournisseur" => "#E0EDFE",
            _                        => "#F1F5F9"
        };

        [NotMapped]
        public string SourceBadgeFg => Source switch
        {
            "Vente"                 => "#15803D",
            "Paiement"              => "#4338CA",
            "Reception"             => "#B91C1C",
            "MouvementCaisse"       => "#B45309",
            "Manuelle"              => "#475569",
            "ContrePassation"       => "#854D0E",
            "Reprise"               => "#334155",
            "LiquidationTva"        => "#B45309",
            "PaiementTva"           => "#1D4ED8",
            "Cloture"               => "#334155",
            "A_Nouveaux"            => "#4338CA",
            "Avoir"                 => "#B91C1C",
            "Remboursement"         => "#B45309",
            "ReglementFournisseur"  => "#4338CA",
            "Depense"               => "#C2410C",
            "AvoirFournisseur"      => "#15803D",
            "RemboursementFournisseur" => "#1D4ED8",
            _                        => "#0F172A"
        };

        // --- Tonalite categorielle ---
        // "success" (ventes / avoirs fournisseur), "warning" (caisse, TVA, depenses), "accent" (paiements),
        // "danger" (achats / avoirs client), "neutral" (par défaut).
        [NotMapped]
        public string SourceTone => Source switch
        {
            "Vente"                 => "success",
            "Paiement"              => "accent",
            "Reception"             => "danger",
            "MouvementCaisse"       => "warning",
            "Manuelle"              => "neutral",
            "ContrePassation"       => "warning",
            "Reprise"               => "neutral",
            "LiquidationTva"        => "warning",
            "PaiementTva"           => "accent",
            "Cloture"               => "neutral",
            "A_Nouveaux"            => "accent",
            "Avoir"                 => "danger",
            "Remboursement"         => "warning",
            "ReglementFournisseur"  => "accent",
            "Depense"               => "warning",
            "AvoirFournisseur"      => "success",
            "RemboursementFournisseur" => "accent",
            _                        => "neutral"
        };

        // --- Helpers affichage contre-passation ---
        // Si l'écriture a été contre-passée (EstContrePassee = true) OU est elle-même
        // une contre-passation liée à une écriture d'origine (ContrePasseDeId non nul).
        [NotMapped]
        public bool HasReversalBadge => EstContrePassee || ContrePasseDeId.HasValue;

        /// <summary>
        /// Both flags being set on one entry is handled: the "Contre-passée" text wins over the
        /// back-reference.
        /// </summary>
        [NotMapped]
        public string ReversalBadgeText
        {
            get
            {
                if (EstContrePassee) return "Contre-passée";
                // Shows the Id of the reversed entry, not its Numero.
                if (ContrePasseDeId.HasValue) return $"Contre-passation de N° #{ContrePasseDeId}";
                return string.Empty;
            }
        }

        // --- BadgeBg / BadgeColor code journal (fond + couleur texte) ---
        [NotMapped]
        public string JournalBgColor => JournalCode switch
        {
            "VT"  => "#DCFCE7",
            "AC"  => "#FEE2E2",
            "CAI" => "#FEF3C7",
            "BQ"  => "#EFF6FF",
            "MM"  => "#F3E8FF",
            "OD"  => "#F1F5F9",
            "AN"  => "#E0E7FF",
            _      => "#F1F5F9"
        };

        [NotMapped]
        public string JournalColor => JournalCode switch
        {
            "VT"  => "#15803D",
            "AC"  => "#DC2626",
            "CAI" => "#B45309",
            "BQ"  => "#1D4ED8",
            "MM"  => "#7C3AED",
            "OD"  => "#475569",
            "AN"  => "#4338CA",
            _      => "#0F172A"
        };
    }

    /// <summary>
    /// Ligne d'une ecriture comptable - mouvement au debit ou credit d'un compte.
    /// </summary>
    public class JournalLine
    {
        public int Id { get; set; }
        public int EntryId { get; set; }
        public JournalEntry? Entry { get; set; }
        public int AccountId { get; set; }
        public Account? Account { get; set; }
        public string Libelle { get; set; } = string.Empty;
        
        // Tiers associé (client ou fournisseur)
        public string? TiersType { get; set; } // "Client" ou "Fournisseur"
        public int? TiersId { get; set; }
        public string? TiersNom { get; set; } // Nom du tiers pour affichage rapide
        
        // Montants
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        
        // Montants formatés pour affichage
        [NotMapped]
        public string FormattedDebit => Debit > 0 ? $"{Debit:N0} {AppConfig.Currency}" : "—";
        
        [NotMapped]
        public string FormattedCredit => Credit > 0 ? $"{Credit:N0} {AppConfig.Currency}" : "—";
        
        // Compte complet pour affichage (numéro + libellé)
        [NotMapped]
        public string AccountDisplay => Account != null 
            ? $"{Account.Numero} — {Account.Libelle}" 
            : $"Compte #{AccountId}";
        
        // Tiers pour affichage
        [NotMapped]
        public string TiersDisplay => !string.IsNullOrEmpty(TiersNom) 
            ? $"{TiersNom} ({TiersType})" 
            : (TiersId.HasValue ? $"#{TiersId} ({TiersType})" : "—");
        
        /// <summary>Peut être reclassé (compte 471/472 ou charges/produits)</summary>
        [NotMapped]
        public bool CanBeReclassified => 
            (Entry?.EstContrePassee != true) && // Pas si la piece est contre-passée
            (Entry?.AReclasser == true        // Piece explicitement marquée à vérifier
             || (Account != null && 
                 (Account.Numero.StartsWith("471") || 
                  Account.Numero.StartsWith("472"))) ||
                 (Account != null && Account.Classe is 6 or 7)); // Charges et produits
    }
}
