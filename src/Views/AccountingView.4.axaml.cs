/*
 * Handles the accounting view's FEC export click. It shows a save dialog for a .txt file, using
 * the view model's suggested name, and passes the chosen local path to the view model's export
 * trigger.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class AccountingView : UserControl
    {
        private void OnFecClick(object? sender, RoutedEventArgs e)
        {
            // Without an AccountingViewModel as DataContext there is no suggested name and no
            // export target, so the click is ignored.
            if (DataContext is not AccountingViewModel vm) return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider == null) return;

            // The dialog is awaited inside a posted lambda, so the handler returns at once and the
            // picker opens at Background priority.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                var p = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Exporter le FEC",
                    SuggestedFileName = vm.FecSuggestedFileName,
                    DefaultExtension = "txt",
                    FileTypeChoices = new[] { new FilePickerFileType("FEC / TXT") { Patterns = new[] { "*.txt" } } }
                });
                // A cancelled dialog returns null, and nothing is exported.
                if (p is not null) vm.TriggerExportFec(p.Path.LocalPath);
            }, Avalonia.Threading.DispatcherPriority.Background);
        }
    }
}
