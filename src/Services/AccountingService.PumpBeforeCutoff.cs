/*
 * Finds the average unit cost (PUMP) in effect at a cutoff date for one product, and optionally
 * one variant. It first trusts the PumpApres stored on the latest movement at or before the
 * cutoff; otherwise it rebuilds the value backward from the current PUMP. The returned flag is
 * true only when the value was rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class AccountingService
{
    /// <summary>
    /// PUMP effectif à la date de coupure : base de reconstitution de
    /// l'évolution du PUMP produit par produit.
    /// </summary>
    private static async Task<(decimal pump, bool derived)> PumpBeforeCutoffAsync(
        AppDbContext db, int productId, int? variantId, DateTime cutoff, decimal currentPump, List<ClosingMovement> later)
    {
        // Loads at most the 50 newest movements up to the cutoff, newest first, without tracking.
        var all = await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId
                        && (variantId == null || m.VariantId == variantId)
                        && m.DateMouvement <= cutoff)
            .OrderByDescending(m => m.DateMouvement).ThenByDescending(m => m.Id)
            .Take(50)
            .Select(m => new ClosingMovement(m.Id, m.ProductId, m.VariantId, m.DateMouvement, m.Variation,
                m.StockApres, m.PrixAchatUnitaire, m.PumpApres, m.MotifCode))
            .ToListAsync();
        var ordered = all.OrderByDescending(m => m.Date).ThenByDescending(m => m.Id).ToList();
        var newest = ordered.FirstOrDefault();
        // A stored positive PumpApres on the newest movement wins outright.
        if (newest != null && newest.PumpApres > 0m) return (newest.PumpApres, false);

        // PumpApres non renseigné : reconstituer à rebours depuis le PUMP courant en annulant
        // chaque mouvement ultérieur qui changeait le PUMP.
        var changing = later.Where(ChangesAverageCost).ToList();
        // With no cost-changing later movements to undo, the current PUMP already holds at the
        // cutoff.
        if (changing.Count == 0) return (currentPump, false);
        var pump = currentPump;
        // Walks the list from its end to its start, undoing one movement per step.
        for (int i = changing.Count - 1; i >= 0; i--)
        {
            var m = changing[i];
            // StockApres minus Variation is the stock held just before this movement.
            var stockAfter = m.StockApres - m.Variation;
            // A zero or negative prior stock would make the division meaningless, so fall back to
            // the newest positive purchase price, or else the current PUMP.
            if (stockAfter <= 0)
                return (ordered.FirstOrDefault(x => x.PrixAchatUnitaire > 0)?.PrixAchatUnitaire ?? currentPump, true);
            // Example: StockApres 10, Variation 4, price 12, pump 9 gives (90 - 48) / 6 = 7.
            pump = (m.StockApres * pump - m.Variation * m.PrixAchatUnitaire) / stockAfter;
        }
        // Rounded to two decimals, midpoint away from zero, and never below zero.
        return (Math.Max(0m, Math.Round(pump, 2, MidpointRounding.AwayFromZero)), true);
    }
}
