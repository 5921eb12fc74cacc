/*
 * Validates and saves supplier purchase orders, and filters order queries by keyword. SaveAsync
 * checks the user's permission and every request line before opening any database context. It then
 * works inside one transaction: it loads the supplier and products, resolves each line's variant,
 * and either clears an existing order's lines or creates a new numbered order. Next it copies
 * supplier details and totals onto the order and rebuilds the lines from the request. A context is
 * created and disposed here only when the caller passes none, and after the commit a catalog sync
 * is requested and the outcome logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Services;

public static class PurchaseOrderService
{
    /// Filtre une requête de bons de commande par mot-clé : numéro, fournisseur ou article commandé.
    public static IQueryable<PurchaseOrder> ApplySearch(IQueryable<PurchaseOrder> query, string? searchText)
    {
        // A null, empty or blank text returns the query unchanged, so callers can pass the raw
        // search box content.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return query;
        }

        // Both the term and each compared column are lowercased, which makes the match
        // case-insensitive; for example, " ACME " becomes "acme" and matches a supplier named
        // "Acme Ltd".
        var search = searchText.Trim().ToLower();
        // An order matches through either the linked supplier record or the name and email copied
        // onto the order at save time, so it is found by current and saved supplier details alike;
        // a single line whose product name or reference contains the term is enough.
        return query.Where(o =>
            o.Numero.ToLower().Contains(search) ||
            (o.Supplier != null && o.Supplier.Name.ToLower().Contains(search)) ||
            o.SupplierName.ToLower().Contains(search) ||
            (o.Supplier != null && o.Supplier.Email.ToLower().Contains(search)) ||
            o.SupplierEmail.ToLower().Contains(search) ||
            o.Lines.Any(l => l.ProductName.ToLower().Contains(search) || l.Reference.ToLower().Contains(search)));
    }

    /// Enregistre une commande fournisseur (création ou modification) dans sa propre transaction.
    public static async Task<PurchaseOrder> SaveAsync(PurchaseOrderRequest request, User currentUser, AppDbContext? existingDb = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(currentUser);

        // Permission is checked first, so an unauthorized user gets this error even when the
        // request is also invalid.
        if (!currentUser.CanManagePurchases)
        {
            throw new UnauthorizedAccessException("Votre profil ne vous autorise pas à créer ou modifier une commande fournisseur.");
        }

        if (request.Lines.Count == 0)
        {
            throw new InvalidOperationException("La commande doit comporter au moins un article.");
        }

        // These checks run in memory, and the first failing line aborts the save; quantity is
        // checked before cost, and cost before VAT rate. A zero cost or zero rate is accepted, but
        // a zero quantity is not.
        foreach (var line in request.Lines)
        {
            if (line.Quantite <= 0)
            {
                throw new InvalidOperationException($"La quantité pour « {line.ProductName} » doit être supérieure à 0.");
            }
            else if (line.CoutUnitaireHT < 0)
            {
                throw new InvalidOperationException($"Le coût unitaire pour « {line.ProductName} » ne peut pas être négatif.");
            }
            else if (line.TauxTVA < 0)
            {
                throw new InvalidOperationException($"Le taux de TVA pour « {line.ProductName} » ne peut pas être négatif.");
            }
        }

        // ownedDb is non-null only when this method created the context, and the finally block
        // relies on that to dispose it; a caller's context is left open.
        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            // If an exception escapes before CommitAsync, disposing the transaction leaves nothing
            // committed.
            await using var transaction = await db.Database.BeginNestableTransactionAsync();

            var supplier = await db.Suppliers.FirstOrDefaultAsync(s => s.Id == request.SupplierId)
                ?? throw new InvalidOperationException("Veuillez sélectionner un fournisseur.");

            // Products are loaded in one query keyed by id, and duplicate ids across lines
            // collapse to a single entry.
            var productIds = request.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id);

            // When editing, products already on the saved order are exempt from the purchasable
            // check below, so an order stays editable after a product is unticked; a new order
            // gets no exemption.
            var alreadyOrdered = request.OrderId.HasValue
                ? (await db.PurchaseLines
                    .Where(l => l.PurchaseOrderId == request.OrderId.Value)
                    .Select(l => l.ProductId)
                    .ToListAsync()).ToHashSet()
                : new HashSet<int>();

            foreach (var line in request.Lines)
            {
                if (!products.TryGetValue(line.ProductId, out var lineProduct))
                    throw new InvalidOperationException($"Le produit « {line.ProductName} » n'existe plus.");

                if (!lineProduct.CanBePurchased && !alreadyOrdered.Contains(line.ProductId))
                    throw new InvalidOperationException(
                        $"L'article « {lineProduct.Name} » n'est pas proposé à l'achat (case « Peut être acheté » décochée).");

                // Variante : la ligne porte le modèle de base (famille) — on résout la
                // variante réellement commandée (SKU propre).
                var resolved = await VariantService.ResolveAsync(db, lineProduct, line.VariantId);
                // The request line is changed in place, so the resolved variant id, and for
                // variant products its name and reference, carry into the PurchaseLine built
                // later.
                line.VariantId = resolved.Id;
                if (lineProduct.HasVariants)
                {
                    line.ProductName = VariantService.LineName(lineProduct, resolved);
                    line.Reference = resolved.Reference;
                }
            }

            PurchaseOrder order;
            if (request.OrderId.HasValue)
            {
                order = await db.PurchaseOrders
                    .Include(o => o.Lines)
                    .Include(o => o.Receptions)
                    .FirstOrDefaultAsync(o => o.Id == request.OrderId.Value)
                    ?? throw new InvalidOperationException("Commande introuvable.");

                // Both refusals run only after every line has passed validation and variant
                // resolution.
                if (order.HasReceptions)
                {
                    throw new InvalidOperationException("Cette commande a déjà fait l'objet d'une réception et ne peut plus être modifiée.");
                }
                if (order.Statut == "Annulée")
                {
                    throw new InvalidOperationException("Une commande annulée ne peut plus être modifiée.");
                }

                // Old lines are deleted and rebuilt rather than matched up, so line ids change on
                // every edit.
                db.PurchaseLines.RemoveRange(order.Lines);
                order.Lines.Clear();
            }
            else
            {
                // The number is drawn from the year of the order date, not from today's date.
                order = new PurchaseOrder
                {
                    Numero = AppDbContext.GetNextPurchaseOrderNumber(db, request.DateCommande.Year),
                    Statut = "En cours",
                    CreeParUserId = currentUser.Id
                };
                db.PurchaseOrders.Add(order);
            }

            order.SupplierId = supplier.Id;
            order.SupplierName = supplier.Name;
            order.SupplierEmail = supplier.Email;
            order.SupplierLogoBg = supplier.LogoBg;
            order.SupplierInitial = supplier.LogoInitial;
            order.DateCommande = request.DateCommande;
            order.DateLivraisonPrevue = request.DateLivraisonPrevue?.Date;
            order.Notes = request.Notes;

            // Totals are summed from the request lines, not from the PurchaseLine entities added
            // below.
            order.TotalHT = request.Lines.Sum(l => l.TotalHT);
            order.TotalTVA = request.Lines.Sum(l => l.TotalTVA);
            order.TotalTTC = request.Lines.Sum(l => l.TotalTTC);

            foreach (var line in request.Lines)
            {
                // This lookup cannot miss, because the validation loop already threw for any
                // missing product.
                var lineProduct = products[line.ProductId];
                // The purchase unit is kept only when it is non-blank and the factor is above 1.
                // For example, "Carton" with factor 12 is stored as given, while "Carton" with
                // factor 1, or a blank unit with factor 12, becomes a null unit with factor 1.
                order.Lines.Add(new PurchaseLine
                {
                    ProductId = line.ProductId,
                    ProductName = string.IsNullOrWhiteSpace(line.ProductName) ? lineProduct.Name : line.ProductName,
                    Reference = string.IsNullOrWhiteSpace(line.Reference) ? lineProduct.Reference : line.Reference,
                    QuantiteCommandee = line.Quantite,
                    QuantiteRecue = 0,
                    CoutUnitaireHT = line.CoutUnitaireHT,
                    TauxTVA = line.TauxTVA,
                    VariantId = line.VariantId,
                    // Conditionnement d'achat : sans conversion, la ligne est en
                    // unité de stock (champs inertes).
                    UniteAchat = string.IsNullOrWhiteSpace(line.UniteAchat) || line.FacteurConversion <= 1
                        ? null : line.UniteAchat.Trim(),
                    FacteurConversion = string.IsNullOrWhiteSpace(line.UniteAchat) || line.FacteurConversion <= 1
                        ? 1 : line.FacteurConversion
                });
            }

            // The sync request and the log run only after a successful commit.
            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            CloudSync.RequestCatalogSync(false);
            LoggerService.LogInfo(request.OrderId.HasValue
                ? $"Commande {order.Numero} modifiée par {currentUser.Nom}"
                : $"Création commande {order.Numero} auprès de {order.SupplierName} (Total: {order.TotalTTC:N0} FCFA) par {currentUser.Nom}");
            return order;
        }
        finally
        {
            if (ownedDb != null)
            {
                await ownedDb.DisposeAsync();
            }
        }
    }
}
