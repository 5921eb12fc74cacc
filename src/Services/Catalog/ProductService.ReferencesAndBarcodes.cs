using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Les articles : variantes, catégories, références avec préfixe,
/// achat/vente en unités différentes avec facteur de conversion, EAN-13 interne.
/// </summary>
public static partial class ProductService
{
    /// <summary>Autorité applicative sur la fiche : Administrateur et Stock l'éditent, les autres rôles la lisent.</summary>
    public static bool CanEdit(User? user) =>
        user?.Role is "Administrateur" or "Stock";

    public const string ReadOnlyMessage =
        "Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.";

    /// <summary>Préfixe de référence par défaut.</summary>
    public const string DefaultReferencePrefix = "ART";

    /// <summary>Gardes métier de vente et d'achat.</summary>
    public static IQueryable<Product> Sellable(IQueryable<Product> products) =>
        products.Where(p => !p.IsArchived && p.CanBeSold);

    public static IQueryable<Product> Purchasable(IQueryable<Product> products) =>
        products.Where(p => !p.IsArchived && p.CanBePurchased);

    /// <summary>
    /// Préfixe de référence d'une catégorie : le sien s'il est défini, sinon celui de son
    /// parent, sinon ART.
    /// </summary>
    public static string PrefixFor(ProductCategory? category) =>
        CatalogService.CleanPrefix(category?.ReferencePrefix ?? category?.Parent?.ReferencePrefix)
        ?? DefaultReferencePrefix;

    /// <summary>
    /// The prefix is escaped so that characters such as a dot or a plus sign are matched literally.
    /// </summary>
    private static System.Text.RegularExpressions.Regex SequencePattern(string prefix) =>
        new($"^{System.Text.RegularExpressions.Regex.Escape(prefix)}-(\\d+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Dernier numéro connu d'un préfixe : le plus grand entre la séquence enregistrée et
    /// les références d'articles déjà créées avec ce préfixe.
    /// </summary>
    private static async Task<int> LastNumberAsync(AppDbContext db, string prefix)
    {
        var sequence = await db.ReferenceSequences.AsNoTracking().FirstOrDefaultAsync(r => r.Prefix == prefix);
        var pattern = SequencePattern(prefix);
        var start = prefix + "-";
        // StartsWith narrows the rows in SQL. The case-insensitive regex then keeps only
        // references of the form PREFIX-digits. TryParse skips digit runs that overflow int
        // instead of throwing.
        var fromProducts = (await db.Products.AsNoTracking()
                .Where(p => p.Reference.StartsWith(start)).Select(p => p.Reference).ToListAsync())
            .Select(r => pattern.Match(r)).Where(m => m.Success && int.TryParse(m.Groups[1].Value, out _))
            .Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
        // Taking the maximum prevents reuse of a number when references were typed by hand or the
        // sequence row is missing or behind.
        return Math.Max(sequence?.LastNumber ?? 0, fromProducts);
    }

    private static async Task<bool> ReferenceExistsAsync(AppDbContext db, string reference, int? exceptId = null) =>
        await ReferenceOwnerAsync(db, reference, exceptId) is not null;

    private static string ResolveScopedPrefix(string prefix)
    {
        var raw = string.IsNullOrWhiteSpace(prefix) ? DefaultReferencePrefix : prefix.Trim().ToUpperInvariant();
        // When a device code is active, references are scoped per device, for example
        // ART-POSTE-000001 instead of ART-000001.
        var device = DocumentNumberingService.ResolveActiveDeviceCode(null);
        if (string.IsNullOrEmpty(device)) return raw;
        // Idempotent : le code du poste n'est pas ajouté deux fois.
        return raw.EndsWith("-" + device, StringComparison.OrdinalIgnoreCase) ? raw : raw + "-" + device;
    }

    /// <summary>Alloue la prochaine référence et fait avancer la séquence.</summary>
    public static async Task<string> AllocateReferenceAsync(AppDbContext db, string prefix)
    {
        // The sequence advances only to the number that was actually handed out, so the counter
        // never goes backwards.
        var reference = await PeekNextReferenceAsync(db, prefix);
        await RecordReferenceAsync(db, reference);
        return reference;
    }

    /// <summary>
    /// Fait avancer la séquence jusqu'au numéro de la référence : le compteur reste strictement
    /// croissant. Format ART-NNNNNN ou ART-POSTE-NNNNNN.
    /// </summary>
    private static async Task RecordReferenceAsync(AppDbContext db, string reference)
    {
        // The prefix is 1 to 6 characters with an optional device part of 1 to 8 characters. The
        // number has at most 9 digits, so it always fits in an int. A reference that does not
        // match leaves every sequence unchanged.
        var match = System.Text.RegularExpressions.Regex.Match(
            reference, @"^([A-Za-z0-9]{1,6}(?:-[A-Za-z0-9]{1,8})?)-(\d{1,9})$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success || !int.TryParse(match.Groups[2].Value, out var number)) return;
        var prefix = match.Groups[1].Value.ToUpperInvariant();
        var sequence = await db.ReferenceSequences.FirstOrDefaultAsync(r => r.Prefix == prefix);
        // The new or raised sequence is only tracked here. It is written when the caller saves the
        // context.
        if (sequence is null) db.ReferenceSequences.Add(new ReferenceSequence { Prefix = prefix, LastNumber = number });
        else if (sequence.LastNumber < number) sequence.LastNumber = number;
    }

    /// <summary>Clé de contrôle (chiffre final) d’un EAN à partir des chiffres précédents.</summary>
    public static int EanCheckDigit(string digitsWithoutCheck)
    {
        var sum = 0;
        for (var i = 0; i < digitsWithoutCheck.Length; i++)
        {
            // Digits are weighted from the right, so the digit next to the check digit always gets
            // weight 3. For example, the EAN-8 body 1234567 gives 7×3 + 6 + 5×3 + 4 + 3×3 + 2 +
            // 1×3 = 60, so the check digit is 0.
            var digit = digitsWithoutCheck[^(1 + i)] - '0';
            sum += i % 2 == 0 ? digit * 3 : digit;
        }
        // The outer modulo turns a sum that is already a multiple of 10 into 0, not 10. For
        // example, a sum of 60 gives 0 and a sum of 57 gives 3.
        return (10 - sum % 10) % 10;
    }

    // --- Vérification des codes-barres au moment de la saisie ---

    /// <summary>Null si le format est acceptable (vide compris), message sinon :
    /// EAN-13 et EAN-8 à chiffres sont contrôlés avec leur clé de contrôle, le reste est librement saisissable (jusqu’à 40 caractères).</summary>
    public static string? ValidateBarcodeFormat(string? code)
    {
        var value = (code ?? string.Empty).Trim();
        // An empty or whitespace-only code counts as valid, meaning no barcode.
        if (value.Length == 0) return null;
        if (value.Length > 40) return "Le code-barres ne doit pas dépasser 40 caractères.";
        if (value.Any(char.IsWhiteSpace)) return "Le code-barres ne doit pas contenir d'espace.";
        // Only all-digit codes of length 8 or 13 are checked. A 12-digit or 14-digit code passes
        // without a check-digit test.
        if ((value.Length == 8 || value.Length == 13) && value.All(char.IsAsciiDigit))
        {
            var expected = EanCheckDigit(value[..^1]);
            if (value[^1] - '0' != expected)
                return $"Code EAN-{value.Length} invalide : la clé de contrôle (dernier chiffre) devrait être {expected}. Vérifiez la saisie ou la lecture du scanner.";
        }
        return null;
    }

    /// <summary>Article déjà détenteur du code (lui-même exclu), null s’il est libre.</summary>
    public static async Task<Product?> FindBarcodeOwnerAsync(AppDbContext db, string? code, int? exceptId)
    {
        var value = code?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        return await db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.CodeBarre == value && p.Id != (exceptId ?? 0));
    }

    /// <summary>Code EAN interne unique : préfixe 20 (plage internationale réservée aux codes internes) + 10 chiffres aléatoires + clé de contrôle, vérifié contre les codes déjà utilisés (articles ET variantes).</summary>
    public static async Task<string> GenerateInternalBarcodeAsync(AppDbContext db)
    {
        string candidate;
        do
        {
            // The upper bound of NextInt64 is exclusive, and D10 pads with zeros. This always
            // gives a 12-digit body, and the check digit makes 13.
            var body = "20" + Random.Shared.NextInt64(0, 10_000_000_000L).ToString("D10");
            candidate = body + EanCheckDigit(body);
        }
        // The loop draws again until the code is used by neither a product nor a variant.
        while (await db.Products.AnyAsync(p => p.CodeBarre == candidate)
               || await db.ProductVariants.AnyAsync(v => v.CodeBarre == candidate));
        return candidate;
    }

    /// <summary>Articles existants portant la même désignation que celle saisie (comparaison tolérante).</summary>
    public static async Task<List<Product>> FindSameNameAsync(AppDbContext db, string? name, int? exceptId)
    {
        var key = ProductCategory.Normalize(name);
        // A name that normalises to nothing matches no product.
        if (key.Length == 0) return new List<Product>();
        // Ne charge que les désignations plausibles (pré-filtre SQL léger) avant le test tolérant exact.
        var lowered = (name ?? string.Empty).Trim().ToLower();
        return (await db.Products.AsNoTracking()
                .Where(p => p.Id != (exceptId ?? 0)
                            && (p.Name.ToLower() == lowered || p.Name.Length == lowered.Length))
                .ToListAsync())
            .Where(p => ProductCategory.Normalize(p.Name) == key).ToList();
    }

    /// <summary>Un article supprimable n’a AUCUN mouvement, document d’achat, document de vente ni avoir client ;
    /// sinon seul l’archivage est proposé (l’historique reste cohérent).</summary>
    public static async Task<bool> IsUsedAsync(AppDbContext db, int productId) =>
        (await GetLocksAsync(db, productId)).HasMovements
        || await db.CreditNoteLines.AnyAsync(l => l.ProductId == productId)
        || await db.SupplierReturnLines.AnyAsync(l => l.ProductId == productId)
        || await db.InventoryCountLines.AnyAsync(l => l.ProductId == productId)
        || await db.StockAdjustments.AnyAsync(a => a.ProductId == productId)
        || await db.SerialSaleHistories.AnyAsync(h => h.SerialNumber.ProductId == productId);

    /// <summary>
    /// Whitespace-only text is stored as null rather than as an empty string.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void Apply(Product product, ProductInput input, ProductCategory category, Supplier? supplier,
        bool allowCostChange, string? resolvedSaleUnit = null, string? resolvedPurchaseUnit = null)
    {
        var stocked = ProductItemType.IsStocked(input.ItemType);
        product.Name = input.Name.Trim();
        product.CodeBarre = Clean(input.CodeBarre);
        product.CategoryId = category.Id;
        // The category's full name is copied onto the product, so a later rename of the category
        // does not change it here.
        product.Categorie = category.FullName;
        product.Marque = Clean(input.Marque);
        product.Emplacement = Clean(input.Emplacement);
        product.Description = Clean(input.Description);
        product.ImagePath = Clean(input.ImagePath);
        product.TauxTva = input.TauxTva;
        // A resolved sale unit replaces the one typed in the form.
        product.UniteMesure = string.IsNullOrWhiteSpace(resolvedSaleUnit) ? input.UniteMesure.Trim() : resolvedSaleUnit;
        product.UniteAchat = Clean(resolvedPurchaseUnit ?? input.UniteAchat);
        // Without a purchase unit, the conversion factor is forced to 1, whatever was entered.
        product.FacteurConversion = product.UniteAchat is null ? 1m : input.FacteurConversion;
        // Prices are rounded to whole units, with halves rounded away from zero. For example, 12.5
        // becomes 13 and −12.5 becomes −13.
        product.Price = Math.Round(input.Price, 0, MidpointRounding.AwayFromZero);
        // The cost is kept unchanged when cost edits are not allowed or when the item has
        // variants.
        if (allowCostChange && !input.HasVariants)
            product.PrixAchat = Math.Round(input.PrixAchat, 0, MidpointRounding.AwayFromZero);
        product.PrixVenteMin = Math.Round(input.PrixVenteMin, 0, MidpointRounding.AwayFromZero);
        // Non-stocked item types always get a zero minimum and no serial or lot tracking.
        product.StockMinimum = stocked ? input.StockMinimum : 0m;
        product.TracksSerialNumbers = stocked && input.TracksSerialNumbers;
        // Serial numbers take precedence: if both are requested, lots are switched off.
        product.TracksLots = stocked && input.TracksLots && !input.TracksSerialNumbers;
        product.ExpiryAlertDays = input.ExpiryAlertDays;
        // Negative warranty durations are clamped to 0.
        product.DureeGarantieMois = Math.Max(0, input.DureeGarantieMois);
        product.SupplierId = supplier?.Id;
        product.SupplierName = supplier?.Name;
        product.ItemType = input.ItemType;
        product.CanBeSold = input.CanBeSold;
        product.CanBePurchased = input.CanBePurchased;
        product.IsArchived = input.IsArchived;
    }

    /// <summary>Catégorie choisie, ou la catégorie par défaut si aucune n'est trouvée.</summary>
    private static async Task<ProductCategory> LoadCategoryAsync(AppDbContext db, int? categoryId)
    {
        ProductCategory? category = categoryId is int id ? await CatalogService.FindAsync(db, id) : null;
        // An unknown or null category id falls back to the default category rather than failing.
        return category ?? await CatalogService.EnsureDefaultCategoryAsync(db);
    }

    /// <summary>Variantes encore référencées par une pièce ou un mouvement : leur stock ne bougera plus.</summary>
    public static async Task<HashSet<int>> UsedVariantIdsAsync(AppDbContext db, int productId)
    {
        // The set removes duplicates when the same variant appears in several tables.
        var used = new HashSet<int>();
        used.UnionWith(await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId && m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.SerialNumbers.AsNoTracking()
            .Where(m => m.ProductId == productId && m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.SaleLines.AsNoTracking()
            .Where(m => m.ProductId == productId && m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.PurchaseLines.AsNoTracking()
            .Where(m => m.ProductId == productId && m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.InventoryCountLines.AsNoTracking()
            .Where(m => m.ProductId == productId && m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToListAsync());
        used.UnionWith(await db.StockAdjustments.AsNoTracking()
            .Where(m => m.ProductId == productId && m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToListAsync());
        return used;
    }

    /// <summary>Libellé d’une combinaison pour les messages d’erreur : « 500 mg – Cartonnée » ou « sans valeur ».</summary>
    private static string Label(VariantInput row, IReadOnlyList<int> attributeIds, IReadOnlyDictionary<int, ProductAttributeValue> values)
    {
        var label = VariantService.Label(row.ValueIds, attributeIds, values);
        // An empty combination label is shown as "sans valeur" so that error messages never
        // contain a blank.
        return string.IsNullOrEmpty(label) ? "sans valeur" : label;
    }
}
