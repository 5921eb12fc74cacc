/*
 * Drives the register screen for miscellaneous expenses and receipts. Filter state held in
 * observable properties is turned into a MiscOperationFilter and sent to
 * MiscOperationQueryService. The returned rows are sorted and paged locally into Rows, and the
 * summary cards and tab counts are filled from the same result. Every filter setter goes through
 * ReloadFromFilters, which does nothing while _suspendReload is set or before InitializeAsync has
 * run. A side panel shows either an edit form or a detail view, and row actions call
 * MiscOperationService and then reload. Commands that need a picker, prompt or viewer delegate do
 * nothing when it is unset, while a missing ConfirmAsync usually lets the action go ahead without
 * asking.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Dépenses et recettes diverses — registre unifié
    /// :
    /// liste paginée avec recherche, filtres, tri, sélection groupée,
    /// exports, formulaire et panneau de détail.
    /// </summary>
    public partial class MiscOperationsViewModel : ViewModelBase
    {
        /// <summary>
        /// Set at the end of the first InitializeAsync run. Until then, filter changes start no
        /// load and the service Changed event is ignored.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// While true, ReloadFromFilters returns at once. This lets several filter properties be
        /// set in a row with a single reload afterwards, as ResetFilters and ShowRecurringDrafts
        /// do.
        /// </summary>
        private bool _suspendReload;
        /// <summary>
        /// Incremented by each LoadAsync call; only the latest call applies its results.
        /// </summary>
        private int _loadVersion;

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string? _loadError;
        [ObservableProperty] private string? _statusMessage;
        [ObservableProperty] private bool _isStatusError;
        [ObservableProperty] private int _recurringDraftsCount;

        /// <summary>
        /// Holds only the current page of _filtered. ApplyPage clears and refills it.
        /// </summary>
        public ObservableCollection<MiscOperationRow> Rows { get; } = new();

        /// <summary>
        /// Holds the full sorted result of the last load across all pages. Selection info, batch
        /// validation and exports read this list rather than Rows.
        /// </summary>
        private List<MiscOperationRow> _filtered = new();

        /// <summary>
        /// Positions matter: PeriodRange switches on the index. Index 5 is the custom range, and
        /// index 6 falls to the default branch, which has no bounds.
        /// </summary>
        public string[] PeriodOptions { get; } = { "Ce mois-ci", "Mois précédent", "Ce trimestre", "Cette année", "Année précédente", "Période personnalisée", "Tout l'historique" };
        /// <summary>
        /// BuildFilter maps indexes 1–3 to the status strings sent to the query. Index 0 applies no
        /// status filter.
        /// </summary>
        public string[] StatusOptions { get; } = { "Tous les statuts", "Brouillon", "Validée", "Annulée" };
        /// <summary>
        /// Index 1 keeps rows with an attachment, 2 keeps rows without one, and 0 keeps both.
        /// </summary>
        public string[] AttachmentOptions { get; } = { "Avec ou sans pièce", "Avec pièce jointe", "Sans pièce jointe" };
        public int[] PageSizes { get; } = { 10, 25, 50, 100 };

        /// <summary>
        /// The first entry has a null Id and stands for all accounts. InitializeAsync fills this
        /// list.
        /// </summary>
        public ObservableCollection<OdFilterOption> TreasuryFilters { get; } = new();
        /// <summary>
        /// Rebuilt by ReloadNatureFiltersAsync. Its first entry has a null Id and stands for all
        /// natures.
        /// </summary>
        public ObservableCollection<OdFilterOption> NatureFilters { get; } = new();

        [ObservableProperty] private string _sortiesDisplay = "0 FCFA";
        [ObservableProperty] private string _sortiesSub = string.Empty;
        [ObservableProperty] private string _entreesDisplay = "0 FCFA";
        [ObservableProperty] private string _entreesSub = string.Empty;
        [ObservableProperty] private string _netDisplay = "0 FCFA";
        /// <summary>
        /// Neutral grey, used when the net is zero. LoadAsync switches it to red or green based on
        /// the sign of the net.
        /// </summary>
        [ObservableProperty] private string _netColor = "#64748B";
        [ObservableProperty] private string _netSub = string.Empty;
        [ObservableProperty] private string _aTraiterDisplay = "0";
        [ObservableProperty] private string _aTraiterSub = string.Empty;

        /// <summary>
        /// Puce active :
        /// "Toutes", "Depense", "Recette", "Virement",
        /// "Ecriture" ou "Brouillons".
        /// </summary>
        [ObservableProperty] private string _selectedTab = "Toutes";
        /// <summary>
        /// These tab labels receive a count suffix in LoadAsync, for example "Dépenses (12)".
        /// </summary>
        [ObservableProperty] private string _tabAllLabel = "Toutes";
        [ObservableProperty] private string _tabDepensesLabel = "Dépenses";
        [ObservableProperty] private string _tabRecettesLabel = "Recettes";
        [ObservableProperty] private string _tabVirementsLabel = "Virements";
        [ObservableProperty] private string _tabEcrituresLabel = "Écritures manuelles";
        [ObservableProperty] private string _tabBrouillonsLabel = "Brouillons";

        /// <summary>
        /// Defaults to the first of the current month through today. PeriodRange reads these dates
        /// only when SelectedPeriodIndex is 5.
        /// </summary>
        [ObservableProperty] private DateTime? _customStart = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        [ObservableProperty] private DateTime? _customEnd = DateTime.Today;

        [ObservableProperty] private string _searchText = string.Empty;

        [ObservableProperty] private int _selectedPeriodIndex = 0;
        [ObservableProperty] private int _selectedStatusIndex = 0;
        [ObservableProperty] private int _selectedAttachmentIndex = 0;
        [ObservableProperty] private OdFilterOption? _selectedTreasuryFilter;
        [ObservableProperty] private OdFilterOption? _selectedNatureFilter;

        [ObservableProperty] private string _periodLabel = string.Empty;
        [ObservableProperty] private string _sortKey = "Date";
        [ObservableProperty] private bool _sortDescending = true;

        /// <summary>
        /// One-based. ApplyPage pulls it back into 1..pages whenever the list or the page size
        /// changes.
        /// </summary>
        [ObservableProperty] private int _currentPage = 1;
        [ObservableProperty] private int _pageSize = 25;
        [ObservableProperty] private string _pageInfo = string.Empty;
        [ObservableProperty] private bool _canPrevPage;
        [ObservableProperty] private bool _canNextPage;

        [ObservableProperty] private string _selectionInfo = string.Empty;
        [ObservableProperty] private bool _hasSelection;
        [ObservableProperty] private bool _hasSelectedDrafts;

        [ObservableProperty] private bool _isPanelOpen;
        /// <summary>
        /// When Form is set it takes precedence over Detail; see IsFormMode and IsDetailMode.
        /// </summary>
        [ObservableProperty] private MiscOperationFormViewModel? _form;
        [ObservableProperty] private MiscOperationDetailViewModel? _detail;

        /// <summary>
        /// The handler is posted to the UI thread, so the reload and its collection updates run
        /// there. Events raised before initialization are dropped.
        /// </summary>
        public MiscOperationsViewModel() {
            MiscOperationService.Changed += () => {
                Dispatcher.UIThread.Post(() => {
                    if (_initialized) {
                        _ = LoadAsync();
                    }
                });
            };
        }

        /// <summary>
        /// With no session user, CanUse and IsAdmin both come out true.
        /// </summary>
        private User? User => CurrentSession.CurrentUser;
        public bool CanUse => User is null || MiscOperationService.CanUse(User);
        public bool IsAdmin => User?.IsAdmin ?? true;
        public bool CanSeeAccounts => CanUse;

        /// <summary>
        /// These hooks are supplied by the view for dialogs, pickers and navigation. Commands check
        /// them for null before use.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        public Func<string, Task>? ShowMessageAsync { get; set; }
        public Func<string, string, Task<string?>>? PromptAsync { get; set; }
        public Func<string, Task<string?>>? PickExcelPathAsync { get; set; }
        public Func<string, Func<string, Task>, Task>? SavePdfAsync { get; set; }
        public Func<Task<List<string>?>>? PickFilesAsync { get; set; }
        public Func<string, Task>? OpenFileAsync { get; set; }
        public Func<Task>? OpenNaturesAsync { get; set; }
        public Func<Task>? OpenRecurrencesAsync { get; set; }
        public Func<Task>? OpenSettingsAsync { get; set; }
        public Func<Task<bool>>? ShowAddSupplierAsync { get; set; }
        public Action<string>? NavigateToModule { get; set; }
        /// <summary>
        /// Raised only when the panel goes from closed to open, not when its content is replaced.
        /// </summary>
        public event Action? PanelOpened;
        public event Action? OperationChanged;

        /// <summary>
        /// False while loading or after an error, so the empty state is not shown over the spinner
        /// or the error message.
        /// </summary>
        public bool IsEmpty { get { return !IsLoading && LoadError == null && _filtered.Count == 0; } }
        public bool HasRows { get { return _filtered.Count > 0; } }
        public string EmptyTitle { get { return HasActiveFilters ? "Aucune opération ne correspond aux filtres" : "Aucune opération sur cette période"; } }
        public string EmptyHint => !HasActiveFilters ? "Enregistrez une dépense, une recette, un virement interne ou une écriture manuelle avec « Nouvelle opération »." : "Modifiez la recherche ou les filtres, ou élargissez la période.";
        /// <summary>
        /// The period is not counted here. Narrowing only the dates therefore still gives "Aucune
        /// opération sur cette période".
        /// </summary>
        private bool HasActiveFilters => !string.IsNullOrWhiteSpace(SearchText) || SelectedStatusIndex > 0 || SelectedTreasuryFilter?.Id != null || SelectedNatureFilter?.Id != null || SelectedAttachmentIndex > 0 || SelectedTab != "Toutes";

        public bool IsTabAll => SelectedTab == "Toutes";
        public bool IsTabDepenses => SelectedTab == "Depense";
        public bool IsTabRecettes => SelectedTab == "Recette";
        public bool IsTabVirements => SelectedTab == "Virement";
        public bool IsTabEcritures => SelectedTab == "Ecriture";
        public bool IsTabBrouillons => SelectedTab == "Brouillons";

        [RelayCommand]
        private void SetTab(string tab) { SelectedTab = tab; }

        public bool IsCustomPeriod => SelectedPeriodIndex == 5;
        /// <summary>
        /// Goes back to page 1 because the new result may have fewer pages than the current page
        /// number.
        /// </summary>
        private void ReloadFromFilters() {
            if (_suspendReload || !_initialized) {
                return;
            }

            CurrentPage = 1;
            _ = LoadAsync();
        }

        /// <summary>
        /// Raises every IsTab flag, since any of them may have changed value.
        /// </summary>
        partial void OnSelectedTabChanged(string value) {
            OnPropertyChanged(nameof(IsTabAll));
            OnPropertyChanged(nameof(IsTabDepenses));
            OnPropertyChanged(nameof(IsTabRecettes));
            OnPropertyChanged(nameof(IsTabVirements));
            OnPropertyChanged(nameof(IsTabEcritures));
            OnPropertyChanged(nameof(IsTabBrouillons));
            ReloadFromFilters();
        }

        partial void OnSelectedPeriodIndexChanged(int value) {
            OnPropertyChanged(nameof(IsCustomPeriod));
            ReloadFromFilters();
        }

        /// <summary>
        /// A custom start or end date only reloads when the custom period is the active one.
        /// </summary>
        partial void OnCustomStartChanged(DateTime? value) {
            if (IsCustomPeriod) {
                ReloadFromFilters();
            }
        }

        partial void OnCustomEndChanged(DateTime? value) {
            if (IsCustomPeriod) {
                ReloadFromFilters();
            }
        }

        partial void OnSelectedStatusIndexChanged(int value) { ReloadFromFilters(); }
        partial void OnSelectedAttachmentIndexChanged(int value) { ReloadFromFilters(); }
        partial void OnSelectedTreasuryFilterChanged(OdFilterOption? value) { ReloadFromFilters(); }
        partial void OnSelectedNatureFilterChanged(OdFilterOption? value) { ReloadFromFilters(); }
        partial void OnSearchTextChanged(string value) { ReloadFromFilters(); }

        /// <summary>
        /// Changing the page size re-pages the list already loaded, without a new query.
        /// </summary>
        partial void OnPageSizeChanged(int value) {
            CurrentPage = 1;
            ApplyPage();
        }

        /// <summary>
        /// Both panel modes depend on Form and Detail together, so both are raised whenever either
        /// changes.
        /// </summary>
        partial void OnFormChanged(MiscOperationFormViewModel? value) {
            OnPropertyChanged(nameof(IsFormMode));
            OnPropertyChanged(nameof(IsDetailMode));
        }

        partial void OnDetailChanged(MiscOperationDetailViewModel? value) {
            OnPropertyChanged(nameof(IsFormMode));
            OnPropertyChanged(nameof(IsDetailMode));
        }

        [RelayCommand]
        private void ResetFilters() {
            // The period and the sort are left as they are. The flag mutes the per-property
            // reloads so that only one load runs, at the end.
            _suspendReload = true;
            SearchText = string.Empty;
            SelectedStatusIndex = 0;
            SelectedAttachmentIndex = 0;
            // Selects the "all" entry, or null if the lists have not been filled yet.
            SelectedTreasuryFilter = TreasuryFilters.FirstOrDefault();
            SelectedNatureFilter = NatureFilters.FirstOrDefault();
            SelectedTab = "Toutes";
            _suspendReload = false;
            ReloadFromFilters();
        }

        /// <summary>
        /// Returns inclusive date bounds for the selected period, and nulls when there is no limit.
        /// </summary>
        private (DateTime? Start, DateTime? End) PeriodRange() {
            DateTime today = DateTime.Today;
            DateTime monthStart = new(today.Year, today.Month, 1);
            switch (SelectedPeriodIndex) {
                case 0:
                    // End of month is the next month's start minus one day. In February of a leap
                    // year this gives the 1st to the 29th.
                    return (monthStart, monthStart.AddMonths(1).AddDays(-1));
                case 1:
                    // In January this gives December 1 to December 31 of the previous year.
                    return (monthStart.AddMonths(-1), monthStart.AddDays(-1));
                case 2:
                    // Rounds the month down to its quarter start. For August: (8-1)/3*3+1 = 7,
                    // which gives July 1 to September 30.
                    DateTime quarterStart = new(today.Year, ((today.Month - 1) / 3 * 3) + 1, 1);
                    return (quarterStart, quarterStart.AddMonths(3).AddDays(-1));
                case 3:
                    return (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31));
                case 4:
                    return (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31));
                case 5:
                    // Either custom bound may be null. DescribePeriod then uses "début" or
                    // "aujourd'hui" for the missing side.
                    return (CustomStart?.Date, CustomEnd?.Date);
                default:
                    // Reached for index 6 ("Tout l'historique"). There are no bounds.
                    return (null, null);
            }
        }

        private MiscOperationFilter BuildFilter() {
            (DateTime? start, DateTime? end) = PeriodRange();
            // Status strings are sent without accents. Search is passed as typed, including
            // whitespace.
            MiscOperationFilter filter = new() {
                Start = start,
                End = end,
                Tab = SelectedTab,
                Statut = SelectedStatusIndex switch { 1 => "Brouillon", 2 => "Validee", 3 => "Annulee", _ => null },
                TreasuryAccountId = SelectedTreasuryFilter?.Id,
                NatureId = SelectedNatureFilter?.Id,
                WithAttachment = SelectedAttachmentIndex switch { 1 => true, 2 => false, _ => null },
                Search = SearchText
            };
            return filter;
        }

        private string DescribePeriod() {
            (DateTime? start, DateTime? end) = PeriodRange();
            // Only when both bounds are null; a single null side is worded in the lines below.
            if (start is null && end is null) {
                return "Tout l'historique";
            }

            string from = start is null ? "début" : AppConfig.FormatDate(start.Value);
            string to = end is null ? "aujourd'hui" : AppConfig.FormatDate(end.Value);
            return $"Du {from} au {to}";
        }

        /// <summary>
        /// Column header clicked — toggle direction when keeping the
        /// same key, otherwise reset to the natural direction for
        /// that column (newest / highest first for date and amount).
        /// </summary>
        public void SortBy(string key) {
            // Clicking the same column flips the direction. A new column starts descending for
            // Date and Montant and ascending for the others.
            if (SortKey == key) {
                SortDescending = !SortDescending;
            }
            else {
                SortKey = key;
                SortDescending = key == "Date" || key == "Montant";
            }

            ApplySort();
            ApplyPage();
        }

        private void ApplySort() {
            // Only the default Date key has a tiebreak, by Numero ordinal. Any unknown key also
            // falls back to the date order.
            IEnumerable<MiscOperationRow> ordered = SortKey switch {
                "Numero" => _filtered.OrderBy(r => r.Numero, StringComparer.Ordinal),
                "Libelle" => _filtered.OrderBy(r => r.Libelle, StringComparer.CurrentCultureIgnoreCase),
                "Tiers" => _filtered.OrderBy(r => r.TiersNom ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
                "Moyen" => _filtered.OrderBy(r => r.MoyenDisplay, StringComparer.CurrentCultureIgnoreCase),
                "Montant" => _filtered.OrderBy(r => r.SignedAmount),
                "Piece" => _filtered.OrderBy(r => r.HasAttachment),
                "Statut" => _filtered.OrderBy(r => r.StatutDisplay, StringComparer.CurrentCultureIgnoreCase),
                _ => _filtered.OrderBy(r => r.Date).ThenBy(r => r.Numero, StringComparer.Ordinal)
            };
            // Descending is the reverse of the ascending order, so ties reverse too. Two rows on
            // the same date then come out with the higher Numero first.
            _filtered = SortDescending ? ordered.Reverse().ToList() : ordered.ToList();
        }

        private void ApplyPage() {
            int pageSize = PageSize;
            // Gives at least one page. For example, 53 rows at 25 per page makes ceil(2.12) = 3
            // pages.
            int pages = Math.Max(1, (int)Math.Ceiling(_filtered.Count / (double)pageSize));
            // Pulls the current page back when the list has shrunk below it, for example after a
            // reload or a larger page size.
            if (CurrentPage > pages) {
                CurrentPage = pages;
            }
            if (CurrentPage < 1) {
                CurrentPage = 1;
            }

            Rows.Clear();
            foreach (MiscOperationRow row in _filtered.Skip((CurrentPage - 1) * pageSize).Take(pageSize)) {
                Rows.Add(row);
            }

            // With 53 rows, page 3 at 25 per page shows "51–53 sur 53 · page 3/3". An empty list
            // shows "0–0 sur 0 · page 1/1".
            int first = _filtered.Count == 0 ? 0 : (CurrentPage - 1) * pageSize + 1;
            int last = Math.Min(_filtered.Count, CurrentPage * pageSize);
            PageInfo = $"{first}–{last} sur {_filtered.Count} · page {CurrentPage}/{pages}";
            CanPrevPage = CurrentPage > 1;
            CanNextPage = CurrentPage < pages;
            // These computed properties depend on _filtered and IsLoading, so they are raised
            // after every re-page.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(EmptyTitle));
            OnPropertyChanged(nameof(EmptyHint));
        }

        [RelayCommand]
        private void PrevPage() { if (CanPrevPage) { CurrentPage--; ApplyPage(); } }
        [RelayCommand]
        private void NextPage() { if (CanNextPage) { CurrentPage++; ApplyPage(); } }

        // ------------------------------------------------------------
        // Selection
        // ------------------------------------------------------------

        private void OnRowSelectionChanged() {
            // Counts the selection over all pages, not just Rows. CanEdit rows are counted as
            // drafts; 5 selected with 2 editable gives "5 sélectionnée(s) dont 2 brouillon(s)".
            List<MiscOperationRow> selected = _filtered.Where(r => r.IsSelected).ToList();
            HasSelection = selected.Count > 0;
            HasSelectedDrafts = selected.Any(r => r.CanEdit);
            SelectionInfo = selected.Count == 0 ? string.Empty : $"{selected.Count} sélectionnée(s){(selected.Count(r => r.CanEdit) > 0 ? $" dont {selected.Count(r => r.CanEdit)} brouillon(s)" : string.Empty)}";
        }

        [RelayCommand]
        private void SelectPage() {
            // If every row on the page is already selected, this deselects the page; otherwise it
            // selects all of it. On an empty page All is true and nothing changes. Each assignment
            // fires RowPropertyChanged.
            bool all = Rows.All(r => r.IsSelected);
            foreach (MiscOperationRow row in Rows) {
                row.IsSelected = !all;
            }
        }

        [RelayCommand]
        private void ClearSelection() {
            // Clears the selection on every page, not only the visible one.
            foreach (MiscOperationRow row in _filtered) {
                row.IsSelected = false;
            }
        }

        /// <summary>
        /// Batch validation of the selected drafts only — each one
        /// individually validated with its own number and journal
        /// entry, refusals listed once at the end.
        /// </summary>
        [RelayCommand]
        private async Task ValidateSelectedAsync() {
            // Validation needs a session user to pass to the service.
            if (User is not { } user) {
                return;
            }

            // Non-editable rows in the selection are ignored, so the confirmation count covers
            // only the drafts.
            List<MiscOperationRow> drafts = _filtered.Where(r => r.IsSelected && r.CanEdit).ToList();
            if (drafts.Count == 0) {
                return;
            }

            // With no ConfirmAsync hook, validation proceeds without asking.
            if (ConfirmAsync != null && !await ConfirmAsync($"Valider {drafts.Count} brouillon(s) ? Chaque opération reçoit son numéro et son écriture comptable.")) {
                return;
            }

            IsLoading = true;
            try {
                (int count, List<string> refused) = await MiscOperationService.ValidateDraftsAsync(drafts.Select(d => d.Id), user);
                // The status is flagged as an error whenever at least one draft was refused, even
                // if others passed.
                SetStatus(refused.Count == 0 ? $"{count} opération(s) validée(s)." : $"{count} opération(s) validée(s), {refused.Count} refusée(s).", refused.Count > 0);
                if (refused.Count > 0 && ShowMessageAsync != null) {
                    await ShowMessageAsync("Brouillons non validés :\n\n• " + string.Join("\n• ", refused));
                }
                // Listeners are notified only if at least one operation actually changed.
                if (count > 0) {
                    OperationChanged?.Invoke();
                }
            }
            finally {
                IsLoading = false;
            }

            // The reload runs after IsLoading is cleared; LoadAsync manages that flag itself.
            await LoadAsync();
        }

        // ------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------

        public async Task InitializeAsync() {
            // Without permission, nothing is loaded and the screen is not marked initialized.
            if (!CanUse) {
                return;
            }

            if (!_initialized) {
                // Muted so that filling the combo lists and selecting their first entries does not
                // start loads.
                _suspendReload = true;
                try {
                    await using AppDbContext db = new();
                    TreasuryFilters.Clear();
                    TreasuryFilters.Add(new OdFilterOption { Label = "Tous les comptes" });
                    foreach (Account account in await MiscOperationService.GetTreasuryAccountsAsync(db)) {
                        TreasuryFilters.Add(new OdFilterOption { Id = account.Id, Label = account.Libelle });
                    }
                    await ReloadNatureFiltersAsync(db);
                    SelectedTreasuryFilter = TreasuryFilters.First();
                }
                catch (Exception ex) {
                    LoggerService.LogException(ex, "MiscOperationsViewModel.InitializeAsync");
                }
                finally {
                    _suspendReload = false;
                }

                _initialized = true;
            }

            // Every call, not only the first, processes due recurrences before loading the list.
            await MiscOperationQueryService.ProcessDueRecurrencesAsync();
            await LoadAsync();
        }

        private async Task ReloadNatureFiltersAsync(AppDbContext db) {
            // Remembers the selected nature id so the same entry can be reselected after the list
            // is rebuilt.
            int? keep = SelectedNatureFilter?.Id;
            NatureFilters.Clear();
            NatureFilters.Add(new OdFilterOption { Label = "Toutes les natures" });
            foreach (OperationNature nature in await MiscOperationNatureService.GetNaturesAsync(db, null, true)) {
                NatureFilters.Add(new OdFilterOption { Id = nature.Id, Label = nature.Libelle + " (" + nature.KindDisplay.ToLowerInvariant() + ")" });
            }
            // This clears the flag even when called from InitializeAsync. There, ReloadFromFilters
            // still returns because _initialized is not yet set.
            _suspendReload = true;
            // Falls back to the "all natures" entry if the kept nature is no longer returned.
            SelectedNatureFilter = NatureFilters.FirstOrDefault(f => f.Id == keep) ?? NatureFilters.First();
            _suspendReload = false;
        }
        [RelayCommand]
        public async Task LoadAsync() {
            if (!CanUse) {
                return;
            }

            // Each call takes a new number. After the await, a call whose number is no longer the
            // latest drops its result.
            int version = ++_loadVersion;
            IsLoading = true;
            LoadError = null;
            try {
                MiscOperationListResult result = await MiscOperationQueryService.GetListAsync(BuildFilter());
                // A newer load has started, so this result is discarded.
                if (version != _loadVersion) {
                    return;
                }

                // Detaches the old rows first, so their later selection changes no longer update
                // the summary.
                foreach (MiscOperationRow row in _filtered) {
                    row.PropertyChanged -= RowPropertyChanged;
                }
                _filtered = result.Rows;
                foreach (MiscOperationRow row in _filtered) {
                    row.PropertyChanged += RowPropertyChanged;
                }

                PeriodLabel = DescribePeriod();
                SortiesDisplay = AppConfig.FormatAmount(result.Sorties);
                SortiesSub = $"{result.SortiesCount} dépense(s) validée(s)";
                EntreesDisplay = AppConfig.FormatAmount(result.Entrees);
                EntreesSub = $"{result.EntreesCount} recette(s) validée(s)";
                // The sign is written separately from the absolute amount. A net of -15000 gives
                // "− " plus the formatted 15000, in red.
                NetDisplay = (result.Net > 0 ? "+ " : result.Net < 0 ? "− " : string.Empty) + AppConfig.FormatAmount(Math.Abs(result.Net));
                NetColor = result.Net < 0 ? "#DC2626" : result.Net > 0 ? "#16A34A" : "#64748B";
                NetSub = "Entrées − sorties, virements internes exclus";
                // Invariant culture keeps the count free of culture-specific digit grouping.
                ATraiterDisplay = result.ATraiter.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ATraiterSub = $"{result.Brouillons} brouillon(s) · {result.SansPiece} sans pièce jointe";
                // A tab missing from TabCounts shows 0.
                TabAllLabel = $"Toutes ({TabCount(result, "Toutes")})";
                TabDepensesLabel = $"Dépenses ({TabCount(result, "Depense")})";
                TabRecettesLabel = $"Recettes ({TabCount(result, "Recette")})";
                TabVirementsLabel = $"Virements ({TabCount(result, "Virement")})";
                TabEcrituresLabel = $"Écritures manuelles ({TabCount(result, "Ecriture")})";
                TabBrouillonsLabel = $"Brouillons ({TabCount(result, "Brouillons")})";
                // The recurring drafts count comes from its own query, not from the filtered
                // result.
                RecurringDraftsCount = await MiscOperationQueryService.CountRecurringDraftsAsync();

                // The order is required: sort the new list, page it, then recompute the selection
                // state for the new rows.
                ApplySort();
                ApplyPage();
                OnRowSelectionChanged();
            }
            catch (Exception ex) {
                LoggerService.LogException(ex, "MiscOperationsViewModel.LoadAsync");
                // An error from a superseded load is logged but not shown.
                if (version != _loadVersion) {
                    return;
                }
                LoadError = "Impossible de charger les opérations : " + ex.Message;
                // Only the visible page is cleared here; _filtered still holds the previous
                // result.
                Rows.Clear();
            }
            finally {
                // Only the latest call clears IsLoading, so an older call finishing first does not
                // hide the spinner of the newer one.
                if (version == _loadVersion) {
                    IsLoading = false;
                    OnPropertyChanged(nameof(IsEmpty));
                }
            }
        }

        /// <summary>
        /// Only IsSelected changes update the selection summary. Other row property changes are
        /// ignored.
        /// </summary>
        private void RowPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(MiscOperationRow.IsSelected)) {
                OnRowSelectionChanged();
            }
        }

        /// <summary>
        /// Returns 0 for a key the service did not report.
        /// </summary>
        private static int TabCount(MiscOperationListResult result, string key) => result.TabCounts.TryGetValue(key, out int n) ? n : 0;

        private void SetStatus(string message, bool isError = false) {
            StatusMessage = message;
            IsStatusError = isError;
        }

        // ------------------------------------------------------------
        // Form and detail panel
        // ------------------------------------------------------------

        public bool IsFormMode { get { return Form != null; } }
        /// <summary>
        /// True only when no form is open, so an open form hides the detail view.
        /// </summary>
        public bool IsDetailMode { get { return Form == null && Detail != null; } }

        /// <summary>
        /// Builds a fresh form for the current user and loads it before swapping it into the panel.
        /// User is assumed to be non-null here.
        /// </summary>
        private async Task OpenFormAsync(string type, MiscOperation? existing, bool duplicate, string? initialPaymentMode = null) {
            MiscOperationFormViewModel form = new(User!) {
                ConfirmAsync = ConfirmAsync,
                PickFilesAsync = PickFilesAsync,
                OpenFileAsync = OpenFileAsync,
                ShowAddSupplierAsync = ShowAddSupplierAsync,
                NavigateToModule = module => {
                    ClosePanel();
                    NavigateToModule?.Invoke(module);
                }
            };
            // The panel closes whether or not the form reports a change.
            form.CloseRequested += changed => {
                ClosePanel();
            };
            // After a save, the list reloads and listeners are notified. "Save and new" then opens
            // a blank form of the same type.
            form.Saved += another => {
                SetStatus("Opération enregistrée.");
                _ = LoadAsync();
                OperationChanged?.Invoke();
                if (another) {
                    _ = OpenFormAsync(form.Type, null, false, null);
                }
            };
            // Awaited before Form is assigned, so the panel only switches once the form data is
            // ready.
            await form.LoadAsync(type, existing, duplicate, initialPaymentMode);
            // Clears the detail view so that IsDetailMode drops when the form appears.
            Detail = null;
            Form = form;
            // PanelOpened fires only when the panel was closed before.
            bool wasOpen = IsPanelOpen;
            IsPanelOpen = true;
            if (!wasOpen) {
                PanelOpened?.Invoke();
            }
        }

        /// <summary>
        /// Public entry point — opens an expense form pre-filled with
        /// the « Espèces » payment mode.
        /// </summary>
        public async Task OpenCashExpenseAsync() {
            // InitializeAsync makes sure the filter lists exist and the list is loaded before the
            // tab switch.
            if (!CanUse) {
                return;
            }

            await InitializeAsync();
            // Once initialized, switching tabs also triggers a filtered reload through
            // ReloadFromFilters.
            SelectedTab = "Depense";
            await OpenFormAsync("Depense", null, false, "Espèces");
        }

        [RelayCommand]
        private Task NewOperationAsync(string type) { return OpenFormAsync(string.IsNullOrEmpty(type) ? "Depense" : type, null, false); }

        [RelayCommand]
        private async Task EditAsync(MiscOperationRow row) {
            // Only editable rows can be edited. The operation is then reloaded from storage rather
            // than taken from the row.
            if (row is null || !row.CanEdit) {
                return;
            }

            MiscOperation? operation = await MiscOperationQueryService.GetOperationAsync(row.Id);
            if (operation is null) {
                SetStatus("Opération introuvable.", isError: true);
                return;
            }
            await OpenFormAsync(operation.Type, operation, false, null);
        }

        [RelayCommand]
        private async Task DuplicateAsync(MiscOperationRow row) {
            // Legacy rows cannot be duplicated. The duplicate flag asks the form to load the
            // operation as a new one.
            if (row is null || row.IsLegacy) {
                return;
            }
            MiscOperation? operation = await MiscOperationQueryService.GetOperationAsync(row.Id);
            if (operation is null) {
                return;
            }
            await OpenFormAsync(operation.Type, operation, true, null);
        }

        [RelayCommand]
        private async Task ViewAsync(MiscOperationRow row) {
            if (row is null) {
                return;
            }
            try {
                // The detail is looked up from the row itself.
                MiscOperationDetail? detail = await MiscOperationQueryService.GetDetailAsync(row);
                if (detail is null) {
                    SetStatus("Opération introuvable.", isError: true);
                    return;
                }
                // The form is cleared first so the panel shows the detail view.
                Form = null;
                Detail = new MiscOperationDetailViewModel(detail, CanSeeAccounts);
                bool wasOpen = IsPanelOpen;
                IsPanelOpen = true;
                if (!wasOpen) {
                    PanelOpened?.Invoke();
                }
            }
            catch (Exception ex) {
                LoggerService.LogException(ex, "MiscOperationsViewModel.ViewAsync");
                SetStatus("Détail indisponible : " + ex.Message, isError: true);
            }
        }

        [RelayCommand]
        public void ClosePanel() {
            // Closing the panel also drops the form and the detail, which resets both mode flags.
            IsPanelOpen = false;
            Form = null;
            Detail = null;
        }

        [RelayCommand]
        private async Task DeleteDraftAsync(MiscOperationRow row) {
            User? user = User;
            // Only drafts can be deleted, and only with a session user.
            if (row is null || !row.IsDraft || user is null) {
                return;
            }
            if (ConfirmAsync != null && !await ConfirmAsync($"Supprimer définitivement le brouillon « {row.Libelle} » ? Les pièces jointes éventuelles seront supprimées.")) {
                return;
            }

            IsLoading = true;
            try {
                await MiscOperationService.DeleteDraftAsync(row.Id, user);
                SetStatus("Brouillon supprimé.");
                // If the detail panel shows the deleted draft, it is closed.
                if (Detail?.Row.Key == row.Key) {
                    ClosePanel();
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) {
                SetStatus(ex.Message, isError: true);
            }
            finally {
                IsLoading = false;
            }
            // Reloads whether the deletion succeeded or failed.
            await LoadAsync();
        }

        [RelayCommand]
        private async Task CancelOperationAsync(MiscOperationRow row) {
            User? user = User;
            // Cancellation needs the prompt hook, because a reason is mandatory.
            if (row is null || !row.CanCancel || user is null || PromptAsync is null) {
                return;
            }
            try {
                // Closed period : offer a reversal at today's date
                // instead of a cancellation at the original date.
                bool correction = false;
                // Legacy rows skip the period-lock check and are cancelled through their own
                // service call.
                if (!row.IsLegacy && await MiscOperationService.IsPeriodLockedAsync(row.Date)) {
                    // Unlike elsewhere, a missing ConfirmAsync aborts here, so no correction entry
                    // is made without consent.
                    if (ConfirmAsync is null || !await ConfirmAsync("La période de cette opération est clôturée : elle ne peut plus être annulée à sa date.\n\nPasser une écriture de correction (extourne) à la date du jour ?")) {
                        return;
                    }
                    correction = true;
                }
                // The prompt text mentions today's date only when a correction entry is being
                // made.
                string? motif = await PromptAsync("Annuler l'opération", $"Annuler « {row.Libelle} » ({row.MontantDisplay}) : une écriture d'extourne liée sera créée{(correction ? " à la date du jour" : string.Empty)}. Indiquez le motif (obligatoire).");
                // An empty or blank reason cancels the action.
                if (string.IsNullOrWhiteSpace(motif)) {
                    return;
                }

                if (row.IsLegacy) {
                    await MiscOperationService.CancelLegacyExpenseAsync(row.Id, motif, user);
                }
                else {
                    await MiscOperationService.CancelAsync(row.Id, motif, user, correction);
                }
                SetStatus($"Opération {row.Numero} annulée.");
                OperationChanged?.Invoke();
                // Refreshes the open detail. It uses the row from _filtered if it is still there,
                // otherwise the row that was passed in.
                if (Detail?.Row.Key == row.Key) {
                    await ViewAsync(_filtered.FirstOrDefault(r => r.Key == row.Key) ?? row);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) {
                // The error goes to the status line and, when possible, to a message box.
                SetStatus(ex.Message, isError: true);
                if (ShowMessageAsync != null) {
                    await ShowMessageAsync(ex.Message);
                }
            }
        }

        [RelayCommand]
        private async Task PrintVoucherAsync(MiscOperationRow row) {
            if (row is null || !row.CanPrintVoucher || SavePdfAsync is null) {
                return;
            }

            // The view picks the path and then runs the callback. A false result from voucher
            // generation is raised as an exception inside that callback.
            await SavePdfAsync(MiscOperationExportService.VoucherFileName(row), async path => {
                if (!await MiscOperationExportService.GenerateVoucherAsync(row, path)) {
                    throw new InvalidOperationException("Opération introuvable.");
                }
            });
        }

        [RelayCommand]
        private async Task OpenDetailAttachmentAsync(MiscDetailAttachment attachment) {
            if (attachment is null || OpenFileAsync is null) {
                return;
            }
            // Returns a file path for the attachment, or null if it cannot be found.
            string? path = await MiscOperationQueryService.ExtractAttachmentAsync(attachment);
            if (path is null) {
                SetStatus("Pièce jointe introuvable.", isError: true);
                return;
            }
            await OpenFileAsync(path);
        }

        [RelayCommand]
        private void EditDescription() { if (Detail?.CanEditExtras == true) { Detail.IsEditingDescription = true; } }

        [RelayCommand]
        private async Task SaveDescriptionAsync() {
            User? user = User;
            if (Detail is null || user is null) {
                return;
            }
            try {
                // An empty attachment list is passed, so only the description text is updated.
                await MiscOperationService.UpdateValidatedExtrasAsync(Detail.Row.Id, Detail.DescriptionText, new List<MiscAttachmentInput>(), user);
                // Reloads the detail so the panel shows the saved text.
                await ViewAsync(Detail.Row);
                SetStatus("Description enregistrée.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) {
                SetStatus(ex.Message, isError: true);
            }
        }

        [RelayCommand]
        private async Task AddDetailAttachmentAsync() {
            User? user = User;
            if (Detail?.CanEditExtras != true || user is null || PickFilesAsync is null) {
                return;
            }
            List<string>? paths = await PickFilesAsync();
            if (paths is null || paths.Count == 0) {
                return;
            }
            try {
                // Each picked path is read into an attachment input. I/O errors are caught below
                // alongside the service errors.
                List<MiscAttachmentInput> inputs = paths.Select(MiscOperationService.ReadAttachment).ToList();
                // Passes the stored description, not any text currently being edited.
                await MiscOperationService.UpdateValidatedExtrasAsync(Detail.Row.Id, Detail.Detail.Description, inputs, user);
                await ViewAsync(Detail.Row);
                SetStatus($"{inputs.Count} pièce(s) jointe(s) ajoutée(s).");
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.IO.IOException) {
                SetStatus(ex.Message, isError: true);
            }
        }

        // ------------------------------------------------------------
        // Exports
        // ------------------------------------------------------------

        private List<MiscOperationRow> ExportRows() {
            // Exports the selection from all pages when there is one, otherwise the whole filtered
            // list, not just the visible page.
            List<MiscOperationRow> selected = _filtered.Where(r => r.IsSelected).ToList();
            return selected.Count > 0 ? selected : _filtered.ToList();
        }

        [RelayCommand]
        private async Task ExportExcelAsync() {
            if (PickExcelPathAsync is null) {
                return;
            }

            List<MiscOperationRow> rows = ExportRows();
            // The suggested file name uses today's local date, for example
            // operations_diverses_20240315.xlsx.
            string? path = await PickExcelPathAsync($"operations_diverses_{DateTime.Now:yyyyMMdd}.xlsx");
            if (path is null) {
                return;
            }

            try {
                // The export runs synchronously on the calling thread. PeriodLabel is written into
                // the file as the period heading.
                MiscOperationExportService.ExportExcel(rows, PeriodLabel, path);
                SetStatus($"Export Excel enregistré ({rows.Count} opération(s)) : {path}");
            }
            catch (Exception ex) {
                LoggerService.LogException(ex, "MiscOperationsViewModel.ExportExcelAsync");
                SetStatus("Export impossible : " + ex.Message, isError: true);
            }
        }

        [RelayCommand]
        private async Task ExportPdfAsync() {
            if (SavePdfAsync is null) {
                return;
            }
            List<MiscOperationRow> rows = ExportRows();
            // The rows are captured before the save dialog, so selection changes made during the
            // dialog are not exported.
            await SavePdfAsync($"operations_diverses_{DateTime.Now:yyyyMMdd}.pdf", path => {
                MiscOperationExportService.ExportPdf(rows, PeriodLabel, path);
                return Task.CompletedTask;
            });
        }

        // ------------------------------------------------------------
        // Natures and recurrences management
        // ------------------------------------------------------------

        [RelayCommand]
        private async Task ManageNaturesAsync() {
            if (OpenNaturesAsync is null) {
                return;
            }

            // After the natures dialog closes, the nature filter is rebuilt, keeping the current
            // choice if it still exists, and the list reloads.
            await OpenNaturesAsync();
            await using AppDbContext db = new();
            await ReloadNatureFiltersAsync(db);
            await LoadAsync();
        }

        [RelayCommand]
        private async Task ManageRecurrencesAsync() {
            if (OpenRecurrencesAsync is null) {
                return;
            }

            // Recurrences may have created or changed drafts, so the list and the recurring count
            // are reloaded.
            await OpenRecurrencesAsync();
            await LoadAsync();
        }

        [RelayCommand]
        private async Task OpenOdSettingsAsync() { if (OpenSettingsAsync != null) { await OpenSettingsAsync(); } }

        // ------------------------------------------------------------
        // Notification entry points
        // ------------------------------------------------------------

        /// <summary>
        /// Opens the detail panel of a given operation :
        /// reloads the registry, looks up the matching row and opens
        /// its detail panel.
        /// </summary>
        public async Task OpenOperationByIdAsync(int operationId) {
            // Without permission this does nothing.
            if (!CanUse) {
                return;
            }

            // Loads the list with the current filters before looking up the row.
            await InitializeAsync();
            // Legacy rows are skipped, so the id is matched only against non-legacy operations.
            MiscOperationRow? row = _filtered.FirstOrDefault(r => !r.IsLegacy && r.Id == operationId);
            if (row is null) {
                // The operation may be hidden by the filters —
                // fall back to a lookup by id.
                MiscOperation? operation = await MiscOperationQueryService.GetOperationAsync(operationId);
                if (operation is null) {
                    return;
                }
                // Builds a minimal row from the stored operation so ViewAsync can still open its
                // detail. The treasury label is only filled for deferred payment modes.
                row = new MiscOperationRow {
                    Id = operation.Id,
                    Numero = operation.NumeroDisplay,
                    Date = operation.Date,
                    Type = operation.Type,
                    Statut = operation.Statut,
                    Libelle = operation.Libelle,
                    NatureId = operation.NatureId,
                    NatureLibelle = operation.Nature?.Libelle,
                    TiersNom = operation.TiersNom,
                    ModePaiement = operation.ModePaiement,
                    TreasuryAccountId = operation.TreasuryAccountId,
                    TreasuryLibelle = MiscPaymentMethod.IsDeferred(operation.ModePaiement)
                        ? "Dette fournisseur"
                        : null,
                    Montant = operation.MontantTTC,
                    HasAttachment = operation.Attachments.Count > 0
                };
            }
            await ViewAsync(row);
        }

        /// <summary>
        /// Recurring drafts shortcut : widen the period to the whole
        /// history and switch to the « Brouillons » chip, so every
        /// pending draft is visible and validatable.
        /// </summary>
        public void ShowRecurringDrafts() {
            // Period index 6 has no date bounds and status 0 has no status filter. Both are set
            // while reloads are muted.
            _suspendReload = true;
            SelectedPeriodIndex = 6;
            SelectedStatusIndex = 0;
            _suspendReload = false;
            // Set after unmuting, so a change of tab triggers a reload of its own.
            SelectedTab = "Brouillons";
            // Covers the case where the tab was already "Brouillons" and no change fired. If both
            // loads start, the version counter keeps only the later one.
            _ = LoadAsync();
        }
    }
}
