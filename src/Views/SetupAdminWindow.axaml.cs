/*
 * Avalonia window whose constructor only builds its UI from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SetupAdminWindow : Window
    {
        public SetupAdminWindow()
        {
            InitializeComponent();
        }
    }
}
