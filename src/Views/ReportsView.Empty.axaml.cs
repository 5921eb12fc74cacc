using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReportsView : UserControl
    {
    }
}
