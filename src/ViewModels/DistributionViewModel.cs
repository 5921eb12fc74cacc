/*
 * Runs the distribution and updates screen. It reads update preferences and maintenance state from
 * a new database context for each operation, checks for updates, then downloads, stages or
 * installs them, and runs maintenance tasks: the slow-operation list, database optimisation, the
 * support bundle and load-data generation. The view plugs in dialogs and lifecycle hooks as
 * delegates, and any of them may stay null. Most steps are then skipped or treated as accepted,
 * but a null ConfirmAsync stops an interactive update check before the download. IsBusy keeps the
 * update, install, optimisation and support-bundle commands from overlapping, while load-data
 * generation has its own IsGenerating guard. LoadAsync raises _loading so that the preference
 * change handlers do not write back the values it has just read.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Performance;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;
using Mon_Gestionnaire_Pro.Services.Validation;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Écran Distribution &amp; Mises à jour.
///
/// Il centralise, pour tous les rôles pertinents :
/// - version installée / compilation,
/// - version disponible (manifeste signé) et nouveautés,
/// - téléchargement + vérification empreinte + signature,
/// - installation avec sauvegarde préalable,
/// - informations du menu « Aide &amp; Support » mises à jour via
///   <see cref="Mon_Gestionnaire_Pro.Services.ProjectSupport.ProjectSupportService"/>,
/// - lenteurs enregistrées, optimisation de la base, dossier de support sans données.
///
/// Aucune dépendance Avalonia : les dialogues sont fournis par la vue sous forme de délégués
/// (testable hors interface). Les accès administrateur sont contrôlés ici <b>et</b> dans
/// les services.
/// </summary>
public partial class DistributionViewModel : ViewModelBase
{
    /// <summary>
    /// Fabrique de contexte : un contexte neuf est créé pour chaque opération.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;

    /// <summary>
    /// Utilisateur courant résolu à chaque accès plutôt qu'une fois pour toutes au moment
    /// d'ouvrir l'onglet.
    /// </summary>
    private readonly Func<User?> _userProvider;
    /// <summary>
    /// The provider is called on every access, so the rights properties always reflect the current
    /// user. Commands copy the user into a local before their async work, so one operation keeps
    /// the same user throughout.
    /// </summary>
    private User? User => _userProvider();

    /// <summary>
    /// Exists only while a generation runs. CancelGeneration cancels it, and GenerateLoadData
    /// disposes it and sets it back to null in its finally block.
    /// </summary>
    private CancellationTokenSource? _generation;
    /// <summary>
    /// Created by CheckForUpdateAsync only after its busy and admin checks pass. Its token goes to
    /// both CheckAsync and DownloadAndVerifyAsync, CancelDownload cancels it, and the finally block
    /// disposes it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// True while LoadAsync assigns stored preferences and while a change handler reverts a refused
    /// value, so that OnAutoCheckChanged and OnAutoInstallOnStartupChanged do not persist those
    /// assignments.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Inside this class the name UpdateStatus means the generated string property, so the enum can
    /// only be reached by its full name; this constant keeps the comparisons below short.
    /// </summary>
    private const Services.Distribution.UpdateStatus UpdateStatus_Refusee = Services.Distribution.UpdateStatus.Refusee;

    /// <summary>
    /// Shared guard: each of CheckForUpdateAsync, InstallReadyUpdateNow, OptimizeDatabase and
    /// CreateSupportBundle returns at once while it is set.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// A single status line. Update checks store only the first line of the service message here,
    /// and the full text goes to the dialog.
    /// </summary>
    [ObservableProperty]
    private string _updateStatus = string.Empty;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    /// <summary>
    /// Defaults to true until LoadAsync reads the stored setting. Any later change is persisted at
    /// once by OnAutoCheckChanged.
    /// </summary>
    [ObservableProperty]
    private bool _autoCheck = true;

    /// <summary>
    /// Persisted by OnAutoInstallOnStartupChanged. It is also passed to StagePendingUpdate each
    /// time an installer is staged.
    /// </summary>
    [ObservableProperty]
    private bool _autoInstallOnStartup = true;

    /// <summary>
    /// Holds a percentage: the progress callbacks multiply the service fraction by 100. For
    /// example, 0.426 becomes 42.6, which the text shows as "43 %".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadProgressText))]
    private double _downloadProgress;

    [ObservableProperty]
    private bool _isDownloading;

    /// <summary>
    /// Set only by RefreshStagedUpdateState, when a newer staged installer is still on disk. A
    /// started install also clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateReadyBanner))]
    private bool _isUpdateReady;

    [ObservableProperty]
    private string _readyUpdateVersion = string.Empty;

    [ObservableProperty]
    private string _readyUpdateBannerText = string.Empty;

    /// <summary>
    /// Hides the banner without touching the staged update. It is reset to false whenever a new
    /// installer is staged, so each new version shows the banner again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowUpdateReadyBanner))]
    private bool _updateBannerDismissed;

    /// <summary>
    /// Replaced as a whole on each refresh, and holds at most 200 entries.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SlowOperation> _slowOperations = new();

    [ObservableProperty]
    private bool _hasSlowOperations;

    [ObservableProperty]
    private string _slowSummary = string.Empty;

    [ObservableProperty]
    private string _lastOptimizationText = string.Empty;

    [ObservableProperty]
    private bool _optimizeReminderDue;

    /// <summary>
    /// Expected to be one of GeneratorSizes. ParseSize maps any other value to the small plan.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GeneratorPlanText))]
    private string _selectedSize = "Petit";

    [ObservableProperty]
    private bool _isGenerating;

    [ObservableProperty]
    private string _generationStatus = string.Empty;

    /// <summary>
    /// Percentage from 0 to 100, computed from the generator ratio in OnGenerationProgress.
    /// </summary>
    [ObservableProperty]
    private double _generationProgress;

    /// <summary>
    /// Sans fournisseur d'utilisateur explicite, l'écran suit la session courante et se
    /// recharge à chaque changement d'utilisateur.
    /// </summary>
    public DistributionViewModel(Func<AppDbContext>? contextFactory = null,
                                 Func<User?>? userProvider = null)
    {
        // Without a factory, each operation opens its own default AppDbContext.
        _contextFactory = contextFactory ?? (() => new AppDbContext());
        // When a provider is injected, the session is not followed and the screen does not reload
        // by itself.
        _userProvider = userProvider ?? (() => CurrentSession.CurrentUser);
        // The reload task is discarded. LoadAsync catches and logs its own exceptions, so failures
        // do not escape the event.
        if (userProvider is null)
            CurrentSession.UserChanged += user => _ = LoadAsync();
    }

    /// <summary>
    /// Fabrique des options de mise à jour (remplaçable pour les tests).
    /// </summary>
    public Func<UpdateOptions> UpdateOptionsFactory { get; set; } = () => new UpdateOptions();

    /// <summary>
    /// Dialogue d'information déclenché par la vue (délégué injecté) ; <c>null</c> tant qu'il
    /// n'est pas branché, ce qui rend le contrôleur testable sans interface Avalonia.
    /// </summary>
    public Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>
    /// Dialogue de confirmation déclenché par la vue (délégué injecté) ; renvoie <c>true</c>
    /// si l'utilisateur confirme.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    /// <summary>
    /// Point de contrôle injecté par la vue avant d'installer une mise à jour : il faut
    /// fermer proprement ce qui est ouvert avant de donner la main à l'installeur. La vue s'en
    /// sert pour demander confirmation si une autre fenêtre est ouverte, et refuser tant qu'une
    /// saisie non enregistrée y traîne. Tant qu'il n'est pas branché, l'installation continue —
    /// le contrôleur reste testable sans interface Avalonia.
    /// </summary>
    public Func<Task<bool>>? CheckCanCloseForUpdateAsync { get; set; }

    /// <summary>
    /// Lâche les ressources du logiciel juste avant de lancer l'installeur, pour que celui-ci
    /// puisse reprendre le fichier de base de données et les traces.
    /// </summary>
    public Action? ReleaseResourcesBeforeInstall { get; set; }

    /// <summary>
    /// Reprend ces ressources si l'installation ne part pas finalement (démarrage refusé, exception) :
    /// le logiciel continue alors de tourner.
    /// </summary>
    public Action? ReacquireResourcesAfterInstallFailure { get; set; }

    /// <summary>
    /// Ferme le logiciel une fois l'installeur lancé, pour qu'il ne remplace pas un fichier
    /// encore ouvert.
    /// </summary>
    public Action? RequestShutdown { get; set; }

    /// <summary>
    /// Affiche un fichier dans l'explorateur (délégué injecté par la vue).
    /// </summary>
    public Func<string, Task>? RevealFileAsync { get; set; }

    /// <summary>
    /// Ouvre le dossier de validation (délégué injecté par la vue).
    /// </summary>
    public Func<Task>? OpenValidationDossierAsync { get; set; }

    /// <summary>
    /// Raised after load-data generation succeeds, so that other screens can reload.
    /// </summary>
    public event Action? DataChanged;

    /// <summary>
    /// Raised only when ApplyManifest reports the support information as accepted.
    /// </summary>
    public event Action? SupportInfoChanged;

    /// <summary>
    /// Lanceur de l'installeur transmis au service de mise à jour (remplaçable pour les tests).
    /// </summary>
    public Func<ProcessStartInfo, bool>? InstallerLauncher { get; set; }

    /// <summary>
    /// Requires an active user whose role is exactly "Administrateur"; an inactive administrator
    /// gets false.
    /// </summary>
    public bool IsAdmin
    {
        get
        {
            var user = User;
            return user != null && user.Actif && user.Role == "Administrateur";
        }
    }

    /// <summary>
    /// Controls the slow-operation list: RefreshSlowOperations shows an empty list when this is
    /// false.
    /// </summary>
    public bool CanSeeMaintenance
    {
        get
        {
            var user = User;
            return user != null && user.Actif && user.CanViewSystemHealth;
        }
    }

    public bool IsFormation => AppEnvironment.IsFormation;

    /// <summary>
    /// The generator is offered only to administrators, and only in the training environment.
    /// </summary>
    public bool ShowGenerator => IsAdmin && IsFormation;

    public bool CanUseValidation => ValidationDossierService.CanUse(User);

    public string VersionText =>
        $"Version installée : {AppInfo.Version} (compilée le {AppInfo.BuildDateDisplay})";

    public string NetworkNotice =>
        "La recherche de mise à jour est le seul appel réseau du logiciel : il lit un petit fichier chez l'éditeur, en HTTPS, sans rien envoyer. Le logiciel fonctionne entièrement hors ligne.";

    /// <summary>
    /// An address made only of whitespace counts as not configured.
    /// </summary>
    public bool ManifestConfigured => !string.IsNullOrWhiteSpace(AppInfo.UpdateManifestUrl);

    public string OfficialWebsiteUrl => "https://www.editeur-logiciel.example/";

    public string DownloadUpdatesUrl => AppInfo.DownloadUrl;

    public string DownloadProgressText => $"{DownloadProgress:0} %";

    /// <summary>
    /// Only IsUpdateReady and UpdateBannerDismissed notify this property by themselves. IsAdmin
    /// does not, so LoadAsync raises it by hand after a load or a user change.
    /// </summary>
    public bool ShowUpdateReadyBanner => IsUpdateReady && !UpdateBannerDismissed && IsAdmin;

    public string[] GeneratorSizes { get; } = { "Petit", "Moyen", "Grand" };

    /// <summary>
    /// Recomputed whenever SelectedSize changes, through the NotifyPropertyChangedFor attribute on
    /// that field.
    /// </summary>
    public string GeneratorPlanText => LoadDataGenerator.PlanFor(ParseSize(SelectedSize)).Summary;

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser; on .NET Core this value defaults to false.
            Process.Start(new ProcessStartInfo { FileName = "https://www.editeur-logiciel.example/", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is only logged; the user sees no message.
            LoggerService.LogException(ex, "DistributionViewModel.OpenWebsite");
        }
    }

    /// <summary>
    /// Exact, case-sensitive match: "Moyen" and "Grand" pick their sizes, and any other text,
    /// "Petit" included, gives Petit.
    /// </summary>
    private static LoadDataSize ParseSize(string size) => size switch
    {
        "Moyen" => LoadDataSize.Moyen,
        "Grand" => LoadDataSize.Grand,
        _ => LoadDataSize.Petit
    };

    /// <summary>
    /// With no dialog connected, the message is dropped and a completed task is returned.
    /// </summary>
    private Task NotifyAsync(string message) =>
        ShowMessageAsync?.Invoke(message) ?? Task.CompletedTask;

    /// <summary>
    /// The context is disposed as soon as the action's task completes, so the action must finish
    /// all its database work before that task completes.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<AppDbContext, Task<T>> action)
    {
        await using var db = _contextFactory();
        return await action(db);
    }

    /// <summary>
    /// Reads stored settings, refreshes the slow-operation list and the staged-update state, fills
    /// the status line, then raises the rights-dependent properties. It is called on user change
    /// and after an optimisation.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            _loading = true;
            // The context is closed before the refresh steps below, which do not use it.
            await using (var db = _contextFactory())
            {
                AutoCheck = UpdateService.IsAutoCheckEnabled(db);
                AutoInstallOnStartup = UpdateService.IsAutoInstallOnStartupEnabled(db);
                var last = DatabaseMaintenanceService.LastOptimization(db);
                LastOptimizationText = last.HasValue
                    ? $"Dernière optimisation : {last.Value:dd/MM/yyyy à HH:mm}."
                    : "La base n'a encore jamais été optimisée.";
                // The optimisation reminder is only raised for administrators.
                OptimizeReminderDue = IsAdmin && DatabaseMaintenanceService.IsReminderDue(db, null);
            }

            RefreshSlowOperations();
            // Staged state is refreshed first because, when an update is ready,
            // RefreshStagedUpdateState has already written the status line.
            RefreshStagedUpdateState(UpdateOptionsFactory());
            if (!IsUpdateReady)
            {
                // Priority order: the startup notice from the service, then an empty status when a
                // manifest address exists, else a notice that no address is configured.
                UpdateStatus = !string.IsNullOrWhiteSpace(UpdateService.LastStartupNotice)
                    ? UpdateService.LastStartupNotice
                    : ManifestConfigured
                        ? string.Empty
                        : "Aucune adresse de mise à jour n'est configurée (fichier « distribution.json »).";
            }

            // These properties are computed from the current user and are not observable by
            // themselves, so they are raised here after a load or a user change.
            OnPropertyChanged(nameof(IsAdmin));
            OnPropertyChanged(nameof(ShowUpdateReadyBanner));
            OnPropertyChanged(nameof(CanSeeMaintenance));
            OnPropertyChanged(nameof(ShowGenerator));
            OnPropertyChanged(nameof(CanUseValidation));
        }
        catch (Exception ex)
        {
            // A failure is only logged. Properties set before the exception keep their new values.
            LoggerService.LogException(ex, "DistributionViewModel.LoadAsync");
        }
        finally
        {
            _loading = false;
        }
    }

    [RelayCommand]
    private void RefreshSlowOperations()
    {
        // Users without the maintenance right get an empty list, and the summary below then
        // reports no slow operation.
        var operations = CanSeeMaintenance
            ? SlowOperationLog.ReadRecent(null, null)
            : new List<SlowOperation>();
        // Only the first 200 entries are displayed, but the flag and the summary use the full
        // count. For example, 250 entries show 200 rows, while the summary reports 250.
        SlowOperations = new ObservableCollection<SlowOperation>(operations.Take(200));
        HasSlowOperations = operations.Count > 0;
        // Max is evaluated only when the list is not empty, because LINQ Max throws on an empty
        // sequence.
        SlowSummary = operations.Count != 0
            ? $"{operations.Count} opération(s) de plus de {500} ms ces {7} derniers jours. La plus longue : {operations.Max(o => o.DurationMs)} ms."
            : $"Aucune opération de plus de {500} ms ces {7} derniers jours.";
    }

    [RelayCommand]
    private async Task SnoozeOptimizeReminder()
    {
        // RunAsync only accepts an action that returns a value, so the synchronous call is wrapped
        // with a placeholder result.
        await RunAsync(db =>
        {
            DatabaseMaintenanceService.SnoozeReminder(db, null);
            return Task.FromResult(true);
        });
        // Hides the reminder straight away without reloading the screen.
        OptimizeReminderDue = false;
    }

    [RelayCommand]
    private async Task CreateSupportBundle()
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            var user = User;
            // Bundle creation runs on a worker thread, so the interface stays responsive; the user
            // is read beforehand on the calling thread.
            var path = await Task.Run(() => RunAsync(db => SupportService.CreateBundleAsync(db, user, null, null)));
            await NotifyAsync("Le dossier de support est prêt :\n" + path + "\n\nIl ne contient ni la base de données, ni un nom de client, ni un prix. Envoyez-le au développeur avec le code d'erreur affiché.");
            // The file is revealed only when the view supplied that delegate, and only after the
            // message was shown.
            if (RevealFileAsync != null)
                await RevealFileAsync(path);
        }
        catch (UnauthorizedAccessException ex)
        {
            // A refusal shows the service message with an error code and is not logged.
            await NotifyAsync(UserError.WithCode(ex.Message, null));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "DistributionViewModel.CreateSupportBundle");
            await NotifyAsync(UserError.From(ex, "Le dossier de support n'a pas pu être créé", null));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the banner state from the pending-update record in the download folder. Ready
    /// requires a record whose version compares greater than the running one and whose installer
    /// file still exists. Otherwise the ready state and banner text are cleared, while
    /// IsUpdateAvailable and the status line keep their values.
    /// </summary>
    private void RefreshStagedUpdateState(UpdateOptions options)
    {
        var pending = UpdateService.LoadPendingUpdate(options.DownloadDirectory);
        if (pending != null
            && AppInfo.CompareVersions(pending.Manifest.Version, options.CurrentVersion) > 0
            && File.Exists(pending.InstallerPath))
        {
            ReadyUpdateVersion = pending.Manifest.Version;
            IsUpdateAvailable = true;
            IsUpdateReady = true;
            ReadyUpdateBannerText = pending.AutoInstallOnNextStartup
                ? "Mise à jour " + pending.Manifest.Version + " prête — elle s'installera automatiquement au prochain démarrage."
                : "Mise à jour " + pending.Manifest.Version + " téléchargée et vérifiée — prête à être installée.";
            // A recorded error from an earlier attempt is appended in parentheses after the banner
            // text.
            UpdateStatus = !string.IsNullOrWhiteSpace(pending.LastError)
                ? ReadyUpdateBannerText + " (" + pending.LastError + ")"
                : ReadyUpdateBannerText;
            return;
        }

        IsUpdateReady = false;
        ReadyUpdateVersion = string.Empty;
        ReadyUpdateBannerText = string.Empty;
    }

    [RelayCommand]
    private void CancelDownload()
    {
        // Does nothing outside the download phase, even though the same token also covers the
        // manifest check.
        if (!IsDownloading)
            return;
        UpdateStatus = "Annulation du téléchargement…";
        // Cancellation surfaces in CheckForUpdateAsync as an OperationCanceledException, which
        // sets the cancelled status.
        _downloadCts?.Cancel();
    }

    [RelayCommand]
    private void DismissUpdateBanner()
    {
        // The flag hides the banner only; the staged update and IsUpdateReady are left as they
        // are.
        UpdateBannerDismissed = true;
    }

    [RelayCommand]
    private async Task InstallReadyUpdateNow()
    {
        // Installs a previously staged update. It checks admin rights, reloads the pending record
        // from disk, then asks the view whether windows may close and asks for confirmation before
        // handing over to the service.
        if (IsBusy)
            return;
        if (!IsAdmin)
        {
            await NotifyAsync(UserError.WithCode("Accès refusé : seul un administrateur peut rechercher et installer une mise à jour.", null));
            return;
        }

        var options = UpdateOptionsFactory();
        // The record is re-read from disk instead of trusting the banner. If it is missing or its
        // installer was deleted, the refresh clears the stale banner before the user is told.
        var pending = UpdateService.LoadPendingUpdate(options.DownloadDirectory);
        if (pending == null || !File.Exists(pending.InstallerPath))
        {
            RefreshStagedUpdateState(options);
            await NotifyAsync("Aucune mise à jour prête sur cet ordinateur. Lancez « Rechercher une mise à jour ».");
            return;
        }

        // Without this hook, the install goes ahead.
        if (CheckCanCloseForUpdateAsync != null && !await CheckCanCloseForUpdateAsync())
            return;

        // Without a confirmation dialog, the install goes ahead without asking.
        if (ConfirmAsync != null && !await ConfirmAsync(
                "Installer la version " + pending.Manifest.Version + " maintenant ?\n\nLe logiciel fait une sauvegarde, se ferme, s'installe puis redémarre automatiquement. Vos données sont conservées.\n\nTerminez d'abord toute vente en cours."))
            return;

        IsBusy = true;
        try
        {
            var user = User;
            UpdateStatus = "Sauvegarde et lancement de l'installation…";
            // The resource release and reacquire hooks are passed to the service, which runs the
            // install preparation with them.
            await RunAsync(db => UpdateService.PrepareInstallAsync(pending.Manifest, pending.InstallerPath, user, InstallerLauncher, db, options, ReleaseResourcesBeforeInstall, ReacquireResourcesAfterInstallFailure));
            IsUpdateReady = false;
            UpdateStatus = "Installation en cours : le logiciel va se fermer.";
            // Shutdown is requested only after PrepareInstallAsync returns without throwing.
            RequestShutdown?.Invoke();
        }
        catch (UpdateException ex)
        {
            // Re-reads the disk state so that the banner matches whatever the failed attempt left
            // behind.
            RefreshStagedUpdateState(options);
            UpdateStatus = "La mise à jour a été annulée.";
            // The error code is added only when the service message does not already contain the
            // code label, so it never appears twice.
            await NotifyAsync(ex.Message.Contains("Code d'erreur : ", StringComparison.Ordinal)
                ? ex.Message
                : ex.Message + "\n\nCode d'erreur : " + ex.Code);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "DistributionViewModel.InstallReadyUpdateNow");
            UpdateStatus = "La mise à jour a été annulée.";
            await NotifyAsync(UserError.From(ex, "L'installation a échoué, rien n'a été installé", null));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task CheckForUpdate() => CheckForUpdateAsync(false);

    /// <summary>
    /// With silent false, the user is asked before download and before install, and every outcome
    /// is reported. With silent true, there are no dialogs except for a refused check or three
    /// specific error codes; an available update is downloaded in the background and staged, never
    /// installed.
    /// </summary>
    public async Task CheckForUpdateAsync(bool silent)
    {
        if (IsBusy)
            return;
        if (!IsAdmin)
        {
            // A silent check from a non-administrator returns quietly.
            if (!silent)
                await NotifyAsync(UserError.WithCode("Accès refusé : seul un administrateur peut rechercher et installer une mise à jour.", null));
            return;
        }

        IsBusy = true;
        _downloadCts = new CancellationTokenSource();
        var ct = _downloadCts.Token;
        try
        {
            var options = UpdateOptionsFactory();
            if (!silent)
                UpdateStatus = "Recherche d'une mise à jour…";

            var check = await UpdateService.CheckAsync(options, ct);
            var supportAccepted = await RunAsync(db =>
            {
                // The check time is recorded unless the check ended in an error.
                if (check.Status != Services.Distribution.UpdateStatus.Erreur)
                    UpdateService.MarkChecked(db, null);
                // The manifest is also applied to the support information, whatever update status
                // the check returned.
                return Task.FromResult(ProjectSupportService.ApplyManifest(check.Manifest, options.PublicKey, db, null).Status == SupportUpdateStatus.Acceptee);
            });
            if (supportAccepted)
                SupportInfoChanged?.Invoke();

            // A silent check that finds nothing new, without a refusal, leaves the current status,
            // such as a ready banner, untouched.
            if (!silent || check.IsAvailable || check.Status == UpdateStatus_Refusee)
                UpdateStatus = check.Message.Split('\n')[0];
            IsUpdateAvailable = check.IsAvailable;

            if (!check.IsAvailable)
            {
                // Refusals are always shown, even in silent mode.
                if (!silent || check.Status == UpdateStatus_Refusee)
                    await NotifyAsync(check.Message);
                return;
            }

            var manifest = check.Manifest;
            if (silent)
            {
                // In silent mode, a version not built for this platform is only announced in the
                // status line and is not downloaded.
                if (!options.IsCurrentPlatformSupported(manifest))
                {
                    UpdateStatus = "La version " + manifest.Version + " est disponible sur le site officiel.";
                    return;
                }

                IsDownloading = true;
                DownloadProgress = 0d;
                UpdateStatus = "Téléchargement en arrière-plan de la version " + manifest.Version + "…";
                // Progress created on the interface thread posts each report back to that thread,
                // so binding updates are safe there.
                var backgroundProgress = new Progress<double>(value => DownloadProgress = value * 100d);
                var stagedInstaller = await UpdateService.DownloadAndVerifyAsync(manifest, options, backgroundProgress, ct);
                IsDownloading = false;
                // The staged record carries the current auto-install choice, which
                // RefreshStagedUpdateState then shows in the banner text.
                UpdateService.StagePendingUpdate(manifest, stagedInstaller, AutoInstallOnStartup, options.DownloadDirectory);
                UpdateBannerDismissed = false;
                RefreshStagedUpdateState(options);
                LoggerService.Log("MISE-A-JOUR", $"Version {manifest.Version} téléchargée et vérifiée en arrière-plan ({stagedInstaller}). Auto-installation au prochain démarrage : {AutoInstallOnStartup}.");
                return;
            }

            var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? "(aucune note de version)" : manifest.Notes.Trim();
            // A null dialog counts as "not now": the update is reported as available and nothing
            // is downloaded.
            if (ConfirmAsync == null || !await ConfirmAsync(
                    $"La version {manifest.Version} est disponible (version installée : {AppInfo.Version}).\n\nNouveautés :\n{notes}\n\n"
                    + $"Télécharger la mise à jour maintenant ({DatabaseMaintenanceService.FormatSize(manifest.Size)}) ?"))
            {
                UpdateStatus = "La version " + manifest.Version + " est disponible.";
                return;
            }

            IsDownloading = true;
            DownloadProgress = 0d;
            UpdateStatus = "Téléchargement et vérification de la mise à jour…";
            var progress = new Progress<double>(value => DownloadProgress = value * 100d);
            var installer = await UpdateService.DownloadAndVerifyAsync(manifest, options, progress, ct);
            IsDownloading = false;
            UpdateStatus = "Mise à jour téléchargée et vérifiée.";

            // ConfirmAsync cannot be null here, because a null value returned at the earlier
            // prompt.
            if (!await ConfirmAsync("La mise à jour " + manifest.Version + " est téléchargée et vérifiée (signature de l'éditeur et empreinte conformes).\n\nInstaller maintenant ? Le logiciel fait une sauvegarde, se ferme, s'installe puis redémarre. Vos données sont conservées.\n\nTerminez d'abord toute vente en cours."))
            {
                // Declining the install keeps the verified installer staged, so it can be
                // installed later from the banner.
                UpdateService.StagePendingUpdate(manifest, installer, AutoInstallOnStartup, options.DownloadDirectory);
                UpdateBannerDismissed = false;
                RefreshStagedUpdateState(options);
                return;
            }

            if (CheckCanCloseForUpdateAsync != null && !await CheckCanCloseForUpdateAsync())
            {
                // Same staging as a declined install, so the download is not lost when windows
                // cannot be closed yet.
                UpdateService.StagePendingUpdate(manifest, installer, AutoInstallOnStartup, options.DownloadDirectory);
                UpdateBannerDismissed = false;
                RefreshStagedUpdateState(options);
                return;
            }

            var user = User;
            await RunAsync(db => UpdateService.PrepareInstallAsync(manifest, installer, user, InstallerLauncher, db, options, ReleaseResourcesBeforeInstall, ReacquireResourcesAfterInstallFailure));
            IsUpdateReady = false;
            UpdateStatus = "Installation en cours : le logiciel va se fermer.";
            RequestShutdown?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Reached when CancelDownload fires during the check or the download; nothing is
            // staged.
            UpdateStatus = "Téléchargement de la mise à jour annulé.";
        }
        catch (UpdateException ex)
        {
            UpdateStatus = "La mise à jour a été annulée.";
            // In silent mode only these three codes reach the user; any other update error only
            // changes the status line.
            if (!silent || ex.Code is "MAJ-05" or "MAJ-07" or "MAJ-08")
            {
                await NotifyAsync(ex.Message.Contains("Code d'erreur : ", StringComparison.Ordinal)
                    ? ex.Message
                    : ex.Message + "\n\nCode d'erreur : " + ex.Code);
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "DistributionViewModel.CheckForUpdate");
            UpdateStatus = "La mise à jour a été annulée.";
            // Unexpected errors are always logged, but silent checks do not show them.
            if (!silent)
                await NotifyAsync(UserError.From(ex, "La mise à jour a échoué, rien n'a été installé", null));
        }
        finally
        {
            // Runs on every exit path, so that a cancelled or failed download never leaves the
            // screen busy or holding a disposed token source.
            IsDownloading = false;
            IsBusy = false;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    [RelayCommand]
    private async Task OptimizeDatabase()
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            var user = User;
            // Optimisation runs on a worker thread. LoadAsync then refreshes the last-optimisation
            // text and clears the reminder state before the summary is shown.
            var result = await Task.Run(() => RunAsync(db => DatabaseMaintenanceService.OptimizeAsync(db, user!)));
            await LoadAsync();
            await NotifyAsync("Optimisation de la base terminée. " + result.Summary);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
        {
            // Refus (droits, session de caisse ouverte) : le message du service est montré tel quel.
            await NotifyAsync(UserError.WithCode(ex.Message, null));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "DistributionViewModel.OptimizeDatabase");
            await NotifyAsync(UserError.From(ex, "L'optimisation de la base n'a pas pu se faire", null));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task GenerateLoadData()
    {
        // Guarded by IsGenerating rather than IsBusy, so a generation can run next to the other
        // commands.
        if (IsGenerating)
            return;
        var user = User;
        IsGenerating = true;
        GenerationProgress = 0;
        GenerationStatus = "Génération en cours…";
        _generation = new CancellationTokenSource();
        var token = _generation.Token;
        var size = ParseSize(SelectedSize);
        // Progress<T> renvoie chaque étape sur le fil de l'interface.
        var progress = new Progress<LoadDataProgress>(OnGenerationProgress);
        try
        {
            // The user is captured before the worker thread starts and passed through with the
            // chosen size, progress reporter and token.
            var result = await Task.Run(() => RunAsync(db => LoadDataGenerator.GenerateAsync(db, user!, size, progress, token)));
            GenerationStatus = result.Summary;
            // Other screens are told to reload only after the generator returns without throwing.
            DataChanged?.Invoke();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or GoLiveException)
        {
            // Refusals, whether from rights or from the exception type named GoLiveException, show
            // the message as is and are not logged.
            GenerationStatus = ex.Message;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "DistributionViewModel.GenerateLoadData");
            GenerationStatus = UserError.From(ex, "Le jeu de données n'a pas pu être généré", null);
        }
        finally
        {
            IsGenerating = false;
            // The source is always disposed here, so CancelGeneration, which checks IsGenerating
            // first, never cancels a disposed source.
            _generation.Dispose();
            _generation = null;
        }
    }

    [RelayCommand]
    private void CancelGeneration()
    {
        if (!IsGenerating)
            return;
        // Cancellation is cooperative: the generator observes the token, and the status says the
        // current batch will finish.
        GenerationStatus = "Annulation demandée : le lot en cours se termine…";
        _generation?.Cancel();
    }

    [RelayCommand]
    private async Task OpenValidationDossier()
    {
        // Does nothing until the view supplies the delegate.
        if (OpenValidationDossierAsync != null)
            await OpenValidationDossierAsync();
    }

    /// <summary>
    /// Persists the choice at once. When the service refuses the current user, the box is switched
    /// back while _loading is set, so the reverted value is not saved again. For example, a
    /// non-administrator unticking it sees it ticked again. Other exceptions are not caught here.
    /// </summary>
    partial void OnAutoCheckChanged(bool value)
    {
        if (_loading)
            return;
        try
        {
            using var db = _contextFactory();
            UpdateService.SetAutoCheck(value, User, db);
        }
        catch (UnauthorizedAccessException)
        {
            _loading = true;
            AutoCheck = !value;
            _loading = false;
        }
    }

    partial void OnAutoInstallOnStartupChanged(bool value)
    {
        if (_loading)
            return;
        try
        {
            var options = UpdateOptionsFactory();
            using var db = _contextFactory();
            // The download folder is passed as well, since the service may update the staged
            // record with the new choice.
            UpdateService.SetAutoInstallOnStartup(value, User, db, options.DownloadDirectory);
            // Refreshed because the banner text depends on the staged record's auto-install flag.
            RefreshStagedUpdateState(options);
        }
        catch (UnauthorizedAccessException)
        {
            // Same revert pattern as OnAutoCheckChanged: the reverted value is not persisted.
            _loading = true;
            AutoInstallOnStartup = !value;
            _loading = false;
        }
    }

    /// <summary>
    /// Example: step "Ventes", Done 1500, Total 3000, Ratio 0.5 gives "Ventes : 1 500 sur 3 000",
    /// with grouping from the current culture, and a progress of 50.
    /// </summary>
    private void OnGenerationProgress(LoadDataProgress p)
    {
        GenerationStatus = $"{p.Step} : {p.Done:N0} sur {p.Total:N0}";
        GenerationProgress = p.Ratio * 100d;
    }
}
