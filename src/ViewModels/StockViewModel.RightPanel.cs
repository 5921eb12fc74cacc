/*
 * Builds the stock page's right-hand panel from the database: a donut of purchase value (quantity
 * × purchase price) per category of stocked items, its legend and central total quantity, the
 * three lowest-stock alerts, and the three latest incoming movements. The queries run in sequence
 * on one short-lived context without change tracking, and each result replaces its bound
 * collection wholesale rather than editing it in place.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class StockViewModel : ViewModelBase
{
    private async Task LoadRightPanelDataAsync()
    {
        try
        {
            using var db = new AppDbContext();

            // ── Donut : valeur d'achat réelle (Prix d'Achat × Quantité) ─────────
            var categoryAgg = await db.Products.AsNoTracking()
                .Where(p => p.ItemType == "Stocke")
                .GroupBy(p => p.Categorie)
                .Select(g => new { Categorie = g.Key, TotalValeur = g.Sum(p => p.Quantity * p.PrixAchat), TotalQuantite = g.Sum(p => p.Quantity) })
                .ToListAsync();

            // Sorting by value sets both slice order and the index passed to GetCategoryColor, so
            // the largest category gets index 0.
            var categorized = categoryAgg.OrderByDescending(x => x.TotalValeur).ToList();
            var categoryTotal = categorized.Sum(x => x.TotalValeur);

            var totalQty = categorized.Sum(x => x.TotalQuantite);
            // The total counts quantities from every category, including those later skipped from
            // the donut.
            ChartCenterQuantityText = Qty.Format(Math.Round(totalQty));

            var slices = new List<DonutSlice>();
            var legends = new List<CategoryLegendItem>();
            var idx = 0;
            foreach (var item in categorized)
            {
                // Zero or negative categories are dropped only when some value exists; if all are
                // zero (total 0), every category is kept at 0% with a placeholder Value of 1,
                // giving equal slices.
                if (item.TotalValeur <= 0 && categoryTotal > 0)
                    continue;

                var categoryName = string.IsNullOrWhiteSpace(item.Categorie) ? "Autres" : item.Categorie;
                // Example: 300 out of 1200 gives 25, shown as "25%"; 12.345 would show as "12.3%".
                var pct = categoryTotal > 0 ? (double)(item.TotalValeur / categoryTotal * 100m) : 0d;

                // The index advances only for kept categories, so skipped ones leave no gap in
                // colour assignment.
                var (colorHex, brush) = GetCategoryColor(categoryName, idx++);

                slices.Add(new DonutSlice
                {
                    Label = categoryName,
                    Value = item.TotalValeur > 0 ? item.TotalValeur : 1m,
                    Brush = brush,
                    ColorHex = colorHex,
                    Percentage = pct
                });

                legends.Add(new CategoryLegendItem
                {
                    Name = categoryName,
                    FormattedPercentage = $"{pct:0.#}%",
                    Brush = brush
                });
            }

            ChartSlices = new ObservableCollection<DonutSlice>(slices);
            CategoryLegends = new ObservableCollection<CategoryLegendItem>(legends);

            // ── Top 3 Alertes : produits stockés dont la quantité est ≤ stock minimum ──
            var lowStock = await db.Products.AsNoTracking()
                .Where(p => p.ItemType == "Stocke" && p.Quantity <= p.StockMinimum)
                .OrderBy(p => p.Quantity)
                .ThenBy(p => p.Name)
                .Take(3)
                .ToListAsync();

            TopAlertProducts = new ObservableCollection<AlertProductItem>(
                lowStock.Select(p => new AlertProductItem { Product = p }));

            // ── 3 Dernières entrées / arrivages de stock (variation positive) ─────
            var recent = await db.StockMovements.AsNoTracking()
                .Include(m => m.Product)
                .Where(m => m.Variation > 0)
                .OrderByDescending(m => m.DateMouvement)
                .Take(3)
                .ToListAsync();

            RecentEntries = new ObservableCollection<RecentStockEntryItem>(
                recent.Select(m => new RecentStockEntryItem { Movement = m }));
            // Drives the empty-state display when no positive movement exists.
            HasRecentEntries = RecentEntries.Count > 0;
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed; properties assigned before the failure keep their
            // new values, later ones keep their old ones.
            LoggerService.LogException(ex, "StockViewModel.LoadRightPanelDataAsync");
        }
    }
}
