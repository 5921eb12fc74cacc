/*
 * Supplier-entry window that binds to an AddSupplierViewModel and serves that view model's close
 * and image-pick requests. A chosen logo is scaled to fit within 640×640 pixels and saved as a
 * uniquely named PNG under the local application data folder; the view model receives its path.
 * Closing with unsaved changes is halted until the user confirms.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddSupplierWindow : Window
{
    private ViewModels.AddSupplierViewModel? _viewModel;
    /// <summary>
    /// Set only after the user confirms discarding changes, so the repeated Close call passes
    /// through HandleClosing unchallenged.
    /// </summary>
    private bool _allowClose;
    
    public AddSupplierWindow()
    {
        InitializeComponent();
    }
    
    public AddSupplierWindow(ViewModels.AddSupplierViewModel vm) : this()
    {
        DataContext = vm;
        _viewModel = vm;
        // The success flag becomes the dialog result for a caller awaiting ShowDialog.
        vm.RequestClose += success => Close(success);
        vm.RequestPickImage = PickImageAsync;
        
        Closing += HandleClosing;
    }

    private async System.Threading.Tasks.Task<string?> PickImageAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // Yields null, like a cancelled picker, when no storage provider is reachable.
        if (topLevel?.StorageProvider == null) return null;
        
        var storageProvider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Sélectionner un logo pour le fournisseur",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" } }
            }
        };

        var result = await storageProvider.OpenFilePickerAsync(options);
        if (result.Count > 0)
        {
            var filePath = result[0].Path.LocalPath;
            if (System.IO.File.Exists(filePath))
            {
                var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonGestionnairePro", "Suppliers");
                Directory.CreateDirectory(folder);
                
                // The extension is always .png because the image is re-encoded as PNG below,
                // whatever the source format.
                var fileName = $"supplier_{Guid.NewGuid():N}.png";
                var newPath = System.IO.Path.Combine(folder, fileName);
                
                using var bmp = new Bitmap(filePath);
                // Fits the longer side to 640 and upscales small images too: 1280×960 gives scale
                // 0.5 and 640×480; 320×200 gives scale 2 and 640×400.
                var scale = Math.Min(640.0 / bmp.PixelSize.Width, 640.0 / bmp.PixelSize.Height);
                // Keeps each side at least 1 pixel when a very thin image would truncate to 0.
                var targetPixelSize = new global::Avalonia.PixelSize(Math.Max(1, (int)(bmp.PixelSize.Width * scale)), Math.Max(1, (int)(bmp.PixelSize.Height * scale)));
                using var resizedBmp = bmp.CreateScaledBitmap(targetPixelSize, BitmapInterpolationMode.HighQuality);
                
                // Save as PNG to support transparency
                using (var fs = System.IO.File.Create(newPath))
                {
                    resizedBmp.Save(fs, PngBitmapEncoderOptions.Default);
                }
                
                return newPath;
            }
        }
        return null;
    }

    private async void HandleClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose) return;
        
        if (_viewModel is { HasUnsavedChanges: true })
        {
            // Cancelled before the await, because the closing event is settled once the handler
            // reaches its first await.
            e.Cancel = true;
            var dialog = new ConfirmDialog("Des modifications ne sont pas enregistrées. Voulez-vous fermer sans les conserver ?");
            var confirm = await dialog.ShowDialog<bool>(this);
            if (confirm)
            {
                // Must precede Close(false), which raises Closing again.
                _allowClose = true;
                Close(false);
            }
        }
    }
}
