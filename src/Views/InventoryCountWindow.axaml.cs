/*
 * Connects a counting view model to this window, giving it callbacks that close the window, move
 * focus to the scan box and show modal confirmation, message, lot-count and validation dialogs
 * owned by this window. Once the window is loaded, it loads the view model's data and then focuses
 * the scan box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class InventoryCountWindow : Window
{
    public InventoryCountWindow()
    {
        InitializeComponent();
    }

    public InventoryCountWindow(InventoryCountViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // The window closes with HasChanged as its dialog result, so the caller learns whether
        // anything changed.
        viewModel.RequestClose += () => Close(viewModel.HasChanged);

        viewModel.FocusScanRequested += () =>
        {
            TxtScan.Focus();
        };

        viewModel.ConfirmAsync = async message => await new ConfirmDialog(message).ShowDialog<bool>(this);
        viewModel.ShowMessageAsync = async message => { await new ConfirmDialog(message, infoOnly: true).ShowDialog<bool>(this); };
        viewModel.AskLotCountsAsync = async (title, rows, showTheoreticalQuantities) =>
            await new LotCountWindow(new LotCountViewModel(title, rows, showTheoreticalQuantities)).ShowDialog<List<InventoryService.LotCountInput>?>(this);

        // US6 — optionnellement valorisation à 0 des produits non comptés par les opérateurs.
        viewModel.RequestValidationAsync = async (message, allowZero) =>
        {
            var dialog = new InventoryValidationDialog(message, allowZero);
            var ok = await dialog.ShowDialog<bool>(this);
            // A cancelled dialog yields null; a confirmed one yields the typed word and the
            // zero-valuation choice.
            return ok ? (dialog.Word, dialog.CountUncountedAsZero) : null;
        };

        Loaded += async (_, _) =>
        {
            await viewModel.SafeLoadAsync();
            // Focus waits until loading finishes and happens only while counting inputs are shown.
            if (viewModel.ShowCountingInputs) TxtScan.Focus();
        };
    }
}
