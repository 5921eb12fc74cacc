/*
 * Gives an AutoBackupConfigViewModel, once it becomes the data context, a close action and a
 * folder-picker callback, so the view model can end the dialog and ask for a backup folder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.ViewModels;
using System;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AutoBackupConfigWindow : Window
{
    public AutoBackupConfigWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is AutoBackupConfigViewModel vm)
        {
            // The result goes to the caller awaiting this window as a dialog.
            vm.RequestClose = result => Close(result);
            vm.BrowseFolderCallback = async () =>
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // Without a top level there is no storage provider, so no folder is returned.
                if (topLevel == null) return null;

                var storageProvider = topLevel.StorageProvider;
                var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Sélectionner le dossier de sauvegarde"
                });

                // A cancelled picker gives an empty list and so null; otherwise the first folder's
                // local path.
                return result.Count > 0 ? result[0].Path.LocalPath : null;
            };
        }
    }
}
