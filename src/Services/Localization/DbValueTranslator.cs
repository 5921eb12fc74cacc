/*
 * Translates French labels read from the database into the user's language through two table
 * lookups and one regex pass. A stored value is looked up case-insensitively in StoredValueToKey
 * to get a localization key, and that key indexes KeyDefinitions for its French and English pair.
 * Several spellings and gender forms ("Virement" and "Virement bancaire", "Validé" and "Validée")
 * share one key, so KeyDefinitions yields one canonical French spelling for them. Labels built at
 * runtime go instead through TryMatchDynamicPattern, which returns the English built from the
 * first DynamicPatterns entry that matches the whole string. All tables are static readonly and
 * built once, and nothing here modifies them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Mon_Gestionnaire_Pro.Services.Localization;

/// <summary>
/// Translates stored labels held in database columns (document types, payment
/// methods, journal names, etc.) into the user's language at display time.
///
/// Known stored values are listed in <see cref="StoredValueToKey"/>, which maps
/// each one to a localization key; <see cref="KeyDefinitions"/> holds the French
/// and English text of every key. Composite labels built at runtime are handled
/// by <see cref="TryMatchDynamicPattern"/>.
///
/// Strings that the user can type freely (custom nature names, custom categories)
/// are intentionally not translated — we cannot invent meaningful translations
/// for arbitrary input.
/// </summary>
public static class DbValueTranslator
{
    /// <summary>
    /// Maps a stored French value (or a normalised alias) to the localization
    /// dictionary key the UI must use to present it in the user's language.
    /// Comparisons are case-insensitive.
    /// <para>
    /// The companion <see cref="KeyDefinitions"/> table below holds every key's
    /// actual translations. Labels the user typed freely are deliberately absent:
    /// they can't be translated by design and must pass through unchanged.
    /// </para>
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StoredValueToKey =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // --- Invoice / payment / purchase-order statuses ---
            ["Payée"]              = "DbMap.Status.Paid",
            ["Partiellement payée"]= "DbMap.Status.PartiallyPaid",
            ["Brouillon"]          = "DbMap.Status.Draft",
            ["Annulée"]            = "DbMap.Status.Cancelled",
            ["Aucun"]              = "DbMap.CreditNoteState.None",
            ["Partiel"]            = "DbMap.CreditNoteState.Partial",
            ["Total"]              = "DbMap.CreditNoteState.Full",

            // --- Payment methods (sales/expense/journal) ---
            ["Espèces"]            = "DbMap.PaymentMethod.Cash",
            ["Virement bancaire"]  = "DbMap.PaymentMethod.BankTransfer",
            ["Virement"]           = "DbMap.PaymentMethod.BankTransfer",
            ["Chèque"]             = "DbMap.PaymentMethod.Check",
            ["À crédit"]           = "DbMap.PaymentMethod.OnCredit",
            ["Carte"]              = "DbMap.PaymentMethod.Card",
            ["Carte bancaire"]     = "DbMap.PaymentMethod.Card",
            ["Autre"]              = "DbMap.Common.Other",
            ["APayer"]             = "DbMap.Status.ToPay",
            ["À payer"]            = "DbMap.Status.ToPay",

            // --- Sales document types ---
            ["Facture de vente"]   = "DbMap.SalesDocType.SalesInvoice",
            ["Facture"]            = "DbMap.SalesDocType.Invoice",
            ["Devis"]              = "DbMap.SalesDocType.Quote",
            ["Facture proforma"]   = "DbMap.SalesDocType.ProformaInvoice",
            ["Bon de livraison"]   = "DbMap.SalesDocType.DeliveryNote",
            ["Avoir"]              = "DbMap.SalesDocType.CreditNote",
            ["Ticket"]             = "DbMap.SalesDocType.Receipt",
            ["Reçu"]               = "DbMap.SalesDocType.Receipt",

            // --- Validation/lifecycle statuses ---
            ["Validée"]            = "DbMap.Status.Validated",
            ["Validé"]             = "DbMap.Status.Validated",
            ["En retard"]          = "DbMap.Status.Overdue",
            ["Envoyé"]             = "DbMap.Status.Sent",
            ["Envoyée"]            = "DbMap.Status.Sent",
            ["Accepté"]            = "DbMap.Status.Accepted",
            ["Acceptée"]           = "DbMap.Status.Accepted",
            ["Refusé"]             = "DbMap.Status.Declined",
            ["Refusée"]            = "DbMap.Status.Declined",
            ["Expiré"]             = "DbMap.Status.Expired",
            ["Expirée"]            = "DbMap.Status.Expired",
            ["Converti"]           = "DbMap.Status.Converted",
            ["Convertie"]          = "DbMap.Status.Converted",
            ["Livré"]              = "DbMap.Status.Delivered",
            ["Imputé"]             = "DbMap.Status.Applied",
            ["Annulé"]             = "DbMap.Status.Cancelled",
            ["En cours"]           = "DbMap.PurchaseOrderStatus.InProgress",
            ["Reçue"]              = "DbMap.PurchaseOrderStatus.Received",
            ["Partielle"]          = "DbMap.PurchaseOrderStatus.Partial",
            ["Actif"]              = "DbMap.Status.Active",
            ["Inactif"]            = "DbMap.Status.Inactive",
            ["Suspendu"]           = "DbMap.Status.Suspended",
            ["Archivé"]            = "DbMap.Status.Archived",
            ["Archivée"]           = "DbMap.Status.Archived",

            // --- Customer types & payment terms ---
            ["Particulier"]        = "DbMap.CustomerType.Individual",
            ["Entreprise"]         = "DbMap.CustomerType.Company",
            ["Client comptant"]    = "DbMap.Customer.WalkIn",
            ["Comptant"]           = "DbMap.PaymentTerms.Immediate",
            ["Au comptant"]        = "DbMap.PaymentTerms.Immediate",
            ["À 15 jours"]         = "DbMap.PaymentTerms.Net15",
            ["À 30 jours"]         = "DbMap.PaymentTerms.Net30",
            ["À 45 jours"]         = "DbMap.PaymentTerms.Net45",
            ["À 60 jours"]         = "DbMap.PaymentTerms.Net60",
            ["Échue"]              = "DbMap.DebtStatus.Overdue",
            ["À échoir"]           = "DbMap.DebtStatus.NotYetDue",

            // --- Expense nature ---
            ["Loyer"]              = "DbMap.Nature.Rent",
            ["Électricité et eau"] = "DbMap.Nature.ElectricityAndWater",
            ["Télécom"]            = "DbMap.Nature.Telecom",
            ["Téléphone et internet"] = "DbMap.Nature.PhoneAndInternet",
            ["Transport sur achats"] = "DbMap.Nature.FreightOnPurchases",
            ["Transport sur ventes"] = "DbMap.Nature.FreightOnSales",
            ["Carburant et transport"] = "DbMap.Nature.FuelAndTransport",
            ["Salaires"]           = "DbMap.Nature.Salaries",
            ["Charges sociales"]   = "DbMap.Nature.SocialCharges",
            ["Frais bancaires"]    = "DbMap.Nature.BankCharges",
            ["Assurance"]          = "DbMap.Nature.Insurance",
            ["Publicité"]          = "DbMap.Nature.Advertising",
            ["Publicité et communication"] = "DbMap.Nature.AdvertisingAndComm",
            ["Entretien"]          = "DbMap.Nature.Maintenance",
            ["Entretien et réparations"] = "DbMap.Nature.MaintenanceAndRepairs",
            ["Honoraires et conseils"]   = "DbMap.Nature.ProfessionalFees",
            ["Fournitures de bureau"]    = "DbMap.Nature.OfficeSupplies",
            ["Impôts et taxes"]    = "DbMap.Nature.TaxesAndDuties",
            ["Autres charges"]     = "DbMap.Nature.OtherExpenses",

            // --- Income nature ---
            ["Subvention"]         = "DbMap.Nature.Subsidy",
            ["Produit divers"]     = "DbMap.Nature.MiscIncome",
            ["Intérêts et produits financiers"] = "DbMap.Nature.FinancialIncome",
            ["Autres produits"]    = "DbMap.Nature.OtherIncome",

            // --- Return / scrap reasons ---
            ["Produit défectueux"] = "DbMap.Reason.DefectiveProduct",
            ["Erreur de commande"] = "DbMap.Reason.OrderError",
            ["Client insatisfait"] = "DbMap.Reason.UnsatisfiedCustomer",
            ["Erreur de facturation"] = "DbMap.Reason.BillingError",
            ["Annulation de vente"]   = "DbMap.Reason.SaleCancellation",
            ["Erreur de livraison"]   = "DbMap.Reason.DeliveryError",
            ["Produit non conforme"]  = "DbMap.Reason.NonCompliantProduct",
            ["Détruit"]            = "DbMap.ScrapReason.Destroyed",
            ["Irréparable"]        = "DbMap.ScrapReason.Unrepairable",
            ["Perdu"]              = "DbMap.ScrapReason.Lost",

            // --- Returned item conditions ---
            ["Revendable"]         = "DbMap.Condition.Resellable",
            ["Défectueux"]         = "DbMap.Condition.Defective",
            ["Rebut"]              = "DbMap.Condition.Scrap",

            // --- Serial number status ---
            ["En stock"]           = "DbMap.SerialStatus.InStock",
            ["Vendu"]              = "DbMap.SerialStatus.Sold",
            ["Retourné fournisseur"]= "DbMap.SerialStatus.ReturnedToSupplier",
            ["Manquant"]           = "DbMap.SerialStatus.Missing",

            // --- Stock movement types ---
            ["Entrée / Réappro"]   = "DbMap.MovementType.StockIn",
            ["Sortie / Vente"]     = "DbMap.MovementType.StockOut",
            ["Ajustement inventaire"] = "DbMap.MovementType.InventoryAdjustment",
            ["Perte / Casse"]      = "DbMap.MovementType.LossOrDamage",
            ["Retour client"]      = "DbMap.MovementType.CustomerReturn",
            ["Retour fournisseur"] = "DbMap.MovementType.SupplierReturn",
            ["Annulation retour fournisseur"] = "DbMap.MovementType.SupplierReturnCancel",

            // --- Inventory adjustment reasons ---
            ["Perte"]              = "DbMap.AdjustmentReason.Loss",
            ["Casse"]              = "DbMap.AdjustmentReason.Damage",
            ["Vol"]                = "DbMap.AdjustmentReason.Theft",
            ["Correction d'inventaire"] = "DbMap.AdjustmentReason.InventoryCorrection",
            ["Don ou échantillon"] = "DbMap.AdjustmentReason.DonationOrSample",
            ["Retrouvé"]           = "DbMap.AdjustmentReason.FoundItem",
            ["Reprise de données"] = "DbMap.AdjustmentReason.DataMigration",
            ["Perte — produit périmé"] = "DbMap.AdjustmentReason.ExpiredProduct",

            // --- Inventory types ---
            ["Complet"]            = "DbMap.InventoryType.Full",
            ["Par catégorie"]      = "DbMap.InventoryType.ByCategory",
            ["Par emplacement"]    = "DbMap.InventoryType.ByLocation",

            // --- User roles ---
            ["Administrateur"]     = "DbMap.UserRole.Admin",
            ["Vendeur"]            = "DbMap.UserRole.Seller",
            ["Comptable"]          = "DbMap.UserRole.Accountant",
            ["Stock"]              = "DbMap.UserRole.StockManager",
            ["Gestionnaire de stock"] = "DbMap.UserRole.StockManager",

            // --- Cash session statuses & movement types ---
            ["Ouverte"]            = "DbMap.CashSession.Open",
            ["Clôturée"]           = "DbMap.CashSession.Closed",
            ["Cloturee"]           = "DbMap.CashSession.Closed",
            ["Entrée"]             = "DbMap.CashMovement.CashIn",
            ["Sortie"]             = "DbMap.CashMovement.CashOut",
            ["Dépense"]            = "DbMap.CashMotif.Expense",
            ["Retrait du propriétaire"] = "DbMap.CashMotif.OwnerWithdrawal",
            ["Dépôt en banque"]    = "DbMap.CashMotif.BankDeposit",
            ["Apport"]             = "DbMap.CashMotif.CashDeposit",
            ["Paiement fournisseur"] = "DbMap.CashMotif.SupplierPayment",
            ["Annulation dépense"] = "DbMap.CashMotif.ExpenseCancellation",

            // --- Accounting journals (display names) ---
            ["Journal des Ventes"] = "DbMap.Journal.Sales",
            ["Journal des Achats"] = "DbMap.Journal.Purchases",
            ["Journal de Caisse"]  = "DbMap.Journal.Cash",
            ["Journal de Banque"]  = "DbMap.Journal.Bank",
            ["Journal Mobile Money"] = "DbMap.Journal.MobileMoney",
            ["Opérations Diverses"]= "DbMap.Journal.MiscOperations",
            ["Journal des À-nouveaux"] = "DbMap.Journal.OpeningBalances",

            // --- Journal picker items (combo box values combining code + name) ---
            ["VT — Ventes"]        = "DbMap.JournalOption.VT",
            ["AC — Achats"]        = "DbMap.JournalOption.AC",
            ["CAI — Caisse"]       = "DbMap.JournalOption.CAI",
            ["BQ — Banque"]        = "DbMap.JournalOption.BQ",
            ["MM — Mobile Money"]  = "DbMap.JournalOption.MM",
            ["OD — Opérations diverses"] = "DbMap.JournalOption.OD",

            // --- Accounting periods ---
            ["Ouvert"]             = "DbMap.FiscalYear.Open",
            ["Clôturé"]            = "DbMap.FiscalYear.Closed",
            ["Cloture"]            = "DbMap.FiscalYear.Closed",

            // --- Tiers kinds ---
            ["Fournisseur"]        = "DbMap.Tiers.Supplier",
            ["Client"]             = "DbMap.Tiers.Customer",
            ["Administration"]     = "DbMap.Tiers.Authority",
            ["Banque"]             = "DbMap.Tiers.Bank",
            ["Employé"]            = "DbMap.Tiers.Employee",

            // --- Recurring expense frequencies ---
            ["Mensuelle"]          = "DbMap.Frequency.Monthly",
            ["Trimestrielle"]      = "DbMap.Frequency.Quarterly",
            ["Annuelle"]           = "DbMap.Frequency.Yearly",

            // --- Product categories ---
            ["Général"]            = "DbMap.Category.General",

            // --- Unit of measure ---
            ["Unité"]              = "DbMap.Unit.Unit",
            ["Pièce"]              = "DbMap.Unit.Piece",
            ["Boîte"]              = "DbMap.Unit.Box",
            ["Carton"]             = "DbMap.Unit.Carton",
            ["Paquet"]             = "DbMap.Unit.Pack",
            ["Lot"]                = "DbMap.Unit.Bundle",
            ["Sac"]                = "DbMap.Unit.Bag",
            ["Bouteille"]          = "DbMap.Unit.Bottle",
            ["Litre"]              = "DbMap.Unit.Liter",
            ["Mètre"]              = "DbMap.Unit.Meter",
            ["Portion"]            = "DbMap.Unit.Portion",
            ["Plat"]               = "DbMap.Unit.Dish",

            // --- Audit log categories & actors ---
            ["Connexion"]          = "DbMap.AuditCat.Login",
            ["Ventes"]             = "DbMap.AuditCat.Sales",
            ["Caisse"]             = "DbMap.AuditCat.Cash",
            ["Achats"]             = "DbMap.AuditCat.Purchases",
            ["Comptabilite"]       = "DbMap.AuditCat.Accounting",
            ["Comptabilité"]       = "DbMap.AuditCat.Accounting",
            ["Parametres"]         = "DbMap.AuditCat.Settings",
            ["Paramètres"]         = "DbMap.AuditCat.Settings",
            ["Donnees"]            = "DbMap.AuditCat.Data",
            ["Données"]            = "DbMap.AuditCat.Data",
            ["Securite"]           = "DbMap.AuditCat.Security",
            ["Sécurité"]           = "DbMap.AuditCat.Security",
            ["Système"]            = "DbMap.AuditUser.System",

            // --- Settings value enums ---
            ["Clair"]              = "DbMap.Setting.ThemeLight",
            ["Sombre"]             = "DbMap.Setting.ThemeDark",
            ["Automatique"]        = "DbMap.Setting.ThemeAuto",
            ["Petite"]             = "DbMap.Setting.FontSmall",
            ["Normale"]            = "DbMap.Setting.FontNormal",
            ["Grande"]             = "DbMap.Setting.FontLarge",
            ["Bloquer"]            = "DbMap.Setting.PolicyBlock",
            ["Avertir"]            = "DbMap.Setting.PolicyWarn",
            ["Autoriser"]          = "DbMap.Setting.PolicyAllow",
            ["Désactivée"]         = "DbMap.Setting.Disabled",
            ["Quotidienne"]        = "DbMap.Setting.Daily",
            ["Hebdomadaire"]       = "DbMap.Setting.Weekly",
            ["Réussie"]            = "DbMap.Setting.Succeeded",
            ["Échec"]              = "DbMap.Setting.Failed",

            // --- Common filter values ---
            ["Toutes"]             = "Common.All",
            ["Tous"]               = "Common.All",
        };

    /// <summary>
    /// The French and English literal for every key <see cref="StoredValueToKey"/>
    /// can map to (plus a few keys only ever produced as a translation target).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string French, string English)> KeyDefinitions =
        new Dictionary<string, (string French, string English)>(StringComparer.OrdinalIgnoreCase)
        {
            // --- Invoice / payment / purchase-order statuses ---
            ["DbMap.Status.Paid"]                = ("Payée", "Paid"),
            ["DbMap.Status.PartiallyPaid"]       = ("Partiellement payée", "Partially paid"),
            ["DbMap.Status.Draft"]               = ("Brouillon", "Draft"),
            ["DbMap.Status.Cancelled"]           = ("Annulée", "Cancelled"),
            ["DbMap.Status.Validated"]           = ("Validée", "Validated"),
            ["DbMap.Status.Overdue"]             = ("En retard", "Overdue"),
            ["DbMap.Status.Sent"]                = ("Envoyé", "Sent"),
            ["DbMap.Status.Accepted"]            = ("Accepté", "Accepted"),
            ["DbMap.Status.Declined"]            = ("Refusé", "Declined"),
            ["DbMap.Status.Expired"]             = ("Expiré", "Expired"),
            ["DbMap.Status.Converted"]           = ("Converti", "Converted"),
            ["DbMap.Status.Delivered"]           = ("Livré", "Delivered"),
            ["DbMap.Status.Applied"]             = ("Imputé", "Applied"),
            ["DbMap.Status.ToPay"]               = ("À payer", "To pay"),
            ["DbMap.Status.Active"]              = ("Actif", "Active"),
            ["DbMap.Status.Inactive"]            = ("Inactif", "Inactive"),
            ["DbMap.Status.Suspended"]           = ("Suspendu", "Suspended"),
            ["DbMap.Status.Archived"]            = ("Archivé", "Archived"),
            ["DbMap.CreditNoteState.None"]       = ("Aucun", "None"),
            ["DbMap.CreditNoteState.Partial"]    = ("Partiel", "Partial"),
            ["DbMap.CreditNoteState.Full"]       = ("Total", "Full"),

            // --- Payment methods ---
            ["DbMap.PaymentMethod.Cash"]         = ("Espèces", "Cash"),
            ["DbMap.PaymentMethod.BankTransfer"] = ("Virement bancaire", "Bank transfer"),
            ["DbMap.PaymentMethod.Check"]        = ("Chèque", "Check"),
            ["DbMap.PaymentMethod.OnCredit"]     = ("À crédit", "On credit"),
            ["DbMap.PaymentMethod.Card"]         = ("Carte", "Card"),
            ["DbMap.Common.Other"]               = ("Autre", "Other"),

            // --- Sales document types ---
            ["DbMap.SalesDocType.SalesInvoice"]  = ("Facture de vente", "Sales invoice"),
            ["DbMap.SalesDocType.Invoice"]       = ("Facture", "Invoice"),
            ["DbMap.SalesDocType.Quote"]         = ("Devis", "Quote"),
            ["DbMap.SalesDocType.ProformaInvoice"]=("Facture proforma", "Proforma invoice"),
            ["DbMap.SalesDocType.DeliveryNote"]  = ("Bon de livraison", "Delivery note"),
            ["DbMap.SalesDocType.CreditNote"]    = ("Avoir", "Credit note"),
            ["DbMap.SalesDocType.Receipt"]       = ("Ticket", "Receipt"),

            // --- Purchase-order status extras ---
            ["DbMap.PurchaseOrderStatus.InProgress"] = ("En cours", "In progress"),
            ["DbMap.PurchaseOrderStatus.Received"]   = ("Reçue", "Received"),
            ["DbMap.PurchaseOrderStatus.Partial"]    = ("Partielle", "Partial"),

            // --- Customer types & payment terms ---
            ["DbMap.CustomerType.Individual"]    = ("Particulier", "Individual"),
            ["DbMap.CustomerType.Company"]       = ("Entreprise", "Company"),
            ["DbMap.Customer.WalkIn"]            = ("Client comptant", "Walk-in customer"),
            ["DbMap.PaymentTerms.Immediate"]     = ("Au comptant", "Immediate payment"),
            ["DbMap.PaymentTerms.Net15"]         = ("À 15 jours", "Net 15 days"),
            ["DbMap.PaymentTerms.Net30"]         = ("À 30 jours", "Net 30 days"),
            ["DbMap.PaymentTerms.Net45"]         = ("À 45 jours", "Net 45 days"),
            ["DbMap.PaymentTerms.Net60"]         = ("À 60 jours", "Net 60 days"),
            ["DbMap.DebtStatus.Overdue"]         = ("Échue", "Overdue"),
            ["DbMap.DebtStatus.NotYetDue"]       = ("À échoir", "Not yet due"),

            // --- Expense nature ---
            ["DbMap.Nature.Rent"]                = ("Loyer", "Rent"),
            ["DbMap.Nature.ElectricityAndWater"] = ("Électricité et eau", "Electricity and water"),
            ["DbMap.Nature.Telecom"]             = ("Télécom", "Telecom"),
            ["DbMap.Nature.PhoneAndInternet"]    = ("Téléphone et internet", "Phone and internet"),
            ["DbMap.Nature.FreightOnPurchases"]  = ("Transport sur achats", "Freight on purchases"),
            ["DbMap.Nature.FreightOnSales"]      = ("Transport sur ventes", "Freight on sales"),
            ["DbMap.Nature.FuelAndTransport"]    = ("Carburant et transport", "Fuel and transport"),
            ["DbMap.Nature.Salaries"]            = ("Salaires", "Salaries"),
            ["DbMap.Nature.SocialCharges"]       = ("Charges sociales", "Social security charges"),
            ["DbMap.Nature.BankCharges"]         = ("Frais bancaires", "Bank charges"),
            ["DbMap.Nature.Insurance"]           = ("Assurance", "Insurance"),
            ["DbMap.Nature.Advertising"]         = ("Publicité", "Advertising"),
            ["DbMap.Nature.AdvertisingAndComm"]  = ("Publicité et communication", "Advertising and communication"),
            ["DbMap.Nature.Maintenance"]         = ("Entretien", "Maintenance"),
            ["DbMap.Nature.MaintenanceAndRepairs"]=("Entretien et réparations", "Maintenance and repairs"),
            ["DbMap.Nature.ProfessionalFees"]    = ("Honoraires et conseils", "Professional and consulting fees"),
            ["DbMap.Nature.OfficeSupplies"]      = ("Fournitures de bureau", "Office supplies"),
            ["DbMap.Nature.TaxesAndDuties"]      = ("Impôts et taxes", "Taxes and duties"),
            ["DbMap.Nature.OtherExpenses"]       = ("Autres charges", "Other expenses"),

            // --- Income nature ---
            ["DbMap.Nature.Subsidy"]             = ("Subvention", "Grant / Subsidy"),
            ["DbMap.Nature.MiscIncome"]          = ("Produit divers", "Miscellaneous income"),
            ["DbMap.Nature.FinancialIncome"]     = ("Intérêts et produits financiers", "Interest and financial income"),
            ["DbMap.Nature.OtherIncome"]         = ("Autres produits", "Other income"),

            // --- Return / scrap reasons ---
            ["DbMap.Reason.DefectiveProduct"]    = ("Produit défectueux", "Defective product"),
            ["DbMap.Reason.OrderError"]          = ("Erreur de commande", "Order error"),
            ["DbMap.Reason.UnsatisfiedCustomer"] = ("Client insatisfait", "Unsatisfied customer"),
            ["DbMap.Reason.BillingError"]        = ("Erreur de facturation", "Billing error"),
            ["DbMap.Reason.SaleCancellation"]    = ("Annulation de vente", "Sale cancellation"),
            ["DbMap.Reason.DeliveryError"]       = ("Erreur de livraison", "Delivery error"),
            ["DbMap.Reason.NonCompliantProduct"] = ("Produit non conforme", "Non-compliant product"),
            ["DbMap.ScrapReason.Destroyed"]      = ("Détruit", "Destroyed"),
            ["DbMap.ScrapReason.Unrepairable"]   = ("Irréparable", "Unrepairable"),
            ["DbMap.ScrapReason.Lost"]           = ("Perdu", "Lost"),

            // --- Returned item conditions ---
            ["DbMap.Condition.Resellable"]       = ("Revendable", "Resellable"),
            ["DbMap.Condition.Defective"]        = ("Défectueux", "Defective"),
            ["DbMap.Condition.Scrap"]            = ("Rebut", "Scrap"),

            // --- Serial number status ---
            ["DbMap.SerialStatus.InStock"]          = ("En stock", "In stock"),
            ["DbMap.SerialStatus.Sold"]             = ("Vendu", "Sold"),
            ["DbMap.SerialStatus.ReturnedToSupplier"]=("Retourné fournisseur", "Returned to supplier"),
            ["DbMap.SerialStatus.Missing"]          = ("Manquant", "Missing"),

            // --- Stock movement types ---
            ["DbMap.MovementType.StockIn"]              = ("Entrée / Réappro", "Stock in / Restock"),
            ["DbMap.MovementType.StockOut"]             = ("Sortie / Vente", "Stock out / Sale"),
            ["DbMap.MovementType.InventoryAdjustment"]  = ("Ajustement inventaire", "Inventory adjustment"),
            ["DbMap.MovementType.LossOrDamage"]         = ("Perte / Casse", "Loss / Damage"),
            ["DbMap.MovementType.CustomerReturn"]       = ("Retour client", "Customer return"),
            ["DbMap.MovementType.SupplierReturn"]       = ("Retour fournisseur", "Supplier return"),
            ["DbMap.MovementType.SupplierReturnCancel"] = ("Annulation retour fournisseur", "Supplier return cancellation"),

            // --- Inventory adjustment reasons ---
            ["DbMap.AdjustmentReason.Loss"]                = ("Perte", "Loss"),
            ["DbMap.AdjustmentReason.Damage"]              = ("Casse", "Damage"),
            ["DbMap.AdjustmentReason.Theft"]               = ("Vol", "Theft"),
            ["DbMap.AdjustmentReason.InventoryCorrection"] = ("Correction d'inventaire", "Inventory correction"),
            ["DbMap.AdjustmentReason.DonationOrSample"]    = ("Don ou échantillon", "Donation or sample"),
            ["DbMap.AdjustmentReason.FoundItem"]           = ("Retrouvé", "Found item"),
            ["DbMap.AdjustmentReason.DataMigration"]       = ("Reprise de données", "Data migration"),
            ["DbMap.AdjustmentReason.ExpiredProduct"]      = ("Perte — produit périmé", "Loss — expired product"),

            // --- Inventory types ---
            ["DbMap.InventoryType.Full"]         = ("Complet", "Full"),
            ["DbMap.InventoryType.ByCategory"]   = ("Par catégorie", "By category"),
            ["DbMap.InventoryType.ByLocation"]   = ("Par emplacement", "By location"),

            // --- User roles ---
            ["DbMap.UserRole.Admin"]             = ("Administrateur", "Administrator"),
            ["DbMap.UserRole.Seller"]            = ("Vendeur", "Salesperson"),
            ["DbMap.UserRole.Accountant"]        = ("Comptable", "Accountant"),
            ["DbMap.UserRole.StockManager"]      = ("Stock", "Stock manager"),

            // --- Cash session statuses & movement types ---
            ["DbMap.CashSession.Open"]           = ("Ouverte", "Open"),
            ["DbMap.CashSession.Closed"]         = ("Clôturée", "Closed"),
            ["DbMap.CashMovement.CashIn"]        = ("Entrée", "Cash in"),
            ["DbMap.CashMovement.CashOut"]       = ("Sortie", "Cash out"),
            ["DbMap.CashMotif.Expense"]          = ("Dépense", "Expense"),
            ["DbMap.CashMotif.OwnerWithdrawal"]  = ("Retrait du propriétaire", "Owner withdrawal"),
            ["DbMap.CashMotif.BankDeposit"]      = ("Dépôt en banque", "Bank deposit"),
            ["DbMap.CashMotif.CashDeposit"]      = ("Apport", "Cash deposit"),
            ["DbMap.CashMotif.SupplierPayment"]  = ("Paiement fournisseur", "Supplier payment"),
            ["DbMap.CashMotif.ExpenseCancellation"]=("Annulation dépense", "Expense cancellation"),

            // --- Accounting journals (display names) ---
            ["DbMap.Journal.Sales"]              = ("Journal des Ventes", "Sales Journal"),
            ["DbMap.Journal.Purchases"]          = ("Journal des Achats", "Purchases Journal"),
            ["DbMap.Journal.Cash"]               = ("Journal de Caisse", "Cash Journal"),
            ["DbMap.Journal.Bank"]               = ("Journal de Banque", "Bank Journal"),
            ["DbMap.Journal.MobileMoney"]        = ("Journal Mobile Money", "Mobile Money Journal"),
            ["DbMap.Journal.MiscOperations"]     = ("Opérations Diverses", "Miscellaneous Operations"),
            ["DbMap.Journal.OpeningBalances"]    = ("Journal des À-nouveaux", "Opening Balances Journal"),

            // --- Journal picker items ---
            ["DbMap.JournalOption.VT"]           = ("VT — Ventes", "VT — Sales"),
            ["DbMap.JournalOption.AC"]           = ("AC — Achats", "AC — Purchases"),
            ["DbMap.JournalOption.CAI"]          = ("CAI — Caisse", "CAI — Cash"),
            ["DbMap.JournalOption.BQ"]           = ("BQ — Banque", "BQ — Bank"),
            ["DbMap.JournalOption.MM"]           = ("MM — Mobile Money", "MM — Mobile Money"),
            ["DbMap.JournalOption.OD"]           = ("OD — Opérations diverses", "OD — Miscellaneous operations"),

            // --- Accounting periods ---
            ["DbMap.FiscalYear.Open"]            = ("Ouvert", "Open"),
            ["DbMap.FiscalYear.Closed"]          = ("Clôturé", "Closed"),

            // --- Tiers kinds ---
            ["DbMap.Tiers.Supplier"]             = ("Fournisseur", "Supplier"),
            ["DbMap.Tiers.Customer"]             = ("Client", "Customer"),
            ["DbMap.Tiers.Authority"]            = ("Administration", "Tax / Public authority"),
            ["DbMap.Tiers.Bank"]                 = ("Banque", "Bank"),
            ["DbMap.Tiers.Employee"]             = ("Employé", "Employee"),

            // --- Recurring expense frequencies ---
            ["DbMap.Frequency.Monthly"]          = ("Mensuelle", "Monthly"),
            ["DbMap.Frequency.Quarterly"]        = ("Trimestrielle", "Quarterly"),
            ["DbMap.Frequency.Yearly"]           = ("Annuelle", "Yearly"),

            // --- Product categories ---
            ["DbMap.Category.General"]           = ("Général", "General"),

            // --- Unit of measure ---
            ["DbMap.Unit.Unit"]                  = ("Unité", "Unit"),
            ["DbMap.Unit.Piece"]                 = ("Pièce", "Piece"),
            ["DbMap.Unit.Box"]                   = ("Boîte", "Box"),
            ["DbMap.Unit.Carton"]                = ("Carton", "Carton"),
            ["DbMap.Unit.Pack"]                  = ("Paquet", "Pack"),
            ["DbMap.Unit.Bundle"]                = ("Lot", "Bundle"),
            ["DbMap.Unit.Bag"]                   = ("Sac", "Bag"),
            ["DbMap.Unit.Bottle"]                = ("Bouteille", "Bottle"),
            ["DbMap.Unit.Liter"]                 = ("Litre", "Liter"),
            ["DbMap.Unit.Meter"]                 = ("Mètre", "Meter"),
            ["DbMap.Unit.Portion"]               = ("Portion", "Portion"),
            ["DbMap.Unit.Dish"]                  = ("Plat", "Dish"),

            // --- Audit log categories & actors ---
            ["DbMap.AuditCat.Login"]             = ("Connexion", "Sign-in"),
            ["DbMap.AuditCat.Sales"]             = ("Ventes", "Sales"),
            ["DbMap.AuditCat.Cash"]              = ("Caisse", "Cash register"),
            ["DbMap.AuditCat.Purchases"]         = ("Achats", "Purchases"),
            ["DbMap.AuditCat.Accounting"]        = ("Comptabilité", "Accounting"),
            ["DbMap.AuditCat.Settings"]          = ("Paramètres", "Settings"),
            ["DbMap.AuditCat.Data"]              = ("Données", "Data"),
            ["DbMap.AuditCat.Security"]          = ("Sécurité", "Security"),
            ["DbMap.AuditUser.System"]           = ("Système", "System"),

            // --- Settings value enums ---
            ["DbMap.Setting.ThemeLight"]         = ("Clair", "Light"),
            ["DbMap.Setting.ThemeDark"]          = ("Sombre", "Dark"),
            ["DbMap.Setting.ThemeAuto"]          = ("Automatique", "Automatic"),
            ["DbMap.Setting.FontSmall"]          = ("Petite", "Small"),
            ["DbMap.Setting.FontNormal"]         = ("Normale", "Normal"),
            ["DbMap.Setting.FontLarge"]          = ("Grande", "Large"),
            ["DbMap.Setting.PolicyBlock"]        = ("Bloquer", "Block"),
            ["DbMap.Setting.PolicyWarn"]         = ("Avertir", "Warn"),
            ["DbMap.Setting.PolicyAllow"]        = ("Autoriser", "Allow"),
            ["DbMap.Setting.Disabled"]           = ("Désactivée", "Disabled"),
            ["DbMap.Setting.Daily"]              = ("Quotidienne", "Daily"),
            ["DbMap.Setting.Weekly"]             = ("Hebdomadaire", "Weekly"),
            ["DbMap.Setting.Succeeded"]          = ("Réussie", "Succeeded"),
            ["DbMap.Setting.Failed"]             = ("Échec", "Failed"),
        };

    /// <summary>
    /// Compiled patterns for composite labels built at runtime — "Page 2 sur 5",
    /// "Affichage de 1 à 10 sur 42 écritures", etc. Each pattern captures its
    /// runtime-substituted groups and rebuilds the English sentence. A regex matches
    /// the *whole* string, so partial replacements are not possible.
    /// </summary>
    private static readonly (Regex Pattern, Func<Match, string> Builder)[] DynamicPatterns =
    {
        // "30/04/2026 à 14:30"
        (new Regex(@"^(\d{2,4}[/-]\d{2}[/-]\d{2,4})\s+à\s+(\d{2}:\d{2}(?::\d{2})?)$",
            RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} at {m.Groups[2].Value}"),

        // "Page 2 sur 5 (42 entrées au total)"
        (new Regex(@"^Page\s+(\d+)\s+sur\s+(\d+)\s*\((\d+)\s+entrées?\s+au\s+total\)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Page {m.Groups[1].Value} of {m.Groups[2].Value} ({m.Groups[3].Value} total entries)"),

        // "Affichage de 1 à 10 sur 42 écritures"
        (new Regex(@"^Affichage de\s+(\d+)\s+à\s+(\d+)\s+sur\s+(\d+)\s+écritures?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Showing {m.Groups[1].Value} to {m.Groups[2].Value} of {m.Groups[3].Value} entries"),

        // "1–10 sur 42 · page 2/5" / "1-10 sur 42 · page 2/5"
        (new Regex(@"^(\d+[–-]\d+)\s+sur\s+(\d+)\s*·\s*page\s+(\d+/\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} of {m.Groups[2].Value} · page {m.Groups[3].Value}"),

        // "Étape 1 sur 4" (wizards)
        (new Regex(@"^Étape\s+(\d+)\s+sur\s+(\d+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Step {m.Groups[1].Value} of {m.Groups[2].Value}"),

        // Dashboard KPIs
        (new Regex(@"^(\d+)\s+produit\(s\)\s+en\s+rupture\s*&\s*(\d+)\s+en\s+stock\s+bas$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} product(s) out of stock & {m.Groups[2].Value} low stock"),

        (new Regex(@"^(\d+)\s+produit\(s\)\s+en\s+rupture(?:\s+de\s+stock)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} product(s) out of stock"),

        (new Regex(@"^(\d+)\s+produit\(s\)\s+avec\s+niveau\s+de\s+stock\s+faible$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} product(s) with low stock"),

        (new Regex(@"^(\d+)\s+dépense\(s\)\s+validée\(s\)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} validated expense(s)"),

        (new Regex(@"^(\d+)\s+recette\(s\)\s+validée\(s\)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} validated income entry(ies)"),

        (new Regex(@"^(\d+)\s+brouillon\(s\)\s*·\s*(\d+)\s+sans\s+pièce\s+jointe$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"{m.Groups[1].Value} draft(s) · {m.Groups[2].Value} without attachment"),

        // Date ranges
        (new Regex(@"^Du\s+(.+?)\s+au\s+(.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"From {m.Groups[1].Value} to {m.Groups[2].Value}"),

        // Audit verification message
        (new Regex(@"^✓\s*Chaîne d'audit intègre et certifiée\s*:\s*(\d+)\s+événements?\s+vérifiés?\s+sans\s+altération\.?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"✓ Audit chain verified and intact: {m.Groups[1].Value} event(s) checked with no tampering."),

        // Audit log messages — whole message must match the known prefix, with the
        // trailing detail (user name, doc code, amount …) passed through unchanged.
        //
        // Sign-in / session events
        (new Regex(@"^Connexion réussie de\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Successful sign-in by {m.Groups[1].Value}"),
        (new Regex(@"^Déconnexion de\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Sign-out by {m.Groups[1].Value}"),
        (new Regex(@"^Échec de connexion pour\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Failed sign-in attempt for {m.Groups[1].Value}"),

        // First launch / recovery key events
        (new Regex(@"^Premier lancement\s*:\s*création du compte administrateur\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"First launch: administrator account created ({m.Groups[1].Value})"),
        (new Regex(@"^Génération de la clé de récupération initiale pour\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Initial recovery key generated for {m.Groups[1].Value}"),
        (new Regex(@"^Génération d'une nouvelle clé de récupération par\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"New recovery key generated by {m.Groups[1].Value}"),

        // Document / operation events with a trailing identifier or code
        (new Regex(@"^Vente\s+(\S+)\s+enregistrée\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => ($"Sale {m.Groups[1].Value} recorded " + m.Groups[2].Value).Trim()),
        (new Regex(@"^Ouverture de la session de caisse\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => ($"Cash session opened " + m.Groups[1].Value).Trim()),
        (new Regex(@"^Clôture de la session de caisse\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => ($"Cash session closed " + m.Groups[1].Value).Trim()),
        (new Regex(@"^Export PDF du journal d'audit\s*\((\d+)\s+lignes?\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Audit log PDF export ({m.Groups[1].Value} rows)"),
        (new Regex(@"^Export Excel du journal d'audit\s*\((\d+)\s+lignes?\)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Audit log Excel export ({m.Groups[1].Value} rows)"),

        // Personal-settings notice
        (new Regex(@"^Réglages personnels de\s+(.+),\s*sur cet ordinateur\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Personal settings for {m.Groups[1].Value} on this computer."),

        // Journal-entry detail prefixes ("Pièce : FAC-001", "Report initial : …",
        // "Total Débit : …") — the prefix is the entire composite, so a whole-string
        // match is safe.
        (new Regex(@"^Pièce\s*:\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Ref.: {m.Groups[1].Value}"),
        (new Regex(@"^Report initial\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Opening balance: {m.Groups[1].Value}"),
        (new Regex(@"^Total Débit\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Total Debit: {m.Groups[1].Value}"),
        (new Regex(@"^Total Crédit\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Total Credit: {m.Groups[1].Value}"),
        (new Regex(@"^Débit\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Debit: {m.Groups[1].Value}"),
        (new Regex(@"^Crédit\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Credit: {m.Groups[1].Value}"),
        (new Regex(@"^Solde final\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Closing balance: {m.Groups[1].Value}"),
        (new Regex(@"^Produits\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Income: {m.Groups[1].Value}"),
        (new Regex(@"^Charges\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Expenses: {m.Groups[1].Value}"),

        // Support contact detail — "Contacter le support : …"
        (new Regex(@"^Contacter le support\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            m => $"Contact support: {m.Groups[1].Value}"),
    };

    /// <summary>
    /// Translates a label built at runtime from a known pattern — page counters,
    /// date+time stamps, range labels, and similar composites. Returns false and
    /// leaves the input in <paramref name="englishResult"/> when no pattern matches,
    /// which is always the case for free-text strings the user has typed.
    /// </summary>
    public static bool TryMatchDynamicPattern(string? input, out string englishResult)
    {
        // The out parameter must be assigned before any return, so it is set first to the
        // untouched input; every later exit that finds no match hands the caller back the original
        // text. The null-forgiving operator only silences the nullable warning: when input is
        // null, englishResult comes back null even though its declared type is non-nullable.
        englishResult = input!;
        // Null, empty and whitespace-only inputs return false here without running any regex, so
        // the out value stays exactly as received. This also keeps such inputs away from the
        // permissive patterns near the end of the table, such as the "Pièce" prefix whose trailing
        // group is "(.*)" and can capture nothing.
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Patterns are tried strictly in the order they are declared in DynamicPatterns, and the
        // tuple is deconstructed into the compiled regex and its builder delegate. Because the
        // first success ends the loop, a new pattern that could match the same text as an existing
        // one only wins if it is placed before it. Broad patterns such as "Du (.+?) au (.+)"
        // accept any text between their words, so specific patterns belong above them.
        foreach (var (pattern, builder) in DynamicPatterns)
        {
            // Every pattern starts with ^ and ends with $, so a successful Match means the whole
            // input fits the pattern, not just a fragment. For example, "Page 2 sur 5 (42 entrées
            // au total)" fits the second entry, with groups 1, 2 and 3 holding "2", "5" and "42".
            // "Total Débit : 100" does not fit the plain "Débit" pattern, because ^ pins "Débit"
            // to the first character. It is caught by the "Total Débit" entry instead.
            var match = pattern.Match(input);
            // A failed match leaves englishResult untouched and moves on to the next pattern.
            // Nothing from a partial attempt leaks into the result, so the caller only ever sees
            // either the full input or one builder's complete output.
            if (!match.Success) continue;
            // The builder rebuilds the English sentence around the captured groups, copying their
            // text verbatim: numbers, names, document codes and amounts are never translated.
            // Traced example: "Vente V-12 enregistrée" gives group 1 "V-12" and an empty group 2,
            // so the builder produces "Sale V-12 recorded " and Trim removes the trailing space.
            // The second pattern's match above becomes "Page 2 of 5 (42 total entries)", and
            // "30/04/2026 à 14:30" becomes "30/04/2026 at 14:30".
            englishResult = builder(match);
            // Returning at the first success means later patterns are never evaluated for this
            // input, even if one of them would also match. For a given string, the result
            // therefore depends only on which matching pattern comes first in the table.
            return true;
        }
        // Reached when no pattern matched the whole string, which includes any free text the user
        // typed. englishResult still holds the original input assigned at the top, so a caller can
        // show it unchanged after a false return.
        return false;
    }

}
