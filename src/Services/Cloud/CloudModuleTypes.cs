namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Types de modules reconnus dans les lots espace boutique (§6.7.1).</summary>
public static class CloudModuleTypes
{
    /// <summary>
    /// These strings are the module type names carried in the cloud batches; renaming one breaks
    /// matching with data already exchanged.
    /// </summary>
    public const string Account = "Account";
    public const string FiscalYear = "FiscalYear";
    public const string OperationNature = "OperationNature";
    public const string CashSession = "CashSession";
    public const string PurchaseOrder = "PurchaseOrder";
    public const string Expense = "Expense";
    public const string SupplierPayment = "SupplierPayment";
    public const string CustomerPayment = "CustomerPayment";
    public const string CreditNote = "CreditNote";
    public const string JournalEntry = "JournalEntry";
    // Générations ultérieures (§6.8.2 à §6.8.4) : stock, dépenses courantes
    // (MiscOperation) et paramètres de documents.
    public const string MiscOperation = "MiscOperation";
    // Composantes de vente : frais, remise, arrondi, mode de finalisation.
    public const string SaleExtras = "SaleExtras";
    // Retours fournisseurs et notes fournisseur, ancrés sur le fournisseur par
    // l'identifiant stable du cloud.
    public const string SupplierReturn = "SupplierReturn";
    /// <summary>
    /// Supplier returns, supplier credit notes and supplier refunds are anchored to the supplier by
    /// the cloud's stable identifier, not by a local key.
    /// </summary>
    public const string SupplierCreditNote = "SupplierCreditNote";
    // Remboursements fournisseurs d'un poste distant (acompte rendu ou avoir
    // monétisé), ancrés sur le fournisseur par l'identifiant stable du cloud.
    public const string SupplierRefund = "SupplierRefund";
    public const string ScrapRecord = "ScrapRecord";
    public const string RecurringOperation = "RecurringOperation";
    public const string InventoryCount = "InventoryCount";
    public const string StockMovement = "StockMovement";
    public const string AccountingSetting = "AccountingSetting";
    public const string PeriodClosure = "PeriodClosure";
    public const string DocumentSetting = "DocumentSetting";
    // Univers caisse / POS distinct (cloud-pull §6.11.4) : réglages, prises de service,
    // tarifs spécifiques, promotions, risques, fidélité, relances, objectifs,
    // paiements échelonnés, certification fiscale des ventes/avoirs, profils clients,
    // entrepôts, transferts, mouvements de fidélité, consignes.
    public const string PosSetting = "PosSetting";
    /// <summary>
    /// The point-of-sale types form a separate family; their applied counts go into
    /// PosModuleUpserted rather than the general counters.
    /// </summary>
    public const string UserPosQuickAuth = "UserPosQuickAuth";
    public const string PosRiskEvent = "PosRiskEvent";
    public const string ProductPricingTier = "ProductPricingTier";
    public const string PosPromotion = "PosPromotion";
    public const string CustomerLoyaltyProfile = "CustomerLoyaltyProfile";
    public const string CustomerReminder = "CustomerReminder";
    public const string SalesObjective = "SalesObjective";
    public const string SaleInstallmentPlan = "SaleInstallmentPlan";
    public const string SaleFiscalCertification = "SaleFiscalCertification";
    public const string CreditNoteFiscalCertification = "CreditNoteFiscalCertification";
    public const string CustomerFiscalProfile = "CustomerFiscalProfile";
    public const string Warehouse = "Warehouse";
    public const string StockTransfer = "StockTransfer";
    /// <summary>
    /// Loyalty transactions and loyalty profiles are separate module types and are counted
    /// separately when applied.
    /// </summary>
    public const string LoyaltyTransaction = "LoyaltyTransaction";
    // Consignes d'emballage réutilisables.
    public const string PackagingDeposit = "PackagingDeposit";

    /// <summary>
    /// Modules appliqués à chaque clic Charger pendant la phase de préparation
    /// (§6.7.1) : ils n'ont pas d'entrée correspondante dans le pavé local, donc
    /// de ligne dans SyncLog — sans traitement dédié, ils seraient recapturés et
    /// retéléchargés à l'infini.
    /// </summary>
    public static bool IsPreSalePhase(string moduleType) =>
        moduleType == Account || moduleType == FiscalYear ||
        moduleType == OperationNature || moduleType == CashSession;
}

/// <summary>Nombre d'opérations appliquées localement, par famille (§6.7.1 e, lot vuecomptable).</summary>
public readonly record struct CloudModuleApplyStats(int PurchasesUpserted, int CashUpserted,
    int AccountingUpserted, int MiscOperationsUpserted, int CreditNotesUpserted, int StockUpserted = 0,
    // Le reçu de la facture a pu changer (nom, téléphone, ICE…) : le rendu du modèle a besoin du rafraîchissement.
    bool DocumentSettingsChanged = false,
    // Lot caisse POS (cloud-pull §6.11.4) : paramètres caisse + entités dédiées.
    int PosModuleUpserted = 0, bool PosSettingsChanged = false)
{
    /// <summary>
    /// Combining two batches sums every counter and ORs the two flags, so a settings change seen in
    /// any batch still triggers the refresh; for example 3 and 2 purchases give 5, and false with
    /// true gives true.
    /// </summary>
    public static CloudModuleApplyStats operator +(CloudModuleApplyStats a, CloudModuleApplyStats b) =>
        new(a.PurchasesUpserted + b.PurchasesUpserted, a.CashUpserted + b.CashUpserted,
            a.AccountingUpserted + b.AccountingUpserted, a.MiscOperationsUpserted + b.MiscOperationsUpserted,
            a.CreditNotesUpserted + b.CreditNotesUpserted, a.StockUpserted + b.StockUpserted,
            a.DocumentSettingsChanged || b.DocumentSettingsChanged,
            a.PosModuleUpserted + b.PosModuleUpserted, a.PosSettingsChanged || b.PosSettingsChanged);
}
