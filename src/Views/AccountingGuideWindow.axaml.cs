/*
 * Avalonia window that loads its XAML-defined layout on construction and closes itself when its
 * close handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AccountingGuideWindow : Window
    {
        public AccountingGuideWindow()
        {
            // Builds the controls declared in the paired XAML file; without it the window would
            // have no content.
            InitializeComponent();
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
    }
}
