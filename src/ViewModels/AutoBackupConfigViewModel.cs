/*
 * Edits the automatic backup frequency and folder, loading both from AppConfig when constructed
 * and writing them back only when Save runs. The view supplies BrowseFolderCallback to pick a
 * folder and RequestClose to close the dialog, which receives true after saving and false on
 * cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class AutoBackupConfigViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _selectedFrequency = "Quotidienne";
    
    [ObservableProperty]
    private ObservableCollection<string> _frequencies = new() { "Désactivée", "Quotidienne", "Hebdomadaire" };
    
    [ObservableProperty]
    private string _backupDirectory = string.Empty;

    public Func<Task<string>>? BrowseFolderCallback { get; set; }
    
    public Action<bool>? RequestClose { get; set; }

    public AutoBackupConfigViewModel()
    {
        SelectedFrequency = AppConfig.AutoBackupFrequency;
        BackupDirectory = AppConfig.AutoBackupDirectory;
    }

    [RelayCommand]
    private async Task BrowseFolder()
    {
        // Without a callback set by the view, the command does nothing.
        if (BrowseFolderCallback != null)
        {
            var path = await BrowseFolderCallback();
            // A null or whitespace result leaves the current folder unchanged.
            if (!string.IsNullOrWhiteSpace(path))
            {
                BackupDirectory = path;
            }
        }
    }

    [RelayCommand]
    private void Save()
    {
        AppConfig.AutoBackupFrequency = SelectedFrequency;
        AppConfig.AutoBackupDirectory = BackupDirectory;
        
        // Both values are copied into AppConfig before the settings are saved for the session's
        // current user.
        AppConfig.SaveSettingsAs(CurrentSession.CurrentUser);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }
}
