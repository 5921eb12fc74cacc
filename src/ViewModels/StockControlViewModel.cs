/*
 * Runs a stock consistency check for the current user and lets that user correct the discrepancies
 * it reports. RunAsync asks StockMovementService to control all stock, and Apply copies the result
 * into the observable properties. FixOneAsync and FixAllAsync confirm through a view-supplied
 * delegate, then FixAsync corrects each item on one shared context and checks again. IsBusy wraps
 * both the run and the fixes, and HasChanged records whether any correction returned a result.
 * Without a user from the constructor or from CurrentSession, nothing runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Contrôle de stock — page utilitaire (administrateur).</summary>
public partial class StockControlViewModel : ViewModelBase
{
    private readonly Func<AppDbContext> _newContext;
    private readonly User? _currentUser;

    [ObservableProperty] private ObservableCollection<StockDiscrepancy> _discrepancies = new();
    [ObservableProperty] private string _summary = "Contrôle en cours…";
    [ObservableProperty] private bool _isConforme;
    [ObservableProperty] private bool _hasDiscrepancies;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>True si le contrôle a corrigé quelque chose.</summary>
    public bool HasChanged { get; private set; }

    /// <summary>Demande confirmation avant une correction (branché par la vue).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public StockControlViewModel(Func<AppDbContext>? contextFactory = null, User? currentUser = null)
    {
        _newContext = contextFactory ?? (() => new AppDbContext());
        _currentUser = currentUser;
    }

    /// <summary>
    /// The user passed to the constructor takes precedence; otherwise the session user is read
    /// again on each access.
    /// </summary>
    private User? CurrentUser => _currentUser ?? CurrentSession.CurrentUser;

    public async Task RunAsync()
    {
        var user = CurrentUser;
        // With no user, the method returns early, and Summary keeps its initial "in progress"
        // text.
        if (user == null) return;

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            await using var db = _newContext();
            // The initial run goes through RunStockControlAsync with the user, whereas the check
            // after fixing calls CheckStockAsync with only the context.
            Apply(await StockMovementService.RunStockControlAsync(user, db));
        }
        catch (Exception ex)
        {
            // Here the exception is shown but not sent to LoggerService, and the previous
            // discrepancy list stays in place.
            ErrorMessage = ex.Message;
            Summary = "Contrôle impossible.";
        }
        finally
        {
            // Clearing IsBusy in finally re-enables the view even when the check throws.
            IsBusy = false;
        }
    }

    private void Apply(StockCheckResult result)
    {
        Discrepancies = new ObservableCollection<StockDiscrepancy>(result.Discrepancies);
        IsConforme = result.IsConforme;
        // HasDiscrepancies is always the inverse of IsConforme, so the view can bind either flag
        // directly.
        HasDiscrepancies = !result.IsConforme;
        Summary = result.IsConforme
            ? $"{result.ProductsChecked} produit(s) contrôlé(s) : le stock de chaque produit correspond à ses mouvements et à ses numéros de série."
            : $"{result.ProductsChecked} produit(s) contrôlé(s), {result.Discrepancies.Count} écart(s) à corriger.";
    }

    /// <summary>Corrige les écarts par des ajustements de reprise, journalisés.</summary>
    private async Task FixAsync(System.Collections.Generic.IReadOnlyList<StockDiscrepancy> items)
    {
        var user = CurrentUser;
        // When there is no user or the list is empty, the method returns before IsBusy is set.
        if (user == null || items.Count == 0) return;

        IsBusy = true;
        try
        {
            ErrorMessage = string.Empty;
            await using var db = _newContext();
            foreach (var item in items)
            {
                // All items share one context. An exception stops the loop, leaving later items
                // untried and skipping the re-check below.
                if (await StockMovementService.FixDiscrepancyAsync(item.ProductId, user, db, item.VariantId) != null)
                    HasChanged = true;
            }
            // Relance le contrôle pour afficher l'état réel après correction.
            Apply(await StockMovementService.CheckStockAsync(db));
        }
        catch (Exception ex)
        {
            // Unlike RunAsync, failures during correction are logged as well as shown.
            LoggerService.LogException(ex, "StockControlViewModel.FixAsync");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task FixOneAsync(StockDiscrepancy? item)
    {
        if (item == null) return;
        // When the view has not set ConfirmAsync, the correction runs without asking.
        if (ConfirmAsync != null && !await ConfirmAsync($"Corriger « {item.Name} » par un ajustement de reprise ?\n{item.Correction}."))
            return;
        await FixAsync(new[] { item });
    }

    [RelayCommand]
    private async Task FixAllAsync()
    {
        // A snapshot is taken because Apply replaces Discrepancies while the fixes run.
        var items = Discrepancies.ToList();
        if (items.Count == 0) return;
        if (ConfirmAsync != null && !await ConfirmAsync($"Corriger les {items.Count} écart(s) par des ajustements de reprise ? Chaque correction est définitive et journalisée."))
            return;
        await FixAsync(items);
    }
}
