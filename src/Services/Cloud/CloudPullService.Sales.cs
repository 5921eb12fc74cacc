/*
 * Merges sales and sales documents pulled from the cloud into the local database. ApplySalesAsync
 * loads the local sales with their lines and payments and indexes them by uid and by number. A
 * match gets its status, paid amount, due date, cash session and zero-valued lines updated;
 * otherwise a new sale is built with its lines, and products are resolved or created along the
 * way. ApplySalesDocumentsAsync does the same for documents other than validated sales invoices:
 * it removes deleted drafts, skips unchanged documents, rewrites changed ones with fresh lines and
 * records synced draft uids in the installation settings. Both resolve customers and users through
 * ResolveCustomer and ResolveUser, and both return how many pulled items were applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudPullService
{
    /// <summary>
    /// Returns the number of pulled sales that were created or changed locally; pulled sales that
    /// match and bring nothing new are not counted.
    /// </summary>
    private static async Task<int> ApplySalesAsync(
        AppDbContext db,
        List<CloudPulledSaleDto> pulled,
        CancellationToken ct)
    {
        // Every sale is loaded and tracked with its lines and payments, so edits to matched sales
        // are saved by the final SaveChangesAsync, and the payment sum below sees all payments.
        var existingSales = await db.Sales
            .Include(s => s.Lines)
            .Include(s => s.Payments)
            .ToListAsync(ct);

        // Keys are trimmed and compared case-insensitively. TryAdd keeps the first sale met when
        // two local sales share a uid or a number.
        var bySaleUid = new Dictionary<string, Sale>(StringComparer.OrdinalIgnoreCase);
        var byNumber = new Dictionary<string, Sale>(StringComparer.OrdinalIgnoreCase);
        foreach (var sale in existingSales)
        {
            if (!string.IsNullOrWhiteSpace(sale.SaleUid))
                bySaleUid.TryAdd(sale.SaleUid.Trim(), sale);
            if (!string.IsNullOrWhiteSpace(sale.Numero))
                byNumber.TryAdd(sale.Numero.Trim(), sale);
        }

        var customers = await db.Customers.ToListAsync(ct);
        var products = await db.Products.ToListAsync(ct);
        // Users and cash sessions are read without tracking because only their Id is used.
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var cashSessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        // The default category is passed to the product resolver for products that have to be
        // created for synced lines.
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);

        var applied = 0;
        foreach (var dto in pulled)
        {
            // A pulled sale without a number is skipped: it could neither be matched by number nor
            // stored with a Numero.
            if (string.IsNullOrWhiteSpace(dto.SaleNumber)) continue;

            var number = dto.SaleNumber.Trim();
            var uid = string.IsNullOrWhiteSpace(dto.SaleUid) ? null : dto.SaleUid.Trim();

            Sale? existing = null;
            // The uid lookup comes first, and the number is the fallback. A pulled sale whose uid
            // is unknown locally but whose number already exists updates that sale instead of
            // creating a duplicate.
            if (!string.IsNullOrWhiteSpace(uid)) bySaleUid.TryGetValue(uid, out existing);
            if (existing is null) byNumber.TryGetValue(number, out existing);

            var customer = ResolveCustomer(customers, dto.CustomerName, dto.CustomerPhone);
            var user = ResolveUser(users, dto.CashierName, dto.CreatedByUserName);
            // The cash session is matched on its trimmed number, ignoring case. With no match, or
            // no number, cashSessionId stays null.
            var cashSessionId = string.IsNullOrWhiteSpace(dto.CashSessionNumber)
                ? null
                : cashSessions.FirstOrDefault(cs => string.Equals(cs.Numero.Trim(), dto.CashSessionNumber.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;

            if (existing is not null)
            {
                // Cancellation is detected only by an exact ordinal match on the trimmed status,
                // so a different casing is not treated as cancelled.
                var isCancelledSale = string.Equals(dto.Status?.Trim(), "Annulée", StringComparison.Ordinal);
                // For a sale that is not cancelled, the paid amount never goes down. For example,
                // stored 50, payments summing to 70 and pulled 60 give 70. A cancelled sale takes
                // the pulled amount as is.
                var paidFromPayments = Math.Max(existing.MontantPaye, existing.Payments.Sum(p => p.Montant));
                var paidNew = isCancelledSale ? dto.PaidAmount : Math.Max(paidFromPayments, dto.PaidAmount);

                // Cancelled wins first. Next comes paid, within a 0.01 tolerance and only when the
                // total is positive: total 100 with 99.995 paid gives Payée. Any positive payment
                // gives Partiellement payée. Otherwise the pulled status is used, or the existing
                // one when the pulled status is blank.
                var statusNew = isCancelledSale
                    ? "Annulée"
                    : paidNew >= existing.Total - 0.01m && existing.Total > 0m
                        ? "Payée"
                        : paidNew > 0m ? "Partiellement payée"
                        : string.IsNullOrWhiteSpace(dto.Status) ? existing.Statut : dto.Status!.Trim();

                // A missing pulled due date leaves the local one untouched; only the date part in
                // local time is compared and stored.
                var dueDateNew = dto.DueDateUtc?.ToLocalTime().Date;
                var dueDateChanged = dueDateNew.HasValue && existing.DateEcheance?.Date != dueDateNew;

                // A cash session is only filled in when the local sale has none; an existing link
                // is never replaced.
                var changed = !string.Equals(existing.Statut, statusNew, StringComparison.Ordinal)
                           || existing.MontantPaye != paidNew
                           || dueDateChanged
                           || (cashSessionId.HasValue && existing.CashSessionId is null);

                // Enrichit les lignes legacy incomplètes à partir des snapshots synchronisés.
                var enrichedLines = false;
                // Lines are enriched only when both sides have the same number of lines. Local
                // lines in Id order are paired by position with the pulled items.
                if (dto.Items is { Count: > 0 } && existing.Lines.Count > 0)
                {
                    var existingLines = existing.Lines.OrderBy(l => l.Id).ToList();
                    if (existingLines.Count == dto.Items.Count)
                    {
                        for (var i = 0; i < existingLines.Count; i++)
                        {
                            var line = existingLines[i];
                            var src = dto.Items[i];
                            // The cost is copied only when the local cost is zero and the pulled
                            // one is positive, and it goes into both cost fields.
                            if (line.CoutUnitaire == 0 && src.CostPrice > 0) { line.CoutUnitaire = src.CostPrice; line.CoutAchatUnitaire = src.CostPrice; enrichedLines = true; }
                            // Les lignes aux montants nuls récupèrent les composants synchronisés.
                            if (line.TotalHT == 0 && src.NetHt > 0)
                            {
                                // The HT and TVA totals are copied only onto lines whose HT total
                                // is zero. The rate is kept when the pulled rate is negative, and
                                // TotalTTC is never touched here.
                                line.TotalHT = src.NetHt;
                                line.TotalTVA = src.NetTva;
                                if (src.TvaRate >= 0) line.TauxTva = src.TvaRate;
                                enrichedLines = true;
                            }
                        }
                    }
                }

                // Line enrichment alone counts as an applied change. Status and paid amount are
                // written back even if they equal the current values.
                if (changed || enrichedLines)
                {
                    existing.Statut = statusNew;
                    existing.MontantPaye = paidNew;
                    if (dueDateChanged) existing.DateEcheance = dueDateNew;
                    if (cashSessionId.HasValue && existing.CashSessionId is null) existing.CashSessionId = cashSessionId;
                    applied++;
                }
            }
            else
            {
                // For a new sale, a missing uid gets a fresh GUID, and the due date defaults to
                // the sale date plus 30 days. The customer name defaults to Client comptant, the
                // status to Payée and the payment method to Espèces.
                var sale = new Sale
                {
                    SaleUid = uid ?? Guid.NewGuid().ToString("D"),
                    Numero = number,
                    DateVente = dto.SaleDateUtc.ToLocalTime(),
                    DateEcheance = (dto.DueDateUtc ?? dto.SaleDateUtc.AddDays(30)).ToLocalTime().Date,
                    OriginDeviceCode = dto.OriginDeviceCode,
                    OriginDeviceName = dto.OriginDeviceName,
                    CreatedByUserName = dto.CreatedByUserName ?? dto.CashierName,
                    CreatedAtUtc = dto.CreatedAtUtc ?? dto.SaleDateUtc,
                    CustomerId = customer?.Id,
                    NomClient = customer?.Nom ?? (string.IsNullOrWhiteSpace(dto.CustomerName) ? "Client comptant" : dto.CustomerName.Trim()),
                    VendeurId = user?.Id,
                    CashSessionId = cashSessionId,
                    TotalHT = dto.Subtotal,
                    Remise = dto.DiscountAmount,
                    TotalTVA = dto.TaxAmount,
                    Total = dto.TotalAmount,
                    MontantPaye = dto.PaidAmount,
                    Statut = string.IsNullOrWhiteSpace(dto.Status) ? "Payée" : dto.Status!.Trim(),
                    ModePaiement = string.IsNullOrWhiteSpace(dto.PaymentMethod) ? "Espèces" : dto.PaymentMethod!.Trim(),
                    ConditionsLivraison = dto.DeliveryConditions,
                    ReferenceBonCommande = dto.ExternalRef,
                    ReferenceBonLivraison = dto.DeliveryNoteRef,
                    MentionExonerationTva = dto.Notes,
                };

                foreach (var item in dto.Items)
                {
                    // Each line needs a product Id, so the item is matched against the loaded
                    // products or a new product is built under the default category.
                    var product = ResolveOrCreateProductForSyncedSale(
                        db,
                        products,
                        defaultCategory,
                        item.ProductReference,
                        item.Barcode,
                        item.ProductName,
                        item.UnitPrice,
                        item.TvaRate);

                    // An Id of 0 means the product is not stored yet. Saving here assigns its key
                    // before the line uses it, and it also saves every change made earlier in this
                    // loop.
                    if (product.Id == 0)
                        await db.SaveChangesAsync(ct);

                    sale.Lines.Add(new SaleLine
                    {
                        ProductId = product.Id,
                        ProductName = item.ProductName,
                        ProductReference = item.ProductReference ?? product.Reference,
                        Quantite = item.Quantity,
                        PrixUnitaire = item.UnitPrice,
                        CoutUnitaire = item.CostPrice,
                        CoutAchatUnitaire = item.CostPrice,
                        TauxTva = item.TvaRate,
                        Remise = item.Discount,
                        TotalHT = item.NetHt,
                        TotalTVA = item.NetTva,
                        TotalTTC = item.Total,
                    });
                }

                db.Sales.Add(sale);
                // The new sale is indexed at once, so a later pulled entry with the same uid or
                // number in this batch updates it instead of adding a second sale.
                bySaleUid[sale.SaleUid] = sale;
                byNumber[sale.Numero] = sale;
                applied++;
            }
        }

        // One save covers the updates and new sales that were not already saved during product
        // creation.
        if (applied > 0)
            await db.SaveChangesAsync(ct);

        return applied;
    }

    /// <summary>
    /// Returns the number of documents removed, created or rewritten; unchanged documents and
    /// validated sales invoices are not counted.
    /// </summary>
    private static async Task<int> ApplySalesDocumentsAsync(
        AppDbContext db,
        List<CloudPulledSalesDocumentDto> pulled,
        CancellationToken ct)
    {
        var existingDocuments = await db.SalesDocuments
            .Include(d => d.Lines)
            .ToListAsync(ct);
        var byUid = new Dictionary<string, SalesDocument>(StringComparer.OrdinalIgnoreCase);
        var byNumber = new Dictionary<string, SalesDocument>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in existingDocuments)
        {
            if (!string.IsNullOrWhiteSpace(document.DocumentUid))
                byUid.TryAdd(document.DocumentUid.Trim(), document);
            if (!string.IsNullOrWhiteSpace(document.Numero))
                byNumber.TryAdd(document.Numero.Trim(), document);
        }

        var customers = await db.Customers.ToListAsync(ct);
        // Products are read without tracking because only their Id is placed on the document
        // lines.
        var products = await db.Products.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);
        var applied = 0;
        // The synced draft uids from the installation settings are compared case-insensitively; a
        // null list counts as empty.
        var currentDraftUids = new HashSet<string>(CloudInstallation.Current.SyncedDraftUids ?? [], StringComparer.OrdinalIgnoreCase);
        var draftListChanged = false;

        foreach (var dto in pulled)
        {
            // Both the number and the document type are required, since the type decides how the
            // document is handled below.
            if (string.IsNullOrWhiteSpace(dto.Numero) || string.IsNullOrWhiteSpace(dto.TypeDocument)) continue;

            // A missing uid gets a fresh GUID, which never matches, so the number alone decides
            // whether the document already exists.
            var uid = string.IsNullOrWhiteSpace(dto.DocumentUid) ? Guid.NewGuid().ToString("D") : dto.DocumentUid.Trim();
            var number = dto.Numero.Trim();
            byUid.TryGetValue(uid, out var existing);
            if (existing is null) byNumber.TryGetValue(number, out existing);

            // A deletion is applied only to a document that exists locally as a draft. Non-draft
            // or unknown documents are left as they are, and in every case nothing else is done
            // with the entry.
            if (dto.IsDeleted)
            {
                if (existing is not null && existing.EstBrouillon)
                {
                    db.SalesDocuments.Remove(existing);
                    // The removed draft also leaves the indexes and the synced-draft set, so the
                    // saved draft list no longer includes it.
                    byUid.Remove(uid);
                    byNumber.Remove(number);
                    currentDraftUids.Remove(uid);
                    draftListChanged = true;
                    applied++;
                }
                continue;
            }

            // Les factures validées restent synchronisées par Sale/CloudPulledSaleDto.
            if (!dto.EstBrouillon && string.Equals(dto.TypeDocument, "Facture de vente", StringComparison.Ordinal))
                continue;

            var customer = ResolveCustomer(customers, dto.CustomerName, dto.CustomerPhone);
            var user = ResolveUser(users, dto.CommercialName, dto.CreatedByUserName);
            var isNew = existing is null;

            // A new document gets its uid and creation dates only here; every other field is
            // filled by the common assignments below.
            if (isNew)
            {
                existing = new SalesDocument
                {
                    DocumentUid = uid,
                    DateCreation = dto.CreatedAtUtc.ToLocalTime(),
                    CreatedAtUtc = dto.CreatedAtUtc,
                };
                db.SalesDocuments.Add(existing);
            }
            else if (existing!.Numero == number
                  && existing.Statut == dto.Statut
                  && existing.EstBrouillon == dto.EstBrouillon
                  && existing.TotalTtc == dto.TotalTtc
                  && existing.TotalHt == dto.TotalHt
                  && existing.Lines.Count == dto.Lines.Count
                  && string.Equals(existing.TypeDocument ?? string.Empty, dto.TypeDocument.Trim(), StringComparison.Ordinal)
                  && existing.DateEcheance == dto.DateEcheanceUtc?.ToLocalTime()
                  && string.Equals(existing.ConditionsPaiement ?? string.Empty, dto.ConditionsPaiement ?? string.Empty, StringComparison.Ordinal)
                  && existing.Lines.Select(l => l.Description ?? string.Empty).OrderBy(d => d, StringComparer.Ordinal)
                        .SequenceEqual(dto.Lines.Select(l => l.Description ?? string.Empty).OrderBy(d => d, StringComparer.Ordinal), StringComparer.Ordinal)
                  && string.Equals(existing.NomClient ?? string.Empty, customer?.Nom ?? dto.CustomerName ?? "Client comptant", StringComparison.Ordinal)
                  && string.Equals(existing.NotesClient ?? string.Empty, dto.NotesClient ?? string.Empty, StringComparison.Ordinal)
                  && string.Equals(existing.ReferenceExterne ?? string.Empty, dto.ReferenceExterne ?? string.Empty, StringComparison.Ordinal))
            {
                // The document is skipped when the number, status, draft flag, HT and TTC totals,
                // type, due date, payment terms, customer name, notes, external reference, line
                // count and sorted line descriptions all match. A change confined to other fields
                // does not trigger a rewrite.
                continue;
            }

            // Past this point every header field is overwritten from the pulled copy, for new and
            // existing documents alike.
            existing!.Numero = number;
            existing.TypeDocument = dto.TypeDocument.Trim();
            existing.EstBrouillon = dto.EstBrouillon;
            existing.Statut = dto.Statut.Trim();
            existing.DateEmission = dto.DateEmissionUtc.ToLocalTime();
            existing.DateEcheance = dto.DateEcheanceUtc?.ToLocalTime();
            existing.CustomerId = customer?.Id;
            existing.NomClient = customer?.Nom ?? (string.IsNullOrWhiteSpace(dto.CustomerName) ? "Client comptant" : dto.CustomerName.Trim());
            existing.ReferenceExterne = dto.ReferenceExterne;
            existing.CommercialId = user?.Id;
            existing.NomCommercial = user?.DisplayName ?? dto.CommercialName;
            existing.ModeReglement = dto.ModeReglement;
            existing.ConditionsPaiement = dto.ConditionsPaiement;
            existing.ConditionsLivraison = dto.ConditionsLivraison;
            existing.ReferenceBonLivraison = dto.ReferenceBonLivraison;
            existing.MontantBrutHt = dto.MontantBrutHt;
            existing.NetCommercialHt = dto.NetCommercialHt;
            existing.TauxEscompte = dto.TauxEscompte;
            existing.EscompteHt = dto.EscompteHt;
            existing.NetFinancierHt = dto.NetFinancierHt;
            existing.FraisTransportHt = dto.FraisTransportHt;
            existing.TauxTvaTransport = dto.TauxTvaTransport;
            existing.FraisTransportTva = dto.FraisTransportTva;
            existing.FraisTransportTtc = dto.FraisTransportTtc;
            existing.EmballagesHt = dto.EmballagesHt;
            existing.EmballagesConsignes = dto.EmballagesConsignes;
            existing.TauxTvaEmballages = dto.TauxTvaEmballages;
            existing.EmballagesTva = dto.EmballagesTva;
            existing.AutresTaxes = dto.AutresTaxes;
            existing.AcompteVerse = dto.AcompteVerse;
            existing.MentionExonerationTva = dto.MentionExonerationTva;
            existing.TotalHt = dto.TotalHt;
            existing.TotalRemise = dto.TotalRemise;
            existing.TotalTva = dto.TotalTva;
            existing.TotalTtc = dto.TotalTtc;
            existing.SourceDocumentNumero = dto.SourceDocumentNumero;
            existing.NotesClient = dto.NotesClient;
            existing.NotesInternes = dto.NotesInternes;
            existing.OriginDeviceCode = dto.OriginDeviceCode;
            existing.OriginDeviceName = dto.OriginDeviceName;
            existing.CreatedByUserName = dto.CreatedByUserName;
            existing.DerniereModification = dto.UpdatedAtUtc.ToLocalTime();
            // Le snapshot est invalidé : les lignes relationnelles sont la source de vérité.
            existing.DocumentSnapshotJson = null;

            // The old lines are removed through the line set so their rows are deleted, then the
            // lines are rebuilt from the pulled list.
            if (!isNew && existing.Lines.Count > 0)
            {
                db.SalesDocumentLines.RemoveRange(existing.Lines);
                existing.Lines.Clear();
            }

            // Lines are sorted by their order, and those without a positive order are numbered
            // from this counter. Orders 0, 0 and 3 become 1, 2 and 3.
            var displayOrder = 1;
            foreach (var line in dto.Lines.OrderBy(l => l.DisplayOrder))
            {
                // Unlike sales, no product is created here: an unmatched line keeps a null
                // ProductId.
                var product = ResolveProduct(products, line.ProductReference, line.ProductBarcode, line.Description);
                existing.Lines.Add(new SalesDocumentLine
                {
                    ProductId = product?.Id,
                    Description = line.Description,
                    Details = line.Details,
                    OrdreAffichage = line.DisplayOrder > 0 ? line.DisplayOrder : displayOrder++,
                    Quantite = line.Quantity,
                    PrixUnitaire = line.UnitPrice,
                    RemiseValeur = line.DiscountValue,
                    RemisePourcentage = line.DiscountPercent,
                    TauxTva = line.TvaRate,
                    TotalLigneHt = line.TotalHt,
                    TotalLigneTva = line.TotalTva,
                    TotalLigneTtc = line.TotalTtc,
                });
            }

            // The document is re-indexed because its number may have changed, so later entries in
            // the batch find it.
            byUid[existing.DocumentUid] = existing;
            byNumber[existing.Numero] = existing;
            // HashSet.Add is true only for a uid not yet recorded, so the settings are rewritten
            // only when a new draft appears.
            if (existing.EstBrouillon && currentDraftUids.Add(existing.DocumentUid)) draftListChanged = true;
            applied++;
        }

        if (applied > 0) await db.SaveChangesAsync(ct);
        if (draftListChanged)
        {
            // The settings are updated after the database save, with the full set of draft uids.
            CloudInstallation.Update(i => i.SyncedDraftUids = [.. currentDraftUids]);
        }
        return applied;
    }

    /// <summary>
    /// A customer is found only from a name. When a phone is given, a customer matching both the
    /// normalized name and phone is preferred; otherwise the first customer with the same
    /// normalized name is returned, even if its phone differs.
    /// </summary>
    private static Customer? ResolveCustomer(List<Customer> customers, string? name, string? phone)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var normName = NormalizeKey(name);
        var normPhone = NormalizeKey(phone);

        if (!string.IsNullOrEmpty(normPhone))
        {
            var byPhone = customers.FirstOrDefault(c => NormalizeKey(c.Nom) == normName && NormalizeKey(c.Telephone) == normPhone);
            if (byPhone is not null) return byPhone;
        }

        return customers.FirstOrDefault(c => NormalizeKey(c.Nom) == normName);
    }

    /// <summary>
    /// The primary name is tried first, then the fallback. Each is compared, once normalized, with
    /// the user's Nom, DisplayName and Email, and the first user matching any of them wins.
    /// </summary>
    private static User? ResolveUser(List<User> users, string? primaryName, string? fallbackName)
    {
        foreach (var raw in new[] { primaryName, fallbackName })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var key = NormalizeKey(raw);
            var user = users.FirstOrDefault(u => NormalizeKey(u.Nom) == key || NormalizeKey(u.DisplayName) == key || NormalizeKey(u.Email) == key);
            if (user is not null) return user;
        }
        return null;
    }
}
