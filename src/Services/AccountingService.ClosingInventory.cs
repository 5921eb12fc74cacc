using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        // ── Inventaire de clôture (valorisation au PUMP à une date) ────────────

        /// <summary>
        /// Valorise le stock à la date <paramref name="asOf"/> au coût moyen pondéré,
        /// produit par produit : stock reconstitué depuis les mouvements, PUMP issu de
        /// l'entretien courant (ou reconstitué à la date de clôture), et ventilation par
        /// variante quand l'article en a.
        ///
        /// <paramref name="asOf"/> est une date à la journée (sens comptable : stock tel
        /// qu'observé en fin de journée). Quand il est fourni, tout mouvement après la fin
        /// de cette journée est annulé (méthode des extournes) pour que les ventes faites
        /// depuis ne contaminent pas les quantités ni le PUMP. Quand il est Null (clôture
        /// fiscale ordinaire), le comportement est strictement inchangé (dernière
        /// valorisation courante).
        ///
        /// L'extourne n'est pas une écriture physique : la DB est ouverte en lecture seule
        /// (AsNoTracking) — le stock réel n'est pas modifié.
        /// </summary>
        public static async Task<ClosingInventoryResult> CalculateClosingInventoryAsync(DateTime? asOf, AppDbContext? existingDb = null)
        {
            // A context passed in by the caller stays the caller's to dispose. Only one created
            // here is disposed in the finally block.
            AppDbContext? db = existingDb;
            bool disposeDb = false;

            if (db == null)
            {
                db = new AppDbContext();
                disposeDb = true;
            }

            try
            {
                // The cutoff is the last tick of the asOf day, so movements stamped any time that
                // day still count as before the close. For example, 31/12 00:00 gives 31/12
                // 23:59:59.9999999.
                DateTime? cutoff = asOf?.Date.AddDays(1).AddTicks(-1);
                var result = new ClosingInventoryResult { ValeurAu = asOf?.Date };

                // Read without tracking: the reversals only adjust values in memory, and nothing
                // is written back.
                var products = await db!.Products.AsNoTracking()
                    .Include(p => p.Variants)
                    .OrderBy(p => p.Name).ToListAsync();

                var stockedProducts = products.Where(p => p.IsStocked).ToList();

                // Tous les mouvements postérieurs à la date de clôture, mis en extourne.
                // Récupérés en une fois pour éviter N requêtes.
                List<ClosingMovement> movementsAfter;
                if (cutoff.HasValue)
                {
                    movementsAfter = (await db!.StockMovements.AsNoTracking()
                        .Where(m => m.DateMouvement > cutoff.Value)
                        .Select(m => new ClosingMovement(m.Id, m.ProductId, m.VariantId, m.DateMouvement,
                                                         m.Variation, m.StockApres, m.PrixAchatUnitaire, m.PumpApres,
                                                         m.MotifCode))
                        .ToListAsync())
                        .OrderBy(m => m.Date).ThenBy(m => m.Id)
                        .ToList();

                    // Un état au 31/12 est édité le 1er janvier : une reconstitution sans
                    // extourne mélangerait les ventes post-clôture à un inventaire figé au
                    // 31/12 — les figés antérieurs seraient ignorés au profit d'un chiffre
                    // fabriqué. On le signale.
                    int nbPost = movementsAfter.Count(m => m.MotifCode != StockMovementMotif.Ajustement);
                    if (nbPost > 0)
                        result.Warnings.Add($"date de clôture {asOf:dd/MM/yyyy} antérieure : {nbPost} mouvement(s) "
                            + $"postérieur(s) annulé(s) pour reconstituer le stock à cette date, et inventaires figés antérieurs ignorés.");
                }
                else
                {
                    movementsAfter = new List<ClosingMovement>();
                }

                foreach (var product in stockedProducts)
                {
                    // (variante, quantité, PUMP issu de l'entretien, archivé ?)
                    List<(ProductVariant? Variant, decimal Stock, decimal Pump, bool Archived)> units;
                    if (product.HasVariants)
                    {
                        units = product.Variants.OrderBy(v => v.SortOrder)
                            .Select(v => (Variant: (ProductVariant?)v, v.Quantity, v.PrixAchat, product.IsArchived))
                            .ToList();
                    }
                    else
                    {
                        units = new() { (null, product.Quantity, product.PrixAchat, product.IsArchived) };
                    }

                    foreach (var unit in units)
                    {
                        // Without variants, only movements with no VariantId belong to the product
                        // line. Otherwise they are matched on the variant id.
                        var closed = movementsAfter
                            .Where(m => m.ProductId == product.Id
                                        && (unit.Variant == null ? m.VariantId == null : m.VariantId == unit.Variant!.Id))
                            .ToList();

                        // Reversal: the current stock minus every later variation gives the
                        // quantity at the cutoff. For example, a current stock of 4 with later
                        // movements of -10 and +3 gives 4 - (-7) = 11.
                        decimal stock = unit.Stock - closed.Sum(m => m.Variation);
                        decimal pump = unit.Pump;

                        string name = unit.Variant == null ? product.Name : VariantService.LineName(product, unit.Variant);
                        if (stock < 0)
                        {
                            result.Warnings.Add($"« {name} » : stock négatif ({Qty.Format(stock)}) "
                                + $"{(asOf.HasValue ? $"reconstitué au {asOf.Value:dd/MM/yyyy}" : "actuel")}"
                                + ", compté pour 0. Vérifiez ses mouvements.");
                            // Negative stock is valued at 0 rather than subtracted from the total.
                            // The warning above keeps the original figure so it can be
                            // investigated.
                            stock = 0m;
                        }
                        // Archived lines are listed only while they still hold stock at the date.
                        // The check runs after negative stock is clamped, so an archived line that
                        // is negative is dropped as well, after its warning.
                        if (unit.Archived && stock == 0m) continue;

                        bool pumpEstime = false;
                        // The maintained PUMP already reflects later entries, so it is rebuilt
                        // only when there are later movements and some stock to value. With zero
                        // stock the cost has no effect on the value.
                        if (cutoff.HasValue && closed.Count > 0 && stock > 0)
                        {
                            (pump, pumpEstime) = await PumpAtAsync(db!, product.Id, unit.Variant?.Id, cutoff.Value, unit.Pump, closed);
                        }

                        result.Products.Add(new ClosingInventoryProductItem
                        {
                            ProductId = product.Id,
                            VariantId = unit.Variant?.Id,
                            Reference = unit.Variant != null && !string.IsNullOrWhiteSpace(unit.Variant.Reference)
                                ? unit.Variant.Reference : product.Reference,
                            Name = unit.Archived ? $"{name} (archivé)" : name,
                            Unite = product.UniteMesure,
                            Quantity = stock,
                            PrixAchatPUMP = pump,
                            Archive = unit.Archived,
                            PumpEstime = pumpEstime
                        });
                    }
                }

                // Summed after the loop, so one warning covers every line whose cost was
                // estimated.
                if (result.NbPumpEstimes > 0)
                    result.Warnings.Add($"{result.NbPumpEstimes} article(s) : coût moyen au {asOf:dd/MM/yyyy} reconstitué "
                        + $"à partir des entrées postérieures (mouvements enregistrés avant la mise à jour). Contrôlez leur valeur.");

                return result;
            }
            finally
            {
                if (disposeDb) await db!.DisposeAsync();
            }
        }
    }
}
