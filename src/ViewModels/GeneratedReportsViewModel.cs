/*
 * Backs a paged, filterable history of generated reports, always starting from the query
 * ReportStorageService.Visible returns for the current user. InitializeAsync fills the report-name
 * and user filter lists while a flag blocks the reload that each filter change would otherwise
 * start, then loads once. After that, every filter change goes back to page 1 and reloads, and the
 * paging commands move one page and reload. Actions on the selected row are handed to the host
 * ReportsViewModel, except delete, which calls storage directly after an optional confirmation.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Onglet « Rapports générés » : historique et actions sur les sorties des rapports.
/// Une ligne = la photographie d'une génération.
/// </summary>
public partial class GeneratedReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Rows per page, for example 31 matching reports give Ceiling(31 / 15) = 3 pages.
    /// </summary>
    private const int PageSize = 15;

    private readonly ReportsViewModel _host;
    private readonly Func<AppDbContext> _contextFactory;
    private readonly User _user;
    /// <summary>
    /// True only while InitializeAsync fills the options, so Reload ignores filter changes made
    /// during that time.
    /// </summary>
    private bool _initializing;

    public string[] PeriodOptions => PeriodFilter.Labels;
    public bool IsAdmin => _user.IsAdmin;

    /// <summary>Confirmation avant une action destructive (supprimer).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public bool HasSelection => SelectedItem != null;
    public bool SelectionHasFile => SelectedItem?.FileExists ?? false;

    /// <summary>Fichier disparu : ouvrir, enregistrer sous et envoyer par mail sont inutiles, mais l'utilisateur doit savoir pourquoi.</summary>
    public bool SelectionFileMissing => SelectedItem is { FileExists: false };

    public ObservableCollection<GeneratedReport> Reports { get; } = [];
    public ObservableCollection<string> FormatOptions { get; } = ["Tous les formats", "PDF", "Excel"];
    public ObservableCollection<string> ReportOptions { get; } = ["Tous les rapports"];
    public ObservableCollection<FilterOption> UserOptions { get; } = [];

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _selectedFormatIndex;
    [ObservableProperty] private string _selectedReport = "Tous les rapports";
    /// <summary>
    /// The starting period is the fifth label of PeriodFilter.Labels, and PeriodFilter.Range gives
    /// its meaning.
    /// </summary>
    [ObservableProperty] private int _selectedPeriodIndex = 4;
    [ObservableProperty] private FilterOption? _selectedUser;
    [ObservableProperty] private GeneratedReport? _selectedItem;
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private string _pageInfo = string.Empty;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _canGoPrevious;
    [ObservableProperty] private bool _canGoNext;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public GeneratedReportsViewModel(
        ReportsViewModel host,
        User user,
        Func<AppDbContext> contextFactory)
    {
        _host = host;
        _user = user;
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Every filter setter goes through Reload, so a new filter always shows its first page.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Reload();
    partial void OnSelectedFormatIndexChanged(int value) => Reload();
    partial void OnSelectedReportChanged(string value) => Reload();
    partial void OnSelectedPeriodIndexChanged(int value) => Reload();
    partial void OnSelectedUserChanged(FilterOption? value) => Reload();

    /// <summary>
    /// The three selection flags are computed and have no backing field, so they must be raised
    /// here or bound buttons keep their old state.
    /// </summary>
    partial void OnSelectedItemChanged(GeneratedReport? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionHasFile));
        OnPropertyChanged(nameof(SelectionFileMissing));
        StatusMessage = value is { FileExists: false }
            ? "Le fichier de ce rapport n'existe plus dans le dossier des rapports : utilisez « Régénérer »."
            : string.Empty;
    }

    /// <summary>
    /// The load is started but not awaited, because property-change hooks are synchronous.
    /// </summary>
    private void Reload()
    {
        if (_initializing) return;
        CurrentPage = 1;
        _ = LoadAsync();
    }

    public async Task InitializeAsync()
    {
        _initializing = true;
        try
        {
            await using var db = _contextFactory();
            // Les rapports que l'utilisateur peut voir.
            var names = await ReportStorageService.Visible(db, _user)
                .Select(g => g.Nom)
                .Distinct()
                .OrderBy(n => n)
                .ToListAsync();
            // ReportOptions keeps "Tous les rapports" at index 0, and LoadAsync treats that entry
            // as no report filter.
            foreach (var name in names) ReportOptions.Add(name);

            // A null Id means no user filter, and non-admins only ever get this entry.
            UserOptions.Add(new FilterOption { Id = null, Label = "Tous les utilisateurs" });
            if (_user.IsAdmin)
            {
                var users = await db.Users.AsNoTracking().OrderBy(u => u.Nom).ToListAsync();
                foreach (var user in users)
                    UserOptions.Add(new FilterOption { Id = user.Id, Label = user.Nom });
            }

            // This would normally start a load, but _initializing blocks it.
            SelectedUser = UserOptions[0];
        }
        finally
        {
            _initializing = false;
        }

        // One load after the flag is cleared, so the list is built with every option already in
        // place.
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        try
        {
            await using var db = _contextFactory();
            var query = ReportStorageService.Visible(db, _user);

            // The search is trimmed and wrapped for LIKE on both name and period, for example
            // "vente" becomes "%vente%", and blank text applies no filter.
            var search = SearchText.Trim();
            if (search.Length > 0)
            {
                var pattern = $"%{search}%";
                query = query.Where(g =>
                    EF.Functions.Like(g.Nom, pattern) ||
                    EF.Functions.Like(g.Periode, pattern));
            }

            // Index 0 means all formats; otherwise the label itself ("PDF" or "Excel") is compared
            // with Format.
            if (SelectedFormatIndex > 0)
                query = query.Where(g => g.Format == FormatOptions[SelectedFormatIndex]);
            if (SelectedReport != ReportOptions[0] && !string.IsNullOrEmpty(SelectedReport))
                query = query.Where(g => g.Nom == SelectedReport);

            // A null start means no date filter; otherwise the range is half-open, from inclusive
            // and to exclusive, and to is expected whenever from is set.
            var (from, to) = PeriodFilter.Range(SelectedPeriodIndex);
            if (from.HasValue)
                query = query.Where(g => g.DateGeneration >= from.Value && g.DateGeneration < to!.Value);

            // The user filter only applies for admins, whatever SelectedUser holds.
            if (_user.IsAdmin && SelectedUser?.Id is int userId)
                query = query.Where(g => g.UserId == userId);

            // The count covers every match before paging, and TotalPages is at least 1; for
            // example, with 30 matches left while on page 3, TotalPages becomes 2 and the page is
            // clamped to 2.
            var total = await query.CountAsync();
            TotalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;

            // Sorting by Id after the date gives equal timestamps a fixed order, so Skip/Take
            // never repeat or drop rows between pages; page 2 skips 15.
            var items = await query
                .OrderByDescending(g => g.DateGeneration)
                .ThenByDescending(g => g.Id)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            // The bound collection is refilled in place, since the property has no setter.
            Reports.Clear();
            foreach (var item in items) Reports.Add(item);

            IsEmpty = total == 0;
            CanGoPrevious = CurrentPage > 1;
            CanGoNext = CurrentPage < TotalPages;
            PageInfo = total == 0
                ? "Aucun rapport généré"
                : $"{total:N0} rapport(s) — page {CurrentPage} / {TotalPages}";
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the list and page info keep their previous values.
            Services.LoggerService.LogException(ex, "GeneratedReportsViewModel.LoadAsync");
        }
    }

    [RelayCommand]
    private async Task NextPage()
    {
        if (CurrentPage >= TotalPages) return;
        CurrentPage++;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PreviousPage()
    {
        if (CurrentPage <= 1) return;
        CurrentPage--;
        await LoadAsync();
    }

    /// <summary>
    /// SelectedItem is passed as it is, even when null.
    /// </summary>
    [RelayCommand]
    private Task Open() => _host.OpenGeneratedAsync(SelectedItem);

    [RelayCommand]
    private async Task SaveAs()
    {
        var item = SelectedItem;
        // Nothing happens when the file is missing or the host has no save callback.
        if (item is { FileExists: true } && _host.SaveAsAsync != null)
            await _host.SaveAsAsync(item);
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Opening the folder does not require the file to still exist.
        if (SelectedItem is { } item) _host.OpenFolder?.Invoke(item.CheminFichier);
    }

    [RelayCommand]
    private void PrepareEmail()
    {
        var item = SelectedItem;
        if (item is not { FileExists: true }) return;

        _host.PrepareEmail(item);
        StatusMessage = "Le client de messagerie et le dossier du fichier sont ouverts : joignez le fichier au message.";
    }

    [RelayCommand]
    private async Task CopyPath()
    {
        // Requires a selection and a clipboard callback from the host.
        if (SelectedItem is not { } item || _host.CopyTextAsync == null) return;
        await _host.CopyTextAsync(item.CheminFichier);
        StatusMessage = "Chemin du fichier copié dans le presse-papiers.";
    }

    [RelayCommand]
    private async Task Regenerate()
    {
        // IsBusy keeps a second regeneration from starting while one is still running.
        if (SelectedItem is not { } item || IsBusy) return;
        IsBusy = true;
        StatusMessage = "Régénération du rapport avec les données actuelles…";
        try
        {
            var generated = await _host.RegenerateAsync(item);
            // Reloading with newest first shows the new row at the top of page 1 when the filters
            // match it.
            await LoadAsync();
            // A null result clears the progress message without reporting success.
            StatusMessage = generated == null
                ? string.Empty
                : $"Rapport régénéré le {generated.FormattedDate} : c'est une nouvelle photographie des données.";
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "GeneratedReportsViewModel.Regenerate");
            StatusMessage = "Le rapport n'a pas pu être régénéré : " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Delete()
    {
        var report = SelectedItem;
        if (report == null) return;

        // The view model's own confirmation wins over the host's, and if neither is set the
        // deletion goes ahead without asking.
        var confirm = ConfirmAsync ?? _host.ConfirmAsync;
        if (confirm != null &&
            !await confirm($"Supprimer le rapport « {report.Titre} » généré le {report.FormattedDate} ?\n" +
                           "Le fichier sera supprimé du dossier des rapports."))
            return;

        try
        {
            await using var db = _contextFactory();
            await ReportStorageService.DeleteAsync(db, _user, report.Id, true);
            // LoadAsync clamps the page, so deleting the only row of the last page moves back one
            // page.
            await LoadAsync();
            StatusMessage = "Rapport supprimé.";
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "GeneratedReportsViewModel.Delete");
            // The exception text is shown to the user as it is.
            StatusMessage = ex.Message;
        }
    }
}
