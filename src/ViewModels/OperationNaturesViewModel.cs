/*
 * Backs an editor for operation natures. LoadAsync fills Natures from the service and keeps the
 * current choice. Picking a nature copies its fields into the editable properties and reloads the
 * accounts for its kind. New clears those fields for a creation. SaveAsync then creates or updates
 * through MiscOperationNatureService and reloads the list. Each database action opens its own
 * AppDbContext.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Gestion des natures d'opérations diverses : libellé, type,
/// compte sélectionnable choisi sur le plan comptable, TVA par défaut.</summary>
public partial class OperationNaturesViewModel : ViewModelBase
{
    public ObservableCollection<OperationNature> Natures { get; } = new();
    public ObservableCollection<Account> Accounts { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(EditorTitle))]
    private OperationNature? _selectedNature;

    [ObservableProperty] private string _libelle = string.Empty;
    [ObservableProperty] private int _kindIndex;          // 0 = Dépense, 1 = Recette
    [ObservableProperty] private Account? _selectedAccount;
    [ObservableProperty] private bool _tvaParDefaut = true;
    [ObservableProperty] private bool _actif = true;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _isCreating;

    public string[] Kinds { get; } = { "Dépense", "Recette" };

    /// <summary>
    /// Counts account reloads so that only the most recent call of LoadAccountsAsync fills
    /// Accounts.
    /// </summary>
    private int _accountsLoad;

    public bool HasSelection => SelectedNature != null;
    public string EditorTitle => IsCreating
        ? "Nouvelle nature"
        : (SelectedNature == null ? "Choisissez une nature" : $"Modifier « {SelectedNature.Libelle} »");
    public bool CanChangeKind => IsCreating;
    public string TvaLabel => KindIndex == 1
        ? "TVA collectée par défaut (recette soumise à la TVA)"
        : "TVA déductible par défaut";

    /// <summary>
    /// Stored kind passed to the service. Only index 1 gives "Recette"; every other index gives
    /// "Depense", which is spelled differently from the "Dépense" shown in Kinds.
    /// </summary>
    private string Kind => KindIndex == 1 ? "Recette" : "Depense";

    public async Task LoadAsync()
    {
        await using var db = new AppDbContext();
        // Keeps the selected id across the reload. If that nature is gone, the first one is
        // selected; if the list is empty, the selection becomes null.
        int? keep = SelectedNature?.Id;
        Natures.Clear();
        foreach (var n in await MiscOperationNatureService.GetNaturesAsync(db, null, true))
            Natures.Add(n);
        SelectedNature = Natures.FirstOrDefault(n => n.Id == keep) ?? Natures.FirstOrDefault();
    }

    /// <summary>Charge les comptes sélectionnables pour le type en cours ;
    /// et choisit le compte de la nature en cours (modification).</summary>
    private async Task LoadAccountsAsync(int? select = null)
    {
        // Takes a ticket before awaiting. If another reload starts meanwhile, this one drops its
        // result. Example: selecting a nature starts load 1 through KindIndex, then load 2 with
        // its AccountId; a late load 1 returns at the check below.
        int load = ++_accountsLoad;
        await using var db = new AppDbContext();
        // An explicit account id wins over the account already selected.
        int? keep = select ?? SelectedAccount?.Id;
        var accounts = await MiscOperationNatureService.GetSelectableAccountsAsync(db, Kind);
        if (load != _accountsLoad) return;
        Accounts.Clear();
        foreach (var a in accounts)
            Accounts.Add(a);
        // Gives null when the kept id is not among the accounts for this kind.
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == keep);
    }

    [RelayCommand]
    private void New()
    {
        SelectedNature = null;
        IsCreating = true;
        Libelle = string.Empty;
        // Uses the kind left over from the previous edit: TVA is on for an expense and off for a
        // receipt.
        TvaParDefaut = KindIndex == 0;
        Actif = true;
        SelectedAccount = null;
        Message = null;
        // Not awaited; the reload counter handles overlapping calls.
        _ = LoadAccountsAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        Message = null;
        IsError = false;
        try
        {
            // Thrown so that the catch below shows the text as an error message.
            if (SelectedAccount == null)
                throw new System.InvalidOperationException("Choisissez le compte de la nature.");

            await using var db = new AppDbContext();
            if (IsCreating)
            {
                var created = await MiscOperationNatureService.AddNatureAsync(
                    db, Libelle, Kind, SelectedAccount.Id, TvaParDefaut, CurrentSession.CurrentUser);
                // LoadAsync finds no previous selection and picks the first nature, so the created
                // one is selected afterwards. That selection reloads the form.
                IsCreating = false;
                await LoadAsync();
                SelectedNature = Natures.FirstOrDefault(n => n.Id == created.Id);
                Message = "Nature créée.";
            }
            else if (SelectedNature != null)
            {
                // The kind is not sent because it can only be chosen at creation.
                await MiscOperationNatureService.UpdateNatureAsync(
                    db, SelectedNature.Id, Libelle, SelectedAccount.Id, TvaParDefaut, Actif,
                    CurrentSession.CurrentUser);
                await LoadAsync();
                Message = "Nature enregistrée.";
            }
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.UnauthorizedAccessException)
        {
            // Only these two exception types become messages; any other exception propagates.
            Message = ex.Message;
            IsError = true;
        }
    }

    [RelayCommand]
    private async Task ConfirmAccountAsync()
    {
        // Nothing to confirm while creating or when no nature is selected.
        if (SelectedNature == null) return;
        try
        {
            await using var db = new AppDbContext();
            await MiscOperationNatureService.ConfirmAccountAsync(
                db, SelectedNature.Id, CurrentSession.CurrentUser);
            await LoadAsync();
            Message = "Compte confirmé.";
            IsError = false;
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.UnauthorizedAccessException)
        {
            Message = ex.Message;
            IsError = true;
        }
    }

    partial void OnSelectedNatureChanged(OperationNature? value)
    {
        // A null selection, from New or an empty list, leaves the form untouched.
        if (value == null) return;
        IsCreating = false;
        Libelle = value.Libelle;
        // Any stored kind other than "Recette" shows as index 0. Changing KindIndex also triggers
        // an account reload, which the later reload below supersedes so that it selects
        // value.AccountId.
        KindIndex = value.Kind == "Recette" ? 1 : 0;
        TvaParDefaut = value.TvaParDefaut;
        Actif = value.Actif;
        _ = LoadAccountsAsync(value.AccountId);
    }

    // Changer le type recharge les comptes : ne proposer que ceux du même côté du plan comptable.
    partial void OnKindIndexChanged(int value)
    {
        // TvaLabel depends on KindIndex, so its change is raised here.
        OnPropertyChanged(nameof(TvaLabel));
        _ = LoadAccountsAsync();
    }

    // Le sélecteur de type n'est éditable qu'à la création.
    partial void OnIsCreatingChanged(bool value)
    {
        // EditorTitle and CanChangeKind both depend on IsCreating.
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(CanChangeKind));
    }
}
