/*
 * Pulls changes from the cloud API page by page, writes them into the local database, then records
 * sync progress in the installation settings. The stored cursor is used only when every bootstrap
 * flag is set and the local product table has rows; otherwise the pull starts from the beginning.
 * Products, customers, suppliers and members are applied page by page, each page with its own
 * context. Sales, sales documents and module records are gathered across all pages and applied
 * afterwards in one shared context. Missing media is downloaded next, the installation is updated,
 * and the counts are returned as a CloudPullOutcome.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Helpers;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Téléchargement Cloud → PC local.</summary>
public static partial class CloudPullService
{
    /// <summary>
    /// Passing forceBootstrap as true ignores the stored cursor and forces a full download.
    /// </summary>
    public static async Task<CloudPullOutcome> PullFromCloudAsync(
        CloudApiClient api,
        Func<AppDbContext> dbFactory,
        Action<string>? onProgress,
        CancellationToken ct,
        bool forceBootstrap = false)
    {
        var install = CloudInstallation.Current;
        // Example: if all three flags are true, forceBootstrap is false and LastPullCursorUtc is
        // 1700, only changes after 1700 are requested; if any flag is false, the cursor is null
        // and everything is pulled.
        long? afterCursor = !forceBootstrap && install.SalesSyncBootstrapped && install.ModulesSyncBootstrapped && install.ProductIdentitySyncBootstrapped
            ? install.LastPullCursorUtc
            : null;
        // The pattern "is > 0" is false for both null and zero. When the cursor is positive but
        // the local database has no products, the cursor is dropped so that all data is downloaded
        // again.
        if (afterCursor is > 0)
        {
            await using var cursorDb = dbFactory();
            if (!await cursorDb.Products.AsNoTracking().AnyAsync(ct))
                afterCursor = null;
        }

        var productsApplied = 0;
        var customersApplied = 0;
        var suppliersApplied = 0;
        var salesApplied = 0;
        var documentsApplied = 0;
        var usersChanged = 0;
        var productsReceived = 0;
        var customersReceived = 0;
        var commissioningApplied = false;
        var companyChanged = false;
        User? refreshedUser = null;
        var membersSessionChanged = false;
        // Each page overwrites this with its server time, so it ends as the server time of the
        // last page fetched.
        var syncStart = DateTime.UtcNow;
        // This keeps the highest server timestamp across all pages, and later feeds the pull
        // cursor.
        long maxServerTimestamp = 0;
        // These lists are filled during the page loop and applied only after it ends. By then, the
        // products and customers from every page are already in the database.
        var allSales = new List<CloudPulledSaleDto>();
        var allSalesDocuments = new List<CloudPulledSalesDocumentDto>();
        var allModuleRecords = new List<CloudPulledModuleRecordDto>();
        onProgress?.Invoke("Téléchargement des données depuis le Cloud…");

        var nextOffset = 0;
        var pulledCompletely = false;
        string? refreshedDeviceRole = null;
        string? refreshedDeviceCode = null;
        // Both values are computed once, from the first page's LastStockPushId. The same set is
        // then passed to ApplyProductsAsync on every page.
        HashSet<int>? appliedStockPushIds = null;
        var rejectAllStock = false;
        // This scope lasts until the method returns, so it covers every apply step, including the
        // sale phase after the loop.
        using var variantScope = VariantSync.AllowFallbackVariantScope();
        // If MaxPullPages is reached while the server still reports HasMore, pulledCompletely
        // stays false, and the cursor and bootstrap flags are not advanced.
        for (var page = 0; page < MaxPullPages; page++)
        {
            var result = await api.PullSyncAsync(afterCursor, BatchSize, nextOffset, ct);
            syncStart = result.ServerTimeUtc;
            maxServerTimestamp = Math.Max(maxServerTimestamp, result.ServerTimestampUtc);
            // Device role and code are read only from the first page; the role is trimmed and the
            // code is normalized.
            if (page == 0)
            {
                if (!string.IsNullOrWhiteSpace(result.DeviceRole))
                    refreshedDeviceRole = result.DeviceRole.Trim();
                if (!string.IsNullOrWhiteSpace(result.DeviceCode))
                    refreshedDeviceCode = DocumentNumberingService.NormalizeDeviceCode(result.DeviceCode);
            }

            // A new context is opened for each page and disposed at the end of that iteration.
            await using var db = dbFactory();
            if (page == 0)
            {
                (appliedStockPushIds, rejectAllStock) = await DetectPendingBatchProductIdsAsync(
                    result.LastStockPushId, db, ct);
            }

            // Because && short-circuits, the company profile is applied only on the first page.
            if (page == 0 && ApplyCompanyProfile(
                    db, result.Company, result.TenantName, result.TenantId))
                companyChanged = true;

            if (result.UpdatedProducts.Count > 0)
            {
                // The received count covers every item the server sent, while the applied count is
                // whatever ApplyProductsAsync returns.
                productsReceived += result.UpdatedProducts.Count;
                productsApplied += await ApplyProductsAsync(
                    db, result.UpdatedProducts, ct, appliedStockPushIds);
            }

            if (result.UpdatedCustomers.Count > 0)
            {
                customersReceived += result.UpdatedCustomers.Count;
                customersApplied += await ApplyCustomersAsync(
                    db, result.UpdatedCustomers, ct);
            }

            if (result.UpdatedSuppliers.Count > 0)
            {
                suppliersApplied += await ApplySuppliersAsync(
                    db, result.UpdatedSuppliers, ct);
            }

            if (result.Members.Count > 0)
            {
                // Member update counts are summed across pages. If several pages return a user,
                // the last non-null one is kept.
                var (membersUpdated, memberUser, membersChanged) = await ApplyMembersAsync(
                    db, result.Members, ct);
                usersChanged += membersUpdated;
                if (memberUser != null)
                    refreshedUser = memberUser;
                if (membersChanged)
                    membersSessionChanged = true;
            }

            if (result.UpdatedSales is { Count: > 0 })
                allSales.AddRange(result.UpdatedSales);

            if (result.UpdatedSalesDocuments is { Count: > 0 })
                allSalesDocuments.AddRange(result.UpdatedSalesDocuments);

            if (result.UpdatedModuleRecords is { Count: > 0 })
                allModuleRecords.AddRange(result.UpdatedModuleRecords);

            // Commissioning is considered only on the first page, and only when the server sent
            // it.
            if (page == 0 && result.Commissioning is not null
                && await ApplyCommissioningAsync(db, result.Commissioning, ct))
                commissioningApplied = true;

            if (productsReceived > 0 || customersReceived > 0)
                onProgress?.Invoke($"Téléchargement Cloud : {productsReceived} article(s), {customersReceived} client(s)…");

            if (!result.HasMore)
            {
                pulledCompletely = true;
                break;
            }

            // The server's NextOffset is used only if it moves forward. For example, at offset
            // 400, a NextOffset of 400 or less gives 400 + BatchSize, so the same page is never
            // requested twice.
            nextOffset = result.NextOffset > nextOffset
                ? result.NextOffset
                : nextOffset + BatchSize;
        }

        // When the first-page check set rejectAllStock, IngestNoteCertainsAsync runs once after
        // all pages, using its own contexts from dbFactory.
        if (rejectAllStock)
            await IngestNoteCertainsAsync(dbFactory, ct);

        // The default stats are zeros and false flags. Each phase adds its results with +=.
        CloudModuleApplyStats moduleApplyStats = default;
        // No context is opened when nothing was buffered.
        if (allModuleRecords.Count > 0 || allSales.Count > 0 || allSalesDocuments.Count > 0)
        {
            onProgress?.Invoke("Synchronisation des ventes, stocks, caisse et comptabilité…");
            await using var saleDb = dbFactory();

            // Order on the shared context: the module pre-sale phase, then sales, then sales
            // documents, then the module post-sale phase.
            if (allModuleRecords.Count > 0)
                moduleApplyStats += await CloudModuleSyncPayload.ApplyPreSalePhaseAsync(saleDb, allModuleRecords, ct);

            if (allSales.Count > 0)
                salesApplied += await ApplySalesAsync(saleDb, allSales, ct);

            if (allSalesDocuments.Count > 0)
                documentsApplied += await ApplySalesDocumentsAsync(saleDb, allSalesDocuments, ct);

            if (allModuleRecords.Count > 0)
                moduleApplyStats += await CloudModuleSyncPayload.ApplyPostSalePhaseAsync(saleDb, allModuleRecords, ct);
        }

        // Media download runs even when the pull stopped at MaxPullPages, and its result is
        // discarded.
        _ = await CloudMediaSync.DownloadMissingAsync(api, dbFactory, ct);
        CloudInstallation.Update(install =>
        {
            // The cursor only moves forward, and only after a complete pull: it takes the larger
            // of the stored value and the highest server timestamp seen on any page.
            if (pulledCompletely)
                install.LastPullCursorUtc = Math.Max(install.LastPullCursorUtc ?? 0, maxServerTimestamp);
            // All bootstrap flags are set after a complete pull, so the next run may use the cursor
            // instead of a full download.
            install.SalesSyncBootstrapped |= pulledCompletely;
            install.ModulesSyncBootstrapped |= pulledCompletely;
            install.ProductIdentitySyncBootstrapped |= pulledCompletely;
            // LastPullAtUtc is set only when the server said there was nothing more; stopping at
            // MaxPullPages keeps the previous value.
            if (pulledCompletely)
                install.LastPullAtUtc = syncStart;
            // The device role and code are stored even after an incomplete pull, but only when the
            // first page supplied non-blank values.
            if (!string.IsNullOrWhiteSpace(refreshedDeviceRole))
                install.DeviceRole = refreshedDeviceRole;
            if (!string.IsNullOrWhiteSpace(refreshedDeviceCode))
                install.DeviceCode = refreshedDeviceCode;
        });

        // The arguments are positional, so their order must match the CloudPullOutcome
        // constructor.
        var outcome = new CloudPullOutcome(
            productsApplied,
            customersApplied,
            suppliersApplied,
            usersChanged,
            commissioningApplied,
            refreshedUser,
            membersSessionChanged,
            syncStart,
            salesApplied,
            documentsApplied,
            companyChanged,
            moduleApplyStats.PurchasesUpserted,
            moduleApplyStats.CashUpserted,
            moduleApplyStats.AccountingUpserted,
            moduleApplyStats.MiscOperationsUpserted,
            moduleApplyStats.CreditNotesUpserted,
            moduleApplyStats.StockUpserted,
            moduleApplyStats.DocumentSettingsChanged,
            moduleApplyStats.PosModuleUpserted,
            moduleApplyStats.PosSettingsChanged);
        // The summary is logged only when the outcome reports data changes. The two settings-flag
        // suffixes are appended only when their flags are true.
        if (outcome.HasDataChanges)
            LoggerService.Log("CLOUD", $"Synchronisation descendante appliquée : {productsApplied} article(s), {customersApplied} client(s), {suppliersApplied} fournisseur(s), {salesApplied} vente(s), {documentsApplied} document(s), {moduleApplyStats.PurchasesUpserted} achat(s), {moduleApplyStats.CashUpserted} caisse(s), {moduleApplyStats.AccountingUpserted} écriture(s), {moduleApplyStats.MiscOperationsUpserted} OD, {moduleApplyStats.CreditNotesUpserted} avoir(s), {moduleApplyStats.PosModuleUpserted} élément(s) POS/fidélité, {usersChanged} utilisateur(s){(moduleApplyStats.DocumentSettingsChanged ? ", modèles/apparence documents mis à jour" : string.Empty)}{(moduleApplyStats.PosSettingsChanged ? ", réglages POS mis à jour" : string.Empty)}.");

        return outcome;
    }
}
