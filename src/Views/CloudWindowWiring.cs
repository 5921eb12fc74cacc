/*
 * Connects a window to a ConsultationViewModel by assigning delegates for closing, restarting,
 * opening files, picking a folder, confirming and choosing a save path. The view model calls these
 * delegates, and each dialog opens over the given window. The picker delegates return a local path
 * string, or null when nothing usable was chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Diagnostics;

namespace Mon_Gestionnaire_Pro.Views;

// File-system, dialog and navigation hooks assigned to the shared
// ConsultationViewModel by a window.
internal static class CloudWindowWiring
{
    /// <summary>
    /// Assigning replaces any hooks set earlier on the same view model, so the window wired last
    /// owns them.
    /// </summary>
    public static void Wire(Window window, Mon_Gestionnaire_Pro.ViewModels.ConsultationViewModel vm)
    {
        vm.RequestClose = window.Close;
        // Starts a new instance of the application, then shuts down the
        // current one. A failed start is logged; the shutdown still happens.
        vm.RequestRestart = () =>
        {
            try
            {
                // Environment.ProcessPath can be null; the restart then becomes a plain shutdown.
                string? exe = Environment.ProcessPath;
                if (exe is not null)
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = AppContext.BaseDirectory
                    });
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CloudWindow.Restart");
            }
            // Shutdown happens only under the classic desktop lifetime; under any other lifetime
            // the app keeps running.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime life)
                life.Shutdown(0);
        };
        vm.OpenFile = FileService.OpenFile;
        vm.PickFolderAsync = async () =>
        {
            var folders = await window.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = Services.Localization.LocalizationService.Instance.Get("CloudDialogs.Dossier_copie"),
                    AllowMultiple = false
                });
            // Cancelling gives an empty list and so null. TryGetLocalPath also yields null for a
            // folder with no local file-system path.
            return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
        };
        // The dialog is modal to this window, and the task completes with the bool the dialog
        // closes with.
        vm.ConfirmAsync = message =>
            new ConfirmDialog(message).ShowDialog<bool>(window);
        vm.PickSavePathAsync = async (suggested, extension) =>
        {
            // This is an exact, case-sensitive match. ".PDF" or ".csv" get the Excel title and the
            // *.xlsx filter.
            bool pdf = extension == ".pdf";
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Services.Localization.LocalizationService.Instance.Get(pdf
                    ? "CloudDialogs.Export_pdf"
                    : "CloudDialogs.Export_excel"),
                SuggestedFileName = suggested,
                DefaultExtension = extension.TrimStart('.'),
                FileTypeChoices = new[]
                {
                    pdf
                        ? new FilePickerFileType(Services.Localization.LocalizationService.Instance.Get("CloudDialogs.Type_pdf")) { Patterns = new[] { "*.pdf" } }
                        : new FilePickerFileType(Services.Localization.LocalizationService.Instance.Get("CloudDialogs.Type_excel")) { Patterns = new[] { "*.xlsx" } }
                }
            });
            // Null when the dialog is cancelled or the chosen file has no local path.
            return file?.TryGetLocalPath();
        };
    }
}
