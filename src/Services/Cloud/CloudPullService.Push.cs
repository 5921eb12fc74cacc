/*
 * Sends this workstation's local data to the cloud in one pass. If no stock lot is pending, unsent
 * stock movements are first frozen into a lot whose id and batch count are saved in the
 * installation settings. One database context is then used to read products, customers, suppliers,
 * finished sales, commercial documents, the company profile, the commissioning state, last logins
 * and module records. Drafts and module keys that were synced before but have since disappeared
 * become tombstones. The whole payload is hashed so an unchanged push is skipped unless forced.
 * Otherwise the lists go out in BatchSize chunks across sequential requests, and the stored sync
 * state is updated only after the last request.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudPullService
{
    /// <summary>
    /// Fige une passe de stock une seule fois (le lot en attente est réutilisé
    /// tant qu'il n'a pas été transmis), puis pousse le catalogue, les ventes,
    /// les documents commerciaux et les modules de ce poste vers le cloud.
    /// </summary>
    public static async Task<bool> PushAsync(
        CloudApiClient api,
        Func<AppDbContext> dbFactory,
        bool force,
        CancellationToken ct)
    {
        // Poste de formation : hors périmètre cloud.
        if (AppEnvironment.IsFormation) return false;

        // IMPORTANT : on fige d'abord les mouvements de stock non transmis (lot
        // scellé et persisté sur ce poste), que ce poste soit ou non maître.
        // Sinon, dès que la caisse OL change de poste, l'ancien maître ne peut
        // plus freezer ses ventes et son stock diverge définitivement.
        var cloud = CloudInstallation.Current;
        // isMaster decides whether the company profile and the commissioning state are sent, is
        // passed to module collection, and feeds the empty-push check further down. The
        // workstation identity that follows uses the trimmed DeviceCode when present. Otherwise it
        // takes up to the first 8 characters of the trimmed DeviceId, so "  abcdef123456" gives
        // "abcdef12" and "abc" stays "abc". With neither set it is "LOCAL".
        var isMaster = CloudSync.IsPrincipalWorkstation(cloud);
        // Identité du poste transmise avec les enregistrements des modules.
        var produitChoc = !string.IsNullOrWhiteSpace(cloud.DeviceCode)
            ? cloud.DeviceCode.Trim()
            : (!string.IsNullOrWhiteSpace(cloud.DeviceId)
                ? cloud.DeviceId.Trim()[..Math.Min(8, cloud.DeviceId.Trim().Length)]
                : "LOCAL");

        // A non-null id here means an earlier run froze a lot but never reached the final Update
        // that clears it. That lot is reused as is and no new freeze happens, so the same
        // movements are never frozen twice.
        var pendingPushId = cloud.PendingStockPushId;
        var pendingCount = cloud.PendingStockBatchCount;

        List<Product> products;
        List<CloudCatalogProductPushDto> productDtos;
        List<CloudCatalogCustomerPushDto> customerDtos;
        List<CloudCatalogSupplierPushDto> supplierDtos;
        List<CloudCatalogSalePushDto> saleDtos;
        List<CloudCatalogSalesDocumentPushDto> salesDocDtos;
        List<string> currentDraftUids;
        CloudCatalogCompanyPushDto? companyPush;
        CloudCommissioningDto? commissioningPush;
        List<CloudMemberLoginPushDto> memberLogins;
        List<CloudCatalogModuleRecordPushDto> miscPush;
        List<string> miscDraftKeys, recurringKeys, posPromoKeys;

        await using (var ctx = dbFactory())
        {
            if (pendingPushId == null)
            {
                var frozen = await FreezeStockDeltasAsync(ctx, ct);
                if (frozen > 0)
                {
                    pendingPushId = Guid.NewGuid().ToString("N");
                    // This is a ceiling division, so every frozen item falls in a tagged request.
                    // With frozen = 250 and a BatchSize of 100, (250 + 99) / 100 = 3 batches.
                    pendingCount = (frozen + BatchSize - 1) / BatchSize;
                    // The lambda below captures these locals rather than the variables that are
                    // reassigned inside the enclosing branch.
                    var id = pendingPushId;
                    var count = pendingCount;
                    // The lot is persisted before anything is sent. If a request fails later, the
                    // next run finds the same id and count and resends the lot under the same
                    // tags.
                    CloudInstallation.Update(i =>
                    {
                        i.PendingStockPushId = id;
                        i.PendingStockBatchCount = count;
                    });
                }
            }

            var catalogUnits = await Catalog.CatalogService.GetUnitsAsync(ctx, includeArchived: true);
            // Products are loaded with their category and its parent, which are needed for
            // Category.FullName in the DTOs.
            var produtgSet = await ctx.Products.AsNoTracking().Include(p => p.Category).ThenInclude(c => c!.Parent).OrderBy(p => p.Id).ToListAsync(ct);
            // Products with a nonzero CloudStockPending get sort key 0 and the rest get 1, with Id
            // order kept inside each group. Pending stock therefore lands in the earliest product
            // chunks, which are the requests tagged with the stock lot. For example, ids 1, 2, 3
            // where only 3 is pending are sent as 3, 1, 2.
            products = produtgSet
                .OrderBy(p => p.CloudStockPending == 0 ? 1 : 0)
                .ThenBy(p => p.Id)
                .ToList();

            // Null text fields are sent as empty strings, and the stock delta for each product
            // comes from StockDeltaFor.
            productDtos = products.Select(p => new CloudCatalogProductPushDto(
                p.Reference, p.CodeBarre ?? string.Empty, p.Name, p.Marque ?? string.Empty,
                p.Category?.FullName ?? string.Empty, p.UniteMesure, p.ItemType,
                p.Emplacement ?? string.Empty, p.Description ?? string.Empty,
                p.TauxTva, p.Price, p.PrixAchat, p.PrixVenteMin,
                p.Quantity, p.StockMinimum,
                p.CanBeSold, p.CanBePurchased, p.TracksSerialNumbers, p.TracksLots,
                p.DecimalesQuantite, p.DureeGarantieMois, p.IsArchived,
                StockDeltaFor(p))).ToList();

            // All customers are loaded, then the one named "Client comptant" is dropped in memory,
            // compared after trimming and ignoring case. A null credit limit is sent as 0, and the
            // inactive flag is the negation of Actif.
            customerDtos = (await ctx.Customers.AsNoTracking().OrderBy(c => c.Id).ToListAsync(ct))
                .Where(c => !string.Equals(c.Nom?.Trim(), "Client comptant", StringComparison.OrdinalIgnoreCase))
                .Select(c => new CloudCatalogCustomerPushDto(
                    c.Nom, c.Telephone, c.Email, c.Adresse,
                    c.PlafondCredit ?? 0m, c.Notes, !c.Actif,
                    c.Type, c.Ncc, c.Rccm, c.RegimeImposition, c.CustomerUid, c.DelaiPaiementJours))
                .ToList();

            // The contact name sent is the first non-blank contact name in contact Id order, or
            // null when no contact has one.
            supplierDtos = (await ctx.Suppliers.AsNoTracking().Include(s => s.Contacts).OrderBy(s => s.Id).ToListAsync(ct))
                .Select(s => new CloudCatalogSupplierPushDto(
                    s.Name,
                    s.Contacts.OrderBy(c => c.Id).Select(c => c.Nom).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
                    s.Telephone, s.Email, s.Adresse, s.NCC, s.Notes, s.IsArchived, s.SupplierUid,
                    s.RCCM ?? string.Empty, s.ConditionsPaiement ?? string.Empty,
                    s.DelaiLivraisonJours, s.Ville ?? string.Empty, s.Pays ?? string.Empty,
                    s.DomaineActivite ?? string.Empty, s.SiteWeb ?? string.Empty, s.Statut ?? string.Empty))
                .ToList();

            // Ventes : on inclut les lignes pour que le cloud et les autres postes aient tout le détail
            var saleEntities = await ctx.Sales.AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Vendeur)
                .Include(s => s.CashSession)
                .Include(s => s.Lines)
                .ThenInclude(l => l.Product)
                .AsSplitQuery()
                .Where(s => s.Statut != "Brouillon" && !string.IsNullOrEmpty(s.Numero))
                .OrderBy(s => s.Id)
                .ToListAsync(ct);

            // A blank SaleUid is sent as null, a blank payment mode becomes "Espèces", and a
            // default CreatedAtUtc falls back to the sale date.
            saleDtos = saleEntities.Select(s =>
            {
                var uid = string.IsNullOrWhiteSpace(s.SaleUid) ? null : s.SaleUid;
                // Each line prefers CoutUnitaire when it is positive, else CoutAchatUnitaire. It
                // prefers TotalTTC when positive, else TotalLigne. The name falls back to the
                // product's name and then to "Article".
                return new CloudCatalogSalePushDto(
                    uid, s.Numero, ToUtc(s.DateVente), s.TotalHT, s.Remise, s.TotalTVA, s.Total, s.MontantPaye,
                    s.Statut, string.IsNullOrWhiteSpace(s.ModePaiement) ? "Espèces" : s.ModePaiement,
                    s.Vendeur?.DisplayName ?? s.CreatedByUserName ?? string.Empty,
                    s.Customer?.Nom ?? s.NomClient, s.Customer?.Telephone,
                    null,
                    s.DateEcheance.HasValue ? ToUtc(s.DateEcheance.Value) : null,
                    s.ConditionsLivraison, s.ReferenceBonCommande, s.ReferenceBonLivraison,
                    s.OriginDeviceCode, s.OriginDeviceName,
                    s.CreatedByUserName ?? s.Vendeur?.DisplayName,
                    s.CreatedAtUtc == default ? ToUtc(s.DateVente) : ToUtc(s.CreatedAtUtc),
                    s.MentionExonerationTva,
                    s.Lines.OrderBy(l => l.Id).Select(l => new CloudCatalogSaleItemPushDto(
                        l.ProductId.ToString(),
                        l.ProductReference ?? l.Product?.Reference,
                        !string.IsNullOrWhiteSpace(l.ProductName) ? l.ProductName : (l.Product?.Name ?? "Article"),
                        l.Product?.CodeBarre,
                        l.Quantite, l.PrixUnitaire,
                        l.CoutUnitaire > 0 ? l.CoutUnitaire : l.CoutAchatUnitaire,
                        l.TauxTva, l.Remise, l.TotalHT, l.TotalTVA,
                        l.TotalTTC > 0 ? l.TotalTTC : l.TotalLigne)).ToList(),
                    s.CashSession?.Numero);
            }).ToList();

            // Documents commerciaux (hors factures de vente validées) : attribue un
            // identifiant partagé à ceux qui n'en ont pas encore.
            var allDocs = await ctx.SalesDocuments
                .Where(d => (d.TypeDocument != "Facture de vente" || d.EstBrouillon)
                         && (d.DocumentUid == null || d.DocumentUid == ""))
                .ToListAsync(ct);

            // This query is tracked, unlike the others, so SaveChangesAsync writes the new ids. It
            // uses the same type filter as the read below, so those documents already carry their
            // DocumentUid when read again.
            if (allDocs.Count > 0)
            {
                // Document ids use the hyphenated "D" format, while the stock lot id uses "N".
                foreach (var doc in allDocs) doc.DocumentUid = Guid.NewGuid().ToString("D");
                await ctx.SaveChangesAsync(ct);
            }

            // The documents are re-read without tracking after the save, with their lines and
            // products, in a split query.
            var salesDocEntities = await ctx.SalesDocuments.AsNoTracking()
                .Include(d => d.Customer)
                .Include(d => d.Commercial)
                .Include(d => d.Lines)
                .ThenInclude(l => l.Product)
                .AsSplitQuery()
                .Where(d => d.TypeDocument != "Facture de vente" || d.EstBrouillon)
                .OrderBy(d => d.Id)
                .ToListAsync(ct);

            // Documents are never sent as deleted from here. Their lines are ordered by display
            // order and then by Id, so ties keep a stable order.
            salesDocDtos = salesDocEntities.Select(d => new CloudCatalogSalesDocumentPushDto(
                d.DocumentUid, d.Numero, d.TypeDocument, d.EstBrouillon, d.Statut,
                ToUtc(d.DateEmission), d.DateEcheance.HasValue ? ToUtc(d.DateEcheance.Value) : null,
                d.Customer?.Nom ?? d.NomClient, d.Customer?.Telephone, d.ReferenceExterne,
                d.Commercial?.DisplayName ?? d.NomCommercial,
                d.ModeReglement, d.ConditionsPaiement, d.ConditionsLivraison, d.ReferenceBonLivraison,
                d.MontantBrutHt, d.NetCommercialHt, d.TauxEscompte, d.EscompteHt, d.NetFinancierHt,
                d.FraisTransportHt, d.TauxTvaTransport, d.FraisTransportTva, d.FraisTransportTtc,
                d.EmballagesHt, d.EmballagesConsignes, d.TauxTvaEmballages, d.EmballagesTva,
                d.AutresTaxes, d.AcompteVerse, d.MentionExonerationTva, d.TotalHt, d.TotalRemise,
                d.TotalTva, d.TotalTtc, d.SourceDocumentNumero, d.NotesClient, d.NotesInternes,
                d.OriginDeviceCode, d.OriginDeviceName,
                d.CreatedByUserName,
                d.CreatedAtUtc == default ? ToUtc(d.DateCreation) : ToUtc(d.CreatedAtUtc),
                IsDeleted: false,
                d.Lines.OrderBy(l => l.OrdreAffichage).ThenBy(l => l.Id).Select(l => new CloudCatalogSalesDocumentLinePushDto(
                    l.Product?.Reference, l.Product?.CodeBarre, l.Description, l.Details,
                    l.Quantite, l.PrixUnitaire, l.RemiseValeur, l.RemisePourcentage,
                    l.TauxTva, l.TotalLigneHt, l.TotalLigneTva, l.TotalLigneTtc, l.OrdreAffichage)).ToList())).ToList();

            // Draft uids are trimmed and deduplicated ignoring case. After a successful push they
            // become SyncedDraftUids, the baseline for detecting deleted drafts on the next run.
            currentDraftUids = salesDocEntities
                .Where(d => d.EstBrouillon && !string.IsNullOrWhiteSpace(d.DocumentUid))
                .Select(d => d.DocumentUid!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Fiche société : poussée uniquement depuis le poste principal.
            companyPush = null;
            // The company profile is sent only when a company name exists. Other blank fields are
            // sent as null rather than as empty strings.
            if (isMaster && !string.IsNullOrWhiteSpace(Common.AppConfig.CompanyName))
            {
                companyPush = new CloudCatalogCompanyPushDto(
                    Common.AppConfig.CompanyName.Trim(),
                    string.IsNullOrWhiteSpace(Common.AppConfig.FormeJuridique) ? null : Common.AppConfig.FormeJuridique.Trim(),
                    string.IsNullOrWhiteSpace(Common.AppConfig.Adresse) ? null : Common.AppConfig.Adresse.Trim(),
                    string.IsNullOrWhiteSpace(Common.AppConfig.Telephone) ? null : Common.AppConfig.Telephone.Trim(),
                    string.IsNullOrWhiteSpace(Common.AppConfig.Email) ? null : Common.AppConfig.Email.Trim(),
                    string.IsNullOrWhiteSpace(Common.AppConfig.Rccm) ? null : Common.AppConfig.Rccm.Trim(),
                    string.IsNullOrWhiteSpace(Common.AppConfig.Ncc) ? null : Common.AppConfig.Ncc.Trim());
            }

            // Mise en service : poussée depuis le poste principal, ou depuis un
            // autre poste seulement une fois validée.
            var goLive = await ctx.GoLives.AsNoTracking().FirstOrDefaultAsync(ct);
            // When the master has no GoLive row yet, it still sends "NonDemarree" with null dates.
            // A non-master without a validated row sends nothing.
            commissioningPush = isMaster || goLive?.IsValidated == true
                ? new CloudCommissioningDto(
                    goLive?.Statut ?? "NonDemarree",
                    goLive?.DateBascule?.ToUniversalTime(),
                    goLive?.DateValidation?.ToUniversalTime())
                : null;

            // E-mails des utilisateurs, pour rattacher les connexions aux membres du compte.
            var usersById = await ctx.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Email, ct);

            // Dernière connexion réussie de chaque utilisateur.
            var auditLogins = await ctx.AuditLogs
                .AsNoTracking()
                .Where(a => a.Action == "LOGIN_SUCCESS" && a.UserId != null)
                .GroupBy(a => a.UserId)
                .Select(g => new { UserId = g.Key!.Value, LastDate = g.Max(a => a.DateLocale) })
                .ToListAsync(ct);

            // Only logins whose UserId matches a loaded user are kept. The e-mail is trimmed and
            // lowercased, and the last local login time is converted to UTC.
            memberLogins = auditLogins
                .Where(x => usersById.ContainsKey(x.UserId))
                .Select(x => new CloudMemberLoginPushDto(
                    usersById[x.UserId].Trim().ToLowerInvariant(),
                    x.LastDate.ToUniversalTime()))
                .ToList();

            // Envoie d'abord les fichiers joints absents du cloud.
            await CloudMediaSync.UploadMissingAsync(api, ctx, ct);

            // Enregistrements des modules locaux.
            (miscPush, miscDraftKeys, recurringKeys, posPromoKeys) =
                await CloudModuleSyncPayload.CollectAsync(ctx, produitChoc, isMaster, ct);
        }

        // Brouillons déjà synchronisés qui n'existent plus localement.
        var currentDraftSet = new HashSet<string>(currentDraftUids, StringComparer.OrdinalIgnoreCase);
        // A draft counts as stale when it was synced last time but is missing now. For example,
        // synced {A, B} and current {B} gives [A]. Stale drafts are sent only on the last request.
        var syncedDrafts = cloud.SyncedDraftUids ?? new List<string>();
        var staleDraftUids = syncedDrafts
            .Where(uid => !string.IsNullOrWhiteSpace(uid) && !currentDraftSet.Contains(uid))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Forfaitaires/Récurrentes/Promos : tombstones en plus du cycle draft.
        var currentMiscDraftSet = new HashSet<string>(miscDraftKeys, StringComparer.OrdinalIgnoreCase);
        // Each vanished module key is sent as a record with empty JSON "{}" and the flag set to
        // true. The final Update then stores the current keys, so a tombstone is not repeated once
        // a push has succeeded. The two loops below follow the same pattern for recurring and
        // promotion keys.
        foreach (var key in (cloud.SyncedMiscDraftKeys ?? new List<string>())
                 .Where(k => !string.IsNullOrWhiteSpace(k) && !currentMiscDraftSet.Contains(k))
                 .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            miscPush.Add(new CloudCatalogModuleRecordPushDto("MiscOperation", key, "{}", true));
        }

        var currentRecurringSet = new HashSet<string>(recurringKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in (cloud.SyncedRecurringKeys ?? new List<string>())
                 .Where(k => !string.IsNullOrWhiteSpace(k) && !currentRecurringSet.Contains(k))
                 .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            miscPush.Add(new CloudCatalogModuleRecordPushDto("RecurringOperation", key, "{}", true));
        }

        var currentPosPromoSet = new HashSet<string>(posPromoKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in (cloud.SyncedPosPromotionKeys ?? new List<string>())
                 .Where(k => !string.IsNullOrWhiteSpace(k) && !currentPosPromoSet.Contains(k))
                 .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            miscPush.Add(new CloudCatalogModuleRecordPushDto("PosPromotion", key, "{}", true));
        }

        // Poste secondaire jamais synchronisé et rien à pousser : aucun envoi.
        if (!isMaster && !cloud.LastPullAtUtc.HasValue && productDtos.Count == 0 && customerDtos.Count == 0
            && supplierDtos.Count == 0 && saleDtos.Count == 0 && salesDocDtos.Count == 0
            && staleDraftUids.Count == 0 && miscPush.Count == 0)
        {
            // Here a non-master that has never pulled has nothing in any list. The company profile
            // is always null on a non-master, and the commissioning state is not part of this
            // check.
            return false;
        }

        // The hash covers every piece of data sent but not the stock lot id, so identical data
        // gives the same hash whatever lot is pending.
        var payloadHash = CloudJson.Sha256Hex(CloudJson.Serialize(new
        {
            products = productDtos, customers = customerDtos, suppliers = supplierDtos,
            sales = saleDtos, salesDocuments = salesDocDtos, modules = miscPush, staleDraftUids,
            company = companyPush, commissioning = commissioningPush, memberLogins
        }));
        // On a match without force, the method returns before any request, and the stored sync
        // state is left unchanged.
        if (!force && string.Equals(payloadHash, cloud.CatalogPushHash, StringComparison.Ordinal)) return false;

        var productChunks = Chunk(productDtos, BatchSize);
        var customerChunks = Chunk(customerDtos, BatchSize);
        var supplierChunks = Chunk(supplierDtos, BatchSize);
        var saleChunks = Chunk(saleDtos, BatchSize);
        var salesDocChunks = Chunk(salesDocDtos, BatchSize);
        var miscChunks = Chunk(miscPush, BatchSize);

        // There is always at least one step, so an empty data set still sends the last-request
        // items. For example, 250 products and 30 sales with a BatchSize of 100 give 3 and 1
        // chunks, so 3 steps, and the sales go only in step 0.
        var pushSteps = Math.Max(1,
            Math.Max(productChunks.Count,
                Math.Max(customerChunks.Count,
                    Math.Max(supplierChunks.Count,
                        Math.Max(saleChunks.Count,
                            Math.Max(salesDocChunks.Count, miscChunks.Count))))));
        for (var i = 0; i < pushSteps; i++)
        {
            // Single-shot items ride only on the last request: commissioning, member logins, stale
            // drafts and the company profile.
            var isLast = i == pushSteps - 1;
            // The stock lot tag is "{id}:{i}" for the first pendingCount requests. With a count of
            // 3 the tags are ":0", ":1" and ":2", and later requests carry null.
            var request = new CloudCatalogPushRequest(
                i < productChunks.Count ? productChunks[i] : null,
                i < customerChunks.Count ? customerChunks[i] : null,
                i < supplierChunks.Count ? supplierChunks[i] : null,
                isLast ? commissioningPush : null,
                isLast && memberLogins.Count > 0 ? memberLogins : null,
                i < saleChunks.Count ? saleChunks[i] : null,
                i < salesDocChunks.Count ? salesDocChunks[i] : null,
                isLast && staleDraftUids.Count > 0 ? staleDraftUids : null,
                isLast ? companyPush : null,
                i < miscChunks.Count ? miscChunks[i] : null,
                pendingPushId != null && i < pendingCount ? $"{pendingPushId}:{i}" : null);
            // Requests are awaited one after another. An exception leaves the method before the
            // final Update, so the pending lot, the hash and the synced lists are kept for the
            // next attempt.
            await api.PushCatalogAsync(request, ct);
        }

        // This call runs only after every request has been sent, using the products list loaded
        // above.
        await IngestCertainsAsync(dbFactory, ct, products);

        // The push is recorded here, after all requests and IngestCertainsAsync have succeeded.
        // The new hash makes the next identical payload a no-op.
        CloudInstallation.Update(i =>
        {
            i.CatalogPushHash = payloadHash;
            i.LastCatalogPushAtUtc = DateTime.UtcNow;
            i.LastUploadSyncedAtUtc = DateTime.UtcNow;
            // The stock lot has been transmitted and its delta moved into the baseline above: it
            // is no longer pending, so the next push freezes a new one.
            i.PendingStockPushId = null;
            i.PendingStockBatchCount = 0;
            // These lists become the baseline that the next push compares against to build its
            // tombstones and stale draft uids.
            i.SyncedDraftUids = currentDraftUids;
            i.SyncedMiscDraftKeys = miscDraftKeys;
            i.SyncedRecurringKeys = recurringKeys;
            i.SyncedPosPromotionKeys = posPromoKeys;
        });

        // True means at least one request was sent and the new state was saved.
        return true;
    }
}
