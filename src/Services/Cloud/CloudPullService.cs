/*
 * Merges customer, supplier and product records pulled from the cloud into the local EF Core
 * database, and keeps per-product stock deltas between local and cloud quantities. Each Apply
 * method loads every local row of its kind once and builds case-insensitive lookup dictionaries.
 * It then matches each pulled DTO by identifier first and a fallback key second, and creates or
 * updates the entity only when a compared field differs. It writes new or re-keyed entities back
 * into those dictionaries so later DTOs in the same batch find them, and calls SaveChangesAsync
 * once at the end if anything changed. FreezeStockDeltasAsync stores local quantity minus
 * CloudStockBase in CloudStockPending; ApplyProductsAsync later rebases Quantity on the pulled
 * cloud stock, using the optional stockApplied set of product ids. Category resolution saves each
 * created category immediately, so it has an Id before children or products refer to it.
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
    private const int BatchSize = 200;

    /// <summary>
    /// Garde-fou : le curseur est piloté par le serveur. On borne le nombre de pages
    /// pour éviter une boucle infinie si le serveur renvoyait un curseur non-monotone.
    /// 2000 pages x 200 = 400 000 entités — largement au-dessus d'une PME.
    /// </summary>
    private const int MaxPullPages = 2000;

    /// <summary>
    /// The trimmed role is matched exactly and case-sensitively, so " Admin " gives
    /// "Administrateur" but "admin" falls to the default; null, empty or unknown roles all become
    /// "Vendeur".
    /// </summary>
    public static string MapCloudRoleToDesktop(string cloudRole) => (cloudRole ?? string.Empty).Trim() switch
    {
        "Proprietaire"  => "Administrateur",
        "Propriétaire"  => "Administrateur",
        "Administrateur" => "Administrateur",
        "Admin"          => "Administrateur",
        "Comptable"      => "Comptable",
        "Stock"          => "Stock",
        _ => "Vendeur",
    };

    /// <summary>
    /// Null becomes an empty string, so a missing name or phone still yields a usable dictionary
    /// key part.
    /// </summary>
    private static string NormalizeKey(string value)
        => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Delta de stock en attente d'envoi au cloud (<c>CloudStockPending</c>) pour les
    /// produits sans variantes qui ont une <c>CloudStockBase</c>. Null pour les produits
    /// à variantes ou sans base cloud.
    /// </summary>
    public static decimal? StockDeltaFor(Product p)
    {
        if (!p.HasVariants && p.CloudStockBase.HasValue)
            return p.CloudStockPending;
        return null;
    }

    /// <summary>
    /// Fige, pour chaque produit sans variantes ayant une base cloud, l'écart entre sa
    /// quantité locale et cette base dans <c>CloudStockPending</c>.
    /// </summary>
    public static async Task<int> FreezeStockDeltasAsync(AppDbContext db, CancellationToken ct = default)
    {
        // Only products without variants are loaded; the loop below skips those that have no
        // CloudStockBase.
        var products = await db.Products.Where(p => !p.HasVariants).ToListAsync(ct);
        var touched = 0;
        foreach (var p in products)
        {
            if (p.CloudStockBase is not decimal baseValue)
                continue;

            var before = p.CloudStockPending;
            // Example: Quantity 13 and base 10 give a pending delta of 3; a Quantity of 8 would
            // give -2.
            p.CloudStockPending = p.Quantity - baseValue;
            // Only a real change counts as touched; with nothing touched, no save happens.
            if (p.CloudStockPending != before)
            {
                touched++;
            }
        }

        // All products are saved in one call, and only when at least one delta actually moved.
        if (touched > 0)
            await db.SaveChangesAsync(ct);
        return touched;
    }

    /// <summary>
    /// Met à jour le local depuis le cloud. Propriétaire : ajoute / met à jour.
    /// Trouve un produit existant par référence, en retombant sur le codeàbarres.
    /// </summary>
    public static async Task<int> ApplyProductsAsync(AppDbContext db, List<CloudPulledProductDto> pulled, CancellationToken ct, ISet<int>? stockApplied = null)
    {
        // The default category is the target when a DTO has no category, and the fallback when a
        // category path resolves to nothing.
        var defaultCategory = await CatalogService.EnsureDefaultCategoryAsync(db);
        var categories = await db.ProductCategories.ToListAsync(ct);
        // Both maps are shared with ResolveOrCreateCategoryAsync, which adds the categories it
        // creates, so one batch never creates the same path twice.
        var categoryByFullName = new Dictionary<string, ProductCategory>(StringComparer.OrdinalIgnoreCase);
        var categoryByNameKey = new Dictionary<string, ProductCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in categories)
        {
            // Each category is keyed by its full path and by its bare name; TryAdd keeps the first
            // category seen when two share a key.
            categoryByFullName.TryAdd(category.FullName, category);
            categoryByFullName.TryAdd(category.Name, category);
            // A stored NameKey is preferred; otherwise the name is normalized the same way new
            // categories are keyed, and blank keys are left out.
            var key = string.IsNullOrWhiteSpace(category.NameKey) ? ProductCategory.Normalize(category.Name) : category.NameKey;
            if (!string.IsNullOrWhiteSpace(key)) categoryByNameKey.TryAdd(key, category);
        }
        // Every local product is loaded once; keys are trimmed and the first product wins when
        // references or barcodes repeat.
        var all = await db.Products.ToListAsync(ct);
        var byRef = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var byBarcode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in all)
        {
            if (!string.IsNullOrWhiteSpace(p.Reference))
                byRef.TryAdd(p.Reference.Trim(), p);
            if (!string.IsNullOrWhiteSpace(p.CodeBarre))
                byBarcode.TryAdd(p.CodeBarre.Trim(), p);
            // Repli nom uniquement pour les produits sans référence/codebarre :
            // sinon un nouveau produit au même nom resynchroniserait le premier au lieu de créer un nouvel objet.
            if (!string.IsNullOrWhiteSpace(p.Name) && string.IsNullOrWhiteSpace(p.Reference))
                byName.TryAdd(p.Name.Trim(), p);
        }

        // Only non-archived units are passed to the unit canonicalization below.
        var catalogUnits = await CatalogService.GetUnitsAsync(db, includeArchived: false);
        int applied = 0;
        bool hasMutations = false;
        foreach (var dto in pulled)
        {
            if (string.IsNullOrWhiteSpace(dto.Name)) continue;
            // With no reference in the DTO, the barcode stands in as the reference, both for
            // lookup and for a new product's Reference.
            var reference = !string.IsNullOrWhiteSpace(dto.Reference) ? dto.Reference.Trim() : dto.Barcode?.Trim();
            var barcode = string.IsNullOrWhiteSpace(dto.Barcode) ? null : dto.Barcode.Trim();
            var name = dto.Name.Trim();

            Product? entity = null;
            if (!string.IsNullOrWhiteSpace(reference))
                byRef.TryGetValue(reference, out entity);

            // A barcode match is accepted only when the references cannot conflict: the DTO has
            // none, the local product has none, or they are equal ignoring case. Otherwise a
            // product with another reference is never taken over through a shared barcode.
            if (entity is null && barcode is not null && byBarcode.TryGetValue(barcode, out var barcodeMatch)
                && (string.IsNullOrWhiteSpace(reference)
                    || string.IsNullOrWhiteSpace(barcodeMatch.Reference)
                    || string.Equals(barcodeMatch.Reference.Trim(), reference, StringComparison.OrdinalIgnoreCase)))
            {
                entity = barcodeMatch;
            }

            // Matching by name happens only when the DTO has neither reference nor barcode, and
            // only against products that had no reference.
            if (entity is null && string.IsNullOrWhiteSpace(reference) && string.IsNullOrWhiteSpace(barcode))
                byName.TryGetValue(name, out entity);

            // Categories are resolved one DTO at a time; new ones are saved before the product is
            // created.
            var fullName = string.IsNullOrWhiteSpace(dto.Category) ? defaultCategory.FullName : dto.Category.Trim();
            var category = await ResolveOrCreateCategoryAsync(db, fullName, defaultCategory, categoryByFullName, categoryByNameKey, ct);
            var canonicalUnit = CatalogService.CanonicalizeUnitName(catalogUnits, dto.Unit, "Unité");
            // Any ItemType outside the three known values, null included, is stored as "Stocke".
            var isKnownItemType = dto.ItemType is "NonStocke" or "Service" or "Stocke";
            var effectiveItemType = isKnownItemType ? dto.ItemType : "Stocke";

            var isNew = entity is null;
            if (isNew)
            {
                // A new product keeps the DTO reference (or the barcode standing in for it); only
                // when both are blank is a reference allocated from a prefix derived from the
                // resolved category.
                var allocatedReference = !string.IsNullOrWhiteSpace(reference)
                    ? reference
                    : await ProductService.AllocateReferenceAsync(db, ProductService.PrefixFor(category));
                entity = new Product
                {
                    Reference = allocatedReference,
                    DateCreation = DateTime.Now,
                };
                db.Products.Add(entity);
            }

            // A blank DTO barcode clears it on a new product and keeps the current one otherwise.
            // A barcode equal to the entity's reference is not copied into CodeBarre. Example:
            // Reference empty and Barcode "123" create a product with Reference "123" and
            // CodeBarre null.
            var newBarcode = string.IsNullOrWhiteSpace(barcode)
                ? (isNew ? null : entity!.CodeBarre)
                : !string.Equals(barcode, entity!.Reference, StringComparison.OrdinalIgnoreCase) ? barcode : (isNew ? null : entity.CodeBarre);
            var emplacement = string.IsNullOrWhiteSpace(dto.Location) ? null : dto.Location.Trim();
            var description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description.Trim();

            decimal newQuantity;
            decimal? newCloudStockBase;
            // Only an existing product without variants that already has a cloud base is rebased;
            // every other case takes the cloud value directly.
            if (!isNew && !entity!.HasVariants && entity.CloudStockBase is decimal kept)
            {
                // The pending delta counts as already pushed only when this product's id is in
                // stockApplied; without the set it is 0.
                var pushedAmount = stockApplied?.Contains(entity.Id) == true ? entity.CloudStockPending : 0m;
                // Local drift since the last base is kept on top of the cloud stock. Example: base
                // 10, local 13, nothing pushed, cloud 15 gives Quantity 18 and base 15. With a
                // pushed delta of 3, cloud 13 gives 13 + (13 - 13) = 13 and base 10.
                newQuantity = dto.StockQuantity + (entity.Quantity - (kept + pushedAmount));
                newCloudStockBase = dto.StockQuantity - pushedAmount;
            }
            else
            {
                newQuantity = dto.StockQuantity;
                // Products with variants keep their existing base; new and base-less products take
                // the cloud stock as both quantity and base.
                newCloudStockBase = !isNew && entity!.HasVariants ? entity.CloudStockBase : dto.StockQuantity;
            }

            // The comparison covers each field written below except the barcode, so a DTO that
            // matches the local product exactly is neither counted nor saved.
            var changed = isNew ||
                          entity!.Name != name ||
                          entity.Marque != (string.IsNullOrWhiteSpace(dto.Brand) ? null : dto.Brand.Trim()) ||
                          entity.Categorie != category.FullName ||
                          entity.CategoryId != category.Id ||
                          entity.UniteMesure != canonicalUnit ||
                          entity.ItemType != effectiveItemType ||
                          entity.Emplacement != emplacement ||
                          entity.Description != description ||
                          entity.Price != dto.SalePrice ||
                          entity.PrixAchat != dto.PurchasePrice ||
                          entity.PrixVenteMin != dto.MinSalePrice ||
                          entity.TauxTva != dto.TvaRate ||
                          entity.Quantity != newQuantity ||
                          entity.CloudStockBase != newCloudStockBase ||
                          entity.StockMinimum != dto.MinStock ||
                          entity.CanBeSold != dto.CanBeSold ||
                          entity.CanBePurchased != dto.CanBePurchased ||
                          entity.TracksSerialNumbers != dto.TracksSerialNumbers ||
                          entity.TracksLots != dto.TracksLots ||
                          entity.DecimalesQuantite != dto.QuantityDecimals ||
                          entity.DureeGarantieMois != dto.WarrantyMonths ||
                          entity.IsArchived != !dto.IsActive;

            if (changed)
            {
                entity.Name = name;
                if (!string.IsNullOrWhiteSpace(reference) && isNew)
                    entity.Reference = reference;
                entity.CodeBarre = newBarcode;
                entity.Marque = string.IsNullOrWhiteSpace(dto.Brand) ? null : dto.Brand.Trim();
                entity.Categorie = category.FullName;
                entity.CategoryId = category.Id;
                entity.UniteMesure = canonicalUnit;
                entity.ItemType = effectiveItemType;
                entity.Emplacement = emplacement;
                entity.Description = description;
                entity.TauxTva = dto.TvaRate;
                entity.Price = dto.SalePrice;
                entity.PrixAchat = dto.PurchasePrice;
                entity.PrixVenteMin = dto.MinSalePrice;
                entity.Quantity = newQuantity;
                entity.CloudStockBase = newCloudStockBase;
                entity.StockMinimum = dto.MinStock;
                entity.CanBeSold = dto.CanBeSold;
                entity.CanBePurchased = dto.CanBePurchased;
                entity.TracksSerialNumbers = dto.TracksSerialNumbers;
                entity.TracksLots = dto.TracksLots;
                entity.DecimalesQuantite = dto.QuantityDecimals;
                entity.DureeGarantieMois = dto.WarrantyMonths;
                entity.IsArchived = !dto.IsActive;
                // The cloud timestamp is UTC and is converted to local time before being stored.
                entity.DateModification = dto.UpdatedAtUtc.ToLocalTime();

                // Re-indexing under the stored values lets a later DTO in the same batch find this
                // product, including one just added.
                if (!string.IsNullOrWhiteSpace(entity.Reference)) byRef[entity.Reference] = entity;
                if (!string.IsNullOrWhiteSpace(entity.CodeBarre)) byBarcode[entity.CodeBarre] = entity;
                if (string.IsNullOrWhiteSpace(entity.Reference)) byName[entity.Name] = entity;
                applied++;
                hasMutations = true;
            }
        }

        // Pending product changes are saved in one call; categories were already saved as they
        // were created.
        if (hasMutations) await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>
    /// Walks a "Parent &gt; Child" path level by level, reusing known categories and creating
    /// missing ones. Example: "Boissons &gt; Sodas" checks "Boissons", then "Boissons &gt; Sodas",
    /// and returns the deepest level or the fallback.
    /// </summary>
    private static async Task<ProductCategory> ResolveOrCreateCategoryAsync(AppDbContext db, string fullName, ProductCategory fallback, Dictionary<string, ProductCategory> cache, Dictionary<string, ProductCategory> byNameKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return fallback;
        if (cache.TryGetValue(fullName, out var cached)) return cached;
        // Empty segments and surrounding spaces are dropped, so "A >  > B " gives ["A", "B"], and
        // a string made only of separators yields no parts.
        var parts = fullName.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return fallback;

        ProductCategory? parent = null;
        var currentPath = string.Empty;
        foreach (var part in parts)
        {
            currentPath = string.IsNullOrEmpty(currentPath) ? part : $"{currentPath} > {part}";
            var partKey = ProductCategory.Normalize(part);
            // A path already resolved in this batch, or loaded by full path, is reused as the
            // parent of the next level.
            if (cache.TryGetValue(currentPath, out var existing)) { parent = existing; continue; }
            // The normalized segment name alone is matched, whatever that category's parent is.
            if (!string.IsNullOrWhiteSpace(partKey) && byNameKey.TryGetValue(partKey, out existing))
            {
                cache[currentPath] = existing;
                parent = existing;
                continue;
            }

            var created = new ProductCategory
            {
                Name = part,
                NameKey = partKey,
                ParentId = parent?.Id,
                Parent = parent,
                IsArchived = false,
            };
            db.ProductCategories.Add(created);
            // Saving here gives the new category its Id, which the next level's ParentId and the
            // product's CategoryId rely on.
            await db.SaveChangesAsync(ct);
            cache[currentPath] = created;
            if (!string.IsNullOrWhiteSpace(partKey)) byNameKey[partKey] = created;
            // A top-level category is also cached under its bare name, mirroring how loaded
            // categories are keyed by Name.
            if (parent is null) cache.TryAdd(part, created);
            parent = created;
        }
        return parent ?? fallback;
    }

    public static async Task<int> ApplyCustomersAsync(AppDbContext db, List<CloudPulledCustomerDto> pulled, CancellationToken ct)
    {
        // Customers are matched by external UID first, then by a normalized "name|phone" key built
        // the same way for local and pulled rows.
        var all = await db.Customers.ToListAsync(ct);
        var byNamePhone = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
        var byExternal = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in all)
        {
            byNamePhone.TryAdd($"{NormalizeKey(c.Nom)}|{NormalizeKey(c.Telephone)}", c);
            if (!string.IsNullOrWhiteSpace(c.CustomerUid)) byExternal.TryAdd(c.CustomerUid, c);
        }

        int applied = 0;
        foreach (var dto in pulled)
        {
            if (string.IsNullOrWhiteSpace(dto.FullName)) continue;
            var key = $"{NormalizeKey(dto.FullName)}|{NormalizeKey(dto.PhoneNumber)}";
            Customer? entity = null;
            if (!string.IsNullOrWhiteSpace(dto.ExternalUid)) byExternal.TryGetValue(dto.ExternalUid, out entity);
            if (entity is null) byNamePhone.TryGetValue(key, out entity);

            var isNew = entity is null;
            if (isNew)
            {
                entity = new Customer { DateCreation = DateTime.Now };
                db.Customers.Add(entity);
            }
            // The key points to this entity even if nothing changes, so a later DTO with the same
            // name and phone updates it rather than creating a duplicate.
            byNamePhone[key] = entity!;

            // A blank DTO UID never clears the stored one; a different UID replaces it and moves
            // the UID index entry.
            var identityChanged = !string.IsNullOrWhiteSpace(dto.ExternalUid) && !string.Equals(entity!.CustomerUid, dto.ExternalUid, StringComparison.OrdinalIgnoreCase);
            if (identityChanged)
            {
                if (!string.IsNullOrWhiteSpace(entity.CustomerUid)) byExternal.Remove(entity.CustomerUid);
                entity.CustomerUid = dto.ExternalUid;
                byExternal[dto.ExternalUid!] = entity;
            }

            // "Entreprise" in any case gives "Entreprise"; any other non-blank value gives
            // "Particulier"; a blank value gives "Particulier" for a new customer and keeps the
            // existing type otherwise.
            var customerType = string.Equals(dto.CustomerType?.Trim(), "Entreprise", StringComparison.OrdinalIgnoreCase)
                ? "Entreprise"
                : !string.IsNullOrWhiteSpace(dto.CustomerType) ? "Particulier" : isNew ? "Particulier" : entity!.Type;

            // A null stored credit limit compares as 0, matching the mapping of 0 to null below.
            // Payment days are compared and written only when the DTO carries an external UID.
            var changed = isNew || identityChanged ||
                          entity!.Nom != dto.FullName.Trim() ||
                          entity.Telephone != (dto.PhoneNumber ?? string.Empty) ||
                          entity.Email != (dto.Email ?? string.Empty) ||
                          entity.Adresse != (dto.Address ?? string.Empty) ||
                          entity.Type != customerType ||
                          entity.Ncc != dto.Ncc ||
                          entity.Rccm != dto.Rccm ||
                          entity.RegimeImposition != dto.RegimeImposition ||
                          entity.PlafondCredit.GetValueOrDefault() != dto.CreditLimit ||
                          (dto.ExternalUid is not null && entity.DelaiPaiementJours != dto.PaymentDays) ||
                          entity.Actif != dto.IsActive;

            if (changed)
            {
                entity!.Nom = dto.FullName.Trim();
                entity.Telephone = dto.PhoneNumber ?? string.Empty;
                entity.Email = dto.Email ?? string.Empty;
                entity.Adresse = dto.Address ?? string.Empty;
                entity.Type = customerType;
                // Null Ncc, Rccm or RegimeImposition values leave the stored values in place
                // instead of clearing them.
                if (dto.Ncc is not null) entity.Ncc = dto.Ncc;
                if (dto.Rccm is not null) entity.Rccm = dto.Rccm;
                if (dto.RegimeImposition is not null) entity.RegimeImposition = dto.RegimeImposition;
                // 0 = « pas de plafond » côté web ; côté desktop, null = aucun plafond.
                entity.PlafondCredit = dto.CreditLimit > 0 ? dto.CreditLimit : null;
                if (dto.ExternalUid is not null) entity.DelaiPaiementJours = dto.PaymentDays;
                entity.Notes = dto.Notes;
                entity.Actif = dto.IsActive;
                applied++;
            }
        }

        // Customers are saved in one call, only when at least one was added or changed.
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }

    public static async Task<int> ApplySuppliersAsync(AppDbContext db, List<CloudPulledSupplierDto> pulled, CancellationToken ct)
    {
        var all = await db.Suppliers.ToListAsync(ct);
        var byName = new Dictionary<string, Supplier>(StringComparer.OrdinalIgnoreCase);
        var byExternal = new Dictionary<string, Supplier>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in all)
        {
            // Suppliers are indexed by their stored NameKey or, when it is blank, by the
            // normalized name, so keys match the normalization applied to pulled names.
            var key = !string.IsNullOrWhiteSpace(s.NameKey) ? s.NameKey : SupplierNameNormalization.Normalize(s.Name);
            if (!string.IsNullOrWhiteSpace(key)) byName.TryAdd(key, s);
            if (!string.IsNullOrWhiteSpace(s.SupplierUid)) byExternal.TryAdd(s.SupplierUid, s);
        }

        int applied = 0;
        foreach (var dto in pulled)
        {
            if (string.IsNullOrWhiteSpace(dto.Name)) continue;
            var nom = dto.Name.Trim();
            var normalized = SupplierNameNormalization.Normalize(nom);

            Supplier? entity = null;
            if (!string.IsNullOrWhiteSpace(dto.ExternalUid)) byExternal.TryGetValue(dto.ExternalUid, out entity);
            if (entity is null) byName.TryGetValue(normalized, out entity);

            var isNew = entity is null;
            if (isNew)
            {
                // A new supplier is registered under its normalized name at once, so repeats of
                // the name later in the batch update it.
                entity = new Supplier { DateCreation = DateTime.Now, NameKey = normalized };
                db.Suppliers.Add(entity);
                byName[normalized] = entity!;
            }

            // As with customers, only a non-blank UID different from the stored one replaces it
            // and moves the UID index entry.
            var identityChanged = !string.IsNullOrWhiteSpace(dto.ExternalUid) && !string.Equals(entity!.SupplierUid, dto.ExternalUid, StringComparison.OrdinalIgnoreCase);
            if (identityChanged)
            {
                if (!string.IsNullOrWhiteSpace(entity.SupplierUid)) byExternal.Remove(entity.SupplierUid);
                entity.SupplierUid = dto.ExternalUid;
                byExternal[dto.ExternalUid!] = entity;
            }

            // Commercial fields are compared and written only when the DTO carries PaymentTerms,
            // so DTOs without them leave those fields unchanged.
            bool hasCommercial = dto.PaymentTerms is not null;
            // The comparison is ordinal, so a change of letter case alone counts as a rename.
            bool nameChanged = !string.Equals(entity!.Name, nom, StringComparison.Ordinal);
            var changed = isNew || identityChanged || nameChanged ||
                          entity.Telephone != (dto.PhoneNumber ?? string.Empty) ||
                          entity.Email != (dto.Email ?? string.Empty) ||
                          entity.Adresse != (dto.Address ?? string.Empty) ||
                          entity.NCC != (dto.TaxNumber ?? string.Empty) ||
                          entity.IsArchived != !dto.IsActive ||
                          (hasCommercial &&
                           (entity.RCCM != (dto.Rccm ?? string.Empty) ||
                            entity.ConditionsPaiement != dto.PaymentTerms ||
                            entity.DelaiLivraisonJours != dto.DeliveryDays ||
                            entity.Ville != (dto.City ?? string.Empty) ||
                            entity.Pays != (dto.Country ?? string.Empty) ||
                            entity.DomaineActivite != (dto.BusinessDomain ?? string.Empty) ||
                            entity.SiteWeb != (dto.Website ?? string.Empty) ||
                            (!string.IsNullOrWhiteSpace(dto.Status) && entity.Statut != dto.Status)));

            if (changed)
            {
                entity.Name = nom;
                // A blank NameKey is filled in. A renamed supplier is re-keyed only when the new
                // key is free or already its own; otherwise NameKey keeps its old value while Name
                // changes.
                if (string.IsNullOrWhiteSpace(entity.NameKey))
                {
                    entity.NameKey = normalized;
                }
                else if (nameChanged && !string.Equals(entity.NameKey, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    // Conserve l'index cohérent avec Name pour le contrôle d'unicité local.
                    if (!byName.TryGetValue(normalized, out var occupant) || ReferenceEquals(occupant, entity))
                    {
                        byName.Remove(entity.NameKey);
                        entity.NameKey = normalized;
                        byName[normalized] = entity;
                    }
                }
                entity.Telephone = dto.PhoneNumber ?? string.Empty;
                entity.Email = dto.Email ?? string.Empty;
                entity.Adresse = dto.Address ?? string.Empty;
                entity.NCC = dto.TaxNumber ?? string.Empty;
                entity.Notes = dto.Notes ?? string.Empty;
                entity.IsArchived = !dto.IsActive;
                if (hasCommercial)
                {
                    entity.RCCM = dto.Rccm ?? string.Empty;
                    // Blank payment terms are stored as "Comptant"; status is written only when
                    // the DTO gives a non-blank one.
                    entity.ConditionsPaiement = string.IsNullOrWhiteSpace(dto.PaymentTerms) ? "Comptant" : dto.PaymentTerms;
                    entity.DelaiLivraisonJours = dto.DeliveryDays;
                    entity.Ville = dto.City ?? string.Empty;
                    entity.Pays = dto.Country ?? string.Empty;
                    entity.DomaineActivite = dto.BusinessDomain ?? string.Empty;
                    entity.SiteWeb = dto.Website ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(dto.Status)) entity.Statut = dto.Status;
                }
                applied++;
            }
        }

        // Suppliers are saved in one call, only when at least one was added or changed.
        if (applied > 0) await db.SaveChangesAsync(ct);
        return applied;
    }
}
