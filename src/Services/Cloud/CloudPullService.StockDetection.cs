/*
 * Works out which stock-adjusted products were covered by the batches named in the last stock push
 * id. It also reports whether every batch of the installation's pending push was named. It
 * rebuilds batch membership from the current product table, so the product ordering and batch size
 * must match the ones used to split the push into batches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

// Déclaration partielle : seule la détection des ajustements de stock vit ici,
// le reste du service de téléchargement reste dans CloudPullService.
public static partial class CloudPullService
{
    private static async Task<(HashSet<int> ProductIds, bool Exact)> DetectPendingBatchProductIdsAsync(string lastStockPushId, AppDbContext db, CancellationToken ct)
    {
        var installation = CloudInstallation.Current;
        var result = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(installation.PendingStockPushId)
            || string.IsNullOrWhiteSpace(lastStockPushId))
            return (result, false);

        // The id has the form "pushId|batch,batch"; splitting at the first '|' keeps the whole
        // batch list in parts[1], and an id without '|' gives one part and returns empty.
        var parts = lastStockPushId.Split('|', 2);
        if (!string.Equals(parts[0], installation.PendingStockPushId, StringComparison.Ordinal)
            || parts.Length < 2)
            return (result, false);

        // Entries that are not numbers become -1 and are dropped, so "0,x,2" requests batches 0
        // and 2.
        var requestedBatches = parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(b => int.TryParse(b, out var value) ? value : -1)
            .Where(value => value >= 0)
            .ToHashSet();
        var products = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.CloudStockPending, p.HasVariants, p.CloudStockBase })
            .ToListAsync(ct);
        var adjusted = products
            .Where(p => p.CloudStockPending != 0m
                && !p.HasVariants
                && p.CloudStockBase != null)
            .OrderBy(p => p.Id)
            .Select(p => p.Id)
            .ToList();
        // A product's batch is its position divided by BatchSize; with a BatchSize of 50, position
        // 120 falls in batch 2.
        for (var i = 0; i < adjusted.Count; i++)
            if (requestedBatches.Contains(i / BatchSize))
                result.Add(adjusted[i]);
        // A batch count of 0 is treated as 1; with a count of 3 and requested batches {0,2}, exact
        // is false.
        var exact = Enumerable.Range(0, Math.Max(1, installation.PendingStockBatchCount))
            .All(requestedBatches.Contains);
        return (result, exact);
    }
}
