/*
 * Drives one inventory count screen. LoadAsync opens a fresh context, reads the count, builds a
 * line filter from the search, status and review toggles, then fetches one page of lines and a
 * summary through InventoryService and re-raises the mode flags. Each command runs its service
 * call through RunAsync, which checks for a user, opens its own context and turns exceptions into
 * ErrorMessage; most commands then reload through SafeLoadAsync. Dialogs and exports are delegates
 * the view assigns. When one is null, its command returns early, or skips the confirmation in the
 * case of ConfirmAsync. Changes to filter and mode properties reload the list through the
 * generated partial change hooks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Pilote un inventaire : comptage aveugle par scan ou recherche (le stock
/// théorique n'est affiché qu'après la révélation), revue des écarts
/// (comptage aveugle par défaut, démasquage possible en cours de
/// comptage), puis validation définitive. Chaque accès rouvre le
/// DbContext (pagination serveur).
/// </summary>
public partial class InventoryCountViewModel : PagedListViewModel
{
    /// <summary>
    /// Number of rows requested per call to GetLinesAsync; it also drives the page count computed
    /// by SetPaging.
    /// </summary>
    protected override int PageSize => 25;

    /// <summary>
    /// Every query and service call below filters on this identifier.
    /// </summary>
    private readonly int _countId;
    /// <summary>
    /// Called once per load or command, and each context is disposed at the end of that operation,
    /// so no tracked entity survives from one operation to the next.
    /// </summary>
    private readonly Func<AppDbContext> _newContext;
    private readonly User? _currentUser;

    /// <summary>Vrai si un comptage ou une qualification a modifié la base.</summary>
    public bool HasChanged { get; private set; }

    /// <summary>
    /// Utilisateur pour les contrôles métier : l'utilisateur fourni au
    /// constructeur, sinon l'utilisateur en session.
    /// </summary>
    private User? CurrentUser => _currentUser ?? CurrentSession.CurrentUser;

    /// <summary>
    /// False until LoadAsync has set Count, which makes every permission that depends on it false
    /// before the first load.
    /// </summary>
    public bool IsEnCours => Count?.IsEnCours ?? false;

    /// <summary>Comptage ou recomptage : permis à tout utilisateur disposant du droit de gérer les inventaires.</summary>
    public bool CanCount => IsEnCours && CurrentUser?.CanManageInventories == true;

    /// <summary>Consultation ou rédaction de la revue : droit de revue requis.</summary>
    public bool CanReview => CurrentUser?.CanReviewInventories == true;

    /// <summary>
    /// Gates recount marking and line comments, which need the review right and not the count
    /// right.
    /// </summary>
    public bool CanEditReview => IsEnCours && CanReview;

    /// <summary>Validation : droit de valider les inventaires requis.</summary>
    public bool CanValidate => IsEnCours && CurrentUser?.CanValidateInventories == true;

    /// <summary>
    /// Cancelling uses exactly the same condition as counting.
    /// </summary>
    public bool CanCancel => CanCount;

    /// <summary>Comptage à l'aveugle : stock théorique masqué jusqu'à la révélation.</summary>
    public bool IsBlind => Count?.ComptageAveugle ?? true;

    /// <summary>Le stock théorique est visible : inventaire non aveugle, ou révélé (droit de revue, à la demande ou en mode revue).</summary>
    public bool ShowTheoretical => !IsBlind || (CanReview && (RevealTheoretical || IsReviewMode));

    /// <summary>Le compteur peut révéler le stock théorique pendant le comptage (inventaire aveugle seulement).</summary>
    public bool CanRevealTheoretical => IsBlind && CanReview && !IsReviewMode;

    public bool IsCountingMode => !IsReviewMode;

    /// <summary>Saisie de comptage visible : mode comptage ET droit de compter.</summary>
    public bool ShowCountingInputs => IsCountingMode && CanCount;

    /// <summary>
    /// À la validation, les lignes non comptées peuvent être considérées
    /// à 0, uniquement sur la totalité des produits.
    /// </summary>
    public bool CanCountUncountedAsZero => CanValidate && Count?.Type == "Complet";

    /// <summary>
    /// Index 0 means no status filter; any other entry is passed as text in
    /// InventoryLineFilter.Statut.
    /// </summary>
    public string[] StatusOptions { get; } =
        new[] { "Tous les produits", "À compter", "Compté", "À recompter" };

    /// <summary>
    /// These computed properties raise no change events of their own, so this must run whenever
    /// Count, IsReviewMode or RevealTheoretical changes.
    /// </summary>
    private void NotifyModes()
    {
        OnPropertyChanged(nameof(IsEnCours));
        OnPropertyChanged(nameof(CanCount));
        OnPropertyChanged(nameof(CanEditReview));
        OnPropertyChanged(nameof(CanValidate));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(IsBlind));
        OnPropertyChanged(nameof(ShowTheoretical));
        OnPropertyChanged(nameof(CanRevealTheoretical));
        OnPropertyChanged(nameof(IsCountingMode));
        OnPropertyChanged(nameof(ShowCountingInputs));
        OnPropertyChanged(nameof(CanCountUncountedAsZero));
    }

    /// <summary>
    /// Any value other than "review", including null, selects counting mode; a request for "review"
    /// without review right is ignored.
    /// </summary>
    [RelayCommand]
    private void SetMode(string? mode)
    {
        if (mode == "review" && !CanReview) return; // pas de mode « Revue » sans droit de revue
        IsReviewMode = mode == "review"; // déclenche le rechargement
    }

    /// <summary>
    /// Loaded without change tracking and replaced on every load.
    /// </summary>
    [ObservableProperty] private InventoryCount? _count;
    [ObservableProperty] private string _title = "Inventaire";
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private ObservableCollection<InventoryLineItemViewModel> _lines = new();
    [ObservableProperty] private string _scanText = string.Empty;
    [ObservableProperty] private string _scanMessage =
        "Lisez un code-barres ou un numéro de série, ou recherchez un produit dans la liste.";
    /// <summary>Vrai si le dernier scan a échoué.</summary>
    [ObservableProperty] private bool _scanIsError;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private int _selectedStatusIndex;
    [ObservableProperty] private bool _isReviewMode;
    /// <summary>
    /// This toggle and the next one only reach the filter while review mode is on; in counting mode
    /// they are ignored.
    /// </summary>
    [ObservableProperty] private bool _ecartsSeulement;
    [ObservableProperty] private bool _auDessusDuSeuil;
    [ObservableProperty] private bool _revealTheoretical;

    [ObservableProperty] private double _progression;
    [ObservableProperty] private string _progressionDisplay = "0 / 0 produit compté";
    [ObservableProperty] private string _ecartsPositifsDisplay = "—";
    [ObservableProperty] private string _ecartsNegatifsDisplay = "—";
    [ObservableProperty] private string _ecartNetDisplay = "—";
    [ObservableProperty] private string _produitsComptesDisplay = "0";

    [ObservableProperty] private string _errorMessage = string.Empty;
    /// <summary>
    /// Set only around validation.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>Demande de confirmation simple (annulation, etc.).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Dialogue de validation : retourne le justificatif et le
    /// choix « considérer 0 ».</summary>
    public Func<string, bool, Task<(string Justification, bool CountAsZero)?>>? RequestValidationAsync { get; set; }

    /// <summary>Export de la feuille de comptage.</summary>
    public Func<InventoryCount, Task>? ExportCountSheetAsync { get; set; }

    /// <summary>Export du rapport d'écarts.</summary>
    public Func<InventoryCount, Task>? ExportGapReportAsync { get; set; }

    /// <summary>
    /// Raised by Close and after a successful cancellation.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>Émis après une saisie de scan, pour que la vue repose le curseur sur la zone de scan.</summary>
    public event Action? FocusScanRequested;

    /// <summary>
    /// Nothing is loaded here, so the caller must run LoadAsync. Without a factory, each operation
    /// creates a plain AppDbContext.
    /// </summary>
    public InventoryCountViewModel(int countId, Func<AppDbContext>? contextFactory = null, User? currentUser = null)
    {
        _countId = countId;
        _newContext = contextFactory ?? (() => new AppDbContext());
        _currentUser = currentUser;
    }

    /// <summary>
    /// A missing count throws InvalidOperationException, which this method does not catch.
    /// </summary>
    public override async Task LoadAsync()
    {
        await using var db = _newContext();
        var count = await db.InventoryCounts.AsNoTracking()
            .Include(c => c.User)
            .FirstOrDefaultAsync(c => c.Id == _countId)
            ?? throw new InvalidOperationException("Inventaire introuvable.");
        // Fills the display name on the detached entity, using "—" when no user is linked.
        count.UserName = count.User?.Nom ?? "—";
        Count = count;
        Title = $"Inventaire {count.Numero}";
        Subtitle = $"{count.PerimetreDisplay}  |  Ouvert le {count.FormattedDateOuverture} par {count.UserName}  |  {count.StatutDisplay}"
            + (count.ComptageAveugle ? "  |  Comptage à l'aveugle" : string.Empty);
        // Raised before the filter and ShowTheoretical are read, because both depend on the Count
        // just assigned.
        NotifyModes();

        var filter = new InventoryLineFilter
        {
            Search = Search,
            Statut = SelectedStatusIndex > 0 ? StatusOptions[SelectedStatusIndex] : null,
            EcartsSeulement = IsReviewMode && EcartsSeulement,
            AuDessusDuSeuil = IsReviewMode && AuDessusDuSeuil
        };
        // If SetPaging moves CurrentPage, the rows fetched for the out-of-range page are replaced
        // by a second query. For example, when page 4 is requested but the new filter leaves 30
        // rows (two pages of 25), page 2 is refetched. The total from that second call is
        // discarded.
        var requestedPage = CurrentPage;
        var (rows, total) = await InventoryService.GetLinesAsync(db, _countId, filter, CurrentPage, PageSize);
        SetPaging(total);
        if (CurrentPage != requestedPage) // page courante hors borne après changement de filtre
        {
            (rows, _) = await InventoryService.GetLinesAsync(db, _countId, filter, CurrentPage, PageSize);
        }

        // Captured once so every line and every summary amount use the same visibility.
        var show = ShowTheoretical;
        Lines = new ObservableCollection<InventoryLineItemViewModel>(rows.Select(r => new InventoryLineItemViewModel(r, show)));

        var summary = await InventoryService.GetSummaryAsync(db, _countId);
        Progression = summary.Progression;
        ProgressionDisplay = $"{summary.ProduitsComptes} / {summary.ProduitsTotal} produit(s) compté(s)"
            + (summary.ProduitsARecompter > 0 ? $" — {summary.ProduitsARecompter} à recompter" : string.Empty);
        ProduitsComptesDisplay = $"{summary.ProduitsComptes} sur {summary.ProduitsTotal}";
        // The three gap amounts are masked when theoretical stock is hidden, since a gap combined
        // with the counted quantity would disclose the theoretical figure.
        EcartsPositifsDisplay = show ? AppConfig.FormatAmount(summary.EcartsPositifs) : "•••";
        EcartsNegatifsDisplay = show ? AppConfig.FormatAmount(summary.EcartsNegatifs) : "•••";
        EcartNetDisplay = show ? AppConfig.FormatAmount(summary.EcartNet) : "•••";
    }

    /// <summary>
    /// Clears the previous error and runs the action only when a user exists, each time on a fresh
    /// context. InvalidOperationException and UnauthorizedAccessException messages are shown as is;
    /// any other exception is logged and shown with a prefix. Callers learn whether the action
    /// succeeded only through flags set inside the lambda.
    /// </summary>
    private async Task RunAsync(Func<AppDbContext, User, Task> action)
    {
        ErrorMessage = string.Empty;
        var user = CurrentUser;
        if (user is null)
        {
            ErrorMessage = "Session expirée : reconnectez-vous.";
            return;
        }
        try
        {
            await using var db = _newContext();
            await action(db, user);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(InventoryCountViewModel));
            ErrorMessage = $"Erreur : {ex.Message}";
        }
    }

    // ----------------------------------------------------------------- //
    //                               SCAN                                //
    // ----------------------------------------------------------------- //

    [RelayCommand]
    private async Task ScanAsync()
    {
        var code = ScanText;
        // Empty input, or a user without the count right, does nothing, not even clearing the
        // field.
        if (string.IsNullOrWhiteSpace(code) || !CanCount) return;
        await RunAsync(async (db, user) =>
        {
            var result = await InventoryService.ScanAsync(_countId, code, user, db);
            ScanMessage = result.Message;
            ScanIsError = !result.Ok;
        });
        // The field is cleared, the list reloaded and focus requested even when the scan failed or
        // the session had expired.
        ScanText = string.Empty;
        await SafeLoadAsync();
        FocusScanRequested?.Invoke();
    }

    [RelayCommand]
    private async Task SaveQuantityAsync(InventoryLineItemViewModel? item)
    {
        if (item is null || !CanCount) return;
        // Unparsable or negative input stops here with a message and never touches the database.
        if (!Qty.TryParse(item.QuantiteInput, out var quantity) || quantity < 0)
        {
            ErrorMessage = $"Saisissez une quantité positive ou nulle pour « {item.Name} » (1,5 pour un article au kg).";
            return;
        }
        await RunAsync((db, user) => InventoryService.SetQuantityAsync(_countId, item.ProductId, quantity, user, db, item.VariantId));
        await SafeLoadAsync();
    }

    /// <summary>Saisie détaillée des lots de la ligne (dialogue fourni par la vue).</summary>
    public Func<string, System.Collections.Generic.List<InventoryCountLot>, bool,
        Task<System.Collections.Generic.List<InventoryService.LotCountInput>?>>? AskLotCountsAsync { get; set; }

    [RelayCommand]
    private async Task CountLotsAsync(InventoryLineItemViewModel? item)
    {
        // Without a lot dialog supplied by the view, the command does nothing.
        if (item is null || !CanCount || AskLotCountsAsync is null) return;

        System.Collections.Generic.List<InventoryCountLot> rows;
        // A short-lived context reads the lot rows and is disposed before the dialog opens, so no
        // context stays open while the user types.
        await using (var db = _newContext())
        {
            rows = await InventoryService.GetLotCountsAsync(db, _countId, item.ProductId, item.VariantId);
        }
        // The dialog receives the current visibility flag, so it follows the same blind rule as
        // the list.
        var counts = await AskLotCountsAsync("Comptage par lot — " + item.Name, rows, ShowTheoretical);
        if (counts is null) return; // annulé

        // The save uses its own context opened by RunAsync, separate from the one used for
        // reading.
        await RunAsync((d, u) => InventoryService.SetLotCountsAsync(_countId, item.ProductId, counts, u, d, item.VariantId));
        await SafeLoadAsync();
    }

    [RelayCommand]
    private async Task ConfirmSerialAsync(InventoryLineItemViewModel? item)
    {
        if (item is null || !CanCount) return;

        // Aucun numéro lu : confirmation, puis tous les « En stock » de
        // l'article sont marqués « manquants » à la validation.
        if (!item.Row.EstCompte && ConfirmAsync is not null)
        {
            var ok = await ConfirmAsync(
                $"Terminer le comptage de « {item.Name} » sans aucun numéro lu ?\nÀ la validation, tous ses numéros « En stock » seront marqués « Manquant ».");
            if (!ok) return;
        }

        await RunAsync((db, user) => InventoryService.ConfirmSerialCountAsync(_countId, item.ProductId, user, db, item.VariantId));
        await SafeLoadAsync();
    }

    [RelayCommand]
    private async Task RecountAsync(InventoryLineItemViewModel? item)
    {
        if (item is null || !CanEditReview) return;
        // Marking a recount requires the review edit right, not the count right.
        await RunAsync((db, user) => InventoryService.MarkRecountAsync(_countId, item.ProductId, user, db, item.VariantId));
        await SafeLoadAsync();
    }

    [RelayCommand]
    private async Task SaveCommentAsync(InventoryLineItemViewModel? item)
    {
        if (item is null || !CanEditReview) return;
        // Saves whatever text the row currently holds in Commentaire.
        await RunAsync((db, user) => InventoryService.SetLineCommentAsync(_countId, item.ProductId, item.Commentaire, user, db, item.VariantId));
        await SafeLoadAsync();
    }

    // ----------------------------------------------------------------- //
    //                          VALIDATION / REVUE                        //
    // ----------------------------------------------------------------- //

    [RelayCommand]
    private async Task ValidateInventoryAsync()
    {
        // Without a validation dialog the command cannot collect a justification, so it stops
        // here.
        if (!CanValidate || Count is null || RequestValidationAsync is null) return;

        var message =
            $"Valider l'inventaire {Count.Numero} ?\n" +
            "Une sauvegarde de la base est faite, puis le stock est ajusté pour " +
            "chaque écart. Cette validation est définitive.";
        // The "count as zero" choice is offered only for a "Complet" inventory.
        var answer = await RequestValidationAsync(message, CanCountUncountedAsZero);
        if (answer is null) return;

        // RunAsync catches every exception, so IsBusy is always reset below.
        IsBusy = true;
        // Becomes true only if ValidateAsync completes without throwing.
        var validated = false;
        await RunAsync(async (db, user) =>
        {
            await InventoryService.ValidateAsync(_countId, user, answer.Value.Justification, answer.Value.CountAsZero, db);
            validated = true;
        });
        IsBusy = false;

        if (validated)
        {
            HasChanged = true;
            // Switching to review mode reloads through its change hook when it was off. The
            // SafeLoadAsync below reloads in every case, which picks up the new status so that
            // IsEnCours and the editing rights turn false.
            IsReviewMode = true;
        }
        await SafeLoadAsync();
    }

    [RelayCommand]
    private async Task CancelInventoryAsync()
    {
        // When the view supplies no ConfirmAsync, cancellation proceeds without asking.
        if (!CanCancel || Count is null) return;
        if (ConfirmAsync is not null && !await ConfirmAsync(
                $"Annuler l'inventaire {Count.Numero} ?\nLe comptage sera abandonné et le stock ne sera pas modifié."))
            return;

        // After a successful cancellation the screen closes instead of reloading; on failure it
        // stays open showing ErrorMessage.
        var cancelled = false;
        await RunAsync(async (db, user) =>
        {
            await InventoryService.CancelAsync(_countId, user, db);
            cancelled = true;
        });
        if (cancelled)
        {
            HasChanged = true;
            RequestClose?.Invoke();
        }
    }

    [RelayCommand]
    private async Task ExportSheetAsync()
    {
        // The count sheet needs no review right, unlike the gap report below.
        if (Count is not null && ExportCountSheetAsync is not null)
            await ExportCountSheetAsync(Count);
    }

    [RelayCommand]
    private async Task ExportReportAsync()
    {
        if (Count is not null && CanReview && ExportGapReportAsync is not null)
            await ExportGapReportAsync(Count);
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Each filter change reloads the list through the base class Reload.
    /// </summary>
    partial void OnSearchChanged(string value) => Reload();
    partial void OnSelectedStatusIndexChanged(int value) => Reload();
    /// <summary>
    /// Mode and reveal changes also re-raise the mode flags, since ShowTheoretical and the input
    /// visibility depend on them.
    /// </summary>
    partial void OnIsReviewModeChanged(bool value) { NotifyModes(); Reload(); }
    partial void OnEcartsSeulementChanged(bool value) => Reload();
    partial void OnAuDessusDuSeuilChanged(bool value) => Reload();
    partial void OnRevealTheoreticalChanged(bool value) { NotifyModes(); Reload(); }
}
