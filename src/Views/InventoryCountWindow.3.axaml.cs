/*
 * Connects an inventory count view model to this window by giving it delegates to close the
 * window, focus the scan box, and show confirmation, info, lot-count and validation dialogs
 * modally over this window. Once the window has loaded, it awaits the view model's load and then
 * focuses the scan box if counting inputs are shown.
 */
namespace Mon_Gestionnaire_Pro.Views
{
    using System;
    using System.Collections.Generic;
    using Avalonia.Controls;
    using Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;
    using Mon_Gestionnaire_Pro.Models;
    using Mon_Gestionnaire_Pro.Services;
    using Mon_Gestionnaire_Pro.ViewModels;

    public partial class InventoryCountWindow : Window
    {
        public InventoryCountWindow()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public InventoryCountWindow(InventoryCountViewModel viewModel) : this()
        {
            DataContext = viewModel;

            // The window's dialog result is HasChanged, so whoever awaited this window learns
            // whether anything changed.
            viewModel.RequestClose = () => Close(viewModel.HasChanged);

            viewModel.RequestFocusScan = () => TxtScan.Focus();

            viewModel.ConfirmAsync = async message =>
                await new ConfirmDialog(message).ShowDialog<bool>(this);

            viewModel.ShowInfoAsync = async message =>
            {
                await new ConfirmDialog(message, true).ShowDialog<bool>(this);
            };

            viewModel.RequestLotCountAsync = async (title, rows, showTheoretical) =>
                await new LotCountWindow(new LotCountViewModel(title, rows, showTheoretical))
                    .ShowDialog<List<InventoryService.LotCountInput>>(this);

            viewModel.RequestValidationAsync = async (message, allowZero) =>
            {
                var dialog = new InventoryValidationDialog(message, allowZero);
                if (!await dialog.ShowDialog<bool>(this))
                {
                    // A cancelled dialog returns null, so the caller can tell a cancel apart from
                    // a confirmed word with the zero option off.
                    return ((string, bool)?)null;
                }
                return (dialog.Word, dialog.CountUncountedAsZero);
            };

            Loaded += async (object sender, RoutedEventArgs e) =>
            {
                await viewModel.SafeLoadAsync();
                // ShowCountingInputs is read only after SafeLoadAsync has finished.
                if (viewModel.ShowCountingInputs)
                {
                    TxtScan.Focus();
                }
            };
        }
    }
}
