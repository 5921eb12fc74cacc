/*
 * Lets a view model close this Avalonia window: when an AddUserViewModel becomes the data context,
 * its RequestClose callback closes the window with the given result.
 */
using System;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddUserWindow : Window
{
    public AddUserWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context type is ignored and gets no close callback.
        if (DataContext is AddUserViewModel vm)
            vm.RequestClose = result => Close(result);
    }
}
