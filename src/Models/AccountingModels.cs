using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// A ledger account; services find accounts by Numero (for example "4431"), so that value must
    /// stay unique and stable.
    /// </summary>
    public class Account
    {
        [Key]
        public int Id { get; set; }
        public string Numero { get; set; } = null!;
        public string Libelle { get; set; } = null!;
        public string Type { get; set; } = null!; // Actif, Passif, Charge, Produit, Trésorerie
        public string? Description { get; set; }
        public bool Active { get; set; } = true;
        public bool EstMouvementable { get; set; } = true;
        public bool EstSystem { get; set; } = false; // Marquage comptes système
        /// <summary>
        /// Role tags an account for automatic postings, separately from its number.
        /// </summary>
        public string? Role { get; set; } // Ex: "TiersClient", "TiersFournisseur", "Caisse", "Banque", "Tva_Collectée", "Tva_Recuperable", "Tva_Exigible", "Tva_Paiement", "Vente", "Achat"
        public string? ComptabiliteMethode { get; set; } = "Arbitre"; // "Toujours", "SelectionUniquement", "Arbitre"
        public bool IsSynchronised { get; set; } = false;

        public List<JournalLine> JournalLines { get; set; } = new();
    }

    /// <summary>
    /// A tax definition; Taux is a percentage, e.g. 18 for 18%.
    /// </summary>
    public class Fiscalite
    {
        [Key]
        public int Id { get; set; }
        public string Nom { get; set; } = null!; // "TVA", "TFP", "AIRSI", "FDFP"
        public decimal Taux { get; set; }
        public string? ComptePrincipal { get; set; } // "443"
        public string? ControlComptes { get; set; } // JSON list of desired accounts for control
        public string Type { get; set; } = null!; // "TVA", "TFP", "AIRSI", "FDFP"
        public string Role { get; set; } = "Enregistrement"; // "Enregistrement", "Liquidation", "Les_deux"
        public bool Active { get; set; } = true;
        public bool IsPriceIncluded { get; set; } = false;
    }

    /// <summary>
    /// A tax amount worked out for a sale line or an expense; Rate, BaseAmount and FiscalName are
    /// stored copies, so later edits to the Fiscalite do not change past records.
    /// </summary>
    public class TransactionTax
    {
        [Key]
        public int Id { get; set; }
        public int? SaleLineId { get; set; }
        public virtual SaleLine? SaleLine { get; set; }
        public int? ExpenseId { get; set; }
        public virtual Expense? Expense { get; set; }

        public int FiscaliteId { get; set; }
        public Fiscalite Fiscalite { get; set; } = null!;
        public string FiscalName { get; set; } = null!;
        public string FiscalType { get; set; } = null!; // "TVA", "TFP", "AIRSI", "FDFP"
        public decimal Rate { get; set; }
        public decimal BaseAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public string? AccountingAccount { get; set; }
        public string? AccountLabel { get; set; }
        public string? SourceType { get; set; }
        public int? SourceId { get; set; }
        public DateTime? Date { get; set; }

        /// <summary>
        /// Resetting Id lets the record be inserted again as a new row.
        /// </summary>
        public void ResetAllIds() { Id = 0; }
    }

    /// <summary>
    /// A journal entry; Source "LiquidationTva" and "PaiementTva" mark VAT settlement and payment
    /// entries, which the VAT summary handles apart from ordinary movements.
    /// </summary>
    public class JournalEntry
    {
        [Key]
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Numero { get; set; } = null!; // Ex: "EC-2024-001"
        public string? Piece { get; set; } // Ex: Num facture
        public string Libelle { get; set; } = null!;
        public string JournalCode { get; set; } = null!; // Ex: "AC", "VE", "BQ", "CA"
        public string? JournalLibelle { get; set; }
        public string? CreatedBy { get; set; }
        public string? Directory { get; set; }
        public string? RuleName { get; set; }
        public DateTime CreatedAt { get; set; } = LocalSqliteContext.Now;
        public string Statut { get; set; } = "Brouillon"; // Brouillon, Valide
        public DateTime? ValidatedAt { get; set; }
        public string? ValidatedBy { get; set; }
        public DateTime? LockedUntil { get; set; }
        
        public string? Source { get; set; } // "Vente", "Achat", "Encaissement", "Decaissement", "Manuel"
        public int? SourceId { get; set; }
        public string? SourceType { get; set; } // e.g. "Sale", "Expense", "Purchase"
        /// <summary>
        /// Set on a reversing entry to point to the entry it reverses; the VAT totals skip both
        /// sides of such a pair.
        /// </summary>
        public int? ContrePasseDeId { get; set; }
        public bool EstContrePassee { get; set; } = false;
        
        // New Purchase Reversal Tracking
        public string? StockReversalIds { get; set; } // JSON List of ProductIds to physically reverse
        public string? QtyRestorationMap { get; set; } // JSON Dictionary of ProductName -> QtyToRequeue
        public string? EmailRelanceTag { get; set; } // e.g. CreditB2B, LivraisonTardive etc
        public bool EnvoyerEmailRelanceAuto { get; set; } = true;

        public List<JournalLine> Lines { get; set; } = new();
        /// <summary>
        /// Clears the keys of the entry and of all its lines so the whole graph can be inserted as
        /// new rows.
        /// </summary>
        public void ResetAllIds() 
        { 
            Id = 0; 
            foreach (var l in Lines) l.ResetAllIds();
        }
    }

    /// <summary>
    /// One debit or credit line; an account balance is the sum of Debit minus Credit, or the
    /// reverse, depending on its side.
    /// </summary>
    public class JournalLine
    {
        [Key]
        public int Id { get; set; }
        public int EntryId { get; set; }
        public JournalEntry Entry { get; set; } = null!;
        
        public int AccountId { get; set; }
        public Account Account { get; set; } = null!;
        
        public string? Libelle { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public int? TiersId { get; set; }
        public string? TiersNom { get; set; }
        public string? TiersType { get; set; }

        /// <summary>
        /// Clearing the foreign keys too means they are set again from the navigation properties
        /// when the line is reinserted.
        /// </summary>
        public void ResetAllIds() { Id = 0; EntryId = 0; AccountId = 0; }
    }

    /// <summary>
    /// One accounting month; Mois is expected to be 1–12.
    /// </summary>
    public class FinancialPeriod
    {
        [Key]
        public int Id { get; set; }
        public int Annee { get; set; }
        public int Mois { get; set; }
        public DateTime AffectationDefautDate { get; set; } = LocalSqliteContext.Now;
        public bool Cloturee { get; set; } = false;
        public DateTime? DateCloture { get; set; }
        public string? ClotureurNom { get; set; }
    }

    // --- Automation Models ---

    public class Rule
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public string TriggerOperation { get; set; } = null!; // "Vente", "Achat", "MiseAJour", "Suppression", "Annulation", "ArchiveStock"
        public int Priority { get; set; } = 0;
        public bool IsSystem { get; set; } = false;
        public bool IsActive { get; set; } = true;
        public string? EmailRelanceTag { get; set; }

        public List<RuleCriterion> Criteria { get; set; } = new();
        public List<RuleDistributionMethod> Distributions { get; set; } = new();
    }

    public class RuleCriterion
    {
        [Key]
        public int Id { get; set; }
        public int RuleId { get; set; }
        public Rule Rule { get; set; } = null!;
        
        public string CriteriaType { get; set; } = null!; // "Category", "Keyword", "Tag", "SubTag", "TiersType", "Tiers", "ModePaiement", "CompteTiers"
        public string CriteriaValue { get; set; } = null!;
    }

    /// <summary>
    /// One posting step of a rule, applied in Order.
    /// </summary>
    public class RuleDistributionMethod
    {
        [Key]
        public int Id { get; set; }
        public int RuleId { get; set; }
        public Rule Rule { get; set; } = null!;
        public string? Name { get; set; } = null!; // Logical name: "Vente HT", "Achat TVA", "Tiers", "Mode Paiement", etc.
        
        public int Order { get; set; } = 0;
        public string AccountSelectionType { get; set; } = null!; // "OriginalSaleAccount", "Category", "Tiers", "TVA", "ModePaiement"
        public string? AccountValue { get; set; } = "";   // e.g. if Category, the Category name/ID; if ModePaiement, the payment mode name/ID
        public string SemanticRole { get; set; } = "Autre"; // "Client", "Fournisseur", "Entrée", "Sortie"
        
        public string DebitCreditType { get; set; } = "None"; // "Debit", "Credit", "None"
        public string LibelleFormat { get; set; } = "";       // Free format string e.g., "Libelle & ' ' & Piece"
    }
}
