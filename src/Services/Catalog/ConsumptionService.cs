using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// One raw ingredient to draw per unit of a sale line; Source is "Composition" or "Option", and
/// VariantId null lets VariantService.ResolveAsync pick the variant.
/// </summary>
public sealed record ConsumptionNeed(int ProductId, int? VariantId, string Source, string Label, decimal QuantityPerUnit);

public static class ConsumptionService
{
    // La « sévérité » du déduit-ingrédient se calcule au moment de la vente. Composition et
    // options figées : on lit les besoins UNE fois pour toute la transaction (la vente ou l'avoir) et on les
    // garde, plutôt que de les refetcher par ligne.

    /// <summary>Besoins en produits bruts d'un article et des options choisies, recettes résolues à cet instant.</summary>
    public static async Task<List<ConsumptionNeed>> NeedsAsync(AppDbContext db, Product product, IEnumerable<int> choiceIds)
    {
        var needs = new List<ConsumptionNeed>();

        var components = await db.ProductComponents.AsNoTracking().Include(c => c.ComponentProduct)
            .Where(c => c.ProductId == product.Id).OrderBy(c => c.SortOrder).ToListAsync();
        // Components with zero or negative quantity are dropped, so they never produce a need or a
        // consumption record.
        needs.AddRange(components.Where(c => c.Quantity > 0)
            .Select(c => new ConsumptionNeed(c.ComponentProductId, c.ComponentVariantId, "Composition", $"Composition de « {product.Name} »", c.Quantity)));

        // Duplicate choice ids are collapsed, so an option picked twice on a line counts its
        // ingredient once.
        var ids = choiceIds.Distinct().ToList();
        if (ids.Count > 0)
        {
            var choices = await db.OptionChoices.AsNoTracking()
                .Where(c => ids.Contains(c.Id) && c.LinkedProductId != null && c.LinkedQuantity > 0).ToListAsync();
            needs.AddRange(choices.Select(c =>
                new ConsumptionNeed(c.LinkedProductId!.Value, c.LinkedVariantId, "Option", $"Option « {c.Name} »", c.LinkedQuantity)));
        }
        return needs;
    }

    /// <summary>
    /// Unités du stock gérable à consommer pour « remainder + exact », arrondies À L'INFÉRIEUR au pas (1 en
    /// standard, 0,01 en décimal) : on ne consomme jamais partiellement une unité. Le surplus non déduit
    /// reste dans le reliquat pour les consommations suivantes.
    /// </summary>
    public static decimal UnitsFor(decimal remainder, decimal exact, int decimals = 0)
    {
        var step = Qty.Step(decimals);
        // Example with decimals 0: remainder 0.4 plus exact 1.3 gives floor(1.7) = 1 unit, and 0.7
        // stays in the remainder; with step 0.01, 0.357 gives 0.35.
        return Qty.Normalize(Math.Floor((remainder + (exact)) / step) * step);
    }

    /// <summary>
    /// Vérifie qu'il reste de quoi servir de la regénération : totalise les ingrédients de toutes les lignes par
    /// stock puis compare ce à quoi le reliquat (et le stock libre) ne saurait suffire. Le message nomme la ligne
    /// servie qui demande cet ingrédient.
    /// </summary>
    public static async Task CheckAvailabilityAsync(AppDbContext db, IEnumerable<(string LineName, List<ConsumptionNeed> Needs, decimal Quantity)> lines)
    {
        // Keyed by stock (product, variant); the line name kept is the last line that needed that
        // stock, and it is the one named in the error.
        var totals = new Dictionary<(int ProductId, int? VariantId), (decimal Exact, string LineName)>();
        foreach (var (lineName, needs, quantity) in lines)
            foreach (var n in needs)
            {
                var key = (n.ProductId, n.VariantId);
                // Needs are summed across all lines before checking, so two lines that each fit
                // alone can still fail together.
                totals[key] = ((totals.TryGetValue(key, out var t) ? t.Exact : 0m) + n.QuantityPerUnit * quantity, lineName);
            }

        foreach (var ((productId, variantId), (exact, lineName)) in totals)
        {
            var product = await db.Products.FindAsync(productId)
                ?? throw new InvalidOperationException($"Un ingrédient de « {lineName} » n'existe plus.");
            if (!product.IsStocked) continue;   // service : rien à gérer, le manque ne s'affiche pas
            var v = await VariantService.ResolveAsync(db, product, variantId);
            // The shortage check uses the same floor rounding as ConsumeAsync, so the check
            // matches the deduction actually made.
            var units = UnitsFor(v.ConsumptionRemainder, exact, product.QuantityDecimals);
            var available = VariantService.Available(product, v);
            if (units > available)
                throw new InvalidOperationException(
                    $"Stock insuffisant pour l'ingrédient « {VariantService.LineName(product, product.HasVariants ? v : null)} » " +
                    $"consommé par « {lineName} » : {Qty.Format(available)} disponible(s), {Qty.Format(units)} nécessaire(s).");
        }
    }

    /// <summary>
    /// Consomme des besoins pour une quantité de la ligne. Reliquat et stock lus en direct ; le stock est
    /// déduit en UNITÉS ENTIÈRES du stock gérable (paramétrable en décimal par ingrédient) via un
    /// mouvement tracé ("Consommation"), le reliquat est mis à jour ; une consommation est enregistrée pour
    /// pouvoir être restaurée. Retourne le coût des ingrédients PAR UNITÉ DE LA LIGNE (figé sur la ligne).
    ///
    /// Ordre strict des entiers et du mouvement : calculer les unités, vérifier le stock, mettre à jour le
    /// reliquat, puis décrémenter le stock via UN mouvement. Un seul par opération d'ingrédient : lorsque le
    /// reliquat absorbe seul le besoin, les entiers à déduire sont nuls et aucun mouvement n'est enregistré.
    /// </summary>
    public static async Task<decimal> ConsumeAsync(AppDbContext db, Sale sale, SaleLine line, IReadOnlyList<ConsumptionNeed> needs,
        decimal quantity, int? userId)
    {
        decimal costPerUnit = 0;
        foreach (var need in needs)
        {
            var product = await db.Products.FindAsync(need.ProductId)
                ?? throw new InvalidOperationException($"Un ingrédient de « {line.ProductName} » n'existe plus.");
            if (!product.IsStocked) continue;   // service : rien à gérer
            var v = await VariantService.ResolveAsync(db, product, need.VariantId);

            var exact = need.QuantityPerUnit * quantity;                                  // besoin exact (entier ou 2 décimales)
            var units = UnitsFor(v.ConsumptionRemainder, exact, product.QuantityDecimals); // unités du stock gérable à déduire
            var available = VariantService.Available(product, v);
            var name = VariantService.LineName(product, product.HasVariants ? v : null);
            if (units > available)
                throw new InvalidOperationException(
                    $"Stock insuffisant pour l'ingrédient « {name} » consommé par « {line.ProductName} » : " +
                    $"{Qty.Format(available)} disponible(s), {Qty.Format(units)} nécessaire(s).");

            // coût du stock gérable, figé au moment de la consommation (coût moyen courant)
            var unitCost = VariantService.Cost(product, v);

            // The remainder keeps the part not deducted, always in [0, step) when it started
            // there; e.g. 0.4 + 1.3 − 1 = 0.7.
            v.ConsumptionRemainder = v.ConsumptionRemainder + exact - units;   // mis à jour AVANT le mouvement

            if (units > 0)   // reliquat seul : rien à déduire, donc aucun mouvement
            {
                // Stock is only ever lowered in whole steps here; the fraction waits in the
                // remainder until it reaches a step.
                VariantService.AddQuantity(product, v, -units);
                StockMovementService.Record(db, product, -units, "Consommation", $"Consommation — vente n°{sale.Numero} ({line.ProductName}, {need.Label})",
                    "Sale", sale.Id, sale.Numero, userId,
                    unitCost: unitCost, date: sale.DateVente, variant: v, saleLine: line);
            }

            // Recorded even when no units move, because RestoreAsync works from QuantityExact and
            // needs the record to give back the fraction.
            db.StockConsumptions.Add(new StockConsumption
            {
                SaleId = sale.Id, SaleLine = line, ProductId = product.Id, VariantId = v.Id,
                Source = need.Source, Label = need.Label,
                QuantityExact = exact, UnitsMoved = units,   // unités du stock gérable : entier ou 2 décimales selon le produit
                UnitCost = unitCost, Date = sale.DateVente,
            });   // pour la consommation suivante et pour restaurer l'avoir

            // Uses the per-unit need, not the units moved, so the line cost reflects the exact
            // recipe rather than the rounding.
            costPerUnit += need.QuantityPerUnit * unitCost;   // ce que CET ingrédient coûte à UNE unité de la ligne (brute)
        }
        // Rounded to 4 decimals, the precision stored on the line.
        return Math.Round(costPerUnit, 4);
    }

    /// <summary>
    /// Rétablit les consommations d'une ligne pour les produits retournés par un avoir. Proportionnel :
    /// le besoin exact restaurable tient dans le reliquat puis dans les unités entières nécessaires
    /// (arrondi supérieur de la quantité de produit), et une unité entière du stock est restituée via un
    /// mouvement "Consommation" tracé. Le suivi est borné à ce qui a été consommé.
    /// </summary>
    public static async Task RestoreAsync(AppDbContext db, SaleLine line, decimal quantityReturned, CreditNote creditNote, int? userId)
    {
        // A zero quantity on the line would divide by zero below, so it returns early along with
        // empty returns.
        if (quantityReturned <= 0 || line.Quantite <= 0) return;
        var consumptions = await db.StockConsumptions.Where(c => c.SaleLineId == line.Id).ToListAsync();
        foreach (var consumption in consumptions)
        {
            // Proportional share of the exact need; e.g. 3 consumed for a line of 4 with 2
            // returned gives 1.5.
            var restore = Math.Round(consumption.QuantityExact * quantityReturned / line.Quantite, 6);
            // Capped by what is not yet returned, so repeated credit notes never give back more
            // than was consumed.
            restore = Math.Min(restore, consumption.QuantityExact - consumption.QuantityReturned);
            if (restore <= 0) continue;

            // A product deleted since the sale is skipped, but QuantityReturned is not advanced
            // for it.
            var product = await db.Products.FindAsync(consumption.ProductId);
            if (product is not null)
            {
                var v = await VariantService.ResolveAsync(db, product, consumption.VariantId);
                var remainder = v.ConsumptionRemainder - restore;
                var step = Qty.Step(product.QuantityDecimals);
                // Example with decimals 0: remainder 0.7 minus 1.5 is −0.8, so 1 unit comes back
                // and the remainder becomes 0.2.
                var units = remainder < 0
                    ? Qty.Normalize(Math.Ceiling(-remainder / step) * step)   // reliquat négatif : restitue les unités entières nécessaires
                    : 0m;

                v.ConsumptionRemainder = remainder + units;
                consumption.QuantityReturned += restore;
                if (units > 0)   // sinon le reliquat couvre la restauration : pas d'entier à rendre, donc pas de mouvement
                {
                    VariantService.AddQuantity(product, v, units);
                    StockMovementService.Record(db, product, units, "Consommation", $"Consommation rétablie — avoir {creditNote.Numero} ({line.ProductName}, {consumption.Label})",
                        "CreditNote", creditNote.Id, creditNote.Numero, userId,
                        unitCost: consumption.UnitCost, date: creditNote.Date, variant: v, saleLine: line,
                        lots: product.TracksLots ? await LotService.ReturnPicksAsync(db, line.Id, v.Id, units) ?? LotService.RegularizationPick(units, creditNote.Date) : null);
                }
            }
        }
    }
}
