using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class DashboardView : UserControl
{
}
