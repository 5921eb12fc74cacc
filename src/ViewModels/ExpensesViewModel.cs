/*
 * Lists expenses page by page under category, period, status and payment-mode filters, and shows
 * four monthly totals. LoadAsync opens a fresh AppDbContext, fills the category list if it is
 * empty, and computes the totals. It then counts and fetches the current page of the query that
 * BuildQuery composes from the selected filters. ExportListAsync reuses BuildQuery without paging
 * and hands the rows and a filter summary to a callback set by the host. Each filter change calls
 * the inherited Reload, and a detail edit that reports a change reloads and raises DataChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Module Dépenses : journal filtrable + indicateurs du mois.
/// </summary>
public partial class ExpensesViewModel : PagedListViewModel
{
    public string[] PeriodOptions => PeriodFilter.Labels;

    /// <summary>Valeur de filtre pour chaque index du ComboBox "Tous/Payée/À payer/Partiellement payée/Annulée".</summary>
    private static readonly string?[] StatusValues = [null, "Payee", "APayer", "PartiellementPayee", "Annulee"];
    public string[] StatusOptions { get; } = ["Tous les statuts", "Payée", "À payer", "Partiellement payée", "Annulée"];

    /// <summary>Valeur de filtre pour chaque index du ComboBox "Tous/Espèces/Mobile Money/Virement/Chèque/À payer".</summary>
    private static readonly string?[] ModeValues = [null, "Espèces", "Mobile Money", "Virement", "Chèque", "APayer"];
    public string[] ModeOptions { get; } = ["Tous les modes", "Espèces", "Mobile Money", "Virement", "Chèque", "À payer"];

    [ObservableProperty] private ObservableCollection<Expense> _expenses = [];
    [ObservableProperty] private ObservableCollection<FilterOption> _categories = [];
    [ObservableProperty] private FilterOption? _selectedCategory;
    [ObservableProperty] private int _selectedPeriodIndex;
    [ObservableProperty] private int _selectedStatusIndex;
    [ObservableProperty] private int _selectedModeIndex;

    [ObservableProperty] private string _depensesMoisHtDisplay = "0 FCFA";
    [ObservableProperty] private string _tvaRecuperableDisplay = "0 FCFA";
    [ObservableProperty] private string _aPayerDisplay = "0 FCFA";
    [ObservableProperty] private string _depensesEspecesDisplay = "0 FCFA";

    /// <summary>Ouvre la fiche d'une dépense ; <c>true</c> si les données ont changé.</summary>
    public Func<Expense, Task<bool>>? ShowDetailAsync { get; set; }
    public Func<IReadOnlyList<Expense>, string, Task>? ExportListPdfAsync { get; set; }

    public event Action? DataChanged;

    private IQueryable<Expense> BuildQuery(AppDbContext db)
    {
        IQueryable<Expense> query = db.Expenses.AsNoTracking();

        // The "all categories" entry has a null Id, so it adds no condition.
        if (SelectedCategory?.Id is { } categoryId)
            query = query.Where(x => x.CategoryId == categoryId);

        // A null start means the period has no date bound; otherwise the range is half-open, and
        // the end is assumed set whenever the start is.
        var (from, to) = PeriodFilter.Range(SelectedPeriodIndex);
        if (from is not null)
            query = query.Where(x => x.Date >= from.Value && x.Date < to!.Value);

        // The index must be 0–4; any other value throws here.
        if (StatusValues[SelectedStatusIndex] is { } statut)
            query = query.Where(x => x.Statut == statut);

        if (ModeValues[SelectedModeIndex] is { } mode)
            query = query.Where(x => x.ModeReglement == mode);

        return query;
    }

    /// <summary>Vide la liste des catégories pour qu'elle soit rechargée au prochain chargement.</summary>
    public void InvalidateCategories() => Categories = [];

    public override async Task LoadAsync()
    {
        await using var db = new AppDbContext();

        // Categories are queried once and kept until InvalidateCategories empties the list.
        if (Categories.Count == 0)
        {
            var options = new List<FilterOption> { new() { Id = null, Label = "Toutes les catégories" } };
            options.AddRange(await db.ExpenseCategories.AsNoTracking().OrderBy(c => c.Libelle)
                .Select(c => new FilterOption { Id = c.Id, Label = c.Libelle }).ToListAsync());
            Categories = new ObservableCollection<FilterOption>(options);

            // Assigning SelectedCategory otherwise calls Reload through OnSelectedCategoryChanged,
            // starting a second load during this one.
            SetWithoutReload(() => SelectedCategory = Categories[0]);
        }

        // The totals always use period index 0's range, whatever period is selected, and leave out
        // cancelled expenses.
        var (monthStart, monthEnd) = PeriodFilter.Range(0);
        var month = db.Expenses.AsNoTracking()
            .Where(x => x.Date >= monthStart && x.Date < monthEnd && x.Statut != "Annulee");
        DepensesMoisHtDisplay = AppConfig.FormatAmount(await month.SumAsync(x => x.MontantHT));
        TvaRecuperableDisplay = AppConfig.FormatAmount(await month.SumAsync(x => x.MontantTVA));
        // Cash spending is summed incl. tax (TTC), while the first two totals use HT and VAT.
        DepensesEspecesDisplay = AppConfig.FormatAmount(await month.Where(x => x.ModeReglement == "Espèces").SumAsync(x => x.MontantTTC));

        // The amount due comes from open supplier debts raised by expenses, not from the filtered
        // list.
        var aPayer = await SupplierDebtService.OpenDebts(db).Where(d => d.SourceType == "Expense")
            .SumAsync(d => d.Reste);
        APayerDisplay = AppConfig.FormatAmount(aPayer);

        var query = BuildQuery(db);
        // The total count is set before fetching so the page math is current; for example, page 3
        // with PageSize 20 skips 40 rows.
        SetPaging(await query.CountAsync());
        Expenses = new ObservableCollection<Expense>(await query
            .Include(x => x.Category)
            .Include(x => x.Supplier)
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.Id)
            .Skip((CurrentPage - 1) * PageSize).Take(PageSize)
            .ToListAsync());
    }

    [RelayCommand]
    private async Task ViewDetailAsync(Expense expense)
    {
        if (expense is null || ShowDetailAsync is null) return;
        if (await ShowDetailAsync(expense))
        {
            // Reloads first, then notifies listeners.
            await SafeLoadAsync();
            DataChanged?.Invoke();
        }
    }

    [RelayCommand]
    private async Task ExportListAsync()
    {
        if (ExportListPdfAsync is null) return;

        await using var db = new AppDbContext();
        // Same filters as the screen, but every matching row, unpaged.
        var rows = await BuildQuery(db)
            .Include(x => x.Category).Include(x => x.Supplier)
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.Id)
            .ToListAsync();

        // Produces "period — status — mode", with the category appended only when a specific one
        // is chosen.
        var filters = $"{PeriodOptions[SelectedPeriodIndex]} — {StatusOptions[SelectedStatusIndex]} — {ModeOptions[SelectedModeIndex]}" +
                      (SelectedCategory?.Id is not null ? $" — {SelectedCategory.Label}" : string.Empty);

        await ExportListPdfAsync(rows, filters);
    }

    /// <summary>
    /// Each filter change triggers a reload.
    /// </summary>
    partial void OnSelectedCategoryChanged(FilterOption? value) => Reload();
    partial void OnSelectedPeriodIndexChanged(int value) => Reload();
    partial void OnSelectedStatusIndexChanged(int value) => Reload();
    partial void OnSelectedModeIndexChanged(int value) => Reload();
}
