using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Consultation;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Fenêtre de connexion : prépare la base, propose le choix de premier démarrage sur un
    /// poste neuf, puis ouvre la fenêtre principale une fois la session ouverte.
    /// </summary>
    public partial class LoginView : Window
    {
        private readonly DispatcherTimer _lockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private LoginViewModel? _viewModel;
        private bool _started;
        /// <summary>Administrateur que l'assistant vient de créer : connecté par la fenêtre de connexion suivante.</summary>
        private static (string Email, string Password)? _pendingSignIn;

        public LoginView()
        {
            InitializeComponent();
            // La base est prête avant que App ne crée le LoginViewModel : celui-ci lit à sa
            // construction l'identité de l'entreprise (nom, logo) dans la configuration chargée.
            try
            {
                AppDbContext.InitializeDatabase();
                // A paired computer syncs from the program's start on, so the login shows the cloud's state;
                // the loop itself waits while sync is stopped or revoked.
                if (Services.Cloud.CloudInstallation.Current.IsPaired)
                    Services.Cloud.CloudSync.Start();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginView - base de données");
            }
            _lockTimer.Tick += (_, _) => _viewModel?.Tick();
            DataContextChanged += (_, _) => Wire(DataContext as LoginViewModel);
            Opened += async (_, _) => await StartAsync();
            Closed += (_, _) => _lockTimer.Stop();
        }

        private void Wire(LoginViewModel? vm)
        {
            if (vm == null || ReferenceEquals(vm, _viewModel)) return;
            _viewModel = vm;
            vm.ConfirmAsync = ConfirmAsync;
            vm.ShowMessageAsync = ShowMessageAsync;
            vm.RequestOpenMainWindowAction = OpenMainWindow;
            vm.RequestOpenConsultationAction = () => new ConsultationWindow { DataContext = NewConsultation() }.Show();
            vm.RequestOpenCompanySignInAction = () => NewCompanySignIn(backToChoice: false).Show(this);
            vm.OpenHelpAction = topic =>
            {
                if (topic == null) new LoginHelpWindow(vm) { OpenHelpCenter = () => new HelpCenterWindow().Show(this) }.Show(this);
                else new HelpCenterWindow(topic).Show(this);
            };
            vm.OpenSupportAction = () => new LoginHelpWindow(vm) { OpenHelpCenter = () => new HelpCenterWindow().Show(this) }.Show(this);
            vm.RequestNewInstallationAction = () => _ = StartNewInstallationAsync();
            vm.ResetDatabaseForCompanySwitch = ArchiveDatabase;
            vm.RestartApplication = RestartApplication;
            vm.FocusPasswordRequested += () => Dispatcher.UIThread.Post(() => PasswordBox.Focus());
            vm.FocusEmailRequested += () => Dispatcher.UIThread.Post(() => EmailBox.Focus());
        }

        /// <summary>
        /// Base de données, choix de premier démarrage sur un poste neuf, puis contrôles
        /// d'état affichés sous le formulaire.
        /// </summary>
        private async Task StartAsync()
        {
            if (_started || _viewModel == null) return;
            _started = true;
            _lockTimer.Start();

            try
            {
                FirstRunService.ApplyPendingTermsAcceptance();
                LocalizationService.Instance.ApplySavedLanguageFor(null);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginView.StartAsync - base de données");
            }

            bool firstRun;
            try
            {
                using var db = new AppDbContext();
                firstRun = FirstRunService.IsFirstRun(db);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginView.StartAsync - premier démarrage");
                firstRun = false;
            }

            if (firstRun)
            {
                await ShowStartChoiceAsync();
                return;
            }

            if (_viewModel.FocusPasswordFirst) PasswordBox.Focus(); else EmailBox.Focus();
            await _viewModel.LoadStatusAsync();

            if (_pendingSignIn is { } signIn)
            {
                // Connexion automatique qui suit l'assistant de nouvelle entreprise.
                _pendingSignIn = null;
                _viewModel.Email = signIn.Email;
                _viewModel.Password = signIn.Password;
                await _viewModel.LoginCommand.ExecuteAsync(null);
            }
        }

        /// <summary>Écran de premier démarrage : langue, conditions, puis l'un des quatre parcours.</summary>
        private async Task ShowStartChoiceAsync()
        {
            StartRoute? route = null;
            var choice = new StartChoiceWindow { Chosen = r => route = r };
            await choice.ShowDialog(this);

            switch (route)
            {
                case StartRoute.NouvelleInstallation:
                    await RunWelcomeWizardAsync();
                    break;
                case StartRoute.CompteExistant:
                    await NewCompanySignIn(backToChoice: true).ShowDialog(this);
                    break;
                case StartRoute.Consultation:
                    new ConsultationWindow { DataContext = NewConsultation() }.Show();
                    break;
                case StartRoute.RestaurationFichier:
                    await new FileRestoreWindow().ShowDialog(this);
                    break;
                default:
                    // Fenêtre fermée sans choix : rien n'est installé, le logiciel s'arrête.
                    Close();
                    return;
            }
            ReopenLogin();
        }

        /// <summary>Consultation du propriétaire : son cache chiffré, aucune base locale.</summary>
        private static ConsultationViewModel NewConsultation(bool setup = false)
            => new(new ConsultationService(ConsultationStore.CreateDefault())) { IsSetup = setup };

        /// <summary>
        /// Connexion à l'entreprise puis paramétrage du poste ; « consulter » passe le modèle à la
        /// fenêtre de consultation. Au premier démarrage, « retour au choix » ferme la fenêtre.
        /// </summary>
        private static CompanySignInWindow NewCompanySignIn(bool backToChoice)
        {
            var window = new CompanySignInWindow { OpenConsultation = vm => new ConsultationWindow { DataContext = vm }.Show() };
            var consultation = NewConsultation(setup: true);
            if (backToChoice) consultation.RequestBackToChoice = window.Close;
            window.DataContext = consultation;
            return window;
        }

        /// <summary>Assistant de nouvelle entreprise ; l'administrateur créé arrive sur la connexion.</summary>
        private async Task RunWelcomeWizardAsync()
        {
            var wizardVm = new WelcomeWizardViewModel();
            var wizard = new WelcomeWizardWindow { DataContext = wizardVm };
            var finished = false;
            wizardVm.RequestFinish = choice =>
            {
                finished = true;
                // « Entreprise existante » et « formation » reprennent la main une fois le
                // tableau de bord affiché.
                MainWindow.PendingStartChoice = choice == StartChoice.NouvelleEntreprise ? null : choice;
                wizard.Close();
            };
            wizardVm.EnsureDatabase = () => AppDbContext.InitializeDatabase();
            wizardVm.OpenHelpCenter = () => new HelpCenterWindow().Show(wizard);
            wizardVm.RequestBackToChoice = () => wizard.Close();
            wizardVm.PickLogoAsync = () => PickFileAsync(wizard, "Logo de l'entreprise", "*.png", "*.jpg", "*.jpeg");
            wizardVm.PickFolderAsync = () => PickFolderAsync(wizard);
            await wizard.ShowDialog(this);
            if (finished && wizardVm.Admin is { } admin)
                _pendingSignIn = (admin.Email, wizardVm.ConsumeAdminPassword());
        }

        /// <summary>« Créer une nouvelle entreprise » : la base est archivée puis l'installation recommence.</summary>
        private async Task StartNewInstallationAsync()
        {
            try
            {
                await Task.Run(() =>
                {
                    using var db = new AppDbContext();
                    FirstRunService.ResetForNewCompany(db);
                });
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginView.StartNewInstallation");
                await ShowMessageAsync(UserError.From(ex, "La base actuelle n'a pas pu être archivée"));
                return;
            }
            await ShowStartChoiceAsync();
        }

        private bool ArchiveDatabase()
        {
            try
            {
                using var db = new AppDbContext();
                FirstRunService.ResetForNewCompany(db);
                return true;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "LoginView.ArchiveDatabase");
                return false;
            }
        }

        /// <summary>Nouvelle fenêtre de connexion (identité de l'entreprise relue), celle-ci se ferme.</summary>
        private void ReopenLogin()
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                App.OpenLogin(lifetime, fromLogout: false);
            Close();
        }

        private void OpenMainWindow()
        {
            // The account's language comes first, so the main window's texts are translated as they load.
            UserPreferencesService.ApplyFor(CurrentSession.CurrentUser);
            var main = new MainWindow();
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.MainWindow = main;
            main.Show();
            Close();
        }

        private void RestartApplication()
        {
            if (Environment.ProcessPath is { } exe)
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                lifetime.Shutdown();
        }

        private async Task<bool> ConfirmAsync(string message)
            => await new ConfirmDialog(message).ShowDialog<bool>(this);

        private async Task ShowMessageAsync(string message)
            => await new ConfirmDialog(message, true).ShowDialog<bool>(this);

        private static async Task<string?> PickFileAsync(Window owner, string title, params string[] patterns)
        {
            var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType(title) { Patterns = patterns } }
            });
            return files.Count > 0 ? files[0].Path.LocalPath : null;
        }

        private static async Task<string?> PickFolderAsync(Window owner)
        {
            var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
            return folders.Count > 0 ? folders[0].Path.LocalPath : null;
        }
    }
}
