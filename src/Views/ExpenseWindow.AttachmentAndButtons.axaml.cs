/*
 * Manages the expense window's supporting-document attachment plus its validate, cancel and
 * error-display helpers. Picking a file stores its local path in _justificatifPath, shows the file
 * name, reveals the remove button and tries an image preview, while removing resets all of these.
 * Validation is handed to ValidateAsync, cancel closes the window with false, and ShowError and
 * HideError toggle TxtError.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ExpenseWindow : Window
{
    private async void OnPickJustificatifClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Sélectionner la pièce justificative",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Images et PDF")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.pdf" }
                    }
                }
            };
            var files = await StorageProvider.OpenFilePickerAsync(dlg);
            // Cancelling the picker returns an empty list, so any earlier attachment is kept
            // unchanged.
            if (files.Count == 0) return;
            _justificatifPath = files[0].Path.LocalPath;
            TxtJustificatif.Text = System.IO.Path.GetFileName(_justificatifPath);
            BtnRemoveJustificatif.IsVisible = true;
            ShowJustificatifPreview(_justificatifPath);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpenseWindow.OnPickJustificatifClick");
            ShowError("Impossible de joindre ce fichier : " + ex.Message);
        }
    }

    private void ShowJustificatifPreview(string path)
    {
        // Hidden first so a PDF or an unreadable image never leaves the previous image's preview
        // showing.
        BrdJustificatifPreview.IsVisible = false;
        if (System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // A failed open or decode is only logged, leaving the path attached but with no preview.
        try
        {
            using var stream = System.IO.File.OpenRead(path);
            // The image is decoded at a height of 300 pixels.
            ImgJustificatif.Source = Avalonia.Media.Imaging.Bitmap.DecodeToHeight(stream, 300);
            BrdJustificatifPreview.IsVisible = true;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpenseWindow.ShowJustificatifPreview");
        }
    }

    private void OnRemoveJustificatifClick(object? sender, RoutedEventArgs e)
    {
        // Clearing the path drops the attachment; the file on disk is not touched.
        _justificatifPath = null;
        TxtJustificatif.Text = "Aucun fichier joint";
        BtnRemoveJustificatif.IsVisible = false;
        BrdJustificatifPreview.IsVisible = false;
    }

    private static readonly string[] ModeLabels =
    {
        "Espèces",
        "Mobile Money",
        "Virement",
        "Chèque",
        "À payer (dette fournisseur)"
    };

    private async void OnValidateClick(object? sender, RoutedEventArgs e)
        => await ValidateAsync();

    /// <summary>
    /// The false passed to Close becomes the dialog result for a caller awaiting ShowDialog.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }

    /// <summary>
    /// Only hides the text; the old message stays until ShowError replaces it.
    /// </summary>
    private void HideError() => TxtError.IsVisible = false;
}
