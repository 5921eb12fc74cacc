using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudPullService
{

    /// <summary>
    /// Recalcule CloudStockPending des produits : Quantity - CloudStockBase pour les produits
    /// sans variantes ayant une base cloud, sinon 0. Retourne le nombre de produits dont
    /// l'écart en attente est non nul.
    /// </summary>
    public static async Task<int> RecomputeCloudPendingAsync(
        AppDbContext db, CancellationToken ct = default)
    {
        var rows = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.Quantity, p.CloudStockBase, p.CloudStockPending, p.HasVariants })
            .ToListAsync(ct);

        int n = 0;
        foreach (var p in rows)
        {
            // Only products without variants that have a cloud base get a pending gap; e.g.
            // Quantity 12, base 10 gives 2. Variant products or a null base reset to 0.
            decimal newPending = (!p.HasVariants && p.CloudStockBase is { } b)
                ? p.Quantity - b
                : 0m;
            // Writing only changed values keeps untouched rows out of the database; each update
            // runs directly, outside the change tracker, so no SaveChanges is needed.
            if (newPending != p.CloudStockPending)
            {
                await db.Products
                    .Where(x => x.Id == p.Id)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CloudStockPending, newPending), ct);
            }
            // Counts every non-zero gap, whether or not it was rewritten.
            if (newPending != 0m) n++;
        }
        return n;
    }
}
