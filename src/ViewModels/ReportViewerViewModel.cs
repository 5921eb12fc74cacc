/*
 * Drives a report viewer screen. It turns the period, as-of date, comparison and per-report filter
 * choices into ReportParameters, then hands them with a fresh database context to the report
 * definition and ReportEngine. The results come back as bindable cards, chart, blocks, cross-check
 * and one page of formatted rows. LoadAsync computes totals and row count, then fetches page 1;
 * paging, sorting and page-size changes only refetch a page, reusing _totals and the search text
 * frozen in _currentSearch. The counters _loadVersion and _pageVersion let later calls discard
 * results of earlier ones that finish late, and property-change hooks start loads themselves
 * except while InitializeAsync holds _loadingFilters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Visionneuse d'un rapport : filtres, cartes, graphique, tableau paginé,
    /// vérification croisée, favoris, exports et impression.
    ///
    /// Tout passe par le moteur <see cref="ReportEngine"/> ; cette classe ne
    /// s'occupe que de l'interface. La recherche, le tri et la pagination relancent
    /// une requête côté base (COUNT + page), d'où la réactivité sur de gros volumes.
    ///
    /// Chaque lancement de calcul porte un numéro de version : quand l'opérateur
    /// change de filtre ou de page alors qu'un calcul est encore en cours, le
    /// résultat de l'ancien calcul est jeté au lieu d'écraser le nouveau.
    /// </summary>
    public partial class ReportViewerViewModel : ViewModelBase
    {
        /// <summary>
        /// Indexes into ReportPeriod.Options: the custom index makes the start and end pickers
        /// apply, and the fiscal index makes BuildParametersAsync look up the current fiscal year
        /// in the database.
        /// </summary>
        private const int CustomPeriodIndex = 8;
        private const int FiscalPeriodIndex = 7;

        private readonly ReportsViewModel _host;
        private readonly Func<AppDbContext> _contextFactory;
        private readonly User _user;
        /// <summary>
        /// Created for each export, then disposed and set back to null in the export's finally
        /// block, so CancelExport does nothing when no export is running.
        /// </summary>
        private System.Threading.CancellationTokenSource? _exportCancel;
        /// <summary>
        /// Set while InitializeAsync applies replayed settings, so the change hooks below do not
        /// start a load for every property it sets; InitializeAsync then loads once at the end.
        /// </summary>
        private bool _loadingFilters;
        /// <summary>
        /// Incremented by each LoadAsync call; a load whose captured number no longer matches has
        /// been superseded and throws away its results.
        /// </summary>
        private int _loadVersion;
        /// <summary>
        /// Incremented by each page fetch, so a slower page request cannot overwrite rows from a
        /// newer one.
        /// </summary>
        private int _pageVersion;

        public ReportDefinition Definition { get; }
        public string Title => Definition.Name;
        public string Description => Definition.Description;

        /// <summary>Le sélecteur de période s'applique aux rapports qui en dépendent. Un rapport "à une date" (stocks) utilise son propre réglage de date.</summary>
        public bool ShowPeriod => Definition.UsesPeriod && !Definition.IsAsOfDate;

        /// <summary>Date de référence pour les rapports "à un instant donné".</summary>
        public bool ShowAsOfDate => Definition.IsAsOfDate;

        /// <summary>Comparaison avec la période précédente : seulement sur les rapports chronologiques.</summary>
        public bool ShowCompare => Definition.IsChronological;
        public string[] PeriodOptions => ReportPeriod.Options;
        public int[] PageSizes => ReportEngine.PageSizes;
        public string CurrencyNote => "Montants en " + AppConfig.Currency;

        /// <summary>Filtres propres au rapport (articles / clients).</summary>
        public ObservableCollection<ReportFilterViewModel> Filters { get; } = [];

        public ObservableCollection<ReportCard> Cards { get; } = [];
        public ObservableCollection<ReportBlock> Blocks { get; } = [];
        public ObservableCollection<ReportRow> Rows { get; } = [];

        [ObservableProperty] private IReadOnlyList<ReportColumn> _columns = Array.Empty<ReportColumn>();
        /// <summary>
        /// Starts on option 3 of PeriodOptions; InitializeAsync replaces it when replayed
        /// parameters are given.
        /// </summary>
        [ObservableProperty] private int _selectedPeriodIndex = 3;
        /// <summary>
        /// The custom range defaults to the 30 days ending now and only feeds the parameters while
        /// IsCustomPeriod is true.
        /// </summary>
        [ObservableProperty] private DateTimeOffset? _customStart = DateTimeOffset.Now.AddDays(-30);
        [ObservableProperty] private DateTimeOffset? _customEnd = DateTimeOffset.Now;

        /// <summary>Date de référence pour les rapports à un instant donné (par défaut : aujourd'hui).</summary>
        [ObservableProperty] private DateTimeOffset? _asOfDate = DateTimeOffset.Now;
        [ObservableProperty] private bool _isCustomPeriod;
        [ObservableProperty] private bool _compare;
        [ObservableProperty] private ReportChart? _chart;
        [ObservableProperty] private bool _hasChart;
        [ObservableProperty] private bool _hasCards;
        [ObservableProperty] private bool _hasBlocks;
        [ObservableProperty] private string _periodText = string.Empty;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string? _sortKey;
        [ObservableProperty] private bool _sortDescending;
        [ObservableProperty] private int _pageSize = 25;
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _totalPages = 1;
        [ObservableProperty] private int _totalRows;
        [ObservableProperty] private string _pageInfo = string.Empty;
        [ObservableProperty] private bool _canGoPrevious;
        [ObservableProperty] private bool _canGoNext;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isEmpty;
        [ObservableProperty] private bool _hasRows;
        [ObservableProperty] private string _emptyMessage = "Aucune donnée sur cette période";
        [ObservableProperty] private bool _hasCheck;
        [ObservableProperty] private bool _checkOk;
        [ObservableProperty] private string _checkMessage = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private bool _hasError;
        [ObservableProperty] private bool _isFavorite;
        [ObservableProperty] private bool _isExporting;
        [ObservableProperty] private string _exportProgressText = string.Empty;

        /// <summary>
        /// Derived from IsFavorite; OnIsFavoriteChanged raises its change notification.
        /// </summary>
        public string FavoriteLabel => IsFavorite ? "★ Dans les favoris" : "☆ Ajouter aux favoris";

        /// <summary>
        /// Totals from the last load that was still current; every later page uses them for its
        /// total row, so paging never recomputes totals.
        /// </summary>
        private ReportTotals _totals = new();
        /// <summary>
        /// Copy of SearchText taken at load time; page fetches and exports use it, so text typed
        /// without running Search does not change what paging or exporting returns.
        /// </summary>
        private string _currentSearch = string.Empty;

        public ReportViewerViewModel(ReportsViewModel host, ReportDefinition definition, User user, Func<AppDbContext> contextFactory)
        {
            _host = host;
            Definition = definition;
            _user = user;
            _contextFactory = contextFactory;
            // The filter list is fixed for this user at construction; its options are only filled
            // in later by InitializeAsync.
            foreach (ReportFilterDefinition filter in definition.Filters(user))
            {
                Filters.Add(new ReportFilterViewModel(filter));
            }
        }

        /// <summary>Charge les listes de filtres, applique les paramètres rejoués puis affiche le rapport.</summary>
        public async Task InitializeAsync(ReportParameters? initial, bool isFavorite)
        {
            IsFavorite = isFavorite;
            _loadingFilters = true;
            try
            {
                // One context serves all the option queries for every filter.
                await using AppDbContext db = _contextFactory();
                foreach (ReportFilterViewModel filter in Filters)
                {
                    foreach (ReportFilterOption option in await ReportEngine.FilterOptionsAsync(filter.Definition, db, _user))
                    {
                        filter.Options.Add(option);
                    }
                    // A replayed value is used whenever the key is present; otherwise the filter's
                    // default applies, which matches BuildParametersAsync leaving empty values
                    // out.
                    filter.SetValue(initial != null && initial.Filters.ContainsKey(filter.Definition.Key)
                        ? initial.Get(filter.Definition.Key)
                        : filter.Definition.DefaultValue);
                }
                if (initial != null)
                {
                    Compare = initial.Compare && ShowCompare;
                    // Dates are copied only for a custom period or an as-of report. The as-of date
                    // is the replayed end clamped to today, so a saved end in the future becomes
                    // today.
                    if (initial.PeriodIndex == CustomPeriodIndex || Definition.IsAsOfDate)
                    {
                        CustomStart = new DateTimeOffset(initial.Start.Date);
                        CustomEnd = new DateTimeOffset(initial.End.Date);
                        AsOfDate = new DateTimeOffset(initial.End.Date > DateTime.Today ? DateTime.Today : initial.End.Date);
                    }
                    // Set after the dates; with _loadingFilters raised, the hook only updates
                    // IsCustomPeriod and starts no load.
                    SelectedPeriodIndex = initial.PeriodIndex;
                }
                // Set explicitly because the change hook does not run when the index keeps its
                // current value, for example when no parameters are replayed.
                IsCustomPeriod = SelectedPeriodIndex == CustomPeriodIndex;
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the report still loads below with whatever
                // settings were applied.
                LoggerService.LogException(ex, "ReportViewerViewModel.InitializeAsync");
            }
            finally
            {
                _loadingFilters = false;
            }
            // Outside the try block, so load errors reach LoadAsync's own handling and are shown
            // to the user.
            await LoadAsync();
        }

        /// <summary>Paramètres correspondant à l'état actuel de la visionneuse (pour la sauvegarde comme favori).</summary>
        public async Task<ReportParameters> BuildParametersAsync(AppDbContext db)
        {
            ReportParameters parameters;
            // An as-of report resolves as a custom range whose start and end are both the as-of
            // date, or today when none is set.
            if (Definition.IsAsOfDate)
            {
                DateTime date = AsOfDate?.DateTime.Date ?? DateTime.Today;
                parameters = ReportPeriod.Resolve(CustomPeriodIndex, date, date, null);
            }
            else
            {
                // The fiscal year is queried only when the fiscal option is selected; otherwise
                // null is passed.
                FiscalYear? fiscalYear = SelectedPeriodIndex == FiscalPeriodIndex ? await ReportPeriod.CurrentFiscalYearAsync(db) : null;
                parameters = ReportPeriod.Resolve(SelectedPeriodIndex, CustomStart?.DateTime, CustomEnd?.DateTime, fiscalYear);
            }
            // Comparison is dropped for reports that are not chronological, even if it was left
            // on.
            parameters.Compare = Compare && ShowCompare;
            foreach (ReportFilterViewModel filter in Filters)
            {
                // Empty filter values are omitted, so their keys are absent and a replay falls
                // back to the default.
                if (!string.IsNullOrEmpty(filter.Value))
                {
                    parameters.Filters[filter.Definition.Key] = filter.Value!;
                }
            }
            return parameters;
        }

        [RelayCommand]
        private Task Refresh() => LoadAsync();

        /// <summary>Recalcule cartes, graphique et tableau. Idempotent et sûr en cas de double appel.</summary>
        public async Task LoadAsync()
        {
            // The version is claimed before any await, so any later call, even one that finishes
            // first, supersedes this one.
            int version = ++_loadVersion;
            IsLoading = true;
            HasError = false;
            try
            {
                // This check runs on every load. An UnauthorizedAccessException from any step
                // shows its own message, while other exceptions get a prefix.
                ReportCatalog.EnsureAllowed(Definition, _user);
                await using AppDbContext db = _contextFactory();
                ReportContext context = new(db, _user, await BuildParametersAsync(db));
                await Definition.PrepareAsync(context);
                PeriodText = Definition.PeriodText(context);
                _currentSearch = SearchText;

                // When the definition reports a missing parameter, all queries are skipped and
                // that message becomes the empty-state text.
                string? missing = Definition.MissingParameter(context);
                IReadOnlyList<ReportColumn> columns = Definition.Columns(context);
                ReportTotals totals = missing == null ? await ReportEngine.TotalsAsync(Definition, context, _currentSearch) : new ReportTotals();
                IReadOnlyList<ReportCard> cards = missing == null ? await Definition.CardsAsync(context, totals) : Array.Empty<ReportCard>();
                ReportChart? chart = missing == null ? await Definition.ChartAsync(context) : null;
                IReadOnlyList<ReportBlock> blocks = missing == null ? await Definition.BlocksAsync(context) : Array.Empty<ReportBlock>();
                // The cross-check runs only when no search is active, because the totals passed to
                // it were computed with the search text; otherwise HasCheck becomes false.
                ReportCheck? check = missing == null && string.IsNullOrWhiteSpace(_currentSearch)
                    ? await Definition.CheckAsync(context, totals) : null;
                string emptyMessage = missing ?? await Definition.EmptyMessageAsync(context);

                // Every query has finished before any bound collection changes, so a superseded
                // load returns here and leaves the display alone, with IsLoading left for the
                // newer load to clear.
                if (version != _loadVersion)
                {
                    return;
                }
                _totals = totals;
                Columns = columns;
                Cards.Clear();
                foreach (ReportCard card in cards)
                {
                    Cards.Add(card);
                }
                HasCards = Cards.Count > 0;
                Blocks.Clear();
                foreach (ReportBlock block in blocks)
                {
                    Blocks.Add(block);
                }
                HasBlocks = Blocks.Count > 0;
                Chart = chart;
                HasChart = chart != null && !chart.IsEmpty;
                HasCheck = check != null;
                CheckOk = check?.Ok ?? false;
                CheckMessage = check?.Message ?? string.Empty;
                EmptyMessage = emptyMessage;
                TotalRows = totals.RowCount;
                // A full load always restarts on page 1, and no hook on CurrentPage fires a second
                // fetch.
                CurrentPage = 1;
                // Passes this load's version so the page is dropped if a newer load began
                // meanwhile.
                await LoadPageAsync(context, version);
            }
            catch (Exception ex)
            {
                // A superseded load's failure is ignored without logging, so it cannot show an
                // error over the newer result.
                if (version != _loadVersion)
                {
                    return;
                }
                LoggerService.LogException(ex, "ReportViewerViewModel.LoadAsync (" + Definition.Id + ")");
                ErrorMessage = ex is UnauthorizedAccessException ? ex.Message : "Le rapport n'a pas pu être calculé : " + ex.Message;
                HasError = true;
                Rows.Clear();
                HasRows = false;
                IsEmpty = false;
            }
            finally
            {
                // Only the latest load clears the spinner, so an older one finishing early does
                // not hide it while the newer one is still running.
                if (version == _loadVersion)
                {
                    IsLoading = false;
                }
            }
        }

        /// <summary>Recharge seulement la page courante (tri ou changement de page).</summary>
        private async Task LoadPageAsync()
        {
            try
            {
                await using AppDbContext db = _contextFactory();
                ReportContext context = new(db, _user, await BuildParametersAsync(db));
                await Definition.PrepareAsync(context);
                await LoadPageAsync(context, _loadVersion);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ReportViewerViewModel.LoadPageAsync (" + Definition.Id + ")");
            }
        }

        private async Task LoadPageAsync(ReportContext context, int version)
        {
            List<ReportRow> rows = [];
            // Claimed even when no query runs, which makes any page request still in flight stale.
            int pageVersion = ++_pageVersion;
            // No query is made when a parameter is missing or the count is zero; the table is then
            // cleared.
            if (Definition.MissingParameter(context) == null && TotalRows > 0)
            {
                ReportPage page = await ReportEngine.PageAsync(Definition, context, _currentSearch,
                    SortKey, SortDescending, CurrentPage, PageSize);
                // Re-checked after the page query so an outdated page is not shown over a newer
                // load or a newer page request.
                if (version != _loadVersion || pageVersion != _pageVersion)
                {
                    return;
                }
                // Row values are positional and match the order of Columns; each one is formatted
                // by its own column.
                rows.AddRange(page.Rows.Select(values => new ReportRow
                {
                    Cells = Columns.Select((column, i) => column.Format(values[i])).ToArray()
                }));
                // Each page ends with a total row when any column has a total. Its values come
                // from _totals and cover the whole result, not just this page, and the first cell
                // reads "Total" unless that column has its own total.
                if (Columns.Any(c => c.HasTotal))
                {
                    rows.Add(new ReportRow
                    {
                        IsTotal = true,
                        Cells = Columns.Select((column, i) => column.HasTotal
                            ? column.Format(_totals.Get(column.Key))
                            : (i == 0 ? "Total" : string.Empty)).ToArray()
                    });
                }
            }
            Rows.Clear();
            foreach (ReportRow row in rows)
            {
                Rows.Add(row);
            }
            HasRows = TotalRows > 0;
            IsEmpty = TotalRows == 0;
            // For example, 53 rows at 25 per page gives ceil(2.12) = 3 pages, and zero rows still
            // gives 1 page.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalRows / (double)PageSize));
            CanGoPrevious = CurrentPage > 1;
            CanGoNext = CurrentPage < TotalPages;
            // On page 3 of that example, from is 51 and to is min(75, 53) = 53, giving "Lignes 51
            // à 53 sur 53 — page 3 / 3".
            int from = TotalRows == 0 ? 0 : (CurrentPage - 1) * PageSize + 1;
            int to = Math.Min(CurrentPage * PageSize, TotalRows);
            PageInfo = TotalRows == 0
                ? "Aucune ligne"
                : $"Lignes {from:N0} à {to:N0} sur {TotalRows:N0} — page {CurrentPage} / {TotalPages}";
        }

        [RelayCommand]
        private Task Search() => LoadAsync();

        [RelayCommand]
        private async Task NextPage()
        {
            // Stops at the last page; otherwise the page number moves by one and only that page is
            // fetched.
            if (CurrentPage >= TotalPages)
            {
                return;
            }
            CurrentPage++;
            await LoadPageAsync();
        }

        [RelayCommand]
        private async Task PreviousPage()
        {
            if (CurrentPage <= 1)
            {
                return;
            }
            CurrentPage--;
            await LoadPageAsync();
        }

        /// <summary>Tri d'une colonne : nombres décroissants par défaut, libellés croissants.</summary>
        public async Task SortByAsync(string key)
        {
            // Sorting the same column again flips the direction. A new column sorts descending if
            // numeric, and ascending if it holds text or its key is not found.
            if (SortKey == key)
            {
                SortDescending = !SortDescending;
            }
            else
            {
                SortKey = key;
                SortDescending = Columns.FirstOrDefault(c => c.Key == key)?.IsNumeric ?? false;
            }
            // Back to the first page, since the earlier position means nothing under the new
            // order.
            CurrentPage = 1;
            await LoadPageAsync();
        }

        [RelayCommand]
        private Task ExportPdf() => ExportAsync("PDF", print: false);

        [RelayCommand]
        private Task ExportExcel() => ExportAsync("Excel", print: false);

        [RelayCommand]
        private Task Print() => ExportAsync("PDF", print: true);

        [RelayCommand]
        private void CancelExport() => _exportCancel?.Cancel();

        private async Task ExportAsync(string format, bool print)
        {
            // One export at a time; a second request while one is running returns without doing
            // anything.
            if (IsExporting)
            {
                return;
            }
            IsExporting = true;
            ExportProgressText = "Préparation du rapport…";
            _exportCancel = new CancellationTokenSource();
            try
            {
                await using AppDbContext db = _contextFactory();
                ReportContext context = new(db, _user, await BuildParametersAsync(db));
                // Progress<T> posts each update through the synchronization context captured at
                // construction, so the text updates where the view model was called.
                IProgress<string> progress = new Progress<string>(text => ExportProgressText = text);
                // The export uses the frozen search text and the current sort, and is not limited
                // to the page on screen.
                GeneratedReport report = await ReportExportService.ExportAsync(Definition, context, format,
                    progress, _exportCancel.Token, _currentSearch, SortKey, SortDescending);
                await _host.OnReportGeneratedAsync(report, print);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends with a notice instead of an error dialog.
                _host.Notify("Génération annulée : aucun fichier n'a été créé.");
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ReportViewerViewModel.ExportAsync (" + Definition.Id + ")");
                // The error dialog appears only if the host supplies a message delegate; otherwise
                // the failure is only logged.
                if (_host.ShowMessageAsync != null)
                {
                    await _host.ShowMessageAsync("Le rapport n'a pas pu être généré : " + ex.Message);
                }
            }
            finally
            {
                // The reset always runs, so the export commands work again after success,
                // cancellation or failure.
                _exportCancel?.Dispose();
                _exportCancel = null;
                IsExporting = false;
            }
        }

        [RelayCommand]
        private async Task ToggleFavorite()
        {
            try
            {
                await using AppDbContext db = _contextFactory();
                ReportParameters parameters = await BuildParametersAsync(db);
                // The current settings are stored as JSON, and the returned flag, not a local
                // toggle, decides IsFavorite before the host refreshes its list.
                IsFavorite = await ReportStorageService.ToggleFavoriteAsync(db, _user, Definition.Id, parameters.ToJson());
                await _host.ReloadFavoritesAsync();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ReportViewerViewModel.ToggleFavorite");
            }
        }

        [RelayCommand]
        private void Back() => _host.CloseViewer();

        partial void OnSelectedPeriodIndexChanged(int value)
        {
            // Kept in sync here so the custom date pickers show or hide at once, even while
            // filters are still loading.
            IsCustomPeriod = value == CustomPeriodIndex;
            if (!_loadingFilters)
            {
                _ = LoadAsync();
            }
        }

        partial void OnCustomStartChanged(DateTimeOffset? value)
        {
            // Date changes reload only for a custom period, since other periods ignore these
            // dates.
            if (!_loadingFilters && IsCustomPeriod) _ = LoadAsync();
        }

        partial void OnCustomEndChanged(DateTimeOffset? value)
        {
            if (!_loadingFilters && IsCustomPeriod) _ = LoadAsync();
        }

        partial void OnAsOfDateChanged(DateTimeOffset? value)
        {
            // Reloads only for as-of reports, the only ones that read this date.
            if (!_loadingFilters && ShowAsOfDate) _ = LoadAsync();
        }

        partial void OnCompareChanged(bool value)
        {
            if (!_loadingFilters) _ = LoadAsync();
        }

        partial void OnPageSizeChanged(int value)
        {
            // A new page size goes back to page 1 and fetches only that page; totals and row count
            // are unchanged, and the page count is recomputed in LoadPageAsync.
            CurrentPage = 1;
            if (!_loadingFilters) _ = LoadPageAsync();
        }

        partial void OnIsFavoriteChanged(bool value)
        {
            OnPropertyChanged(nameof(FavoriteLabel));
        }
    }
}
