/*
 * View model for the commissioning screen: it shows the go-live state, and lets a user open the
 * wizard, the parallel check and the opening report, switch between the real and training
 * databases, load sample data and reset the data. LoadAsync reads the go-live record on a
 * background thread through a fresh AppDbContext, fills the bound status properties, then raises
 * notifications for every role-derived flag. Each command first checks those flags and the shared
 * _busy guard. It then asks the view for confirmation through injected delegates and calls
 * TrainingModeService or DataResetService. Afterwards it reloads and raises DataChanged, or
 * restarts the application.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Import;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Mise en service : assistant d'ouverture, contrôle en parallèle, bilan d'ouverture,
/// mode formation et remise à zéro des données.
/// L'entrée et la sortie du mode formation redémarrent l'application après confirmation.
///
/// Accès par rôle : le comptable consulte, l'administrateur agit.
/// </summary>
public partial class CommissioningViewModel : ViewModelBase
{
    /// <summary>
    /// Called once per RunAsync; each context it creates is disposed when that call's action
    /// finishes.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;
    /// <summary>
    /// Read again on every access to User, so each flag reflects the session user at the moment it
    /// is evaluated.
    /// </summary>
    private readonly Func<User?> _currentUser;
    /// <summary>
    /// Taken from the go-live record in LoadAsync and used only by OpenOpeningReport; null until a
    /// validated record with a report is loaded.
    /// </summary>
    private string? _openingReportPath;
    /// <summary>
    /// Stops EnterTraining, LoadSampleData and ResetAsync from overlapping. It is set only after
    /// confirmation and cleared in finally. LeaveTraining checks it but never sets it.
    /// </summary>
    private bool _busy;

    public CommissioningViewModel(Func<AppDbContext>? contextFactory = null,
        Func<User?>? currentUser = null)
    {
        _contextFactory = contextFactory ?? (() => new AppDbContext());
        _currentUser = currentUser ?? (() => CurrentSession.CurrentUser);

        // The session events are subscribed only when no user delegate is passed. Each handler
        // discards the LoadAsync task, so only LoadAsync's own catch handles its failures.
        if (currentUser is null)
        {
            CurrentSession.UserChanged += user => _ = LoadAsync();
            CurrentSession.UserUpdated += user => _ = LoadAsync();
        }
    }

    /// <summary>
    /// The view fills in these hooks. A null hook is skipped: with no ConfirmAsync the action
    /// proceeds without asking, and with no ConfirmWordAsync a reset never happens.
    /// </summary>
    public Func<Task>? OpenWizardAsync { get; set; }
    public Func<Task>? OpenParallelAsync { get; set; }
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<string, Task>? ShowMessageAsync { get; set; }
    /// <summary>Titre, texte et mot de confirmation exigé (réinitialisation des données).</summary>
    public Func<string, string, string, Task<string?>>? ConfirmWordAsync { get; set; }
    public Func<string, Task>? OpenFileAsync { get; set; }
    public Action? RestartApplication { get; set; }
    public event Action? DataChanged;

    /// <summary>
    /// These start in the not-started state and keep it until LoadAsync replaces them.
    /// </summary>
    [ObservableProperty] private string _statut = GoLiveStatus.NonDemarree;
    [ObservableProperty] private string _statutLabel = GoLiveStatus.Label(GoLiveStatus.NonDemarree);
    [ObservableProperty] private string _badgeBg = GoLiveStatus.BadgeBg(GoLiveStatus.NonDemarree);
    [ObservableProperty] private string _badgeFg = GoLiveStatus.BadgeFg(GoLiveStatus.NonDemarree);
    [ObservableProperty] private bool _isValidated;
    [ObservableProperty] private string _stateText = string.Empty;
    [ObservableProperty] private string _wizardButtonLabel = "Démarrer la mise en service";
    [ObservableProperty] private string _openingReportText = string.Empty;

    private User? User => _currentUser();
    /// <summary>
    /// Every permission flag requires an active user, so an inactive account sees and does nothing,
    /// whatever its role.
    /// </summary>
    public bool IsAdmin => User is { Actif: true } && User.CanManageGoLive;
    public bool CanView => User is { Actif: true } && User.CanViewGoLive;
    public bool IsFormation => AppEnvironment.IsFormation;

    public string FormationBanner => "MODE FORMATION — données fictives";
    public bool ShowBanner => CanView && !IsValidated;
    public bool ShowTrainingCard => IsAdmin;
    public bool ShowEnterTraining => IsAdmin && !IsFormation;
    public bool ShowTrainingTools => IsAdmin && IsFormation;
    /// <summary>
    /// In training mode admins can always reset; on the real database only until go-live is
    /// validated.
    /// </summary>
    public bool ShowResetCard => IsAdmin && (IsFormation || !IsValidated);
    public bool ShowParallelCard => IsValidated && User is { Actif: true } && User.CanUseParallelCheck;
    public bool ShowOpeningReportCard => IsValidated && CanView;

    public string TrainingText => IsFormation
        ? "Vous travaillez sur la base de formation : rien de ce que vous saisissez ici ne touche la base réelle."
        : "Une base de données séparée pour s'exercer sans risque, créée avec vos paramètres, vos utilisateurs et votre plan comptable, sans aucune donnée réelle.";

    public string ResetText => IsFormation
        ? "Efface toutes les données de la base de formation. Toujours disponible en mode formation, même après une validation."
        : "Efface les données de test avant la mise en service. Définitivement désactivée après la validation.";

    /// <summary>
    /// The computed flags raise no notifications of their own, so every property that depends on
    /// the user or the state must be listed here to refresh the view.
    /// </summary>
    private void NotifyFlags()
    {
        foreach (var property in new[]
        {
            nameof(IsAdmin), nameof(CanView), nameof(ShowBanner), nameof(ShowTrainingCard),
            nameof(ShowEnterTraining), nameof(ShowTrainingTools), nameof(ShowResetCard),
            nameof(ShowParallelCard), nameof(ShowOpeningReportCard), nameof(TrainingText),
            nameof(ResetText)
        })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// Runs the action on the thread pool with its own context, so database work stays off the UI
    /// thread and no context is shared between calls.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<AppDbContext, Task<T>> action)
    {
        return await Task.Run(async () =>
        {
            await using var db = _contextFactory();
            return await action(db);
        });
    }

    /// <summary>
    /// When no message hook is set, this completes at once and the message is dropped.
    /// </summary>
    private Task NotifyAsync(string message) => ShowMessageAsync?.Invoke(message) ?? Task.CompletedTask;

    public async Task LoadAsync()
    {
        try
        {
            // Users who cannot view skip the query entirely; with go null, everything below falls
            // back to the not-started state.
            var go = CanView ? await RunAsync(GoLiveService.FindAsync) : null;

            Statut = go?.Statut ?? GoLiveStatus.NonDemarree;
            StatutLabel = GoLiveStatus.Label(Statut);
            BadgeBg = GoLiveStatus.BadgeBg(Statut);
            BadgeFg = GoLiveStatus.BadgeFg(Statut);
            IsValidated = go?.IsValidated ?? false;
            _openingReportPath = go?.CheminBilanOuverture;

            // Statut equals Validee only when go was found, which is why go! holds there. Example:
            // in preparation at step 3 with no planned date, the text ends with "à l'étape 3 sur
            // 8".
            StateText = Statut switch
            {
                GoLiveStatus.Validee =>
                    $"Validée le {AppConfig.FormatDate(go!.DateBascule ?? DateTime.Today)}" +
                    $"{(go.ValideePar is not null ? $" par {go.ValideePar.Nom}" : string.Empty)}. " +
                    "Les périodes antérieures sont verrouillées ; l'ouverture se consulte en lecture seule.",
                GoLiveStatus.EnPreparation =>
                    go?.DateBasculePrevue is not null
                        ? $"Brouillon en cours — bascule prévue le {AppConfig.FormatDate(go.DateBasculePrevue.Value)}" +
                          $". Reprenez l'assistant à l'étape {go.EtapeCourante} sur {8}."
                        : $"Brouillon en cours. Reprenez l'assistant à l'étape {go?.EtapeCourante ?? 1} sur {8}.",
                _ => "Saisissez la situation de l'entreprise à la date de bascule : stock, trésorerie, créances, " +
                     "dettes et capital. Le logiciel génère l'écriture d'ouverture."
            };

            // Non-admins, and anyone after validation, always get the read-only label; only an
            // admin before validation can start or continue.
            WizardButtonLabel = !IsAdmin
                ? "Consulter l'assistant"
                : IsValidated ? "Consulter l'assistant"
                : Statut == GoLiveStatus.EnPreparation ? "Continuer la mise en service"
                : "Démarrer la mise en service";

            // Only the file name is shown; the full path stays in _openingReportPath for opening.
            OpeningReportText = IsValidated
                ? string.IsNullOrWhiteSpace(_openingReportPath)
                    ? "Bilan d'ouverture non généré."
                    : Path.GetFileName(_openingReportPath)
                : string.Empty;
        }
        catch (Exception ex)
        {
            // A failure leaves any properties not yet assigned at their previous values;
            // NotifyFlags below still runs.
            LoggerService.LogException(ex, "CommissioningViewModel.Load");
        }

        NotifyFlags();
    }

    [RelayCommand]
    private async Task OpenWizard()
    {
        if (!CanView)
        {
            await NotifyAsync("Accès refusé : la mise en service est réservée à l'administrateur et au comptable.");
            return;
        }

        // The reload runs after the wizard closes, even when no wizard hook is set, so changes
        // made in it show up here.
        if (OpenWizardAsync is not null) await OpenWizardAsync();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenParallel()
    {
        // Users without access return silently, unlike OpenWizard, which explains the refusal.
        if (!ShowParallelCard) return;
        if (OpenParallelAsync is not null) await OpenParallelAsync();
    }

    [RelayCommand]
    private async Task OpenOpeningReport()
    {
        if (!ShowOpeningReportCard) return;

        // The message includes the stored path, which is blank when no report was recorded.
        if (string.IsNullOrWhiteSpace(_openingReportPath) || !File.Exists(_openingReportPath))
        {
            await NotifyAsync($"Le bilan d'ouverture est introuvable :\n{_openingReportPath}\n\n" +
                              "Il reste listé dans la page Rapports, « Derniers rapports générés ».");
            return;
        }

        if (OpenFileAsync is not null) await OpenFileAsync(_openingReportPath);
    }

    /// <summary>
    /// Passe sur la base de formation puis redémarre l'application.
    /// </summary>
    [RelayCommand]
    private async Task EnterTraining()
    {
        var user = User;
        // A busy call returns silently; the refusal message is shown only when the user actually
        // lacks the right.
        if (_busy || !TrainingModeService.CanSwitch(user))
        {
            if (!_busy) await NotifyAsync("Accès refusé : seul un administrateur peut passer en mode formation.");
            return;
        }

        if (ConfirmAsync is not null && !await ConfirmAsync(
                "Passer en mode formation ?\n\n" +
                "L'application va redémarrer sur la base de formation : une base séparée, créée avec vos " +
                "paramètres, vos utilisateurs et votre plan comptable, sans aucune donnée réelle. Un " +
                "bandeau rouge reste affiché tant que vous y êtes.\n\n" +
                "Vos données réelles ne sont pas modifiées.")) return;

        _busy = true;
        try
        {
            // The user captured before confirmation is passed on, so a session change during the
            // dialog does not change who performs the switch.
            await Task.Run(() => TrainingModeService.EnterAsync(user!));
            // The restart happens only after EnterAsync succeeds; on failure the application keeps
            // running on the current database.
            RestartApplication?.Invoke();
        }
        catch (Exception ex) when (ex is GoLiveException or UnauthorizedAccessException)
        {
            await NotifyAsync($"Le passage en mode formation a échoué : {ex.Message}");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CommissioningViewModel.EnterTraining");
            await NotifyAsync($"Le passage en mode formation a échoué : {ex.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Retour à la base réelle après une visite de la base de formation.</summary>
    [RelayCommand]
    private async Task LeaveTraining()
    {
        // Permission is left to TrainingModeService.Leave, which runs synchronously on the calling
        // thread; any exception it throws is logged and reported.
        if (_busy || !IsFormation) return;

        if (ConfirmAsync is not null && !await ConfirmAsync(
                "Revenir à la base réelle ?\n\n" +
                "L'application va redémarrer. La base de formation est conservée pour une prochaine " +
                "séance.")) return;

        try
        {
            TrainingModeService.Leave(User);
            RestartApplication?.Invoke();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CommissioningViewModel.LeaveTraining");
            await NotifyAsync($"Le retour à la base réelle a échoué : {ex.Message}");
        }
    }

    /// <summary>
    /// Charge les données d'exemple. Refusé ailleurs qu'en mode formation.
    /// </summary>
    [RelayCommand]
    private async Task LoadSampleData()
    {
        var user = User;
        // Refusals here are silent; the button is expected to be hidden by ShowTrainingTools in
        // the same cases.
        if (_busy || !IsAdmin || !IsFormation) return;

        if (ConfirmAsync is not null && !await ConfirmAsync(
                "Charger des données d'exemple dans la base de formation ?\n\n" +
                "30 produits (dont 5 avec numéros de série), 5 clients, 4 fournisseurs, puis 2 " +
                "réceptions, 6 ventes, 1 retour client et 2 dépenses créés par les vrais écrans du " +
                "logiciel.")) return;

        _busy = true;
        try
        {
            // The summary returned by the service is appended to the success message.
            var message = await RunAsync(db => TrainingModeService.LoadSampleDataAsync(db, user!));
            // Listeners are told about new data before this view reloads its own state.
            DataChanged?.Invoke();
            await LoadAsync();
            await NotifyAsync($"Données d'exemple chargées : {message}");
        }
        catch (Exception ex) when (ex is GoLiveException or UnauthorizedAccessException or ImportException)
        {
            await NotifyAsync($"Les données d'exemple n'ont pas été chargées : {ex.Message}");
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CommissioningViewModel.LoadSampleData");
            await NotifyAsync($"Les données d'exemple n'ont pas été chargées : {ex.Message}");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The command discards the result; ResetAsync stays public so callers can learn whether the
    /// reset took place.
    /// </summary>
    [RelayCommand]
    private Task Reset() => ResetAsync();

    /// <summary>
    /// Returns true only after a completed reset; busy, refused, cancelled and failed attempts all
    /// return false.
    /// </summary>
    public async Task<bool> ResetAsync()
    {
        var user = User;
        if (_busy) return false;

        if (!DataResetService.CanReset(user))
        {
            await NotifyAsync("Accès refusé : seul un administrateur peut réinitialiser les données.");
            return false;
        }

        if (ConfirmWordAsync is null) return false;
        var confirmation = await ConfirmWordAsync(
            IsFormation ? "Réinitialiser la base de formation" : "Réinitialiser les données",
            "Toutes les données opérationnelles et le catalogue seront effacés : produits, numéros de " +
            "série, clients, fournisseurs, ventes, achats, règlements, dépenses, caisse, inventaires, " +
            "comptabilité, imports, mouvements, avoirs et fichiers de rapports générés.\n\n" +
            "Sont conservés : l'entreprise, les paramètres, les utilisateurs, le plan comptable et les " +
            "correspondances de comptes, les catégories de dépenses et les correspondances de colonnes " +
            "d'import.\n\n" +
            "Une sauvegarde de la base est faite juste avant.",
            "RÉINITIALISER");

        // Null or blank input counts as cancel. Otherwise the typed text itself is handed to
        // DataResetService.ResetAsync; it is not compared with the required word here.
        if (string.IsNullOrWhiteSpace(confirmation)) return false;

        _busy = true;
        try
        {
            var result = await RunAsync(db => DataResetService.ResetAsync(
                db, user!, confirmation));
            DataChanged?.Invoke();
            await LoadAsync();
            // BackupPath comes from the service result, so the user is shown where the copy made
            // before erasing was saved.
            await NotifyAsync("Les données ont été réinitialisées.\n\n" +
                              $"Sauvegarde préalable :\n{result.BackupPath}");
            return true;
        }
        catch (Exception ex) when (ex is GoLiveException or UnauthorizedAccessException)
        {
            // Both catch branches report that nothing was erased, the second after logging the
            // unexpected exception.
            await NotifyAsync("La réinitialisation n'a pas eu lieu, rien n'a été effacé.\n\n" + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CommissioningViewModel.Reset");
            await NotifyAsync("La réinitialisation n'a pas eu lieu, rien n'a été effacé.\n\n" + ex.Message);
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    public async Task RefreshAfterChangeAsync()
    {
        // Unlike the commands, this reloads first and then raises DataChanged.
        await LoadAsync();
        DataChanged?.Invoke();
    }

}
