using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Textes de la fenêtre modale de confirmation.</summary>
public sealed class ConfirmationOptions
{
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string ConfirmText { get; init; } = "OK";
}

/// <summary>
/// Message modal posé sur la fenêtre active (ConfirmDialog en mode information), fermé par
/// son unique bouton.
/// </summary>
public static class ConfirmationModal
{
    public static async Task<bool> ShowAsync(ConfirmationOptions options)
    {
        var dialog = new ConfirmDialog(options.Message, true) { Title = options.Title };
        dialog.YesButton.Content = options.ConfirmText;
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.LastOrDefault(w => w.IsActive);
        if (owner == null)
        {
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            return await closed.Task;
        }
        return await dialog.ShowDialog<bool>(owner);
    }
}
