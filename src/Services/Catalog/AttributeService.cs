using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Gestion des attributs métier (taille, couleur, matière, genre) et de leurs valeurs autorisées.
/// Règles :
/// - une valeur ou un attribut déjà utilisé par une variante NE PEUT PAS être supprimé, mais peut être
///   RENOMMÉ : les libellés des variantes portées sont alors régénérés automatiquement ;
/// - les attributs ont vocation à changer : ils se renomment, se réordonnent et s'archivent ;
/// - seul le profil Administrateur et le profil Stock gèrent le catalogue ; les autres profils le
///   consultent seulement.
/// Ce service protège le calcul de stock contre des valeurs « orphelines ».
/// </summary>
public static class AttributeService
{
    /// <summary>Un article porte au plus 3 attributs (taille, couleur, matière).</summary>
    public const int MaxAttributesPerProduct = 3;
    /// <summary>Plafond raisonnable du nombre de variantes par article, pour ne pas bloquer / exploser la base.</summary>
    public const int MaxVariantsPerProduct = 200;
    /// <summary>Au-delà de cette combinaison, on demande confirmation explicite (chemise 5×4×8 = 160 variantes).</summary>
    public const int ConfirmVariantsAbove = 50;

    private static readonly System.Text.RegularExpressions.Regex HexColor =
        new(@"^#[0-9A-Fa-f]{6}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Seuls l'Administrateur et le profil Stock gèrent le catalogue.</summary>
    private static void EnsureCanManage(User user)
    {
        if (!CatalogService.CanManage(user))
            throw new UnauthorizedAccessException(
                "Votre profil permet de consulter le catalogue, pas de le modifier (réservé à l'administrateur et au profil Stock).");
    }

    private static void Audit(AppDbContext db, User user, string action, string resume,
        string entityType, int? id, object? details = null)
        => AuditService.Log("Stock", action, resume, entityType, id?.ToString(), details, user, db);

    private static string CheckName(string raw, string what, int max = 40)
    {
        // Length and character checks apply to the cleaned name, not the raw input.
        var name = ProductCategory.CleanName(raw);
        if (name.Length == 0)
            throw new CatalogException($"Le nom {what} est obligatoire.", "Name");
        if (name.Length > max)
            throw new CatalogException($"Le nom {what} ne doit pas dépasser {max} caractères.", "Name");
        // « / » and « — » are refused in names.
        if (name.Contains('/') || name.Contains('—'))
            throw new CatalogException($"Le nom {what} ne peut pas contenir « / » ni « — ».", "Name");
        return name;
    }

    /// <summary>Normalise une pastille de couleur : « #RRGGBB » obligatoire, vide accepté.</summary>
    private static string? CheckColor(string? raw)
    {
        var color = (raw ?? string.Empty).Trim();
        // Null, empty or whitespace-only input clears the swatch instead of raising an error.
        if (color.Length == 0)
            return null;
        // A missing leading '#' is added, so "dc2626" is accepted and stored as "#DC2626".
        if (!color.StartsWith('#'))
            color = "#" + color;
        if (!HexColor.IsMatch(color))
            throw new CatalogException("La pastille de couleur s'écrit #RRGGBB (ex. #DC2626).", "Color");
        return color.ToUpperInvariant();
    }

    /// <summary>Liste les attributs de l'entreprise avec leurs valeurs, actifs et archivés.</summary>
    public static async Task<List<ProductAttribute>> GetAttributesAsync(AppDbContext db, bool includeArchived = true)
    {
        var attributes = await db.ProductAttributes
            .AsNoTracking()
            .Include(a => a.Values)
            .Where(a => includeArchived || !a.IsArchived)
            .ToListAsync();
        foreach (var attribute in attributes)
        {
            // Value filtering and ordering happen in memory after loading, since the Include loads
            // all values whatever includeArchived says.
            attribute.Values = attribute.Values
                .Where(v => includeArchived || !v.IsArchived)
                .OrderBy(v => v.SortOrder)
                .ThenBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        // Attributes are ordered client-side so the culture-aware, case-insensitive comparer can
        // be used for names.
        return attributes
            .OrderBy(a => a.SortOrder)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Un attribut est-il utilisé par des articles (via ses valeurs portées par des variantes) ?</summary>
    public static Task<bool> IsAttributeUsedAsync(AppDbContext db, int attributeId)
        => AttributeUsedAsync(db, attributeId);

    /// <summary>Une valeur est-elle portée par au moins une variante ?</summary>
    public static Task<bool> IsValueUsedAsync(AppDbContext db, int valueId) => ValueUsedAsync(db, valueId);

    /// <summary>
    /// An attribute counts as used either when it is linked to a product model or when one of its
    /// values is carried by a variant; both checks must be false before deletion.
    /// </summary>
    private static async Task<bool> AttributeUsedAsync(AppDbContext db, int attributeId)
        => await db.ProductAttributeLinks.AnyAsync(l => l.AttributeId == attributeId)
           || await db.ProductVariantValues.AnyAsync(v => v.AttributeValue.AttributeId == attributeId);

    private static Task<bool> ValueUsedAsync(AppDbContext db, int valueId)
        => db.ProductVariantValues.AnyAsync(v => v.AttributeValueId == valueId);

    /// <summary>Crée un attribut de catalogue (Taille, Couleur, Matière…) plus ses valeurs éventuelles.</summary>
    public static async Task<ProductAttribute> CreateAttributeAsync(AppDbContext db, User user, string name,
        IEnumerable<string>? values = null)
    {
        EnsureCanManage(user);
        var clean = CheckName(name, "de l'attribut");
        var key = ProductCategory.Normalize(clean);
        // The uniqueness check uses the normalised key and includes archived attributes, so an
        // archived name must be reactivated rather than recreated.
        var existing = await db.ProductAttributes.AsNoTracking().FirstOrDefaultAsync(a => a.NameKey == key);
        if (existing is not null)
            throw new CatalogException(
                $"L'attribut « {existing.Name} » existe déjà{(existing.IsArchived ? " (archivé : réactivez-le)" : string.Empty)}.", "Name");

        var attribute = new ProductAttribute
        {
            Name = clean,
            NameKey = key,
            SortOrder = (await db.ProductAttributes.MaxAsync(a => (int?)a.SortOrder) ?? 0) + 1,
            DateCreation = DateTime.Now
        };
        db.ProductAttributes.Add(attribute);
        // Saved before adding values so that attribute.Id is assigned and can be used as the
        // values' AttributeId.
        await db.SaveChangesAsync();
        Audit(db, user, "ATTRIBUTE_CREATED", $"Création de l'attribut « {clean} »", nameof(ProductAttribute), attribute.Id);

        foreach (var value in values ?? Enumerable.Empty<string>())
        {
            // Values already present for this attribute, including archived ones, are skipped here
            // so that AddValueAsync does not throw on duplicates in the supplied list.
            if (await db.ProductAttributeValues.AnyAsync(v =>
                    v.AttributeId == attribute.Id && v.NameKey == ProductCategory.Normalize(value)))
                continue;
            await AddValueAsync(db, user, attribute.Id, value,
                ProductCategory.Normalize(clean) == "couleur" ? AttributeSuggestions.ColorFor(value) : null);
        }
        return attribute;
    }

    /// <summary>Renomme un attribut (un attribut déjà utilisé peut être renommé).</summary>
    public static async Task<ProductAttribute> RenameAttributeAsync(AppDbContext db, User user, int id, string name)
    {
        EnsureCanManage(user);
        var attribute = await db.ProductAttributes.FirstOrDefaultAsync(a => a.Id == id)
            ?? throw new CatalogException("Cet attribut n'existe plus.");
        var clean = CheckName(name, "de l'attribut");
        var key = ProductCategory.Normalize(clean);
        // The attribute being renamed is excluded, so renaming to the same name or a different
        // case of it is allowed.
        if (await db.ProductAttributes.AnyAsync(a => a.NameKey == key && a.Id != id))
            throw new CatalogException($"L'attribut « {clean} » existe déjà.", "Name");
        var before = attribute.Name;
        attribute.Name = clean;
        attribute.NameKey = key;
        await db.SaveChangesAsync();
        Audit(db, user, "ATTRIBUTE_RENAMED", $"Attribut « {before} » renommé en « {clean} »", nameof(ProductAttribute), id);
        return attribute;
    }

    /// <summary>Déplace un attribut dans l'ordre d'affichage (direction : -1 remonte, +1 descend).</summary>
    public static async Task MoveAttributeAsync(AppDbContext db, User user, int id, int direction)
    {
        EnsureCanManage(user);
        var all = await db.ProductAttributes.ToListAsync();
        // The tie-break here is by Name with the default comparer, while GetAttributesAsync uses a
        // case-insensitive culture comparer, so equal SortOrder values may order differently
        // between the screen and the move.
        var ordered = all.OrderBy(a => a.SortOrder).ThenBy(a => a.Name).ToList();
        var index = ordered.FindIndex(a => a.Id == id);
        var target = index + Math.Sign(direction);
        // An unknown id gives index -1, and moving the first item up or the last down falls
        // outside the list; all three cases return silently without saving or logging.
        if (index < 0 || target < 0 || target >= ordered.Count)
            return;
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].SortOrder = i + 1;
        await db.SaveChangesAsync();
        // After the swap, ordered[target] is the moved attribute, so the log names the item the
        // user moved.
        Audit(db, user, "ATTRIBUTE_REORDERED", $"Ordre des attributs : « {ordered[target].Name} » {(direction < 0 ? "remonte" : "descend")}", nameof(ProductAttribute), id);
    }

    /// <summary>Archive ou réactive un attribut (aucune suppression destructrice des attributs utilisés).</summary>
    public static async Task SetAttributeArchivedAsync(AppDbContext db, User user, int id, bool archived)
    {
        EnsureCanManage(user);
        var attribute = await db.ProductAttributes.FirstOrDefaultAsync(a => a.Id == id)
            ?? throw new CatalogException("Cet attribut n'existe plus.");
        // Archiving does not check usage, so a used attribute can be archived; its values keep
        // their own archived flag.
        attribute.IsArchived = archived;
        await db.SaveChangesAsync();
        Audit(db, user, archived ? "ATTRIBUTE_ARCHIVED" : "ATTRIBUTE_RESTORED",
            $"{(archived ? "Archivage" : "Réactivation")} de l'attribut « {attribute.Name} »", nameof(ProductAttribute), id);
    }

    /// <summary>
    /// Supprime un attribut jamais utilisé (ni par un modèle ni par une variante). Ses valeurs sont
    /// supprimées avec lui. L'attribut utilisé s'archive, il ne s'efface jamais.
    /// </summary>
    public static async Task DeleteAttributeAsync(AppDbContext db, User user, int id)
    {
        EnsureCanManage(user);
        var attribute = await db.ProductAttributes.Include(a => a.Values).FirstOrDefaultAsync(a => a.Id == id)
            ?? throw new CatalogException("Cet attribut n'existe plus.");
        if (await AttributeUsedAsync(db, id))
            throw new CatalogException(
                $"L'attribut « {attribute.Name} » est utilisé par des articles : il ne peut pas être supprimé. Archivez-le pour ne plus le proposer.");
        // Values are removed explicitly with their attribute; this is only reached when no value
        // of the attribute is carried by a variant.
        db.ProductAttributeValues.RemoveRange(attribute.Values);
        db.ProductAttributes.Remove(attribute);
        await db.SaveChangesAsync();
        Audit(db, user, "ATTRIBUTE_DELETED", $"Suppression de l'attribut « {attribute.Name} » (jamais utilisé)", nameof(ProductAttribute), id);
    }

    /// <summary>Ajoute une valeur autorisée à un attribut, avec pastille de couleur éventuelle.</summary>
    public static async Task<ProductAttributeValue> AddValueAsync(AppDbContext db, User user, int attributeId, string name,
        string? color = null)
    {
        EnsureCanManage(user);
        var attribute = await db.ProductAttributes.FirstOrDefaultAsync(a => a.Id == attributeId)
            ?? throw new CatalogException("Cet attribut n'existe plus.");
        // Value names are limited to 30 characters, against 40 for attribute names.
        var clean = CheckName(name, "de la valeur", 30);
        var key = ProductCategory.Normalize(clean);
        var existing = await db.ProductAttributeValues.AsNoTracking()
            .FirstOrDefaultAsync(v => v.AttributeId == attributeId && v.NameKey == key);
        if (existing is not null)
            throw new CatalogException(
                $"La valeur « {existing.Name} » existe déjà pour « {attribute.Name} »{(existing.IsArchived ? " (archivée : réactivez-la)" : string.Empty)}.", "Name");
        var value = new ProductAttributeValue
        {
            AttributeId = attributeId,
            Name = clean,
            NameKey = key,
            ColorHex = CheckColor(color),
            SortOrder = (await db.ProductAttributeValues.Where(v => v.AttributeId == attributeId)
                .MaxAsync(v => (int?)v.SortOrder) ?? 0) + 1
        };
        db.ProductAttributeValues.Add(value);
        await db.SaveChangesAsync();
        Audit(db, user, "ATTRIBUTE_VALUE_CREATED", $"Valeur « {clean} » ajoutée à l'attribut « {attribute.Name} »", nameof(ProductAttributeValue), value.Id);
        return value;
    }

    /// <summary>Modifie la valeur (nom et pastille de couleur). Renommer met à jour les variantes portées.</summary>
    public static async Task<ProductAttributeValue> UpdateValueAsync(AppDbContext db, User user, int valueId,
        string name, string? color)
    {
        EnsureCanManage(user);
        // Value rename, save and label refresh share one transaction, so variant labels are never
        // committed out of step with the new value name; without it a failure in
        // RefreshLabelsForValueAsync would leave variants showing the old name.
        await using var transaction = await db.Database.BeginNestableTransactionAsync();
        var value = await db.ProductAttributeValues.Include(v => v.Attribute).FirstOrDefaultAsync(v => v.Id == valueId)
            ?? throw new CatalogException("Cette valeur n'existe plus.");
        var clean = CheckName(name, "de la valeur", 30);
        var key = ProductCategory.Normalize(clean);
        // Uniqueness is checked per attribute, so the same value name can exist under two
        // different attributes.
        if (await db.ProductAttributeValues.AnyAsync(v => v.AttributeId == value.AttributeId && v.NameKey == key && v.Id != valueId))
            throw new CatalogException($"La valeur « {clean} » existe déjà pour « {value.Attribute.Name} ».", "Name");
        var before = value.Name;
        value.Name = clean;
        value.NameKey = key;
        value.ColorHex = CheckColor(color);
        // Saved before the refresh so that the refresh reads the new name from the database inside
        // the same transaction.
        await db.SaveChangesAsync();
        // Labels are regenerated only when the name actually changed (ordinal comparison of the
        // cleaned text); a colour-only edit skips the refresh. A change of case alone still counts
        // as a rename and refreshes labels.
        if (before != clean)
            await VariantService.RefreshLabelsForValueAsync(db, valueId);
        Audit(db, user, "ATTRIBUTE_VALUE_UPDATED", $"Valeur « {before} » de « {value.Attribute.Name} »{(before != clean ? $" renommée en « {clean} »" : " modifiée")}", nameof(ProductAttributeValue), valueId);
        await transaction.CommitAsync();
        return value;
    }

    /// <summary>Déplace une valeur dans l'ordre d'affichage de son attribut (-1 remonte, +1 descend).</summary>
    public static async Task MoveValueAsync(AppDbContext db, User user, int valueId, int direction)
    {
        EnsureCanManage(user);
        var value = await db.ProductAttributeValues.FirstOrDefaultAsync(v => v.Id == valueId)
            ?? throw new CatalogException("Cette valeur n'existe plus.");
        var all = await db.ProductAttributeValues.Where(v => v.AttributeId == value.AttributeId).ToListAsync();
        var ordered = all.OrderBy(v => v.SortOrder).ThenBy(v => v.Name).ToList();
        var index = ordered.FindIndex(v => v.Id == valueId);
        var target = index + Math.Sign(direction);
        if (index < 0 || target < 0 || target >= ordered.Count)
            return;
        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].SortOrder = i + 1;
        await db.SaveChangesAsync();
        // value was loaded by the first query and is the same tracked instance as in the list, so
        // its name is still correct after the swap.
        Audit(db, user, "ATTRIBUTE_VALUE_REORDERED", $"Ordre des valeurs : « {value.Name} » {(direction < 0 ? "remonte" : "descend")}", nameof(ProductAttributeValue), valueId);
    }

    /// <summary>Archive ou réactive une valeur (aucune suppression destructrice des valeurs utilisées).</summary>
    public static async Task SetValueArchivedAsync(AppDbContext db, User user, int valueId, bool archived)
    {
        EnsureCanManage(user);
        var value = await db.ProductAttributeValues.Include(v => v.Attribute).FirstOrDefaultAsync(v => v.Id == valueId)
            ?? throw new CatalogException("Cette valeur n'existe plus.");
        value.IsArchived = archived;
        await db.SaveChangesAsync();
        Audit(db, user, archived ? "ATTRIBUTE_VALUE_ARCHIVED" : "ATTRIBUTE_VALUE_RESTORED",
            $"{(archived ? "Archivage" : "Réactivation")} de la valeur « {value.Name} » ({value.Attribute.Name})", nameof(ProductAttributeValue), valueId);
    }

    /// <summary>Supprime une valeur jamais utilisée par une variante. Une valeur utilisée s'archive.</summary>
    public static async Task DeleteValueAsync(AppDbContext db, User user, int valueId)
    {
        EnsureCanManage(user);
        var value = await db.ProductAttributeValues.Include(v => v.Attribute).FirstOrDefaultAsync(v => v.Id == valueId)
            ?? throw new CatalogException("Cette valeur n'existe plus.");
        if (await ValueUsedAsync(db, valueId))
            throw new CatalogException($"La valeur « {value.Name} » est portée par des variantes : elle ne peut pas être supprimée. Archivez-la pour ne plus la proposer.");
        db.ProductAttributeValues.Remove(value);
        await db.SaveChangesAsync();
        Audit(db, user, "ATTRIBUTE_VALUE_DELETED", $"Suppression de la valeur « {value.Name} » ({value.Attribute.Name}), jamais utilisée", nameof(ProductAttributeValue), valueId);
    }

    /// <summary>
    /// Crée un attribut et ses valeurs s'il n'existe pas, sinon ajoute les valeurs manquantes ; ne lève
    /// aucune erreur sur un doublon. Sert à l'import des articles. Renvoie l'attribut, le nombre de valeurs
    /// réellement ajoutées et si l'attribut vient d'être créé.
    /// </summary>
    public static async Task<(ProductAttribute Attribute, int Added, bool Created)> EnsureAttributeAsync(
        AppDbContext db, User user, string name, IEnumerable<string> values)
    {
        EnsureCanManage(user);
        var key = ProductCategory.Normalize(name);
        var attribute = await db.ProductAttributes.FirstOrDefaultAsync(a => a.NameKey == key);
        var created = false;
        if (attribute is null)
        {
            // CreateAttributeAsync still validates the name, so an invalid import name throws here
            // even though duplicates do not.
            attribute = await CreateAttributeAsync(db, user, name);
            created = true;
        }
        var count = 0;
        foreach (var value in values)
        {
            var valueKey = ProductCategory.Normalize(value);
            // Blank values and values whose normalised key already exists are skipped silently,
            // and only real additions are counted in the returned total.
            if (valueKey.Length == 0 || await db.ProductAttributeValues.AnyAsync(v => v.AttributeId == attribute.Id && v.NameKey == valueKey))
                continue;
            await AddValueAsync(db, user, attribute.Id, value,
                ProductCategory.Normalize(attribute.Name) == "couleur" ? AttributeSuggestions.ColorFor(value) : null);
            count++;
        }
        return (attribute, count, created);
    }
}
