/*
 * Defines the vocabulary for cash register movements and the movement record itself.
 * CashMovementType and CashMovementMotif hold the direction and reason strings stored on
 * CashMovement, with motif lists for each direction and a check for motifs tied to a customer.
 * SyscohadaExpenseCategories lists expense accounts and maps free category text back to an account
 * number, and CashSessionStatus names the two session states. CashMovement links to its session,
 * the recording user and an optional authorizing user, and its unmapped properties format those
 * values for display without being persisted.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    public static class CashMovementType
    {
        public const string Entree = "Entree";
        public const string Sortie = "Sortie";

        public static readonly string[] All = { Entree, Sortie };
    }

    public static class CashMovementMotif
    {
        public const string Depense = "Dépense";
        public const string RetraitProprietaire = "Retrait du propriétaire";
        public const string DepotBanque = "Dépôt en banque";
        public const string DegagementCoffre = "Dégagement coffre";
        public const string Apport = "Apport";
        public const string Autre = "Autre";
        public const string AcompteClient = "Acompte client";
        public const string RemboursementAcompte = "Remboursement d'acompte";
        public const string DeconsignationEmballage = "Déconsignation emballage";
        public const string PaiementFournisseur = "Paiement fournisseur";
        public const string AnnulationDepense = "Annulation dépense";

        /// <summary>
        /// Compares exactly and case-sensitively against the accented constants, so only a customer
        /// deposit and its refund require a customer. CustomerId on CashMovement holds that link.
        /// </summary>
        public static bool RequiresCustomer(string motif) => motif == AcompteClient || motif == RemboursementAcompte;

        // Motifs proposés selon le sens du mouvement
        public static readonly string[] MotifsEntree = { Apport, AcompteClient, Autre };

        /// <summary>
        /// Autre appears in both direction lists, and All is their union of nine motifs.
        /// PaiementFournisseur and AnnulationDepense are not in any of the three arrays.
        /// </summary>
        public static readonly string[] MotifsSortie =
            { Depense, DegagementCoffre, RetraitProprietaire, DepotBanque, RemboursementAcompte, DeconsignationEmballage, Autre };

        public static readonly string[] All = { Depense, DegagementCoffre, RetraitProprietaire, DepotBanque, Apport, AcompteClient, RemboursementAcompte, DeconsignationEmballage, Autre };
    }

    public class ExpenseCategoryOption
    {
        public string Compte { get; set; } = string.Empty;
        public string Libelle { get; set; } = string.Empty;
        public string Exemples { get; set; } = string.Empty;

        public string DisplayText => $"{Compte} — {Libelle}";

        public ExpenseCategoryOption() { }

        public ExpenseCategoryOption(string compte, string libelle, string exemples = "")
        {
            Compte = compte;
            Libelle = libelle;
            Exemples = exemples;
        }

        /// <summary>
        /// Returns DisplayText, so any string conversion of an option shows code and label, as in
        /// 622 — Loyer &amp; charges locatives.
        /// </summary>
        public override string ToString() => DisplayText;
    }

    public static class SyscohadaExpenseCategories
    {
        /// <summary>
        /// Order matters, because every lookup in GetAccountNumero takes the first match in this
        /// array.
        /// </summary>
        public static readonly ExpenseCategoryOption[] All = new[]
        {
            new ExpenseCategoryOption("605", "Électricité, eau & énergies", "Factures CIE, compteurs, SODECI, carburant Total/Shell, gaz"),
            new ExpenseCategoryOption("6054", "Fournitures de bureau & consommables", "Rames de papier, stylos, cartouches d'encre, petit matériel"),
            new ExpenseCategoryOption("622", "Loyer & charges locatives", "Loyer magasin, boutique, dépôt, bureau, syndic"),
            new ExpenseCategoryOption("628", "Télécoms, internet & abonnements", "Fibre Orange, Canalbox, forfaits mobiles MTN/Moov, logiciels"),
            new ExpenseCategoryOption("624", "Entretien, réparations & maintenance", "Maintenance climatiseurs, révision véhicule, réparations locaux"),
            new ExpenseCategoryOption("627", "Publicité, marketing & communication", "Campagnes réseaux sociaux, enseigne, flyers, radio"),
            new ExpenseCategoryOption("611", "Transport sur achats & fret", "Frais de livraison fournisseurs, transport marchandises entrantes"),
            new ExpenseCategoryOption("612", "Transport sur ventes & livraisons", "Coursiers, motos de livraison clients, expéditions"),
            new ExpenseCategoryOption("625", "Primes d'assurance", "Multirisque professionnelle commerce, assurance véhicule, incendie"),
            new ExpenseCategoryOption("631", "Frais bancaires & commissions", "Tenue de compte, commissions TPE/virement, agios"),
            new ExpenseCategoryOption("632", "Honoraires & conseils externes", "Expert-comptable, avocat, consultant, formalités"),
            new ExpenseCategoryOption("641", "Impôts, taxes & patentes", "Contribution des patentes, taxes municipales, vignettes"),
            new ExpenseCategoryOption("661", "Salaires & rémunérations directes", "Salaires nets du personnel, primes, gratifications"),
            new ExpenseCategoryOption("664", "Charges sociales (CNPS)", "Cotisations sociales patronales CNPS Côte d'Ivoire"),
            new ExpenseCategoryOption("658", "Autres charges diverses d'exploitation", "Dépenses courantes diverses, réceptions, pourboires")
        };

        /// <summary>
        /// Retrouve le compte SYSCOHADA (ex: "605") depuis un code, un libellé ou le texte affiché complet.
        /// </summary>
        public static string GetAccountNumero(string? categorie)
        {
            // Null, empty or whitespace input goes straight to the fallback account.
            if (string.IsNullOrWhiteSpace(categorie))
                return "658";

            categorie = categorie.Trim();

            // The steps run in a fixed order and each one returns at once: exact code, exact
            // display text or label, leading numeric token, partial label, then example text.
            // Every step except the token step ignores case.
            var byCode = System.Linq.Enumerable.FirstOrDefault(All, c => c.Compte.Equals(categorie, System.StringComparison.OrdinalIgnoreCase));
            if (byCode != null) return byCode.Compte;

            // The full text 6054 — Fournitures de bureau & consommables fails the code step,
            // matches here on display text and yields 6054.
            var byDisplay = System.Linq.Enumerable.FirstOrDefault(All, c =>
                c.DisplayText.Equals(categorie, System.StringComparison.OrdinalIgnoreCase) ||
                c.Libelle.Equals(categorie, System.StringComparison.OrdinalIgnoreCase));
            if (byDisplay != null) return byDisplay.Compte;

            // Extraction du premier mot si le texte contient un code numérique au début (ex: "622 — Loyer & charges")
            string? firstToken = System.Linq.Enumerable.FirstOrDefault(categorie.Split(new[] { ' ', '—', '-', ':', '(', ')' }, System.StringSplitOptions.RemoveEmptyEntries));
            // A first token of at least three characters that starts with a digit ends the search.
            // 701 Ventes returns 701 even though 701 is not in the list, and such input never
            // reaches the fuzzy steps. Shorter or non-numeric tokens fall through.
            if (!string.IsNullOrEmpty(firstToken) && firstToken.Length >= 3 && char.IsDigit(firstToken[0]))
            {
                var tokenMatch = System.Linq.Enumerable.FirstOrDefault(All, c => c.Compte == firstToken);
                return tokenMatch?.Compte ?? firstToken;
            }

            // Recherche floue dans les libellés
            var fuzzyLibelle = System.Linq.Enumerable.FirstOrDefault(All, c =>
                c.Libelle.Contains(categorie, System.StringComparison.OrdinalIgnoreCase) ||
                categorie.Contains(c.Libelle, System.StringComparison.OrdinalIgnoreCase));
            if (fuzzyLibelle != null) return fuzzyLibelle.Compte;

            // Only one direction is tried: the example text must contain the input. A long
            // sentence holding just an example term and no label therefore still falls back to
            // 658.
            var fuzzyExemples = System.Linq.Enumerable.FirstOrDefault(All, c => c.Exemples.Contains(categorie, System.StringComparison.OrdinalIgnoreCase));
            if (fuzzyExemples != null) return fuzzyExemples.Compte;

            return "658"; // compte de repli pour les charges non identifiées
        }
    }

    public static class CashSessionStatus
    {
        public const string Ouverte = "Ouverte";
        public const string Cloturee = "Cloturee";

        public static readonly string[] All = { Ouverte, Cloturee };
    }

    public class CashMovement
    {
        public int Id { get; set; }
        /// <summary>
        /// SessionId is the foreign key behind Session. Session, User and AutorisePar are
        /// navigation properties and may be null until loaded.
        /// </summary>
        public int SessionId { get; set; }
        public CashSession? Session { get; set; }

        public string Type { get; set; } = CashMovementType.Entree;
        public string Motif { get; set; } = CashMovementMotif.Autre; // Retrait du propriétaire, Dépôt en banque, Dépense, Apport, Autre
        public decimal Montant { get; set; }
        public string Libelle { get; set; } = string.Empty; // Description ou détail saisi par le caissier
        public string? CategorieDepense { get; set; } // Catégorie comptable de la dépense (ex: Loyer, Carburant, Fournitures)
        public DateTime Date { get; set; } = DateTime.Now;

        public int UserId { get; set; }
        public User? User { get; set; }

        public int? AutoriseParUserId { get; set; } // Propriétaire qui autorise la sortie d'argent
        public User? AutorisePar { get; set; }

        // Lien client optionnel (acomptes client)
        public int? CustomerId { get; set; }

        /// <summary>
        /// NotMapped properties are computed on each read and are left out of the database mapping.
        /// FormattedDate keeps only the time of day, and FormattedDateFull uses the
        /// application-wide format.
        /// </summary>
        [NotMapped]
        public string FormattedDate => Date.ToString("HH:mm");

        [NotMapped]
        public string FormattedDateFull => AppConfig.FormatDateTime(Date);

        /// <summary>
        /// Montant is formatted without a sign, and the sign comes from Type: only Sortie gets a
        /// minus and every other value gets a plus. TypeDisplay and the badge colors below test for
        /// Entree instead, so an unknown Type shows as Sortie but with a plus sign.
        /// </summary>
        [NotMapped]
        public string FormattedMontant => (Type == CashMovementType.Sortie ? "- " : "+ ") + AppConfig.FormatAmount(Montant);

        [NotMapped]
        public string TypeDisplay => Type == CashMovementType.Entree ? "Entrée" : "Sortie";

        [NotMapped]
        public string TypeBadgeBg => Type == CashMovementType.Entree ? "#DCFCE7" : "#FEE2E2";

        [NotMapped]
        public string TypeBadgeFg => Type == CashMovementType.Entree ? "#15803D" : "#DC2626";

        /// <summary>
        /// Shows a dash when the navigation property is not loaded or holds no user, for both the
        /// recording user and the authorizing user.
        /// </summary>
        [NotMapped]
        public string UserNom => User?.Nom ?? "—";

        [NotMapped]
        public string AutoriseParNom => AutorisePar?.Nom ?? "—";

        // Traçabilité (optionnelle)
        public string? SourceType { get; set; }
        public int? SourceId { get; set; }

        // Détail TVA (optionnel)
        public decimal MontantTVA { get; set; }
    }
}
