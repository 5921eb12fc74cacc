/*
 * Shows the password-change dialog and lets its view model close it with a result value.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ChangePasswordWindow : Window
{
    public ChangePasswordWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Runs on each DataContext change, so a replacement view model also gets the close
        // callback.
        if (DataContext is ChangePasswordViewModel vm)
            vm.RequestClose = result => Close(result);
    }
}
