/*
 * Shows a generated-reports view model in a window: it routes the view model's confirmation
 * requests to a modal dialog, starts its initialization once the window has loaded, and runs its
 * open command on a row double-tap.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class GeneratedReportsWindow : Window
{
    public GeneratedReportsWindow()
    {
        InitializeComponent();
    }

    public GeneratedReportsWindow(GeneratedReportsViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // Each confirmation opens a new dialog owned by this window and awaits its boolean result.
        viewModel.ConfirmAsync = async message =>
        {
            var dialog = new ConfirmDialog(message);
            return await dialog.ShowDialog<bool>(this);
        };

        Loaded += async (_, _) => await viewModel.InitializeAsync();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The double-tap does nothing unless the selection has a file.
        if (DataContext is GeneratedReportsViewModel vm && vm.SelectionHasFile)
        {
            vm.OpenCommand.Execute(null);
        }
    }
}
