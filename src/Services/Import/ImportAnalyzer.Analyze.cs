using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Analyseur de l'import des numéros de série. N'ÉCRIT RIEN.
/// Un numéro de série est unique dans toute la base.
/// </summary>
public static partial class ImportAnalyzer
{
    /// <summary>
    /// Builds a preview and a plan for each row of a serial-number import without writing anything.
    /// It loads products, existing serials and the products that have stock movements once, up
    /// front. Each row is then checked against these lookups and against the other numbers in the
    /// file, and ends as an ignored example, Create, Update, Unchanged or Error.
    /// </summary>
    private static async Task Analyze(
        ImportAnalysis a, AppDbContext db, ImportRowReader r, CancellationToken ct)
    {
        a.PreviewHeaders = ImportApply.SerialPreviewHeaders;

        // Once go-live is validated, the whole file is refused before any row is read, so a.Rows
        // stays empty.
        if (await GoLiveService.IsValidatedAsync(db))
        {
            a.FileError(
                "La mise en service est validée : les numéros de série en stock ne s'importent plus. "
                + "Ils entrent désormais par une réception ou un ajustement de stock.");
            return;
        }

        var table = a.Table;
        var productsByRef = await LoadProductsAsync(db, ct);
        var existingSerials = await LoadSerialsAsync(db, ct);
        // These are products with any movement other than StockInitial. ToHashSet makes the check
        // on each row a constant-time Contains.
        var productsWithMovements = (await db.StockMovements.AsNoTracking()
                .Where(m => m.MotifCode != "StockInitial").Select(m => m.ProductId).Distinct()
                .ToListAsync(ct)).ToHashSet();
        // The numbers are collected before the loop, so each row is compared with every number in
        // the file, including those on later lines.
        var fileSerials = CollectSerials(table, r);
        // This holds the product ids already warned about, so the stock-movement warning appears
        // once per product and not on each of its rows.
        var pumpAutoWarnedProducts = new HashSet<int>();

        for (var i = 0; i < table.Rows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            r.Begin(i);
            var row = new ImportRow { Index = i, Line = table.Lines[i] };
            a.Rows.Add(row);

            var numero = r.Name("numero");
            // A row whose number or reference is an example value is skipped before any check, so
            // it never produces an error.
            if (ImportAnalyzer.IsExample(numero) || ImportAnalyzer.IsExample(r.Name("reference")))
            { ImportAnalyzer.IgnoreExample(row, r, "numero"); continue; }
            // The product is resolved before the number checks because update mode compares the
            // existing serial's product id with this one.
            var product = ImportAnalyzer.ResolveSerialProduct(r, productsByRef);
            SerialInfo? existing = null;

            if (numero == null) r.Error("numero", "Le numéro de série est obligatoire.");
            else
            {
                if (fileSerials.Duplicates(numero.ToUpperInvariant()) is { } dup)
                    r.Error("numero", $"Numéro de série « {numero} » en double dans le fichier (lignes {DuplicateTracker.Lines(table, dup)}).");

                // Outside update mode any match is an error. In update mode a match is accepted
                // only if it is still "En stock" and does not belong to a different resolved
                // product.
                if (existingSerials.TryGetValue(numero, out existing))
                {
                    if (!a.Options.IsUpdateMode)
                        r.Error("numero", $"Le numéro de série « {numero} » existe déjà dans la base (statut « {existing.Statut} »). Un numéro de série est unique dans toute la base.");
                    else if (product != null && existing.ProductId != product.Id)
                        r.Error("numero", $"Le numéro de série « {numero} » existe déjà pour un autre produit. Un numéro de série est unique dans toute la base.");
                    else if (existing.Statut != "En stock")
                        r.Error("numero", $"Le numéro de série « {numero} » existe déjà au statut « {existing.Statut} » : il ne peut pas être modifié par un import.");
                }
            }

            var cout = r.Amount("cout");

            // A plan is built only when this row has no recorded error and both the product and
            // the number are known; otherwise the row is marked Error.
            if (!r.HasError && product != null && numero != null)
            {
                // Example: three new serials for product 5, which has movements. The first Add
                // returns true and warns; the next two return false and stay silent.
                if (existing == null && productsWithMovements.Contains(product.Id) &&
                    pumpAutoWarnedProducts.Add(product.Id))
                    r.Warn("reference", $"Le produit « {product.Name} » a déjà des mouvements de stock : les numéros sont ajoutés à son stock, son coût moyen (PUMP) n'est pas modifié.");
                row.Plan = new SerialPlan
                {
                    ExistingId = existing?.Id, ProductId = product.Id, VariantId = product.VariantId,
                    Numero = numero, Cout = cout
                };
                // Example: an existing serial costing 10 becomes Update for a row cost of 12, and
                // Unchanged for a cost of 10 or no cost. A number not in the base becomes Create.
                row.Action = existing == null ? ImportRowAction.Create
                    : cout != null && cout != existing.Cout ? ImportRowAction.Update
                    : ImportRowAction.Unchanged;
                // The displayed cost falls back from the row's amount to the stored serial cost,
                // then to the product's purchase price labelled as PUMP. It shows "Non renseigné"
                // when that price is zero or less.
                var coutAffiche = cout != null ? AppConfig.FormatAmount((decimal)cout)
                    : existing?.Cout != null ? AppConfig.FormatAmount((decimal)existing.Cout)
                    : product.PrixAchat > 0 ? AppConfig.FormatAmount(product.PrixAchat) + " (PUMP du produit)"
                    : "Non renseigné";
                row.Preview = new[] { row.ActionLabel, product.Reference, product.Name, numero, coutAffiche, "En stock" };
            }
            else row.Action = ImportRowAction.Error;
        }
    }

    /// <summary>
    /// Products and variants are keyed by trimmed reference, ignoring case. TryAdd keeps the first
    /// entry, so products win over variants, and a later entry with a reference already seen cannot
    /// be reached.
    /// </summary>
    private static async Task<Dictionary<string, ProductInfo>> LoadProductsAsync(AppDbContext db, CancellationToken ct)
    {
        var byRef = new Dictionary<string, ProductInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in await db.Products.AsNoTracking().Select(p => new
                 { p.Id, p.Reference, p.Name, p.TracksSerialNumbers, p.PrixAchat, p.DureeGarantieMois, p.HasVariants })
                     .ToListAsync(ct))
            byRef.TryAdd(p.Reference.Trim(), new ProductInfo(p.Id, p.Reference, p.Name, p.TracksSerialNumbers,
                p.PrixAchat, p.DureeGarantieMois, p.HasVariants));
        // Variantes, accessibles par leur propre référence.
        foreach (var v in await db.ProductVariants.AsNoTracking().Where(v => v.Product.HasVariants && v.Libelle != "")
                     .Select(v => new { v.Id, v.Reference, v.Libelle, v.PrixAchat, v.ProductId,
                         v.Product.Name, v.Product.TracksSerialNumbers, v.Product.DureeGarantieMois })
                     .ToListAsync(ct))
            byRef.TryAdd(v.Reference.Trim(), new ProductInfo(v.ProductId, v.Reference,
                ProductVariant.DisplayName(v.Name, v.Libelle), v.TracksSerialNumbers, v.PrixAchat,
                v.DureeGarantieMois, true, v.Id));
        return byRef;
    }

    private static async Task<Dictionary<string, SerialInfo>> LoadSerialsAsync(AppDbContext db, CancellationToken ct)
    {
        // The indexer overwrites entries, so two stored numbers equal after trimming and ignoring
        // case do not throw; the last one loaded wins.
        var map = new Dictionary<string, SerialInfo>(StringComparer.OrdinalIgnoreCase);
        // Numéro de série unique dans toute la base : la collision est détectée produit ou non.
        foreach (var s in await db.SerialNumbers.AsNoTracking()
                     .Select(s => new { s.Id, s.ProductId, s.Numero, s.Statut, s.CoutUnitaireHT }).ToListAsync(ct))
            map[s.Numero.Trim()] = new SerialInfo(s.Id, s.ProductId, s.Statut, s.CoutUnitaireHT);
        return map;
    }
}
