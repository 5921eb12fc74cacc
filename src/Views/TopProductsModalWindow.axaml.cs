/*
 * Shows a list of product rows in a grid with a one-line summary of count, total quantity and
 * total revenue; SetData fills both, and the close button closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;
using System.Collections.Generic;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class TopProductsModalWindow : Window
    {
        public TopProductsModalWindow()
        {
            InitializeComponent();
        }

        public void SetData(IReadOnlyList<TopProductItem> items, bool showMargins = true)
        {
            ArticlesDataGrid.ItemsSource = items;
            
            if (!showMargins)
            {
                // Columns are hidden by position (sixth and seventh), so reordering the grid's
                // columns changes which ones disappear; the count check avoids an out-of-range
                // index.
                if (ArticlesDataGrid.Columns.Count >= 7)
                {
                    ArticlesDataGrid.Columns[5].IsVisible = false;
                    ArticlesDataGrid.Columns[6].IsVisible = false;
                }
            }
            
            // An empty list sums to zero, giving "0 article(s)" with zero totals.
            decimal totalCA = items.Sum(x => x.TotalRevenue);
            decimal totalQty = items.Sum(x => x.QuantitySold);
            
            TotalSummaryText.Text = $"{items.Count} article(s) • Qté totale : {Mon_Gestionnaire_Pro.Common.Qty.Format(totalQty)} • CA total : {Mon_Gestionnaire_Pro.Common.AppConfig.FormatAmount(totalCA)} HT";
        }

        private void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
