/*
 * Folds each non-variant product's pending cloud stock change into its stored base using bulk
 * update statements rather than tracked entities, then stamps the installation's last sync time in
 * ISO 8601 round-trip form. IngestCertainsAsync works from the in-memory list of sent products
 * inside one transaction, while IngestNoteCertainsAsync rereads every product and also resets
 * pending to zero.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudPullService
{
    public static async Task IngestCertainsAsync(Func<Mon_Gestionnaire_Pro.Data.AppDbContext> dbFactory,
        CancellationToken ct, List<Product> sent)
    {
        await using var db = dbFactory();
        // If an update throws or is cancelled before the commit, disposing the transaction rolls
        // back every base written so far.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        foreach (var p in sent)
        {
            if (p.HasVariants) continue;
            if (p.CloudStockBase is not decimal baseValue) // pas encore de base : seed = stock envoyé
            {
                decimal sentQty = p.Quantity;
                // The null condition keeps this seed from overwriting a base that another writer
                // set after the list was loaded.
                await db.Products.Where(x => x.Id == p.Id && x.CloudStockBase == null)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CloudStockBase, _ => sentQty), ct);
                continue;
            }
            if (p.CloudStockPending == 0) continue;
            // For example, base 10 and pending 3 give a new base of 13, but pending itself is left
            // unchanged here.
            decimal newBase = baseValue + p.CloudStockPending;
            await db.Products.Where(x => x.Id == p.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.CloudStockBase, _ => newBase), ct);
        }
        await tx.CommitAsync(ct);
        CloudInstallation.Update(x => x.LastCertainsSyncUtc = System.DateTime.UtcNow.ToString("O"));
    }

    public static async Task IngestNoteCertainsAsync(Func<Mon_Gestionnaire_Pro.Data.AppDbContext> dbFactory,
        CancellationToken ct = default)
    {
        await using var db = dbFactory();
        // Only the four needed columns are read, without tracking, since the updates below go
        // straight to the database.
        var prods = await db.Products.AsNoTracking()
            .Select(p => new { p.Id, p.CloudStockPending, p.CloudStockBase, p.HasVariants })
            .ToListAsync(ct);
        foreach (var p in prods.Where(p => !p.HasVariants))
        {
            if (p.CloudStockBase is not decimal newBase) continue;
            // For example, base 10 and pending -2 become base 8 and pending 0.
            decimal eff = newBase + p.CloudStockPending; // valeur effective AVANT absorption = stock attendu
            await db.Products.Where(x => x.Id == p.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.CloudStockBase, _ => eff).SetProperty(x => x.CloudStockPending, _ => 0m), ct);
        }
        CloudInstallation.Update(x => x.LastCertainsSyncUtc = System.DateTime.UtcNow.ToString("O"));
    }
}
