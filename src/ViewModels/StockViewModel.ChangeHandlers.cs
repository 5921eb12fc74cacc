/*
 * Handles property changes on the stock view model. Search, category, supplier, status, stock and
 * price filter changes restart the listing through RefreshFromFirstPage, and a tab change reloads
 * through LoadCurrentTabAsync. Select-all state moves both ways between the header checkbox and
 * the items on the current page.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Linq.Expressions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Data;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Views;
using Mon_Gestionnaire_Pro.Common;


namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class StockViewModel : ViewModelBase
{

    partial void OnSearchQueryChanged(string value) => RefreshFromFirstPage();

    partial void OnSelectedCategoryChanged(string value) => RefreshFromFirstPage();

    partial void OnSelectedSupplierChanged(string value) => RefreshFromFirstPage();

    /// <summary>
    /// LoadCurrentTabAsync is not awaited, so this handler returns before loading finishes.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        LoadCurrentTabAsync();
    }

    partial void OnFilterStatutChanged(string value) => RefreshFromFirstPage();

    partial void OnFilterMinStockChanged(int? value) => RefreshFromFirstPage();

    partial void OnFilterMaxStockChanged(int? value) => RefreshFromFirstPage();

    partial void OnFilterMinPriceChanged(decimal? value) => RefreshFromFirstPage();

    partial void OnFilterMaxPriceChanged(decimal? value) => RefreshFromFirstPage();

    partial void OnIsSelectAllChanged(bool value)
    {
        // While the flag is set, a change to IsSelectAll leaves item selections untouched, so an
        // internal recalculation of the header does not overwrite them.
        if (_isUpdatingSelectAllInternally) return;
        // Only items in PagedItems change; items on other pages keep their selection.
        foreach (var item in PagedItems)
            item.IsSelected = value;
    }

    /// <summary>
    /// Each item's selection change recomputes the header checkbox through UpdateSelectAllState.
    /// </summary>
    private void OnItemSelectionChanged(ProductStockItemViewModel item)
    {
        UpdateSelectAllState();
    }
}
