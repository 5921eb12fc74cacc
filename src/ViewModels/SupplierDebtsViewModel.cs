/*
 * Drives a paged, filterable list of supplier debts with four summary figures. LoadAsync opens a
 * fresh AppDbContext, fills the supplier filter on first use, sums the open debts from
 * SupplierDebtService.OpenDebts, then runs BuildQuery and ApplySort to fetch the current page.
 * Changing any filter or sort property calls Reload through the generated partial hooks. Paying
 * and PDF export go through callbacks the view assigns; after a confirmed payment the list reloads
 * and DataChanged is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SupplierDebtsViewModel : PagedListViewModel
{
    [ObservableProperty]
    private ObservableCollection<SupplierDebtRow> _debts = new();

    [ObservableProperty]
    private ObservableCollection<FilterOption> _suppliers = new();

    [ObservableProperty] private FilterOption? _selectedSupplier;
    /// <summary>
    /// Index into StatusOptions: BuildQuery maps 0–4 to a predicate and any other value, such as 5,
    /// to no status filter. ExportEcheancierAsync also reads StatusOptions with it, so it must stay
    /// within 0–5.
    /// </summary>
    [ObservableProperty] private int _selectedStatusIndex;
    /// <summary>
    /// Index into DueRangeOptions; 0 or any value outside 1–4 applies no due-date filter.
    /// </summary>
    [ObservableProperty] private int _selectedDueRangeIndex;
    /// <summary>
    /// Index into SortOptions; any value other than 1–3 sorts by nearest due date.
    /// </summary>
    [ObservableProperty] private int _selectedSortIndex;
    /// <summary>
    /// Stacks with the status filter, so status index 4 with this flag set requires both "Payée"
    /// and "Échue" and matches nothing.
    /// </summary>
    [ObservableProperty] private bool _overdueOnly;

    [ObservableProperty] private string _totalAPayerDisplay = "0 FCFA";
    [ObservableProperty] private string _dontEchuDisplay = "0 FCFA";
    [ObservableProperty] private string _sous7JoursDisplay = "0 FCFA";
    [ObservableProperty] private int _fournisseursConcernes;

    public string[] StatusOptions { get; } =
    [
        "Dettes ouvertes",
        "À échoir",
        "Échue",
        "Partiellement payée",
        "Payée",
        "Toutes les dettes"
    ];

    public string[] DueRangeOptions { get; } =
    [
        "Toutes les échéances",
        "Échéance sous 7 jours",
        "Échéance sous 30 jours",
        "Échéance ce mois-ci",
        "Échéance dépassée"
    ];

    public string[] SortOptions { get; } =
    [
        "Échéance la plus proche",
        "Échéance la plus lointaine",
        "Reste le plus élevé",
        "Fournisseur (A-Z)"
    ];

    /// <summary>Demande d'ouverture du paiement (fourni par la vue).</summary>
    public Func<int?, string, Task<bool>>? ShowPaySupplierDialogAsync { get; set; }

    /// <summary>Exporte l'échéancier courant en PDF.</summary>
    public Func<IReadOnlyList<SupplierDebtRow>, string, Task>? ExportPdfAsync { get; set; }

    /// <summary>
    /// Raised only after the pay dialog reports a payment and the list has reloaded.
    /// </summary>
    public event Action? DataChanged;

    private IQueryable<SupplierDebtRow> BuildQuery(AppDbContext db)
    {
        var query = db.SupplierDebts.AsNoTracking();
        var today = DateTime.Today;

        // A supplier option with a null Id leaves the supplier filter off.
        if (SelectedSupplier?.Id is { } supplierId)
        {
            query = query.Where(d => d.SupplierId == supplierId);
        }

        // Index 0 keeps debts with a positive remaining amount rather than matching a status
        // string.
        query = SelectedStatusIndex switch
        {
            0 => query.Where(d => d.Reste > 0),
            1 => query.Where(d => d.Statut == "À échoir"),
            2 => query.Where(d => d.Statut == "Échue"),
            3 => query.Where(d => d.Statut == "Partiellement payée"),
            4 => query.Where(d => d.Statut == "Payée"),
            _ => query
        };

        if (OverdueOnly)
        {
            query = query.Where(d => d.Statut == "Échue");
        }

        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Bounds are exclusive and have no lower limit: if today is the 10th, in7 is the 18th at
        // midnight, so due dates up to the 17th match, including past-due ones.
        var in7 = today.AddDays(8);
        var in30 = today.AddDays(31);
        // Exclusive upper bound: with monthStart on the 1st, index 3 keeps dates from the 1st up
        // to, but not including, the 1st of next month.
        var nextMonth = monthStart.AddMonths(1);

        query = SelectedDueRangeIndex switch
        {
            1 => query.Where(d => d.DateEcheance < in7),
            2 => query.Where(d => d.DateEcheance < in30),
            3 => query.Where(d => d.DateEcheance >= monthStart && d.DateEcheance < nextMonth),
            4 => query.Where(d => d.DateEcheance < today),
            _ => query
        };

        return query;
    }

    private IQueryable<SupplierDebtRow> ApplySort(IQueryable<SupplierDebtRow> query)
    {
        // Each ordering has a tie-breaker so that rows with equal keys keep a consistent order
        // between pages.
        return SelectedSortIndex switch
        {
            1 => query.OrderByDescending(d => d.DateEcheance).ThenBy(d => d.SourceId),
            2 => query.OrderByDescending(d => d.Reste).ThenBy(d => d.DateEcheance),
            3 => query.OrderBy(d => d.SupplierName).ThenBy(d => d.DateEcheance),
            _ => query.OrderBy(d => d.DateEcheance).ThenBy(d => d.SourceId)
        };
    }

    public override async Task LoadAsync()
    {
        await using var db = new AppDbContext();

        // Liste exhaustive des fournisseurs (pas seulement ceux paginés).
        if (Suppliers.Count == 0)
        {
            var supplierOptions = await LoadSupplierOptionsAsync(db, "Tous les fournisseurs");
            Suppliers = new ObservableCollection<FilterOption>(supplierOptions);
            SetWithoutReload(() => SelectedSupplier = Suppliers[0]);
        }

        // The summary figures ignore the selected filters and cover only the open debts.
        var open = SupplierDebtService.OpenDebts(db);
        // Uses the same +8 exclusive bound as due range 1, so this figure matches that filter on
        // open debts.
        var in7 = DateTime.Today.AddDays(8);

        var total = await open.SumAsync(d => d.Reste);
        TotalAPayerDisplay = AppConfig.FormatAmount(total);

        var echu = await open.Where(d => d.Statut == "Échue").SumAsync(d => d.Reste);
        DontEchuDisplay = AppConfig.FormatAmount(echu);

        var sous7 = await open.Where(d => d.DateEcheance < in7).SumAsync(d => d.Reste);
        Sous7JoursDisplay = AppConfig.FormatAmount(sous7);

        // Debts with no supplier are left out of the distinct count.
        FournisseursConcernes = await open
            .Where(d => d.SupplierId != null)
            .Select(d => d.SupplierId)
            .Distinct()
            .CountAsync();

        var query = BuildQuery(db);
        // The count is taken before paging; with PageSize 20, page 3 then skips 40 rows.
        var count = await query.CountAsync();
        SetPaging(count);

        var items = await ApplySort(query)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        Debts = new ObservableCollection<SupplierDebtRow>(items);
    }

    [RelayCommand]
    private async Task PayAsync(SupplierDebtRow? debt)
    {
        if (debt is null || ShowPaySupplierDialogAsync is null)
        {
            return;
        }

        // SupplierId may be null; the dialog returns true only when a payment was made.
        var paid = await ShowPaySupplierDialogAsync(debt.SupplierId, debt.Key);

        if (paid)
        {
            await SafeLoadAsync();
            DataChanged?.Invoke();
        }
    }

    [RelayCommand]
    private async Task ExportEcheancierAsync()
    {
        if (ExportPdfAsync is null)
        {
            return;
        }

        await using var db = new AppDbContext();
        // Export takes every matching row in the chosen order, not just the current page.
        var items = await ApplySort(BuildQuery(db)).ToListAsync();

        // The supplier name is appended only when a specific supplier is selected.
        var filterLabel = $"{StatusOptions[SelectedStatusIndex]}"
            + (SelectedSupplier?.Id != null ? $" — {SelectedSupplier.Label}" : string.Empty);

        await ExportPdfAsync(items, filterLabel);
    }

    /// <summary>
    /// Each filter and sort change reloads through the same path.
    /// </summary>
    partial void OnSelectedSupplierChanged(FilterOption? value) => Reload();

    partial void OnSelectedStatusIndexChanged(int value) => Reload();

    partial void OnSelectedDueRangeIndexChanged(int value) => Reload();

    partial void OnSelectedSortIndexChanged(int value) => Reload();

    partial void OnOverdueOnlyChanged(bool value) => Reload();
}
