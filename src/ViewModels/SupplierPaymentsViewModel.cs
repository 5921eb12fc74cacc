using System;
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
/// Liste paginée des versements aux fournisseurs. Filtrable par fournisseur, période et
/// mode. Affiche le total de la période et les pièces réglées par chaque versement. Le
/// détail d'un versement s'affiche en pop-up à partir de <see cref="ViewDetailCommand"/>.
/// </summary>
public partial class SupplierPaymentsViewModel : PagedListViewModel
{
    public string[] PeriodOptions => PeriodFilter.Labels;

    /// <summary>Modes proposés : « Tous les modes », les modes de <see cref="SupplierPaymentMode.All"/>
    /// et le crédit fournisseur.</summary>
    public string[] ModeOptions { get; } = ["Tous les modes", .. SupplierPaymentMode.All,
        SupplierPaymentMode.Display("CreditFournisseur")];

    [ObservableProperty] private ObservableCollection<SupplierPayment> _payments = [];
    [ObservableProperty] private ObservableCollection<FilterOption> _suppliers = [];
    [ObservableProperty] private FilterOption? _selectedSupplier;
    /// <summary>
    /// Index 4 of PeriodFilter.Labels is the initial period.
    /// </summary>
    [ObservableProperty] private int _selectedPeriodIndex = 4;
    /// <summary>
    /// Index 0 is « Tous les modes » and applies no mode filter.
    /// </summary>
    [ObservableProperty] private int _selectedModeIndex;

    /// <summary>La vue installe ici l'affichage du détail sous forme de pop-up.</summary>
    public Func<SupplierPayment, Task>? ShowDetailAsync { get; set; }

    /// <summary>La vue installe ici l'export PDF du bon de versement.</summary>
    public Func<SupplierPayment, Task>? ExportBonPdfAsync { get; set; }

    [ObservableProperty] private string _totalPeriodeDisplay = "0 FCFA";

    public override async Task LoadAsync()
    {
        await using var db = new AppDbContext();
        // Supplier options are loaded only once; later reloads keep the list and the current
        // selection.
        if (Suppliers.Count == 0)
        {
            Suppliers = new ObservableCollection<FilterOption>(await LoadSupplierOptionsAsync(db, "Tous les fournisseurs"));
            // Setting the first option without reload avoids OnSelectedSupplierChanged starting a
            // second load while this one still runs.
            SetWithoutReload(() => SelectedSupplier = Suppliers[0]);
        }

        IQueryable<SupplierPayment> query = db.SupplierPayments.AsNoTracking();
        if (SelectedSupplier?.Id is { } supplierId) query = query.Where(p => p.SupplierId == supplierId);
        var (from, to) = PeriodFilter.Range(SelectedPeriodIndex);
        // The upper bound is exclusive; a non-null from is taken to come with a non-null to.
        if (from is not null) query = query.Where(p => p.Date >= from.Value && p.Date < to!.Value);
        if (SelectedModeIndex > 0)
        {
            // The last entry of ModeOptions is the display label of the supplier credit, so it is
            // mapped back to the stored code "CreditFournisseur"; the other labels are compared as
            // they stand.
            var mode = SelectedModeIndex == ModeOptions.Length - 1 ? "CreditFournisseur" : ModeOptions[SelectedModeIndex];
            query = query.Where(p => p.Mode == mode);
        }

        // The count and sum use the filtered query before paging, so the total covers the whole
        // period, not only the shown page.
        var total = await query.CountAsync();
        SetPaging(total);

        var amountNet = await query.SumAsync(p => p.Montant);
        TotalPeriodeDisplay = AppConfig.FormatAmount(amountNet);

        var page = await query.Include(p => p.Supplier).Include(p => p.Allocations)
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.Id).Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync();
        await SupplierDebtService.FillPiecesRegleesAsync(db, page);
        Payments = new ObservableCollection<SupplierPayment>(page);
    }

    partial void OnSelectedSupplierChanged(FilterOption? value) => Reload();
    partial void OnSelectedPeriodIndexChanged(int value) => Reload();
    partial void OnSelectedModeIndexChanged(int value) => Reload();

    /// <summary>Ouvre le détail du versement sélectionné (pop-up installée par la vue).</summary>
    [RelayCommand]
    private async Task ViewDetailAsync(SupplierPayment? payment)
    {
        if (payment is not null && ShowDetailAsync is not null) await ShowDetailAsync(payment);
    }

    /// <summary>
    /// Exports the payment's receipt as a PDF; does nothing without a payment or an installed
    /// handler.
    /// </summary>
    [RelayCommand]
    private async Task ExportBonAsync(SupplierPayment? payment)
    {
        if (payment is not null && ExportBonPdfAsync is not null) await ExportBonPdfAsync(payment);
    }
}
