/*
 * Reads product lots for screens: stock rows, alert totals and the movement history of one lot
 * number. GetStockLotsAsync builds variant-aware rows with a status from LotService, and
 * GetAlertsAsync reuses those rows and groups them by status text. TraceAsync turns a lot number
 * into its key, finds every lot sharing that key, then flattens their movement allocations, with
 * movement, user, sale and customer, into dated rows. Every query is a no-tracking read, and
 * nothing is saved.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>Lectures des lots pour les écrans (stock, alertes, traçabilité).</summary>
public static class LotQueryService
{
    /// <summary>Lignes de stock : un lot est "en stock" s'il a une quantité positive
    /// (ou toujours si includeEmpty).</summary>
    public static async Task<List<LotStockRow>> GetStockLotsAsync(
        AppDbContext db, DateTime today, bool includeEmpty = false)
    {
        // The quantity filter runs in the database; with includeEmpty true, lots at zero or below
        // are also loaded.
        var lots = await db.ProductLots.AsNoTracking()
            .Include(l => l.Product)
            .Include(l => l.Variant)
            .Where(l => includeEmpty || l.Quantity > 0)
            .ToListAsync();

        // Lots without a loaded product are dropped in memory, which is why p can be dereferenced
        // below.
        return lots
            .Where(l => l.Product is not null)
            .Select(l =>
            {
                var p = l.Product!;
                var v = l.Variant;
                // Variant name, reference and purchase price are used only when the product has
                // variants and the variant has a non-empty Libelle; otherwise product values
                // apply.
                bool showVariant = p.HasVariants && v is not null
                                   && !string.IsNullOrEmpty(v.Libelle);
                return new LotStockRow
                {
                    LotId = l.Id, ProductId = l.ProductId, VariantId = l.VariantId,
                    Article = showVariant ? v!.FullName(p) : p.Name,
                    Reference = showVariant ? v!.Reference : p.Reference,
                    Categorie = p.Categorie,
                    Numero = l.Numero,
                    DateExpiration = l.DateExpiration,
                    IsDateUnknown = l.IsDateUnknown,
                    DaysLeft = l.DaysLeft(today),
                    Quantity = l.Quantity,
                    UnitCost = showVariant ? v!.PrixAchat : p.PrixAchat,
                    Status = l.Status(today, LotService.AlertDays(p))
                };
            })
            .OrderBy(r => r.DaysLeft ?? int.MaxValue)
            .ThenBy(r => r.Article)
            .ToList();
    }

    /// <summary>Compte et valeur des lots alertes (en stock uniquement).
    /// Retourne (nbBientotExpires, valoBientotExpires, nbExpires, valoExpires).</summary>
    public static async Task<(int ExpiringCount, decimal ExpiringValue, int ExpiredCount, decimal ExpiredValue)>
        GetAlertsAsync(AppDbContext db, DateTime today)
    {
        // This cheap existence check skips loading and mapping every lot when nothing is in stock.
        if (!await db.ProductLots.AnyAsync(l => l.Quantity > 0)) return (0, 0, 0, 0);
        var rows = await GetStockLotsAsync(db, today);
        // Buckets rely on exact status strings, so a change in the text Status returns would
        // silently zero these totals.
        var soon = rows.Where(r => r.Status == "Bientôt périmé").ToList();
        var dead = rows.Where(r => r.Status == "Périmé").ToList();
        return (soon.Count, soon.Sum(r => r.Value), dead.Count, dead.Sum(r => r.Value));
    }

    /// <summary>Historique des mouvements de stock d'un lot (par numéro normalisé).</summary>
    public static async Task<List<LotTraceRow>> TraceAsync(AppDbContext db, string numero)
    {
        var key = LotService.Key(numero);
        // An empty normalized key returns no rows without querying.
        if (key.Length == 0) return new List<LotTraceRow>();

        var lots = await db.ProductLots.AsNoTracking()
            .Include(l => l.Product)
            .Include(l => l.Variant)
            .Where(l => l.NumeroKey == key)
            .ToListAsync();
        if (lots.Count == 0) return new List<LotTraceRow>();

        var lotIds = lots.Select(l => l.Id).ToList();

        var movements = await db.StockMovementLots.AsNoTracking()
            .Include(a => a.StockMovement).ThenInclude(m => m!.User)
            .Include(a => a.SaleLine).ThenInclude(l => l!.Sale).ThenInclude(s => s!.Customer)
            .Where(a => lotIds.Contains(a.LotId))
            .ToListAsync();

        var rows = new List<LotTraceRow>();
        foreach (var a in movements)
        {
            // First cannot fail here, because movements were filtered to the ids of these same
            // lots.
            var lot = lots.First(l => l.Id == a.LotId);
            var product = lot.Product!;
            string article = product.HasVariants && lot.Variant is not null
                             && !string.IsNullOrEmpty(lot.Variant.Libelle)
                ? lot.Variant.FullName(product) : product.Name;
            var sale = a.SaleLine?.Sale;
            var mv = a.StockMovement;
            rows.Add(new LotTraceRow
            {
                Date = mv?.DateMouvement ?? lot.DateReception,
                Article = article,
                Lot = lot.Numero,
                Motif = mv is null ? "—" : $"{mv.MotifLabel} — {mv.MotifDisplay}",
                Piece = sale?.NumeroDisplay ?? mv?.SourceNumero ?? string.Empty,
                Client = sale?.ClientAffiche ?? string.Empty,
                ClientPhone = sale?.Customer?.Telephone ?? string.Empty,
                Quantity = a.Quantity,
                User = mv?.UserName ?? "—"
            });
        }
        // Rows from all lots sharing the number are merged into one chronological history.
        return rows.OrderBy(r => r.Date).ToList();
    }
}
