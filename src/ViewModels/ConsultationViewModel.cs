/*
 * Drives a sign-in and consultation window through a string-valued Mode that works as a small
 * state machine: login, emailed code, forced password change, forgot and reset, locked, main and
 * setup. Commands run through RunAsync, which allows one at a time behind IsBusy and turns cloud
 * errors into messages, a password change or a sign-out. In main mode, UpdateView copies the
 * ConsultationService state (profile, tenant, snapshots, connection) into bound properties,
 * BuildPage composes the selected page, and BuildTables filters, sorts and caps its rows.
 * TickAsync locks after inactivity and refreshes every 15 seconds. Setup mode loads the company's
 * cloud state and leads through a takeover from a backup or a new base, then a printer step and a
 * restart request.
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
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Consultation;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Really small screen (request 18): email, password, code, account, then up to 200 rows.</summary>
public partial class ConsultationViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Cap on the rows put into one displayed table; BuildTables keeps the full filtered count so
    /// the note can say how many matched.
    /// </summary>
    public const int MaxDisplayedRows = 200;
    /// <summary>
    /// Minimum gap between automatic refreshes in TickAsync; the manual Refresh command does not
    /// check or reset it.
    /// </summary>
    public static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(15);

    private readonly ConsultationService _service;
    /// <summary>
    /// Moved forward by NoteActivity; TickAsync locks once the gap from this exceeds LockMinutes.
    /// Starting at construction gives a new window a full lock delay.
    /// </summary>
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue lets the first eligible tick refresh straight away.
    /// </summary>
    private DateTime _lastAutoRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Returned by StartLoginAsync and required by VerifyCode; cleared after the code is accepted
    /// or by BackToLogin, and kept when verification throws so the code can be typed again.
    /// </summary>
    private string? _challengeId;
    /// <summary>
    /// The composed page behind the screen; null on the account page, with no selection and after
    /// sign-out. BuildTables and the exports read it.
    /// </summary>
    private ConsultationPage? _page;

    /// <summary>
    /// Preferences fill the bound fields, navigation gets every page plus the account entry until
    /// UpdateView narrows it to the tenant's readable kinds, and language changes are followed
    /// until Dispose.
    /// </summary>
    public ConsultationViewModel(ConsultationService service)
    {
        _service = service;
        Email = service.Preferences.LastEmail ?? string.Empty;
        ServerUrl = service.ServerUrl;
        LockMinutes = service.Preferences.LockMinutes;
        foreach (var page in ConsultationPages.All)
        {
            Pages.Add(new ConsultationNavEntry(page.Key, page.Title));
        }
        Pages.Add(new ConsultationNavEntry("compte", AccountPageTitle));

        // The event lives on a static instance, so it holds this view model until Dispose removes
        // the handler.
        Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

        // A resumed session opens locked rather than in main mode, so the unlock password is asked
        // before any data shows; UpdateView fills the screen behind the lock.
        Mode = service.ResumeSavedSession() ? "locked" : "login";
        if (Mode == "locked")
        {
            UpdateView();
            return;
        }
        if (service.OfflineExpired)
        {
            Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Trente_jours_hors_ligne"));
        }
    }

    /// <summary>
    /// Each Is...Mode property compares Mode with one literal, so a new mode needs its literal, a
    /// property and an entry in this notification list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoginMode), nameof(IsCodeMode), nameof(IsForgotMode),
        nameof(IsResetMode), nameof(IsLockedMode), nameof(IsMainMode), nameof(IsSignedOutMode), nameof(IsChangeMode), nameof(IsSetupMode))]
    private string _mode = "login";
    /// <summary>
    /// True for the length of a RunAsync command; any command started meanwhile is dropped,
    /// CloseTakeover is refused and TickAsync skips the auto-refresh.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;
    /// <summary>
    /// Set only through Info and Error; RefreshCoreAsync reads it to clear an old error once the
    /// service is back online.
    /// </summary>
    [ObservableProperty] private bool _messageIsError;

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    /// <summary>
    /// Passed with the machine name to CompleteLoginAsync.
    /// </summary>
    [ObservableProperty] private bool _rememberDevice;

    /// <summary>The address of the sage's own server. Hidden behind "More options" (request 21).</summary>
    [ObservableProperty] private string _serverUrl = string.Empty;
    [ObservableProperty] private bool _showAdvanced;

    /// <summary>
    /// Comes from the login challenge and is shown in the code step.
    /// </summary>
    [ObservableProperty] private string _maskedEmail = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;
    /// <summary>
    /// Unlock copies and clears this before checking it, so a wrong password does not stay in the
    /// field.
    /// </summary>
    [ObservableProperty] private string _unlockPassword = string.Empty;

    /// <summary>
    /// Raised each time main mode is entered until AcknowledgeWarning stores the acknowledgement.
    /// </summary>
    [ObservableProperty] private bool _showFirstWarning;
    /// <summary>
    /// TickAsync uses at least one minute. OnLockMinutesChanged stores only values from
    /// LockChoices; any other value is stored as 15 while this property keeps it for the session.
    /// </summary>
    [ObservableProperty] private int _lockMinutes = 15;

    /// <summary>
    /// UpdateView and the constructor both add the account entry last, so this list is never empty
    /// and Pages[0] is safe.
    /// </summary>
    public ObservableCollection<ConsultationNavEntry> Pages { get; } = new();
    public ObservableCollection<TenantInfo> Tenants { get; } = new();
    public ObservableCollection<ReportCard> Cards { get; } = new();
    public ObservableCollection<ConsultationTableView> Tables { get; } = new();
    /// <summary>
    /// Filled from the composed page; HasUnavailable is raised by Notify.
    /// </summary>
    public ObservableCollection<string> Unavailable { get; } = new();
    public ObservableCollection<SessionInfo> Sessions { get; } = new();
    /// <summary>
    /// Rebuilt by every UpdateView from the snapshots; IsReportsPage needs at least one month.
    /// </summary>
    public ObservableCollection<string> TrialBalanceMonths { get; } = new();

    [ObservableProperty] private string _shopName = string.Empty;
    [ObservableProperty] private string _updatedText = string.Empty;
    [ObservableProperty] private string _connectionText = string.Empty;

    /// <summary>
    /// Setting this through the property runs OnSelectedPageChanged; UpdateView writes the backing
    /// field when it only restores the same key after rebuilding Pages.
    /// </summary>
    [ObservableProperty] private ConsultationNavEntry? _selectedPage;
    /// <summary>
    /// UpdateView writes the backing field, so showing the current tenant never runs
    /// OnSelectedTenantChanged; only a user choice switches tenant.
    /// </summary>
    [ObservableProperty] private TenantInfo? _selectedTenant;
    [ObservableProperty] private bool _isOffline;
    /// <summary>
    /// FreshnessMessage, IsStale and IsOld come from Freshness.Of in UpdateView.
    /// </summary>
    [ObservableProperty] private string? _freshnessMessage;
    [ObservableProperty] private bool _isStale;
    [ObservableProperty] private bool _isOld;
    [ObservableProperty] private string? _tenantMessage;
    [ObservableProperty] private string _pageTitle = string.Empty;
    /// <summary>
    /// A page-level message from ConsultationPages.Build; HasBlocking is true when it is non-empty.
    /// </summary>
    [ObservableProperty] private string? _blocking;
    [ObservableProperty] private ReportChart? _chart;
    [ObservableProperty] private string _pageAsOf = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isSearchable;
    /// <summary>
    /// Changing it rebuilds the page with the new day count; SalesDayChoices lists the offered
    /// values.
    /// </summary>
    [ObservableProperty] private int _salesDays = 30;
    /// <summary>
    /// Passed to PageOptions; a change rebuilds the page, and UpdateView does not reset it when the
    /// month list changes.
    /// </summary>
    [ObservableProperty] private string? _trialBalanceMonth;
    /// <summary>
    /// Set by OnSelectedPageChanged before BuildPage reads it.
    /// </summary>
    [ObservableProperty] private bool _isAccountPage;

    /// <summary>
    /// Rebuilt by BuildPage only when the header list changes, which also resets SortColumn.
    /// </summary>
    public ObservableCollection<string> SortColumns { get; } = new();
    [ObservableProperty] private string? _sortColumn;
    [ObservableProperty] private bool _sortDescending;

    /// <summary>Leaves the app again to choose another activity (install or configure in continuation).</summary>
    private Action? _requestBackToChoice;
    /// <summary>
    /// Set by SetupConsult so EnterAsync and Unlock go to main mode instead of setup again.
    /// </summary>
    private bool _setupDone;
    /// <summary>
    /// Parsed in LoadSetupAsync; stays null when no configuration was received or parsing failed,
    /// and is then passed as null to CreateNewBaseAsync.
    /// </summary>
    private CloudConfigurationService.Received? _configuration;

    /// <summary>Opened to set this computer up rather than only to consult.</summary>
    public bool IsSetup { get; init; }

    /// <summary>
    /// CanGoBackToChoice is computed from the field, so the setter raises it itself.
    /// </summary>
    public Action? RequestBackToChoice
    {
        get => _requestBackToChoice;
        set
        {
            _requestBackToChoice = value;
            OnPropertyChanged(nameof(CanGoBackToChoice));
        }
    }

    public bool CanGoBackToChoice => _requestBackToChoice != null;

    [ObservableProperty] private string? _configurationText;
    [ObservableProperty] private string? _principalText;
    [ObservableProperty] private string? _takeOverHint;
    [ObservableProperty] private string? _newBaseHint;
    /// <summary>
    /// Recomputed by ActualiserNouvelleBase; ConfirmNewBase does not read it.
    /// </summary>
    [ObservableProperty] private bool _canNewBase;
    /// <summary>
    /// True only after LoadSetupAsync finished with both a profile and a tenant; reset at the start
    /// of each load.
    /// </summary>
    [ObservableProperty] private bool _setupReady;
    /// <summary>Warns when the company has data but no backup to take over.</summary>
    [ObservableProperty] private string? _recoveryText;
    /// <summary>The user confirms that the company may start again from an empty base.</summary>
    [ObservableProperty] private bool _confirmerEntrepriseVide;
    /// <summary>
    /// The configuration parse error, if any; it blocks a new base through ActualiserNouvelleBase
    /// and SetupNewBase.
    /// </summary>
    private string? _configurationRefusee;

    /// <summary>Which of the two ways in the user picked: taking over, or opening a new company.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTakeoverForm), nameof(ShowNewBaseForm))]
    private bool _isNewBase;
    /// <summary>
    /// Returned by CreateNewBaseAsync and shown to the user; SetupNewBase clears it.
    /// </summary>
    [ObservableProperty] private string? _recoveryKey;

    /// <summary>Re-entered before a computer is discarded for good.</summary>
    public const string ConfirmWord = "REMPLACER";

    /// <summary>Set once this computer has claimed the main role, so a retry does not claim it again.</summary>
    private bool _pairedHere;

    /// <summary>
    /// The tenant's own refusal wins over the configuration refusal. Example: the tenant allows a
    /// new base but parsing failed with message X, so the hint is X and CanNewBase stays false.
    /// Runs after LoadSetupAsync and whenever ConfirmerEntrepriseVide changes.
    /// </summary>
    private void ActualiserNouvelleBase()
    {
        NewBaseHint = ConsultationTakeover.NewBaseRefusal(_service.Tenant, ConfirmerEntrepriseVide)
            ?? _configurationRefusee;
        CanNewBase = SetupReady && NewBaseHint == null;
    }

    /// <summary>Whether the takeover or new base dialog is open, with its own printer step.</summary>
    [ObservableProperty] private bool _isTakeoverOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTakeoverForm), nameof(ShowNewBaseForm))]
    private bool _isPrinterStep;
    /// <summary>
    /// Tells ConfirmTakeover and RestoreLatestAsync whether TakeoverSecret holds a recovery key or
    /// a phrase; it also picks the empty-field message.
    /// </summary>
    [ObservableProperty] private bool _takeoverUseRecoveryKey;
    [ObservableProperty] private bool _takeoverAcceptTerms;
    [ObservableProperty] private string? _takeoverMessage;
    [ObservableProperty] private string? _takeoverSummary;
    /// <summary>
    /// LoadPrinters fills these two with the saved default when it is installed, otherwise the
    /// Windows default; FinishTakeover saves them.
    /// </summary>
    [ObservableProperty] private string? _ticketPrinter;
    [ObservableProperty] private string? _invoicePrinter;
    [ObservableProperty] private string? _printerMessage;

    /// <summary>
    /// Both forms are hidden during the printer step; otherwise IsNewBase shows exactly one of
    /// them.
    /// </summary>
    public bool ShowTakeoverForm => !IsPrinterStep && !IsNewBase;
    public bool ShowNewBaseForm => !IsPrinterStep && IsNewBase;

    /// <summary>Installer asks the user to choose the folder where the safety backup goes.</summary>
    public Func<Task<string?>>? PickFolderAsync { get; set; }
    /// <summary>The password of the local administrator of a new base.</summary>
    [ObservableProperty] private string _localPassword = string.Empty;
    [ObservableProperty] private string _localPasswordConfirm = string.Empty;
    /// <summary>
    /// Used only by ApplyLocalSteps, and only when a database file exists by then.
    /// </summary>
    [ObservableProperty] private string _backupFolder = string.Empty;
    /// <summary>
    /// Applied by ApplyLocalSteps when the takeover is finished.
    /// </summary>
    [ObservableProperty] private bool _launchWithWindows = true;
    public ObservableCollection<string> Printers { get; } = new();

    /// <summary>Whether the sage can reach more than one shop.</summary>
    public bool HasManyTenants => Tenants.Count > 1;

    /// <summary>
    /// Page keys are compared as literal strings and must match those produced by
    /// ConsultationPages, except the account key, which is made here.
    /// </summary>
    public bool IsSalesPage => SelectedPage?.Key == "ventes";

    /// <summary>The trial balance differs by month only (request 24 bis). Other reports never change.</summary>
    public bool IsReportsPage => SelectedPage?.Key == "rapports" && TrialBalanceMonths.Count > 0;

    /// <summary>A report can be saved as PDF or printed on A4.</summary>
    public bool CanExport => SelectedPage != null && !IsAccountPage;

    public bool IsLoginMode => Mode == "login";
    public bool IsChangeMode => Mode == "change";
    public bool IsCodeMode => Mode == "code";
    public bool IsForgotMode => Mode == "forgot";
    public bool IsResetMode => Mode == "reset";
    public bool IsLockedMode => Mode == "locked";
    public bool IsMainMode => Mode == "main";
    public bool IsSetupMode => Mode == "setup";
    /// <summary>
    /// Covers login, change, code, forgot, reset and any other string.
    /// </summary>
    public bool IsSignedOutMode => !IsMainMode && !IsLockedMode && !IsSetupMode;
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public bool HasUnavailable => Unavailable.Count > 0;
    /// <summary>
    /// False for no chart and for an empty one.
    /// </summary>
    public bool HasChart => Chart is { IsEmpty: false };
    public bool HasBlocking => !string.IsNullOrEmpty(Blocking);

    /// <summary>Asks the window to confirm a destructive action. Null means run without asking.</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    /// <summary>Asks where to save an exported file. Null skips the export.</summary>
    public Func<string, string, Task<string?>>? PickSavePathAsync { get; set; }
    /// <summary>Opens the exported file for the sage.</summary>
    public Action<string>? OpenFile { get; set; }
    /// <summary>Closes the window the sage is using this screen from.</summary>
    public Action? RequestClose { get; set; }

    /// <summary>
    /// Info(null) clears the message. Both helpers set MessageIsError, which RefreshCoreAsync
    /// relies on.
    /// </summary>
    private void Info(string? text) { Message = text; MessageIsError = false; }
    private void Error(string text) { Message = text; MessageIsError = true; }

    /// <summary>
    /// Runs one command at a time: a call made while another runs returns at once, so
    /// fire-and-forget calls such as loading sessions are lost when busy. IsBusy is reset in
    /// finally even when the action throws.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await action();
        }
        catch (CloudApiException ex) when (ex.Code == "MOT_DE_PASSE_A_CHANGER")
        {
            // The owner must choose a new password first: he is asked for it here, once.
            ChangeRequired();
        }
        catch (CloudApiException ex)
        {
            // For a closed session, SignedOut then shows the same text again as a non-error
            // message and returns to login mode.
            Error(Describe(ex));
            // Someone else took over: this computer no longer has the key.
            if (ex.Code == "SESSION_FERMEE") { SignedOut(ex.DisplayMessage); }
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged with their details while the user sees only a generic
            // message.
            Mon_Gestionnaire_Pro.Services.LoggerService.LogException(ex, "Consultation");
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Erreur_inattendue"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns only the exception's display message; also used inside the takeover dialogs.
    /// </summary>
    public static string Describe(CloudApiException ex) => ex.DisplayMessage;

    /// <summary>The address of the sage's own server, refreshed after a change.</summary>
    public string CurrentServerUrl => _service.ServerUrl;

    /// <summary>The official address is what the service falls back on when nothing is stored.</summary>
    public bool IsOfficialServer => SameUrl(_service.ServerUrl, "https://cloud.consultation.example");

    /// <summary>
    /// Ignores surrounding spaces, trailing slashes and letter case, so an address typed in
    /// capitals with a final slash equals the stored one; two nulls are equal.
    /// </summary>
    private static bool SameUrl(string? a, string? b) =>
        string.Equals(a?.Trim().TrimEnd('/'), b?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reloads the field from the service, discarding an edit that was not saved, and raises the
    /// two computed server properties.
    /// </summary>
    private void ServerChanged()
    {
        ServerUrl = _service.ServerUrl;
        OnPropertyChanged(nameof(CurrentServerUrl));
        OnPropertyChanged(nameof(IsOfficialServer));
    }

    /// <summary>Check then save, as the cash desk does at sign-in (request 20). A wrong address is refused without moving on.</summary>
    [RelayCommand]
    private Task SaveServerUrl() => RunAsync(async () =>
    {
        // A blank address is refused before validation. Otherwise the address is normalized, an
        // address already in use is reported without saving, and a change is saved only when the
        // confirmation is accepted or no ConfirmAsync is set.
        if (string.IsNullOrWhiteSpace(ServerUrl))
        {
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("ServerAddress.Saisissez_https"));
            return;
        }

        // The trailing slash is dropped so the saved value has the same form SameUrl compares.
        var normalized = CloudApiClient.ValidateBaseUrl(ServerUrl).ToString().TrimEnd('/');
        if (SameUrl(normalized, _service.ServerUrl))
        {
            Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("ServerAddress.Deja_utilisee"));
            return;
        }

        var question = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("ServerAddress.Confirmer_changement_0", normalized);
        if (ConfirmAsync != null && !await ConfirmAsync(question))
        {
            // A declined change puts the field back to the address the service still uses.
            ServerChanged(); // Put back whatever is really in use.
            Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("ServerAddress.Inchangee"));
            return;
        }

        _service.SetServerUrl(normalized);
        ServerChanged();
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("ServerAddress.Enregistree_0", normalized));
    });

    /// <summary>Puts the official address back in use.</summary>
    [RelayCommand]
    private void RevertServerUrl()
    {
        // Saves only when the official address is not already in use, but always refreshes the
        // field and shows the message.
        if (!IsOfficialServer) _service.SetServerUrl("https://cloud.consultation.example");
        ServerChanged();
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("ServerAddress.Officielle_retablie"));
    }

    /// <summary>
    /// Reached from RunAsync when the server demands a new password and from VerifyCode; the
    /// new-password fields are emptied before change mode opens.
    /// </summary>
    private void ChangeRequired()
    {
        NewPassword = ConfirmPassword = string.Empty;
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Bienvenue_choisir_mot_de_passe"));
        Mode = "change";
    }

    /// <summary>
    /// Sends email and password to start a login. The password is checked for emptiness only, not
    /// whitespace, and is cleared only after StartLoginAsync succeeds.
    /// </summary>
    [RelayCommand]
    private Task Login() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Saisissez_email_mot_de_passe"));
            return;
        }

        var challenge = await _service.StartLoginAsync(Email, Password);
        Password = string.Empty;
        _challengeId = challenge.ChallengeId;
        MaskedEmail = challenge.MaskedEmail;
        Code = string.Empty;
        // Minutes are ExpiresInSeconds / 60, at least 1: 600 s shows 10, 90 s shows 1 and 30 s
        // also shows 1.
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("SignIn.Code_envoye_0_1", challenge.MaskedEmail, Math.Max(1, challenge.ExpiresInSeconds / 60)));
        Mode = "code";
    });

    /// <summary>
    /// Finishes the login with the emailed code, then either asks for a new password or enters the
    /// app.
    /// </summary>
    [RelayCommand]
    private Task VerifyCode() => RunAsync(async () =>
    {
        // Without a challenge, as after BackToLogin, the only way on is a new login.
        if (_challengeId == null) { Mode = "login"; return; }

        await _service.CompleteLoginAsync(_challengeId, Code, RememberDevice, Environment.MachineName);
        _challengeId = null;
        Code = string.Empty;
        if (_service.MustChangePassword)
        {
            ChangeRequired();
            return;
        }
        await EnterAsync();
    });

    /// <summary>
    /// Only checks that both entries match; other password rules are left to ChangePasswordAsync.
    /// </summary>
    [RelayCommand]
    private Task ChoosePassword() => RunAsync(async () =>
    {
        if (NewPassword != ConfirmPassword)
        {
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Mots_de_passe_differents"));
            return;
        }
        await _service.ChangePasswordAsync(null, NewPassword);
        NewPassword = ConfirmPassword = string.Empty;
        await EnterAsync();
    });

    /// <summary>
    /// Goes to setup first when the window was opened for setup and it is not done. Otherwise the
    /// cache is loaded and shown before the network refresh, so stored data appears while the
    /// refresh runs.
    /// </summary>
    private async Task EnterAsync()
    {
        if (IsSetup && !_setupDone)
        {
            await EnterSetupAsync();
            return;
        }
        Info(null);
        _service.LoadCache();
        Mode = "main";
        ShowFirstWarning = !_service.Preferences.WarningAcknowledged;
        UpdateView();
        await RefreshCoreAsync();
    }

    /// <summary>
    /// Stores the acknowledgement so the warning is not raised again on later entries.
    /// </summary>
    [RelayCommand]
    private void AcknowledgeWarning()
    {
        ShowFirstWarning = false;
        _service.Preferences.WarningAcknowledged = true;
        _service.SavePreferences();
    }

    [RelayCommand] private void ToggleAdvanced() => ShowAdvanced = !ShowAdvanced;

    /// <summary>
    /// Drops the pending challenge so VerifyCode cannot use it afterwards.
    /// </summary>
    [RelayCommand]
    private void BackToLogin()
    {
        _challengeId = null;
        Info(null);
        Mode = "login";
    }

    [RelayCommand]
    private void OpenForgot()
    {
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Mot_de_passe_oublie"));
        Mode = "forgot";
    }

    /// <summary>
    /// Asks for a reset code for the typed email and moves to reset mode, where Email must still
    /// hold the same address.
    /// </summary>
    [RelayCommand]
    private Task SendResetCode() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(Email)) { Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Saisissez_email")); return; }
        await _service.ForgotPasswordAsync(Email);
        Code = NewPassword = ConfirmPassword = string.Empty;
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Code_envoye_si_compte"));
        Mode = "reset";
    });

    /// <summary>
    /// Only checks that both entries match, then resets with the emailed code and returns to login.
    /// </summary>
    [RelayCommand]
    private Task ResetPassword() => RunAsync(async () =>
    {
        if (NewPassword != ConfirmPassword)
        {
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Mots_de_passe_differents"));
            return;
        }
        await _service.ResetPasswordAsync(Email, Code, NewPassword);
        Code = ConfirmPassword = NewPassword = string.Empty;
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Mot_de_passe_enregistre"));
        Mode = "login";
    });

    /// <summary>
    /// Must be called on user input; otherwise TickAsync locks after LockMinutes even while the
    /// window is in use.
    /// </summary>
    public void NoteActivity() => _lastActivityUtc = DateTime.UtcNow;

    /// <summary>
    /// Does nothing outside main mode. Locking is checked first: with LockMinutes 15 and the last
    /// activity at 10:00, a tick at 10:15:01 locks and one at 10:15:00 does not; LockMinutes 0
    /// counts as one minute. Otherwise, when the window is visible and idle, it refreshes at most
    /// every AutoRefreshInterval.
    /// </summary>
    public async Task TickAsync(DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        if (!IsMainMode) { return; }
        if (now - _lastActivityUtc > TimeSpan.FromMinutes(Math.Max(1, LockMinutes)))
        {
            // Cards and tables are not cleared here; the locked mode only hides them.
            _service.Lock();
            UnlockPassword = string.Empty;
            Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Verrouillee"));
            Mode = "locked";
            return;
        }
        if (IsWindowVisible && !IsBusy && now - _lastAutoRefreshUtc >= AutoRefreshInterval)
        {
            // The time is stored before refreshing, so a failing refresh is tried again only after
            // a full interval.
            _lastAutoRefreshUtc = now;
            await RunAsync(RefreshCoreAsync);
        }
    }

    /// <summary>
    /// Only auto-refresh looks at this; locking still happens when the window is hidden.
    /// </summary>
    public bool IsWindowVisible { get; set; } = true;

    /// <summary>
    /// Checks the unlock password; on success it enters setup or main mode and refreshes.
    /// </summary>
    [RelayCommand]
    private Task Unlock() => RunAsync(async () =>
    {
        var entered = UnlockPassword;
        UnlockPassword = string.Empty;
        if (await _service.UnlockAsync(entered))
        {
            Info(null);
            NoteActivity();
            if (IsSetup && !_setupDone)
            {
                await EnterSetupAsync();
                return;
            }
            Mode = "main";
            UpdateView();
            await RefreshCoreAsync();
            return;
        }
        // Once the service is no longer signed in, as after too many wrong tries, the user is sent
        // back to login; otherwise the message gives the tries left.
        if (!_service.IsSignedIn)
        {
            SignedOut(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Trop_d_essais"));
            return;
        }
        Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("SignIn.Mot_de_passe_incorrect_0", _service.UnlockAttemptsLeft));
    });

    /// <summary>Manual refresh.</summary>
    [RelayCommand]
    private Task Refresh() => RunAsync(RefreshCoreAsync);

    /// <summary>
    /// After the refresh, offline shows the service's last error; back online, an earlier error is
    /// cleared but an info message is kept.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        await _service.RefreshAsync();
        UpdateView();
        if (_service.Connection == ConsultationConnection.Offline)
        {
            Error(_service.LastError);
        }
        else if (MessageIsError)
        {
            Info(null);
        }
    }

    /// <summary>
    /// Copies the service state into the bound properties and ends by rebuilding the selected page;
    /// called after refreshes, tenant switches, unlock and language changes in main mode.
    /// </summary>
    public void UpdateView()
    {
        var tenant = _service.Tenant;
        // Every reachable company is listed.
        var current = Tenants.Select(t => t.TenantId).ToList();
        var fresh = _service.Profile?.Tenants ?? new List<TenantInfo>();
        // The list is rebuilt when the ids differ or any pair differs under !=, so changed details
        // with the same ids in the same order still refresh it.
        if (!current.SequenceEqual(fresh.Select(t => t.TenantId)) ||
            Tenants.Zip(fresh).Any(p => p.First != p.Second))
        {
            Tenants.Clear();
            foreach (var each in fresh) Tenants.Add(each);
        }
        // Null when the current tenant is not in the profile's list.
        _selectedTenant = Tenants.FirstOrDefault(t => t.TenantId == tenant?.TenantId);
        OnPropertyChanged(nameof(SelectedTenant));
        OnPropertyChanged(nameof(HasManyTenants));
        OnPropertyChanged(nameof(CanTakeOver));

        ShopName = tenant?.Name ?? "Aucune boutique";
        var updated = _service.DataAsOfUtc;
        UpdatedText = updated.HasValue
            ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("SignIn.Donnees_mises_a_jour_0", AppConfig.FormatDateTime(ConsultationPages.Local(updated.Value)))
            : Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Donnees_pas_disponibles");
        IsOffline = _service.Connection == ConsultationConnection.Offline;
        ConnectionText = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get(IsOffline ? "SignIn.Hors_connexion" : "SignIn.Connecte");
        var freshness = Freshness.Of(updated, DateTime.UtcNow);
        FreshnessMessage = freshness.Message;
        IsStale = freshness.Level == FreshnessLevel.Stale;
        IsOld = freshness.Level == FreshnessLevel.Old;
        // With a profile but no tenant, the no-shop text shows; otherwise the tenant's own
        // message, which is null when neither is known.
        TenantMessage = tenant == null && _service.Profile != null
            ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Aucune_boutique_plateforme")
            : tenant?.Message;
        TrialBalanceMonths.Clear();
        foreach (var month in ConsultationPages.TrialBalanceMonths(_service.Snapshots)) TrialBalanceMonths.Add(month);

        // Request 18: only the reports this company may read are offered.
        var entries = ConsultationPages.VisiblePages(tenant?.ReadableKinds)
            .Select(p => new ConsultationNavEntry(p.Key, p.Title))
            .Append(new ConsultationNavEntry("compte", AccountPageTitle))
            .ToList();
        // Rebuilt only when the entries differ under their own equality. The selected key is
        // restored if it is still offered; otherwise the selection falls to the first page.
        if (!entries.SequenceEqual(Pages))
        {
            var selected = SelectedPage?.Key;
            Pages.Clear();
            foreach (var page in entries) Pages.Add(page);
            _selectedPage = Pages.FirstOrDefault(p => p.Key == selected);
            OnPropertyChanged(nameof(SelectedPage));
        }
        // When this fills an empty selection, OnSelectedPageChanged builds the page once;
        // BuildPage below builds it again for the case where the selection did not change.
        SelectedPage ??= Pages[0];

        BuildPage();
    }

    /// <summary>
    /// Composes the selected page from the snapshots, tenant, day count and month, then fills
    /// cards, chart, sort columns and tables. On the account page or with no selection, everything
    /// page-related is cleared.
    /// </summary>
    private void BuildPage()
    {
        // These flags depend on SelectedPage and IsAccountPage but have no notifications of their
        // own.
        OnPropertyChanged(nameof(IsSalesPage));
        OnPropertyChanged(nameof(IsReportsPage));
        OnPropertyChanged(nameof(CanExport));
        if (SelectedPage == null || IsAccountPage)
        {
            _page = null;
            PageTitle = SelectedPage?.Title ?? string.Empty;
            Cards.Clear(); Tables.Clear(); Unavailable.Clear(); Chart = null; Blocking = null;
            Notify();
            return;
        }

        _page = ConsultationPages.Build(SelectedPage.Key, _service.Snapshots, _service.Tenant,
            new PageOptions(SalesDays, TrialBalanceMonth));
        PageTitle = _page.Title;
        Blocking = _page.Blocking;
        // Request 18: the exported file carries the same date as the screen.
        PageAsOf = ConsultationExport.Mention(_page);
        Cards.Clear();
        foreach (var card in _page.Cards) Cards.Add(card);
        Unavailable.Clear();
        foreach (var item in _page.Unavailable) Unavailable.Add(item);
        Chart = _page.Chart;
        IsSearchable = _page.Tables.Any(t => t.Searchable);
        // The sort list offers the columns of the searchable tables on this page.
        var columns = _page.Tables.Where(t => t.Searchable)
            .SelectMany(t => t.Columns.Select(c => c.Header)).Distinct().ToList();
        if (!columns.SequenceEqual(SortColumns))
        {
            SortColumns.Clear();
            foreach (var column in columns) SortColumns.Add(column);
            // The backing field is cleared directly so OnSortColumnChanged does not rebuild tables
            // before BuildTables below.
            _sortColumn = null;
            OnPropertyChanged(nameof(SortColumn));
        }
        BuildTables();
        Notify();
    }

    /// <summary>
    /// Raises the computed flags that follow collections and fields changed without their own
    /// notifications.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(HasUnavailable));
        OnPropertyChanged(nameof(HasChart));
        OnPropertyChanged(nameof(HasBlocking));
    }

    /// <summary>
    /// Rebuilt from _page on every search, sort or page change. Each table is filtered and sorted
    /// only when searchable, capped at MaxDisplayedRows and formatted cell by cell in the page
    /// currency; a row shorter than the columns gets null for its missing cells.
    /// </summary>
    private void BuildTables()
    {
        Tables.Clear();
        if (_page == null) return;

        foreach (var table in _page.Tables)
        {
            IEnumerable<object?[]> rows = table.Rows;
            // Request 7: searched across the text cells of the table on the page.
            if (table.Searchable && !string.IsNullOrWhiteSpace(SearchText))
            {
                var search = SearchText.Trim();
                // The search is trimmed and matched case-insensitively inside string cells only,
                // so " dup " finds a cell reading Dupont, while a number such as 123 never matches
                // the text 123.
                rows = rows.Where(r => r.Any(v => v is string s && s.Contains(search, StringComparison.CurrentCultureIgnoreCase)));
            }

            // Sorting applies to searchable tables even when the search is blank.
            if (table.Searchable) rows = Sorted(table, rows);

            var filteredRows = rows.ToList();
            var displayed = filteredRows.Take(MaxDisplayedRows).ToList();
            // NumericColumns holds column indexes: for Name, Qty and Amount with the last two
            // numeric, it is [1, 2].
            var block = new ReportBlock
            {
                Title = table.Title,
                Headers = table.Columns.Select(c => c.Header).ToArray(),
                NumericColumns = table.Columns
                    .Select((c, i) => (c, i))
                    .Where(x => x.Item1.IsNumeric)
                    .Select(x => x.i)
                    .ToArray(),
                Rows = displayed.Select(r => table.Columns.Select((c, i) =>
                    ConsultationFormat.Cell(i < r.Length ? r[i] : null, c.Kind, _page.Currency)).ToArray()).ToList(),
                // A search that matches nothing says so instead of the table's own empty text.
                EmptyText = filteredRows.Count == 0 && table.Rows.Count > 0
                    ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Aucun_resultat")
                    : table.EmptyText
            };
            // 350 matching rows show the first 200 with a note giving 200 and 350; exactly 200
            // rows show no note.
            var note = filteredRows.Count > MaxDisplayedRows
                ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("SignIn.Premieres_lignes_0_1", MaxDisplayedRows, filteredRows.Count)
                : null;
            Tables.Add(new ConsultationTableView(table.Title, table.Note, note, block));
        }
    }

    /// <summary>Table columns are sortable (request 20 bis). Amounts and dates sort as such.</summary>
    private IEnumerable<object?[]> Sorted(PageTable table, IEnumerable<object?[]> rows)
    {
        // The sort column is found by header in this table; a table without that header, or no
        // choice, keeps its order.
        var column = SortColumn == null ? -1 : table.Columns.FindIndex(c => c.Header == SortColumn);
        if (column < 0) return rows;

        // Nulls sort after every value ascending, and so first descending. Strings compare by
        // culture ignoring case, values of the same comparable type by their own order, and mixed
        // types by their text. Example: decimals 9 and 10 sort 9 then 10, where as text 10 would
        // come first.
        Comparer<object?> comparer = Comparer<object?>.Create((a, b) =>
        {
            if (a == null) return b == null ? 0 : 1;
            if (b == null) return -1;
            if (a is string x && b is string y) return string.Compare(x, y, StringComparison.CurrentCultureIgnoreCase);
            if (a is IComparable c && a.GetType() == b.GetType()) return c.CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCultureIgnoreCase);
        });

        return SortDescending
            ? rows.OrderByDescending(r => r[column], comparer)
            : rows.OrderBy(r => r[column], comparer);
    }

    [RelayCommand] private Task ExportPdf() => ExportAsync(".pdf");
    [RelayCommand] private Task ExportExcel() => ExportAsync(".xlsx");

    /// <summary>
    /// Does nothing without a page or a save picker, or when the picker returns no path. The page
    /// and shop name are copied before the background write, so the selection may change while the
    /// file is written; search and sort choices are not passed to the writers.
    /// </summary>
    private Task ExportAsync(string extension) => RunAsync(async () =>
    {
        if (_page == null || PickSavePathAsync == null) return;
        var path = await PickSavePathAsync(ConsultationExport.FileName(_page, ShopName, extension), extension);
        if (string.IsNullOrEmpty(path)) return;

        // The same composed page as the screen (request 17), over the full snapshot.
        var page = _page;
        var shop = ShopName;
        await Task.Run(() =>
        {
            if (extension == ".pdf") ConsultationExport.WritePdf(page, shop, path);
            else ConsultationExport.WriteExcel(page, shop, path);
        });
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("SignIn.Export_enregistre_0", Path.GetFileName(path)));
        OpenFile?.Invoke(path);
    });

    /// <summary>
    /// Fills the account page's session list; usually started from OnSelectedPageChanged through
    /// RunAsync, where it is skipped while busy.
    /// </summary>
    private async Task LoadSessionsAsync()
    {
        Sessions.Clear();
        foreach (var session in await _service.SessionsAsync()) Sessions.Add(session);
    }

    /// <summary>
    /// Revoking this computer's own session signs out; any other session is removed and the list
    /// reloaded. A null session is ignored.
    /// </summary>
    [RelayCommand]
    private Task RevokeSession(SessionInfo? session) => RunAsync(async () =>
    {
        if (session == null) return;
        await _service.RevokeSessionAsync(session.Id);
        if (session.Current)
        {
            SignedOut(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Session_appareil_fermee"));
            return;
        }
        await LoadSessionsAsync();
        Info(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("SignIn.Session_fermee_0", session.DeviceName));
    });

    /// <summary>
    /// After revoking every session on the server, this computer is also logged out, without
    /// erasing, then signed out.
    /// </summary>
    [RelayCommand]
    private Task RevokeAllSessions() => RunAsync(async () =>
    {
        if (ConfirmAsync != null && !await ConfirmAsync(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Confirmer_fermer_toutes"))) return;
        await _service.RevokeAllSessionsAsync();
        await _service.LogoutAsync(false);
        SignedOut(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Toutes_fermees"));
    });

    /// <summary>
    /// Logout passes false to LogoutAsync, LogoutAndErase passes true; the messages differ as well.
    /// </summary>
    [RelayCommand]
    private Task Logout() => RunAsync(async () =>
    {
        await _service.LogoutAsync(false);
        SignedOut(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Deconnecte"));
    });

    /// <summary>Request 23: the only way to remove session data off a public computer.</summary>
    [RelayCommand]
    private Task LogoutAndErase() => RunAsync(async () =>
    {
        if (ConfirmAsync != null && !await ConfirmAsync(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Confirmer_effacer"))) return;
        await _service.LogoutAsync(true);
        SignedOut(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("SignIn.Deconnecte_efface"));
    });

    /// <summary>
    /// Clears tenants, cards, tables, sessions and the composed page, shows the message as info and
    /// returns to login mode.
    /// </summary>
    private void SignedOut(string message)
    {
        Tenants.Clear(); Cards.Clear(); Tables.Clear(); Sessions.Clear(); _page = null;
        Info(message);
        Mode = "login";
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    /// <summary>
    /// Only these lock delays are stored in the preferences.
    /// </summary>
    public static readonly int[] LockChoices = { 5, 15, 30, 60 };
    public static readonly int[] SalesDayChoices = { 7, 30, 90 };

    /// <summary>
    /// Read from localization on each use, so the account entry follows the current language when
    /// UpdateView rebuilds Pages.
    /// </summary>
    private static string AccountPageTitle => Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Consultation.Code_Mes_sessions_et_reglages");

    /// <summary>
    /// Example: 30 is stored as 30, while 20 is stored as 15 and the session keeps using 20.
    /// </summary>
    partial void OnLockMinutesChanged(int value)
    {
        _service.Preferences.LockMinutes = LockChoices.Contains(value) ? value : 15;
        _service.SavePreferences();
    }

    /// <summary>
    /// Leaving a page clears the search; opening the account page also loads its sessions in the
    /// background.
    /// </summary>
    partial void OnSelectedPageChanged(ConsultationNavEntry? value)
    {
        SearchText = string.Empty;
        IsAccountPage = value?.Key == "compte";
        if (IsAccountPage) _ = RunAsync(LoadSessionsAsync);
        BuildPage();
    }

    /// <summary>
    /// Ignores null and the current tenant. A real switch shows the new tenant's local data at
    /// once, then refreshes it, or reloads setup, in the background, which is dropped if a command
    /// is running.
    /// </summary>
    partial void OnSelectedTenantChanged(TenantInfo? value)
    {
        if (value == null || value.TenantId == _service.Tenant?.TenantId) return;
        _service.SelectTenant(value.TenantId);
        UpdateView();
        _ = RunAsync(IsSetupMode ? LoadSetupAsync : RefreshCoreAsync);
    }

    /// <summary>
    /// Search, sort and direction only re-filter the composed page; sales days and month recompose
    /// it.
    /// </summary>
    partial void OnSearchTextChanged(string value) => BuildTables();
    partial void OnSalesDaysChanged(int value) => BuildPage();
    partial void OnTrialBalanceMonthChanged(string? value) => BuildPage();
    partial void OnSortColumnChanged(string? value) => BuildTables();
    partial void OnSortDescendingChanged(bool value) => BuildTables();
    partial void OnConfirmerEntrepriseVideChanged(bool value) => ActualiserNouvelleBase();

    /// <summary>
    /// Only main mode rebuilds its texts here.
    /// </summary>
    private void OnLanguageChanged()
    {
        // Modes that are recreated when entering the app do not need a global refresh.
        if (IsMainMode) UpdateView();
    }

    /// <summary>
    /// Also disposes the service passed to the constructor, which this view model owns from then
    /// on.
    /// </summary>
    public void Dispose()
    {
        Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.LanguageChanged -= OnLanguageChanged;
        _service.Dispose();
    }

    /// <summary>
    /// Setup mode is shown before loading, so the loading state is visible.
    /// </summary>
    private async Task EnterSetupAsync()
    {
        Info(null);
        Mode = "setup";
        await LoadSetupAsync();
    }

    /// <summary>
    /// Reloads the company state through RunAsync, with the same checks as on first entry.
    /// </summary>
    [RelayCommand]
    private Task ReloadSetup() => RunAsync(LoadSetupAsync);

    /// <summary>Fetches what the cloud knows of the company before this computer is set up.</summary>
    private async Task LoadSetupAsync()
    {
        // Every setup result is reset first, so a reload or tenant switch never shows the previous
        // company's state, and CanNewBase stays false until loading succeeds.
        SetupReady = false;
        ConfirmerEntrepriseVide = false;
        RecoveryText = null;
        _configurationRefusee = null;
        CanNewBase = false;
        _configuration = null;
        ConfigurationText = PrincipalText = null;
        // Without a profile the cloud could not be reached; without a tenant there is no company
        // to set up; both stop before SetupReady.
        await _service.RefreshAsync();
        UpdateView();

        var tenant = _service.Tenant;
        if (_service.Profile == null)
        {
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Internet_necessaire"));
            return;
        }
        if (tenant == null)
        {
            Error(Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Aucune_boutique"));
            return;
        }

        ConfigurationText = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Recuperation_configuration");
        var received = await _service.ConfigurationAsync(tenant.TenantId);
        string? refusal = null;
        // Null means the cloud holds no configuration for this tenant; that is shown but does not
        // refuse a new base.
        if (received == null)
        {
            ConfigurationText = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("CompanySetup.Aucune_configuration_0", tenant.Name);
        }
        else
        {
            try
            {
                // Only a CloudApiException from parsing is kept as a refusal; other exception
                // types go on to RunAsync.
                _configuration = CloudConfigurationService.Parse(received);
                // A blank company name in the configuration falls back to the tenant's name.
                var company = string.IsNullOrWhiteSpace(_configuration.CompanyName) ? tenant.Name : _configuration.CompanyName;
                ConfigurationText = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("CompanySetup.Configuration_recuperee_0_1_2",
                    company, _configuration.Version, ConsultationPages.Local(_configuration.GeneratedAt));
            }
            catch (CloudApiException ex)
            {
                refusal = ex.Message;
                ConfigurationText = ex.Message;
            }
        }

        var principal = tenant.Principal;
        // Shown only for an active principal; an unknown last sync time gets its own text.
        PrincipalText = principal is { IsActive: true }
            ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("CompanySetup.Principal_actif_0_1", tenant.Name,
                principal.LastSyncAt.HasValue
                    ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("CompanySetup.Date_heure_0", ConsultationPages.Local(principal.LastSyncAt.Value))
                    : Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Activite_inconnue"))
            : null;
        TakeOverHint = ConsultationTakeover.Refusal(tenant);
        // Shown when the tenant needs the explicit empty-base confirmation.
        RecoveryText = ConsultationTakeover.RequiresEmptyConfirmation(tenant)
            ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("FileRestore.RecuperationSansSauvegarde")
            : null;
        // Stored only now, so ActualiserNouvelleBase below sees the refusal and a ready state
        // together.
        _configurationRefusee = refusal;
        OnPropertyChanged(nameof(CanTakeOver));
        SetupReady = true;
        ActualiserNouvelleBase();
        Info(null);
    }

    /// <summary>
    /// Leaves setup for plain consultation; _setupDone keeps EnterAsync from coming back to setup.
    /// </summary>
    [RelayCommand]
    private Task SetupConsult() => RunAsync(async () =>
    {
        _setupDone = true;
        await EnterAsync();
    });

    [RelayCommand]
    private void SetupTakeover()
    {
        IsNewBase = false;
        OpenTakeover();
    }

    /// <summary>
    /// A tenant refusal is shown as an error; an unready or refused configuration returns silently.
    /// The form fields are cleared before the dialog opens on the new-base form.
    /// </summary>
    [RelayCommand]
    private void SetupNewBase()
    {
        var refusal = ConsultationTakeover.NewBaseRefusal(_service.Tenant, ConfirmerEntrepriseVide);
        if (refusal != null) { Error(refusal); return; }
        if (!SetupReady || _configurationRefusee != null) return;

        LocalPassword = LocalPasswordConfirm = string.Empty;
        TakeoverAcceptTerms = false;
        RecoveryKey = null;
        TakeoverMessage = TakeoverSummary = null;
        IsPrinterStep = false;
        IsNewBase = true;
        IsTakeoverOpen = true;
    }

    /// <summary>
    /// Checks, in order, the empty-base confirmation, the terms and the administrator fields, then
    /// claims the main role once, creates the base off the UI thread and moves to the printer step.
    /// </summary>
    [RelayCommand]
    private Task ConfirmNewBase() => RunAsync(async () =>
    {
        if (ConsultationTakeover.RequiresEmptyConfirmation(_service.Tenant) && !ConfirmerEntrepriseVide)
        {
            TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("FileRestore.NouvelleBaseRefusee");
            return;
        }
        if (!TakeoverAcceptTerms) { TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Takeover.Cochez_conditions"); return; }

        var displayName = _service.Profile?.DisplayName;
        // The administrator name is the profile's display name, else the signed-in email, else the
        // typed email.
        var name = string.IsNullOrEmpty(displayName) ? _service.Email ?? Email : displayName;
        var email = _service.Email ?? Email;
        var invalid = Mon_Gestionnaire_Pro.Services.Distribution.FirstRunService.ValidateAdministrator(name, email, LocalPassword, LocalPasswordConfirm);
        if (invalid != null) { TakeoverMessage = invalid; return; }

        var tenant = _service.Tenant!;
        try
        {
            // A retry does not claim the main role a second time.
            if (!_pairedHere)
            {
                TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Connexion_poste_principal");
                await ConsultationTakeover.PairAsync(_service, tenant.TenantId, Environment.MachineName, default, true, ConfirmerEntrepriseVide);
                // Set only after PairAsync succeeded, so a failure during base creation retries
                // without pairing again.
                _pairedHere = true;
            }

            TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Creation_base");
            // Copied before Task.Run so the background work does not read bound properties.
            var password = LocalPassword;
            var confirmation = LocalPasswordConfirm;
            var configuration = _configuration;
            var recoveryKey = await Task.Run(() => ConsultationTakeover.CreateNewBaseAsync(configuration, tenant.Name, name, email, password, confirmation));
            RecoveryKey = recoveryKey;
            // Passwords are cleared only on success; after a failure they stay for a retry.
            LocalPassword = LocalPasswordConfirm = string.Empty;
            TakeoverMessage = null;
            TakeoverSummary = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("CompanySetup.Poste_principal_pret_0_1", tenant.Name, email);

            LoadPrinters();
            IsPrinterStep = true;
        }
        catch (CloudApiException ex)
        {
            TakeoverMessage = Describe(ex);
        }
        catch (InvalidOperationException ex)
        {
            // Cloud errors and invalid-operation errors stay in the dialog; others reach
            // RunAsync's generic message.
            TakeoverMessage = ex.Message;
        }
    });

    /// <summary>
    /// Not run through RunAsync; a cancelled picker keeps the previous folder.
    /// </summary>
    [RelayCommand]
    private async Task PickBackupFolder()
    {
        if (PickFolderAsync == null) return;
        var folder = await PickFolderAsync();
        if (!string.IsNullOrEmpty(folder)) BackupFolder = folder;
    }

    /// <summary>Shows the help about invitations.</summary>
    [RelayCommand]
    private void OpenInvitationHelp() => Info(
        Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("CompanySetup.Aide_invitation"));

    /// <summary>
    /// Going back logs out with erase before handing over; after this computer paired, or without a
    /// handler, nothing happens.
    /// </summary>
    [RelayCommand]
    private Task BackToChoice() => RunAsync(async () =>
    {
        // Once this computer has claimed the main role, there is no going back to the choice.
        if (_pairedHere || RequestBackToChoice == null) return;
        await _service.LogoutAsync(true);
        RequestBackToChoice?.Invoke();
    });

    /// <summary>Whether this computer may take over the company.</summary>
    public bool CanTakeOver => ConsultationTakeover.IsAllowed(_service.Tenant);

    /// <summary>The warning a sage is shown before discarding a computer (request 20).</summary>
    public string TakeoverWarning => Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Takeover.Avertissement")
        + (File.Exists(AppDbContext.DatabasePath) ? "\n\n" + Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Takeover.Base_existante_sauvegardee") : string.Empty);

    /// <summary>The version and date shown to the sage in the same checkbox (request 20, point 5).</summary>
    public string TermsLabel
    {
        get
        {
            // The legal versions are loaded each time the label is read.
            var legal = CloudLegal.Load();
            return Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("Takeover.J_accepte_0_1", legal.TermsVersion, legal.PrivacyVersion);
        }
    }

    /// <summary>Asks the app to restart once this computer holds the base.</summary>
    public Action? RequestRestart { get; set; }

    /// <summary>
    /// A tenant refusal goes to the main message and keeps the dialog closed. TakeoverWarning is
    /// raised because it looks for the database file when read.
    /// </summary>
    [RelayCommand]
    private void OpenTakeover()
    {
        var refusal = ConsultationTakeover.Refusal(_service.Tenant);
        if (refusal != null) { Error(refusal); return; }
        TakeoverSecret = TakeoverConfirm = string.Empty;
        TakeoverAcceptTerms = false;
        TakeoverMessage = TakeoverSummary = null;
        IsPrinterStep = false;
        OnPropertyChanged(nameof(TakeoverWarning));
        IsTakeoverOpen = true;
    }

    /// <summary>
    /// Ignored while a command runs, so the dialog stays open during pairing or restore.
    /// </summary>
    [RelayCommand] private void CloseTakeover() { if (!IsBusy) IsTakeoverOpen = false; }

    [ObservableProperty] private string _takeoverSecret = string.Empty;
    [ObservableProperty] private string _takeoverConfirm = string.Empty;

    /// <summary>
    /// Checks the terms, a non-blank secret and the confirmation word, then claims the main role
    /// once, restores the latest backup off the UI thread and moves to the printer step.
    /// </summary>
    [RelayCommand]
    private Task ConfirmTakeover() => RunAsync(async () =>
    {
        // The sage accepts the cloud's conditions (request 20, rule 5): declined, nothing changes.
        if (!TakeoverAcceptTerms) { TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Takeover.Cochez_conditions"); return; }
        if (string.IsNullOrWhiteSpace(TakeoverSecret))
        {
            TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get(TakeoverUseRecoveryKey ? "Takeover.Saisissez_cle" : "Takeover.Saisissez_phrase");
            return;
        }
        // The word is trimmed and compared ignoring case, so ConfirmWord in lower case with spaces
        // around it is accepted.
        if (!string.Equals(TakeoverConfirm.Trim(), ConfirmWord, StringComparison.OrdinalIgnoreCase))
        {
            TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("Takeover.Tapez_mot_0", ConfirmWord);
            return;
        }

        var tenant = _service.Tenant!;
        try
        {
            // A retry does not claim the main role a second time.
            if (!_pairedHere)
            {
                TakeoverMessage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Takeover.Remplacement_en_cours");
                await ConsultationTakeover.PairAsync(_service, tenant.TenantId, Environment.MachineName);
                _pairedHere = true;
            }

            var secret = TakeoverSecret;
            var recovery = TakeoverUseRecoveryKey;
            // Progress<T> posts each report through the context it was created on, so the
            // background restore can update TakeoverMessage.
            var progress = new Progress<string>(p => TakeoverMessage = p);
            var outcome = await Task.Run(() => ConsultationTakeover.RestoreLatestAsync(secret, recovery, progress));

            // The secret is cleared only after a successful restore; on failure it stays for a
            // retry.
            TakeoverSecret = string.Empty;
            TakeoverMessage = null;
            var restoredAt = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("CompanySetup.Date_heure_0", outcome.Backup.CreatedAt.ToLocalTime());
            if (outcome.NewerEvents.Count == 0)
            {
                TakeoverSummary = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("Takeover.Reprise_sans_operation_0", restoredAt);
            }
            else
            {
                // Operations newer than the backup are listed in a file for the sage, not re-entered silently.
                var csv = Path.Combine(AppConfig.DataDirectory, $"operations-plus-recentes-{DateTime.Now:yyyyMMdd-HHmm}.csv");
                // UTF8Encoding(true) writes a byte order mark before the CSV text.
                await File.WriteAllTextAsync(csv, CloudBackupService.ToCsv(outcome), new System.Text.UTF8Encoding(true));
                TakeoverSummary = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("Takeover.Reprise_avec_operations_0_1_2", restoredAt, outcome.NewerEvents.Count, csv);
            }

            LoadPrinters();
            IsPrinterStep = true;
        }
        catch (CloudBackupException ex)
        {
            // Backup and cloud errors stay in the dialog; the pairing flag stays set, so a retry
            // restores without pairing again.
            TakeoverMessage = ex.Message;
        }
        catch (CloudApiException ex)
        {
            TakeoverMessage = Describe(ex);
        }
    });

    /// <summary>
    /// Lists installed printers and preselects each saved default when installed, otherwise the
    /// Windows default; with no printers a message is shown.
    /// </summary>
    private void LoadPrinters()
    {
        Printers.Clear();
        foreach (var printer in Mon_Gestionnaire_Pro.Services.Documents.PrintService.GetInstalledPrinters()) Printers.Add(printer);
        var config = Mon_Gestionnaire_Pro.Services.Documents.PrinterConfigManager.Current;
        var windows = Mon_Gestionnaire_Pro.Services.Documents.PrintService.GetDefaultPrinterName();
        TicketPrinter = Printers.Contains(config.DefaultTicketPrinter) ? config.DefaultTicketPrinter : windows;
        InvoicePrinter = Printers.Contains(config.DefaultA4Printer) ? config.DefaultA4Printer : windows;
        PrinterMessage = Printers.Count == 0 ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Get("Takeover.Aucune_imprimante") : null;
    }

    [RelayCommand] private Task TestTicketPrinter() => TestPrinterAsync(TicketPrinter, ticket: true);
    [RelayCommand] private Task TestInvoicePrinter() => TestPrinterAsync(InvoicePrinter, ticket: false);

    /// <summary>
    /// Not run through RunAsync; an empty printer name is ignored. The result, success or error,
    /// goes to PrinterMessage.
    /// </summary>
    private async Task TestPrinterAsync(string? printer, bool ticket)
    {
        if (string.IsNullOrEmpty(printer)) return;
        var result = await Mon_Gestionnaire_Pro.Services.Documents.PrintService.PrintTestPageAsync(printer, ticket);
        PrinterMessage = result.Success ? Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("Takeover.Page_test_0", printer)
            : Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.Format("Takeover.Impression_impossible_0_1", printer, result.ErrorMessage);
    }

    /// <summary>
    /// Saves only the printers that were chosen, applies the local settings, then asks for a
    /// restart.
    /// </summary>
    [RelayCommand]
    private void FinishTakeover()
    {
        var config = Mon_Gestionnaire_Pro.Services.Documents.PrinterConfigManager.Current;
        if (!string.IsNullOrEmpty(TicketPrinter)) config.DefaultTicketPrinter = TicketPrinter;
        if (!string.IsNullOrEmpty(InvoicePrinter)) config.DefaultA4Printer = InvoicePrinter;
        Mon_Gestionnaire_Pro.Services.Documents.PrinterConfigManager.Save(config);

        ApplyLocalSteps();
        // Le poste est désormais dans le rôle principal.
        RequestRestart?.Invoke();
    }

    /// <summary>
    /// The backup folder is applied only when one was chosen and the database file exists;
    /// AppConfig is loaded from that database first, so its backup frequency is used.
    /// </summary>
    private void ApplyLocalSteps()
    {
        if (!string.IsNullOrWhiteSpace(BackupFolder) && File.Exists(AppDbContext.DatabasePath))
        {
            using var context = new AppDbContext();
            AppConfig.LoadFromDatabase(context);
            Mon_Gestionnaire_Pro.Services.Distribution.FirstRunService.ApplyBackupSettings(BackupFolder, AppConfig.AutoBackupFrequency, context);
        }
        // Access, security and I/O errors when setting start with Windows are only logged, so
        // FinishTakeover still requests the restart.
        try
        {
            Mon_Gestionnaire_Pro.Services.Distribution.FirstRunService.SetLaunchWithWindows(LaunchWithWindows);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Mon_Gestionnaire_Pro.Services.LoggerService.LogWarning("SETUP", "Lancement avec Windows non réglé : " + ex.Message);
        }
    }
}
