/*
 * Lets the user pick where to save a PDF through Avalonia's storage provider, passes the chosen
 * local path to a caller-supplied export callback, and then tries to open the written file.
 * Opening runs through a chain of fallbacks. First it shell-executes the file. On Windows it then
 * tries a browser for PDFs, then reveals the file in Explorer, opens its folder, or hands the path
 * to cmd's start. On macOS and Linux it uses open or xdg-open and reveals the file or opens its
 * folder if that fails. Save errors become French messages through an optional callback instead of
 * being rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia.Platform.Storage;
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Services;

public static class FileService
{
    /// <summary>
    /// Ouvre une boîte de dialogue de sauvegarde, enregistre le PDF, puis l'ouvre si la sauvegarde réussit.
    /// Les erreurs sont signalées via showMessageAsync et la méthode renvoie alors false.
    /// </summary>
    public static async Task<bool> SaveAndOpenPdfAsync(Window window, string defaultFileName, Action<string> exportAction, Func<string, Task>? showMessageAsync = null)
    {
        try
        {
            var options = new FilePickerSaveOptions
            {
                Title = "Enregistrer le document PDF",
                SuggestedFileName = defaultFileName,
                DefaultExtension = "pdf",
                FileTypeChoices = new[] { new FilePickerFileType("Document PDF (*.pdf)") { Patterns = new[] { "*.pdf" }, MimeTypes = new[] { "application/pdf" } } }
            };

            // A null result means the user cancelled the picker, which returns false without
            // showing any message.
            var file = await window.StorageProvider.SaveFilePickerAsync(options);
            if (file != null)
            {
                // LocalPath turns the picker's file URI into an operating-system path, so the
                // export callback can write to it with ordinary file APIs.
                var path = file.Path.LocalPath;
                exportAction(path);
                // The open result is ignored, so true is returned once the export callback
                // finishes without throwing, even if no viewer appears.
                OpenFile(path);
                return true;
            }
            return false;
        }
        catch (IOException ioEx)
        {
            string msg = $"Impossible d'écrire le fichier PDF. Il est probablement déjà ouvert dans un autre programme ou verrouillé.\n\nDétail : {ioEx.Message}";
            // Exceptions thrown inside exportAction land in these handlers too. Without a
            // showMessageAsync callback, the false result is the only sign of failure.
            if (showMessageAsync != null) await showMessageAsync(msg);
            return false;
        }
        catch (UnauthorizedAccessException authEx)
        {
            string msg = $"Accès refusé pour enregistrer le fichier à cet emplacement.\n\nDétail : {authEx.Message}";
            if (showMessageAsync != null) await showMessageAsync(msg);
            return false;
        }
        catch (Exception ex)
        {
            string msg = $"Erreur lors de la génération du PDF :\n\n{ex.Message}";
            if (showMessageAsync != null) await showMessageAsync(msg);
            return false;
        }
    }

    public static void OpenFile(string filePath)
    {
        // Discards the openedInFolder flag, so callers of OpenFile learn nothing about which
        // fallback was used.
        TryOpenFile(filePath, out _);
    }

    /// <summary>
    /// Ouvre le fichier dans l'application associée ; s'il n'y en a pas, ouvre le dossier qui le contient.
    /// </summary>
    public static bool TryOpenFile(string filePath, out bool openedInFolder)
    {
        openedInFolder = false;
        // A blank path returns false before any process is started.
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        try
        {
            var fileLauncher = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            };
            // With shell execution the operating system picks the application associated with the
            // file's extension. Any exception falls through to the platform-specific fallbacks
            // below.
            Process.Start(fileLauncher);
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogWarning("FILES", $"Ouverture directe impossible pour « {Path.GetFileName(filePath)} » : {ex.Message}");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // PDFs are offered to a browser before Explorer is used to reveal the file.
            if (filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                && TryOpenPdfWithBrowserWindows(filePath))
                return true;
            if (File.Exists(filePath))
            {
                try
                {
                    // The "/select," argument opens Explorer with the file highlighted. The path
                    // is quoted so that spaces survive.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
                    openedInFolder = true;
                    return true;
                }
                catch (Exception selEx)
                {
                    LoggerService.LogException(selEx, "FileService.TryOpenFile.ExplorerSelect");
                }
            }
            // Reached when the file does not exist or the select call failed; the containing
            // folder is opened instead.
            var folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
                openedInFolder = true;
                return true;
            }
            // Last resort when neither the file nor its folder exists. The path goes to cmd's
            // start command, and true is reported without checking the outcome.
            Process.Start(new ProcessStartInfo("cmd", $"/c start \"\" \"{filePath}\"") { CreateNoWindow = true });
            return true;
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // If "open" cannot be started, "open -R" reveals the file in Finder and the call
            // counts as opened in its folder.
            try { Process.Start("open", $"\"{filePath}\""); return true; }
            catch { Process.Start("open", $"-R \"{filePath}\""); openedInFolder = true; return true; }
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            try { Process.Start("xdg-open", $"\"{filePath}\""); return true; }
            catch
            {
                var folder = Path.GetDirectoryName(filePath);
                // The folder fallback is only taken when a directory part exists; otherwise
                // control reaches the final false.
                if (!string.IsNullOrWhiteSpace(folder)) { Process.Start("xdg-open", $"\"{folder}\""); openedInFolder = true; return true; }
            }
        }
        return false;
    }

    /// <summary>Ouvre l'URI file:// du PDF dans Edge ou Chrome s'ils sont disponibles.</summary>
    private static bool TryOpenPdfWithBrowserWindows(string filePath)
    {
        // Candidates are tried in order: Edge in both Program Files folders, then Chrome in both,
        // then bare executable names left for the shell to resolve.
        string[] candidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            "msedge.exe",
            "chrome.exe"
        };
        var uri = new Uri(Path.GetFullPath(filePath)).AbsoluteUri;
        foreach (var exe in candidates)
        {
            try
            {
                // Rooted paths that are not installed are skipped. Bare names use shell execution
                // so the system can locate them; the first process that starts wins.
                if (Path.IsPathRooted(exe) && !File.Exists(exe)) continue;
                Process.Start(new ProcessStartInfo { FileName = exe, Arguments = $"\"{uri}\"", UseShellExecute = !Path.IsPathRooted(exe) });
                return true;
            }
            catch { continue; }
        }
        return false;
    }
}
