/*
 * Builds the accounting view, defaulting its DataContext to a new AccountingViewModel.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingView : UserControl
{
    public AccountingView()
    {
        InitializeComponent();

        // Checked after InitializeComponent, so a DataContext set in the XAML is kept.
        if (DataContext == null)
            DataContext = new AccountingViewModel();
    }
}
