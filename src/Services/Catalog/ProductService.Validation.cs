using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services.Catalog
{
    /// <summary>
    /// Validation of product sheets.
    /// </summary>
    public static partial class ProductService
    {
        // ==================== VALIDATION ====================

        /// <summary>
        /// Checks an article sheet. An empty dictionary means the sheet is valid; otherwise
        /// there is one message per field (the first error found for that field). The result
        /// is returned in a fixed display order.
        /// </summary>
        public static async Task<Dictionary<string, string>> ValidateAsync(
            AppDbContext db, ProductInput input, Product? existing,
            ProductLocks? locks = null)
        {
            // Movement locks are loaded when the caller has not supplied them.
            locks ??= existing != null
                ? await GetLocksAsync(db, existing.Id)
                : new ProductLocks();

            // Key = field bound on the View side, one error per field.
            var errors = new Dictionary<string, string>(StringComparer.Ordinal);
            // TryAdd keeps the first message for a field, so check order decides which error shows
            // when several apply to the same field. Later checks on that field are silently
            // dropped.
            void Add(string field, string message) => errors.TryAdd(field, message);
            bool stocked = ProductItemType.IsStocked(input.ItemType);

            // ---- Obligatoires ----
            if (string.IsNullOrWhiteSpace(input.Name))
                Add("Name", "Le nom de l'article est obligatoire.");
            else if (input.Name.Trim().Length > 200)
                Add("Name", "Le nom ne doit pas dépasser 200 caractères.");

            // An unknown type short-circuits the change checks below, so only "Type d'article
            // inconnu" is reported.
            if (!ProductItemType.All.Contains(input.ItemType))
                Add("ItemType", "Type d'article inconnu.");
            else if (existing != null && locks.HasMovements && existing.ItemType != input.ItemType)
                Add("ItemType", "Le type ne peut plus changer : l'article a déjà des mouvements.");
            else if (existing != null && existing.ItemType != input.ItemType)
            {
                // Storage semantics only: a service holds no stock, goods do.
                if (existing.Quantity != 0 || existing.StockDefectueux != 0)
                    Add("ItemType", $"Le type ne peut pas changer tant que l'article a du stock ({Qty.Format(existing.Quantity)}).");
            }

            // The category check turns on this nullable Id, and a missing Id and an unknown Id
            // give the same message.
            int? categoryId = input.CategoryId;
            if (categoryId == null)
                Add("Category", "Choisissez une catégorie.");
            else
            {
                // A read-only lookup; the category is not tracked by the context.
                var category = await db.ProductCategories.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == categoryId.Value);
                // An archived category is rejected only when it differs from the stored one. A new
                // article has no stored category, so any archived choice fails.
                if (category == null)
                    Add("Category", "Choisissez une catégorie.");
                else if (category.IsArchived
                         && categoryId != existing?.CategoryId)
                    // keeping an archived category unchanged on an existing product is allowed
                    Add("Category", $"La catégorie « {category.Name} » est archivée : choisissez-en une autre ou réactivez-la.");
            }

            // A null reference is treated as empty. A new article may be saved without one, but an
            // existing one may not.
            string reference = input.Reference?.Trim() ?? string.Empty;
            if (reference.Length == 0)
            {
                // required for existing products only
                if (existing != null)
                    Add("Reference", "La référence est obligatoire.");
            }
            else if (reference.Length > 50)
                Add("Reference", "La référence ne doit pas dépasser 50 caractères.");
            else
            {
                // The article's own Id is passed, presumably so that its current reference does
                // not count as a duplicate.
                string? owner = await ReferenceOwnerAsync(db, reference, existing?.Id);
                if (owner != null)
                    Add("Reference", $"La référence « {reference} » est déjà celle de l'article « {owner} ».");
            }
            // This check runs even when the reference already failed above; TryAdd then keeps the
            // earlier message. It compares the trimmed input with the stored value using ordinal,
            // case-sensitive comparison.
            if (existing != null && locks.HasMovements && !string.Equals(existing.Reference, reference, StringComparison.Ordinal))
                Add("Reference", "La référence ne change plus après le premier mouvement de l'article.");

            // Ownership is looked up only when the barcode format is valid. A format error and a
            // duplicate are never reported together.
            string? barcodeError = ValidateBarcodeFormat(input.CodeBarre);
            if (barcodeError != null)
                Add("CodeBarre", barcodeError);
            else
            {
                // As with the reference, the current article's Id is passed for the ownership
                // lookup.
                string? owner = await BarcodeOwnerNameAsync(db, input.CodeBarre, existing?.Id);
                if (owner != null)
                    Add("CodeBarre", $"Ce code-barres est déjà utilisé par l'article {owner}.");
            }

            // ---- Valeurs numériques ----
            if (input.Price < 0)
                Add("Price", "Le prix de vente ne peut pas être négatif.");
            else if (input.CanBeSold && input.Price == 0)
                Add("Price", "Le prix de vente est obligatoire pour un article vendable.");

            // Zero is allowed here. It is rejected later only when a new stocked article carries
            // initial stock.
            if (input.PrixAchat < 0)
                Add("PrixAchat", "Le prix d'achat ne peut pas être négatif.");

            // A zero selling price skips the comparison, so any non-negative minimum is accepted
            // when no price is set.
            if (input.PrixVenteMin < 0)
                Add("PrixVenteMin", "Le prix minimum ne peut pas être négatif.");
            else if (input.PrixVenteMin > input.Price && input.Price > 0)
                // strictly positive: a zero selling price means "no sale price set", so there
                // is nothing to undercut.
                Add("PrixVenteMin", $"Le prix minimum ({input.PrixVenteMin:N0}) dépasse le prix de vente TTC ({input.Price:N0}).");

            // Both bounds are inclusive, so 0 % and 100 % are accepted.
            if (input.TauxTva < 0 || input.TauxTva > 100)
                Add("TauxTva", "Le taux de TVA doit être compris entre 0 et 100 %.");

            // All units are loaded once for every lookup below. When the table is empty, the Count
            // > 0 guards let any typed unit name through.
            var allUnits = await db.ProductUnits.AsNoTracking().ToListAsync();
            ProductUnit? baseUnit = CatalogService.ResolveUnit(allUnits, input.UniteMesure);
            ProductUnit? previousBaseUnit = existing == null
                ? null : CatalogService.ResolveUnit(allUnits, existing.UniteMesure);
            // Whether the previous unit of sale allows decimal quantities.
            bool previousUnitDecimal = existing != null && allUnits.Any(u => u.AllowsDecimals
                && string.Equals(u.Name, existing.UniteMesure, StringComparison.OrdinalIgnoreCase));
            // The unit counts as unchanged if the names match ignoring case, or if both names
            // resolve to the same unit Id. A renamed or aliased spelling of the stored unit
            // therefore does not trip the movement lock.
            bool sameUnit = existing != null && (string.Equals(
                        existing.UniteMesure, input.UniteMesure,
                        StringComparison.OrdinalIgnoreCase)
                    || (baseUnit != null && previousBaseUnit != null && baseUnit.Id == previousBaseUnit.Id));

            // Blank or missing names are caught first. Unit existence is checked only for
            // non-blank names.
            if (string.IsNullOrWhiteSpace(input.UniteMesure))
                Add("Unit", "Choisissez l'unité de vente.");
            else if (allUnits.Count > 0 && baseUnit == null)
            {
                // An unknown unit already stored on an article with movements is tolerated.
                if (existing == null || !locks.HasMovements
                    || !string.Equals(existing.UniteMesure, input.UniteMesure, StringComparison.OrdinalIgnoreCase))
                    Add("Unit", $"L'unité « {input.UniteMesure} » n'existe pas : créez-la dans Catalogue > Unités.");
            }
            // Unit of sale locked once movements record quantities in it.
            if (existing != null && locks.HasMovements && !sameUnit)
            {
                // A change from a whole-number unit to a decimal unit is the one allowed change.
                bool widening = !previousUnitDecimal && baseUnit is { AllowsDecimals: true };
                // Moving from a whole-number unit to a decimal unit is accepted even with movements. If the
                // stored name matches no unit, previousUnitDecimal is false and only the new unit
                // is checked.
                if (!widening)
                    Add("Unit", "L'unité de vente ne peut plus changer : l'article a déjà des mouvements (les quantités passées sont exprimées dans cette unité).");
            }

            // Purchase unit: optional, but when chosen it must be a different unit with a
            // whole conversion factor of at least 2.
            if (!string.IsNullOrWhiteSpace(input.UniteAchat))
            {
                // The purchase unit is resolved against the same list as the sale unit. A name
                // pointing to the sale unit under another spelling yields the same key and is
                // rejected.
                var baseAchat = CatalogService.ResolveUnit(allUnits, input.UniteAchat);
                // An unresolved unit falls back to its normalised typed name. The purchase and
                // sale units can then still be compared when the unit table is empty.
                string baseVente = baseUnit?.NameKey ?? ProductCategory.Normalize(input.UniteMesure);
                string baseAchatKey = baseAchat?.NameKey ?? ProductCategory.Normalize(input.UniteAchat);
                if (allUnits.Count > 0 && baseAchat == null)
                    Add("PurchaseUnit", $"L'unité d'achat « {input.UniteAchat} » n'existe pas.");
                else if (baseAchatKey == baseVente)
                    Add("PurchaseUnit", "L'unité d'achat doit être différente de l'unité de vente (sinon, laissez-la vide).");
                else if (input.FacteurConversion < 2m
                         || input.FacteurConversion != decimal.Truncate(input.FacteurConversion)
                         || input.FacteurConversion > 100000m)
                    Add("PurchaseUnit", $"Indiquez combien de « {baseUnit?.Name ?? input.UniteMesure} » contient une unité d'achat : un nombre entier d'au moins 2 (ex. 1 carton = 24 bouteilles).");
            }

            // The sign check comes first, so a negative threshold is reported rather than its
            // decimal depth.
            if (input.StockMinimum < 0)
                Add("StockMinimum", "Le seuil d'alerte ne peut pas être négatif.");

            // Decimal depth follows the unit of sale.
            int decimals = baseUnit is { AllowsDecimals: true }
                ? Math.Clamp(baseUnit.Decimals, 0, 3)
                : 0;
            // This test uses the unit's own decimal depth, before serial tracking forces it to
            // zero below.
            if (decimals > 0 && input.TracksSerialNumbers)
                Add("TracksSerialNumbers", $"Un article suivi par numéros de série se compte à l'unité : choisissez une unité sans décimales (Unité, Pièce…) plutôt que « {input.UniteMesure} ».");

            // Serial-tracked articles are always counted in whole units.
            decimals = input.TracksSerialNumbers ? 0 : decimals;

            // Depth comes from the sale unit, clamped to 0–3. For example, a unit declaring 5
            // decimals allows 3, and a whole-number unit allows 0, so 2.5 is rejected.
            if (Qty.ExceedsDecimals(input.StockMinimum, decimals))
                Add("StockMinimum", Qty.DecimalsError("le seuil d'alerte", input.UniteMesure, decimals));

            // A negative initial stock with too many decimals is reported as a decimals error,
            // because this check runs before the sign check and TryAdd keeps the first message.
            if (Qty.ExceedsDecimals(input.InitialStock, decimals))
                Add("InitialStock", Qty.DecimalsError("le stock initial", input.UniteMesure, decimals));

            // Every variant is checked against the article's depth, whether new or existing, and
            // one message covers them all.
            if (input.HasVariants && input.Variants.Any(v => Qty.ExceedsDecimals(v.InitialStock, decimals)))
                Add("Variants", Qty.DecimalsError("le stock des variantes", input.UniteMesure, decimals));

            // ---- Suivi ----
            if (input.TracksSerialNumbers && !stocked)
                Add("TracksSerialNumbers", "Seul un article stocké peut être suivi par numéros de série.");
            else if (existing != null && locks.HasMovements && existing.TracksSerialNumbers != input.TracksSerialNumbers)
                Add("TracksSerialNumbers", "Le suivi par numéros de série ne peut plus changer : l'article a déjà des mouvements.");

            // If both tracking modes are requested, only the exclusivity message is shown, since
            // it comes first in the chain.
            if (input.TracksLots && input.TracksSerialNumbers)
                // Exclusive modes: a serial identifies each unit, a lot groups units sharing a date.
                Add("TracksLots", "Un article est suivi par lots OU par numéros de série, jamais les deux : les numéros de série identifient chaque unité, les lots regroupent des unités de même date de péremption.");
            else if (input.TracksLots && !stocked)
                Add("TracksLots", "Seul un article stocké peut être suivi par lots.");
            else if (existing != null && locks.HasMovements && existing.TracksLots && !input.TracksLots)
                // Untracking would orphan the lot ledger and every stock already received in lots.
                Add("TracksLots", "Le suivi par lots ne peut plus être désactivé : l'article a déjà des mouvements.");
            else if (existing != null && !existing.TracksLots && input.TracksLots
                     && existing.Quantity > 0)
                // Existing stock must be split into lots before the mode can be activated.
                if (input.OpeningLots == null || input.OpeningLots.Count == 0)
                    Add("TracksLots", $"L'article a déjà {Qty.Format(existing.Quantity, existing.UniteMesure)} en stock : répartissez ce stock en lots (numéro et date de péremption) pour activer le suivi.");
            // A null ExpiryAlertDays matches neither pattern and passes. The bounds 0 and 3650 are
            // inclusive. The message goes under "TracksLots", so it is dropped if a lot-tracking
            // error was already recorded.
            if (input.ExpiryAlertDays is < 0 or > 3650)
                Add("TracksLots", "L'alerte avant péremption se compte en jours (0 à 3650).");

            // A new lot-tracked product born with initial stock must be received into a lot.
            if (input.TracksLots && stocked && input.InitialStock > 0 && existing == null
                && string.IsNullOrWhiteSpace(input.InitialLot?.Numero))
                Add("InitialStock", "Article suivi par lots : indiquez le numéro de lot et la date de péremption du stock initial (ou « date inconnue »).");
            // A named lot must carry a date or "date inconnue".
            else if (input.TracksLots && stocked
                     && input.InitialLot is { DateExpiration: null, DateUnknown: false }
                     && !string.IsNullOrWhiteSpace(input.InitialLot.Numero))
                Add("InitialStock", "Indiquez la date de péremption du lot du stock initial, ou cochez « date inconnue ».");

            // New variants with initial stock need a lot as well.
            if (input.TracksLots && input.HasVariants
                && input.Variants.Any(v => v.Id == null && v.InitialStock > 0)
                && string.IsNullOrWhiteSpace(input.InitialLot?.Numero))
                Add("Variants", "Article suivi par lots : indiquez le numéro de lot et la date de péremption du stock initial des variantes.");

            // With variants, any non-zero article-level stock is refused, including a negative
            // value, because variants hold the quantities.
            if (input.HasVariants && input.InitialStock != 0)
                // the article-level initial stock does not apply once variants own their quantities
                Add("InitialStock", "Pour un article à variantes, le stock initial se saisit variante par variante.");
            else if (input.InitialStock < 0)
                Add("InitialStock", "Le stock initial ne peut pas être négatif.");
            else if (input.InitialStock > 0)
            {
                // An existing article never takes an initial stock. Quantity changes go through
                // stock movements instead.
                if (existing != null)
                    Add("InitialStock", "Le stock d'un article existant se modifie par une entrée de stock, un inventaire ou un ajustement.");
                else if (!stocked)
                    Add("InitialStock", "Un service ou un article non stocké n'a pas de stock.");
                else if (input.TracksSerialNumbers)
                    // Serial numbers are captured on the stock-in screen only.
                    Add("InitialStock", "Pour un article suivi par numéros de série, le stock s'ajoute par une entrée de stock (avec les numéros).");
                else if (input.PrixAchat <= 0)
                    Add("PrixAchat", "Le prix d'achat est obligatoire pour valoriser le stock initial.");
            }

            // ---- Variants ----
            foreach (var (field, message) in await ValidateAsync(input, existing, locks, db))
                Add(field, message);

            // Build in a fixed display order, not in check order.
            string[] order = { "Name", "ItemType", "Category", "Reference", "CodeBarre", "PrixAchat",
                "Price", "TauxTva", "Unit", "PurchaseUnit", "PrixVenteMin", "StockMinimum", "InitialStock",
                "TracksSerialNumbers", "Variants" };
            // Keys missing from the order array get index -1 and sort before "Name". This includes
            // "TracksLots" and any field returned by ValidateVariantsAsync other than "Variants".
            // OrderBy is stable, so such keys keep their check order among themselves.
            return errors.OrderBy(e => Array.IndexOf(order, e.Key))
                         .ToDictionary(e => e.Key, e => e.Value);
        }
    }
}
