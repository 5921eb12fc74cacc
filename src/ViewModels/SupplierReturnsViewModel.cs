/*
 * Lists supplier returns for the current filters and summarises them in dashboard figures. It also
 * runs the actions on a return: detail, credit note, cancellation, PDF export and supplier refund.
 * The list and the PDF export share the same filter query and sort order, so both always show the
 * same rows in the same order. Dialogs, confirmations and exports are delegates assigned by the
 * view. After any action that reports a change, the page reloads and DataChanged is raised.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Gestion des retours fournisseurs et leurs avoirs : liste filtree, triee et paginee en SQL, indicateurs (retours en
/// attente, avoirs du mois, credits non imputes, stock defectueux), annulation d'un retour, enregistrement d'un avoir
/// ou d'un remboursement et export PDF. Les montants de credit ne sont pas exposes si
/// <see cref="User.CanViewSupplierCredits"/> est faux.
/// </summary>
public partial class SupplierReturnsViewModel : PagedListViewModel
{
    /// <summary>
    /// Indexed by SelectedStatusIndex in parallel with StatusOptions, so the index must stay within
    /// 0–3. A null entry at index 0 means no status filter is applied.
    /// </summary>
    private static readonly string?[] StatusValues = { null, "Envoye", "AvoirEnregistre", "Annule" };

    [ObservableProperty]
    private ObservableCollection<SupplierReturn> _returns = new();

    [ObservableProperty]
    private ObservableCollection<FilterOption> _suppliers = new();

    [ObservableProperty]
    private FilterOption? _selectedSupplier;

    [ObservableProperty]
    private int _selectedStatusIndex;

    /// <summary>
    /// Starting index into PeriodFilter.Labels; it also selects the date range passed to
    /// PeriodFilter.Range in BuildQuery and the label used in the export summary.
    /// </summary>
    [ObservableProperty]
    private int _selectedPeriodIndex = 4;

    public string[] PeriodOptions => PeriodFilter.Labels;

    /// <summary>Libelles du filtre de statut, meme ordre que les valeurs testees dans <see cref="BuildQuery"/>.</summary>
    public string[] StatusOptions { get; } = new[] { "Tous les statuts", "Envoyé", "Avoir enregistré", "Annulé" };

    [ObservableProperty]
    private int _selectedSortIndex;

    public string[] SortOptions { get; } = new[] { "Date la plus récente", "Date la plus ancienne", "Fournisseur (A-Z)", "Numéro" };

    [ObservableProperty]
    private string _enAttenteDisplay = "0 retour";

    [ObservableProperty]
    private string _enAttenteMontantDisplay = "0 FCFA HT estimé";

    [ObservableProperty]
    private string _avoirsMoisDisplay = "0 FCFA";

    [ObservableProperty]
    private string _creditsNonImputesDisplay = "0 FCFA";

    [ObservableProperty]
    private string _stockDefectueuxDisplay = "0 unité";

    /// <summary>
    /// These permission flags read the current session on every access instead of a backing field,
    /// so the UI only sees a change when NotifyPermissionsChanged raises it.
    /// </summary>
    public bool CanCreateReturns =>
        Common.CurrentSession.CurrentUser?.CanCreateSupplierReturns == true;

    public bool CanCancelReturns =>
        Common.CurrentSession.CurrentUser?.CanCancelSupplierReturns == true;

    public bool CanRecordCreditNotes =>
        Common.CurrentSession.CurrentUser?.CanRecordSupplierCreditNotes == true;

    public bool CanViewCredits =>
        Common.CurrentSession.CurrentUser?.CanViewSupplierCredits == true;

    /// <summary>Ouvre la vue detail d'un retour. Retourne vrai si le retour a ete modifie en base (dans ce cas la liste est rechargee).</summary>
    public Func<SupplierReturn, Task<bool>>? ShowDetailAsync { get; set; }

    /// <summary>Ouvre a vue "Enregistrer un avoir fournisseur" liee a un retour. Retourne vrai si le credit a ete cree.</summary>
    public Func<SupplierReturn, Task<bool>>? ShowCreditNoteDialogAsync { get; set; }

    /// <summary>Ouvre la vue "Remboursement fournisseur" avec le fournisseur du filtre actif s'il y en a un.</summary>
    public Func<int?, Task<bool>>? ShowRefundDialogAsync { get; set; }

    /// <summary>
    /// When left null, CancelReturnAsync proceeds without asking for confirmation.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Exporte le bon de retour PDF d'un retour.</summary>
    public Func<SupplierReturn, Task>? ExportBonPdfAsync { get; set; }

    /// <summary>Exporte la liste filtree des retours en PDF.</summary>
    public Func<IReadOnlyList<SupplierReturn>, string, Task>? ExportListPdfAsync { get; set; }

    /// <summary>Declenche apres une modification des donnees depuis cette vue.</summary>
    public event Action? DataChanged;

    public void NotifyPermissionsChanged()
    {
        OnPropertyChanged(nameof(CanCreateReturns));
        OnPropertyChanged(nameof(CanCancelReturns));
        OnPropertyChanged(nameof(CanRecordCreditNotes));
        OnPropertyChanged(nameof(CanViewCredits));
    }

    /// <summary>Filtres communs (Return) : fournisseur, statut, periode -- aussi utilises par ExportListAsync.</summary>
    private IQueryable<SupplierReturn> BuildQuery(AppDbContext db)
    {
        // Read-only query with no tracking; the entities are only displayed or passed to dialogs
        // and exports.
        var query = db.SupplierReturns.AsNoTracking().AsQueryable();

        // An option whose Id is null, such as the "all suppliers" entry, adds no supplier filter.
        if (SelectedSupplier?.Id is { } supplierId)
            query = query.Where(r => r.SupplierId == supplierId);

        if (StatusValues[SelectedStatusIndex] is { } statut)
            query = query.Where(r => r.Statut == statut);

        var (from, to) = PeriodFilter.Range(SelectedPeriodIndex);
        // The date filter is applied only when the range has a start; the interval is half-open,
        // and an end value is assumed whenever a start exists.
        if (from is { } start)
            query = query.Where(r => r.Date >= start && r.Date < to!.Value);

        return query;
    }

    /// <summary>
    /// Index 0 and any unknown index fall back to newest first; Id breaks ties so rows with equal
    /// dates keep a stable order across pages.
    /// </summary>
    private IQueryable<SupplierReturn> ApplySort(IQueryable<SupplierReturn> query) => SelectedSortIndex switch
    {
        1 => query.OrderBy(r => r.Date).ThenBy(r => r.Id),
        2 => query.OrderBy(r => r.Supplier.Name).ThenByDescending(r => r.Date),
        3 => query.OrderBy(r => r.Numero),
        _ => query.OrderByDescending(r => r.Date).ThenByDescending(r => r.Id)
    };

    /// <summary>Lignes + fournisseur + avoir : tout est acces depuis le detail, charge en une seule requete.</summary>
    private static IQueryable<SupplierReturn> WithDetails(IQueryable<SupplierReturn> query) => query
        .Include(r => r.Supplier)
        .Include(r => r.Lines)
        .Include(r => r.CreditNote);

    public override async Task LoadAsync()
    {
        await using var db = new AppDbContext();

        // The supplier options are loaded once per view-model instance; later reloads keep the
        // existing list and selection.
        if (Suppliers.Count == 0)
        {
            Suppliers = new ObservableCollection<FilterOption>(await LoadSupplierOptionsAsync(db, "Tous les fournisseurs"));

            // Passe par SetWithoutReload pour ne pas relancer de chargement a la toute premiere charge.
            SetWithoutReload(() => SelectedSupplier = Suppliers[0]);
        }

        // Counts only returns whose status is "Envoye", the same value StatusValues uses, and only
        // those that have at least one line, since the count is derived from the lines.
        var enAttenteLines = await db.SupplierReturnLines.AsNoTracking()
            .Where(l => l.Return != null && l.Return.Statut == "Envoye")
            .Select(l => new { l.ReturnId, l.Quantite, l.CoutUnitaireHTEstime })
            .ToListAsync();

        // Lines with ReturnId 7, 7 and 9 give 2 distinct returns, shown as "2 retours"; 0 or 1
        // uses the singular.
        var enAttenteCount = enAttenteLines.Select(l => l.ReturnId).Distinct().Count();
        EnAttenteDisplay = enAttenteCount > 1 ? $"{enAttenteCount} retours" : $"{enAttenteCount} retour";
        // Each line is rounded before summing, e.g. 3 × 1250.4 = 3751.2 → 3751, so the total can
        // differ from rounding the overall sum.
        EnAttenteMontantDisplay = AppConfig.FormatAmount(enAttenteLines.Sum(l => Math.Round(l.Quantite * l.CoutUnitaireHTEstime))) + " HT estimé";

        // Without the permission, no credit-note amounts are queried at all and both tiles show
        // "Masqué".
        if (CanViewCredits)
        {
            // Sums TotalTTC for credit notes dated in the range that PeriodFilter returns for
            // index 0.
            var (monthStart, monthEnd) = PeriodFilter.Range(0);
            decimal montantHT = await db.SupplierCreditNotes.AsNoTracking().Where(c => c.Date >= monthStart && c.Date < monthEnd).SumAsync(c => c.TotalTTC);
            AvoirsMoisDisplay = AppConfig.FormatAmount(montantHT);
            // Unlike the monthly figure, the unallocated credit is summed over every credit note,
            // regardless of date or the active filters.
            decimal nonImpute = await db.SupplierCreditNotes.AsNoTracking().SumAsync(c => c.CreditNonImpute);
            CreditsNonImputesDisplay = AppConfig.FormatAmount(nonImpute);
        }
        else
        {
            AvoirsMoisDisplay = "Masqué";
            CreditsNonImputesDisplay = "Masqué";
        }

        var stockDefectueux = await SupplierReturnService.GetDefectiveStockSummaryAsync(db);
        StockDefectueuxDisplay = stockDefectueux.Unites > 1 ? $"{stockDefectueux.Unites} unités" : $"{stockDefectueux.Unites} unité";

        var query = BuildQuery(db);
        // The total row count is passed to SetPaging before the page slice is read, so CurrentPage
        // and PageSize are in effect for the Skip/Take below.
        SetPaging(await query.CountAsync());

        // With CurrentPage 3 and PageSize 20, 40 rows are skipped and 20 are taken. The sort is
        // applied before Skip/Take so each page keeps a consistent order.
        var list = await WithDetails(ApplySort(query)).Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync();

        // The flag is set on each loaded entity so row bindings can hide amounts without checking
        // the session themselves.
        foreach (var r in list)
            r.ShowCreditAmounts = CanViewCredits;

        Returns = new ObservableCollection<SupplierReturn>(list);
    }

    /// <summary>
    /// The list is reloaded first, so any DataChanged handlers run after the data has been
    /// refreshed.
    /// </summary>
    private async Task AfterChangeAsync()
    {
        await SafeLoadAsync();
        DataChanged?.Invoke();
    }

    [RelayCommand]
    private async Task ViewDetailAsync(SupplierReturn supplierReturn)
    {
        if (supplierReturn == null || ShowDetailAsync == null) return;

        // The list is reloaded only when the detail view reports a change.
        if (await ShowDetailAsync(supplierReturn))
            await AfterChangeAsync();
    }

    [RelayCommand]
    private async Task RegisterCreditNoteAsync(SupplierReturn supplierReturn)
    {
        if (supplierReturn == null || !CanRecordCreditNotes || ShowCreditNoteDialogAsync == null) return;

        // Un avoir ne s'enregistre que sur un retour deja envoye.
        if (!supplierReturn.IsEnvoye)
        {
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Un avoir ne peut être enregistré que sur un retour au statut « Envoyé ».");
            return;
        }

        if (await ShowCreditNoteDialogAsync(supplierReturn))
            await AfterChangeAsync();
    }

    [RelayCommand]
    private async Task CancelReturnAsync(SupplierReturn supplierReturn)
    {
        // The current user is captured here and passed to the service as the actor of the
        // cancellation.
        if (supplierReturn == null || CurrentSession.CurrentUser is not { } user || !CanCancelReturns) return;

        if (!supplierReturn.IsEnvoye)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Seul un retour au statut « Envoyé » peut être annulé.");
            return;
        }

        // A cancelled confirmation simply returns with nothing changed.
        if (ConfirmAsync is not null && !await ConfirmAsync(
            $"Annuler le retour {supplierReturn.Numero} ?\n\nLe stock, le stock défectueux et les numéros de série reviendront à leur état initial."))
            return;

        try
        {
            await SupplierReturnService.CancelReturnAsync(supplierReturn.Id, user, null);
            await AfterChangeAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierReturnsViewModel.CancelReturnAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportBonAsync(SupplierReturn supplierReturn)
    {
        if (supplierReturn != null && ExportBonPdfAsync != null)
            await ExportBonPdfAsync(supplierReturn);
    }

    [RelayCommand]
    private async Task ExportListAsync()
    {
        if (ExportListPdfAsync is null) return;

        await using var db = new AppDbContext();
        // The export uses the full filtered and sorted result without paging, unlike LoadAsync,
        // which fetches a single page.
        var rows = await WithDetails(ApplySort(BuildQuery(db))).ToListAsync();

        // The summary is built from the selected labels, e.g. "<period> — Tous les statuts", with
        // the supplier label appended only when a specific supplier is chosen.
        var summary = $"{PeriodOptions[SelectedPeriodIndex]} — {StatusOptions[SelectedStatusIndex]}"
            + (SelectedSupplier?.Id is not null ? $" — {SelectedSupplier.Label}" : string.Empty);

        await ExportListPdfAsync(rows, summary);
    }

    [RelayCommand]
    private async Task NewRefundAsync()
    {
        if (!CanRecordCreditNotes || ShowRefundDialogAsync is null) return;

        // The supplier Id is null when no specific supplier is selected, so the dialog opens
        // without a preselected supplier.
        if (await ShowRefundDialogAsync(SelectedSupplier?.Id))
            await AfterChangeAsync();
    }

    /// <summary>
    /// Any filter or sort change triggers Reload; this is why the initial supplier assignment in
    /// LoadAsync goes through SetWithoutReload.
    /// </summary>
    partial void OnSelectedSupplierChanged(FilterOption? value) => Reload();
    partial void OnSelectedStatusIndexChanged(int value) => Reload();
    partial void OnSelectedPeriodIndexChanged(int value) => Reload();
    partial void OnSelectedSortIndexChanged(int value) => Reload();
}
