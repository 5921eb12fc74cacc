/*
 * Shows a paged, filtered journal of stock movements to users allowed to see them. Each filter or
 * sort property change calls Reload, while LoadAsync does the work: it fills the user list once,
 * builds the filtered query, sets paging from its count, sums entries and exits over the whole
 * filtered set, then fetches one sorted page. Opening a source document, a product card or a stock
 * control goes through callbacks the view assigns. A saved control reloads the list and raises
 * DataChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Journal des mouvements de stock. Filtre par
/// produit/type/utilisateur/période, ouvre le document
/// source d'un mouvement et propose un bouton « Voir fiche »
/// qui ouvre la fiche du produit.
/// </summary>
public partial class StockMovementsJournalViewModel : PagedListViewModel
{
    protected override int PageSize => 20;

    [ObservableProperty] private ObservableCollection<StockMovement> _movements = new();
    [ObservableProperty] private ObservableCollection<FilterOption> _users = new();
    [ObservableProperty] private FilterOption? _selectedUser;
    [ObservableProperty] private string _productSearch = string.Empty;
    [ObservableProperty] private int _selectedTypeIndex;
    /// <summary>
    /// Starts on the third entry of PeriodFilter.Labels rather than the first.
    /// </summary>
    [ObservableProperty] private int _selectedPeriodIndex = 2;
    [ObservableProperty] private int _selectedSortIndex;
    [ObservableProperty] private string _totalEntreesDisplay = "+0";
    [ObservableProperty] private string _totalSortiesDisplay = "−0";

    /// <summary>
    /// Index 0 means all types, and index i maps to StockMovementMotif.All[i - 1] in BuildQuery, so
    /// both lists must stay in the same order.
    /// </summary>
    public string[] TypeOptions { get; } = new[] { "Tous les types" }
        .Concat(StockMovementMotif.All.Select(StockMovementMotif.Label))
        .ToArray();

    public string[] PeriodOptions => PeriodFilter.Labels;

    /// <summary>
    /// The order must match the cases in ApplySort, where index 0 falls to the default branch.
    /// </summary>
    public string[] SortOptions { get; } = new[]
    {
        "Date la plus récente",
        "Date la plus ancienne",
        "Produit (A-Z)",
        "Quantité la plus forte"
    };

    public bool CanControlStock =>
        Common.CurrentSession.CurrentUser?.CanControlStock ?? false;

    /// <summary>Ouvre le document d'origine — fournie par la vue.</summary>
    public Func<StockMovement, Task>? ShowSourceAsync { get; set; }

    /// <summary>Ouvre la fiche du produit — fournie par la vue.</summary>
    public Func<int, Task>? ShowStockCardAsync { get; set; }

    /// <summary>
    /// Lance la saisie d'un contrôle de stock — fournie par la vue.
    /// Retourne <c>true</c> si un contrôle a été enregistré.
    /// </summary>
    public Func<Task<bool>>? ShowStockControlAsync { get; set; }

    /// <summary>Déclenché après un contrôle de stock validé.</summary>
    public event Action? DataChanged;

    /// <summary>
    /// Signale un changement du droit de contrôle de stock.
    /// </summary>
    public void NotifyPermissionsChanged() => OnPropertyChanged(nameof(CanControlStock));

    /// <summary>
    /// Every filter or sort change calls Reload, so the list follows the selection without a
    /// separate command.
    /// </summary>
    partial void OnSelectedUserChanged(FilterOption? value) => Reload();
    partial void OnProductSearchChanged(string value) => Reload();
    partial void OnSelectedTypeIndexChanged(int value) => Reload();
    partial void OnSelectedPeriodIndexChanged(int value) => Reload();
    partial void OnSelectedSortIndexChanged(int value) => Reload();

    private IQueryable<StockMovement> BuildQuery(AppDbContext db)
    {
        IQueryable<StockMovement> query = db.StockMovements.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(ProductSearch))
        {
            // Both the term and the fields are lowered, so matching ignores case: "  ABC " becomes
            // "abc" and matches the reference "xAbC1". Barcodes are checked only when not null,
            // and variant fields only when the movement has a variant.
            var term = ProductSearch.Trim().ToLower();
            query = query.Where(m =>
                m.Product.Name.ToLower().Contains(term) ||
                m.Product.Reference.ToLower().Contains(term) ||
                (m.Product.CodeBarre != null && m.Product.CodeBarre.ToLower().Contains(term)) ||
                (m.Variant != null && (
                    m.Variant.Reference.ToLower().Contains(term) ||
                    m.Variant.Libelle.ToLower().Contains(term) ||
                    (m.Variant.CodeBarre != null && m.Variant.CodeBarre.ToLower().Contains(term)))));
        }

        if (SelectedTypeIndex > 0)
        {
            var code = StockMovementMotif.All[SelectedTypeIndex - 1];
            query = query.Where(m => m.MotifCode == code);
        }

        // The "all users" option has a null Id, so the pattern fails and no user filter is added.
        if (SelectedUser?.Id is int userId)
            query = query.Where(m => m.UserId == userId);

        var (from, to) = PeriodFilter.Range(SelectedPeriodIndex);
        // A null start means no date limit. Otherwise the range is half-open, including from and
        // excluding to, and to is expected to be set whenever from is.
        if (from != null)
            query = query.Where(m => m.DateMouvement >= from.Value && m.DateMouvement < to!.Value);

        return query;
    }

    /// <summary>
    /// Each order adds a tie-breaker so that Skip and Take see a stable sequence between pages.
    /// Case 3 sorts by absolute variation, so -5 comes before +3.
    /// </summary>
    private IQueryable<StockMovement> ApplySort(IQueryable<StockMovement> query) =>
        SelectedSortIndex switch
        {
            1 => query.OrderBy(m => m.DateMouvement).ThenBy(m => m.Id),
            2 => query.OrderBy(m => m.Product.Name).ThenByDescending(m => m.DateMouvement),
            3 => query.OrderByDescending(m => m.Variation > 0 ? m.Variation : -m.Variation)
                      .ThenByDescending(m => m.DateMouvement),
            _ => query.OrderByDescending(m => m.DateMouvement).ThenByDescending(m => m.Id),
        };

    public override async Task LoadAsync()
    {
        // Without the access right nothing is queried, and the collections keep their current
        // contents.
        if (Common.CurrentSession.CurrentUser?.CanAccessStockMovements != true)
            return;

        await using var db = new AppDbContext();

        // The user list is built on the first load only. Later loads reuse it and keep the
        // selection.
        if (Users.Count == 0)
        {
            var userLabels = new System.Collections.Generic.List<FilterOption>
            {
                new() { Id = null, Label = "Tous les utilisateurs" }
            };
            userLabels.AddRange(await db.Users.AsNoTracking()
                .OrderBy(u => u.Nom)
                .Select(u => new FilterOption { Id = u.Id, Label = u.Nom })
                .ToListAsync());
            Users = new ObservableCollection<FilterOption>(userLabels);
            SetWithoutReload(() => SelectedUser = Users[0]);
        }

        var query = BuildQuery(db);
        int total = await query.CountAsync();
        SetPaging(total);

        // The cast to decimal? makes SumAsync return null on an empty set, which becomes 0. Exits
        // are summed as negatives and negated for display, so a total of -7 shows as "−7".
        decimal entrees = await query.Where(m => m.Variation > 0).SumAsync(m => (decimal?)m.Variation) ?? 0m;
        TotalEntreesDisplay = "+" + Qty.Format(entrees);
        decimal sorties = await query.Where(m => m.Variation < 0).SumAsync(m => (decimal?)m.Variation) ?? 0m;
        TotalSortiesDisplay = "−" + Qty.Format(-sorties);

        // Product, variant and user are included for display. Paging is applied after sorting, so
        // page 3 of 20 skips 40 rows.
        var movements = await ApplySort(query)
            .Include(m => m.Product)
            .Include(m => m.Variant)
            .Include(m => m.User)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();

        Movements = new ObservableCollection<StockMovement>(movements);
    }

    [RelayCommand]
    private async Task OpenSourceAsync(StockMovement? movement)
    {
        // Movements without a source, or a missing callback, are ignored silently.
        if (movement == null || !movement.HasSource || ShowSourceAsync == null)
            return;

        await ShowSourceAsync(movement);
    }

    [RelayCommand]
    private async Task OpenStockCardAsync(StockMovement? movement)
    {
        if (movement == null || ShowStockCardAsync == null)
            return;

        await ShowStockCardAsync(movement.ProductId);
    }

    [RelayCommand]
    private async Task ControlStockAsync()
    {
        if (!CanControlStock || ShowStockControlAsync == null)
            return;

        // The list is reloaded and listeners notified only when the dialog reports that a control
        // was saved.
        if (await ShowStockControlAsync())
        {
            await SafeLoadAsync();
            DataChanged?.Invoke();
        }
    }
}
