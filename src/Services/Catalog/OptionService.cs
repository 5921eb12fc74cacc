/*
 * Manages the options sold with products: option groups with a minimum and maximum number of
 * picks, the choices inside them, the ordered links that attach groups to a product, a product's
 * component recipe, and the check of options submitted with a sale. The group, choice, link and
 * category writers call EnsureCanManage first, then validate through CheckName, CheckRule or
 * CheckChoiceAsync and throw CatalogException on bad input. Once a choice appears in sale history,
 * deletion is refused and archiving is the reversible path instead. ValidateSaleOptionsAsync
 * relies on GetProductGroupsAsync for the groups a product offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using static Mon_Gestionnaire_Pro.Models.OptionSuggestions;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Les options de vente : groupes (taille, garnitures, cuisson…), choix, liaisons
/// article ↔ groupe, recettes des plats composés, et validation de ce qu'un caissier
/// a fait soumettre avec une vente.
///
/// Les écritures sont tracées dans le journal (module « Stock »).
/// </summary>
public static class OptionService
{
    /// <summary>Nombre maximal de groupes d'options pour un article.</summary>
    public const int MaxGroupsPerProduct = 10;

    /// <summary>Nombre maximal de choix par groupe.</summary>
    public const int MaxChoicesPerGroup = 30;

    // ==================================================== garde & utilitaires

    private static void EnsureCanManage(User? user)
    {
        // Called first by the group, choice, link and category writers, so a refused user triggers
        // no database read or write. The permission rule itself sits in CatalogService.CanManage.
        if (!CatalogService.CanManage(user))
            throw new UnauthorizedAccessException(
                "Votre profil permet de consulter le catalogue, pas de le modifier " +
                "(réservé à l'administrateur et au profil Stock).");
    }

    /// <summary>
    /// Fixes the module to "Stock", turns the optional key into a string (null when id is null) and
    /// hands db to AuditService.Log along with the user.
    /// </summary>
    private static void Audit(AppDbContext db, User? user, string action, string resume,
        string entityType, int? id, object? details = null)
        => AuditService.Log("Stock", action, resume, entityType,
            id?.ToString(), details, user, db);

    /// <summary>
    /// Shared name check for groups and choices: cleans the raw text, then rejects an empty result
    /// or one longer than max (every call here passes 40).
    /// </summary>
    private static string CheckName(string? raw, string what, int max = 40)
    {
        var name = ProductCategory.CleanName(raw);
        // nameof(OptionGroup.Name) evaluates to just "Name", so the same field key is reported for
        // choice names too.
        if (name.Length == 0) throw new CatalogException($"Le nom {what} est obligatoire.", nameof(OptionGroup.Name));
        if (name.Length > max) throw new CatalogException($"Le nom {what} ne doit pas dépasser {max} caractères.", nameof(OptionGroup.Name));
        return name;
    }

    /// <summary>
    /// Checks a pick rule in a fixed order: max within 1..MaxChoicesPerGroup, then min at least 0
    /// and no more than max. For example, min 0 with max 1 is an optional single pick, while min 3
    /// with max 2 passes the max checks and fails on the last line.
    /// </summary>
    private static void CheckRule(int min, int max)
    {
        if (max < 1) throw new CatalogException("Le nombre maximum de choix doit être au moins 1.", "Max");
        if (max > MaxChoicesPerGroup)
            throw new CatalogException($"Un groupe propose au plus {MaxChoicesPerGroup} choix.", "Max");
        if (min < 0) throw new CatalogException("Le nombre minimum de choix ne peut pas être négatif.", "Min");
        if (min > max) throw new CatalogException("Le nombre minimum de choix ne peut pas dépasser le maximum.", "Min");
    }

    // ============================================================== lecture

    /// <summary>Tous les groupes, choix triés.</summary>
    public static async Task<List<OptionGroup>> GetGroupsAsync(AppDbContext db,
        bool includeArchived = true)
    {
        // Both Includes start from Choices so that each choice gets its linked product and its
        // linked variant. Group archiving is filtered in the query. Choice archiving is filtered
        // in the loop below, because Include loads every choice.
        var groups = await db.OptionGroups.AsNoTracking()
            .Include(g => g.Choices).ThenInclude(c => c.LinkedProduct)
            .Include(g => g.Choices).ThenInclude(c => c.LinkedVariant)
            .Where(g => includeArchived || !g.IsArchived)
            .ToListAsync();
        // Replaces each group's choice list in memory with the visible ones, sorted by SortOrder
        // and then by name, case-insensitively under the current culture.
        foreach (var group in groups)
            group.Choices = group.Choices
                .Where(c => includeArchived || !c.IsArchived)
                .OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        // Groups get the same ordering: SortOrder first, with name as the tie-breaker.
        return groups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Les groupes rattachés à un article, dans l'ORDRE défini (Position puis GroupId),
    /// avec leurs choix non archivés — ce que la caisse propose APRÈS l'ajout de l'article.
    /// Les groupes archivés ne sont pas proposés.
    /// </summary>
    public static async Task<List<OptionGroup>> GetProductGroupsAsync(AppDbContext db, int productId)
    {
        // Reads only the linked group ids, already in link order, and skips links whose group is
        // archived. The links themselves stay in the database, so reactivating the group brings it
        // back on the same products.
        var links = await db.ProductOptionGroupLinks.AsNoTracking()
            .Where(l => l.ProductId == productId && !l.Group.IsArchived)
            .OrderBy(l => l.Position).ThenBy(l => l.GroupId)
            .Select(l => l.GroupId)
            .ToListAsync();
        // With no link, this returns an empty list without a second query.
        if (links.Count == 0) return new List<OptionGroup>();

        // Loads all linked groups in one query. Archived choices are dropped in memory afterward,
        // because Include brings them all.
        var groups = await db.OptionGroups.AsNoTracking().Include(g => g.Choices)
            .Where(g => links.Contains(g.Id))
            .ToListAsync();
        foreach (var group in groups)
            group.Choices = group.Choices
                .Where(c => !c.IsArchived)
                .OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        // Ordre de LIAISON (pas l'ordre SQL, qui peut différer)
        return links.Select(id => groups.First(g => g.Id == id)).ToList();
    }

    /// <summary>Les identifiants d'articles qui ont au moins un groupe d'options.</summary>
    public static async Task<HashSet<int>> ProductsWithOptionsAsync(AppDbContext db)
        => (await db.ProductOptionGroupLinks.AsNoTracking()
            .Where(l => !l.Group.IsArchived)
            .Select(l => l.ProductId)
            .Distinct()
            .ToListAsync())
            .ToHashSet();

    /// <summary>
    /// Le choix a-t-il déjà servi dans une ligne de vente (historique) ?
    /// Un choix utilisé est ARCHIVÉ via <see cref="SetChoiceArchivedAsync"/> au lieu
    /// d'être supprimé : une fiche de vente doit garder le nom et le prix.
    /// </summary>
    public static Task<bool> IsChoiceUsedAsync(AppDbContext db, int choiceId)
        => db.SaleLineOptions.AnyAsync(o => o.OptionChoiceId == choiceId);

    /// <summary>Le groupe a-t-il déjà servi dans des ventes (S'IL a des choix utilisés) ?</summary>
    public static async Task<bool> IsGroupUsedAsync(AppDbContext db, int groupId)
    {
        // Collects every choice id of the group, archived ones included, so a sale made through a
        // choice that was archived later still counts.
        var ids = await db.OptionChoices.Where(c => c.GroupId == groupId).Select(c => c.Id).ToListAsync();
        // A group with no choices is never considered used. Otherwise, any sale-line option
        // pointing at one of the ids is enough. Rows with a null OptionChoiceId are excluded
        // before Value is read.
        return ids.Count != 0 && await db.SaleLineOptions.AnyAsync(o =>
            o.OptionChoiceId != null && ids.Contains(o.OptionChoiceId.Value));
    }

    // ============================================================== groupes

    /// <summary>Crée un groupe d'options (le nom doit être unique, accents ignorés).</summary>
    public static async Task<OptionGroup> CreateGroupAsync(AppDbContext db, User? user,
        string? name, int min, int max)
    {
        // Permission, name and rule are all checked before any database read.
        EnsureCanManage(user);
        var clean = CheckName(name, "du groupe", 40);
        CheckRule(min, max);
        // Uniqueness compares this normalized key, not the raw name.
        var key = ProductCategory.Normalize(clean);
        // The lookup includes archived groups, so an archived duplicate also blocks creation, and
        // the message then tells the user to reactivate it.
        var existing = await db.OptionGroups.AsNoTracking().FirstOrDefaultAsync(g => g.NameKey == key);
        if (existing != null)
            throw new CatalogException(
                $"Le groupe « {existing.Name} » existe déjà{(existing.IsArchived ? " (archivé : réactivez-le)" : string.Empty)}.",
                nameof(OptionGroup.Name));

        // A new group goes to the end of the display order: the highest SortOrder plus one, or 1
        // when no group exists, because the nullable max returns null.
        var group = new OptionGroup
        {
            Name = clean, NameKey = key, MinChoices = min, MaxChoices = max,
            SortOrder = (await db.OptionGroups.MaxAsync(g => (int?)g.SortOrder) ?? 0) + 1,
            DateCreation = DateTime.Now
        };
        db.OptionGroups.Add(group);
        // Saving before Audit lets the entry carry the database-generated group.Id.
        await db.SaveChangesAsync();
        Audit(db, user, "OPTION_GROUP_CREATED",
            $"Création du groupe d'options « {clean} » ({group.RuleLabel})",
            nameof(OptionGroup), group.Id, new { min, max });
        return group;
    }

    /// <summary>Modifie le nom et la règle de choix (le changement s'applique aussi aux groupes déjà rattachés).</summary>
    public static async Task<OptionGroup> UpdateGroupAsync(AppDbContext db, User? user,
        int id, string? name, int min, int max)
    {
        EnsureCanManage(user);
        // Choices are loaded because the default count below depends on them.
        var group = await db.OptionGroups.Include(g => g.Choices).FirstOrDefaultAsync(g => g.Id == id)
            ?? throw new CatalogException("Ce groupe n'existe plus.");
        var clean = CheckName(name, "du groupe", 40);
        CheckRule(min, max);
        var key = ProductCategory.Normalize(clean);
        // Excludes this group's own id, so keeping the same name, or one that normalizes to the
        // same key, is allowed.
        if (await db.OptionGroups.AnyAsync(g => g.NameKey == key && g.Id != id))
            throw new CatalogException("Le groupe « " + clean + " » existe déjà.", nameof(OptionGroup.Name));

        // Lowering max below the number of active default choices would let the defaults alone
        // break the rule. With 2 defaults, a new max of 1 is refused. Archived choices do not
        // count.
        var defaults = group.Choices.Count(c => c.IsDefault && !c.IsArchived);
        if (defaults > max)
            throw new CatalogException(
                $"{defaults} choix sont « par défaut » : le maximum ne peut pas être inférieur.",
                "Max");

        // Snapshot of the old values for the audit details, taken before the fields are
        // overwritten.
        var before = new { group.Name, group.MinChoices, group.MaxChoices };
        // The tracked entity is changed in place and product links are untouched, so every product
        // already using the group gets the new rule.
        group.Name = clean; group.NameKey = key; group.MinChoices = min; group.MaxChoices = max;
        await db.SaveChangesAsync();
        Audit(db, user, "OPTION_GROUP_UPDATED",
            $"Groupe d'options « {before.Name} » modifié : « {clean} », {group.RuleLabel}",
            nameof(OptionGroup), id, new { before, after = new { group.Name, group.MinChoices, group.MaxChoices } });
        return group;
    }

    /// <summary>Descend (+1) ou monte (-1) un groupe dans l'ordre d'affichage.</summary>
    public static async Task MoveGroupAsync(AppDbContext db, User? user, int id, int direction)
    {
        EnsureCanManage(user);
        // Loads every group, archived ones too, in display order with Id as the tie-breaker, so
        // the swap and the renumbering cover the whole list.
        var groups = await db.OptionGroups.OrderBy(g => g.SortOrder).ThenBy(g => g.Id).ToListAsync();
        var index = groups.FindIndex(g => g.Id == id);
        // Only the sign of direction matters, so -5 behaves like -1.
        var target = index + Math.Sign(direction);
        // An unknown id, or a move past either end, returns quietly with no save and no audit.
        if (index < 0 || target < 0 || target >= groups.Count) return;
        (groups[index], groups[target]) = (groups[target], groups[index]);
        // After the swap, all groups are renumbered 1..n, which also removes gaps or ties. Orders
        // 3, 7, 9 with the middle group moved up become 1, 2, 3, with that group first.
        for (int i = 0; i < groups.Count; i++) groups[i].SortOrder = i + 1;
        await db.SaveChangesAsync();
        // groups[target] now holds the moved group, so the audit names it.
        Audit(db, user, "OPTION_GROUP_MOVED",
            "Ordre des groupes d'options modifié (« " + groups[target].Name + " »)",
            nameof(OptionGroup), id);
    }

    /// <summary>Archive ou réactive un groupe (un groupe archivé n'est pas proposé à la vente).</summary>
    public static async Task SetGroupArchivedAsync(AppDbContext db, User? user, int id, bool archived)
    {
        EnsureCanManage(user);
        var group = await db.OptionGroups.FirstOrDefaultAsync(g => g.Id == id)
            ?? throw new CatalogException("Ce groupe n'existe plus.");
        // Product links are kept. GetProductGroupsAsync and ProductsWithOptionsAsync skip archived
        // groups, so archiving hides the group from the register and reactivation restores it on
        // the same products.
        group.IsArchived = archived;
        await db.SaveChangesAsync();
        Audit(db, user, archived ? "OPTION_GROUP_ARCHIVED" : "OPTION_GROUP_RESTORED",
            "Groupe d'options « " + group.Name + " » " + (archived ? "archivé" : "réactivé"),
            nameof(OptionGroup), id);
    }

    /// <summary>
    /// Supprime un groupe et tous ses choix — UNIQUEMENT s'il n'a jamais servi
    /// (sinon fiches de vente incohérentes : archivez-le).
    /// </summary>
    public static async Task DeleteGroupAsync(AppDbContext db, User? user, int id)
    {
        EnsureCanManage(user);
        // Choices are loaded so they can be removed together with the group.
        var group = await db.OptionGroups.Include(g => g.Choices).FirstOrDefaultAsync(g => g.Id == id)
            ?? throw new CatalogException("Ce groupe n'existe plus.");
        // Sale history through any of the group's choices blocks deletion, archived choices
        // included.
        if (await IsGroupUsedAsync(db, id))
            throw new CatalogException(
                "Le groupe « " + group.Name + " » a déjà servi dans des ventes : archivez-le plutôt " +
                "(les ventes passées gardent leurs options).");
        // Product links, choices and the group are all removed before the single SaveChangesAsync
        // call below.
        var links = await db.ProductOptionGroupLinks.Where(l => l.GroupId == id).ToListAsync();
        db.ProductOptionGroupLinks.RemoveRange(links);
        db.OptionChoices.RemoveRange(group.Choices);
        db.OptionGroups.Remove(group);
        await db.SaveChangesAsync();
        // The audit text reads group.Choices.Count and links.Count from the lists loaded before
        // the save.
        Audit(db, user, "OPTION_GROUP_DELETED",
            $"Suppression du groupe d'options « {group.Name} » ({group.Choices.Count} choix, retiré de {links.Count} article(s))",
            nameof(OptionGroup), id);
    }

    // ============================================================== choix

    /// <summary>Validations communes d'un choix (nom, supplément, article lié, défaut).</summary>
    private static async Task<OptionChoiceInput> CheckChoiceAsync(AppDbContext db, OptionGroup group,
        OptionChoiceInput input, int? choiceId)
    {
        // Returns the same input object after adjusting it: the cleaned name, and link fields
        // cleared when they do not apply. Callers copy their fields from the returned value.
        var name = CheckName(input.Name, "du choix", 40);
        var key = ProductCategory.Normalize(name);
        // Duplicates are checked against every choice loaded with the group, archived ones
        // included. choiceId excludes the choice being edited and is null when adding.
        if (group.Choices.Any(c => c.NameKey == key && c.Id != choiceId))
            throw new CatalogException(
                $"Le choix « {name} » existe déjà dans le groupe « {group.Name} ».", nameof(OptionChoice.Name));
        if (input.Supplement < 0)
            throw new CatalogException("Le supplément ne peut pas être négatif.", nameof(OptionChoice.Supplement));
        // The supplement must be a whole FCFA amount: 250.5 differs from its rounded value and is
        // refused, while 250 passes.
        if (input.Supplement != Math.Round(input.Supplement, 0))
            throw new CatalogException("Le supplément s'exprime en FCFA entiers.", nameof(OptionChoice.Supplement));

        if (input.IsDefault)
        {
            // Counts the active defaults other than this choice, then adds this one. With
            // MaxChoices 1 and another default already set, 1 + 1 > 1 throws. Re-saving the
            // existing default itself gives 0 + 1 and passes.
            var defaultsKept = group.Choices.Count(c => c.IsDefault && !c.IsArchived && c.Id != choiceId);
            if (defaultsKept + 1 > group.MaxChoices)
                throw new CatalogException(
                    group.MaxChoices == 1
                        ? "Le groupe « " + group.Name + " » n'accepte qu'un choix : un seul choix peut être « par défaut »."
                        : $"Le groupe « {group.Name} » accepte au plus {group.MaxChoices} choix par défaut.",
                    nameof(OptionChoice.IsDefault));
        }

        if (input.LinkedProductId != null)
        {
            // A linked product makes the choice consume stock. It must therefore exist, be
            // stocked, not be tracked by serial number, and have a variant named when the product
            // has variants.
            var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == input.LinkedProductId.Value)
                ?? throw new CatalogException("L'article lié n'existe plus.", nameof(OptionChoice.LinkedProduct));
            if (!product.IsStocked)
                throw new CatalogException("« " + product.Name + " » n'est pas un article stocké : il ne peut pas être consommé.",
                    nameof(OptionChoice.LinkedProduct));
            if (product.TracksSerialNumbers)
                throw new CatalogException("« " + product.Name + " » est suivi par numéros de série : il ne peut pas être consommé par une option.",
                    nameof(OptionChoice.LinkedProduct));
            if (product.HasVariants && input.LinkedVariantId == null)
                throw new CatalogException("Choisissez la variante de « " + product.Name + " » consommée.",
                    nameof(OptionChoice.LinkedVariant));
            // A given variant must belong to the linked product. This check also runs when the
            // product has no variants, before the variant id is cleared below.
            if (input.LinkedVariantId != null)
            {
                var variant = await db.ProductVariants.AsNoTracking()
                    .AnyAsync(v => v.Id == input.LinkedVariantId.Value && v.ProductId == input.LinkedProductId.Value);
                if (!variant) throw new CatalogException("La variante choisie n'appartient pas à l'article lié.", nameof(OptionChoice.LinkedVariant));
            }
            // The quantity is per unit sold and must be strictly positive.
            if (input.LinkedQuantity <= 0)
                throw new CatalogException("Indiquez la quantité consommée par unité vendue (supérieure à zéro).",
                    nameof(OptionChoice.LinkedQuantity));
            // For a product without variants, any variant id sent is dropped.
            if (!product.HasVariants) input.LinkedVariantId = null;
        }
        else
        {
            // Without a linked product, the variant and quantity are reset, so an unlinked choice
            // stores no consumption data.
            input.LinkedVariantId = null;
            input.LinkedQuantity = 0;
        }

        input.Name = name;
        return input;
    }

    /// <summary>Ajoute un choix à un groupe.</summary>
    public static async Task<OptionChoice> AddChoiceAsync(AppDbContext db, User? user,
        int groupId, OptionChoiceInput input)
    {
        EnsureCanManage(user);
        // The group is loaded with all its choices, because both the limit and CheckChoiceAsync
        // read them.
        var group = await db.OptionGroups.Include(g => g.Choices).FirstOrDefaultAsync(g => g.Id == groupId)
            ?? throw new CatalogException("Ce groupe n'existe plus.");
        // Only active choices count toward MaxChoicesPerGroup, so archiving one frees a slot.
        if (group.Choices.Count(c => !c.IsArchived) >= MaxChoicesPerGroup)
            throw new CatalogException($"Un groupe propose au plus {MaxChoicesPerGroup} choix.");
        var valid = await CheckChoiceAsync(db, group, input, null);

        // NameKey is derived from the cleaned name. SortOrder continues after the highest existing
        // value, archived choices included, so a new choice lands last.
        var choice = new OptionChoice
        {
            GroupId = groupId, Name = valid.Name,
            NameKey = ProductCategory.Normalize(valid.Name),
            Supplement = valid.Supplement, IsDefault = valid.IsDefault,
            IsAvailable = valid.IsAvailable, LinkedProductId = valid.LinkedProductId,
            LinkedVariantId = valid.LinkedVariantId, LinkedQuantity = valid.LinkedQuantity,
            SortOrder = (group.Choices.Select(c => (int?)c.SortOrder).Max() ?? 0) + 1
        };
        db.OptionChoices.Add(choice);
        await db.SaveChangesAsync();
        Audit(db, user, "OPTION_CHOICE_CREATED",
            $"Choix « {choice.Name} » ajouté au groupe « {group.Name} »" +
            (choice.Supplement > 0 ? $" (supplément {choice.Supplement:N0} FCFA)" : string.Empty),
            nameof(OptionChoice), choice.Id, new { choice.Supplement, choice.IsDefault, choice.LinkedProductId, choice.LinkedVariantId, choice.LinkedQuantity });
        return choice;
    }

    /// <summary>Modifie un choix (nom, supplément, défaut, disponibilité, article lié).</summary>
    public static async Task<OptionChoice> UpdateChoiceAsync(AppDbContext db, User? user,
        int choiceId, OptionChoiceInput input)
    {
        EnsureCanManage(user);
        var choice = await db.OptionChoices.FirstOrDefaultAsync(c => c.Id == choiceId)
            ?? throw new CatalogException("Ce choix n'existe plus.");
        // The choice's GroupId is needed first, to load the group with all sibling choices for the
        // duplicate and default checks.
        var group = await db.OptionGroups.Include(g => g.Choices).FirstAsync(g => g.Id == choice.GroupId);
        var valid = await CheckChoiceAsync(db, group, input, choiceId);

        // Snapshot of every editable field, used both to pick the audit action and as the before
        // half of the details.
        var before = new { choice.Name, choice.Supplement, choice.IsDefault, choice.IsAvailable, choice.LinkedProductId, choice.LinkedVariantId, choice.LinkedQuantity };
        choice.Name = valid.Name;
        choice.NameKey = ProductCategory.Normalize(valid.Name);
        choice.Supplement = valid.Supplement;
        choice.IsDefault = valid.IsDefault;
        choice.IsAvailable = valid.IsAvailable;
        choice.LinkedProductId = valid.LinkedProductId;
        choice.LinkedVariantId = valid.LinkedVariantId;
        choice.LinkedQuantity = valid.LinkedQuantity;
        await db.SaveChangesAsync();
        // Action precedence: a supplement change wins, then any change to the linked product,
        // variant or quantity, otherwise a generic update. Changing the supplement from 500 to 750
        // and the quantity at once is logged as OPTION_SUPPLEMENT_CHANGED.
        Audit(db, user, before.Supplement != choice.Supplement ? "OPTION_SUPPLEMENT_CHANGED"
                : before.LinkedProductId != choice.LinkedProductId || before.LinkedVariantId != choice.LinkedVariantId
                  || before.LinkedQuantity != choice.LinkedQuantity ? "OPTION_LINK_CHANGED" : "OPTION_CHOICE_UPDATED",
            $"Choix « {before.Name} » du groupe « {group.Name} » modifié" +
            (before.Supplement != choice.Supplement ? $" : supplément {before.Supplement:N0} → {choice.Supplement:N0} FCFA" : string.Empty),
            nameof(OptionChoice), choiceId, new { before, after = new { choice.Name, choice.Supplement, choice.IsDefault, choice.IsAvailable, choice.LinkedProductId, choice.LinkedVariantId, choice.LinkedQuantity } });
        return choice;
    }

    /// <summary>Marque un choix disponible ou non AUJOURD'HUI (rupture de garniture, lait de coco épuisé…).</summary>
    public static async Task SetChoiceAvailableAsync(AppDbContext db, User? user, int choiceId, bool available)
    {
        EnsureCanManage(user);
        // The group is included only so the audit text can show its name.
        var choice = await db.OptionChoices.Include(c => c.Group).FirstOrDefaultAsync(c => c.Id == choiceId)
            ?? throw new CatalogException("Ce choix n'existe plus.");
        // Availability is separate from archiving. The choice stays visible in
        // GetProductGroupsAsync, but ValidateSaleOptionsAsync refuses it while it is unavailable.
        choice.IsAvailable = available;
        await db.SaveChangesAsync();
        Audit(db, user, "OPTION_CHOICE_AVAILABILITY",
            $"Choix « {choice.Name} » ({choice.Group?.Name}) {(available ? "de nouveau disponible" : "indisponible aujourd'hui")}",
            nameof(OptionChoice), choiceId);
    }

    /// <summary>Descend (+1) ou monte (-1) un choix dans le groupe (l'ordre affiché au caissier).</summary>
    public static async Task MoveChoiceAsync(AppDbContext db, User? user, int choiceId, int direction)
    {
        EnsureCanManage(user);
        var choice = await db.OptionChoices.FirstOrDefaultAsync(c => c.Id == choiceId)
            ?? throw new CatalogException("Ce choix n'existe plus.");
        // Loads the siblings in the same group, archived ones included, in display order with Id
        // breaking ties.
        var choices = await db.OptionChoices.Where(c => c.GroupId == choice.GroupId)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Id).ToListAsync();
        var index = choices.FindIndex(c => c.Id == choiceId);
        var target = index + Math.Sign(direction);
        // The choice was just found in this group, so only the ends need a guard. Moving the first
        // choice up or the last one down returns without saving.
        if (target < 0 || target >= choices.Count) return;
        (choices[index], choices[target]) = (choices[target], choices[index]);
        // Renumbers all siblings 1..n after the swap, as MoveGroupAsync does for groups.
        for (int i = 0; i < choices.Count; i++) choices[i].SortOrder = i + 1;
        await db.SaveChangesAsync();
        Audit(db, user, "OPTION_CHOICE_MOVED", "Ordre des choix modifié (« " + choice.Name + " »)",
            nameof(OptionChoice), choiceId);
    }

    /// <summary>Archive ou réactive un choix (non proposé à la vente).</summary>
    public static async Task SetChoiceArchivedAsync(AppDbContext db, User? user, int choiceId, bool archived)
    {
        EnsureCanManage(user);
        var choice = await db.OptionChoices.Include(c => c.Group).FirstOrDefaultAsync(c => c.Id == choiceId)
            ?? throw new CatalogException("Ce choix n'existe plus.");
        choice.IsArchived = archived;
        // Archiving also clears the default flag, and reactivation does not set it back. Making
        // the choice default again goes through UpdateChoiceAsync and its check against the
        // group's maximum.
        if (archived) choice.IsDefault = false;
        await db.SaveChangesAsync();
        Audit(db, user, archived ? "OPTION_CHOICE_ARCHIVED" : "OPTION_CHOICE_RESTORED",
            $"Choix « {choice.Name} » ({choice.Group?.Name}) {(archived ? "archivé" : "réactivé")}",
            nameof(OptionChoice), choiceId);
    }

    /// <summary>Supprime un choix JAMAIS vendu (sinon : archivez-le).</summary>
    public static async Task DeleteChoiceAsync(AppDbContext db, User? user, int choiceId)
    {
        EnsureCanManage(user);
        var choice = await db.OptionChoices.Include(c => c.Group).FirstOrDefaultAsync(c => c.Id == choiceId)
            ?? throw new CatalogException("Ce choix n'existe plus.");
        // Any sale-line option referencing the choice blocks deletion, so archiving is what keeps
        // it for those lines.
        if (await IsChoiceUsedAsync(db, choiceId))
            throw new CatalogException(
                "Le choix « " + choice.Name + " » a déjà servi dans des ventes : archivez-le plutôt " +
                "(les ventes passées le gardent).");
        db.OptionChoices.Remove(choice);
        await db.SaveChangesAsync();
        Audit(db, user, "OPTION_CHOICE_DELETED",
            $"Suppression du choix « {choice.Name} » du groupe « {choice.Group?.Name} »",
            nameof(OptionChoice), choiceId);
    }

    // ===================================================== groupes d'un article

    /// <summary>
    /// Remplace les groupes d'options d'un article, dans l'ordre affiché à la caisse.
    /// Mêmes groupes dans le même ordre : rien n'est écrit ni audité.
    /// </summary>
    public static async Task<bool> SaveProductGroupsAsync(AppDbContext db, User? user, Product product,
        IReadOnlyList<int> groupIds)
    {
        EnsureCanManage(user);
        // Distinct keeps the first occurrence, so the user's order survives: [4, 2, 4] becomes [4,
        // 2]. The limit is checked after this deduplication.
        var ids = groupIds.Distinct().ToList();
        if (ids.Count > MaxGroupsPerProduct)
            throw new CatalogException($"Un article a au plus {MaxGroupsPerProduct} groupes d'options.", "Options");
        // Every requested id must exist, and archived groups are accepted here. The names are kept
        // for the audit text.
        var known = await db.OptionGroups.AsNoTracking().Where(g => ids.Contains(g.Id)).Select(g => new { g.Id, g.Name }).ToListAsync();
        if (known.Count != ids.Count)
            throw new CatalogException("Un groupe d'options choisi n'existe plus.", "Options");

        // A product not yet saved has an Id of 0 or less and cannot have links, so it starts from
        // an empty list.
        var own = product.Id > 0
            ? await db.ProductOptionGroupLinks.Where(l => l.ProductId == product.Id).ToListAsync()
            : new List<ProductOptionGroupLink>();
        // État strictement inchangé (ids ET positions dans le même ordre) → rien
        var currentOrder = own.OrderBy(l => l.Position).ThenBy(l => l.GroupId).Select(l => l.GroupId).ToList();
        // The same ids in the same order means no change, so this returns false without touching
        // the context.
        if (currentOrder.SequenceEqual(ids)) return false;

        // Links to dropped groups are removed. Kept links are reused and only renumbered, and new
        // ones are added, with Position equal to the index counted from 0.
        db.ProductOptionGroupLinks.RemoveRange(own.Where(l => !ids.Contains(l.GroupId)));
        for (int i = 0; i < ids.Count; i++)
        {
            // A new link references the product through the Product navigation as well as
            // ProductId, which lets the key be filled when an unsaved product is inserted.
            var link = own.FirstOrDefault(l => l.GroupId == ids[i]);
            if (link == null)
                db.ProductOptionGroupLinks.Add(new ProductOptionGroupLink { Product = product, ProductId = product.Id, GroupId = ids[i], Position = i });
            else
                link.Position = i;
        }
        // Nothing here calls SaveChangesAsync, so the link changes stay tracked in db until the
        // caller saves. The audit gets a null id for an unsaved product.
        Audit(db, user, "PRODUCT_OPTIONS_CHANGED",
            $"Groupes d'options de « {product.Name} » : " +
            (ids.Count == 0 ? "aucun" : string.Join(", ", ids.Select(id => known.First(k => k.Id == id).Name))),
            nameof(Product), product.Id <= 0 ? null : product.Id, new { before = currentOrder, after = ids });
        // true tells the caller that the links changed.
        return true;
    }

    // ======================================================= plats composés

    /// <summary>
    /// Remplace les composants (matières consommées) d'un plat, dans l'ordre affiché.
    /// État strictement inchangé : rien n'est écrit ni audité.
    /// </summary>
    public static async Task<bool> SaveComponentsAsync(AppDbContext db, User? user, Product product,
        IReadOnlyList<ComponentInput> components)
    {
        // Rows without a component product (id 0 or less) are ignored, so blank form rows do not
        // count.
        var rows = components.Where(c => c.ComponentProductId > 0).ToList();
        foreach (var row in rows)
        {
            // A self-reference can only be detected once the product has an id.
            if (product.Id > 0 && row.ComponentProductId == product.Id)
                throw new CatalogException("Un article ne peut pas entrer dans sa propre composition.", "Composition");
            // Each ingredient is read separately. It must exist, be stocked and not be tracked by
            // serial number, the same rules as for option-linked products.
            var ingredient = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == row.ComponentProductId)
                ?? throw new CatalogException("Un ingrédient de la composition n'existe plus.", "Composition");
            if (!ingredient.IsStocked)
                throw new CatalogException("« " + ingredient.Name + " » n'est pas un article stocké : il ne peut pas entrer dans une composition.", "Composition");
            if (ingredient.TracksSerialNumbers)
                throw new CatalogException("« " + ingredient.Name + " » est suivi par numéros de série : il ne peut pas entrer dans une composition.", "Composition");
            if (ingredient.HasVariants && row.ComponentVariantId == null)
                throw new CatalogException("Choisissez la variante de « " + ingredient.Name + " » utilisée dans la composition.", "Composition");
            // Clearing a stray variant id before the duplicate check makes two rows for the same
            // plain ingredient collide, even if they carried different variant ids.
            if (!ingredient.HasVariants) row.ComponentVariantId = null;
            if (row.Quantity <= 0)
                throw new CatalogException("Indiquez la quantité de « " + ingredient.Name + " » consommée par unité vendue.", "Composition");
        }
        // Duplicates are keyed on product plus variant, so two variants of one product may both
        // appear.
        if (rows.GroupBy(c => (c.ComponentProductId, c.ComponentVariantId)).Any(g => g.Count() > 1))
            throw new CatalogException("Un ingrédient figure deux fois dans la composition : regroupez ses quantités.", "Composition");

        // Existing rows come back in SortOrder, so they can be compared position by position with
        // the new list.
        var current = product.Id > 0
            ? await db.ProductComponents.Where(c => c.ProductId == product.Id).OrderBy(c => c.SortOrder).ToListAsync()
            : new List<ProductComponent>();
        // État strictement inchangé (mêmes lignes, mêmes quantités, même ordre) → rien
        if (current.Count == rows.Count && current.Zip(rows).All(z =>
            z.First.ComponentProductId == z.Second.ComponentProductId
            && z.First.ComponentVariantId == z.Second.ComponentVariantId
            && z.First.Quantity == z.Second.Quantity)) return false;

        // Any change replaces the whole recipe: all old rows are removed and new ones are added
        // with SortOrder starting at 0. As with the group links, nothing is saved here.
        db.ProductComponents.RemoveRange(current);
        for (int i = 0; i < rows.Count; i++)
            db.ProductComponents.Add(new ProductComponent
            {
                Product = product, ProductId = product.Id,
                ComponentProductId = rows[i].ComponentProductId, ComponentVariantId = rows[i].ComponentVariantId,
                Quantity = rows[i].Quantity, SortOrder = i
            });
        // The before snapshot projects the removed rows, so the audit shows both recipes.
        Audit(db, user, "PRODUCT_COMPOSITION_CHANGED",
            $"Composition de « {product.Name} » : {rows.Count} ingrédient(s)",
            nameof(Product), product.Id <= 0 ? null : product.Id,
            new { before = current.Select(c => new { c.ComponentProductId, c.ComponentVariantId, c.Quantity }), after = rows });
        return true;
    }

    // ============================================= application sur une catégorie

    /// <summary>
    /// Rattache un jeu de groupes d'options à TOUS les articles non archivés d'une
    /// catégorie (sous-catégories directes comprises).
    ///
    /// <para>
    /// N'AJOUTE que ce qui manque : les groupes déjà rattachés gardent leur ordre,
    /// et un article a au plus <see cref="MaxGroupsPerProduct"/> groupes.
    /// </para>
    ///
    /// <para>Retourne le nombre d'articles réellement modifiés.</para>
    /// </summary>
    public static async Task<int> ApplyToCategoryAsync(AppDbContext db, User? user, int categoryId,
        IReadOnlyList<int> groupIds)
    {
        EnsureCanManage(user);

        var category = await db.ProductCategories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == categoryId)
            ?? throw new CatalogException("Cette catégorie n'existe plus.");

        // Only the category itself and its direct children are collected, not deeper descendants.
        var tree = await db.ProductCategories.AsNoTracking()
            .Where(c => c.Id == categoryId || c.ParentId == categoryId)
            .Select(c => c.Id).ToListAsync();

        // Les articles PAS archivés, sous-catégories comprises
        var products = await db.Products.AsNoTracking()
            .Where(p => p.CategoryId != null && tree.Contains(p.CategoryId.Value) && !p.IsArchived)
            .Select(p => p.Id).ToListAsync();

        // The existing links of all these products are fetched in one query and split per product
        // in memory.
        var links = await db.ProductOptionGroupLinks
            .Where(l => products.Contains(l.ProductId))
            .ToListAsync();

        int touched = 0;

        foreach (var productId in products)
        {
            var own = links.Where(l => l.ProductId == productId).ToList();
            // New links continue after the product's highest Position, or start at 0 when it has
            // none.
            int position = own.Select(l => (int?)l.Position).Max() ?? -1;
            int added = 0;

            // Groups already attached are skipped and keep their place. For example, with links at
            // positions 0 and 1 including group 6 and a request for [5, 6, 7], group 5 gets
            // position 2 and group 7 gets position 3.
            foreach (var groupId in groupIds.Where(id => own.All(l => l.GroupId != id)))
            {
                // A product that already has 9 links receives only the first missing group.
                if (own.Count + added >= MaxGroupsPerProduct) break; // plafond : on s'arrête là, sans erreur
                db.ProductOptionGroupLinks.Add(new ProductOptionGroupLink
                {
                    ProductId = productId, GroupId = groupId, Position = ++position
                });
                added++;
            }
            // A product counts as touched only if at least one link was added.
            if (added > 0) touched++;
        }

        // One save covers all products, and the audit then records how many were touched.
        await db.SaveChangesAsync();

        Audit(db, user, "PRODUCT_OPTIONS_CATEGORY",
            $"Groupes d'options appliqués à la catégorie « {category.Name} » : {touched} article(s) modifié(s)",
            nameof(ProductCategory), categoryId, new { groupIds });

        return touched;
    }

    /// <summary>
    /// Crée les groupes suggérés absents (nom comparé sans accents ni casse) et ajoute
    /// aux groupes existants les choix qui leur manquent. Retourne le nombre de groupes créés.
    /// </summary>
    public static async Task<int> EnsureSuggestedGroupsAsync(AppDbContext db, User? user,
        IEnumerable<Suggestion> suggestions)
    {
        EnsureCanManage(user);
        int created = 0;
        // Each suggestion is handled in turn through the public methods, each of which saves. An
        // exception partway leaves the earlier groups and choices in place.
        foreach (var suggestion in suggestions)
        {
            var key = ProductCategory.Normalize(suggestion.Group);
            // The lookup by normalized key includes archived groups, which are reused rather than
            // recreated. An existing group's min and max are left unchanged.
            var group = await db.OptionGroups.Include(g => g.Choices).FirstOrDefaultAsync(g => g.NameKey == key);
            if (group == null)
            {
                // CreateGroupAsync returns a group without loaded choices, so it is reloaded with
                // Include for the checks below.
                group = await CreateGroupAsync(db, user, suggestion.Group, suggestion.Min, suggestion.Max);
                group = await db.OptionGroups.Include(g => g.Choices).FirstAsync(g => g.Id == group.Id);
                created++;
            }
            // Existing choices, archived ones included, are matched by normalized name, so an
            // archived choice is not added again.
            foreach (var choice in suggestion.Choices)
                if (!group.Choices.Any(c => c.NameKey == ProductCategory.Normalize(choice)))
                {
                    // Each added choice goes through AddChoiceAsync with its validation and audit.
                    // The group is then reloaded so the next comparison sees the new choice.
                    await AddChoiceAsync(db, user, group.Id, new OptionChoiceInput { Name = choice });
                    group = await db.OptionGroups.Include(g => g.Choices).FirstAsync(g => g.Id == group.Id);
                }
        }
        // Only newly created groups are counted, not choices added to existing ones.
        return created;
    }

    /// <summary>
    /// Valide les options que le caissier a fait soumettre avec une vente, contre le
    /// catalogue : groupes rattachés à l'article, nombre de choix permis, choix encore
    /// disponibles. Renvoie les lignes d'historique à recopier (groupe, nom, prix au
    /// moment de la vente).
    ///
    /// <para>
    /// Aucune trace dans les journaux d'audit : les options font partie de la fiche de
    /// vente (<see cref="SaleLineOption"/>).
    /// </para>
    /// </summary>
    public static async Task<List<SaleLineOption>> ValidateSaleOptionsAsync(AppDbContext db,
        Product product, IReadOnlyList<SaleOptionInput> options)
    {
        // The allowed groups are those GetProductGroupsAsync returns: linked, not archived, and in
        // link order.
        var groups = await GetProductGroupsAsync(db, product.Id);
        // Repeated ids collapse, so sending the same choice twice counts once.
        var chosenIds = options.Select(o => o.ChoiceId).Distinct().ToList();
        // The chosen choices are loaded directly, archived and unavailable ones included, which is
        // why the loop checks those flags itself. An id with no matching choice produces no row
        // and counts toward no group.
        var chosen = chosenIds.Count == 0 ? new List<OptionChoice>()
            : await db.OptionChoices.AsNoTracking().Include(c => c.Group)
                .Where(c => chosenIds.Contains(c.Id)).ToListAsync();

        var lines = new List<SaleLineOption>();
        int order = 0;
        // A choice whose group is not offered is not caught in this loop but by the check after
        // it, so count errors surface first.
        foreach (var group in groups)
        {
            var picked = chosen.Where(c => c.GroupId == group.Id).ToList();
            // Counts are checked per group against its rule. For min 1 and max 2, zero or three
            // picks throw, while one or two pass.
            if (picked.Count < group.MinChoices)
                throw new InvalidOperationException(group.MinChoices == 1
                    ? $"Choisissez « {group.Name} » pour « {product.Name} »."
                    : $"Choisissez au moins {group.MinChoices} « {group.Name} » pour « {product.Name} ».");
            if (picked.Count > group.MaxChoices)
                throw new InvalidOperationException($"« {group.Name} » : {group.MaxChoices} choix au plus pour « {product.Name} ».");
            // Lines follow the group order, then each choice's SortOrder. The order counter runs
            // across all groups, starting at 0.
            foreach (var choice in picked.OrderBy(c => c.SortOrder))
            {
                if (choice.IsArchived) throw new InvalidOperationException("Le choix « " + choice.Name + " » n'est plus proposé.");
                if (!choice.IsAvailable) throw new InvalidOperationException("« " + choice.Name + " » n'est pas disponible aujourd'hui.");
                // The group name, choice name and supplement are copied as values, so the sale
                // line keeps them even if the catalog entry is later renamed or repriced.
                lines.Add(new SaleLineOption
                {
                    OptionChoiceId = choice.Id, GroupName = group.Name, ChoiceName = choice.Name,
                    Supplement = choice.Supplement, SortOrder = order++
                });
            }
        }
        // Un choix qui ne correspond à aucun groupe rattaché à l'article est suspect
        if (chosen.Any(c => groups.All(g => g.Id != c.GroupId)))
            throw new InvalidOperationException("Une option choisie n'est pas proposée pour « " + product.Name + " ».");
        return lines;
    }
}
