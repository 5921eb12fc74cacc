/*
 * Drives an eight-screen setup wizard that moves the business from its pre-go-live data to live
 * operation; every value comes from and goes back to the database through GoLiveService. LoadAsync
 * reads the saved state, chooses the starting screen and loads it. Next, Back and GoToStep each
 * save the screen being left, load the target screen's data, then switch Step, all inside
 * GuardAsync so a failure leaves the user where they were. Each database call runs through
 * RunAsync on a worker thread with its own short-lived context. Validate is the only irreversible
 * action; after it, CanEdit turns false and every save path returns early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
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
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Assistant de mise en service (R10) : pilote la transition de la période « avant application »
/// vers l'exploitation réelle. Chaque écran lit son état dans la base et s'enregistre quand on
/// le quitte — la validation finale est le seul acte définitif (écriture d'ouverture, verrou des
/// périodes antérieures, date de bascule fixée).
///
/// Chaque opération utilise un AppDbContext éphémère, hors du thread UI.
/// </summary>
public partial class GoLiveWizardViewModel : ViewModelBase
{
    /// <summary>
    /// Permissions checked by CanView, IsAdmin and every edit command are read from this user; the
    /// same instance is passed to each service call.
    /// </summary>
    private readonly User _user;
    /// <summary>
    /// Builds a fresh context for each operation; RunAsync and RefreshActivityTypes dispose it when
    /// done, so no context outlives one call.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;
    /// <summary>
    /// Set only while LoadAsync assigns the stored values, so OnNoCostConfirmedChanged does not
    /// write the loaded value straight back to the database.
    /// </summary>
    private bool _loading;

    public GoLiveWizardViewModel(User user, Func<AppDbContext>? contextFactory = null)
    {
        _user = user;
        // Without an injected factory, each call builds a new default AppDbContext.
        _contextFactory = contextFactory ?? (() => new AppDbContext());
        // Step numbers 1 to 8 must match the cases of LoadStepAsync and the IsStepN properties;
        // UpdateSteps matches items to Step by Number.
        Steps = new[]
        {
            new ImportStepItem(1, "Préparation"),
            new ImportStepItem(2, "Stock"),
            new ImportStepItem(3, "Trésorerie"),
            new ImportStepItem(4, "Clients"),
            new ImportStepItem(5, "Fournisseurs"),
            new ImportStepItem(6, "Capital et autres"),
            new ImportStepItem(7, "Contrôle"),
            new ImportStepItem(8, "Validation")
        };
        // Marks step 1 as current before any data is loaded.
        UpdateSteps();
    }

    /// <summary>Confirmation fournie par la vue, retourne true si confirmée.</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Message à l'utilisateur fourni par la vue.</summary>
    public Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>Confirmation forte : reçoit le titre, le message et le mot que l'utilisateur doit
    /// recopier ; retourne la saisie (chaîne vide si annulé).</summary>
    public Func<string, string, string, Task<string?>>? ConfirmWordAsync { get; set; }

    /// <summary>Branchements vers les assistants d'import, l'ouverture de page et le fichier.</summary>
    public Func<string, Task<bool>>? OpenImportAsync { get; set; }
    /// <summary>
    /// Expected to return true once a reset has been carried out; ResetTestData reloads only in
    /// that case.
    /// </summary>
    public Func<Task<bool>>? RequestResetAsync { get; set; }
    public Func<string, Task>? OpenFileAsync { get; set; }
    /// <summary>
    /// Receives the page name passed to OpenPage; null or empty names are filtered before the call.
    /// </summary>
    public Action<string>? NavigateTo { get; set; }
    public Action? CloseAction { get; set; }

    /// <summary>
    /// Raised after a reset and after a successful validation so the host can refresh anything that
    /// depends on the go-live state.
    /// </summary>
    public event Action? StateChanged;

    /// <summary>Utilisateur actif autorisé à consulter la mise en service (R7).</summary>
    public bool CanView => _user is { Actif: true, CanViewGoLive: true };

    /// <summary>Administrateur actif : seul habilité à préparer et valider (R2).</summary>
    public bool IsAdmin => _user is { Actif: true, CanManageGoLive: true };

    /// <summary>
    /// Changing it recomputes the read-only properties below; UpdateSteps must still be called
    /// separately because IsDone also depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyPropertyChangedFor(nameof(IsReadOnly))]
    [NotifyPropertyChangedFor(nameof(ReadOnlyNotice))]
    [NotifyPropertyChangedFor(nameof(HasReadOnlyNotice))]
    private bool _isValidated;

    /// <summary>On ne modifie jamais en silence une mise en service validée (R8) : tout est
    /// consultable, rien ne s'enregistre.</summary>
    public bool CanEdit => IsAdmin && !IsValidated;
    /// <summary>
    /// True for non-admins and after validation.
    /// </summary>
    public bool IsReadOnly => !CanEdit;

    /// <summary>
    /// Three cases: validated gives the dated notice, admin before validation gives an empty string
    /// (so HasReadOnlyNotice is false), any other user gives the consultation-only notice.
    /// </summary>
    public string ReadOnlyNotice => IsValidated
        ? "La mise en service a été validée le " + ValidationDateText +
          " : l'ouverture est définitive et se consulte en lecture seule."
        : IsAdmin ? string.Empty
            : "Consultation en lecture seule : seul un administrateur peut préparer et valider la mise en service.";

    public bool HasReadOnlyNotice => ReadOnlyNotice.Length > 0;

    /// <summary>
    /// Filled from DateBascule on load or from the validation result; ReadOnlyNotice embeds it,
    /// hence the notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadOnlyNotice))]
    private string _validationDateText = string.Empty;

    public IReadOnlyList<ImportStepItem> Steps { get; }

    /// <summary>
    /// Also drives CanGoBack and ShowNext; navigation commands assign it only after the target
    /// screen has loaded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1))]
    [NotifyPropertyChangedFor(nameof(IsStep2))]
    [NotifyPropertyChangedFor(nameof(IsStep3))]
    [NotifyPropertyChangedFor(nameof(IsStep4))]
    [NotifyPropertyChangedFor(nameof(IsStep5))]
    [NotifyPropertyChangedFor(nameof(IsStep6))]
    [NotifyPropertyChangedFor(nameof(IsStep7))]
    [NotifyPropertyChangedFor(nameof(IsStep8))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(ShowNext))]
    private int _step = 1;

    /// <summary>
    /// Keeps the step bar's current and done markers in line with Step on every change.
    /// </summary>
    partial void OnStepChanged(int value) => UpdateSteps();

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;
    public bool IsStep5 => Step == 5;
    public bool IsStep6 => Step == 6;
    public bool IsStep7 => Step == 7;
    public bool IsStep8 => Step == 8;
    /// <summary>
    /// Reads IsBusy so the back button is disabled while an operation runs; IsBusy notifies this
    /// property.
    /// </summary>
    public bool CanGoBack => Step > 1 && !IsBusy;
    /// <summary>
    /// Step 8 has no next screen; Validate takes its place.
    /// </summary>
    public bool ShowNext => Step < 8;

    /// <summary>
    /// Set and cleared only by GuardAsync; the navigation commands return early while it is true,
    /// so two operations cannot overlap.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(CanValidate))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;
    /// <summary>
    /// The view shows ErrorMessage only when it is non-empty; GuardAsync clears it at the start of
    /// each operation.
    /// </summary>
    public bool HasError => ErrorMessage.Length > 0;

    private void UpdateSteps()
    {
        foreach (var s in Steps)
        {
            s.IsCurrent = s.Number == Step;
            // Once validated, every step shows as done whatever the current screen is; otherwise
            // only steps before Step are done.
            s.IsDone = s.Number < Step || IsValidated;
        }
    }

    // ------------------------------------------------------------------
    // Opérations de base : contexte éphémère hors thread UI
    // ------------------------------------------------------------------
    private async Task<T> RunAsync<T>(Func<AppDbContext, Task<T>> action)
        => await Task.Run(async () =>
        {
            // The context lives only for this action: everything the action needs from the
            // database must be read or saved before its task completes.
            await using var db = _contextFactory();
            // Several service calls chained in one action share this context; separate RunAsync
            // calls each get their own.
            return await action(db);
        });

    /// <summary>
    /// Non-generic overload: wraps the action so it returns a dummy true and reuses the generic
    /// version.
    /// </summary>
    private Task RunAsync(Func<AppDbContext, Task> action)
        => RunAsync(async db => { await action(db); return true; });

    /// <summary>
    /// Returns true on success and false on any error, so callers such as Close and Validate can
    /// stop. Domain errors (go-live, access, import, invalid operation) show their message as is;
    /// anything else is logged and shown with a generic prefix. No exception escapes.
    /// </summary>
    private async Task<bool> GuardAsync(Func<Task> action)
    {
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex) when (ex is GoLiveException or UnauthorizedAccessException
                                        or ImportException or InvalidOperationException)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(GoLiveWizardViewModel));
            ErrorMessage = "Une erreur est survenue : " + ex.Message;
            return false;
        }
        finally
        {
            // In finally so the busy flag is cleared even after a failure, re-enabling navigation.
            IsBusy = false;
        }
    }

    public bool IsLoaded { get; private set; }

    public async Task LoadAsync()
    {
        // Set before the permission check, so a refused user still counts as loaded and only sees
        // the access message.
        IsLoaded = true;
        if (!CanView)
        {
            ErrorMessage = "Accès refusé : la mise en service est réservée à l'administrateur et au comptable.";
            return;
        }
        await GuardAsync(async () =>
        {
            // A null state means nothing has been saved yet; the null-conditional reads below then
            // give not validated, no dates and step 1.
            var state = await RunAsync(GoLiveService.FindAsync);
            IsValidated = state is { IsValidated: true };
            ValidationDateText = state?.DateBascule is DateTime done
                ? AppConfig.FormatDate(done)
                : string.Empty;

            // Guards the NoCostConfirmed assignment; without it the change handler would save the
            // loaded value back.
            _loading = true;
            PlannedDate = state?.DateBasculePrevue is DateTime planned
                ? new DateTimeOffset(planned) : null;
            NoCostConfirmed = state?.StockSansCoutConfirme == true;
            _loading = false;

            // A validated wizard always reopens on the control screen; otherwise the stored step
            // is clamped, e.g. a stored 12 gives 8, a stored 0 gives 1, and no state gives 1.
            var saved = IsValidated ? 7 : Math.Clamp(state?.EtapeCourante ?? 1, 1, 8);
            // Only an editor resumes at the saved step; a read-only user starts at step 1 before
            // validation or step 7 after it.
            Step = CanEdit ? saved : (IsValidated ? 7 : 1);
            // Called explicitly because Step may not change (e.g. already 1) while IsValidated
            // did, and IsDone depends on both.
            UpdateSteps();
            await LoadStepAsync(Step);
        });
    }

    /// <summary>
    /// Fills the properties of one screen from the database; it does not change Step, so callers
    /// can load before switching.
    /// </summary>
    private async Task LoadStepAsync(int step)
    {
        switch (step)
        {
            case 1: await LoadPreparationAsync(); break;
            case 2: await LoadStockAsync(); break;
            case 3: await LoadTreasuryAsync(); break;
            case 4: await LoadItemsAsync("Client"); break;
            case 5: await LoadItemsAsync("Fournisseur"); break;
            case 6: await LoadCapitalAsync(); break;
            case 7: await LoadSummaryAsync(); break;
            // Step 8 and any out-of-range value load the validation screen.
            default: await LoadValidationAsync(); break;
        }
    }

    /// <summary>
    /// Writes the fields that are only kept in the form until the screen is left: planned date (1),
    /// treasury balances (3) and capital (6). Other steps save through their own commands, so
    /// nothing is done for them here. Does nothing when not editable.
    /// </summary>
    private async Task SaveStepAsync(int step)
    {
        if (!CanEdit) return;
        var user = _user;
        switch (step)
        {
            case 1:
                // Only the date part is kept, dropping the time and offset of the picker value.
                var planned = PlannedDate?.Date;
                await RunAsync(db => GoLiveService.SavePreparationAsync(db, user, planned));
                break;
            case 3:
                // Parsed on the calling thread before RunAsync; a bad amount throws here and
                // nothing is saved.
                var balances = ReadTreasury();
                await RunAsync(db => GoLiveService.SaveTreasuryAsync(db, user, balances));
                break;
            case 6:
                // An empty field reads as 0, so clearing it saves a capital of zero.
                var capital = ReadAmount(CapitalText, "Le capital social");
                await RunAsync(db => GoLiveService.SaveCapitalAsync(db, user, capital));
                break;
        }
    }

    // ------------------------------------------------------------------
    // Navigation : chaque écran est enregistré dès qu'on le quitte
    // ------------------------------------------------------------------
    [RelayCommand]
    private async Task Next()
    {
        // Guard repeated in code because the command can be invoked directly even when the button
        // is hidden.
        if (IsBusy || Step >= 8) return;
        // Computed before the guarded block because Step is only changed at its end.
        var target = Step + 1;
        await GuardAsync(async () =>
        {
            // Saves the screen being left first; if saving throws, GuardAsync stops here and the
            // user stays on the current screen with the error.
            await SaveStepAsync(Step);
            // Only an editor persists the reached step, which LoadAsync later uses to resume.
            if (CanEdit) await RunAsync(db => GoLiveService.SetStepAsync(db, _user, target));
            await LoadStepAsync(target);
            // Assigned last so the view switches only when the target data is already loaded.
            Step = target;
        });
    }

    [RelayCommand]
    private async Task Back()
    {
        // CanGoBack covers both step 1 and a running operation.
        if (!CanGoBack) return;
        var target = Step - 1;
        await GuardAsync(async () =>
        {
            // Saves the current screen like Next but does not store the target step, so the saved
            // progress is not moved backwards.
            await SaveStepAsync(Step);
            await LoadStepAsync(target);
            Step = target;
        });
    }

    [RelayCommand]
    private async Task GoToStep(ImportStepItem? item)
    {
        // Clicking the current step or a missing item does nothing; any other step can be reached
        // directly, forward or back.
        if (item == null || IsBusy || item.Number == Step) return;
        var target = item.Number;
        await GuardAsync(async () =>
        {
            await SaveStepAsync(Step);
            await LoadStepAsync(target);
            Step = target;
        });
    }

    [RelayCommand]
    private async Task Close()
    {
        if (IsBusy) return;
        // Only editors save on close; if the save fails the window stays open with the error
        // shown.
        if (CanEdit && !await GuardAsync(() => SaveStepAsync(Step))) return;
        CloseAction?.Invoke();
    }

    /// <summary>Ouvre une page de l'application.</summary>
    [RelayCommand]
    private void OpenPage(string? page)
    {
        if (!string.IsNullOrEmpty(page)) NavigateTo?.Invoke(page);
    }

    // ------------------------------------------------------------------
    // Saisie des montants (virgule ou point, espaces tolérés ; négatif = solde créditeur)
    // ------------------------------------------------------------------
    private static decimal ReadAmount(string? text, string label, bool allowNegative = false)
    {
        // An empty or blank field is read as zero rather than as an error.
        var cleaned = ImportText.Clean(text);
        if (cleaned.Length == 0) return 0m;
        // Accepts both the ASCII hyphen and the Unicode minus sign as a leading sign; it is
        // removed before parsing because the sign is handled here.
        var negative = cleaned.StartsWith('-') || cleaned.StartsWith('−');
        if (negative) cleaned = cleaned[1..].Trim();
        // The message quotes the raw text as typed, not the cleaned one, so the user recognises
        // their entry.
        if (!ImportParse.TryAmount(cleaned, out var amount, out var error))
            throw new GoLiveException($"{label} : valeur lue « {text} », {error}.");
        // The sign is checked after parsing, so an invalid number reports its parse error first.
        // Example: "-250" returns -250 when negatives are allowed and throws otherwise.
        if (negative && !allowNegative)
            throw new GoLiveException(label + " : un montant positif ou nul est attendu.");
        return negative ? -amount : amount;
    }

    // ==================================================================
    // ÉTAPE 1 — Préparation
    // ==================================================================
    [ObservableProperty]
    private DateTimeOffset? _plannedDate;

    /// <summary>
    /// Display-only preparation fields, refreshed on each visit to step 1.
    /// </summary>
    [ObservableProperty]
    private string _todayText = string.Empty;

    [ObservableProperty]
    private string _fiscalYearText = string.Empty;

    [ObservableProperty]
    private bool _fiscalYearOk;

    [ObservableProperty]
    private ObservableCollection<GoLivePrerequisite> _prerequisites = new();

    private async Task LoadPreparationAsync()
    {
        var preparation = await RunAsync(db => GoLiveService.GetPreparationAsync(db, _user));
        TodayText = AppConfig.FormatDate(preparation.Today);
        FiscalYearText = preparation.FiscalYearText;
        FiscalYearOk = preparation.FiscalYearOk;
        // Replaced by a new collection each time so the bound list refreshes as a whole.
        Prerequisites = new ObservableCollection<GoLivePrerequisite>(preparation.Prerequisites);
    }

    // ==================================================================
    // ÉTAPE 2 — Stock
    // ==================================================================
    [ObservableProperty]
    private string _stockProductsText = "0";

    [ObservableProperty]
    private string _stockUnitsText = "0";

    [ObservableProperty]
    private string _stockValueText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<OpeningStockCategory> _stockCategories = new();

    [ObservableProperty]
    private bool _hasStock;

    [ObservableProperty]
    private bool _hasNoCostProducts;

    [ObservableProperty]
    private string _noCostText = string.Empty;

    [ObservableProperty]
    private string _noCostExamples = string.Empty;

    /// <summary>
    /// The only stock input: confirming that products without a purchase cost may open at zero. Its
    /// change is saved immediately rather than on leaving the screen.
    /// </summary>
    [ObservableProperty]
    private bool _noCostConfirmed;

    partial void OnNoCostConfirmedChanged(bool value)
    {
        // Skipped during LoadAsync and for read-only users, so loading or viewing never writes.
        if (_loading || !CanEdit) return;
        // The returned task is not awaited; any error ends up in ErrorMessage through GuardAsync.
        GuardAsync(() => RunAsync(db => GoLiveService.ConfirmStockWithoutCostAsync(db, _user, value)));
    }

    private async Task LoadStockAsync()
    {
        // Validée : le stock vient du récapitulatif d'ouverture ; sinon, calcul du stock d'ouverture.
        var stock = IsValidated ? (await RunAsync(db => GoLiveService.BuildSummaryAsync(db))).Stock
            : await RunAsync(GoLiveService.GetStockAsync);
        // Both sources return the same summary type, so one display method serves both.
        ShowStock(stock);
    }

    private void ShowStock(OpeningStockSummary stock)
    {
        StockProductsText = stock.Produits.ToString("N0");
        StockUnitsText = Qty.Format(stock.Unites);
        StockValueText = AppConfig.FormatAmount(stock.Valeur);
        StockCategories = new ObservableCollection<OpeningStockCategory>(stock.Categories);
        // With no stocked product the screen can show an empty state instead of the table.
        HasStock = stock.Produits > 0;
        HasNoCostProducts = stock.SansCout > 0;
        NoCostText = $"{stock.SansCout:N0} produit(s) en stock n'ont pas de coût d'achat : leur valeur d'ouverture est de 0 et leurs marges seront fausses.";
        // Lists the example names one per line and adds an ellipsis line when there are more
        // products than examples, e.g. 7 without cost and 5 examples shows five names then "…".
        NoCostExamples = string.Join("\n", stock.SansCoutExemples) +
            (stock.SansCout > stock.SansCoutExemples.Count ? "\n…" : string.Empty);
    }

    // ==================================================================
    // ÉTAPE 3 — Trésorerie
    // ==================================================================
    [ObservableProperty]
    private ObservableCollection<TreasuryOpeningItem> _treasury = new();

    [ObservableProperty]
    private string _newTreasuryName = string.Empty;

    /// <summary>
    /// Index 1 maps to "MobileMoney", any other index to "Banque".
    /// </summary>
    [ObservableProperty]
    private int _newTreasuryTypeIndex;

    [ObservableProperty]
    private string _newTreasuryNumber = string.Empty;

    private async Task LoadTreasuryAsync()
    {
        var rows = await RunAsync(GoLiveService.GetTreasuryAsync);
        // Each database row is wrapped in an editable item, replacing rows and any unsaved text.
        Treasury = new ObservableCollection<TreasuryOpeningItem>(rows.Select(r => new TreasuryOpeningItem(r)));
    }

    private List<(int AccountId, decimal Solde)> ReadTreasury()
        => Treasury.Select(t => (t.AccountId, ReadAmount(t.Montant, "Solde du compte " + t.Compte, true))).ToList();

    [RelayCommand]
    private async Task AddTreasuryAccount()
    {
        if (!CanEdit) return;
        // Sauvegarde d'abord les soldes saisis, puis ajoute le compte.
        var type = NewTreasuryTypeIndex == 1 ? "MobileMoney" : "Banque";
        var name = NewTreasuryName;
        var number = NewTreasuryNumber;
        await GuardAsync(async () =>
        {
            var balances = ReadTreasury();
            await RunAsync(async db =>
            {
                // Typed balances are saved in the same context just before the new account is
                // added; the reload below would otherwise drop them.
                await GoLiveService.SaveTreasuryAsync(db, _user, balances);
                await GoLiveService.AddTreasuryAccountAsync(db, _user, name, type, number);
            });
            // The add form is cleared only after both calls succeed; on failure the user keeps
            // their input.
            NewTreasuryName = string.Empty;
            NewTreasuryNumber = string.Empty;
            await LoadTreasuryAsync();
        });
    }

    // ==================================================================
    // ÉTAPES 4/5 — Clients et fournisseurs : une ligne par tiers
    // ==================================================================
    [ObservableProperty]
    private ObservableCollection<OpeningBalanceItem> _receivables = new();

    [ObservableProperty]
    private ObservableCollection<OpeningBalanceItem> _payables = new();

    /// <summary>
    /// Steps 4 and 5 share the form fields below; Step decides whether they describe a customer or
    /// a supplier line.
    /// </summary>
    [ObservableProperty] private string _receivablesTotalText = string.Empty;
    [ObservableProperty] private string _payablesTotalText = string.Empty;
    [ObservableProperty] private bool _hasReceivables;
    [ObservableProperty] private bool _hasPayables;
    [ObservableProperty] private ObservableCollection<Customer> _customers = new();
    [ObservableProperty] private ObservableCollection<Supplier> _suppliers = new();
    [ObservableProperty] private Customer? _selectedCustomer;
    [ObservableProperty] private Supplier? _selectedSupplier;
    [ObservableProperty] private string _itemReference = string.Empty;
    /// <summary>
    /// Defaults to today for a new line and is reset to today by ResetItemForm.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _itemDate = DateTime.Today;
    [ObservableProperty] private DateTimeOffset? _itemDueDate;
    [ObservableProperty] private string _itemAmount = string.Empty;

    /// <summary>
    /// 0 means the form adds a new line; a positive value is the id of the line being edited and is
    /// sent as the Id of the saved item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemButtonLabel))]
    [NotifyPropertyChangedFor(nameof(IsEditingItem))]
    private int _editingItemId;

    public bool IsEditingItem => EditingItemId > 0;
    public string ItemButtonLabel => IsEditingItem ? "Enregistrer la modification" : "Ajouter la ligne";

    /// <summary>
    /// Loads the lines of one type plus the active parties that can be picked for it. Only the
    /// matching set of properties is replaced; the other type's lists keep their last values.
    /// </summary>
    private async Task LoadItemsAsync(string type)
    {
        var (items, customers, suppliers) = await RunAsync(async db =>
        {
            var list = await GoLiveService.GetItemsAsync(db, type);
            var cust = type == "Client"
                ? await db.Customers.AsNoTracking().Where(x => x.Actif && x.Nom != "Client comptant")
                    .OrderBy(x => x.Nom).ToListAsync()
                : new List<Customer>();
            var sup = type == "Fournisseur"
                ? await db.Suppliers.AsNoTracking().Where(x => !x.IsArchived).OrderBy(x => x.Name).ToListAsync()
                : new List<Supplier>();
            return (list, cust, sup);
        });
        if (type == "Client")
        {
            Receivables = new ObservableCollection<OpeningBalanceItem>(items);
            HasReceivables = items.Count > 0;
            // The total is summed from the loaded lines, so it always matches the list shown.
            ReceivablesTotalText = AppConfig.FormatAmount(items.Sum(i => i.MontantTTC));
            Customers = new ObservableCollection<Customer>(customers);
        }
        else
        {
            Payables = new ObservableCollection<OpeningBalanceItem>(items);
            HasPayables = items.Count > 0;
            PayablesTotalText = AppConfig.FormatAmount(items.Sum(i => i.MontantTTC));
            Suppliers = new ObservableCollection<Supplier>(suppliers);
        }
        // Called after every load, so a save, delete or import also ends any edit in progress.
        ResetItemForm();
    }

    private void ResetItemForm()
    {
        EditingItemId = 0;
        SelectedCustomer = null;
        SelectedSupplier = null;
        ItemReference = string.Empty;
        ItemDate = DateTime.Today;
        ItemDueDate = null;
        ItemAmount = string.Empty;
    }

    [RelayCommand]
    private void CancelItemEdit() => ResetItemForm();

    [RelayCommand]
    private async Task SaveItem()
    {
        if (!CanEdit) return;
        // The step decides the type: 4 means customer, any other step supplier.
        var isCustomer = Step == 4;
        await GuardAsync(async () =>
        {
            // Checks run in this order: party, document date, then amount; the first failure is
            // shown and nothing is saved.
            var tiersId = isCustomer ? SelectedCustomer?.Id : SelectedSupplier?.Id;
            if (tiersId == null)
                throw new GoLiveException(isCustomer ? "Choisissez un client." : "Choisissez un fournisseur.");
            if (ItemDate == null) throw new GoLiveException("La date de la pièce est obligatoire.");
            var input = new OpeningBalanceItem
            {
                Id = EditingItemId,
                Type = isCustomer ? "Client" : "Fournisseur",
                TiersId = tiersId.Value,
                Reference = ItemReference,
                DatePiece = ItemDate.Value.Date,
                DateEcheance = isCustomer ? null : ItemDueDate?.Date,
                MontantTTC = ReadAmount(ItemAmount, "Montant restant dû")
            };
            await RunAsync(db => GoLiveService.SaveItemAsync(db, _user, input));
            // Reloading also resets the form, leaving edit mode after a successful save.
            await LoadItemsAsync(input.Type);
        });
    }

    [RelayCommand]
    private void EditItem(OpeningBalanceItem? item)
    {
        if (item == null || !CanEdit) return;
        EditingItemId = item.Id;
        // The party is found in the currently loaded list; if it is no longer offered (inactive or
        // archived), the selection stays empty and saving asks for a party again.
        if (item.Type == "Client")
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == item.TiersId);
        else
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == item.TiersId);
        ItemReference = item.Reference;
        // The stored document date becomes the picker value, using the local offset for that date.
        ItemDate = new DateTimeOffset(item.DatePiece);
        ItemDueDate = item.DateEcheance is DateTime d ? new DateTimeOffset(d) : null;
        // Formatted with its cents, if any, so a fractional amount is not rounded in the edit field.
        ItemAmount = item.MontantTTC.ToString("0.##");
    }

    [RelayCommand]
    private async Task DeleteItem(OpeningBalanceItem? item)
    {
        if (item == null || !CanEdit) return;
        // Without a confirmation callback the line is deleted straight away.
        if (ConfirmAsync != null && !await ConfirmAsync($"Supprimer la ligne « {item.ReferenceDisplay} » de {item.TiersNom} ({item.FormattedMontant}) ?"))
            return;
        var user = _user;
        await GuardAsync(async () =>
        {
            await RunAsync(db => GoLiveService.DeleteItemAsync(db, user, item.Id));
            await LoadItemsAsync(item.Type);
        });
    }

    [RelayCommand]
    private async Task ImportItems()
    {
        // Does nothing without an import callback or for read-only users.
        if (!CanEdit || OpenImportAsync == null) return;
        var kind = Step == 4 ? "Client" : "Fournisseur";
        // The import wizard runs outside GuardAsync; its boolean result is not checked, so the
        // list is always reloaded afterwards.
        await OpenImportAsync(Step == 4 ? "SoldesClients" : "SoldesFournisseurs");
        await GuardAsync(() => LoadItemsAsync(kind));
    }

    // ==================================================================
    // ÉTAPE 6 — Capital et autres comptes
    // ==================================================================
    [ObservableProperty]
    private string _capitalText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<OpeningDraftLine> _otherLines = new();

    [ObservableProperty]
    private bool _hasOtherLines;

    [ObservableProperty]
    private ObservableCollection<Account> _otherAccounts = new();

    [ObservableProperty]
    private Account? _selectedOtherAccount;

    /// <summary>
    /// 0 means debit and 1 means credit, the same mapping AddOtherLine uses when building the line.
    /// </summary>
    [ObservableProperty]
    private int _otherSensIndex;

    [ObservableProperty]
    private string _otherAmount = string.Empty;

    [ObservableProperty]
    private string _otherLibelle = string.Empty;

    [ObservableProperty]
    private string _newAccountNumber = string.Empty;

    [ObservableProperty]
    private string _newAccountLabel = string.Empty;

    partial void OnSelectedOtherAccountChanged(Account? value)
    {
        // Pre-selects the account's normal side; clearing the selection leaves the side as it was.
        if (value != null) OtherSensIndex = value.SensNormal == "Credit" ? 1 : 0;
    }

    private async Task LoadCapitalAsync()
    {
        var (capital, lines, accounts) = await RunAsync(async db =>
        {
            var c = await GoLiveService.GetCapitalAsync(db);
            var l = await GoLiveService.GetOtherLinesAsync(db);
            var a = await GoLiveService.GetOtherAccountsAsync(db);
            return (c, l, a);
        });
        // A zero capital is shown as an empty field, which ReadAmount reads back as zero, so the
        // round trip is stable.
        CapitalText = capital == 0 ? string.Empty : capital.ToString("0.##");
        OtherLines = new ObservableCollection<OpeningDraftLine>(lines);
        HasOtherLines = lines.Count > 0;
        OtherAccounts = new ObservableCollection<Account>(accounts);
    }

    [RelayCommand]
    private async Task AddOtherLine()
    {
        if (!CanEdit) return;
        var user = _user;
        await GuardAsync(async () =>
        {
            // The account check comes first, then the capital is parsed, then the line amount; any
            // failure stops before saving.
            if (SelectedOtherAccount == null)
                throw new GoLiveException("Choisissez un compte du plan comptable.");
            var capital = ReadAmount(CapitalText, "Le capital social");
            var input = new OpeningDraftLine
            {
                AccountId = SelectedOtherAccount.Id,
                Montant = ReadAmount(OtherAmount, "Montant"),
                Sens = OtherSensIndex == 1 ? "Credit" : "Debit",
                Libelle = OtherLibelle
            };
            // Le capital est sauvegardé avec la ligne : pas de perte en changeant d'onglet.
            await RunAsync(async db =>
            {
                // Capital and line are written in the same context, in this order.
                await GoLiveService.SaveCapitalAsync(db, user, capital);
                await GoLiveService.SaveOtherLineAsync(db, user, input);
            });
            // The form is cleared only after a successful save.
            SelectedOtherAccount = null;
            OtherAmount = string.Empty;
            OtherLibelle = string.Empty;
            await LoadCapitalAsync();
        });
    }

    [RelayCommand]
    private async Task DeleteOtherLine(OpeningDraftLine? line)
    {
        if (line == null || !CanEdit) return;
        var user = _user;
        await GuardAsync(async () =>
        {
            // The typed capital is read and saved first, so a bad capital value also blocks the
            // delete.
            var capital = ReadAmount(CapitalText, "Le capital social");
            await RunAsync(async db =>
            {
                await GoLiveService.SaveCapitalAsync(db, user, capital);
                await GoLiveService.DeleteOtherLineAsync(db, user, line.Id);
            });
            await LoadCapitalAsync();
        });
    }

    [RelayCommand]
    private async Task AddAccount()
    {
        if (!CanEdit) return;
        var user = _user;
        var number = NewAccountNumber;
        var label = NewAccountLabel;
        await GuardAsync(async () =>
        {
            // Same pattern as the other step 6 commands: the typed capital is saved with the new
            // account.
            var capital = ReadAmount(CapitalText, "Le capital social");
            var account = await RunAsync(async db =>
            {
                await GoLiveService.SaveCapitalAsync(db, user, capital);
                return await GoLiveService.AddAccountAsync(db, user, number, label);
            });
            NewAccountNumber = string.Empty;
            NewAccountLabel = string.Empty;
            await LoadCapitalAsync();
            // Selects the new account in the refreshed list, matched by id because the list holds
            // new instances; this also sets the debit/credit side through the selection handler.
            SelectedOtherAccount = OtherAccounts.FirstOrDefault(a => a.Id == account.Id);
        });
    }

    // ==================================================================
    // ÉTAPE 7 — Contrôle : aperçu de l'écriture, solde après ouverture par compte
    // ==================================================================
    public OpeningSummary? Summary { get; private set; }

    [ObservableProperty]
    private string _totalAssetsText = string.Empty;

    [ObservableProperty]
    private string _totalLiabilitiesText = string.Empty;

    [ObservableProperty]
    private string _carryForwardLabel = string.Empty;

    [ObservableProperty]
    private string _carryForwardText = string.Empty;

    /// <summary>
    /// Drives the sign display: the amount is shown without sign and this flag marks a loss.
    /// </summary>
    [ObservableProperty]
    private bool _carryForwardIsLoss;

    /// <summary>
    /// Copied from the summary's high-carry-forward flag so the view can warn about it.
    /// </summary>
    [ObservableProperty]
    private bool _carryForwardIsHigh;

    [ObservableProperty]
    private ObservableCollection<OpeningAmountRow> _assets = new();

    [ObservableProperty]
    private ObservableCollection<OpeningAmountRow> _liabilities = new();

    [ObservableProperty]
    private ObservableCollection<OpeningEntryLine> _entryLines = new();

    [ObservableProperty]
    private bool _hasEntryLines;

    [ObservableProperty]
    private string _entryTotalsText = string.Empty;

    /// <summary>
    /// Rebuilds the whole control screen from one summary computed on the current saved data.
    /// </summary>
    private async Task LoadSummaryAsync()
    {
        var summary = await RunAsync(db => GoLiveService.BuildSummaryAsync(db));
        Summary = summary;
        Assets = new ObservableCollection<OpeningAmountRow>(summary.Actif);
        Liabilities = new ObservableCollection<OpeningAmountRow>(summary.Passif);
        TotalAssetsText = AppConfig.FormatAmount(summary.TotalActif);
        TotalLiabilitiesText = AppConfig.FormatAmount(summary.TotalPassif);
        CarryForwardLabel = summary.ReportLabel;
        // Shown as an absolute value, e.g. a carry-forward of -1200 shows 1200 with
        // CarryForwardIsLoss true.
        CarryForwardText = AppConfig.FormatAmount(Math.Abs(summary.ReportANouveau));
        CarryForwardIsLoss = summary.ReportANouveau < 0;
        CarryForwardIsHigh = summary.ReportEleve;
        EntryLines = new ObservableCollection<OpeningEntryLine>(summary.Lines);
        HasEntryLines = summary.Lines.Count > 0;
        // Three outcomes: no lines (no entry will be created), balanced totals, or an unbalanced
        // warning in capitals.
        EntryTotalsText = summary.Lines.Count == 0
            ? "Aucun solde saisi : aucune écriture d'ouverture ne sera créée."
            : $"Total des débits : {AppConfig.FormatAmount(summary.TotalDebit)} — total des crédits : {AppConfig.FormatAmount(summary.TotalCredit)} — "
              + (summary.IsBalanced ? "écriture équilibrée" : "ÉCRITURE DÉSÉQUILIBRÉE");
    }

    // ==================================================================
    // ÉTAPE 8 — Validation
    // ==================================================================
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanValidate))]
    private bool _hasBlockers;

    [ObservableProperty]
    private ObservableCollection<string> _blockers = new();

    [ObservableProperty]
    private bool _hasTestOperations;

    [ObservableProperty]
    private string _validationSummary = string.Empty;

    [ObservableProperty]
    private string _resultText = string.Empty;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private bool _hasOpeningReport;

    /// <summary>
    /// Path of the opening report as stored in the go-live state; only used once validated.
    /// </summary>
    private string? _openingReportPath;

    /// <summary>
    /// Requires an admin, no validation yet, no blockers and no running operation.
    /// </summary>
    public bool CanValidate => CanEdit && !HasBlockers && !IsBusy;

    private async Task LoadValidationAsync()
    {
        // All four reads share one context and are assigned only after they all succeed.
        var (blockers, test, summary, state) = await RunAsync(async db =>
        {
            var b = await GoLiveService.GetBlockersAsync(db);
            var t = await GoLiveService.GetExistingOperationsAsync(db);
            var s = await GoLiveService.BuildSummaryAsync(db);
            var g = await GoLiveService.FindAsync(db);
            return (b, t, s, g);
        });
        Summary = summary;
        // Le bilan d'ouverture n'est proposé qu'une fois la mise en service validée (R8).
        _openingReportPath = state?.CheminBilanOuverture;
        HasOpeningReport = IsValidated && !string.IsNullOrWhiteSpace(_openingReportPath);
        // Once validated, blockers and test operations are not shown even if the service still
        // returns some.
        Blockers = new ObservableCollection<string>(IsValidated ? Array.Empty<string>() : blockers.ToArray());
        HasBlockers = !IsValidated && blockers.Count > 0;
        HasTestOperations = !IsValidated && test.Count > 0;
        // This text is also inserted into the strong confirmation message of Validate.
        ValidationSummary = $"Stock : {AppConfig.FormatAmount(summary.Stock.Valeur)} — trésorerie : {AppConfig.FormatAmount(summary.Tresorerie)} — "
                            + $"créances : {AppConfig.FormatAmount(summary.TotalCreances)} — dettes : {AppConfig.FormatAmount(summary.TotalDettes)} — "
                            + $"capital : {AppConfig.FormatAmount(summary.Capital)} — report à nouveau : {AppConfig.FormatAmount(summary.ReportANouveau)}";
        if (IsValidated)
        {
            // After validation the result panel is filled from the stored state, naming the
            // validator when one is recorded.
            HasResult = true;
            ResultText = "Mise en service validée le " + ValidationDateText
                + (state?.ValideePar != null ? " par " + state.ValideePar.Nom : string.Empty)
                + ". Les périodes antérieures sont verrouillées et l'écriture d'ouverture est définitive.";
        }
        // Raised explicitly because IsValidated and CanEdit do not notify CanValidate, and
        // HasBlockers may not have changed.
        OnPropertyChanged(nameof(CanValidate));
    }

    [RelayCommand]
    private async Task ResetTestData()
    {
        if (!CanEdit || RequestResetAsync == null) return;
        // The reset itself is done by the view's callback; a false result leaves everything as it
        // is.
        if (!await RequestResetAsync()) return;
        StateChanged?.Invoke();
        // Reloads everything from the database, including step, flags and the current screen.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Validate()
    {
        if (!CanValidate || ConfirmWordAsync == null) return;
        // The user must type the given word; their input is passed to the service unchanged.
        var word = await ConfirmWordAsync(
            "Valider la mise en service",
            "La validation est DÉFINITIVE. Aujourd'hui (" + AppConfig.FormatDate(DateTime.Today)
            + ") devient la date de bascule : l'écriture d'ouverture est créée, les périodes antérieures sont verrouillées et la réinitialisation est désactivée.\n\n"
            + ValidationSummary + "\n\nUne sauvegarde de la base est faite juste avant.",
            "DÉMARRER");
        // A null, empty or blank entry means the user cancelled.
        if (string.IsNullOrWhiteSpace(word)) return;

        var user = _user;
        GoLiveValidationResult? result = null;
        // result is assigned inside the guarded lambda; a false return means the validation failed
        // and the local state is left untouched.
        if (!await GuardAsync(async () => result = await RunAsync(db =>
                GoLiveService.ValidateAsync(db, user, word))))
            return;

        // Set locally at once, which turns CanEdit off and shows the read-only notice before the
        // reload.
        IsValidated = true;
        // Falls back to today when the returned state carries no switch-over date.
        ValidationDateText = AppConfig.FormatDate(result!.GoLive.DateBascule ?? DateTime.Today);
        UpdateSteps();
        StateChanged?.Invoke();
        // La base reste autoritaire : tout est relu depuis l'état validé (saisies verrouillées).
        await GuardAsync(LoadValidationAsync);
        // Assigned after the reload so this detailed text, with the entry number, backup and
        // report paths, replaces the shorter one set by LoadValidationAsync.
        ResultText = "Mise en service validée. Date de bascule : " + ValidationDateText + ".\n"
                     + (result.Entry != null
                         ? "Écriture d'ouverture " + result.Entry.Numero + " créée dans le journal des à-nouveaux.\n"
                         : "Aucun solde : aucune écriture d'ouverture.\n")
                     + "Sauvegarde préalable : " + result.BackupPath
                     + "\nBilan d'ouverture : " + result.ReportPath;
        HasResult = true;
    }

    [RelayCommand]
    private async Task OpenOpeningReport()
    {
        // Nothing to open until a path has been loaded or without a file callback.
        if (string.IsNullOrWhiteSpace(_openingReportPath) || OpenFileAsync == null) return;
        // Checked before opening so a moved or deleted report gives a message with the expected
        // path instead of a failed open.
        if (!File.Exists(_openingReportPath))
        {
            // Without a message callback the missing file is silently ignored.
            if (ShowMessageAsync != null) await ShowMessageAsync("Le bilan d'ouverture est introuvable :\n" + _openingReportPath);
            return;
        }
        await OpenFileAsync(_openingReportPath);
    }

    /// <summary>Ouvre la fenêtre Paramètres > Types d'activité de l'application.</summary>
    public Func<Task>? OpenActivityTypeAsync { get; set; }

    [RelayCommand]
    private async Task ChooseActivityTypeAsync()
    {
        if (OpenActivityTypeAsync != null)
        {
            await OpenActivityTypeAsync();
            // Refreshed after the settings window returns, whether or not anything was changed
            // there.
            RefreshActivityTypes();
        }
    }

    /// <summary>Affiche les types d'activité choisis.</summary>
    public void RefreshActivityTypes()
    {
        // Runs synchronously on the calling thread with its own context, unlike the RunAsync-based
        // loads.
        try
        {
            using var db = _contextFactory();
            // Identifiers that ActivityTemplate.Find does not resolve are dropped, so only known
            // types are listed.
            var labels = CatalogSettings.Load(db).ActivityTypes
                .Select(ActivityTemplate.Find).Where(t => t != null).Select(t => t!.Label).ToList();
            ActivityTypesText = labels.Count == 0
                ? "Aucun type d'activité choisi : les catégories, unités et champs de la fiche article restent ceux d'aujourd'hui."
                : "Type d'activité : " + string.Join(", ", labels) + ".";
        }
        catch (Exception ex)
        {
            // Errors are only logged: the text keeps its previous value and ErrorMessage is not
            // touched.
            LoggerService.LogException(ex, nameof(GoLiveWizardViewModel) + ".RefreshActivityTypes");
        }
    }

    /// <summary>
    /// Empty until RefreshActivityTypes runs at least once.
    /// </summary>
    [ObservableProperty]
    private string _activityTypesText = string.Empty;
}
