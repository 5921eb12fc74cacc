namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
    }
}
