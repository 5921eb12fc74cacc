using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.Utils;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Views;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro
{
    public partial class App : Application
    {
        /// <summary>
        /// Mis à vrai par <see cref="Services.Distribution.UpdateService"/> pendant l'installation
        /// d'une mise à jour : la sauvegarde de fermeture est alors sautée (une sauvegarde vient
        /// d'être faite avant l'installation).
        /// </summary>
        public static bool SkipExitBackupForUpdate { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Crash logging starts before any window is created, so failures while building the
            // login screen can be recorded.
            CrashLogger.Initialize();
            UiTranslationEngine.Initialize();
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // SÉCURITÉ : Forcer une session propre dès qu'on ouvre le fichier
                AppSession.CurrentUser = null;

                var loginView = new LoginView();
                var loginViewModel = new LoginViewModel();

                loginView.DataContext = loginViewModel;
                desktop.MainWindow = loginView;
            }
            // The base call comes after MainWindow is assigned, so the login view is the first
            // window shown.
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Ouvre une nouvelle fenêtre de connexion et en fait la fenêtre principale ; à la
        /// déconnexion, la session est d'abord fermée.
        /// </summary>
        public static void OpenLogin(IClassicDesktopStyleApplicationLifetime desktop, bool fromLogout)
        {
            if (fromLogout)
                AppSession.CurrentUser = null;
            var loginView = new LoginView { DataContext = new LoginViewModel() };
            desktop.MainWindow = loginView;
            loginView.Show();
        }
    }
}
