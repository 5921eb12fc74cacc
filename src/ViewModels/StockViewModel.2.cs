using System;
using System.Buffers.Text;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Enums;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using CommunityToolkit.Mvvm.Messaging;
using Mon_Gestionnaire_Pro_Avalonia.Messages;
using Mon_Gestionnaire_Pro.Common.Exceptions;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class StockViewModel : ViewModelBase
    {
        [ObservableProperty] private decimal _totalProductsInStock;
        [ObservableProperty] private string  _formattedStockValue = "0";
        [ObservableProperty] private int     _alertProductsCount;
        [ObservableProperty] private int     _expiringLotsCount;
        [ObservableProperty] private int     _activeCategoriesCount;

        [ObservableProperty] private string _searchQuery = string.Empty;
        [ObservableProperty] private ObservableCollection<string> _categories = new();
        [ObservableProperty] private string _selectedCategory = "Toutes les catégories";

        [ObservableProperty] private ObservableCollection<string> _suppliers = new();
        [ObservableProperty] private string _selectedSupplier = "Tous les fournisseurs";

        [ObservableProperty] private bool _isAdvancedFiltersVisible;
        [ObservableProperty] private ObservableCollection<string> _statusOptions =
            new() { "Toutes", "En stock", "Rupture", "Sous seuil critique" };
        /// <summary>
        /// Changing the tab index also raises change notifications for the four tab flags that
        /// depend on it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProductsTab))]
        [NotifyPropertyChangedFor(nameof(IsMovementsTab))]
        [NotifyPropertyChangedFor(nameof(IsInventoriesTab))]
        [NotifyPropertyChangedFor(nameof(IsExpiriesTab))]
        private int    _selectedTabIndex;
        [ObservableProperty] private string _filterStatut   = "Toutes";
        [ObservableProperty] private int?   _filterMinStock;
        [ObservableProperty] private int?   _filterMaxStock;
        [ObservableProperty] private decimal? _filterMinPrice;
        [ObservableProperty] private decimal? _filterMaxPrice;

        [ObservableProperty] private string _sortColumn    = "Name";
        [ObservableProperty] private bool   _sortDescending;

        /// <summary>
        /// Pages are numbered from 1.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _pageSize    = 50;
        [ObservableProperty] private int _totalFilteredCount;
        [ObservableProperty] private int _totalPages = 1;

        [RelayCommand]
        private async Task EditProduct(ProductStockItemViewModel item)
        {
            // Called from a row, the item comes as the parameter; called from a toolbar, it is
            // null and the selected row is used. With neither, nothing happens.
            if (item == null)
                item = SelectedItem;
            if (item == null)
                return;
            if (ShowEditProductDialogAsync != null)
            {
                // The screen is reloaded only when the dialog reports a change, which avoids a
                // full reload after a cancel.
                if (await ShowEditProductDialogAsync(item.Product))
                {
                    await ReloadAllAsync();
                    RequestReloadAction?.Invoke();
                }
            }
        }

        [RelayCommand]
        private async Task OpenSerialNumbers(ProductStockItemViewModel item)
        {
            if (item == null)
                item = SelectedItem;
            if (item == null)
                return;
            // Without a dialog callback the command does nothing, not even a reload.
            if (ShowSerialNumbersDialogAsync != null)
            {
                // Serial numbers may change inside the dialog with no result reported, so the
                // screen is always reloaded afterwards.
                await ShowSerialNumbersDialogAsync(item.Product);
                await ReloadAllAsync();
                RequestReloadAction?.Invoke();
            }
        }
        [ObservableProperty] private string _displayRangeText = string.Empty;
        [ObservableProperty] private ObservableCollection<PageNumberItem> _pageItems = new();
        [ObservableProperty] private bool _canGoPrevious;
        [ObservableProperty] private bool _canGoNext;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isEmptyCatalog;
        [RelayCommand]
        private async Task DeleteProduct(ProductStockItemViewModel item)
        {
            if (item == null)
                item = SelectedItem;
            if (item == null)
                return;
            // When no confirmation callback is set, deletion goes ahead without asking; only an
            // explicit "no" cancels it.
            if (ConfirmAsync != null && !await ConfirmAsync($"Êtes-vous sûr de vouloir supprimer définitivement le produit « {item.Name} » ({item.Reference}) ?"))
            {
                return;
            }
            // Every failure below, including the rights check, ends as a message to the user and
            // is never rethrown, so the command itself does not fault.
            try
            {
                // Rights are checked here, before a context is opened, so an unauthorised user
                // never reaches the database; a missing session counts as unauthorised.
                User currentUser = CurrentSession.CurrentUser;
                if (currentUser == null || !ProductService.CanEdit(currentUser))
                {
                    throw new UnauthorizedAccessException("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
                }
                using AppDbContext db = new AppDbContext();
                await ProductService.DeleteAsync(db, currentUser, item.Id);
                // The screen is reloaded before the success message is shown, so the list already
                // lacks the product when the user reads it.
                await ReloadAllAsync();
                RequestReloadAction?.Invoke();
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Le produit « " + item.Name + " » a été supprimé.");
                }
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null)
                {
                    string message;
                    // Messages from these two exception types are shown as they are; any other
                    // error gets a generic prefix.
                    if (ex is InvalidOperationException || ex is UnauthorizedAccessException)
                    {
                        message = ex.Message;
                    }
                    else
                    {
                        message = "Impossible de supprimer ce produit : " + ex.Message;
                    }
                    await ShowMessageAsync(message);
                }
            }
        }

        [RelayCommand]
        private async Task ExportPdf()
        {
            if (ExportStockPdfAsync != null)
            {
                await ExportStockPdfAsync();
            }
        }
        public async Task ReloadAllAsync()
        {
            // Filter options load first and the paged data after the KPIs and the right panel; the
            // steps run one after another, never in parallel.
            await LoadFilterOptionsAsync();
            await LoadSummaryKpisAsync();
            await LoadRightPanelDataAsync();
            await LoadPagedDataAsync();
            await LoadCurrentTabAsync();
        }
    }
}
