using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>
/// Outil de formation : réinitialise le fonctionnement de l'entreprise — ventes, achats, stocks,
/// caisses, écritures, rapports et catalogue — pour repartir proprement après les essais. Les
/// paramètres de l'entreprise, les **utilisateurs**, le plan comptable et le journal d'audit sont
/// conservés. Réservé aux administrateurs, en base de formation ou tant que la mise en service
/// n'est pas validée.
/// </summary>
public static class DataResetService
{
    /// <summary>
    /// Tables opérationnelles effacées, catalogue et fournisseurs compris.
    /// </summary>
    private static readonly string[] ClearedTables =
    {
        "JournalLines", "JournalEntries",
        "GeneratedReports", "SerialSaleHistory", "ImportBatchRecords", "ImportBatches",
        "ParallelChecks", "GoLiveChecklistItems", "OpeningDraftLines", "GoLive",
        "MiscOperationAttachments", "MiscOperationLines", "MiscOperations", "RecurringOperations",
        "SupplierRefundsReceived", "SupplierCreditAllocations", "SupplierCreditNoteLines",
        "SupplierCreditNotes", "SupplierReturnLines", "SupplierReturns",
        "SupplierPaymentAllocations", "SupplierPayments", "Expenses",
        "StockTransfers", "ScrapRecords", "StockAdjustments",
        "InventoryCountLots", "InventoryCountSerials", "InventoryCountLines", "InventoryCounts",
        "SalesDocumentLines", "SalesDocuments", "Refunds", "CreditNoteLines", "CreditNotes", "Payments",
        "OpeningBalanceItems", "SaleInstallments", "CustomerReminders",
        "StockMovementLots", "StockConsumptions", "SaleLineOptions", "SaleLines", "Sales",
        "PurchaseReceptionFees", "PurchaseReceptionLines", "PurchaseReceptions",
        "PurchaseLines", "PurchaseOrderLines", "PurchaseOrders",
        "PosPromotions", "PosRiskEvents", "PackagingDeposits", "LoyaltyTransactions",
        "CashMovements", "CashSessions", "StockMovements", "ProductLots", "SerialNumbers",
        "SupplierContacts", "Suppliers",
        "ProductComponents", "ProductOptionGroupLinks", "OptionChoices", "OptionGroups",
        "ProductVariantValues", "ProductVariants",
        "ProductAttributeLinks", "Products", "ProductImages",
        "ReferenceSequences", "DocumentCounters", "PeriodClosures",
    };

    /// <summary>
    /// Tables qui comptent délibérément parmi les données conservées (classées par choix, pas
    /// oubliées). Une table ni ici ni dans <see cref="ClearedTables"/> qui contient des données
    /// fait échouer la réinitialisation : un module ajouté sans avoir été rangé ne part jamais à l'oubli.
    /// </summary>
    private static readonly HashSet<string> KeptTables = new(StringComparer.OrdinalIgnoreCase)
    {
        // L'entreprise et la comptabilité
        "Users", "Settings", "Accounts", "Journals", "AccountingSettings",
        // Le référentiel
        "ExpenseCategories", "OperationNatures", "ImportMappings", "ReportFavorites", "Customers",
        // Les exercices repartent d'un exercice courant neuf
        "FiscalYears",
        // Plomberie, historiques et structure
        "sqlite_sequence", "__EFMigrationsHistory",
        "AuditLogs", "BackupRecords", "RestoreTests", "SchemaVersions", "LoginLockouts",
        // Catalogue de base et entrepôts
        "ProductCategories", "ProductUnits", "ProductAttributes", "ProductAttributeValues",
        "Warehouses",
        // Mémoire de coordination inter-postes (file d'état cloud)
        "outbox_events", "cloud_state",
        "SalesObjectives",
    };

    /// <summary>Mot de confirmation attendu, afin d'éviter tout effacement accidentel.</summary>
    public const string ConfirmationWord = "RÉINITIALISER";

    /// <summary>Message renvoyé à un utilisateur qui ne peut pas gérer la mise en service.</summary>
    public const string AdminOnlyMessage = "Accès refusé : seul un administrateur peut réinitialiser les données.";

    /// <summary>Message renvoyé une fois la mise en service validée.</summary>
    public const string LockedMessage = "La mise en service est validée : la réinitialisation est définitivement désactivée sur la base réelle.";

    /// <summary>Seul un administrateur actif peut lancer la réinitialisation.</summary>
    public static bool CanReset(User? user) => user is { Actif: true, CanManageGoLive: true };

    /// <summary>
    /// La réinitialisation n'est ouverte qu'en base de formation, ou en l'absence de mise en
    /// service validée ; un verrou définitif la ferme sur une base déjà en production.
    /// </summary>
    public static async Task<bool> IsAvailableAsync(AppDbContext db, bool? formationMode = null)
    {
        // An explicit formationMode overrides the process-wide environment flag; in training mode
        // the go-live validation is never consulted.
        bool formation = formationMode ?? AppEnvironment.IsFormation;
        return formation || !await GoLiveService.IsValidatedAsync(db);
    }

    /// <summary>
    /// Effectue la réinitialisation après avoir contrôlé les droits, la confirmation et la
    /// disponibilité de l'outil. Une sauvegarde est prise <b>avant</b> tout effacement ; si elle
    /// échoue, rien n'est modifié.
    /// </summary>
    public static async Task<DataResetResult> ResetAsync(
        AppDbContext db, User? user, string confirmation, bool? formationMode = null)
    {
        // Checks run in order of cost: rights and confirmation first, so a refused call never
        // queries the database or takes a backup.
        if (!CanReset(user))
            throw new UnauthorizedAccessException(AdminOnlyMessage);

        // Null confirmation counts as empty, and surrounding spaces and letter case are ignored,
        // so " réinitialiser " is accepted.
        if (!string.Equals((confirmation ?? string.Empty).Trim(), ConfirmationWord,
                StringComparison.OrdinalIgnoreCase))
            throw new GoLiveException("Pour réinitialiser, saisissez le mot « " + ConfirmationWord + " ».");

        // Resolved once here and passed on explicitly, so the availability check and the log
        // message use the same mode.
        bool formation = formationMode ?? AppEnvironment.IsFormation;
        if (!await IsAvailableAsync(db, formation))
            throw new GoLiveException(LockedMessage);

        // Le contexte peut déjà suivre des entités de l'interface : on repart d'un suivi vide
        // avant la sauvegarde préalable.
        db.ChangeTracker.Clear();
        // The backup is taken before any deletion; if it throws, nothing below runs and the data
        // stays untouched.
        string backupPath = await BackupService.CreateNamedBackupAsync(
            $"avant-reinitialisation_{DateTime.Now:yyyyMMdd_HHmmss}", db);

        // Report paths must be read before ClearAsync empties GeneratedReports, otherwise the
        // files could no longer be found.
        var reportFiles = await db.GeneratedReports.AsNoTracking()
            .Select(g => g.CheminFichier).ToListAsync();

        // If ClearAsync throws, its transaction is rolled back and no report file is deleted,
        // because the loop below is never reached.
        await ClearAsync(db);

        int deletedFiles = 0;
        // Blank paths are skipped and duplicates are removed ignoring case, so each file is
        // counted at most once.
        foreach (string file in reportFiles.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A file that cannot be deleted is only logged; the database is already committed, so
            // the reset still counts as done.
            try
            {
                // A file that is already missing is skipped and not counted in deletedFiles.
                if (!File.Exists(file)) continue;
                File.Delete(file);
                deletedFiles++;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "DataResetService - fichier de rapport");
            }
        }

        const string action = "REINITIALISATION";
        // user cannot be null here, because CanReset already rejected a null user.
        LoggerService.Log(action,
            $"Données opérationnelles et catalogue effacés{(formation ? " (base de formation)" : string.Empty)} par {user!.Nom} (#{user.Id}). " +
            $"Entreprise, paramètres, utilisateurs, plan comptable et correspondances conservés. {deletedFiles} fichier(s) de rapport supprimé(s). Sauvegarde préalable : {backupPath}");

        return new DataResetResult { BackupPath = backupPath, DeletedReportFiles = deletedFiles };
    }

    /// <summary>
    /// Efface dans une seule transaction toutes les tables opérationnelles présentes, le
    /// catalogue compris, et tous les clients hors « Client comptant », puis recrée un exercice
    /// courant ouvert. Si une table non classée contient des données, la transaction est
    /// abandonnée et rien n'est modifié.
    /// </summary>
    internal static async Task ClearAsync(AppDbContext db)
    {
        // Le contexte peut arriver avec des entités suivies : on repart d'un suivi vide, seul
        // l'exercice ajouté plus bas sera enregistré.
        db.ChangeTracker.Clear();

        // Every statement below shares this transaction; any exception before the commit disposes
        // it uncommitted, so nothing is erased.
        await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync();

        // Tables réellement présentes dans la base.
        var exists = (await db.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
            .ToListAsync()).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Les déclencheurs fiscaux refusent tout effacement brut : on les retire le temps des
        // suppressions, puis on les rétablit dans tous les cas.
        AppDbContext.DropFiscalTriggers(db);
        try
        {
            // Only tables present in this database are touched. ClearedTables lists dependent
            // tables before their parents, for example lines before documents.
            foreach (string table in ClearedTables.Where(exists.Contains))
                await db.Database.ExecuteSqlRawAsync($"DELETE FROM \"{table}\"");
        }
        finally
        {
            // The triggers are restored even when a DELETE fails, so the database is never left
            // without its fiscal protections.
            AppDbContext.EnsureFiscalTriggers(db);
            AppDbContext.EnsureStockMovementTriggers(db);
        }

        // « Client comptant » reste : c'est le client du comptoir, utilisé par défaut à chaque
        // vente. Tous les autres clients sont effacés.
        await db.Database.ExecuteSqlRawAsync("DELETE FROM Customers WHERE LOWER(Nom) <> 'client comptant'");

        // Les exercices repartent d'un exercice courant neuf et le verrouillage de période est levé.
        await db.Database.ExecuteSqlRawAsync("DELETE FROM FiscalYears");
        // Without this, an old lock date would keep the new fiscal year closed to entries.
        await db.Database.ExecuteSqlRawAsync("UPDATE AccountingSettings SET DateVerrouillage = NULL");
        // La file d'état cloud est conservée, mais signale qu'une nouvelle base de référence
        // doit être envoyée.
        if (exists.Contains("cloud_state"))
            await db.Database.ExecuteSqlRawAsync("UPDATE cloud_state SET baseline_pending = 1 WHERE enabled = 1");

        // Garde-fou : une table ni conservée ni effacée qui contient des données interrompt la
        // réinitialisation au lieu d'être oubliée en silence.
        var forgotten = new List<string>();
        // Internal sqlite_ tables are excluded even when they are not listed in KeptTables.
        foreach (string table in exists.Where(t
                     => !KeptTables.Contains(t)
                     && !ClearedTables.Contains(t, StringComparer.OrdinalIgnoreCase)
                     && !t.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)))
        {
            // The check comes after the deletions but before the commit, so throwing here still
            // rolls back everything erased above.
            if (await db.Database.SqlQueryRaw<int>($"SELECT COUNT(*) AS Value FROM \"{table}\"").FirstAsync() > 0)
                forgotten.Add(table);
        }
        // Empty unclassified tables are tolerated; only tables holding data stop the reset.
        if (forgotten.Count > 0)
            throw new GoLiveException(
                "Réinitialisation interrompue, rien n'a été effacé : la table « " + string.Join(" », « ", forgotten)
                + " » n'est pas prise en compte.");

        // Les compteurs AUTOINCREMENT des tables vidées repartent à zéro, comme une base neuve.
        // AuditLogs et BackupRecords gardent leur propre historique.
        string[] counted = ClearedTables.Append("FiscalYears")
            .Where(exists.Contains).Select(t => $"'{t}'").ToArray();
        // counted cannot be empty, because FiscalYears was used just above and must exist.
        await db.Database.ExecuteSqlRawAsync(
            "DELETE FROM sqlite_sequence WHERE name IN (" + string.Join(", ", counted) + ")");

        // Exercice de départ : l'année en cours, ouvert, de sorte que la saisie est ouverte d'emblée.
        int year = DateTime.Today.Year;
        // With year 2025, this creates "Exercice 2025" from 1 January to 31 December, with status
        // Ouvert.
        db.FiscalYears.Add(new FiscalYear
        {
            Libelle = $"Exercice {year}",
            DateDebut = new DateTime(year, 1, 1),
            DateFin = new DateTime(year, 12, 31),
            Statut = "Ouvert",
        });

        // SaveChanges runs inside the open transaction, so the new fiscal year is committed
        // together with the deletions.
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        // On rend à l'appelant un contexte sans suivi.
        db.ChangeTracker.Clear();
    }
}

/// <summary>Résultat d'une réinitialisation des données de formation.</summary>
public sealed class DataResetResult
{
    /// <summary>Sauvegarde prise juste avant l'effacement.</summary>
    public string BackupPath { get; init; } = string.Empty;

    /// <summary>Nombre de fichiers de rapport supprimés du disque.</summary>
    public int DeletedReportFiles { get; init; }
}
