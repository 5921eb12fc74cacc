/*
 * Drives a form that creates or edits a miscellaneous operation: an expense, a receipt, a transfer
 * between treasury accounts, or a manual journal entry. LoadAsync fills the form from the database
 * while _loading silences the change handlers, then recomputes amounts, line totals, third-party
 * suggestions and the preview. Most input changes call ScheduleRefresh, which waits 350 ms and
 * then asks MiscOperationService to preview and check the request built by BuildRequest; the
 * results fill PreviewLines and Warnings. The same BuildRequest output is sent by the validate and
 * draft commands. The host supplies the dialog and navigation delegates and listens to Saved and
 * CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Formulaire d'opérations diverses (§1.6, §1.7, §1.15, §1.16, §1.18, §1.20) pour dépense, recette, virement ou
/// écriture. S'appuie sur <see cref="MiscOperationService"/>.
/// </summary>
public partial class MiscOperationFormViewModel : ViewModelBase
{
    /// <summary>
    /// A null user still sees accounts and manual entries, but ValidateOperationAsync and
    /// SaveDraftAsync return at once without saving.
    /// </summary>
    private readonly User? _user;
    /// <summary>
    /// Cache of every nature loaded by LoadAsync; RefreshNatures filters it into Natures by kind
    /// and active flag.
    /// </summary>
    private List<OperationNature> _allNatures = [];
    /// <summary>
    /// Every treasury account with its balance, loaded once per LoadAsync; RefreshTreasuryOptions
    /// filters it by payment mode.
    /// </summary>
    private List<TreasuryOption> _allTreasury = [];
    /// <summary>
    /// Token of the latest scheduled refresh; ScheduleRefresh cancels it before starting a new one,
    /// so only one refresh can complete.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// True during LoadAsync and around the suggested due-date assignment; OnTypeChanged,
    /// OnSelectedNatureChanged and OnDateEcheanceChanged read it, and ScheduleRefresh does nothing
    /// while it is set.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Field initializers have already set Type to "Depense", so PaymentMethods holds the expense
    /// modes before LoadAsync runs.
    /// </summary>
    public MiscOperationFormViewModel(User? user)
    {
        _user = user;
        TiersTypes = MiscTiersType.All;
        TvaRates = ["18 %", "0 %", "Exonéré"];
        Frequencies = RecurrenceFrequency.All;
        RefreshPaymentMethods();
    }

    /// <summary>Hors administrateur et comptable : pas de choix de compte ni d'écriture manuelle.</summary>
    public bool CanSeeAccounts => _user == null || _user.IsAdmin || _user.Role == "Comptable";
    /// <summary>
    /// Manual entries follow the same rule as account choice: only a null user, an administrator or
    /// the "Comptable" role.
    /// </summary>
    public bool CanManualEntry => CanSeeAccounts;

    // --- Contexte ----------------------------------------------------------

    /// <summary>Null pour une création, identifiant du brouillon en cours d'édition sinon.</summary>
    public int? OperationId { get; private set; }
    /// <summary>
    /// Duplicating an existing operation also leaves OperationId null, so a duplicate counts as
    /// new.
    /// </summary>
    public bool IsNew => OperationId == null;

    public string PanelTitle => IsNew ? "Nouvelle opération" : "Modifier le brouillon";

    /// <summary>Déclenché quand le formulaire doit se fermer (Annuler, ou après validation sans « Valider et en saisir une autre »).</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>Déclenché après chaque enregistrement ; le booléen vaut vrai si l'utilisateur a cliqué sur « Valider et en saisir une autre ».</summary>
    public event Action<bool>? Saved;

    /// <summary>
    /// Receives the warning text and returns whether to go on; when no delegate is set,
    /// ValidateOperationAsync validates despite warnings.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>Sélection des fichiers à joindre ; renvoie les chemins choisis, ou null si l'utilisateur annule.</summary>
    public Func<Task<List<string>?>>? PickFilesAsync { get; set; }

    /// <summary>Ouvre un fichier dans l'application associée.</summary>
    public Func<string, Task>? OpenFileAsync { get; set; }

    /// <summary>Crée un fournisseur dans le module Fournisseurs ; renvoie vrai si un fournisseur a été enregistré.</summary>
    public Func<Task<bool>>? ShowAddSupplierAsync { get; set; }

    /// <summary>Ouvre le module des factures ouvertes (voir <see cref="OpenInvoicesModule"/>).</summary>
    public Action<string>? NavigateToModule { get; set; }

    // --- En-tête -----------------------------------------------------------

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Les trois onglets du corps du formulaire : Détails, Pièces jointes, Écriture comptable.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailsTab), nameof(IsAttachmentsTab), nameof(IsEntryTab))]
    private int _selectedFormTab;

    /// <summary>
    /// A null or non-numeric index falls back to tab 0: "1" opens the attachments, "x" opens the
    /// details.
    /// </summary>
    [RelayCommand]
    private void SetFormTab(string? index) => SelectedFormTab = int.TryParse(index, out var i) ? i : 0;

    public bool IsDetailsTab => SelectedFormTab == 0;
    public bool IsAttachmentsTab => SelectedFormTab == 1;
    public bool IsEntryTab => SelectedFormTab == 2;

    /// <summary>
    /// Passed to Saved after validation; when true the form stays open instead of raising
    /// CloseRequested.
    /// </summary>
    [ObservableProperty] private bool _validateAndCreateAnother;

    // --- Type --------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDepense), nameof(IsRecette), nameof(IsVirement), nameof(IsEcriture),
        nameof(IsFlow), nameof(TvaCheckboxLabel), nameof(TreasuryLabel), nameof(CanRepeat), nameof(ShowTiers),
        nameof(IsDeferredPayment), nameof(RequiresTreasuryAccount), nameof(ShowPaymentReference),
        nameof(CanChangeTiersType), nameof(TiersSectionTitle), nameof(ShowAddSupplierButton))]
    private string _type = "Depense";

    /// <summary>
    /// Type is compared against the four codes "Depense", "Recette", "Virement" and "Ecriture"; any
    /// other value makes all four flags false.
    /// </summary>
    public bool IsDepense => Type == "Depense";
    public bool IsRecette => Type == "Recette";
    public bool IsVirement => Type == "Virement";
    public bool IsEcriture => Type == "Ecriture";

    /// <summary>Dépenses et recettes passent par une nature d'opération (§1.7).</summary>
    public bool IsFlow => IsDepense || IsRecette;

    /// <summary>Dépenses et recettes ont un tiers optionnel (§1.15).</summary>
    public bool ShowTiers => IsFlow;

    /// <summary>
    /// When false, BuildRequest sends no recurrence even if IsRepeat is checked.
    /// </summary>
    public bool CanRepeat => !IsEcriture;

    /// <summary>« À payer » (§1.18) est réservé aux dépenses : aucune trésorerie n'est mouvementée tant que la dette n'est pas réglée.</summary>
    public bool IsDeferredPayment => IsDepense && MiscPaymentMethod.IsDeferred(ModePaiement);

    /// <summary>Une dépense « à payer » n'a pas de compte de trésorerie (§1.18) ; toute autre dépense ou recette en exige un.</summary>
    public bool RequiresTreasuryAccount => IsFlow && !IsDeferredPayment;

    /// <summary>Numéro de chèque ou de virement, sauf dans les cas où la saisie ne mouvementerait rien (§1.18).</summary>
    public bool ShowPaymentReference => !IsEcriture && !IsDeferredPayment;

    /// <summary>Une dépense « à payer » impose un fournisseur comme tiers (§1.18).</summary>
    public bool CanChangeTiersType => !IsDeferredPayment;

    /// <summary>
    /// The asterisk marks the supplier as required when the expense is deferred.
    /// </summary>
    public string TiersSectionTitle => IsDeferredPayment ? "Fournisseur * (dette à payer)" : "Tiers (facultatif)";

    /// <summary>Bouton de création d'un fournisseur, pour une dépense ou une recette dont le tiers est un fournisseur.</summary>
    public bool ShowAddSupplierButton => IsFlow && TiersType == "Fournisseur" && ShowAddSupplierAsync != null;

    /// <summary>
    /// Expenses and transfers share the deductible label; only receipts show collected VAT.
    /// </summary>
    public string TvaCheckboxLabel => IsRecette ? "TVA collectée (opération soumise à la TVA)" : "TVA déductible (récupérable)";
    /// <summary>
    /// Receipts credit the chosen account, every other type pays from it.
    /// </summary>
    public string TreasuryLabel => IsRecette ? "Compte encaissé *" : "Compte payeur *";

    /// <summary>
    /// Skipped during loading because LoadAsync runs these steps itself in its own order. Natures
    /// and payment modes are rebuilt for the new type, and the chosen nature is dropped because it
    /// belongs to the previous kind. VAT defaults to applicable only for expenses.
    /// </summary>
    partial void OnTypeChanged(string value)
    {
        if (_loading) return;
        RefreshNatures();
        RefreshPaymentMethods();
        SelectedNature = null;
        TvaApplicable = IsDepense;
        // Switching to a manual entry with no lines seeds two empty lines, the minimum RemoveLine
        // keeps.
        if (IsEcriture && Lines.Count == 0)
        {
            AddLine();
            AddLine();
        }

        // A transfer takes the first bank account as source, or any first account. The destination
        // is kept only if it differs from the source. Example: accounts Caisse #1, Banque #2,
        // Banque #3 give source #2 and destination #1.
        if (IsVirement)
        {
            SelectedTreasury ??= AllTreasuryOptions.FirstOrDefault(t => t.Account.Type == "Banque")
                ?? AllTreasuryOptions.FirstOrDefault();
            if (SelectedDestination == null || SelectedDestination.Id == SelectedTreasury?.Id)
                SelectedDestination = AllTreasuryOptions.FirstOrDefault(t => t.Id != SelectedTreasury?.Id);
            RefreshTreasuryOptions();
        }
        else if (IsFlow)
        {
            // ModePaiement can be null after a new transfer was loaded; returning to an expense or
            // receipt restores "Virement".
            ModePaiement ??= "Virement";
            RefreshTreasuryOptions();
        }

        // The payment-mode flags depend on Type as well, and ModePaiement may not have changed, so
        // they are raised explicitly.
        NotifyPaymentModeProperties();
        UpdateAmounts();
        ScheduleRefresh();
    }

    /// <summary>
    /// Command behind the type buttons; the guards below keep the type within the user's rights and
    /// fixed once an operation exists.
    /// </summary>
    [RelayCommand]
    private void SetType(string? type)
    {
        // Users who cannot see accounts cannot switch to a manual entry.
        if (type == "Ecriture" && !CanManualEntry) return;
        // Editing an existing draft accepts only its own type, so a draft never changes kind.
        if (!IsNew && type != Type) return; // le type ne change plus après la création.
        Type = type!;
    }

    /// <summary>
    /// Rebuilds the mode list for the current type. For expenses and receipts an empty or unlisted
    /// mode falls back to "Virement"; for transfers and manual entries the mode is left untouched.
    /// </summary>
    private void RefreshPaymentMethods()
    {
        var methods = MiscPaymentMethod.AllFor(Type);
        PaymentMethods.Clear();
        foreach (var m in methods) PaymentMethods.Add(m);
        if (IsFlow && (string.IsNullOrEmpty(ModePaiement) || !methods.Contains(ModePaiement)))
            ModePaiement = "Virement";
    }

    /// <summary>
    /// These properties depend on ModePaiement as well as Type; the Type attribute only covers type
    /// changes, so mode changes and loading raise them here.
    /// </summary>
    private void NotifyPaymentModeProperties()
    {
        OnPropertyChanged(nameof(IsDeferredPayment));
        OnPropertyChanged(nameof(RequiresTreasuryAccount));
        OnPropertyChanged(nameof(ShowPaymentReference));
        OnPropertyChanged(nameof(CanChangeTiersType));
        OnPropertyChanged(nameof(TiersSectionTitle));
        OnPropertyChanged(nameof(ShowAddSupplierButton));
    }

    // --- Informations générales --------------------------------------------

    [ObservableProperty] private DateTime? _date = DateTime.Today;
    /// <summary>
    /// Placeholder shown in place of the number; it is not reassigned in this class.
    /// </summary>
    [ObservableProperty] private string _numeroDisplay = "Attribué à la validation";
    [ObservableProperty] private string _referencePiece = "";
    [ObservableProperty] private string _libelle = "";
    [ObservableProperty] private string _description = "";
    /// <summary>
    /// Informative only; it blocks neither saving nor validation.
    /// </summary>
    [ObservableProperty] private string? _dateWarning;

    /// <summary>
    /// Compares dates only, so today is accepted and tomorrow raises the warning; a cleared date
    /// clears it.
    /// </summary>
    partial void OnDateChanged(DateTime? value)
    {
        DateWarning = value.HasValue && value.Value.Date > DateTime.Today ? "Date dans le futur : vérifiez-la." : null;
        ScheduleRefresh();
    }

    /// <summary>
    /// Each text field schedules a preview so the preview sentence follows what is typed.
    /// </summary>
    partial void OnReferencePieceChanged(string value) => ScheduleRefresh();

    partial void OnLibelleChanged(string value) => ScheduleRefresh();

    // --- Nature du mouvement (§1.7) ----------------------------------------

    public ObservableCollection<OperationNature> Natures { get; } = [];

    /// <summary>
    /// Selecting a nature also updates the account caption and HasNature through the attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NatureAccountDisplay), nameof(HasNature))]
    private OperationNature? _selectedNature;

    public bool HasNature => SelectedNature != null;

    /// <summary>
    /// Outside loading, picking a nature drops any account override, applies the nature's default
    /// VAT flag and fills an empty label with the nature's label. During loading these are skipped
    /// so a draft keeps its saved values.
    /// </summary>
    partial void OnSelectedNatureChanged(OperationNature? value)
    {
        if (!_loading)
        {
            OverrideAccount = null;
            if (value != null) TvaApplicable = value.TvaParDefaut;
            if (value != null && string.IsNullOrWhiteSpace(Libelle)) Libelle = value.Libelle;
        }

        // Runs even during loading, but ScheduleRefresh itself returns while _loading is set.
        ScheduleRefresh();
    }

    /// <summary>Comptes proposés pour la nature du mouvement (dépense ou recette).</summary>
    public ObservableCollection<Account> NatureAccounts { get; } = [];

    /// <summary>
    /// Account replacing the nature's default account; BuildRequest sends it only when it differs
    /// from that default.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NatureAccountDisplay))]
    private Account? _overrideAccount;

    partial void OnOverrideAccountChanged(Account? value) => ScheduleRefresh();

    /// <summary>
    /// Shows the override, else the nature's account. Example: override 6064 on a nature whose
    /// default is 6061 gives "6064 — label (modifié)"; an override equal to the default shows no
    /// suffix.
    /// </summary>
    public string NatureAccountDisplay
    {
        get
        {
            var account = OverrideAccount ?? SelectedNature?.Account;
            return account == null
                ? "—"
                : $"{account.Numero} — {account.Libelle}"
                  + (OverrideAccount != null && OverrideAccount.Id != SelectedNature?.AccountId ? " (modifié)" : "");
        }
    }

    /// <summary>
    /// Only users who see accounts can open the account editor.
    /// </summary>
    [RelayCommand]
    private void ToggleEditAccount()
    {
        if (!CanSeeAccounts) return;
        IsEditingAccount = !IsEditingAccount;
        // Opening the editor preselects the nature's default account from NatureAccounts; if that
        // account is not in the list, the override stays null.
        if (IsEditingAccount && OverrideAccount == null && SelectedNature != null)
            OverrideAccount = NatureAccounts.FirstOrDefault(a => a.Id == SelectedNature.AccountId);
    }

    [ObservableProperty] private bool _isEditingAccount;

    /// <summary>
    /// Receipts use "Recette" natures; expenses, transfers and manual entries all use "Depense".
    /// Only active natures are listed.
    /// </summary>
    private void RefreshNatures()
    {
        var kind = IsRecette ? "Recette" : "Depense";
        Natures.Clear();
        foreach (var nature in _allNatures.Where(n => n.Kind == kind && n.Actif)) Natures.Add(nature);

        // Comptes proposés pour remplacer le compte par défaut de la nature.
        _ = LoadNatureAccountsAsync(kind);
    }

    /// <summary>
    /// Called without awaiting from RefreshNatures, and awaited in LoadAsync. If the query throws,
    /// the error is logged and the previous accounts stay listed because Clear has not run yet.
    /// </summary>
    private async Task LoadNatureAccountsAsync(string kind)
    {
        try
        {
            await using var db = new AppDbContext();
            var accounts = await MiscOperationNatureService.GetSelectableAccountsAsync(db, kind);
            NatureAccounts.Clear();
            foreach (var account in accounts) NatureAccounts.Add(account);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(LoadNatureAccountsAsync));
        }
    }

    // --- Montants ----------------------------------------------------------

    [ObservableProperty] private string _montantText = "";
    /// <summary>
    /// Reset to the nature's default on nature selection and to IsDepense on type change or new
    /// form.
    /// </summary>
    [ObservableProperty] private bool _tvaApplicable = true;
    /// <summary>
    /// Index into TvaRates: 0 is 18 %, 1 is 0 %, 2 is exempt.
    /// </summary>
    [ObservableProperty] private int _tvaRateIndex;

    public string[] TvaRates { get; }

    /// <summary>
    /// Raw typed value, unrounded; UpdateAmounts, UpdateBalances and BuildRequest round it.
    /// </summary>
    public decimal Montant => ParseAmount(MontantText);

    /// <summary>
    /// Index 1 and index 2 both give a zero rate; only index 2 also sets Exonere.
    /// </summary>
    private decimal TauxTva => TvaRateIndex == 0 ? 18m : 0m;
    private bool Exonere => TvaRateIndex == 2;

    /// <summary>
    /// Each keystroke refreshes the HT / TVA / TTC split and balances at once; the preview waits
    /// for the debounce.
    /// </summary>
    partial void OnMontantTextChanged(string value)
    {
        UpdateAmounts();
        ScheduleRefresh();
    }

    /// <summary>Taux, exonération ou assujettissement changent le partage HT / TVA sans toucher au MontantText.</summary>
    partial void OnTvaRateIndexChanged(int value)
    {
        UpdateAmounts();
        ScheduleRefresh();
    }

    /// <summary>
    /// The flag only matters for expenses and receipts; UpdateAmounts passes false for other types.
    /// </summary>
    partial void OnTvaApplicableChanged(bool value)
    {
        UpdateAmounts();
        ScheduleRefresh();
    }

    /// <summary>
    /// Shown as a dash until UpdateAmounts first runs.
    /// </summary>
    [ObservableProperty] private string _htDisplay = "—";
    [ObservableProperty] private string _tvaDisplay = "—";
    [ObservableProperty] private string _ttcDisplay = "—";

    /// <summary>
    /// Math.Round rounds half to even by default, so 12.5 becomes 12 and 13.5 becomes 14. The split
    /// comes from MiscOperationService.ComputeAmounts with VAT applied only to expenses and
    /// receipts. Balances are recomputed because they use the same rounded amount.
    /// </summary>
    private void UpdateAmounts()
    {
        // Montant arrondi à l'unité, comme à l'enregistrement (voir BuildRequest).
        var ttc = Math.Round(Montant);
        (decimal ht, decimal tva) = MiscOperationService.ComputeAmounts(ttc, TauxTva, IsFlow && TvaApplicable, Exonere);
        HtDisplay = AppConfig.FormatAmount(ht);
        TvaDisplay = AppConfig.FormatAmount(tva);
        TtcDisplay = AppConfig.FormatAmount(ttc);
        UpdateBalances();
    }

    /// <summary>Lit un montant : chiffres, avec virgule ou point décimal ; zéro si le champ ne contient rien d'analysable.</summary>
    public static decimal ParseAmount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var cleaned = new string(text.Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray()).Replace(',', '.');
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    // --- Comptes de trésorerie et soldes de référence (§1.15) --------------

    public ObservableCollection<string> PaymentMethods { get; } = [];
    /// <summary>
    /// Accounts matching the payment mode's account type; a transfer lists every account.
    /// </summary>
    public ObservableCollection<TreasuryOption> TreasuryOptions { get; } = [];
    /// <summary>
    /// Unfiltered list used for the transfer source and destination pickers.
    /// </summary>
    public ObservableCollection<TreasuryOption> AllTreasuryOptions { get; } = [];

    /// <summary>
    /// Null for a new transfer (see LoadAsync); expenses and receipts get "Virement" when their
    /// mode is empty or unlisted.
    /// </summary>
    [ObservableProperty] private string _modePaiement = "Virement";

    /// <summary>
    /// Sent in BuildRequest only for deferred expenses.
    /// </summary>
    [ObservableProperty] private DateTime? _dateEcheance = DateTime.Today;

    [ObservableProperty] private string _referencePaiement = "";

    [ObservableProperty] private TreasuryOption? _selectedTreasury;

    [ObservableProperty] private TreasuryOption? _selectedDestination;

    /// <summary>
    /// Balance texts are null whenever no treasury account is moved, which hides them.
    /// </summary>
    [ObservableProperty] private string? _balanceBeforeText;
    [ObservableProperty] private string? _balanceAfterText;
    [ObservableProperty] private string? _destinationBeforeText;
    [ObservableProperty] private string? _destinationAfterText;
    [ObservableProperty] private string? _cashSessionText;
    /// <summary>
    /// Left unchanged when the balance texts are cleared; UpdateBalances sets red for a negative
    /// result and green otherwise.
    /// </summary>
    [ObservableProperty] private string _balanceColor = "#0F172A";

    /// <summary>
    /// Expected cash of the session open at load time, null when none is open; shown only for
    /// "Caisse" accounts.
    /// </summary>
    private decimal? _cashExpected;
    /// <summary>
    /// Once the user sets the due date, supplier payment terms no longer overwrite it.
    /// </summary>
    private bool _dueDateManuallyEdited;

    /// <summary>
    /// Has no _loading guard, so it also runs while loading. A deferred expense forces a supplier
    /// as third party, defaults the due date to the operation date, and tries the supplier's
    /// payment terms. Any other mode rebuilds the treasury list for the new mode's account type.
    /// </summary>
    partial void OnModePaiementChanged(string value)
    {
        NotifyPaymentModeProperties();
        if (IsDeferredPayment)
        {
            if (TiersType != "Fournisseur") TiersType = "Fournisseur";
            if (DateEcheance == null) DateEcheance = (Date ?? DateTime.Today).Date;
            _ = TrySuggestSupplierDueDateAsync();
        }
        else
        {
            RefreshTreasuryOptions();
        }

        UpdateBalances();
        ScheduleRefresh();
    }

    /// <summary>
    /// Changes made while loading, including the suggested due date, do not count as manual edits.
    /// </summary>
    partial void OnDateEcheanceChanged(DateTime? value)
    {
        if (!_loading) _dueDateManuallyEdited = true;
        ScheduleRefresh();
    }

    partial void OnReferencePaiementChanged(string value) => ScheduleRefresh();

    partial void OnSelectedTreasuryChanged(TreasuryOption? value)
    {
        UpdateBalances();
        ScheduleRefresh();
    }

    partial void OnSelectedDestinationChanged(TreasuryOption? value)
    {
        UpdateBalances();
        ScheduleRefresh();
    }

    /// <summary>
    /// A deferred expense moves no treasury, so the list is emptied and the selection cleared.
    /// </summary>
    private void RefreshTreasuryOptions()
    {
        if (IsDeferredPayment)
        {
            TreasuryOptions.Clear();
            SelectedTreasury = null;
            return;
        }

        // The previous selection is restored when its Id is still in the new list; otherwise the
        // first account is taken, or null if none matches.
        var keep = SelectedTreasury?.Id;
        TreasuryOptions.Clear();
        var type = MiscPaymentMethod.TreasuryType(ModePaiement);
        // A transfer's source may be any account; the hidden flow box shares SelectedTreasury and
        // would clear a source missing from its list.
        foreach (var t in _allTreasury.Where(t => IsVirement || t.Account.Type == type)) TreasuryOptions.Add(t);
        // Matched by Id because the list holds new instances each time; an empty list leaves
        // SelectedTreasury null.
        SelectedTreasury = TreasuryOptions.FirstOrDefault(t => t.Id == keep) ?? TreasuryOptions.FirstOrDefault();
    }

    /// <summary>
    /// Preview of balances only. Example: balance 100 000 and an expense of 25 000 show 75 000 in
    /// green; balance 10 000 shows -15 000 in red. A transfer lowers the source and adds the amount
    /// to the destination.
    /// </summary>
    private void UpdateBalances()
    {
        var ttc = Math.Round(Montant);
        // Nothing is shown when no source is chosen, for manual entries and for deferred expenses.
        if (SelectedTreasury == null || IsEcriture || IsDeferredPayment)
        {
            BalanceBeforeText = BalanceAfterText = CashSessionText = null;
        }
        else
        {
            // Aide au choix uniquement : jamais de blocage d'un solde insuffisant (§1.15.2).
            bool crediting = IsRecette; // recette : le solde augmente ; dépense ou virement : il diminue.
            decimal after = SelectedTreasury.Balance + (crediting ? ttc : -ttc);
            BalanceBeforeText = "Solde actuel : " + AppConfig.FormatAmount(SelectedTreasury.Balance);
            BalanceAfterText = "Après l'opération : " + AppConfig.FormatAmount(after);
            BalanceColor = after < 0 ? "#DC2626" : "#15803D";
            // The cash-session line appears only for "Caisse" accounts, with the expected cash
            // when a session was open at load.
            CashSessionText = SelectedTreasury.Account.Type == "Caisse"
                ? _cashExpected is { } expected
                    ? "Caisse ouverte : " + AppConfig.FormatAmount(expected) + " d'espèces attendues."
                    : "Aucune caisse ouverte."
                : null;
        }

        // Destination texts are computed independently of the source, so they show even with no
        // source selected.
        if (IsVirement && SelectedDestination != null)
        {
            DestinationBeforeText = "Solde actuel : " + AppConfig.FormatAmount(SelectedDestination.Balance);
            DestinationAfterText = "Après le virement : " + AppConfig.FormatAmount(SelectedDestination.Balance + ttc);
        }
        else
        {
            DestinationBeforeText = DestinationAfterText = null;
        }
    }

    /// <summary>Échéance d'une dépense « à payer » : délai de paiement du fournisseur choisi (§1.18).</summary>
    private async Task TrySuggestSupplierDueDateAsync()
    {
        // No suggestion while loading, after a manual due-date edit, or for non-deferred payments.
        if (_loading || _dueDateManuallyEdited || !IsDeferredPayment) return;
        // The supplier must match a name from the last tiers search; a free-text name gets no
        // suggestion.
        if (CurrentTiersId is not { } supplierId) return;
        try
        {
            await using var db = new AppDbContext();
            var conditions = await db.Suppliers.Where(s => s.Id == supplierId).Select(s => s.ConditionsPaiement).FirstOrDefaultAsync();
            // Raising _loading around the assignment stops OnDateEcheanceChanged from marking the
            // date as manual; the previous value is restored rather than forced to false.
            bool previous = _loading;
            _loading = true;
            DateEcheance = SupplierDebtService.ComputeDueDate(Date ?? DateTime.Today, conditions);
            _loading = previous;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(TrySuggestSupplierDueDateAsync));
        }
    }

    // --- Tiers (§1.15.3) ---------------------------------------------------

    public string[] TiersTypes { get; }
    /// <summary>
    /// Names shown in the tiers autocomplete; _tiersFound keeps the matching records with their
    /// Ids.
    /// </summary>
    public ObservableCollection<string> TiersSuggestions { get; } = [];
    private List<MiscOperationQueryService.TiersSuggestion> _tiersFound = [];

    /// <summary>
    /// Default third-party type; a deferred expense forces it back to "Fournisseur".
    /// </summary>
    [ObservableProperty] private string _tiersType = "Fournisseur";

    /// <summary>
    /// Changing the type reloads the suggestions and shows or hides the add-supplier button.
    /// </summary>
    partial void OnTiersTypeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowAddSupplierButton));
        _ = LoadTiersAsync();
        ScheduleRefresh();
    }

    /// <summary>
    /// Each change of the name starts a search, and for a deferred expense a due-date suggestion,
    /// before scheduling the preview.
    /// </summary>
    partial void OnTiersNomChanged(string? value)
    {
        _ = LoadTiersAsync();
        if (IsDeferredPayment) _ = TrySuggestSupplierDueDateAsync();
        ScheduleRefresh();
    }

    /// <summary>Crée un fournisseur dans le module Fournisseurs puis le sélectionne comme tiers (§1.18).</summary>
    [RelayCommand]
    private async Task AddSupplierAsync()
    {
        if (ShowAddSupplierAsync == null) return;
        int beforeMaxId = 0;
        try
        {
            await using var db = new AppDbContext();
            // The nullable cast makes Max return null on an empty table, which becomes 0 instead
            // of throwing.
            beforeMaxId = db.Suppliers.Max(s => (int?)s.Id) ?? 0;
        }
        catch { /* à défaut, tout fournisseur est candidat ci-dessous */ }

        // A cancelled dialog leaves the form unchanged.
        if (!await ShowAddSupplierAsync()) return; // annulé : rien à sélectionner.
        // The new supplier can only be found among suppliers, so the type is forced before
        // searching.
        TiersType = "Fournisseur";
        try
        {
            await using var db = new AppDbContext();
            var newest = db.Suppliers.Where(s => s.Id > beforeMaxId).OrderByDescending(s => s.Id).FirstOrDefault();
            await LoadTiersAsync();
            if (newest != null)
            {
                TiersNom = newest.Name;
                // The second search uses the new name so _tiersFound holds the new supplier and
                // CurrentTiersId can resolve it.
                await LoadTiersAsync(); // recharger avec le nom du nouveau fournisseur
                if (IsDeferredPayment) await TrySuggestSupplierDueDateAsync();
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(AddSupplierAsync));
        }
    }

    /// <summary>
    /// Matches the trimmed name case-insensitively against the last search: "  alpha sarl " matches
    /// "Alpha SARL". A name not in the results gives null, so BuildRequest sends the name without
    /// an Id.
    /// </summary>
    private int? CurrentTiersId => _tiersFound.FirstOrDefault(t => string.Equals(t.Nom, TiersNom?.Trim(), StringComparison.CurrentCultureIgnoreCase))?.Id;

    /// <summary>
    /// On failure the error is logged and the previous suggestions and _tiersFound stay in place.
    /// </summary>
    private async Task LoadTiersAsync()
    {
        try
        {
            var found = await MiscOperationQueryService.SearchTiersAsync(TiersType, TiersNom);
            _tiersFound = found;
            TiersSuggestions.Clear();
            foreach (var t in found) TiersSuggestions.Add(t.Nom);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(LoadTiersAsync));
        }
    }

    [ObservableProperty] private string? _tiersNom;

    /// <summary>
    /// Set from CheckAsync during refresh; a non-null module also shows the link to that module.
    /// </summary>
    [ObservableProperty] private string? _openInvoicesMessage;
    [ObservableProperty] private string? _openInvoicesModule;

    /// <summary>
    /// Does nothing when no module was reported or no navigation delegate is set.
    /// </summary>
    [RelayCommand]
    private void OpenInvoicesModuleLink()
    {
        if (OpenInvoicesModule != null) NavigateToModule?.Invoke(OpenInvoicesModule);
    }

    // --- Écriture manuelle (§1.16) -----------------------------------------

    public ObservableCollection<MiscLineViewModel> Lines { get; } = [];
    /// <summary>
    /// Active accounts allowed by ForbiddenAccountReason for the current settings, sorted by number
    /// in ordinal order.
    /// </summary>
    public ObservableCollection<Account> ManualAccounts { get; } = [];
    [ObservableProperty] private string _linesTotalText = "";
    /// <summary>
    /// True only when the rounded debit and credit totals are equal and positive.
    /// </summary>
    [ObservableProperty] private bool _linesBalanced;

    /// <summary>
    /// Each line gets OnLinesChanged so editing any amount recomputes the totals.
    /// </summary>
    [RelayCommand]
    private void AddLine() => Lines.Add(new MiscLineViewModel(OnLinesChanged));

    [RelayCommand]
    private void RemoveLine(MiscLineViewModel? line)
    {
        if (line == null || Lines.Count <= 2) return; // Deux lignes au minimum, pour qu'une écriture manuelle en soit une.
        Lines.Remove(line);
        OnLinesChanged();
    }

    /// <summary>
    /// Each line's amounts are rounded before summing. Debits 100.4 and 200.6 give 100 + 201 = 301;
    /// a credit of 301 balances them. Two empty lines give 0 = 0, which does not count as balanced.
    /// </summary>
    private void OnLinesChanged()
    {
        decimal debit = Lines.Sum(l => Math.Round(l.Debit));
        decimal credit = Lines.Sum(l => Math.Round(l.Credit));
        LinesBalanced = debit > 0 && debit == credit;
        LinesTotalText = LinesBalanced
            ? "Équilibrée : " + AppConfig.FormatAmount(debit) + " au débit et au crédit"
            : $"Débits {AppConfig.FormatAmount(debit)} · Crédits {AppConfig.FormatAmount(credit)} · Écart {AppConfig.FormatAmount(Math.Abs(debit - credit))}";
        ScheduleRefresh();
    }

    // --- Pièces jointes (§1.17) --------------------------------------------

    public ObservableCollection<MiscAttachmentItem> Attachments { get; } = [];
    /// <summary>
    /// Ids of saved attachments removed in this session, sent with the request for deletion;
    /// removed pending files are simply dropped.
    /// </summary>
    private readonly List<int> _removedAttachments = [];
    [ObservableProperty] private string _attachmentsTabTitle = "Pièces jointes";

    /// <summary>
    /// Files are added one by one; a file rejected by ReadAttachment with InvalidOperationException
    /// shows its message and the rest are still added, so only the last error remains visible.
    /// </summary>
    [RelayCommand]
    private async Task AddAttachmentsAsync()
    {
        if (PickFilesAsync == null) return;
        var paths = await PickFilesAsync();
        if (paths == null) return;
        ErrorMessage = null;
        foreach (var path in paths)
        {
            try
            {
                var input = MiscOperationService.ReadAttachment(path);
                // Sizes of 1 MiB and more show one decimal in Mo; smaller files show whole Ko with
                // a minimum of 1. Example: 300 bytes gives 1 Ko, 2 048 bytes gives 2 Ko.
                Attachments.Add(new MiscAttachmentItem
                {
                    Pending = input,
                    FileName = input.FileName,
                    Info = (input.Data.Length >= 1024 * 1024 ? $"{input.Data.Length / 1024.0 / 1024.0:N1} Mo" : $"{Math.Max(1, input.Data.Length / 1024):N0} Ko") + " · à enregistrer",
                });
            }
            catch (InvalidOperationException ex) { ErrorMessage = ex.Message; }
        }

        UpdateAttachmentTitle();
        ScheduleRefresh();
    }

    /// <summary>
    /// Only saved attachments are recorded for deletion; a pending file is just removed from the
    /// list.
    /// </summary>
    [RelayCommand]
    private void RemoveAttachment(MiscAttachmentItem? item)
    {
        if (item == null) return;
        if (item.ExistingId != null) _removedAttachments.Add(item.ExistingId.Value);
        Attachments.Remove(item);
        UpdateAttachmentTitle();
        ScheduleRefresh();
    }

    /// <summary>
    /// A pending file is written to a temporary folder with a GUID prefix so files with the same
    /// name do not collide. A saved file is extracted by the query service; a null path opens
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task OpenAttachmentAsync(MiscAttachmentItem? item)
    {
        if (item == null || OpenFileAsync == null) return;
        string? path;
        if (item.Pending != null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "MonGestionnairePro_PiecesJointes");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, $"{Guid.NewGuid():N}_{item.FileName}");
            await File.WriteAllBytesAsync(path, item.Pending.Data);
        }
        else
        {
            path = await MiscOperationQueryService.ExtractAttachmentAsync(new MiscDetailAttachment { Id = item.ExistingId!.Value, FileName = item.FileName });
        }

        if (path != null) await OpenFileAsync(path);
    }

    /// <summary>
    /// The tab title carries the count, such as "Pièces jointes (3)", and no count when empty.
    /// </summary>
    private void UpdateAttachmentTitle() => AttachmentsTabTitle = Attachments.Count > 0 ? $"Pièces jointes ({Attachments.Count})" : "Pièces jointes";

    // --- Répétition (§1.20) ------------------------------------------------

    public string[] Frequencies { get; }

    /// <summary>
    /// Repetition settings; BuildRequest turns them into a recurrence only for new recurrences.
    /// </summary>
    [ObservableProperty] private bool _isRepeat;
    [ObservableProperty] private string _frequence = "Mensuelle";
    [ObservableProperty] private string _jourDuMoisText = "1";
    [ObservableProperty] private DateTime? _repeatEnd;
    /// <summary>
    /// Set when a loaded draft already has a recurrence, so BuildRequest does not send a second
    /// one; duplicates never set it.
    /// </summary>
    public bool HasRecurrence { get; private set; }

    // --- Aperçu en lecture seule (§1.6 règle 11) ---------------------------

    [ObservableProperty] private string? _previewSentence;
    /// <summary>
    /// Error reported by the preview service; it also tells CheckAsync whether the preview
    /// succeeded.
    /// </summary>
    [ObservableProperty] private string? _previewError;
    [ObservableProperty] private string? _previewTotals;
    public ObservableCollection<MiscPreviewLine> PreviewLines { get; } = [];

    /// <summary>
    /// Kept in step with Warnings so the view can show the warning block.
    /// </summary>
    [ObservableProperty] private bool _hasWarnings;
    public ObservableCollection<string> Warnings { get; } = [];

    /// <summary>Rafraîchissement de l'aperçu et des alertes avec un léger délai, sans figer la saisie.</summary>
    private void ScheduleRefresh()
    {
        if (_loading) return;
        _refreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        _ = RefreshAsync(cts.Token);
    }

    /// <summary>
    /// Builds the request after the delay so it reflects the latest input, then previews and checks
    /// it with one database context.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            // A cancelled delay throws TaskCanceledException, caught below without logging.
            await Task.Delay(350, token);
            var request = BuildRequest();
            await using var db = new AppDbContext();
            var result = await MiscOperationService.PreviewAsync(db, request);
            // CheckAsync is told whether the preview produced no error.
            var check = await MiscOperationService.CheckAsync(db, request, _user, string.IsNullOrEmpty(result.Error));
            // Checked after the database calls so an outdated refresh never overwrites newer
            // results.
            if (token.IsCancellationRequested) return;

            PreviewLines.Clear();
            foreach (var line in result.Lines) PreviewLines.Add(line);
            PreviewError = result.Error;
            PreviewSentence = result.Sentence;
            PreviewTotals = result.Lines.Count == 0
                ? null
                : $"Total débit {AppConfig.FormatAmount(result.TotalDebit)} · total crédit {AppConfig.FormatAmount(result.TotalCredit)}" + (result.IsBalanced ? " · équilibrée" : " · non équilibrée");

            Warnings.Clear();
            // Errors come first, then warnings, with duplicates removed.
            foreach (var message in check.Errors.Concat(check.Warnings).Distinct()) Warnings.Add(message);
            HasWarnings = Warnings.Count > 0;
            OpenInvoicesModule = check.OpenInvoicesModule;
            // The message points to supplier payment or customer receipt depending on the module
            // reported by the check.
            OpenInvoicesMessage = check.OpenInvoicesModule == null
                ? null
                : check.OpenInvoicesModule == "Fournisseur"
                    ? "Ce tiers a des factures ouvertes : utilisez Règlement fournisseur."
                    : "Ce tiers a des factures ouvertes : utilisez Encaissement client.";
        }
        catch (TaskCanceledException) { /* remplacé par une frappe plus récente */ }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(RefreshAsync));
        }
    }

    // --- Chargement --------------------------------------------------------

    /// <summary>
    /// Remplit le formulaire pour une création (<paramref name="existing"/>&#160;null) ou l'édition d'un brouillon.
    /// </summary>
    /// <param name="initialPaymentMode">Mode de paiement proposé à une création, p. ex. l'onglet où l'utilisateur avait cliqué « Nouvelle dépense » ; ignoré s'il ne correspond à aucun mode du type actif.</param>
    public async Task LoadAsync(string type, MiscOperation? existing, bool duplicate, string? initialPaymentMode = null)
    {
        _loading = true;
        try
        {
            await using var db = new AppDbContext();
            // Natures are cached here and filtered by RefreshNatures.
            _allNatures = await MiscOperationNatureService.GetNaturesAsync(db, null, false);

            var balances = await MiscOperationService.GetTreasuryBalancesAsync(db);
            // Accounts missing from the balance dictionary show a balance of 0.
            _allTreasury = (await MiscOperationService.GetTreasuryAccountsAsync(db)).Select(a => new TreasuryOption
            {
                Account = a,
                Balance = balances.TryGetValue(a.Id, out var b) ? b : 0,
            }).ToList();
            AllTreasuryOptions.Clear();
            foreach (var option in _allTreasury) AllTreasuryOptions.Add(option);

            // Si une session de caisse est ouverte, afficher les espèces attendues à l'utilisateur.
            var activeSession = await CashRegisterService.GetActiveSessionAsync();
            // Expected cash is computed once here; later cash movements are not reflected until
            // the form is reloaded.
            _cashExpected = activeSession == null ? null : CashRegisterService.ComputeExpectedCash(activeSession.Id);

            var settings = await AccountingService.GetSettingsAsync(db);
            ManualAccounts.Clear();
            // Accounts are loaded with ToList first, so ForbiddenAccountReason runs as ordinary C#
            // on the loaded entities.
            foreach (var account in db.Accounts.Where(a => a.Actif).ToList()
                         .Where(a => MiscOperationService.ForbiddenAccountReason(a, settings) == null)
                         .OrderBy(a => a.Numero, StringComparer.Ordinal))
                ManualAccounts.Add(account);

            // An existing operation's type wins over the requested type.
            Type = existing?.Type ?? type;
            // A user without manual-entry rights gets an expense form instead of a manual entry.
            if (Type == "Ecriture" && !CanManualEntry) Type = "Depense";
            RefreshNatures();
            RefreshPaymentMethods();
            // Awaited here so NatureAccounts is filled before the override lookup below;
            // RefreshNatures also started an unawaited load.
            await LoadNatureAccountsAsync(IsRecette ? "Recette" : "Depense");

            if (existing != null)
            {
                // A duplicate becomes a new operation dated today, without piece or payment
                // references, attachments or recurrence flag.
                OperationId = duplicate ? null : existing.Id;
                Date = duplicate ? DateTime.Today : existing.Date;
                DateEcheance = duplicate ? DateTime.Today : existing.DateEcheance ?? existing.Date;
                // The due date counts as chosen by hand only when editing a draft that stored one,
                // so supplier terms do not replace it.
                _dueDateManuallyEdited = !duplicate && existing.DateEcheance != null;
                Libelle = existing.Libelle;
                Description = existing.Description ?? "";
                ReferencePiece = duplicate ? "" : existing.ReferencePiece ?? "";
                SelectedNature = Natures.FirstOrDefault(n => n.Id == existing.NatureId);
                // An override is restored only when the nature is found and the stored account
                // differs from its default.
                if (existing.AccountId is { } accountId && SelectedNature != null && accountId != SelectedNature.AccountId)
                {
                    OverrideAccount = NatureAccounts.FirstOrDefault(a => a.Id == accountId);
                    IsEditingAccount = OverrideAccount != null;
                }

                // The amount keeps its cents, if any, and is formatted with French grouping;
                // ParseAmount strips the grouping spaces back out, so 12 500 reads back as 12500.
                MontantText = existing.Type == "Ecriture" ? "" : existing.MontantTTC.ToString("#,##0.##", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
                // Maps back to TvaRateIndex: exempt gives 2, a positive rate gives 0, anything
                // else gives 1.
                TvaRateIndex = existing.Exonere ? 2 : existing.TauxTVA > 0 ? 0 : 1;
                TvaApplicable = existing.TvaApplicable;
                // Any deferred mode recognised by IsDeferred is shown as "À payer".
                if (!string.IsNullOrEmpty(existing.ModePaiement)) ModePaiement = MiscPaymentMethod.IsDeferred(existing.ModePaiement) ? "À payer" : existing.ModePaiement;
                // Transfers look up the source in every account, expenses and receipts in the
                // mode's filtered list; a missing account keeps the current selection.
                RefreshTreasuryOptions();
                SelectedTreasury = (IsVirement ? AllTreasuryOptions : TreasuryOptions).FirstOrDefault(t => t.Id == existing.TreasuryAccountId) ?? SelectedTreasury;
                SelectedDestination = AllTreasuryOptions.FirstOrDefault(t => t.Id == existing.DestinationAccountId);
                ReferencePaiement = duplicate ? "" : existing.ReferencePaiement ?? "";
                if (!string.IsNullOrEmpty(existing.TiersType)) TiersType = existing.TiersType!;
                TiersNom = existing.TiersNom;
                Lines.Clear();
                // Lines keep their Ordre; amounts use invariant "0.##", so zeros show as empty
                // fields and cents keep a dot.
                foreach (var line in existing.Lines.OrderBy(l => l.Ordre))
                {
                    Lines.Add(new MiscLineViewModel(OnLinesChanged)
                    {
                        Account = ManualAccounts.FirstOrDefault(a => a.Id == line.AccountId),
                        Libelle = line.Libelle ?? "",
                        DebitText = line.Debit > 0 ? line.Debit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "",
                        CreditText = line.Credit > 0 ? line.Credit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "",
                        TiersNom = line.TiersNom ?? "",
                    });
                }

                // Attachments and the recurrence flag belong to the original only, so a duplicate
                // starts without them.
                if (!duplicate)
                {
                    foreach (var attachment in existing.Attachments.OrderBy(a => a.DateAjout))
                        Attachments.Add(new MiscAttachmentItem
                        {
                            ExistingId = attachment.Id,
                            FileName = attachment.FileName,
                            Info = attachment.TailleDisplay + " · ajoutée le " + attachment.DateDisplay,
                        });
                    HasRecurrence = existing.RecurrenceId != null;
                }

            }
            else
            {
                // A new form applies VAT by default only to expenses and resets the due date to
                // today.
                TvaApplicable = IsDepense;
                DateEcheance = DateTime.Today;
                _dueDateManuallyEdited = false;
                // Mode proposé : celui demandé s'il existe pour le type actif, sinon le virement ; un virement n'a pas de mode de paiement.
                ModePaiement = Type == "Virement"
                    ? null
                    : !string.IsNullOrWhiteSpace(initialPaymentMode) && PaymentMethods.Contains(initialPaymentMode) ? initialPaymentMode : "Virement";
                // Builds the treasury list for the chosen mode before the transfer defaults below.
                RefreshTreasuryOptions();
                // Same defaults as OnTypeChanged: first bank account as source, first other
                // account as destination.
                if (IsVirement)
                {
                    SelectedTreasury = AllTreasuryOptions.FirstOrDefault(t => t.Account.Type == "Banque") ?? AllTreasuryOptions.FirstOrDefault();
                    SelectedDestination = AllTreasuryOptions.FirstOrDefault(t => t.Id != SelectedTreasury?.Id);
                }
            }

            // Manual entries start with two empty lines when none were loaded.
            if (IsEcriture && Lines.Count == 0)
            {
                AddLine();
                AddLine();
            }

            // Le compte sélectionné doit être l'instance de la liste portant le même identifiant.
            if (IsVirement && SelectedTreasury != null && !AllTreasuryOptions.Contains(SelectedTreasury))
                SelectedTreasury = AllTreasuryOptions.FirstOrDefault(t => t.Id == SelectedTreasury.Id);
            // The handlers were silenced, so the title, flags and headings are raised explicitly.
            UpdateAttachmentTitle();
            NotifyPaymentModeProperties();
            OnPropertyChanged(nameof(IsNew));
            OnPropertyChanged(nameof(PanelTitle));
        }
        finally
        {
            // Cleared even when loading fails; the exception then propagates and the steps below
            // are skipped.
            _loading = false;
        }

        // Now that _loading is false, amounts, line totals, tiers suggestions and the preview are
        // computed once from the loaded values.
        UpdateAmounts();
        OnLinesChanged();
        await LoadTiersAsync();
        ScheduleRefresh();
    }

    /// <summary>Saisie courante du formulaire, sous sa forme de <see cref="MiscOperationRequest"/>.</summary>
    public MiscOperationRequest BuildRequest()
    {
        var request = new MiscOperationRequest
        {
            Id = OperationId,
            Type = Type,
            Date = Date ?? DateTime.Today,
            Libelle = Libelle,
            Description = Description,
            ReferencePiece = ReferencePiece,
            NatureId = IsFlow ? SelectedNature?.Id : null,
            AccountId = IsFlow && CanSeeAccounts && OverrideAccount != null && OverrideAccount.Id != SelectedNature?.AccountId ? OverrideAccount.Id : null,
            MontantTTC = IsEcriture ? 0 : Math.Round(Montant),
            TauxTVA = TauxTva,
            Exonere = Exonere,
            TvaApplicable = IsFlow && TvaApplicable,
            ModePaiement = IsFlow ? ModePaiement : null,
            TreasuryAccountId = !IsEcriture && !IsDeferredPayment ? SelectedTreasury?.Id : null,
            DestinationAccountId = IsVirement ? SelectedDestination?.Id : null,
            ReferencePaiement = IsDeferredPayment ? null : ReferencePaiement,
            DateEcheance = IsDeferredPayment ? (DateEcheance ?? Date ?? DateTime.Today).Date : null,
            TiersType = IsFlow && !string.IsNullOrWhiteSpace(TiersNom) ? TiersType : null,
            TiersId = IsFlow ? CurrentTiersId : null,
            TiersNom = IsFlow ? TiersNom : null,
            Lines = IsEcriture ? [.. Lines.Select(l => new MiscLineInput { AccountId = l.Account?.Id ?? 0, Libelle = l.Libelle, Debit = l.Debit, Credit = l.Credit, TiersNom = l.TiersNom })] : [],
            NewAttachments = [.. Attachments.Where(a => a.Pending != null).Select(a => a.Pending!)],
            RemovedAttachmentIds = [.. _removedAttachments],
            KeptAttachmentCount = Attachments.Count(a => a.ExistingId != null),
        };

        // A recurrence is sent only when asked for, allowed by the type and not already present. A
        // non-integer day falls back to the operation date's day: "abc" with a date on the 14th
        // gives 14.
        if (IsRepeat && CanRepeat && !HasRecurrence)
            request.Recurrence = new MiscRecurrenceInput
            {
                Frequence = Frequence,
                JourDuMois = int.TryParse(JourDuMoisText, out var jour) ? jour : (Date ?? DateTime.Today).Day,
                DateFin = RepeatEnd,
            };

        return request;
    }

    // --- Commandes ---------------------------------------------------------

    [RelayCommand]
    private async Task ValidateOperationAsync()
    {
        // IsBusy stops a second click from starting a parallel validation.
        if (IsBusy || _user == null) return;
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            var request = BuildRequest();
            MiscCheckResult check;
            var db = new AppDbContext();
            // The context is used only for the check and disposed before ValidateAsync runs.
            try { check = await MiscOperationService.CheckAsync(db, request, _user, true); } finally { await db.DisposeAsync(); }
            // Errors block validation and are shown one per line.
            if (check.Errors.Count > 0)
            {
                ErrorMessage = string.Join("\n", check.Errors);
                return;
            }

            // Warnings need confirmation when a confirmation delegate is set; a refusal leaves the
            // form open.
            if (check.Warnings.Count > 0 && ConfirmAsync != null &&
                !await ConfirmAsync("Avant de valider :\n\n• " + string.Join("\n• ", check.Warnings) + "\n\nValider quand même l'opération ?"))
                return;

            var saved = await MiscOperationService.ValidateAsync(request, _user);
            // Saved is raised before CloseRequested so the host can refresh while the form is
            // still open.
            Saved?.Invoke(ValidateAndCreateAnother);
            if (!ValidateAndCreateAnother) CloseRequested?.Invoke(true);
            LoggerService.Log("OPERATIONS", $"Formulaire : {saved.TypeDisplay} {saved.Numero} validée.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // Expected business exceptions show only their message; anything else is logged and
            // shown with a prefix.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(ValidateOperationAsync));
            ErrorMessage = "Validation impossible : " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves without running the checks, then always closes: Saved receives false whatever
    /// ValidateAndCreateAnother holds.
    /// </summary>
    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        if (IsBusy || _user == null) return;
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            await MiscOperationService.SaveDraftAsync(BuildRequest(), _user);
            Saved?.Invoke(false);
            CloseRequested?.Invoke(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // Same split as validation: business exceptions show their message, others are also
            // logged.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, nameof(MiscOperationFormViewModel) + "." + nameof(SaveDraftAsync));
            ErrorMessage = "Enregistrement impossible : " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// False tells the host the form closed without saving, unlike the true sent after a save.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
