/*
 * Loads stock lots with their expiry status, computes summary figures, and filters the lots into
 * checkable rows by status, period, category and search text. Only LoadAsync queries the database;
 * each filter change re-runs ApplyFilter over the cached list. Removal writes one stock adjustment
 * per checked lot, after asking for a reason. When the adjustment service demands it, an admin
 * authorization is also requested, and the view then reloads and raises DataChanged. Prompts,
 * exports, label printing and tracing go through delegates the host assigns; when a delegate is
 * null, that command does nothing or treats the prompt as cancelled.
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
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Produits périmés ou bientôt périmés : consultation, export, étiquettes, traçabilité et
/// retrait des lots périmés du stock comme une PERTE.
/// </summary>
public partial class ExpiriesViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the full result of the last load; ApplyFilter reads only from this list, so rows
    /// reflect the database as of the last LoadAsync.
    /// </summary>
    private List<LotStockRow> _all = new();

    [ObservableProperty]
    private ObservableCollection<string> _categories = new();

    [ObservableProperty]
    private ObservableCollection<ExpiryRowViewModel> _rows = new();

    [ObservableProperty]
    private int _selectedStatusIndex;

    [ObservableProperty]
    private int _selectedPeriodIndex;

    [ObservableProperty]
    private string? _selectedCategory;

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private string _soonCountDisplay = "0";

    [ObservableProperty]
    private string _soonValueDisplay = "0 FCFA";

    [ObservableProperty]
    private string _expiredValueDisplay = "0 FCFA";

    [ObservableProperty]
    private string _expiredCountDisplay = "0 lot";

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isError;

    [ObservableProperty]
    private bool _isEmpty = true;

    /// <summary>
    /// Position 0 disables the status filter; the other labels are compared as text with
    /// LotStockRow.Status, so they must match the status strings the query returns.
    /// </summary>
    public static readonly string[] StatusOptions =
        { "Tous les statuts", "Périmé", "Bientôt périmé", "Valide", "À régulariser" };

    /// <summary>
    /// These positions are matched by index in ApplyFilter's switch, so reordering the array
    /// changes which filter applies.
    /// </summary>
    public static readonly string[] PeriodOptions =
        { "Toutes les dates", "Périmés", "Dans les 7 jours", "Dans les 30 jours", "Dans les 90 jours" };

    public string[] Statuses => StatusOptions;
    public string[] Periods => PeriodOptions;

    /// <summary>
    /// False when nobody is logged in.
    /// </summary>
    public bool CanManage => CurrentSession.CurrentUser?.CanAdjustStock ?? false;
    /// <summary>
    /// Recomputed on each read; rows raise the notification through their SelectionChanged handler.
    /// </summary>
    public bool HasSelection => Rows.Any(r => r.IsSelected);

    public string PolicyText =>
        $"Vente d'un lot périmé : {ExpiredLotPolicy.Label(AppConfig.ExpiredLotPolicy)} • alerte {AppConfig.ExpiryAlertDays} jours avant (réglages : Articles > Catalogue)";

    /// <summary>Demande un motif ; null = annulé.</summary>
    public Func<string, Task<string?>>? AskReasonAsync { get; set; }
    /// <summary>Code admin d'autorisation — null = refusé.</summary>
    public Func<string, Task<User?>>? RequestAdminAuthorizationAsync { get; set; }
    /// <summary>Les shells branchent l'export Excel / PDF.</summary>
    public Func<IReadOnlyList<LotStockRow>, Task>? ExportExcelAsync { get; set; }
    public Func<IReadOnlyList<LotStockRow>, Task>? ExportPdfAsync { get; set; }
    /// <summary>Les shells branchent l'impression d'étiquettes.</summary>
    public Func<IReadOnlyList<LotStockRow>, Task>? PrintLabelsAsync { get; set; }
    /// <summary>Les shells affichent la traçabilité d'un lot.</summary>
    public Func<string, Task>? ShowTraceAsync { get; set; }

    public event Action? DataChanged;

    public async Task LoadAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // Lots are evaluated against today's date at load time.
            _all = await LotQueryService.GetStockLotsAsync(db, DateTime.Today, false);

            // The summary figures cover every loaded lot and ignore the active filters.
            var soon = _all.Where(r => r.Status == "Bientôt périmé").ToList();
            var expired = _all.Where(r => r.Status == "Périmé").ToList();

            SoonCountDisplay = soon.Count.ToString("N0");
            SoonValueDisplay = AppConfig.FormatAmount(soon.Sum(r => r.Value));
            ExpiredValueDisplay = AppConfig.FormatAmount(expired.Sum(r => r.Value));
            ExpiredCountDisplay = $"{expired.Count:N0} lot(s) périmé(s)";

            // Keeps the user's category across reloads if it still exists. If the last lot of that
            // category was removed, the selection falls back to the first entry, "Toutes les
            // catégories".
            var previous = SelectedCategory;
            Categories = new ObservableCollection<string>(
                new[] { "Toutes les catégories" }
                    .Concat(_all.Select(r => r.Categorie).Distinct().OrderBy(c => c)));
            SelectedCategory = Categories.Contains(previous ?? string.Empty) ? previous : Categories[0];

            // Needed even after setting SelectedCategory, because assigning an unchanged value
            // raises no change callback while _all has been replaced.
            ApplyFilter();
            // Both values come from configuration and session rather than from fields, so they are
            // re-announced explicitly.
            OnPropertyChanged(nameof(PolicyText));
            OnPropertyChanged(nameof(CanManage));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpiriesViewModel.LoadAsync");
            Show("Chargement impossible : " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Every filter change rebuilds Rows from new row objects, so any ticked checkboxes are
    /// cleared.
    /// </summary>
    partial void OnSelectedStatusIndexChanged(int value) => ApplyFilter();

    partial void OnSelectedPeriodIndexChanged(int value) => ApplyFilter();

    partial void OnSelectedCategoryChanged(string? value) => ApplyFilter();

    partial void OnSearchChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        IEnumerable<LotStockRow> filtered = _all;
        if (SelectedStatusIndex > 0)
        {
            string status = StatusOptions[SelectedStatusIndex];
            filtered = filtered.Where(r => r.Status == status);
        }
        if (!string.IsNullOrEmpty(SelectedCategory) && SelectedCategory != "Toutes les catégories")
        {
            string category = SelectedCategory;
            filtered = filtered.Where(r => r.Categorie == category);
        }
        // Index 1 keeps lots past their date. Indices 2 to 4 are cumulative windows starting
        // today, so a lot with 5 days left appears under 7, 30 and 90 days alike.
        filtered = SelectedPeriodIndex switch
        {
            1 => filtered.Where(r => r.DaysLeft is < 0),
            2 => filtered.Where(r => r.DaysLeft is >= 0 and <= 7),
            3 => filtered.Where(r => r.DaysLeft is >= 0 and <= 30),
            4 => filtered.Where(r => r.DaysLeft is >= 0 and <= 90),
            _ => filtered
        };
        // The match is a case-insensitive substring test on lot number, article or reference; a
        // blank search keeps every row.
        string term = Search.Trim().ToLowerInvariant();
        if (term.Length > 0)
        {
            filtered = filtered.Where(r =>
                r.Numero.ToLowerInvariant().Contains(term) ||
                r.Article.ToLowerInvariant().Contains(term) ||
                r.Reference.ToLowerInvariant().Contains(term));
        }

        var list = filtered.Select(r =>
        {
            var vm = new ExpiryRowViewModel(r);
            // Each new row reports checkbox changes so the bound HasSelection state stays current.
            vm.SelectionChanged += () => OnPropertyChanged(nameof(HasSelection));
            return vm;
        }).ToList();
        Rows = new ObservableCollection<ExpiryRowViewModel>(list);
        IsEmpty = list.Count == 0;
        // Rows was replaced wholesale, so the selection state changed even though no checkbox
        // event fired.
        OnPropertyChanged(nameof(HasSelection));
    }

    private void Show(string message, bool error = false)
    {
        Message = message;
        IsError = error;
    }

    /// <summary>
    /// Only rows that pass the current filters can be returned, since hidden lots are not in Rows.
    /// </summary>
    private List<LotStockRow> Selected() =>
        Rows.Where(r => r.IsSelected).Select(r => r.Row).ToList();

    [RelayCommand]
    private void SelectExpired()
    {
        // Replaces the whole selection among visible rows: expired lots get ticked and all others
        // are unticked.
        foreach (var row in Rows)
            row.IsSelected = row.Status == "Périmé";
    }

    /// <summary>Retire les lots cochés du stock comme perte.</summary>
    [RelayCommand]
    private async Task RemoveExpiredAsync()
    {
        User? user = CurrentSession.CurrentUser;
        var selected = Selected();
        // Permission is checked before the selection, so an unauthorized user gets this message
        // even with nothing ticked.
        if (user == null || !CanManage)
        {
            Show("Votre profil ne permet pas de retirer du stock.", error: true);
            return;
        }
        if (selected.Count == 0)
        {
            Show("Cochez les lots à retirer du stock.", error: true);
            return;
        }
        // Valued at the lots' stock value; reported in the final message, which is reached only
        // when every lot was removed.
        decimal total = selected.Sum(r => r.Value);
        string? reason = AskReasonAsync == null
            ? null
            : await AskReasonAsync($"Retirer du stock {selected.Count} lot(s) ({Qty.Format(selected.Sum(r => r.Quantity))} unité(s), {AppConfig.FormatAmount(total)} au PUMP) : perte — produit périmé. Opération définitive.");
        // A null prompt delegate or a blank answer cancels silently.
        if (string.IsNullOrWhiteSpace(reason)) return;

        int done = 0;
        // Declared outside the loop so that, once an admin authorizes, every later lot's request
        // carries that admin's id.
        int? authorizedBy = null;
        foreach (var row in selected)
        {
            // Sortie par ce lot précis, pour toute sa quantité restante.
            var request = new StockAdjustmentRequest
            {
                ProductId = row.ProductId,
                VariantId = row.VariantId,
                Ajouter = false,
                Quantite = row.Quantity,
                Motif = "Perte — produit périmé",
                Commentaire = $"Lot {row.Numero} périmé le {row.ExpirationDisplay} — {reason.Trim()}",
                Lots = new List<LotPick> { LotPick.Existing(row.LotId, row.Quantity) },
                AutoriseParUserId = authorizedBy
            };
            // Retries the same lot until it succeeds or fails. An authorization-required error
            // obtains an admin and retries with AutoriseParUserId set. Each attempt uses its own
            // context.
            while (true)
            {
                try
                {
                    await using var db = new AppDbContext();
                    await StockAdjustmentService.AdjustAsync(request, user, db);
                    done++;
                    break;
                }
                catch (StockAdjustmentAuthorizationRequiredException ex)
                {
                    User? admin = RequestAdminAuthorizationAsync == null ? null : await RequestAdminAuthorizationAsync(ex.Message);
                    if (admin is null)
                    {
                        // Processing stops at the refused lot. Lots already adjusted stay removed,
                        // and the reload shows what remains.
                        Show($"{done} lot(s) retiré(s). {ex.Message} Le retrait du lot {row.Numero} n'a pas été autorisé.", error: true);
                        await LoadAsync();
                        DataChanged?.Invoke();
                        return;
                    }
                    authorizedBy = admin.Id;
                    request.AutoriseParUserId = admin.Id;
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
                {
                    Show($"{done} lot(s) retiré(s). Lot {row.Numero} : {ex.Message}", error: true);
                    await LoadAsync();
                    DataChanged?.Invoke();
                    return;
                }
            }
        }
        // The reload comes first so the rows drop the removed lots before the success message
        // appears.
        await LoadAsync();
        Show($"{done} lot(s) retiré(s) du stock (perte — produit périmé, {AppConfig.FormatAmount(total)} au PUMP).");
        DataChanged?.Invoke();
    }

    [RelayCommand]
    private async Task ExportToExcelAsync()
    {
        // Exports the rows currently visible after filtering, ticked or not.
        if (ExportExcelAsync != null)
            await ExportExcelAsync(Rows.Select(r => r.Row).ToList());
    }

    [RelayCommand]
    private async Task ExportToPdfAsync()
    {
        if (ExportPdfAsync != null)
            await ExportPdfAsync(Rows.Select(r => r.Row).ToList());
    }

    [RelayCommand]
    private async Task PrintLabels()
    {
        // Unlike the export commands, label printing uses only the ticked lots.
        var selected = Selected();
        if (selected.Count == 0)
        {
            Show("Cochez les lots dont imprimer les étiquettes.", error: true);
            return;
        }
        if (PrintLabelsAsync != null)
            await PrintLabelsAsync(selected);
    }

    /// <summary>Traçabilité d'un lot : celui choisi, sinon le numéro saisi dans la recherche.</summary>
    [RelayCommand]
    private async Task Trace(ExpiryRowViewModel? row)
    {
        // A chosen row takes precedence over the search box; with no row, the trimmed search text
        // is used as the lot number.
        string? numero = row?.Numero ?? Search.Trim();
        if (string.IsNullOrWhiteSpace(numero))
        {
            Show("Saisissez un numéro de lot dans la recherche, ou choisissez un lot.", error: true);
            return;
        }
        if (ShowTraceAsync != null)
            await ShowTraceAsync(numero);
    }
}
