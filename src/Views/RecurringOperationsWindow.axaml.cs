/*
 * Window for recurring operations that binds the view model, answers its confirmation prompts with
 * a modal dialog, and loads data when opened.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class RecurringOperationsWindow : Window
{
    public RecurringOperationsWindow()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => Close();
    }

    public RecurringOperationsWindow(RecurringOperationsViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.ConfirmAsync = async message =>
            await new ConfirmDialog(message).ShowDialog<bool>(this);
        // Loading starts on Opened, after the window is shown, not in the constructor.
        Opened += async (_, _) => await viewModel.LoadAsync();
    }
}
