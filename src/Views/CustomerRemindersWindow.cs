/*
 * Avalonia window for a customer reminders view model: the constructor sets it as DataContext,
 * gives it a clipboard copy callback and loads its data when the window opens.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CustomerRemindersWindow : Window
{
    public CustomerRemindersWindow() => InitializeComponent();

    public CustomerRemindersWindow(ViewModels.CustomerRemindersViewModel vm) : this()
    {
        DataContext = vm;
        vm.CopyToClipboardAsync = CopyAsync;
        Opened += async (_, _) => await vm.LoadAsync();
    }

    private async Task CopyAsync(string text)
    {
        // With no top level or clipboard, the copy quietly does nothing.
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window.
        if (e.Key == Key.Escape)
            Close();
    }
}
