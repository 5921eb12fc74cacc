/*
 * Two handlers for the supplier-return window. One rebuilds the reception choices and line costs
 * when the supplier changes; the other loads a picked product and sets up its variant and source
 * choices. OnSupplierChangedAsync fills CmbReception, updates costs on plain lines in _lines, then
 * resets the selection, redraws the lines and calls OnSourceChangedAsync. SelectProductAsync
 * re-reads the product, fills CmbVariant and CmbSource, and swaps the search list for the
 * selection panel. Each handler opens its own AppDbContext and logs any failure; only
 * SelectProductAsync also shows it to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierReturnWindow : Window
{
    private async Task OnSupplierChangedAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // The null-Id entry means no reception and is always first, so index 0 stays valid
            // even when no supplier is selected.
            var options = new List<FilterOption> { new() { Id = null, Label = "— Aucune —" } };
            if (SelectedSupplierId is int supplierId)
            {
                // Only receptions tied to a purchase order of this supplier are listed, newest
                // first, capped at 60.
                var receptions = await db.PurchaseReceptions.AsNoTracking()
                    .Where(r => r.PurchaseOrder != null && r.PurchaseOrder.SupplierId == supplierId)
                    .OrderByDescending(r => r.DateReception)
                    .Select(r => new
                    {
                        r.Id,
                        r.DateReception,
                        r.NumeroFactureFournisseur,
                        Commande = r.PurchaseOrder!.Numero
                    })
                    .Take(60)
                    .ToListAsync();
                // The label is the order number, " du " and the formatted date, with " — " and the
                // invoice number appended only when that number is not blank.
                options.AddRange(receptions.Select(r => new FilterOption
                {
                    Id = r.Id,
                    Label = $"{r.Commande} du {AppConfig.FormatDate(r.DateReception)}" +
                            (string.IsNullOrWhiteSpace(r.NumeroFactureFournisseur) ? string.Empty : $" — {r.NumeroFactureFournisseur}")
                }));

                // Lines with serial numbers or a variant keep their current cost; only plain lines
                // get a new estimate.
                foreach (var line in _lines.Where(l => !l.HasSerials && l.Variant == null))
                {
                    var cost = line;
                    cost.UnitCost = await SupplierReturnService.GetEstimatedUnitCostAsync(db, line.Product, supplierId);
                    // A line is flagged as estimated whenever the returned cost equals the
                    // product's PrixAchat.
                    cost.IsEstimated = cost.UnitCost == line.Product.PrixAchat;
                }
            }

            CmbReception.ItemsSource = options;
            // Resetting to "Aucune" comes before RefreshLines and OnSourceChangedAsync, so both
            // see no reception selected.
            CmbReception.SelectedIndex = 0;
            RefreshLines();
            await OnSourceChangedAsync();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierReturnWindow.OnSupplierChangedAsync");
        }
    }

    private async Task SelectProductAsync(Product product, string? preferredSource = null)
    {
        HideError();
        try
        {
            await using var db = new AppDbContext();
            // If the product is no longer found in the database, the passed instance is used as
            // is.
            _selectedProduct = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == product.Id) ?? product;
            // For serial-tracked products, the defective count is the number of serials with
            // status "Défectueux"; otherwise it is StockDefectueux.
            decimal defective = _selectedProduct.TracksSerialNumbers
                ? await db.SerialNumbers.CountAsync(s => s.ProductId == _selectedProduct.Id && s.Statut == "Défectueux")
                : _selectedProduct.StockDefectueux;
            TxtSelectedProduct.Text = $"{_selectedProduct.Name} ({_selectedProduct.Reference})";

            // A default variant with an empty label is left out, so a product whose only variant
            // is that one shows no variant panel.
            _variants = _selectedProduct.HasVariants
                ? await db.ProductVariants.AsNoTracking()
                    .Where(v => v.ProductId == _selectedProduct.Id && !(v.IsDefault && v.Libelle == ""))
                    .OrderBy(v => v.SortOrder).ThenBy(v => v.Id)
                    .ToListAsync()
                : [];
            PnlVariant.IsVisible = _variants.Count > 0;
            CmbVariant.ItemsSource = _variants.Select(v =>
                $"{v.Libelle} — {Common.Qty.Format(v.Quantity)} en stock, {Common.Qty.Format(v.StockDefectueux)} défectueuse(s)").ToList();

            var sources = new List<FilterOption>
            {
                new()
                {
                    // Id 0 means return from normal stock; Id 1 means from defective stock.
                    Id = 0,
                    Label = $"En stock ({Common.Qty.Format(_selectedProduct.Quantity)} disponible(s))"
                },
                new() { Id = 1, Label = $"Défectueux ({defective} disponible(s))" }
            };
            CmbSource.ItemsSource = sources;
            // && binds tighter than ||. For example, with no preference, 2 defective and 0 in
            // stock, index 1 is chosen; any preference other than "Defectueux" gives index 0.
            CmbSource.SelectedItem = sources[preferredSource == "Defectueux" || preferredSource == null && defective > 0 && _selectedProduct.Quantity == 0 ? 1 : 0];
            BrdSelection.IsVisible = true;
            LstProducts.IsVisible = false;
            TxtSearch.Text = string.Empty;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierReturnWindow.SelectProductAsync");
            ShowError(ex.Message);
        }
    }
}
