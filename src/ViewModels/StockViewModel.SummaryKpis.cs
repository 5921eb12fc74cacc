/*
 * Fills the Articles page KPI properties with server-side Count and Sum queries on one database
 * context. An empty catalog sets the card values to zero and returns early. Otherwise it totals
 * stocked quantity and purchase value, counts low-stock items, adds lot alerts and counts distinct
 * categories.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class StockViewModel : ViewModelBase
    {
        /// <summary>
        /// Charge les cartes KPI de la page Articles depuis la base.
        /// Chaque valeur vient d'une requete Count/Sum cote SQL : pas de chargement
        /// de toute la table en memoire.
        /// </summary>
        private async Task LoadSummaryKpisAsync()
        {
            // A failing query is logged and swallowed, so cards set before it keep their new
            // values.
            try
            {
                using var db = new AppDbContext();
                // This only builds the query; each Sum or Count below runs it separately.
                var allStockedProducts = db.Products
                    .Where(p => p.ItemType == "Stocke");

                IsEmptyCatalog = await db.Products.CountAsync() == 0;

                if (IsEmptyCatalog)
                {
                    TotalProductsInStock = 0m;
                    FormattedStockValue = "0 FCFA";
                    AlertProductsCount = 0;
                    ActiveCategoriesCount = 0;
                    return;
                }

                TotalProductsInStock = await allStockedProducts.SumAsync(p => p.Quantity);
                // Each row adds quantity times purchase price: 10 at 500 plus 3 at 1200 gives
                // 8600, shown without decimals.
                var stockValue = await allStockedProducts.SumAsync(p => p.Quantity * p.PrixAchat);
                FormattedStockValue = $"{stockValue:N0} FCFA";
                // The comparison includes equality, so quantity 5 with minimum 5 is an alert.
                AlertProductsCount = await allStockedProducts.CountAsync(p => p.Quantity <= p.StockMinimum);

                // Only the first and third tuple values are used, and they are added together.
                var (lotsAlertes, _, lotsAlertesTransit, _) = await Services.Catalog.LotQueryService
                    .GetAlertsAsync(db, DateTime.Today);
                ExpiringLotsCount = lotsAlertes + lotsAlertesTransit;

                // This runs on every product, not only stocked ones, and skips null or empty
                // categories.
                ActiveCategoriesCount = await db.Products
                    .Where(p => !string.IsNullOrEmpty(p.Categorie))
                    .Select(p => p.Categorie)
                    .Distinct()
                    .CountAsync();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "StockViewModel.LoadSummaryKpisAsync");
            }
        }
    }
}
