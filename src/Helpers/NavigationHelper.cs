using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Helpers
{
    /// <summary>
    /// Ouvre, dans la fenêtre principale, la page de la barre latérale qui correspond au modèle
    /// de vue demandé (avec l'onglet ou le filtre voulu), par les mêmes raccourcis que le
    /// tableau de bord.
    /// </summary>
    public static class NavigationHelper
    {
        public static void NavigateTo(object viewModel)
        {
            var main = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow?.DataContext as MainViewModel
                ?? throw new InvalidOperationException("La fenêtre principale n'est pas ouverte.");

            (int Index, string? Filter) page = viewModel.GetType().Name switch
            {
                "SalesViewModel" => (1, null),
                "StockViewModel" => (0, null),
                "PurchasesViewModel" => (4, null),
                "ExpiriesViewModel" => (0, "Péremptions"),
                "InventoryViewModel" => (0, "Inventaires"),
                "ExpensesPageViewModel" => (4, "Dépenses"),
                "OmbreReglementsViewModel" => (5, "Avec solde dû"),
                var name => throw new InvalidOperationException($"Aucune page pour {name}."),
            };
            main.Dashboard.NavigateToNavIndexAction?.Invoke(page.Index, page.Filter!);
        }
    }
}
