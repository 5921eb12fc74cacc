using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Gestionnaire de pagination/chargement réutilisable :
/// fournit IsLoading, IsEmpty, pagination et commandes Refresh/Next/Prev.
/// Les VMs dérivés implémentent LoadAsync() qui renseigne Items via SetPaging.
/// </summary>
public abstract partial class PagedListViewModel : ViewModelBase
{
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private string _pageInfo = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEmpty = true;

    /// <summary>Implémenté par les VMs dérivés : charge la page courante dans Items.</summary>
    public abstract Task LoadAsync();

    /// <summary>Taille de page (surchargeable).</summary>
    protected virtual int PageSize => 10;

    /// <summary>Affichage d'un message utilisateur injecté par la vue.</summary>
    public Func<string, Task>? ShowMessageAsync { get; set; }

    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext => CurrentPage < TotalPages;

    /// <summary>Met à jour les méta-infos de pagination à partir d'un total.</summary>
    protected void SetPaging(int total)
    {
        TotalCount = total;
        // At least one page, even when empty: 25 items at 10 per page gives 3 pages, 0 items gives
        // 1.
        TotalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
        // Clamps when a reload shrinks the total below the current page, so a stale page number
        // never runs past the end.
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;

        // Example: page 3 of 25 items shows "21–25 sur 25"; the upper value is capped at the
        // total.
        var from = total > 0 ? (CurrentPage - 1) * PageSize + 1 : 0;
        var to = Math.Min(CurrentPage * PageSize, total);
        PageInfo = total > 0 ? $"{from}–{to} sur {total}" : "Aucun élément";
        IsEmpty = total == 0;
        // These are computed properties, so their change must be raised by hand for the page
        // buttons to refresh.
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
    }

    private bool _suppressReload;
    private bool _reloadRequested;

    /// <summary>Page 1 + rechargement (pour filtres, recherches…). Pas de boucle si non liée au paging.</summary>
    protected void Reload()
    {
        // Set while SetWithoutReload runs, so filters assigned during page setup do not each start
        // a load.
        if (_suppressReload) return;
        CurrentPage = 1;
        // Fire-and-forget: SafeLoadAsync catches and logs its own errors.
        _ = SafeLoadAsync();
    }

    /// <summary>Modifie une propriété de filtre sans déclencher de rechargement (init de page).</summary>
    protected void SetWithoutReload(Action set)
    {
        _suppressReload = true;
        try { set(); }
        finally { _suppressReload = false; }
    }

    /// <summary>Charge avec gestion d'erreur (les demandes pendant un chargement sont mémorisées).</summary>
    public async Task SafeLoadAsync()
    {
        if (IsLoading)
        {
            // Requests during a load are merged into one extra pass rather than run concurrently.
            _reloadRequested = true; // la demande en cours sera relancée à la fin
            return;
        }
        IsLoading = true;
        try
        {
            do
            {
                // Cleared before each pass so only requests arriving during this load cause
                // another loop.
                _reloadRequested = false;
                await LoadAsync();
            } while (_reloadRequested);
        }
        catch (Exception ex)
        {
            // Errors never propagate, since Reload discards the task; they are logged and shown if
            // a message handler is set.
            LoggerService.LogException(ex, GetType().Name + ".LoadAsync");
            if (ShowMessageAsync is not null)
                await ShowMessageAsync("Chargement impossible : " + ex.Message);
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private Task RefreshAsync() => SafeLoadAsync();

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (!CanGoNext) return;
        CurrentPage++;
        await SafeLoadAsync();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (!CanGoPrevious) return;
        CurrentPage--;
        await SafeLoadAsync();
    }

    /// <summary>Charge la liste des fournisseurs pour les filtres (libellé « tous » en tête).</summary>
    protected static async Task<System.Collections.Generic.List<FilterOption>> LoadSupplierOptionsAsync(AppDbContext db, string allLabel = "Tous les fournisseurs")
    {
        // The null Id entry comes first and means no supplier filter.
        var options = new System.Collections.Generic.List<FilterOption> { new() { Id = null, Label = allLabel } };
        var list = await db.Suppliers.AsNoTracking().OrderBy(s => s.Name)
            .Select(s => new FilterOption { Id = s.Id, Label = s.Name }).ToListAsync();
        options.AddRange(list);
        return options;
    }
}
