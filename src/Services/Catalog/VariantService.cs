using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>Règles des variantes de produits.</summary>
public static class VariantService
{
    /// <summary>
    /// The seed is one empty combination, so each attribute multiplies the list by its values:
    /// [[1,2],[3]] gives [1,3] and [2,3]. Any attribute with no values empties the whole result.
    /// </summary>
    public static List<List<int>> Combinations(IReadOnlyList<IReadOnlyList<int>> valuesPerAttribute)
    {
        var combos = new List<List<int>> { new() };
        foreach (var values in valuesPerAttribute)
        {
            if (values.Count == 0) return [];    // un attribut sans valeur : rien à générer
            combos = combos.SelectMany(prefix => values.Select(v => prefix.Append(v).ToList())).ToList();
        }
        // With no attributes the loop leaves the single empty seed, which is turned into an empty
        // list here.
        return valuesPerAttribute.Count == 0 ? [] : combos;
    }

    /// <summary>
    /// Ids are sorted so the key does not depend on attribute order: [3,1] and [1,3] both give
    /// "1,3".
    /// </summary>
    public static string ComboKey(IEnumerable<int> valueIds) => string.Join(",", valueIds.OrderBy(v => v));

    /// <summary>M / Rouge — dans l'ordre des attributs du produit.</summary>
    public static string Label(IEnumerable<int> valueIds, IReadOnlyList<int> attributeOrder,
        IReadOnlyDictionary<int, ProductAttributeValue> values)
    {
        // Ids missing from the dictionary are dropped. Values whose attribute is not in the order
        // go last, and OrderBy is stable, so they keep their input order.
        var ordered = valueIds.Where(values.ContainsKey).Select(id => values[id])
            .OrderBy(v => attributeOrder.ToList().IndexOf(v.AttributeId) is var i && i >= 0 ? i : int.MaxValue);
        return string.Join(" / ", ordered.Select(v => v.Name));
    }

    /// <summary>La référence de l'article suivie des codes des valeurs, limitée à 50 caractères.</summary>
    public static string ProposeReference(string articleReference, IEnumerable<string> valueNames)
    {
        var codes = valueNames.Select(ProductVariant.ValueCode).ToList();
        var composed = codes.Count == 0 ? articleReference : $"{articleReference}-{string.Join("-", codes)}";
        // A longer reference is cut, not rejected. A 48-character reference plus "-M" plus "-R"
        // makes 52 characters, which are cut back to the first 50.
        return composed.Length <= 50 ? composed : composed[..50];    // Product.Reference fait 50
    }

    /// <summary>Après un renommage, réécrit Libelle sur les variantes où la valeur est présente.</summary>
    public static async Task RefreshLabelsForValueAsync(AppDbContext db, int valueId)
    {
        var variantIds = await db.ProductVariantValues.Where(v => v.AttributeValueId == valueId)
            .Select(v => v.VariantId).Distinct().ToListAsync();
        if (variantIds.Count == 0) return;

        // All the affected variants are loaded with their values, so each label is rebuilt from
        // the full combination, not only the renamed value.
        var variants = await db.ProductVariants.Include(v => v.Values).Where(v => variantIds.Contains(v.Id)).ToListAsync();
        var productIds = variants.Select(v => v.ProductId).Distinct().ToList();
        var orders = (await db.ProductAttributeLinks.AsNoTracking().Where(l => productIds.Contains(l.ProductId)).ToListAsync())
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<int>)g.OrderBy(l => l.Position).Select(l => l.AttributeId).ToList());
        var valueIds = variants.SelectMany(v => v.Values.Select(x => x.AttributeValueId)).Distinct().ToList();
        var values = await db.ProductAttributeValues.AsNoTracking().Where(v => valueIds.Contains(v.Id)).ToDictionaryAsync(v => v.Id);

        foreach (var variant in variants)
        {
            // A product with no attribute links gets an empty order, so its label keeps the values
            // in their stored order.
            var order = orders.TryGetValue(variant.ProductId, out var o) ? o : Array.Empty<int>();
            variant.Libelle = Label(variant.Values.Select(v => v.AttributeValueId), order, values);
        }
        // One save covers every rewritten label.
        await db.SaveChangesAsync();
    }

    /// <summary>Les variantes d'un produit, dans leur ordre d'affichage.</summary>
    public static Task<List<ProductVariant>> GetVariantsAsync(AppDbContext db, int productId, bool includeArchived = true) =>
        db.ProductVariants.AsNoTracking()
            .Include(v => v.Values).ThenInclude(v => v.AttributeValue)
            .Where(v => v.ProductId == productId && (includeArchived || !v.IsArchived))
            .OrderBy(v => v.SortOrder).ThenBy(v => v.Id)
            .ToListAsync();

    /// <summary>Les variantes des produits donnés, d'un seul coup.</summary>
    public static async Task<Dictionary<int, List<ProductVariant>>> GetVariantsByProductAsync(
        AppDbContext db, IEnumerable<int> productIds, bool includeArchived = true)
    {
        var ids = productIds.Distinct().ToList();
        var all = new List<ProductVariant>();
        // Every variant of a product falls in the same chunk, so the order of each group built
        // below still holds across chunks.
        foreach (var chunk in ids.Chunk(500))    // SQLite refuse un IN illimité
        {
            var batch = await db.ProductVariants.AsNoTracking()
                .Include(v => v.Values).ThenInclude(v => v.AttributeValue)
                .Where(v => chunk.Contains(v.ProductId) && (includeArchived || !v.IsArchived))
                .OrderBy(v => v.SortOrder).ThenBy(v => v.Id)
                .ToListAsync();
            all.AddRange(batch);
        }
        return all.GroupBy(v => v.ProductId).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>Les attributs d'un produit avec leurs valeurs, dans l'ordre.</summary>
    public static async Task<List<ProductAttribute>> GetProductAttributesAsync(AppDbContext db, int productId)
    {
        var links = await db.ProductAttributeLinks.AsNoTracking()
            .Include(l => l.Attribute).ThenInclude(a => a.Values)
            .Where(l => l.ProductId == productId).OrderBy(l => l.Position).ToListAsync();
        return links.Select(l => l.Attribute).ToList();    // déjà dans l'ordre de la jointure
    }

    /// <summary>
    /// Trouve la variante portant ce code-barres, sinon cette référence.
    /// <para>Sans variante, la ligne par défaut porte les codes du produit.
    /// En majuscules comme en minuscules : une douchette ré-émet parfois les lettres.
    /// La ligne par défaut cachée d'un produit à variantes n'est jamais renvoyée.</para>
    /// </summary>
    public static async Task<VariantMatch?> FindByCodeAsync(AppDbContext db, string code, bool includeArchived = false)
    {
        var raw = code?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        // Both sides are lowered, so "ab12" matches a stored "AB12".
        var lowered = raw.ToLower();

        // The barcode is tried first. The reference lookup below runs only when no barcode
        // matches.
        var variant = await db.ProductVariants.AsNoTracking().Include(v => v.Product)
            .Where(v => (includeArchived || !v.IsArchived) && v.CodeBarre != null && v.CodeBarre.ToLower() == lowered)
            .OrderByDescending(v => v.IsDefault ? 0 : 1)    // en cas de doublon, la variante réelle plutôt que la ligne par défaut
            .FirstOrDefaultAsync();

        variant ??= await db.ProductVariants.AsNoTracking().Include(v => v.Product)
            .Where(v => (includeArchived || !v.IsArchived) && v.Reference.ToLower() == lowered)
            .OrderByDescending(v => v.IsDefault ? 0 : 1)
            .FirstOrDefaultAsync();

        if (variant?.Product is not { } product) return null;
        // On a product with variants, the default line is the one with an empty Libelle. That
        // hidden line is rejected here, even when it was the only match.
        if (product.HasVariants && variant.IsDefault && string.IsNullOrEmpty(variant.Libelle)) return null;
        // An archived product hides all of its variants, even ones that are not archived
        // themselves.
        if (!includeArchived && product.IsArchived) return null;

        return new VariantMatch(product, variant);
    }

    /// <summary>
    /// La ligne par défaut d'un produit, la créant au besoin.
    /// <para>Référence, code-barres, coût, quantité et stock défectueux y sont recopiés depuis le produit.</para>
    /// </summary>
    public static async Task<ProductVariant> DefaultVariantAsync(AppDbContext db, Product product)
    {
        var variant = await db.ProductVariants.FirstOrDefaultAsync(v => v.ProductId == product.Id && v.IsDefault);
        if (variant != null) return variant;

        variant = new ProductVariant
        {
            Product = product,
            IsDefault = true,
            Reference = product.Reference,
            CodeBarre = product.CodeBarre,
            Quantity = product.Quantity,
            PrixAchat = product.PrixAchat,
            StockDefectueux = product.StockDefectueux,
        };
        db.ProductVariants.Add(variant);
        // The save gives the new line its Id right away, so the caller can use it at once.
        await db.SaveChangesAsync();
        return variant;
    }

    /// <summary>
    /// La variante qui porte le stock d'un produit, la ligne par défaut s'il n'en a pas.
    /// </summary>
    public static async Task<ProductVariant> ResolveAsync(AppDbContext db, Product product, int? variantId = null)
    {
        // An explicit id always wins. It must still exist and belong to this product.
        if (variantId is { } id)
        {
            var variant = await db.ProductVariants.FirstOrDefaultAsync(v => v.Id == id)
                ?? throw new InvalidOperationException("Cette variante n'existe plus.");
            if (variant.ProductId != product.Id)
                throw new InvalidOperationException($"La variante choisie n'appartient pas à « {product.Name} ».");
            return variant;
        }
        // A product with variants has no fallback line, so the caller must name one.
        if (product.HasVariants)
            throw new InvalidOperationException($"Choisissez la variante de « {product.Name} ».");

        return await DefaultVariantAsync(db, product);
    }

    /// <summary>La même opération que <see cref="ResolveAsync"/>, en synchrone.</summary>
    public static ProductVariant Resolve(AppDbContext db, Product product, int? variantId = null)
    {
        // Same steps as ResolveAsync. Keep the two in step when either one changes.
        if (variantId is { } id)
        {
            var variant = db.ProductVariants.FirstOrDefault(v => v.Id == id)
                ?? throw new InvalidOperationException("Cette variante n'existe plus.");
            if (variant.ProductId != product.Id)
                throw new InvalidOperationException($"La variante choisie n'appartient pas à « {product.Name} ».");
            return variant;
        }
        if (product.HasVariants)
            throw new InvalidOperationException($"Choisissez la variante de « {product.Name} ».");

        // Same creation as DefaultVariantAsync, saved at once so the line gets its Id.
        var defaultVariant = db.ProductVariants.FirstOrDefault(v => v.ProductId == product.Id && v.IsDefault);
        if (defaultVariant != null) return defaultVariant;

        defaultVariant = new ProductVariant
        {
            Product = product,
            IsDefault = true,
            Reference = product.Reference,
            CodeBarre = product.CodeBarre,
            Quantity = product.Quantity,
            PrixAchat = product.PrixAchat,
            StockDefectueux = product.StockDefectueux,
        };
        db.ProductVariants.Add(defaultVariant);
        db.SaveChanges();
        return defaultVariant;
    }

    /// <summary>
    /// Le stock disponible d'une ligne de vente.
    /// </summary>
    public static decimal Available(Product product, ProductVariant variant) =>
        product.HasVariants ? variant.Quantity : product.Quantity;

    /// <summary>En entrée comme en sortie : un produit sans variantes a une seule ligne et la somme chiffre la même chose.</summary>
    public static void AddQuantity(Product product, ProductVariant variant, decimal delta)
    {
        // The product total always moves. Without variants, stock is read from the product (see
        // Available), so only the product is changed.
        product.Quantity += delta;
        if (product.HasVariants) variant.Quantity += delta;
    }

    /// <summary>
    /// Same rule as AddQuantity, applied to defective stock.
    /// </summary>
    public static void AddDefective(Product product, ProductVariant variant, decimal delta)
    {
        product.StockDefectueux += delta;
        if (product.HasVariants) variant.StockDefectueux += delta;
    }

    /// <summary>
    /// With variants the cost is per variant. Without them the product carries it, and SetCost
    /// writes to the same place it reads from.
    /// </summary>
    public static decimal Cost(Product product, ProductVariant variant) =>
        product.HasVariants ? variant.PrixAchat : product.PrixAchat;

    public static void SetCost(Product product, ProductVariant variant, decimal cost)
    {
        if (product.HasVariants) variant.PrixAchat = cost; else product.PrixAchat = cost;
    }

    /// <summary>Le prix de la variante quand elle en a un : le Price du produit sert de repli.</summary>
    public static decimal Price(Product product, ProductVariant? variant) => variant?.Price ?? product.Price;

    /// <summary>
    /// The variant label is added to the name only on a product with variants, so a default line
    /// shows the bare product name.
    /// </summary>
    public static string LineName(Product product, ProductVariant? variant) =>
        variant is null ? product.Name : ProductVariant.DisplayName(product.Name, product.HasVariants ? variant.Libelle : null);

    /// <summary>La référence à porter sur la ligne : celle de la variante quand le produit en a, celle du produit sinon.</summary>
    public static string LineReference(Product product, ProductVariant? variant) =>
        product.HasVariants && variant != null ? variant.Reference : product.Reference;
}
