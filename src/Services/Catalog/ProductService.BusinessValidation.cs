using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Contrôle de saisie metier d'un article : nature, variantes, codes-barres, stock.
/// Centralisé pour écran et imports. Aucun accès à l'interface.
/// </summary>
public static partial class ProductService
{
    public static class Fields
    {
        public const string Name = "Name";
        public const string Reference = "Reference";
        public const string CodeBarre = "CodeBarre";
        public const string Category = "Category";
        public const string ItemType = "ItemType";
        public const string Price = "Price";
        public const string PrixAchat = "PrixAchat";
        public const string PrixVenteMin = "PrixVenteMin";
        public const string TauxTva = "TauxTva";
        public const string Unit = "Unit";
        public const string PurchaseUnit = "PurchaseUnit";
        public const string StockMinimum = "StockMinimum";
        public const string InitialStock = "InitialStock";
        public const string TracksSerialNumbers = "TracksSerialNumbers";
        public const string TracksLots = "TracksLots";
        public const string Variants = "Variants";
    }

    /// <summary>Valide la fiche et ses variantes ; ne modifie rien.</summary>
    public static async Task<Dictionary<string, string>> ValidateAsync(
        ProductInput input, Product? existing, ProductLocks locks, AppDbContext db)
    {
        // Keys are Fields constants; every variant error is written under Fields.Variants, so a
        // later message replaces an earlier one and at most one variant error comes back.
        var errors = new Dictionary<string, string>();
        var wasVariants = existing?.HasVariants == true;

        void Err(string message) => errors[Fields.Variants] = message;

        // Bascules dures déjà refusées en amont ; revérifiées ici.
        if (!input.HasVariants)
        {
            // Leaving variants is refused only for an existing product that already had them; a
            // new or plain product returns with no variant errors.
            if (wasVariants) Err("Un article à variantes ne peut plus redevenir un article sans variantes.");
            return errors;
        }

        // Distinct keeps first-seen order, which the locked-axes check compares by position, so
        // reordering the same attributes also counts as a change.
        var attributeIds = input.AttributeIds.Distinct().ToList();
        if (attributeIds.Count == 0) Err("Choisissez au moins un attribut (Couleur, Taille…).");
        else if (attributeIds.Count > 3) Err("Trois attributs au plus par article.");
        if (attributeIds.Count != input.AttributeIds.Count) Err("Un attribut est choisi deux fois.");
        // Stops before any database read when the attribute list itself is invalid.
        if (errors.Count > 0) return errors;

        var knownAttributes = await db.ProductAttributes.AsNoTracking()
            .Where(a => attributeIds.Contains(a.Id))
            .ToListAsync();
        // A count mismatch means at least one chosen id has no row; attributeIds is already
        // distinct, so duplicates cannot cause it.
        if (knownAttributes.Count != attributeIds.Count)
            Err("Un attribut choisi n'existe plus.");
        // Only products that already had variants and have movements are locked; a product gaining
        // variants for the first time may pick any attributes.
        if (wasVariants && locks.HasMovements)
        {
            // Une fois des mouvements posés, la liste d'attributs ne bouge plus
            // (V1 : renommer, ajouter des valeurs et des variantes restent permis).
            var sameAxes = (await db.ProductAttributeLinks.AsNoTracking()
                    .Where(l => l.ProductId == existing!.Id)
                    .OrderBy(l => l.Position).Select(l => l.AttributeId).ToListAsync())
                .SequenceEqual(attributeIds);
            if (!sameAxes)
                Err("Les attributs ne peuvent plus changer : l'article a déjà des mouvements " +
                    "(on peut ajouter des valeurs et des variantes, pas retirer ni ajouter un attribut).");
        }

        if (input.Variants.Count == 0) Err("Générez au moins une variante.");
        else if (input.Variants.Count > 200)
            Err($"{200} variantes au plus par article.");
        // The per-row checks below index values by attribute, so they need a valid attribute set
        // and a non-empty, bounded variant list.
        if (errors.Count > 0) return errors;

        // Valeurs : toutes doivent exister ET appartenir aux attributs coches.
        var valueIds = input.Variants.SelectMany(v => v.ValueIds).Distinct().ToList();
        var values = await db.ProductAttributeValues.AsNoTracking()
            .Where(v => valueIds.Contains(v.Id)).ToDictionaryAsync(v => v.Id);

        var existingVariants = existing is null
            ? new List<ProductVariant>()
            : await db.ProductVariants.AsNoTracking()
                .Where(v => v.ProductId == existing.Id).ToListAsync();
        var usedIds = existing is null
            ? new HashSet<int>()
            : await UsedVariantIdsAsync(db, existing.Id);

        // Combinaisons et références distinctes à l'intérieur du formulaire :
        // le contrôle contre la base ne voit que ce qui est déjà enregistré.
        var seenCombos = new HashSet<string>();
        // References compare case-insensitively, in step with the article-reference check below,
        // while barcodes must match exactly.
        var seenRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenBarres = new HashSet<string>(StringComparer.Ordinal);
        // Only stocked item types may receive an initial stock.
        var singleMode = ProductItemType.IsStocked(input.ItemType);

        var keptIds = input.Variants.Where(v => v.Id.HasValue).Select(v => v.Id!.Value).ToHashSet();
        // Article jusqu'ici sans variantes (variante par défaut) : si cette
        // variante disparaît alors qu'il a des mouvements ou du stock, on refuse.
        var currentDefault = existing is not null && !wasVariants
            ? existingVariants.FirstOrDefault(v => v.IsDefault) : null;
        // A plain product holds its stock on its default variant; dropping that variant with
        // movements or non-zero quantity would orphan the stock, so the whole check stops here.
        if (currentDefault is not null && (locks.HasMovements || currentDefault.Quantity != 0m)
            && !keptIds.Contains(currentDefault.Id))
        {
            Err("Indiquez d'abord à quelles valeurs correspond le stock actuel de l'article " +
                "(ex. « le stock actuel est du Noir »).");
            return errors;
        }

        for (var index = 0; index < input.Variants.Count; index++)
        {
            var row = input.Variants[index];
            // Label is built before the row is validated, so it must cope with value ids missing
            // from values.
            var where = $"Variante « {Label(row, attributeIds, values)} » : ";

            // Exactement une valeur par attribut, dans le bon attribut.
            if (row.ValueIds.Count != attributeIds.Count
                || row.ValueIds.Any(id => !values.TryGetValue(id, out var v) || !attributeIds.Contains(v.AttributeId))
                || attributeIds.Any(a => !row.ValueIds.Any(vid => values[vid].AttributeId == a)))
            {
                // The third test is safe to index values[vid] because the second already proved
                // every id is known; continue skips the checks that assume a well-formed row.
                Err(where + "une valeur par attribut est attendue.");
                continue;
            }
            // With one value per attribute and equal counts, two rows with the same value set are
            // the same combination, e.g. Black/M entered twice.
            if (!seenCombos.Add(VariantService.ComboKey(row.ValueIds)))
                Err(where + "cette combinaison existe deux fois.");

            var current = row.Id is { } id ? existingVariants.FirstOrDefault(v => v.Id == id) : null;
            // An id that does not belong to this product's variants is treated as gone, not as
            // another product's variant.
            if (row.Id is not null && current is null)
                Err(where + "cette variante n'existe plus.");

            // Références : uniques dans le formulaire, dans l'article et dans
            // le catalogue ; jamais changées après le premier mouvement.
            var reference = row.Reference?.Trim() ?? string.Empty;
            if (reference.Length > 0)
            {
                // Fifty is checked on the trimmed text, e.g. 52 characters with two trailing
                // spaces passes.
                if (reference.Length > 50) Err(where + "la référence ne doit pas dépasser 50 caractères.");
                if (!seenRefs.Add(reference)) Err($"{where}la référence « {reference} » est donnée à deux variantes.");
                else
                {
                    // The product's own id is passed so its current references do not count as
                    // taken by someone else.
                    var owner = await ReferenceOwnerAsync(db, reference, existing?.Id);
                    if (owner is not null)
                        Err($"{where}la référence « {reference} » est déjà celle de « {owner} ».");
                    // La référence de la fiche article ne va qu'à la variante par défaut.
                    else if (string.Equals(reference, input.Reference?.Trim(), StringComparison.OrdinalIgnoreCase)
                        && current?.IsDefault != true)
                        Err($"{where}la référence « {reference} » est celle de l'article.");
                }
            }
            // A blank reference is not reported here, so an empty input never triggers the
            // locked-reference message.
            if (current is not null && usedIds.Contains(current.Id)
                && !string.Equals(current.Reference, reference, StringComparison.Ordinal) && reference.Length > 0)
                Err($"{where}la référence ne change plus après le premier mouvement de la variante.");

            // Codes-barres : format ; uniques dans le formulaire, dans l'article
            // et dans le catalogue. Aligne avec l'écran pour les imports.
            var barcode = row.CodeBarre?.Trim();
            if (!string.IsNullOrEmpty(barcode))
            {
                // A non-null result is the message to show; null means the format is accepted.
                var format = ValidateBarcodeFormat(barcode);
                if (format is not null) Err(where + format);
                else if (!seenBarres.Add(barcode))
                    Err($"{where}le code-barres {barcode} est donné à deux variantes.");
                else
                {
                    var owner = await BarcodeOwnerNameAsync(db, barcode, existing?.Id);
                    if (owner is not null)
                        Err($"{where}ce code-barres est déjà utilisé par l'article {owner}.");
                    else if (barcode == input.CodeBarre?.Trim() && current?.IsDefault != true)
                        Err($"{where}ce code-barres est celui de l'article.");
                }
            }

            // Price null means the variant uses the product price, so only a given negative value
            // is refused.
            if (row.PrixAchat < 0 || row.Price is < 0) Err(where + "un prix ne peut pas être négatif.");
            if (row.StockMinimum is < 0) Err(where + "le seuil d'alerte ne peut pas être négatif.");
            // Un stock initial n'est accepté qu'à la création ; pas de numéros de
            // série (un stock ne se pose pas à l'aveugle pour des unités).
            // Stock initial : un achat au catalogue, donc un prix d'achat, pour
            // valoriser le stock (valeur, PMP).
            if (row.InitialStock < 0) Err(where + "le stock initial ne peut pas être négatif.");
            else if (row.InitialStock > 0)
            {
                // The order matters: an existing variant, a non-stocked type, serial tracking and
                // a missing purchase price are tested in turn and only the first applies.
                if (current is not null) Err(where + "le stock d'une variante existante se modifie par une entrée de stock, un inventaire ou un ajustement.");
                else if (!singleMode) Err(where + "un service ou un article non stocké n'a pas de stock.");
                else if (input.TracksSerialNumbers) Err(where + "pour un article suivi par numéros de série, le stock s'ajoute par une entrée de stock.");
                else if (row.PrixAchat <= 0) Err(where + "le prix d'achat est obligatoire pour valoriser le stock initial.");
            }

            // Un article vendable (ou proposé à la vente) doit avoir un prix de
            // vente — celui de la variante, à défaut celui de l'article.
            if (input.CanBeSold && (row.Price ?? input.Price) <= 0 && row.IsActive)
                Err(where + "un prix de vente est nécessaire (le sien ou celui de l'article).");
        }

        // Variantes retirées de la liste : refusées si elles servent déjà
        // (l'application n'efface jamais un mouvement ; on les archive).
        foreach (var old in existingVariants.Where(v => !keptIds.Contains(v.Id)))
        {
            // Non-zero quantity alone blocks removal, even with no recorded movement.
            var used = usedIds.Contains(old.Id) || old.Quantity != 0m;
            if (used) Err($"La variante « {(string.IsNullOrEmpty(old.Libelle) ? old.Reference : old.Libelle)} » a déjà des mouvements ou du stock : elle ne peut pas être supprimée, archivez-la.");
        }

        return errors;
    }
}
