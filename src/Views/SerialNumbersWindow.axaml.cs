/*
 * Code-behind for a window listing a product's serial numbers. When a SerialNumbersViewModel
 * becomes its data context, it supplies that view model with two actions that need a window: PDF
 * export through a save dialog, and a modal stock-entry dialog whose boolean result goes back to
 * the view model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using System.IO;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SerialNumbersWindow : Window
{
    public SerialNumbersWindow() { InitializeComponent(); CloseButton.Click += (_, _) => Close(); }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is SerialNumbersViewModel vm)
        {
            vm.ExportPdfAsync = async () =>
            {
                // Splitting on invalid file-name characters and joining the pieces removes them,
                // so "A/B" becomes "AB".
                var safeRef = string.Concat(vm.ProductEntity.Reference.Split(Path.GetInvalidFileNameChars()));
                var suggested = $"numeros_serie_{safeRef}_{DateTime.Now:yyyy-MM-dd}.pdf";
                await FileService.SaveAndOpenPdfAsync(this, suggested, path => PdfExportService.GenerateProductSerialsPdf(vm.ProductEntity, vm.Serials.ToList(), path), ShowMessageAsync);
            };
            vm.EnterStockAsync ??= async (numbers, variantId) =>
            {
                var window = new StockEntryWindow { DataContext = new StockEntryViewModel(vm.ProductEntity, variantId, numbers) };
                var entered = await window.ShowDialog<bool>(this);
                return entered;
            };
        }
    }
    /// <summary>
    /// Passed to FileService as its message callback and shown modally over this window.
    /// </summary>
    private async Task ShowMessageAsync(string message)
    {
        var dialog = new ConfirmDialog(message, true);
        await dialog.ShowDialog<bool>(this);
    }
}
