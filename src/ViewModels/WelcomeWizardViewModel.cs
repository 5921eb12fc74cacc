/*
 * A first-run wizard view model that walks through six numbered steps: company details,
 * administrator, backups, currency and dates, start choice, and a closing screen. The Next command
 * validates the current step, saves it through FirstRunService, then increments Step. Back
 * decrements Step. Each change to Step refreshes the step list and the IsStepN flags the view
 * binds to. The window supplies file and folder pickers, database preparation, finishing and the
 * return to the choice screen through delegate properties. The company and administrator are
 * written at step 2. The password is then held in a private field until ConsumeAdminPassword reads
 * it, and Finish records acceptance of the terms.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Assistant de première installation : l'entreprise (nom, forme juridique, NCC, RCCM,
/// secteur, adresse, téléphone, logo…), le premier administrateur, les sauvegardes,
/// la devise et les dates, puis le point de départ.
///
/// L'administrateur n'est créé qu'à la fin de l'étape 2, après validation de ce qui a été saisi.
/// </summary>
public partial class WelcomeWizardViewModel : ViewModelBase
{
    /// <summary>Dernière étape de l'assistant.</summary>
    public const int LastStep = 6;

    /// <summary>
    /// Produces a fresh AppDbContext for each unit of work; every use in this class disposes its
    /// context with using.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;

    public WelcomeWizardViewModel(Func<AppDbContext>? contextFactory = null)
    {
        // When no factory is passed, contexts come from AppDbContext's parameterless constructor,
        // so callers can inject another source.
        _contextFactory = contextFactory ?? (() => new AppDbContext());
        // Step numbers are 1-based: index 0 "Entreprise" becomes step 1, so the six titles map to
        // steps 1 to 6, matching LastStep and IsStep1 to IsStep6.
        Steps = new ObservableCollection<ImportStepItem>(
            new[] { "Entreprise", "Administrateur", "Sauvegardes", "Devise et dates", "Démarrage", "Terminé" }
                .Select((title, index) => new ImportStepItem(index + 1, title)));
        // One item per StartChoice value, in enum order; the next line pre-selects the first of
        // them.
        Choices = new ObservableCollection<StartChoiceItem>(
            Enum.GetValues<StartChoice>().Select(c => new StartChoiceItem { Choice = c }));
        SelectedChoice = Choices[0];
        // Needed here because the field initializer setting Step to 1 does not raise
        // OnStepChanged, so step 1 would otherwise not be marked current.
        UpdateSteps();
    }

    public ObservableCollection<ImportStepItem> Steps { get; }
    public ObservableCollection<StartChoiceItem> Choices { get; }

    public string[] LegalForms => FirstRunService.LegalForms;
    public string[] Currencies => FirstRunService.Currencies;
    public string[] DateFormats => FirstRunService.DateFormats;
    public string[] BackupFrequencies => FirstRunService.BackupFrequencies;

    /// <summary>Règle des mots de passe affichée à l'utilisateur.</summary>
    public string PasswordRuleMessage =>
        "8 caractères minimum avec au moins une lettre et un chiffre.";

    /// <summary>Déclenche l'enregistrement du point de départ choisi (fourni par la fenêtre).</summary>
    public Action<StartChoice>? RequestFinish { get; set; }
    /// <summary>Sélecteur de fichier qui renvoie le chemin du logo (fourni par la fenêtre).</summary>
    public Func<Task<string?>>? PickLogoAsync { get; set; }
    /// <summary>Sélecteur de dossier qui renvoie le dossier de sauvegarde externe.</summary>
    public Func<Task<string?>>? PickFolderAsync { get; set; }
    /// <summary>Ouvre le centre d'entraide.</summary>
    public Action? OpenHelpCenter { get; set; }
    /// <summary>Demande de revenir à l'écran des points de départ.</summary>
    public Action? RequestBackToChoice { get; set; }
    /// <summary>Prépare la base avant la première écriture (fourni par la fenêtre).</summary>
    public Action? EnsureDatabase { get; set; }

    #region Étapes

    /// <summary>
    /// Every property derived from Step is listed, so one assignment refreshes all bindings; a new
    /// Step-based property must be added here or the view shows stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4),
        nameof(IsStep5), nameof(IsStep6), nameof(CanGoBack), nameof(ShowNext), nameof(NextLabel),
        nameof(StepTitle))]
    private int _step = 1;

    partial void OnStepChanged(int value) => UpdateSteps();

    public bool IsStep1 => Step == 1;
    public bool IsStep2 => Step == 2;
    public bool IsStep3 => Step == 3;
    public bool IsStep4 => Step == 4;
    public bool IsStep5 => Step == 5;
    public bool IsStep6 => Step == 6;

    /// <summary>
    /// Back is hidden on the last step, and on step 1 it exists only if the window set
    /// RequestBackToChoice. Once the administrator exists, steps 2 and 3 lose it so the account
    /// form cannot be reached again: with AdminCreated true, Step 3 gives false and Step 4 gives
    /// true.
    /// </summary>
    public bool CanGoBack => Step < 6 &&
        (Step <= 1 ? RequestBackToChoice != null : !AdminCreated || Step > 3);
    public bool ShowNext => Step < 6;
    /// <summary>
    /// On step 2 the button reads "Créer le compte" until the account exists, then "Suivant"; step
    /// 5 shows "Terminer" although Next only moves on to step 6.
    /// </summary>
    public string NextLabel => Step switch { 2 when !AdminCreated => "Créer le compte", 5 => "Terminer", _ => "Suivant" };
    /// <summary>
    /// With six steps this yields, for example, "Étape 3 sur 6".
    /// </summary>
    public string StepTitle => $"Étape {Step} sur {Steps.Count}";

    #endregion

    #region Étape 1 — entreprise

    /// <summary>
    /// SetError writes ErrorMessage and HasError together, so the flag follows the text.
    /// </summary>
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private string _companyName = string.Empty;
    /// <summary>
    /// Preselected legal form; the candidate values are exposed through LegalForms from
    /// FirstRunService.
    /// </summary>
    [ObservableProperty] private string _legalForm = "SARL";
    [ObservableProperty] private string _sector = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _companyEmail = string.Empty;
    [ObservableProperty] private string _ncc = string.Empty;
    [ObservableProperty] private string _rccm = string.Empty;
    [ObservableProperty] private string _website = string.Empty;
    [ObservableProperty] private string _shareCapital = string.Empty;
    [ObservableProperty] private string _taxRegime = string.Empty;
    [ObservableProperty] private string _taxOffice = string.Empty;
    /// <summary>
    /// Null when no logo is chosen; RemoveLogo resets it to null, and Company passes it on as
    /// LogoSourcePath.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LogoLabel))]
    private string? _logoPath;

    /// <summary>Nom du logo choisi (ou précision s'il n'y en a pas).</summary>
    public string LogoLabel => string.IsNullOrWhiteSpace(LogoPath)
        ? "Aucun logo choisi (facultatif)"
        : System.IO.Path.GetFileName(LogoPath);

    #endregion

    #region Étape 2 — administrateur

    /// <summary>
    /// Set true only after Next has written the company and administrator at step 2; it swaps the
    /// account form for the recovery-key confirmation and narrows CanGoBack.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack), nameof(NextLabel), nameof(ShowAdminForm))]
    private bool _adminCreated;

    /// <summary>Le formulaire de l'administrateur n'est affiché que tant que le compte n'est pas créé.</summary>
    public bool ShowAdminForm => !AdminCreated;

    [ObservableProperty] private string _adminName = string.Empty;
    [ObservableProperty] private string _adminEmail = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;

    /// <summary>
    /// Filled from the result of CreateAdministrator; RecoveryKeySaved must be ticked before Next
    /// will leave step 2.
    /// </summary>
    [ObservableProperty] private string _recoveryKey = string.Empty;
    [ObservableProperty] private bool _recoveryKeySaved;

    /// <summary>Création du compte sur le cloud ou en local.</summary>
    [ObservableProperty] private bool _cloudSignup = true;

    /// <summary>Mot de passe retenu pour la connexion automatique à la fin de l'assistant.</summary>
    private string _adminPassword = string.Empty;

    /// <summary>Administrateur créé (disponible une fois l'étape 2 validée).</summary>
    public User? Admin { get; private set; }

    /// <summary>À appeler une fois à la connexion automatique qui suit l'assistant ;
    /// retourne le mot de passe conservé le temps de l'assistant, puis l'efface.</summary>
    public string ConsumeAdminPassword()
    {
        // The field is read and then blanked, so a second call returns an empty string.
        var password = _adminPassword;
        _adminPassword = string.Empty;
        return password;
    }

    #endregion

    #region Étape 3 — sauvegardes

    [ObservableProperty] private string _externalBackupDirectory = string.Empty;
    /// <summary>
    /// Defaults take the first entry of each FirstRunService list, so indexing [0] throws if a list
    /// is empty.
    /// </summary>
    [ObservableProperty] private string _backupFrequency = FirstRunService.BackupFrequencies[0];

    #endregion

    #region Étape 4 — devise et dates

    [ObservableProperty] private string _currency = FirstRunService.Currencies[0];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DateFormatExample))]
    private string _dateFormat = FirstRunService.DateFormats[0];

    /// <summary>
    /// Refreshed on each DateFormat change through the NotifyPropertyChangedFor on that field.
    /// </summary>
    public string DateFormatExample => "Exemple : " + FirstRunService.DateFormatExample(DateFormat);

    #endregion

    #region Étape 5/6 — démarrage

    /// <summary>
    /// A change refreshes the advised actions, finish label and summary shown on steps 5 and 6.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AdvisedActions), nameof(FinishLabel), nameof(ChoiceSummary))]
    private StartChoiceItem? _selectedChoice;

    /// <summary>Choix de démarrage, « nouvelle entreprise » si aucun n'est sélectionné.</summary>
    public StartChoice Choice => SelectedChoice?.Choice ?? StartChoice.NouvelleEntreprise;

    /// <summary>
    /// Builds a new collection on every read and numbers actions from 1, so the second action reads
    /// "2. …".
    /// </summary>
    public ObservableCollection<string> AdvisedActions =>
        new(FirstRunService.AdvisedActions(Choice).Select((action, index) => $"{index + 1}. {action}"));

    public string ChoiceSummary => "Votre point de départ : " + FirstRunService.ChoiceTitle(Choice);
    /// <summary>
    /// Any StartChoice other than the two named, including NouvelleEntreprise, gets the generic
    /// label.
    /// </summary>
    public string FinishLabel => Choice switch
    {
        StartChoice.EntrepriseExistante => "Ouvrir le logiciel et reprendre mes données",
        StartChoice.ModeFormation => "Ouvrir le logiciel en mode formation",
        _ => "Ouvrir le logiciel",
    };

    #endregion

    /// <summary>
    /// Marks the item whose number equals Step as current and every lower one as done; at Step 3,
    /// items 1 and 2 are done, 3 is current, and 4 to 6 are neither.
    /// </summary>
    private void UpdateSteps()
    {
        foreach (var item in Steps)
        {
            item.IsCurrent = item.Number == Step;
            item.IsDone = item.Number < Step;
        }
    }

    /// <summary>
    /// Null or empty clears the error; any other text sets both the message and the flag.
    /// </summary>
    private void SetError(string? message)
    {
        ErrorMessage = message ?? string.Empty;
        HasError = !string.IsNullOrEmpty(message);
    }

    /// <summary>
    /// Builds a new snapshot of the step 1 fields on each call, with null text turned into empty
    /// strings, so validation at step 1 and saving at step 2 both read current values.
    /// </summary>
    private CompanyInfo Company() => new()
    {
        Nom = CompanyName ?? string.Empty,
        FormeJuridique = LegalForm ?? string.Empty,
        Secteur = Sector ?? string.Empty,
        Adresse = Address ?? string.Empty,
        Telephone = Phone ?? string.Empty,
        Email = CompanyEmail ?? string.Empty,
        Ncc = Ncc ?? string.Empty,
        Rccm = Rccm ?? string.Empty,
        SiteWeb = Website ?? string.Empty,
        CapitalSocial = ShareCapital ?? string.Empty,
        RegimeImposition = TaxRegime ?? string.Empty,
        CentreImpots = TaxOffice ?? string.Empty,
        LogoSourcePath = LogoPath,
    };

    [RelayCommand]
    private async Task Next()
    {
        // IsBusy stops a second press while an awaited save is running, and no press moves past
        // LastStep.
        if (IsBusy || Step >= LastStep) return;
        SetError(null);
        // Cleared in the finally block, including after the early returns that follow a validation
        // message.
        IsBusy = true;
        try
        {
            switch (Step)
            {
                // Step 1 only validates in memory; nothing is written to the database until step
                // 2.
                case 1:
                {
                    var problem = FirstRunService.ValidateCompany(Company());
                    // A non-null string from validation is the message for the user and keeps the
                    // wizard on this step.
                    if (problem != null) { SetError(problem); return; }
                    // L'e-mail de l'entreprise sert d'e-mail par défaut pour l'administrateur.
                    if (string.IsNullOrWhiteSpace(AdminEmail)) AdminEmail = CompanyEmail;
                    break;
                }
                case 2:
                {
                    // On a later press at step 2 the account already exists, so only the
                    // recovery-key checkbox is checked before moving to step 3.
                    if (AdminCreated) { if (!RecoveryKeySaved) { SetError("Cochez la case pour confirmer que vous avez imprimé ou noté la clé de récupération."); return; } break; }
                    // Validation runs before EnsureDatabase and any write, so a rejected form
                    // leaves the database untouched.
                    var problem = FirstRunService.ValidateAdministrator(AdminName, AdminEmail, Password, ConfirmPassword);
                    if (problem != null) { SetError(problem); return; }

                    // The window's database preparation runs on the calling thread, before the
                    // background write.
                    EnsureDatabase?.Invoke();
                    // Company and administrator are written on a thread-pool thread through a
                    // single context, and Admin and RecoveryKey are assigned from inside that
                    // task.
                    await Task.Run(() =>
                    {
                        using var context = _contextFactory();
                        // Repartir d'une base nue s'il reste des traces d'une installation abandonnée.
                        if (!FirstRunService.IsFirstRun(context)) FirstRunService.ResetForNewCompany(context);
                        FirstRunService.ApplyCompany(Company(), context);
                        (Admin, RecoveryKey) = FirstRunService.CreateAdministrator(
                            context, AdminName, AdminEmail, Password, ConfirmPassword);
                    });
                    // The new administrator becomes the session user right after creation.
                    CurrentSession.CurrentUser = Admin;
                    // L'acceptation des conditions en attente rejoint la base neuve.
                    using (var context = _contextFactory())
                        FirstRunService.ApplyPendingTermsAcceptance(context);
                    // The password is kept privately for the later automatic sign-in, and the
                    // bound password boxes are cleared.
                    _adminPassword = Password;
                    Password = string.Empty;
                    ConfirmPassword = string.Empty;
                    AdminCreated = true;
                    // Returns without incrementing Step, so the user stays on step 2 to save the
                    // recovery key; the next press takes the AdminCreated branch.
                    return;
                }
                // Steps 3 and 4 save their settings at once with a short-lived context, before
                // Step advances.
                case 3:
                    using (var context = _contextFactory())
                        FirstRunService.ApplyBackupSettings(ExternalBackupDirectory, BackupFrequency, context);
                    break;
                case 4:
                    using (var context = _contextFactory())
                        FirstRunService.ApplyRegional(Currency, DateFormat, context);
                    break;
            }
            // Reached only when a case breaks, or on step 5, which has no case and simply moves to
            // 6; validation returns and exceptions skip it, so Step stays put on error.
            Step += 1;
        }
        catch (Exception ex)
        {
            // La règle métier déjà formulée est affichée telle quelle ; le reste devient un message propre.
            if (ex is not InvalidOperationException) LoggerService.LogException(ex, "WelcomeWizardViewModel.Next");
            // Only exceptions other than InvalidOperationException are logged, and UserError.From
            // turns them into a user-facing message.
            SetError(ex is InvalidOperationException ? ex.Message
                : UserError.From(ex, "L'enregistrement a échoué"));
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Back()
    {
        // Applies the same rule as the visible button, so invoking the command directly still
        // cannot cross the boundary locked after account creation.
        if (!CanGoBack) return;
        SetError(null);
        // From step 1 the wizard is left through the window's callback instead of decrementing
        // Step.
        if (Step == 1) { RequestBackToChoice?.Invoke(); return; }
        Step -= 1;
    }

    [RelayCommand]
    private async Task PickLogo()
    {
        // Without a picker from the window the command does nothing; a cancelled or blank result
        // keeps the current logo.
        if (PickLogoAsync == null) return;
        var path = await PickLogoAsync();
        if (!string.IsNullOrWhiteSpace(path)) LogoPath = path;
    }

    [RelayCommand]
    private void RemoveLogo() => LogoPath = null;

    [RelayCommand]
    private async Task PickBackupFolder()
    {
        // Same pattern as the logo picker: no delegate means no action, and a blank result leaves
        // the current folder unchanged.
        if (PickFolderAsync == null) return;
        var folder = await PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(folder)) ExternalBackupDirectory = folder;
    }

    /// <summary>Texte prêt à imprimer / conserver avec la clé de récupération.</summary>
    public static string RecoveryKeySheet(string company, string adminName, string adminEmail, string key)
        => "====================================================\r\n"
         + "MON GESTIONNAIRE PRO — CLÉ DE RÉCUPÉRATION ADMINISTRATEUR\r\n"
         + "====================================================\r\n\r\n"
         + $"Entreprise : {company}\r\n"
         + $"Administrateur : {adminName} ({adminEmail})\r\n"
         + $"Date d'émission : {DateTime.Now:dd/MM/yyyy à HH:mm}\r\n\r\n"
         + "CLÉ DE RÉCUPÉRATION :\r\n"
         + "----------------------------------------------------\r\n"
         + $"  {key}\r\n"
         + "----------------------------------------------------\r\n\r\n"
         + "Conservez cette feuille en lieu sûr (coffre, classeur fermé à clé).\r\n"
         + "Cette clé seule permet de réinitialiser le mot de passe de l'administrateur s'il est oublié.\r\n";

    [RelayCommand]
    private async Task PrintRecoveryKey()
    {
        try
        {
            // CreateDirectory does nothing if the folder exists; the timestamp to the second in
            // the file name keeps successive prints from overwriting each other unless two happen
            // within the same second.
            System.IO.Directory.CreateDirectory(AppConfig.ReportsDirectory);
            var path = System.IO.Path.Combine(AppConfig.ReportsDirectory,
                $"Cle_Recuperation_Admin_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            await System.IO.File.WriteAllTextAsync(path, RecoveryKeySheet(CompanyName, AdminName, AdminEmail, RecoveryKey));
            // The text file is handed to FileService for opening; printing is left to whatever
            // program opens it.
            FileService.OpenFile(path);
        }
        catch (Exception ex)
        {
            // Failures are logged and shown in the same error area as step errors.
            LoggerService.LogException(ex, "WelcomeWizardViewModel.PrintRecoveryKey");
            SetError(UserError.From(ex, "La feuille de la clé n'a pas pu être préparée"));
        }
    }

    [RelayCommand]
    private void OpenHelp() => OpenHelpCenter?.Invoke();

    [RelayCommand]
    private void Finish()
    {
        // Finish does nothing until step 2 has created the administrator.
        if (!AdminCreated) return;
        AppConfig.TermsAccepted = true;
        // An existing acceptance date is kept; only a missing one is filled with the current time
        // in the round-trip "o" format.
        if (string.IsNullOrEmpty(AppConfig.TermsAcceptedDate))
            AppConfig.TermsAcceptedDate = DateTime.Now.ToString("o");
        AppConfig.TermsAcceptedVersion = AppInfo.Version;
        // Settings are saved to the database before the audit entry is written and before the
        // choice goes to the window.
        AppConfig.SaveToDatabase();
        AuditService.Log("Securite", "TERMS_ACCEPTED",
            "Conditions d'utilisation et CLUF acceptés lors de la finalisation de l'assistant " +
            $"(version {AppInfo.Version}).");
        // The window receives the start choice, which falls back to NouvelleEntreprise when
        // nothing is selected.
        RequestFinish?.Invoke(Choice);
    }
}
