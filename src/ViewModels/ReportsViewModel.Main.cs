/*
 * Drives the reports page. LoadAsync builds the user's catalog items, family chips and export
 * types while _initializing stops the period handlers from reloading. It then reloads favorites,
 * the dashboard and the recent files. Opening a report resolves its parameters from the page
 * period and then opens a ReportViewerViewModel, or hands accounting reports to a callback.
 * Exports go through RunExportAsync, which owns the cancellation source and ends in a notification
 * and a refresh of the recent files. Version counters drop dashboard and search results from calls
 * that a newer call has overtaken. Every UI callback invoked here is null-checked, and a missing
 * one is simply skipped.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Centre des rapports : cartes du tableau de bord, catalogue filtrable, génération directe,
/// rapports favoris, récents, liste complète et visionneuse intégrée (SRD §18, §33, §42).
/// </summary>
public partial class ReportsViewModel : ViewModelBase
{
    /// <summary>Libellé du filtre « tous les rapports » des familles.</summary>
    public const string AllFamilies = "Tous";

    /// <summary>
    /// Every operation creates and disposes its own context from this factory, so no context is
    /// shared between awaits or methods.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;
    /// <summary>
    /// When a user is passed to the constructor, it takes precedence over the session user for the
    /// whole lifetime of this instance.
    /// </summary>
    private readonly User? _fixedUser;
    /// <summary>
    /// Master list of catalog items for the current user. CatalogItems, Favorites, ExportTypes and
    /// the quick search are all derived from it, and LoadAsync replaces it.
    /// </summary>
    private List<ReportCatalogItem> _allItems = new();
    /// <summary>
    /// Set only while RunExportAsync runs; CancelExport cancels it, and outside an export it is
    /// null, so cancelling does nothing.
    /// </summary>
    private CancellationTokenSource? _exportCancel;
    /// <summary>
    /// True while LoadAsync sets up the page, so that the period and custom-date handlers skip
    /// reloading the dashboard.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Incremented by each LoadHomeAsync call; a call that finishes after a newer one has started
    /// discards its data.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Uses the default context factory and follows the session user.
    /// </summary>
    public ReportsViewModel() : this(null, null) { }

    public ReportsViewModel(Func<AppDbContext>? contextFactory, User? currentUser)
    {
        _contextFactory = contextFactory ?? (() => new AppDbContext());
        _fixedUser = currentUser;
    }

    /// <summary>
    /// Read again on every use, so without a fixed user it follows whoever is in the session;
    /// methods return early when it is null.
    /// </summary>
    private User? User => _fixedUser ?? CurrentSession.CurrentUser;

    /// <summary>Affichage d'un message (boîte modale).</summary>
    public Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>Confirmation oui/non.</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Ouverture d'un fichier avec l'application par défaut.</summary>
    public Func<string, Task>? OpenFileAsync { get; set; }

    /// <summary>Ouverture d'un dossier dans l'explorateur.</summary>
    public Action<string>? OpenFolder { get; set; }

    /// <summary>« Enregistrer sous » d'un export.</summary>
    public Func<GeneratedReport, Task>? SaveAsAsync { get; set; }

    /// <summary>Impression directe d'un fichier (PDF, XAML, Word).</summary>
    public Func<string, Task>? PrintFileAsync { get; set; }

    /// <summary>Copie de texte dans le presse-papiers.</summary>
    public Func<string, Task>? CopyTextAsync { get; set; }

    /// <summary>Ouverture d'une adresse (mailto:).</summary>
    public Action<string>? OpenUri { get; set; }

    /// <summary>Affichage de la bibliothèque complète « Voir tout » (fenêtre/vue dédiée).</summary>
    public Func<Task>? ShowAllGeneratedAsync { get; set; }

    /// <summary>Navigation vers un onglet de la trésorerie/comptabilité pré-filtré (rapports financiers).</summary>
    public Func<int, DateTime, DateTime, bool, Task>? OpenAccountingAsync { get; set; }

    /// <summary>Demande de défilement vers le catalogue (carte « Rapports » du tableau de bord).</summary>
    public Action? ScrollToCatalog { get; set; }

    /// <summary>
    /// SelectedPeriodIndex and ExportPeriodIndex index into these options; in this class index 7
    /// loads the current fiscal year and index 8 marks the custom range.
    /// </summary>
    public string[] PeriodOptions => ReportPeriod.Options;

    /// <summary>
    /// Computed from IsViewerOpen, so OnIsViewerOpenChanged raises its change notification by hand.
    /// </summary>
    public bool IsHomeVisible => !IsViewerOpen;

    /// <summary>
    /// Default index 3, the same default used for ExportPeriodIndex and for the fallback in
    /// RegenerateAsync.
    /// </summary>
    [ObservableProperty] private int _selectedPeriodIndex = 3;
    [ObservableProperty] private bool _isCustomPeriod;
    /// <summary>
    /// The custom range defaults to the last 30 days; both dates are passed to ReportPeriod.Resolve
    /// on every resolution, whatever index is chosen.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _customStart = DateTimeOffset.Now.AddDays(-30);
    [ObservableProperty] private DateTimeOffset? _customEnd = DateTimeOffset.Now;
    [ObservableProperty] private string _periodLabel = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _showCharts;
    [ObservableProperty] private bool _showSummaryExport;
    /// <summary>
    /// Overwritten by role in LoadAsync.
    /// </summary>
    [ObservableProperty] private int _cardColumns = 4;

    public ObservableCollection<ReportHomeCard> Cards { get; } = new();
    public ObservableCollection<ReportCategorySlice> Categories { get; } = new();
    [ObservableProperty] private ReportChart? _evolutionChart;
    [ObservableProperty] private bool _hasEvolutionData;
    [ObservableProperty] private ReportChart? _categoryChart;
    [ObservableProperty] private bool _hasCategoryData;
    /// <summary>
    /// Holds the dashboard data from the last load that was not overtaken by a newer one.
    /// </summary>
    private ReportHomeData? _homeData;

    public ObservableCollection<ReportFamilyChip> Families { get; } = new();
    public ObservableCollection<ReportCatalogItem> CatalogItems { get; } = new();
    public ObservableCollection<ReportCatalogItem> Favorites { get; } = new();
    [ObservableProperty] private string _catalogSearch = string.Empty;
    [ObservableProperty] private bool _hasFavorites;
    [ObservableProperty] private bool _isCatalogEmpty;
    /// <summary>
    /// Plain field with no change notification; only SelectFamily and LoadAsync change it, and
    /// ApplyCatalogFilter reads it.
    /// </summary>
    private string _selectedFamily = AllFamilies;

    [RelayCommand]
    private void SelectFamily(ReportFamilyChip? chip)
    {
        // A null chip leaves the selection and the lists unchanged.
        if (chip == null) return;
        _selectedFamily = chip.Name;
        // Compared by reference, so only the clicked chip instance stays selected even if two
        // chips shared a name.
        foreach (var f in Families) f.IsSelected = ReferenceEquals(f, chip);
        ApplyCatalogFilter();
    }

    /// <summary>
    /// Every change of the search text refilters the catalog and the favorites at once.
    /// </summary>
    partial void OnCatalogSearchChanged(string value) => ApplyCatalogFilter();

    [RelayCommand]
    private void ShowCatalog() => ScrollToCatalog?.Invoke();

    /// <summary>
    /// A favorite opens with its stored parameters and keeps their period; other items use the page
    /// period. If FromJson yields null, OpenReportAsync falls back to the page period.
    /// </summary>
    [RelayCommand]
    private Task OpenReport(ReportCatalogItem? item)
        => item == null ? Task.CompletedTask
            : OpenReportAsync(item.Id, item.IsFavorite
                ? ReportParameters.FromJson(item.FavoriteParameters) : null,
                usePagePeriod: !item.IsFavorite);

    /// <summary>
    /// Cards without a report id are ignored.
    /// </summary>
    [RelayCommand]
    private Task OpenCard(ReportHomeCard? card)
        => card == null || string.IsNullOrEmpty(card.ReportId)
            ? Task.CompletedTask : OpenReportAsync(card.ReportId);

    [RelayCommand]
    private Task OpenCategory(ReportCategorySlice? slice)
    {
        // A missing slice or the "Autres" slice opens V2 grouped by category. A named slice, for
        // example "Boissons", opens V2 with by=produit and cat=Boissons.
        if (slice == null || slice.Label == "Autres")
            return OpenReportAsync("V2", filters: new Dictionary<string, string> { ["by"] = "categorie" });
        return OpenReportAsync("V2", filters: new Dictionary<string, string>
            { ["by"] = "produit", ["cat"] = slice.Label });
    }

    /// <summary>
    /// An unknown label finds no slice, which OpenCategory treats like "Autres".
    /// </summary>
    [RelayCommand]
    private Task OpenCategoryByName(string? label)
        => OpenCategory(Categories.FirstOrDefault(c => c.Label == label));

    /// <summary>
    /// Ouvre un rapport dans la visionneuse intégrée, avec la période courante en haut de page
    /// ou des paramètres fournis (favoris, récents — SRD §33).
    /// </summary>
    public async Task<bool> OpenReportAsync(string reportId, ReportParameters? parameters = null,
                                            bool usePagePeriod = true,
                                            Dictionary<string, string>? filters = null)
    {
        // Returns false silently when there is no user or the id is not in the catalog; only a
        // refusal by profile shows a message.
        var user = User;
        var definition = ReportCatalog.Find(reportId);
        if (user == null || definition == null) return false;
        if (!definition.IsAllowed(user))
        {
            if (ShowMessageAsync != null)
                await ShowMessageAsync($"Votre profil ne vous autorise pas à consulter le rapport « {definition.Name} ».");
            return false;
        }

        try
        {
            await using var db = _contextFactory();
            // The page period is resolved when no parameters are given, or when the page period is
            // requested and Start is unset. Filters from the given parameters are carried over to
            // the new period object.
            if (parameters == null ||
                (usePagePeriod && parameters.Start == default))
            {
                var p = await ResolveAsync(db, SelectedPeriodIndex);
                if (parameters != null) p.Filters = parameters.Filters;
                parameters = p;
            }
            // Explicit filters overwrite keys already present; for example, by=categorie in the
            // parameters and by=produit here leaves by=produit.
            if (filters != null)
                foreach (var (key, value) in filters)
                    parameters.Filters[key] = value;

            // Les rapports financiers RPT-036/037/038 ne se calculent pas ici : ouvrir le module
            // concerné garantit des chiffres STRICTEMENT identiques (SRD V2 §4.13).
            if (definition.AccountingTab is { } accountingTab)
            {
                // No viewer opens and the method returns true even if the callback is missing. The
                // last argument is true only for report K1.
                if (OpenAccountingAsync != null)
                    await OpenAccountingAsync(accountingTab, parameters.Start, parameters.End,
                        definition.Id == "K1");
                return true;
            }

            // The favorite flag comes from the catalog item and is false when the report is not
            // among the user's items.
            bool favorite = _allItems.FirstOrDefault(i => i.Id == definition.Id)?.IsFavorite ?? false;
            var viewer = new ReportViewerViewModel(this, definition, user, _contextFactory);
            // The viewer is shown before InitializeAsync runs, so the page switches to it while
            // its data loads.
            Viewer = viewer;
            IsViewerOpen = true;
            await viewer.InitializeAsync(parameters, favorite);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while resolving or initializing is logged and shown, and the method
            // returns false to the caller.
            LoggerService.LogException(ex, $"ReportsViewModel.OpenReportAsync ({reportId})");
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Le rapport n'a pas pu être ouvert : " + ex.Message);
            return false;
        }
    }

    /// <summary>Ouvre un rapport pour une période précise fixée depuis un module (terrain, HACCP…).</summary>
    public Task<bool> OpenReportForPeriodAsync(string reportId, DateTime start, DateTime end,
                                               int periodIndex, Dictionary<string, string>? filters = null)
    {
        // Indices 0 to 6 resolve from the index alone and ignore start and end. Any other index,
        // including 7, becomes custom index 8 with the given dates; for example, periodIndex 7
        // leads to Resolve(8, start, end).
        var p = periodIndex is >= 0 and <= 6
            ? ReportPeriod.Resolve(periodIndex)
            : ReportPeriod.Resolve(8, start, end);
        return OpenReportAsync(reportId, p, usePagePeriod: false, filters: filters);
    }

    /// <summary>Referme la visionneuse pour revenir à la page d'accueil des rapports.</summary>
    public void CloseViewer()
    {
        // The recent list is refreshed without awaiting; LoadRecentAsync catches and logs its own
        // errors.
        IsViewerOpen = false;
        Viewer = null;
        _ = LoadRecentAsync();
    }

    [ObservableProperty] private ReportViewerViewModel? _viewer;
    [ObservableProperty] private bool _isViewerOpen;

    /// <summary>
    /// Keeps IsHomeVisible in step with the viewer state.
    /// </summary>
    partial void OnIsViewerOpenChanged(bool value) => OnPropertyChanged(nameof(IsHomeVisible));

    [RelayCommand]
    private async Task ToggleFavorite(ReportCatalogItem? item)
    {
        var user = User;
        if (item == null || user == null) return;
        try
        {
            await using var db = _contextFactory();
            // The current page period is stored with the favorite as JSON; it is the period the
            // favorite reopens with.
            var parameters = await ResolveAsync(db, SelectedPeriodIndex);
            await ReportStorageService.ToggleFavoriteAsync(db, user, item.Id, parameters.ToJson());
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportsViewModel.ToggleFavorite");
        }
        // Runs even after a failure, so the flags shown come from what the database holds.
        await ReloadFavoritesAsync();
    }

    // =====================================================================
    // Exportations principales (PDF / Excel du résumé de la période)
    // =====================================================================

    [ObservableProperty] private bool _isExporting;

    [RelayCommand] private Task ExportSummaryPdf() => ExportSummaryAsync("PDF");
    [RelayCommand] private Task ExportSummaryExcel() => ExportSummaryAsync("Excel");

    public async Task ExportSummaryAsync(string format)
    {
        var user = User;
        // The IsExporting check stops a second export from starting, because _exportCancel holds
        // only one cancellation source.
        if (user == null || IsExporting) return;
        // The summary export ignores the progress reporter but passes the cancellation token on.
        await RunExportAsync(async (db, _, token) =>
        {
            var parameters = await ResolveAsync(db, SelectedPeriodIndex);
            var home = await ReportHomeService.LoadAsync(db, user, parameters);
            var summary = ReportHomeService.BuildSummary(home, parameters, user);
            return await ReportExportService.ExportDocumentAsync(
                summary, db, user, format, parameters.ToJson(), token);
        });
    }

    // =====================================================================
    // Génération de rapports
    // =====================================================================

    [ObservableProperty] private int _exportPeriodIndex = 3;
    [ObservableProperty] private bool _exportPdf = true;
    [ObservableProperty] private bool _exportExcel;
    [ObservableProperty] private string _exportProgressText = string.Empty;
    [ObservableProperty] private string _exportHint = string.Empty;
    [ObservableProperty] private ReportCatalogItem? _selectedExportType;

    /// <summary>Types de rapports proposés dans la zone de génération.</summary>
    public ObservableCollection<ReportCatalogItem> ExportTypes { get; } = new();

    /// <summary>
    /// Checked in order: a report that needs an extra parameter first, then one without a period,
    /// then an as-of-date report; all others get no hint.
    /// </summary>
    partial void OnSelectedExportTypeChanged(ReportCatalogItem? value)
        => ExportHint = value == null ? string.Empty
            : !value.Definition.IsDirectExport
                ? "Ce rapport demande un paramètre de plus : il s'ouvre pour être configuré."
                : !value.Definition.UsesPeriod
                    ? "Rapport à la date du jour : la période n'est pas utilisée."
                    : value.Definition.IsAsOfDate
                        ? "Rapport à une date : la fin de la période choisie est utilisée."
                        : string.Empty;

    [RelayCommand] private Task GenerateReport() => GenerateSelectedAsync();

    /// <summary>
    /// ExportPdf and ExportExcel act as a radio pair: turning one on turns the other off, and
    /// turning one off turns the other on, so exactly one stays true and the handlers stop after
    /// one round trip.
    /// </summary>
    partial void OnExportPdfChanged(bool value) { if (value) ExportExcel = false; else if (!ExportExcel) ExportExcel = true; }
    partial void OnExportExcelChanged(bool value) { if (value) ExportPdf = false; else if (!ExportPdf) ExportPdf = true; }

    public async Task GenerateSelectedAsync()
    {
        var user = User;
        var item = SelectedExportType;
        if (user == null || item == null || IsExporting) return;
        // Excel when its flag is set, otherwise PDF.
        var format = ExportExcel ? "Excel" : "PDF";

        // Reports that are not direct exports open in the viewer with the export period instead of
        // producing a file; usePagePeriod false keeps that period.
        if (!item.Definition.IsDirectExport)
        {
            await using var db = _contextFactory();
            var reportId = item.Id;
            var parameters = await ResolveAsync(db, ExportPeriodIndex);
            await OpenReportAsync(reportId, parameters, usePagePeriod: false);
            return;
        }

        // Direct exports receive both the progress reporter and the cancellation token.
        await RunExportAsync(async (db, progress, token) =>
        {
            var parameters = await ResolveAsync(db, ExportPeriodIndex);
            var context = new ReportContext(db, user, parameters);
            return await ReportExportService.ExportAsync(
                item.Definition, context, format, progress, token);
        });
    }

    /// <summary>Exécute une exportation avec barre d'avancement, annulation et notification finale.</summary>
    private async Task RunExportAsync(Func<AppDbContext, IProgress<string>, CancellationToken,
                                          Task<GeneratedReport>> export)
    {
        // Set before the try block, so the finally block always resets it, even after a cancel or
        // a failure.
        IsExporting = true;
        ExportProgressText = "Préparation du rapport…";
        _exportCancel = new CancellationTokenSource();
        var token = _exportCancel.Token;
        try
        {
            await using var db = _contextFactory();
            // Progress<T> posts its updates to the synchronization context captured when it is
            // created here, so the progress text is set on that context.
            var progress = new Progress<string>(text => ExportProgressText = text);
            var generated = await export(db, progress, token);
            // Exports started here never print.
            await OnReportGeneratedAsync(generated, print: false);
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler, so a cancellation shows an informative
            // notification instead of an error dialog.
            Notify("Génération annulée : aucun fichier n'a été créé.");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportsViewModel.RunExportAsync");
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Le rapport n'a pas pu être généré : " + ex.Message);
        }
        finally
        {
            // Disposed and cleared, so a later CancelExport has nothing to cancel.
            _exportCancel?.Dispose();
            _exportCancel = null;
            IsExporting = false;
        }
    }

    [RelayCommand]
    private void CancelExport() => _exportCancel?.Cancel();

    /// <summary>Traitement commun après toute génération : notification cliquable, récents, impression.</summary>
    public async Task OnReportGeneratedAsync(GeneratedReport generated, bool print)
    {
        // LastGenerated is the file behind the notification's open and folder commands.
        LastGenerated = generated;
        NotificationText = $"« {generated.Titre} » a été généré ({generated.Details}).";
        NotificationHasFile = true;
        HasNotification = true;
        await LoadRecentAsync();
        if (print && PrintFileAsync != null)
            await PrintFileAsync(generated.CheminFichier);
    }

    /// <summary>Notification informative (impression confiée au logiciel, exportation annulée…).</summary>
    public void Notify(string text)
    {
        // Clears LastGenerated, so the file commands do nothing after an informative notice.
        LastGenerated = null;
        NotificationText = text;
        NotificationHasFile = false;
        HasNotification = true;
    }

    [RelayCommand]
    private void DismissNotification() => HasNotification = false;

    [RelayCommand]
    private Task OpenLastGenerated() => OpenGeneratedAsync(LastGenerated);

    [RelayCommand]
    private void OpenLastGeneratedFolder()
    {
        // The folder callback receives the file path, not a directory.
        if (LastGenerated != null) OpenFolder?.Invoke(LastGenerated.CheminFichier);
    }

    [RelayCommand]
    private Task OpenGenerated(GeneratedReport? report) => OpenGeneratedAsync(report);

    public async Task OpenGeneratedAsync(GeneratedReport? report)
    {
        if (report == null) return;
        // A recorded report whose file is gone shows a message instead of being opened.
        if (!report.FileExists)
        {
            if (ShowMessageAsync != null)
                await ShowMessageAsync($"Le fichier « {Path.GetFileName(report.CheminFichier)} » " +
                                       "n'existe plus dans le dossier des rapports.\n" +
                                       "Ouvrez « Voir tout » pour le régénérer.");
            return;
        }
        if (OpenFileAsync != null) await OpenFileAsync(report.CheminFichier);
    }

    [RelayCommand]
    private async Task SaveGeneratedAs(GeneratedReport? report)
    {
        if (report == null) return;
        // A missing file reuses the message from OpenGeneratedAsync instead of offering the save
        // dialog.
        if (!report.FileExists) { await OpenGeneratedAsync(report); return; }
        if (SaveAsAsync != null) await SaveAsAsync(report);
    }

    [RelayCommand]
    private async Task ShowAllGenerated()
    {
        // The recent list is refreshed after the awaited library view completes.
        if (ShowAllGeneratedAsync != null) await ShowAllGeneratedAsync();
        await LoadRecentAsync();
    }

    /// <summary>
    /// Régénère un rapport à partir de ses paramètres enregistrés ; l'ancien fichier est remplacé
    /// (deux fichiers strictement identiques ne se superposent pas — SRD §43).
    /// </summary>
    public async Task<GeneratedReport?> RegenerateAsync(GeneratedReport report)
    {
        var user = User;
        if (user == null) return null;
        // Uses the stored parameters, or the default period index 3 when FromJson yields null.
        var parameters = ReportParameters.FromJson(report.Parametres)
                         ?? ReportPeriod.Resolve(3);
        await using var db = _contextFactory();
        GeneratedReport generated;
        // SYN entries are period summaries, rebuilt the same way as ExportSummaryAsync; other ids
        // must still be in the catalog. Exceptions here are not caught and reach the caller.
        if (report.ReportId == "SYN")
        {
            var home = await ReportHomeService.LoadAsync(db, user, parameters);
            var summary = ReportHomeService.BuildSummary(home, parameters, user);
            generated = await ReportExportService.ExportDocumentAsync(
                summary, db, user, report.Format, parameters.ToJson());
        }
        else
        {
            var definition = ReportCatalog.Find(report.ReportId)
                             ?? throw new InvalidOperationException("Ce rapport n'existe plus dans le catalogue.");
            var context = new ReportContext(db, user, parameters);
            generated = await ReportExportService.ExportAsync(definition, context, report.Format);
        }
        // The old entry is removed only after the new file has been generated, so a failed export
        // keeps the previous report; deleteFile: false removes the entry but not the file on disk.
        await ReportStorageService.DeleteAsync(db, user, report.Id, deleteFile: false);
        // Refreshes the recent list so the new file shows up.
        await LoadRecentAsync();
        return generated;
    }

    // =====================================================================
    // Favoris (persistés dans la table ReportFavorite — SRD §33.2)
    // =====================================================================

    public ObservableCollection<GeneratedReport> RecentReports { get; } = new();
    /// <summary>
    /// Mirrors whether RecentReports has any entry.
    /// </summary>
    [ObservableProperty] private bool _hasRecentReports;

    /// <summary>Recharge l'état « favori » des rapports du catalogue.</summary>
    public async Task ReloadFavoritesAsync()
    {
        var user = User;
        if (user == null) return;
        try
        {
            await using var db = _contextFactory();
            // Favorites are read once and each catalog item is matched by ReportId; if ids repeat,
            // the first match wins.
            var favorites = await ReportStorageService.FavoritesAsync(db, user);
            foreach (var item in _allItems)
            {
                var favorite = favorites.FirstOrDefault(f => f.ReportId == item.Id);
                item.IsFavorite = favorite != null;
                // Non-favorites get an empty string, which OpenReport does not read because
                // IsFavorite is false.
                item.FavoriteParameters = favorite?.Parametres ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportsViewModel.ReloadFavoritesAsync");
        }
        // Runs even after a failure, so the lists are rebuilt from whatever flags the items hold.
        ApplyCatalogFilter();
    }

    /// <summary>Rapports générés récents (masqués à la consultation ; fichiers supprimés exclus).</summary>
    public async Task LoadRecentAsync()
    {
        var user = User;
        if (user == null) return;
        try
        {
            await using var db = _contextFactory();
            // Asks storage for at most 5 entries.
            var recent = await ReportStorageService.RecentAsync(db, user, 5);
            // The list is cleared only after the query succeeds, so a failure keeps the previous
            // entries.
            RecentReports.Clear();
            foreach (var report in recent) RecentReports.Add(report);
            HasRecentReports = RecentReports.Count > 0;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportsViewModel.LoadRecentAsync");
        }
    }

    // =====================================================================
    // Recherche globale et actions widget
    // =====================================================================

    public ObservableCollection<ReportSearchResult> SearchResults { get; } = new();
    [ObservableProperty] private string _globalSearch = string.Empty;
    [ObservableProperty] private bool _hasSearchResults;
    private int _searchVersion;

    /// <summary>
    /// The returned task is not awaited; SearchAsync logs its own database errors.
    /// </summary>
    partial void OnGlobalSearchChanged(string value) => SearchAsync(value);

    [RelayCommand]
    private async Task OpenSearchResult(ReportSearchResult? result)
    {
        if (result == null) return;
        // Closes the results panel first; a catalog result opens the report and a file result
        // opens the file.
        HasSearchResults = false;
        if (result.Item != null)
            await OpenReportAsync(result.Item.Id);
        else
            await OpenGeneratedAsync(result.Generated);
    }

    // ------------------------------------------------------------------
    // Recherche rapide — rapports du catalogue + documents dont le nom,
    // la période ou la date du fichier correspondent (SRD V2 §4.13).
    // ------------------------------------------------------------------

    public async Task SearchAsync(string? text)
    {
        // Stamps this call so that its database results can be dropped if another search starts
        // during the query.
        var version = ++_searchVersion;
        var user = User;
        var search = (text ?? string.Empty).Trim();
        SearchResults.Clear();
        // Under two characters after trimming, no search runs; for example, "a " trims to "a",
        // which has length 1.
        if (user == null || search.Length < 2) { HasSearchResults = false; return; }

        // Up to 6 catalog matches by name or description are added at once, before the database
        // query.
        foreach (var item in _allItems.Where(i =>
                     i.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                     || i.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)).Take(6))
            SearchResults.Add(new ReportSearchResult { Title = item.Name, Subtitle = item.Description,
                                                       Kind = item.Family, Item = item });
        try
        {
            await using var db = _contextFactory();
            // The text goes into a SQL LIKE pattern, so % or _ typed by the user act as wildcards.
            var pattern = "%" + search + "%";
            var generated = await ReportStorageService.Visible(db, user)
                .Where(g => EF.Functions.Like(g.Nom, pattern)
                            || EF.Functions.Like(g.Periode, pattern))
                .OrderByDescending(g => g.DateGeneration)
                .Take(6)
                .ToListAsync();
            // An overtaken search stops here and leaves HasSearchResults to the newer call, which
            // has already cleared the list.
            if (version != _searchVersion) return;
            foreach (var g in generated)
                SearchResults.Add(new ReportSearchResult
                {
                    Title = g.Titre,
                    Subtitle = g.Details + " — généré le " + g.FormattedDate,
                    Kind = "Fichier",
                    Generated = g
                });
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportsViewModel.SearchAsync");
        }
        // Counts catalog and file matches together.
        HasSearchResults = SearchResults.Count > 0;
    }

    [ObservableProperty] private string _notificationText = string.Empty;
    [ObservableProperty] private bool _hasNotification;
    [ObservableProperty] private bool _notificationHasFile;
    [ObservableProperty] private GeneratedReport? _lastGenerated;

    /// <summary>Prépare un envoi par courriel puis affiche le fichier à joindre manuellement.</summary>
    public void PrepareEmail(GeneratedReport report)
    {
        // The subject and body are percent-encoded into a mailto link with no recipient and no
        // attachment.
        var subject = report.Titre + " — " + AppConfig.CompanyName;
        var body = "Bonjour,\n\nVeuillez trouver ci-joint le rapport « " + report.Nom + " »"
                   + (string.IsNullOrWhiteSpace(report.Periode) ? "" : " pour la période : " + report.Periode)
                   + $".\nRapport généré le {AppConfig.FormatDate(report.DateGeneration)} à {report.DateGeneration:HH:mm}."
                   + "\n\nCordialement,\n" + AppConfig.CompanyName;
        OpenUri?.Invoke("mailto:?subject=" + Uri.EscapeDataString(subject)
                        + "&body=" + Uri.EscapeDataString(body));
        // The folder is opened so that the file can be attached by hand.
        OpenFolder?.Invoke(report.CheminFichier);
        LoggerService.Log("RAPPORTS", "Email préparé pour le rapport « "
                                      + report.Titre + " » — utilisateur : " + User?.Nom);
    }

    /// <summary>
    /// Catalog and favorites use the same family and text conditions, and favorites also need
    /// IsFavorite. Name and description match as substrings, the id only as a whole; for example,
    /// "v2" matches the item with id V2.
    /// </summary>
    private void ApplyCatalogFilter()
    {
        var search = CatalogSearch.Trim();
        CatalogItems.Clear();
        foreach (var item in _allItems.Where(item =>
                     (_selectedFamily == AllFamilies || item.Family == _selectedFamily)
                     && (search.Length == 0
                         || item.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || item.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || item.Id.Equals(search, StringComparison.OrdinalIgnoreCase))))
            CatalogItems.Add(item);
        Favorites.Clear();
        foreach (var item in _allItems.Where(i => i.IsFavorite
                     && (_selectedFamily == AllFamilies || i.Family == _selectedFamily)
                     && (search.Length == 0
                         || i.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || i.Description.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                         || i.Id.Equals(search, StringComparison.OrdinalIgnoreCase))))
            Favorites.Add(item);
        HasFavorites = Favorites.Count > 0;
        IsCatalogEmpty = CatalogItems.Count == 0;
    }

    // =====================================================================
    // Chargement initial
    // =====================================================================

    partial void OnSelectedPeriodIndexChanged(int value)
    {
        // IsCustomPeriod follows the index even during loading; syncing the export period and
        // reloading are skipped then.
        IsCustomPeriod = value == 8;
        if (_initializing) return;
        // Copies the page period to the export area, which can still be changed on its own
        // afterwards.
        ExportPeriodIndex = value;
        // Not awaited; LoadHomeAsync catches its own errors, and its version counter discards
        // overtaken loads.
        LoadHomeAsync();
    }

    /// <summary>
    /// Date changes reload the dashboard only while the custom period is selected.
    /// </summary>
    partial void OnCustomStartChanged(DateTimeOffset? value) { if (!_initializing && IsCustomPeriod) LoadHomeAsync(); }
    partial void OnCustomEndChanged(DateTimeOffset? value) { if (!_initializing && IsCustomPeriod) LoadHomeAsync(); }

    /// <summary>Résout la période de la page (options + dates personnalisées), avec en soutien
    /// le même choix appliqué aux exportations (proposé librement) — SRD §42.1.</summary>
    private async Task<ReportParameters> ResolveAsync(AppDbContext db, int periodIndex)
    {
        // Only index 7 needs a database query, to find the current fiscal year.
        FiscalYear? current = periodIndex == 7
            ? await ReportPeriod.CurrentFiscalYearAsync(db) : null;
        return ReportPeriod.Resolve(periodIndex,
            CustomStart?.DateTime, CustomEnd?.DateTime, current);
    }

    /// <summary>Charge catalogue, favoris et tableau de bord.</summary>
    public async Task LoadAsync()
    {
        var user = User;
        if (user == null) return;
        _initializing = true;
        try
        {
            // The catalog is filtered for the user before any list is built.
            _allItems = ReportCatalog.For(user).Select(d => new ReportCatalogItem(d)).ToList();

            Families.Clear();
            // The "Tous" chip comes first, then the families in ReportFamily.All order that have
            // at least one item.
            Families.Add(new ReportFamilyChip { Name = AllFamilies });
            foreach (var family in ReportFamily.All)
                if (_allItems.Any(i => i.Family == family))
                    Families.Add(new ReportFamilyChip { Name = family });
            // The selected family survives a reload if its chip still exists; otherwise it falls
            // back to all families.
            if (Families.All(f => f.Name != _selectedFamily)) _selectedFamily = AllFamilies;
            foreach (var f in Families) f.IsSelected = f.Name == _selectedFamily;

            // The export type is kept by id across reloads, falls back to the first item, and is
            // null when there is none.
            var previous = SelectedExportType?.Id;
            ExportTypes.Clear();
            foreach (var item in _allItems) ExportTypes.Add(item);
            SelectedExportType = ExportTypes.FirstOrDefault(i => i.Id == previous)
                                 ?? ExportTypes.FirstOrDefault();

            // Administrateur and Comptable get 4 card columns, Stock gets 2, and every other role
            // gets 1; Stock alone loses the summary export.
            bool isPowerRole = user.Role is "Administrateur" or "Comptable";
            ShowSummaryExport = user.Role != "Stock";
            CardColumns = isPowerRole ? 4 : user.Role == "Stock" ? 2 : 1;
        }
        finally
        {
            // Cleared before the awaited loads, so later period changes reload normally.
            _initializing = false;
        }

        // Favorites load first; ReloadFavoritesAsync also fills CatalogItems and Favorites for the
        // first time through ApplyCatalogFilter.
        await ReloadFavoritesAsync();
        await LoadHomeAsync();
        await LoadRecentAsync();
    }

    /// <summary>Résout la période de la page puis recharge les cartes et les graphiques.</summary>
    public async Task LoadHomeAsync()
    {
        var user = User;
        if (user == null) return;
        // Any period change that starts a newer load makes this call discard its results.
        var version = ++_loadVersion;
        IsLoading = true;
        try
        {
            await using var db = _contextFactory();
            var parameters = await ResolveAsync(db, SelectedPeriodIndex);
            var data = await ReportHomeService.LoadAsync(db, user, parameters);
            // Overtaken loads leave the cards unchanged and let the newer call clear IsLoading.
            if (version != _loadVersion) return;
            _homeData = data;
            PeriodLabel = parameters.PeriodLabel;

            Cards.Clear();
            foreach (var card in data.Cards) Cards.Add(card);
            Categories.Clear();
            foreach (var slice in data.Categories) Categories.Add(slice);

            ShowCharts = data.ShowCharts;
            // The charts are null whenever the data says charts are hidden.
            EvolutionChart = data.ShowCharts ? data.EvolutionChart : null;
            HasEvolutionData = EvolutionChart is { IsEmpty: false };
            CategoryChart = data.ShowCharts ? data.CategoryChart : null;
            // Category data counts only slices with a positive value and does not depend on
            // ShowCharts.
            HasCategoryData = data.Categories.Any(c => c.Value > 0);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportsViewModel.LoadHomeAsync");
        }
        finally
        {
            // Only the latest load clears the indicator, so it stays on while a newer load is
            // still running.
            if (version == _loadVersion) IsLoading = false;
        }
    }
}
