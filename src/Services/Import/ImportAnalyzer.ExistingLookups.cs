/*
 * Builds in-memory lookup tables from the database for import analysis. One maps each existing
 * serial number to its id, product, status and unit cost, and the other maps each normalized unit
 * name to its number of quantity decimals. Both read untracked projections, so nothing loaded here
 * is saved back by the context.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static partial class ImportAnalyzer
{
    /// <summary>Numéros de série en base, indexés par le numéro exact — projection légère en lecture seule.</summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, SerialInfo>>
        LoadExistingSerialsAsync(AppDbContext db, System.Threading.CancellationToken ct)
    {
        // Keys ignore case, so "ab12" and "AB12" share one entry.
        var map = new System.Collections.Generic.Dictionary<string, SerialInfo>(System.StringComparer.OrdinalIgnoreCase);
        var list = await db.SerialNumbers.AsNoTracking()
            .Select(s => new { s.Id, s.ProductId, s.Numero, s.Statut, s.CoutUnitaireHT })
            .ToListAsync(ct);
        // Numbers are trimmed before keying, and TryAdd keeps the first row for a key: duplicates
        // after trimming or case folding keep whichever row the query returned first.
        foreach (var s in list) map.TryAdd(s.Numero.Trim(), new SerialInfo(s.Id, s.ProductId, s.Statut, s.CoutUnitaireHT));
        return map;
    }

    /// <summary>Unités de mesure connues (normalisées), chacune avec ses décimales par défaut.</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, int>>
        LoadExistingUnitsAsync(AppDbContext db, System.Threading.CancellationToken ct)
    {
        var map = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        var units = await db.ProductUnits.AsNoTracking()
            .Select(u => new { u.Name, u.AllowsDecimals, u.Decimals })
            .ToListAsync(ct);
        // The predefined units are used only when the table has no rows at all; once any unit
        // exists, only stored units count.
        if (units.Count == 0)
        {
            foreach (var (Name, Dec) in ProductUnit.Predefined)
            {
                var n = ProductCategory.Normalize(Name);
                if (!map.ContainsKey(n)) map.Add(n, Dec);
            }
        }
        foreach (var u in units)
        {
            var n = ProductCategory.Normalize(u.Name);
            // Decimals are kept between 0 and 3 only for units that allow them, so 5 becomes 3, -1
            // becomes 0, and a unit without decimals gives 0 whatever it stores; the first unit to
            // produce a normalized name wins.
            if (!map.ContainsKey(n)) map.Add(n, u.AllowsDecimals ? System.Math.Clamp(u.Decimals, 0, 3) : 0);
        }
        return map;
    }
}
