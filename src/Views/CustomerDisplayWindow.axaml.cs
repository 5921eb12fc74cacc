using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Fenêtre secondaire affichant au client le total en cours (affichage caisse).
    /// Bindée sur une instance de CashModePOSViewModel.
    /// </summary>
    public partial class CustomerDisplayWindow : Window
    {
        public CustomerDisplayWindow()
        {
            InitializeComponent();
            TxtCompanyName.Text = string.IsNullOrWhiteSpace(AppConfig.CompanyName)
                ? AppConfig.AppName
                : AppConfig.CompanyName;

            // Positionnement grand écran : si un second écran est détecté, on déplace la fenêtre dessus.
            Opened += (_, _) => PositionOnSecondaryScreenIfAvailable();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the company name and the Opened handler are
        /// set up before the view model is bound.
        /// </summary>
        public CustomerDisplayWindow(CashModePOSViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }

        /// <summary>
        /// Déplace automatiquement la fenêtre sur le deuxième écran (grand écran client),
        /// si l'ordinateur en a un de branché. Sinon, la fenêtre reste sur l'écran principal.
        /// </summary>
        private void PositionOnSecondaryScreenIfAvailable()
        {
            try
            {
                var screens = Screens?.All;
                // With no screen information or only one monitor, the window keeps its centered
                // default position.
                if (screens is null || screens.Count <= 1)
                    return;

                // Take the first screen not flagged as primary. If every screen reports primary,
                // fall back to the second entry, which the count check above guarantees exists.
                var primary = screens.FirstOrDefault(s => !s.IsPrimary) ?? screens[1];
                // Move to the target screen's working area before maximizing, so the window
                // maximizes on that screen and not the current one.
                Position = new Avalonia.PixelPoint(primary.WorkingArea.X, primary.WorkingArea.Y);
                WindowState = Avalonia.Controls.WindowState.Maximized;
            }
            catch
            {
                // L'affichage client reste facultatif : toute erreur est ignorée silencieusement.
            }
        }
    }
}
