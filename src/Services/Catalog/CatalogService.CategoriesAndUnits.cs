using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Gestion du catalogue (CDC v1.4) : arborescence des catégories à 2 niveaux, unités
/// personnalisées et réglages de l'application.
///
/// Service autonome : il ne change ni l'enregistrement des articles (<see cref="Products.ProductService"/>)
/// ni la facturation. Les droits s'appuient sur le rôle de l'utilisateur : consultation pour tous,
/// écriture pour l'administrateur et le profil Stock.
///
/// Compatibilité V1.1 : «&nbsp;les catégories existantes restent affectées aux articles&nbsp;». Renommer
/// ou déplacer une catégorie fait suivre la dénormalisation <c>Product.Categorie</c> en cascade ; les
/// articles non migrés (<c>CategoryId</c> nul) retrouvent la catégorie par leur chemin.
/// </summary>
public static class CatalogService
{
    public const string ReadOnlyMessage =
        "Votre profil permet de consulter le catalogue, pas de le modifier (réservé à l'administrateur et au profil Stock).";

    /// <summary>
    /// Write access is decided by the role string alone: "Administrateur" or "Stock". A null user,
    /// or any other role, is read-only.
    /// </summary>
    public static bool CanManage(User? user) => user?.Role is "Administrateur" or "Stock";

    private static void EnsureCanManage(User? user)
    {
        if (!CanManage(user)) throw new UnauthorizedAccessException(ReadOnlyMessage);
    }

    private static void Audit(AppDbContext db, User? user, string action, string resume, string entityType, int? id,
        object? details = null)
        => AuditService.Log("Stock", action, resume, entityType, id?.ToString(), details, user, db);

    // ------------------------------------------------------------------
    // Catégories
    // ------------------------------------------------------------------

    /// <summary>Crée la catégorie «&nbsp;Général&nbsp;» système si elle n'existe pas (filet de sécurité).</summary>
    public static async Task<ProductCategory> EnsureDefaultCategoryAsync(AppDbContext db)
    {
        var key = ProductCategory.Normalize("Général");
        var general = await db.ProductCategories.FirstOrDefaultAsync(c => c.NameKey == key);
        if (general is null)
        {
            general = new ProductCategory
            {
                Name = "Général", NameKey = key, IsSystem = true, SortOrder = 0
            };
            db.ProductCategories.Add(general);
            await db.SaveChangesAsync();
        }
        else if (!general.IsSystem || general.IsArchived || general.ParentId is not null)
        {
            // «Général» ne se déplace ni ne s'archive : on réaligne ses indicateurs.
            general.IsSystem = true;
            general.IsArchived = false;
            general.ParentId = null;
            await db.SaveChangesAsync();
        }

        return general;
    }

    /// <summary>
    /// Catalogue des catégories dans l'ordre d'affichage : chaque catégorie de premier niveau est suivie de ses
    /// sous-catégories. Sans archives si <paramref name="includeArchived"/> est faux.
    /// </summary>
    public static async Task<List<ProductCategory>> GetCategoriesAsync(AppDbContext db, bool includeArchived = true)
    {
        // Ensures "Général" exists before listing, so the list always has at least one root.
        await EnsureDefaultCategoryAsync(db);
        var all = await db.ProductCategories.AsNoTracking().ToListAsync();
        var byId = all.ToDictionary(c => c.Id);
        foreach (var c in all)
            if (c.ParentId is int pid && byId.TryGetValue(pid, out var parent)) c.Parent = parent;

        var ordered = new List<ProductCategory>();
        // The system category sorts first, then SortOrder, then name ignoring case in the current
        // culture.
        foreach (var root in all.Where(c => c.Parent is null)
                                .OrderBy(c => c.IsSystem ? 0 : 1).ThenBy(c => c.SortOrder)
                                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // When an archived root is skipped, its children are skipped with it, whatever their
            // own flag.
            if (!includeArchived && root.IsArchived) continue;
            ordered.Add(root);
            ordered.AddRange(all.Where(c => c.ParentId == root.Id && (includeArchived || !c.IsArchived))
                                .OrderBy(c => c.SortOrder)
                                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));
        }
        return ordered;
    }

    public static async Task<ProductCategory?> FindAsync(AppDbContext db, int id)
    {
        var category = await db.ProductCategories.FirstOrDefaultAsync(c => c.Id == id);
        if (category?.ParentId is int parentId)
            category.Parent = await db.ProductCategories.FirstOrDefaultAsync(c => c.Id == parentId);
        return category;
    }

    /// <summary>
    /// Catégorie existante qui correspond au libellé saisi sur un article : chemin complet d'abord, puis
    /// nom seul (comparaisons sans casse ni accent). <c>null</c> si l'article devra la créer.
    /// </summary>
    public static ProductCategory? Match(IEnumerable<ProductCategory> categories, string name)
    {
        var key = ProductCategory.Normalize(name);
        // An empty or blank label never matches, rather than matching a category whose key is
        // empty.
        if (key.Length == 0) return null;
        var list = categories.ToList();
        // A full-path match is tried first, so "A > B" picks that exact subcategory even if
        // another category has the name "B".
        return list.FirstOrDefault(c => ProductCategory.Normalize(c.FullName) == key)
               ?? list.FirstOrDefault(c => c.NameKey == key);
    }

    /// <summary>Nombre d'articles rangés dans la catégorie.</summary>
    public static Task<int> CountProductsAsync(AppDbContext db, int categoryId) =>
        db.Products.CountAsync(p => p.CategoryId == categoryId);

    private static string CheckName(string? raw)
    {
        var name = ProductCategory.CleanName(raw);
        if (name.Length == 0) throw new CatalogException("Le nom de la catégorie est obligatoire.", "Name");
        if (name.Length > 60) throw new CatalogException("Le nom de la catégorie ne doit pas dépasser 60 caractères.", "Name");
        // « > » est le séparateur du chemin de catégorie (« Informatique > Ordinateurs ») : il ne doit pas
        // pouvoir figurer dans un nom, sinon le chemin devient ambigu.
        if (name.Contains('>')) throw new CatalogException("Le nom de la catégorie ne peut pas contenir le caractère « > ».", "Name");
        return name;
    }

    /// <summary>Préfixe de référence normalisé (majuscules, 1 à 6 lettres ou chiffres), ou <c>null</c> pour aucun.</summary>
    public static string? CleanPrefix(string? raw)
    {
        var prefix = (raw ?? string.Empty).Trim().ToUpperInvariant();
        if (prefix.Length == 0) return null;
        // Only ASCII A–Z and 0–9 pass, checked after ToUpperInvariant. Accented letters and inner
        // spaces are rejected.
        if (prefix.Length > 6 || !prefix.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            throw new CatalogException(
                "Le préfixe de référence doit contenir 1 à 6 lettres ou chiffres, sans accent ni espace (ex. INF).",
                "ReferencePrefix");
        return prefix;
    }

    private static decimal? CheckTva(decimal? rate)
    {
        // A null rate passes and means no default. The bounds 0 and 100 are both allowed.
        if (rate is < 0 or > 100)
            throw new CatalogException("Le taux de TVA par défaut doit être compris entre 0 et 100 %.", "DefaultTvaRate");
        return rate;
    }

    /// <summary>
    /// Vérifie et renvoie la catégorie qui sera parente : elle doit exister, ne pas être sous-catégorie
    /// (deux niveaux au plus) ni la catégorie elle-même, et ne pas être archivée.
    /// </summary>
    private static async Task<ProductCategory?> CheckParentAsync(AppDbContext db, int? parentId, int? selfId)
    {
        if (parentId is null) return null;
        // Self-parenting is checked before the database lookup. In CreateCategoryAsync selfId is
        // null, so this test cannot fail there.
        if (parentId == selfId)
            throw new CatalogException("Une catégorie ne peut pas être sa propre catégorie parente.", "ParentId");
        var parent = await db.ProductCategories.FirstOrDefaultAsync(c => c.Id == parentId)
                     ?? throw new CatalogException("La catégorie parente n'existe plus.", "ParentId");
        // The parent must be a root, which limits the tree to two levels.
        if (parent.ParentId is not null)
            throw new CatalogException(
                $"« {parent.Name} » est déjà une sous-catégorie : deux niveaux au plus (catégorie > sous-catégorie).", "ParentId");
        if (parent.IsArchived)
            throw new CatalogException($"La catégorie parente « {parent.Name} » est archivée.", "ParentId");
        return parent;
    }

    /// <summary>Deux catégories du même niveau ne peuvent pas porter le même nom (comparaison sans casse ni accent).</summary>
    private static async Task CheckUniqueAsync(AppDbContext db, string key, int? selfId)
    {
        // Uniqueness is checked on NameKey across every level and includes archived categories,
        // even though the summary speaks of one level. A null selfId compares against id 0, so
        // nothing is excluded when creating.
        var clash = await db.ProductCategories.AsNoTracking()
            .FirstOrDefaultAsync(c => c.NameKey == key && c.Id != (selfId ?? 0));
        if (clash is not null)
            throw new CatalogException(
                $"La catégorie « {clash.Name} » existe déjà" + (clash.IsArchived ? " (archivée : réactivez-la)" : string.Empty) + ". Les noms sont comparés sans tenir compte des majuscules ni des accents.",
                "Name");
    }

    public static async Task<ProductCategory> CreateCategoryAsync(AppDbContext db, User? user, CategoryInput input)
    {
        EnsureCanManage(user);
        await EnsureDefaultCategoryAsync(db);
        var name = CheckName(input.Name);
        var key = ProductCategory.Normalize(name);
        // Uniqueness is checked before the parent, so a duplicate name is reported even when the
        // parent is also invalid.
        await CheckUniqueAsync(db, key, null);
        var parent = await CheckParentAsync(db, input.ParentId, null);

        var siblings = db.ProductCategories.Where(c => c.ParentId == input.ParentId);
        var category = new ProductCategory
        {
            Name = name,
            NameKey = key,
            ParentId = parent?.Id,
            Parent = parent,
            DefaultTvaRate = CheckTva(input.DefaultTvaRate),
            ReferencePrefix = CleanPrefix(input.ReferencePrefix),
            SortOrder = (await siblings.MaxAsync(c => (int?)c.SortOrder) ?? 0) + 1,
            DateCreation = DateTime.Now,
            DateModification = DateTime.Now
        };
        db.ProductCategories.Add(category);
        await db.SaveChangesAsync();
        Audit(db, user, "CATEGORY_CREATED", $"Création de la catégorie « {category.FullName} »", "ProductCategory",
            category.Id, new { category.FullName, category.DefaultTvaRate, category.ReferencePrefix });
        return category;
    }

    public static async Task<ProductCategory> UpdateCategoryAsync(AppDbContext db, User? user, int id, CategoryInput input)
    {
        EnsureCanManage(user);
        // The transaction is nestable, so this method can also run inside ApplyTemplateAsync's
        // transaction.
        var transaction = await db.Database.BeginNestableTransactionAsync();
        try
        {
            var category = await FindAsync(db, id) ?? throw new CatalogException("Cette catégorie n'existe plus.");
            var before = new { category.FullName, category.DefaultTvaRate, category.ReferencePrefix };
            var name = CheckName(input.Name);
            var key = ProductCategory.Normalize(name);
            // The system category may be saved with the same name, in any case or accents, and no
            // parent. Any rename or move of it is rejected.
            if (category.IsSystem && (key != category.NameKey || input.ParentId is not null))
                throw new CatalogException("La catégorie « Général » ne peut être ni renommée ni déplacée (elle sert de catégorie par défaut).", "Name");
            await CheckUniqueAsync(db, key, id);
            // An unchanged parent is kept even when it has been archived since.
            var parent = input.ParentId == category.ParentId && category.Parent is { IsArchived: true }
                ? category.Parent : await CheckParentAsync(db, input.ParentId, id);
            // A category that already has children cannot become a child itself, which keeps the
            // tree at two levels.
            if (parent is not null && await db.ProductCategories.AnyAsync(c => c.ParentId == id))
                throw new CatalogException("Cette catégorie a des sous-catégories : elle ne peut pas devenir elle-même une sous-catégorie (deux niveaux au plus).", "ParentId");

            category.Name = name;
            category.NameKey = key;
            // SortOrder is recomputed only when the parent changes. The category then goes to the
            // end of its new sibling list, at max + 1, or 1 if the list is empty.
            if (category.ParentId != parent?.Id)
                category.SortOrder = (await db.ProductCategories.Where(c => c.ParentId == input.ParentId)
                    .MaxAsync(c => (int?)c.SortOrder) ?? 0) + 1;
            category.ParentId = parent?.Id;
            category.Parent = parent;
            category.DefaultTvaRate = CheckTva(input.DefaultTvaRate);
            category.ReferencePrefix = CleanPrefix(input.ReferencePrefix);
            category.DateModification = DateTime.Now;
            await db.SaveChangesAsync();
            // Product paths are refreshed only after SaveChanges, so that FullName is read from
            // the updated name and parent.
            await RefreshProductPathsAsync(db, category);

            // Renommer ou déplacer un parent redescend le chemin de ses sous-catégories (par les objets
            // suivis pour refléter le nom à jour) ; leurs articles suivent avec leur propre catégorie.
            var children = await db.ProductCategories.Where(c => c.ParentId == id).ToListAsync();
            foreach (var child in children)
            {
                child.Parent = category;
                await RefreshProductPathsAsync(db, child);
            }

            Audit(db, user, "CATEGORY_UPDATED", $"Modification de la catégorie « {before.FullName} »" + (before.FullName != category.FullName ? $" → « {category.FullName} »" : string.Empty),
                "ProductCategory", id, new { Avant = before, Apres = new { category.FullName, category.DefaultTvaRate, category.ReferencePrefix } });
            await transaction.CommitAsync();
            return category;
        }
        finally
        {
            // The transaction is disposed whether the method commits or throws. Disposing without
            // a commit rolls the changes back.
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// La dénormalisation <c>Product.Categorie</c> reprend le chemin complet (ex. « Informatique >
    /// Ordinateurs ») : elle est rafraîchie pour tous les articles rattachés, en une seule requête.
    /// </summary>
    private static async Task RefreshProductPathsAsync(AppDbContext db, ProductCategory category)
    {
        var path = category.FullName;
        await db.Products.Where(p => p.CategoryId == category.Id && p.Categorie != path)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.Categorie, path));
        ReferenceCache.Invalidate(db, nameof(AppDbContext.ProductCategories));
    }

    /// <summary>Monte (<c>direction</c> &lt; 0) ou descend (&gt; 0) une catégorie parmi celles du même niveau.</summary>
    public static async Task MoveCategoryAsync(AppDbContext db, User? user, int id, int direction)
    {
        EnsureCanManage(user);
        var category = await db.ProductCategories.FirstOrDefaultAsync(c => c.Id == id)
                       ?? throw new CatalogException("Cette catégorie n'existe plus.");
        // The system category is never reordered. It is also left out of the sibling list, so it
        // stays first.
        if (category.IsSystem) return;
        var siblings = (await db.ProductCategories
            .Where(c => c.ParentId == category.ParentId && !c.IsSystem)
            .ToListAsync())
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var index = siblings.FindIndex(c => c.Id == id);
        // Only the sign of direction counts, so the category moves one place whatever the size. A
        // direction of 0 sets to equal to index and only renumbers.
        var to = index + Math.Sign(direction);
        if (index < 0 || to < 0 || to >= siblings.Count) return;
        (siblings[index], siblings[to]) = (siblings[to], siblings[index]);
        // All siblings are renumbered 1..n, which also removes gaps and duplicate SortOrder
        // values.
        for (int i = 0; i < siblings.Count; i++) siblings[i].SortOrder = i + 1;
        await db.SaveChangesAsync();
        Audit(db, user, "CATEGORY_REORDERED", $"Ordre d'affichage modifié : « {category.Name} » {(direction < 0 ? "remonte" : "descend")}",
            "ProductCategory", id);
    }

    public static async Task SetCategoryArchivedAsync(AppDbContext db, User? user, int id, bool archived)
    {
        EnsureCanManage(user);
        var category = await FindAsync(db, id) ?? throw new CatalogException("Cette catégorie n'existe plus.");
        if (category.IsSystem && archived)
            throw new CatalogException("La catégorie « Général » ne peut pas être archivée.");
        // A child cannot be restored while its parent is archived, so an active child never sits
        // under an archived parent.
        if (!archived && category.Parent?.IsArchived == true)
            throw new CatalogException($"Réactivez d'abord la catégorie parente « {category.Parent.Name} ».");
        category.IsArchived = archived;
        category.DateModification = DateTime.Now;
        var children = 0;
        // Archiving cascades to active children. Restoring does not cascade, so children must be
        // restored one by one.
        if (archived)
        {
            foreach (var child in await db.ProductCategories.Where(c => c.ParentId == id && !c.IsArchived).ToListAsync())
            {
                child.IsArchived = true;
                child.DateModification = DateTime.Now;
                children++;
            }
        }
        await db.SaveChangesAsync();
        Audit(db, user, archived ? "CATEGORY_ARCHIVED" : "CATEGORY_RESTORED",
            $"{(archived ? "Archivage" : "Réactivation")} de la catégorie « {category.FullName} »" + (children > 0 ? $" et de {children} sous-catégorie(s)" : string.Empty),
            "ProductCategory", id);
    }

    /// <summary>
    /// Fusionne une catégorie dans une autre : ses articles lui sont transférés puis elle disparaît.
    /// Les commandes et pièces déjà émises ne changent pas (leurs articles gardent leur nom). Renvoie le
    /// nombre d'articles déplacés.
    /// </summary>
    public static async Task<int> MergeCategoryAsync(AppDbContext db, User? user, int sourceId, int targetId)
    {
        EnsureCanManage(user);
        // Merging a category into itself is rejected before any database access.
        if (sourceId == targetId) throw new CatalogException("Choisissez une autre catégorie que celle à fusionner.");
        var transaction = await db.Database.BeginNestableTransactionAsync();
        try
        {
            var source = await FindAsync(db, sourceId) ?? throw new CatalogException("La catégorie à fusionner n'existe plus.");
            var target = await FindAsync(db, targetId) ?? throw new CatalogException("La catégorie de destination n'existe plus.");
            if (source.IsSystem) throw new CatalogException("La catégorie « Général » ne peut pas être fusionnée dans une autre.");
            // Subcategories block the merge, otherwise they would be left with a deleted parent.
            if (await db.ProductCategories.AnyAsync(c => c.ParentId == sourceId))
                throw new CatalogException($"« {source.Name} » a des sous-catégories : fusionnez-les ou déplacez-les d'abord.");
            var path = target.FullName;

            // Le DbContext a pu suivre les articles juste chargés (listes, éditeur ouvert) : on met à
            // jour ces objets en mémoire en même temps que la base, sinon un éditeur encore ouvert
            // réenregistrerait la catégorie d'origine et recréerait la catégorie fusionnée.
            foreach (var tracked in db.ChangeTracker.Entries<Product>().Where(e => e.Entity.CategoryId == sourceId))
            {
                tracked.Entity.CategoryId = targetId;
                tracked.Entity.Categorie = path;
                tracked.Entity.Category = target;
            }

            // The bulk update skips the change tracker. It returns the number of rows changed, and
            // that count is what the audit entry records and the method returns. The category path
            // and the modification date are set in the same statement.
            var moved = await db.Products.Where(p => p.CategoryId == sourceId)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.CategoryId, targetId).SetProperty(p => p.Categorie, path)
                                          .SetProperty(p => p.DateModification, DateTime.Now));
            // The source is removed only after every product has been moved off it, so no product
            // is left pointing at a deleted category.
            db.ProductCategories.Remove(source);
            await db.SaveChangesAsync();
            ReferenceCache.Invalidate(db, nameof(AppDbContext.ProductCategories));
            Audit(db, user, "CATEGORY_MERGED", $"Fusion de la catégorie « {source.FullName} » dans « {path} » : {moved} article(s) déplacé(s)",
                "ProductCategory", targetId, new { Source = source.FullName, SourceId = sourceId, Destination = path, Articles = moved });
            await transaction.CommitAsync();
            return moved;
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Suppression interdite si la catégorie est encore utilisée : c'est <em>l'archivage</em>
    /// qu'il faut alors proposer (les documents et anciens articles continuent d'afficher le chemin).
    /// </summary>
    public static async Task DeleteCategoryAsync(AppDbContext db, User? user, int id)
    {
        EnsureCanManage(user);
        var category = await FindAsync(db, id) ?? throw new CatalogException("Cette catégorie n'existe plus.");
        if (category.IsSystem) throw new CatalogException("La catégorie « Général » ne peut pas être supprimée.");
        // Products are counted only by CategoryId. Products not yet migrated, which have a path
        // but a null id, do not block deletion.
        var used = await CountProductsAsync(db, id);
        if (used > 0)
            throw new CatalogException(
                $"« {category.FullName} » est utilisée par {used} article(s) : elle ne peut pas être supprimée. Archivez-la, ou fusionnez-la dans une autre catégorie.");
        if (await db.ProductCategories.AnyAsync(c => c.ParentId == id))
            throw new CatalogException($"« {category.Name} » a des sous-catégories : supprimez-les ou déplacez-les d'abord.");
        db.ProductCategories.Remove(category);
        await db.SaveChangesAsync();
        Audit(db, user, "CATEGORY_DELETED", $"Suppression de la catégorie « {category.FullName} » (jamais utilisée)",
            "ProductCategory", id);
    }

    // ------------------------------------------------------------------
    // Unités
    // ------------------------------------------------------------------

    /// <summary>Amorce les unités prédéfinies manquantes (les utilisateurs actuels voient un catalogue déjà peuplé).</summary>
    public static async Task EnsureUnitsAsync(AppDbContext db)
    {
        var existing = (await db.ProductUnits.Select(u => u.NameKey).ToListAsync()).ToHashSet(StringComparer.Ordinal);
        // New predefined units go after the existing ones, with SortOrder starting at the current
        // count of units.
        var next = existing.Count;
        var changed = false;
        foreach (var (name, decimals) in ProductUnit.Predefined)
        {
            var key = ProductCategory.Normalize(name);
            if (existing.Contains(key)) continue;
            db.ProductUnits.Add(new ProductUnit
            {
                Name = name, NameKey = key, AllowsDecimals = decimals > 0, Decimals = decimals,
                IsPredefined = true, SortOrder = next++
            });
            // The key is added to the set so that duplicates inside Predefined are inserted only
            // once.
            existing.Add(key);
            changed = true;
        }
        if (changed) await db.SaveChangesAsync();
    }

    public static async Task<List<ProductUnit>> GetUnitsAsync(AppDbContext db, bool includeArchived = true)
    {
        await EnsureUnitsAsync(db);
        return await db.ProductUnits.AsNoTracking()
            .Where(u => includeArchived || !u.IsArchived)
            .OrderBy(u => u.SortOrder).ThenBy(u => u.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Série de repli d'un alias d'unité (clé normalisée) : les libellés courts que la saisie libre,
    /// les imports et SmartFill produisent le plus souvent (« cartons », « kilo », « btl »…) vers
    /// l'unité prédéfinie équivalente. <c>null</c> si la clé n'est pas un alias connu.
    /// </summary>
    public static string? TryResolveUnitAliasKey(string normalizedKey) => normalizedKey switch
    {
        "u." or "un" or "unit" or "units" or "unites" or "u" => "unite",
        "pc" or "pces" or "pieces" or "pce" or "pcs" => "piece",
        "boites" or "bte" => "boite",
        "ctn" or "cartons" => "carton",
        "pkt" or "paquets" => "paquet",
        "btl" or "bouteilles" => "bouteille",
        "kilo" or "kilos" or "kilogramme" or "kilogrammes" => "kg",
        "gr" or "gramme" or "grammes" => "g",
        "lt" or "litres" or "ltr" or "l" => "litre",
        "mt" or "metres" or "mtr" or "m" => "metre",
        _ => null
    };

    /// <summary>
    /// L'unité de la liste qui correspond au libellé saisi : exactement (comparaison sans casse ni
    /// accent), sinon par alias (<see cref="TryResolveUnitAliasKey"/>) ; <c>null</c> si aucune ne
    /// correspond. Liste déjà chargée = appel sans la moindre requête (imports, saisie libre).
    /// </summary>
    public static ProductUnit? ResolveUnit(IEnumerable<ProductUnit> units, string? raw)
    {
        var key = ProductCategory.Normalize(raw);
        if (key.Length == 0) return null;
        // The collection is reused when it is already one, so the sequence is enumerated at most
        // once for the two searches below.
        var list = units as IReadOnlyCollection<ProductUnit> ?? units.ToList();
        var exact = list.FirstOrDefault(u => u.NameKey == key);
        if (exact is not null) return exact;
        // An alias resolves only if the catalogue holds a unit with the aliased key. Otherwise the
        // result is null.
        if (TryResolveUnitAliasKey(key) is { } aliasKey)
            return list.FirstOrDefault(u => u.NameKey == aliasKey);
        return null;
    }

    /// <summary>
    /// Canonicalise un libellé d'unité sur le catalogue (itération 41, CDC §7) : l'unité existante qui
    /// correspond (exactement ou par alias, ex. « Cartons » → « Carton ») sinon le libellé nettoyé
    /// tel quel (les unités libres restent autorisées) ; <paramref name="fallback"/> si le libellé est
    /// vide. Liste déjà chargée = appel sans accès base.
    /// </summary>
    public static string CanonicalizeUnitName(IEnumerable<ProductUnit> units, string? raw, string fallback = "Unité")
    {
        var clean = ProductCategory.CleanName(raw);
        if (clean.Length == 0) return fallback;
        // A label that matches nothing is returned cleaned but unchanged, so free-text units
        // remain allowed.
        return ResolveUnit(units, clean)?.Name ?? clean;
    }

    /// <summary>Décimales de la quantité pour l'unité d'un article (0 si l'unité est inconnue ou sans décimale).</summary>
    public static async Task<int> UnitDecimalsAsync(AppDbContext db, string? unitName)
    {
        if (string.IsNullOrWhiteSpace(unitName)) return 0;
        var unit = ResolveUnit(await db.ProductUnits.AsNoTracking().ToListAsync(), unitName);
        // The stored decimals are clamped to 0–3, so an out-of-range value in the database cannot
        // widen quantities.
        return unit is { AllowsDecimals: true } ? Math.Clamp(unit.Decimals, 0, 3) : 0;
    }

    private static (string clean, int places) CheckUnit(string? raw, bool allowsDecimals, int decimals)
    {
        var clean = ProductCategory.CleanName(raw);
        if (clean.Length == 0) throw new CatalogException("Le nom de l'unité est obligatoire.", "Name");
        if (clean.Length > 30) throw new CatalogException("Le nom de l'unité ne doit pas dépasser 30 caractères.", "Name");
        // Decimals are checked only when decimals are allowed. A non-decimal unit always stores 0
        // places.
        if (allowsDecimals && decimals is < 1 or > 3)
            throw new CatalogException("Une unité décimale accepte 1 à 3 décimales.", "Decimals");
        return (clean, allowsDecimals ? decimals : 0);
    }

    public static async Task<ProductUnit> CreateUnitAsync(AppDbContext db, User? user, string? name, bool allowsDecimals, int decimals)
    {
        EnsureCanManage(user);
        await EnsureUnitsAsync(db);
        var (clean, places) = CheckUnit(name, allowsDecimals, decimals);
        var key = ProductCategory.Normalize(clean);
        if (await db.ProductUnits.AnyAsync(u => u.NameKey == key))
            throw new CatalogException($"L'unité « {clean} » existe déjà.", "Name");
        var unit = new ProductUnit
        {
            Name = clean, NameKey = key, AllowsDecimals = allowsDecimals, Decimals = places,
            SortOrder = (await db.ProductUnits.MaxAsync(u => (int?)u.SortOrder) ?? 0) + 1
        };
        db.ProductUnits.Add(unit);
        await db.SaveChangesAsync();
        Audit(db, user, "UNIT_CREATED", $"Création de l'unité « {clean} » ({unit.DecimalsLabel})", "ProductUnit", unit.Id);
        return unit;
    }

    public static async Task<ProductUnit> UpdateUnitAsync(AppDbContext db, User? user, int id, string? name, bool allowsDecimals, int decimals)
    {
        EnsureCanManage(user);
        var transaction = await db.Database.BeginNestableTransactionAsync();
        try
        {
            var unit = await db.ProductUnits.FirstOrDefaultAsync(u => u.Id == id)
                       ?? throw new CatalogException("Cette unité n'existe plus.");
            var (clean, places) = CheckUnit(name, allowsDecimals, decimals);
            var key = ProductCategory.Normalize(clean);
            var oldName = unit.Name;
            // Predefined units keep their key. A change of case or accents that leaves NameKey the
            // same is still allowed.
            if (unit.IsPredefined && key != unit.NameKey)
                throw new CatalogException("Une unité prédéfinie ne peut pas être renommée.", "Name");
            if (await db.ProductUnits.AnyAsync(u => u.NameKey == key && u.Id != id))
                throw new CatalogException($"L'unité « {clean} » existe déjà.", "Name");
            var oldPlaces = unit.AllowsDecimals ? unit.Decimals : 0;

            // Réduire les décimales ne doit pas altérer silencieusement le stock des articles déjà
            // saisis : tout ce qui serait tronqué bloque la modification (CDC §9).
            if (places < oldPlaces)
            {
                // Products are matched on the old unit name through the denormalized UniteMesure
                // string, before the name changes below.
                var affected = await db.Products.AsNoTracking().Where(p => p.UniteMesure == oldName)
                    .Select(p => new { p.Name, p.Quantity, p.StockMinimum }).ToListAsync();
                var offender = affected.FirstOrDefault(a => Qty.ExceedsDecimals(a.Quantity, places) || Qty.ExceedsDecimals(a.StockMinimum, places));
                var variantQuantities = await db.ProductVariants.AsNoTracking()
                    .Where(v => v.Product!.UniteMesure == oldName).Select(v => v.Quantity).ToListAsync();
                if (offender is not null || variantQuantities.Any(q => Qty.ExceedsDecimals(q, places)))
                    throw new CatalogException(
                        $"Des articles en « {oldName} » ont un stock ou un seuil avec plus de {places} décimale(s)" +
                        $"{(offender is null ? string.Empty : $" (« {offender.Name} » : {Qty.Format(offender.Quantity)})")} : régularisez-les avant de réduire les décimales.",
                        "Decimals");
            }

            unit.Name = clean;
            unit.NameKey = key;
            unit.AllowsDecimals = allowsDecimals;
            unit.Decimals = places;
            await db.SaveChangesAsync();

            // Les articles rattachés à l'unité (chaîne dénormalisée : ils sont enregistrables même sans
            // unité connue du catalogue) suivent les modifications de l'unité.
            if (places != oldPlaces)
            {
                // Products that track serial numbers keep their quantity decimals. Only the others
                // follow the unit's new number of places.
                await db.Products.Where(p => p.UniteMesure == oldName && !p.TracksSerialNumbers)
                    .ExecuteUpdateAsync(s => s.SetProperty(p => p.DecimalesQuantite, places));
            }
            if (oldName != clean)
            {
                // Both the stock unit and the purchase unit strings are renamed, using the name
                // read before the update (oldName).
                await db.Products.Where(p => p.UniteMesure == oldName)
                    .ExecuteUpdateAsync(s => s.SetProperty(p => p.UniteMesure, clean));
                await db.Products.Where(p => p.UniteAchat == oldName)
                    .ExecuteUpdateAsync(s => s.SetProperty(p => p.UniteAchat, clean));
            }

            Audit(db, user, "UNIT_UPDATED", $"Modification de l'unité « {oldName} »" + (oldName != clean ? $" → « {clean} »" : string.Empty) + $" ({unit.DecimalsLabel})",
                "ProductUnit", id);
            await transaction.CommitAsync();
            return unit;
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }

    public static async Task SetUnitArchivedAsync(AppDbContext db, User? user, int id, bool archived)
    {
        EnsureCanManage(user);
        var unit = await db.ProductUnits.FirstOrDefaultAsync(u => u.Id == id)
                   ?? throw new CatalogException("Cette unité n'existe plus.");
        unit.IsArchived = archived;
        await db.SaveChangesAsync();
        Audit(db, user, archived ? "UNIT_ARCHIVED" : "UNIT_RESTORED", $"{(archived ? "Archivage" : "Réactivation")} de l'unité « {unit.Name} »",
            "ProductUnit", id);
    }

    public static async Task DeleteUnitAsync(AppDbContext db, User? user, int id)
    {
        EnsureCanManage(user);
        var unit = await db.ProductUnits.FirstOrDefaultAsync(u => u.Id == id)
                   ?? throw new CatalogException("Cette unité n'existe plus.");
        if (unit.IsPredefined)
            throw new CatalogException("Une unité prédéfinie ne peut pas être supprimée : archivez-la pour la masquer.");
        // Usage is counted on the exact unit name in both the stock unit and the purchase unit.
        var used = await db.Products.CountAsync(p => p.UniteMesure == unit.Name || p.UniteAchat == unit.Name);
        if (used > 0)
            throw new CatalogException($"L'unité « {unit.Name} » est utilisée par {used} article(s) : archivez-la plutôt.");
        db.ProductUnits.Remove(unit);
        await db.SaveChangesAsync();
        Audit(db, user, "UNIT_DELETED", $"Suppression de l'unité « {unit.Name} »", "ProductUnit", id);
    }

    // ------------------------------------------------------------------
    // Réglages (« Ce que je vends ») — lecture directe de <c>Catalogue.*</c>,
    // écriture par cette seule API.
    // ------------------------------------------------------------------

    private static void SetSetting(AppDbContext db, string key, string value)
    {
        // This runs synchronously against the database, and added settings are saved only by the
        // caller's SaveChanges.
        var setting = db.Settings.FirstOrDefault(s => s.Key == key);
        if (setting is null) db.Settings.Add(new AppSetting { Key = key, Value = value });
        else setting.Value = value;
    }

    /// <summary>Mémorise les champs de la fiche article visibles (les autres seront masqués) dans <c>Catalogue.ChampsMasques</c>.</summary>
    public static async Task SaveVisibleFieldsAsync(AppDbContext db, User? user, IEnumerable<string> visibleFields)
    {
        EnsureCanManage(user);
        var visible = visibleFields.ToHashSet(StringComparer.Ordinal);
        var hidden = CatalogFields.All.Where(f => !visible.Contains(f)).ToList();
        // Two settings are kept. Default fields that are not visible go to ChampsMasques, and
        // opt-in fields that are visible go to ChampsAffiches. Opt-in fields are hidden unless
        // listed.
        SetSetting(db, "Catalogue.ChampsMasques", string.Join(';', hidden.Where(f => !CatalogFields.OptIn.Contains(f))));
        SetSetting(db, "Catalogue.ChampsAffiches", string.Join(';', CatalogFields.OptIn.Where(visible.Contains)));
        await db.SaveChangesAsync();
        Audit(db, user, "CATALOG_FIELDS",
            hidden.Count == 0 ? "Champs de la fiche article : tous affichés" : $"Champs de la fiche article masqués : {string.Join(", ", hidden.Select(CatalogFields.Label))}",
            "Settings", null);
    }

    // ------------------------------------------------------------------
    // Gabarits par type d'activité
    // ------------------------------------------------------------------

    public static TemplateProposal BuildProposal(IEnumerable<string> activityCodes)
    {
        var proposal = new TemplateProposal();
        var templates = activityCodes.Select(ActivityTemplate.Find).Where(t => t is not null).Cast<ActivityTemplate>().ToList();
        foreach (var t in templates)
        {
            foreach (var category in t.Categories)
                if (!proposal.Categories.Any(c => ProductCategory.Normalize(c) == ProductCategory.Normalize(category)))
                    proposal.Categories.Add(category);
            foreach (var unit in t.Units) if (!proposal.Units.Contains(unit)) proposal.Units.Add(unit);
            foreach (var field in t.Fields) if (!proposal.Fields.Contains(field)) proposal.Fields.Add(field);
        }
        // With no known activity, the standard field set is proposed, so the field list is never
        // empty.
        if (templates.Count == 0) proposal.Fields.AddRange(CatalogFields.Standard);
        return proposal;
    }

    /// <summary>
    /// Applique les choix de l'aide à l'installation (CDC §8.3-8.4) : crée les catégories, unités,
    /// caractéristiques et listes d'options proposées qui manquent (sans modifier ni supprimer l'existant),
    /// enregistre le gabarit et les champs visibles. Tout se fait dans une transaction.
    /// </summary>
    public static async Task<TemplateResult> ApplyTemplateAsync(AppDbContext db, User? user, TemplateSelection selection)
    {
        EnsureCanManage(user);
        var result = new TemplateResult();
        var transaction = await db.Database.BeginNestableTransactionAsync();
        try
        {
            await EnsureDefaultCategoryAsync(db);
            await EnsureUnitsAsync(db);
            foreach (var path in selection.Categories)
            {
                var parts = path.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 0) continue;
                ProductCategory? parent = null;
                // Only the first two path segments are used. Deeper levels in a template path are
                // ignored.
                for (int level = 0; level < Math.Min(2, parts.Length); level++)
                {
                    var key = ProductCategory.Normalize(parts[level]);
                    // Lookup is by name key at any level, so an existing category is reused even
                    // if it sits under a different parent.
                    var existing = await db.ProductCategories.FirstOrDefaultAsync(c => c.NameKey == key);
                    if (existing is not null)
                    {
                        // A path counts as existing only when its last used segment already
                        // existed.
                        if (level == Math.Min(2, parts.Length) - 1) result.CategoriesExisting++;
                        parent = existing;
                    }
                    else
                    {
                        // Nothing can be created under an archived category or a subcategory, so the
                        // rest of this path is skipped and the existing items are left as they are.
                        if (parent is { IsArchived: true } or { ParentId: not null }) break;
                        parent = await CreateCategoryAsync(db, user, new CategoryInput { Name = parts[level], ParentId = parent?.Id });
                        result.CategoriesCreated++;
                    }
                }
            }
            foreach (var name in selection.Units)
            {
                var key = ProductCategory.Normalize(name);
                if (key.Length == 0 || await db.ProductUnits.AnyAsync(u => u.NameKey == key)) continue;
                // For a unit name that is not predefined, FirstOrDefault gives the default tuple,
                // so the unit is created with no decimals.
                var preset = ProductUnit.Predefined.FirstOrDefault(p => ProductCategory.Normalize(p.Name) == key);
                await CreateUnitAsync(db, user, name, preset.Decimals > 0, preset.Decimals);
                result.UnitsCreated++;
            }
            // Les caractéristiques suivent le gabarit (les existantes conservées à l'identique).
            foreach (var (code, values) in selection.Attributes)
            {
                var (_, added, createdNow) = await AttributeService.EnsureAttributeAsync(db, user, code, values);
                if (createdNow) result.AttributesCreated++;
                result.ValuesCreated += added;
            }

            if (selection.OptionGroups.Count > 0)
                result.OptionGroupsCreated += await OptionService.EnsureSuggestedGroupsAsync(db, user, selection.OptionGroups);
            if (selection.VisibleFields is not null)
                await SaveVisibleFieldsAsync(db, user, selection.VisibleFields);
            SetSetting(db, "Catalogue.TypesActivite", string.Join(';', selection.ActivityCodes));
            // This saves the settings written through SetSetting, which does not save them itself.
            await db.SaveChangesAsync();

            var labels = selection.ActivityCodes.Select(ActivityTemplate.Find).Where(t => t is not null).Select(t => t!.Label).ToList();
            Audit(db, user, "CATALOG_TEMPLATE",
                $"Type d'activité : {(labels.Count == 0 ? "aucun" : string.Join(", ", labels))}. {result.Summary}",
                "Settings", null, new { selection.ActivityCodes, selection.Categories, selection.Units, selection.VisibleFields });
            await transaction.CommitAsync();
            return result;
        }
        finally
        {
            if (transaction is not null) await transaction.DisposeAsync();
        }
    }
}
