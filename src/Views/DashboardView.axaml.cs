using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Tableau de bord de la boutique (page d'accueil) : indicateurs de la période, évolution des
    /// ventes et des achats, encaissements par mode, meilleurs articles et dernières transactions
    /// (<see cref="ViewModels.DashboardViewModel"/>).
    /// </summary>
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
