using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.Data;

/// <summary>
/// Contexte EF Core principal : base SQLite du dossier de données (gestionnaire.db, ou
/// formation.db en mode formation), tables, ouverture et chaîne de migration du schéma.
/// </summary>
public partial class AppDbContext : DbContext
{
    /// <summary>Version du schéma que cette version du logiciel sait lire et écrire.</summary>
    public const int CurrentSchemaVersion = 50;

    /// <summary>Nom de la vue SQL des dettes fournisseurs (voir EnsureFinanceObjects).</summary>
    public const string SupplierDebtsViewName = "V_SupplierDebts";

    /// <summary>
    /// Vrai pendant la restauration automatique qui suit un échec de migration : InitializeDatabase
    /// ne rouvre alors pas la base.
    /// </summary>
    private static volatile bool _migrationRollbackInProgress;

    /// <summary>Chemin de la base active (production ou formation) dans le dossier de données.</summary>
    public static string DatabasePath => AppEnvironment.DatabasePath;

    public AppDbContext()
    {
    }

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>Contexte indépendant, à libérer par l'appelant (travail en tâche de fond).</summary>
    public static AppDbContext CreateIsolated() => new AppDbContext();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Un contexte construit avec ses options (base temporaire, sauvegarde, formation) garde sa
        // propre source ; sinon la base active du dossier de données.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlite($"Data Source={DatabasePath}");
        }
        optionsBuilder.AddInterceptors(
            ConnectionSettingsInterceptor.Instance,
            SlowQueryInterceptor.Instance,
            DataChangeCommandInterceptor.Instance,
            DataChangeTransactionInterceptor.Instance);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        VariantSync.BeforeSave(this);
        EnforceFiscalRulesAndStampOrigin();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        VariantSync.BeforeSave(this);
        EnforceFiscalRulesAndStampOrigin();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    // ═══ Tables ═══

    // Utilisateurs, paramètres, sécurité
    public DbSet<User> Users => Set<User>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<LoginLockout> LoginLockouts => Set<LoginLockout>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<BackupRecord> BackupRecords => Set<BackupRecord>();
    public DbSet<RestoreTest> RestoreTests => Set<RestoreTest>();
    public DbSet<SchemaVersion> SchemaVersions => Set<SchemaVersion>();

    // Catalogue et stock
    public DbSet<Product> Products => Set<Product>();
    public DbSet<SerialNumber> SerialNumbers => Set<SerialNumber>();
    public DbSet<SerialSaleHistory> SerialSaleHistories => Set<SerialSaleHistory>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<ScrapRecord> ScrapRecords => Set<ScrapRecord>();
    public DbSet<InventoryCount> InventoryCounts => Set<InventoryCount>();
    public DbSet<InventoryCountLine> InventoryCountLines => Set<InventoryCountLine>();
    public DbSet<InventoryCountSerial> InventoryCountSerials => Set<InventoryCountSerial>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();

    // Ventes, caisse, clients
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<SaleInstallment> SaleInstallments => Set<SaleInstallment>();
    public DbSet<CreditNote> CreditNotes => Set<CreditNote>();
    public DbSet<CreditNoteLine> CreditNoteLines => Set<CreditNoteLine>();
    public DbSet<Refund> Refunds => Set<Refund>();
    public DbSet<SalesDocument> SalesDocuments => Set<SalesDocument>();
    public DbSet<SalesDocumentLine> SalesDocumentLines => Set<SalesDocumentLine>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<PosRiskEvent> PosRiskEvents => Set<PosRiskEvent>();
    public DbSet<PosPromotion> PosPromotions => Set<PosPromotion>();
    public DbSet<LoyaltyTransaction> LoyaltyTransactions => Set<LoyaltyTransaction>();
    public DbSet<PackagingDeposit> PackagingDeposits => Set<PackagingDeposit>();
    public DbSet<CustomerReminder> CustomerReminders => Set<CustomerReminder>();
    public DbSet<SalesObjective> SalesObjectives => Set<SalesObjective>();

    // Achats et fournisseurs
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierContact> SupplierContacts => Set<SupplierContact>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<PurchaseReception> PurchaseReceptions => Set<PurchaseReception>();
    public DbSet<PurchaseReceptionLine> PurchaseReceptionLines => Set<PurchaseReceptionLine>();
    public DbSet<PurchaseReceptionFee> PurchaseReceptionFees => Set<PurchaseReceptionFee>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();
    public DbSet<SupplierPaymentAllocation> SupplierPaymentAllocations => Set<SupplierPaymentAllocation>();
    public DbSet<SupplierReturn> SupplierReturns => Set<SupplierReturn>();
    public DbSet<SupplierReturnLine> SupplierReturnLines => Set<SupplierReturnLine>();
    public DbSet<SupplierCreditNote> SupplierCreditNotes => Set<SupplierCreditNote>();
    public DbSet<SupplierCreditNoteLine> SupplierCreditNoteLines => Set<SupplierCreditNoteLine>();
    public DbSet<SupplierCreditAllocation> SupplierCreditAllocations => Set<SupplierCreditAllocation>();
    public DbSet<SupplierRefundReceived> SupplierRefundsReceived => Set<SupplierRefundReceived>();
    public DbSet<SupplierDebtRow> SupplierDebts => Set<SupplierDebtRow>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();

    // Comptabilité
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Journal> Journals => Set<Journal>();
    public DbSet<FiscalYear> FiscalYears => Set<FiscalYear>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<AccountingSetting> AccountingSettings => Set<AccountingSetting>();
    public DbSet<PeriodClosure> PeriodClosures => Set<PeriodClosure>();
    public DbSet<DocumentCounter> DocumentCounters => Set<DocumentCounter>();
    public DbSet<OperationNature> OperationNatures => Set<OperationNature>();
    public DbSet<MiscOperation> MiscOperations => Set<MiscOperation>();
    public DbSet<MiscOperationLine> MiscOperationLines => Set<MiscOperationLine>();
    public DbSet<MiscOperationAttachment> MiscOperationAttachments => Set<MiscOperationAttachment>();
    public DbSet<RecurringOperation> RecurringOperations => Set<RecurringOperation>();

    // Rapports, import, mise en service, synchronisation
    public DbSet<GeneratedReport> GeneratedReports => Set<GeneratedReport>();
    public DbSet<ReportFavorite> ReportFavorites => Set<ReportFavorite>();
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();
    public DbSet<ImportBatchRecord> ImportBatchRecords => Set<ImportBatchRecord>();
    public DbSet<ImportMapping> ImportMappings => Set<ImportMapping>();
    public DbSet<GoLive> GoLives => Set<GoLive>();
    public DbSet<OpeningDraftLine> OpeningDraftLines => Set<OpeningDraftLine>();
    public DbSet<OpeningBalanceItem> OpeningBalanceItems => Set<OpeningBalanceItem>();
    public DbSet<ParallelCheck> ParallelChecks => Set<ParallelCheck>();
    public DbSet<GoLiveChecklistItem> GoLiveChecklistItems => Set<GoLiveChecklistItem>();
    public DbSet<OutboxEventRow> OutboxEvents => Set<OutboxEventRow>();
    public DbSet<CloudStateRow> CloudStates => Set<CloudStateRow>();

    /// <summary>
    /// Lignes d'import supprimables avec leur lot : l'historique d'un lot disparaît avec lui.
    /// </summary>
    private static void ConfigurerSupprimableImport(EntityTypeBuilder<ImportBatchRecord> e)
    {
        e.Property(x => x.EntityType).IsRequired();
        e.Property(x => x.Action).IsRequired();
        e.HasIndex(x => x.BatchId);
        e.HasIndex(x => new { x.EntityType, x.EntityId });
        e.HasOne(x => x.Batch).WithMany().HasForeignKey(x => x.BatchId).OnDelete(DeleteBehavior.Cascade);
    }

    /// <summary>
    /// Chaîne de migration du schéma, dans l'ordre des versions. Chaque étape est idempotente
    /// (CREATE … IF NOT EXISTS, colonnes ajoutées seulement si absentes, INSERT OR IGNORE de sa
    /// ligne SchemaVersions, reprises de données limitées à leur premier passage) : la chaîne
    /// complète tourne à chaque démarrage et ne change rien sur une base à jour. Aucune
    /// transaction n'est ouverte ici : InitializeDatabase restaure la sauvegarde préalable en cas
    /// d'échec.
    /// </summary>
    public static void MigrateSchema(AppDbContext context)
    {
        // Une base antérieure au registre des versions (aucune ligne SchemaVersions) reçoit
        // les reprises de données des étapes 17 et 18.
        int storedVersion = StoredSchemaVersion(context);

        DropLegacyPurchaseOrderColumns(context);
        if (storedVersion < 21)
        {
            MigrateStep17AData(context);
            MigrateStep17BData(context);
            MigrateStep18Data(context);
        }
        MigrateStep20B(context);
        MigrateStep21A(context);

        // Plan comptable et journaux par défaut avant les étapes qui complètent des comptes
        // isolés (chaque groupe n'est semé que si sa table est vide).
        SeedAccountingData(context);

        MigrateStep21B(context);
        MigrateStep23(context);
        MigrateStep24(context);
        MigrateStep24B(context);
        MigrateStep24C(context);
        MigrateStep24D(context);
        MigrateStep24F(context);
        MigrateStep27(context);
        MigrateStep29B(context);
        MigrateStep30(context);
        MigrateStep31(context);
        MigrateStep32(context);
        MigrateStep33(context);
        MigrateStep34(context);
        MigrateStep35(context);
        MigrateStep36(context);
        MigrateStep37(context);
        MigrateStep38(context);
        MigrateStep39(context);
        MigrateStep40(context);
        MigrateStep41(context);
        MigrateStep42(context);
        MigrateStep43(context);
        MigrateStep44(context);
        MigrateStep45(context);
        MigrateStep46(context);
        MigrateStep47(context);
        MigrateStep48(context);
        MigrateStep49(context);
        MigrateStep50(context);

        AddRecentColumns(context);
        NormalizeSupplierNameKeys(context);
        EnsureFinanceObjects(context);
        EnsureReportIndexes(context);
        EnsureStockMovementTriggers(context);

        // Filet : colonnes et tables du modèle qu'aucune étape n'a créées.
        EnsureModelSchema(context);

        // « Client comptant » : le client système du comptoir, choisi par défaut à chaque vente.
        if (!context.Customers.Any(c => c.Nom.ToLower() == "client comptant"))
        {
            context.Customers.Add(new Customer { Nom = "Client comptant" });
            context.SaveChanges();
        }
        context.ChangeTracker.Clear();
    }
}
