/*
 * Handles entry of a supplier credit note tied to a supplier return. Each edit to the credited
 * lines recomputes the HT, VAT and TTC totals. It then shows how much of the TTC total would go
 * against the supplier's open debts, with any excess left as unallocated credit. It also asks
 * SupplierReturnService for a preview of the matching accounting entry.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Saisie d'un avoir fournisseur (depuis un retour fournisseur) : montants crédités
/// par le fournisseur, écriture miroir automatique, imputation aux dettes.
/// </summary>
public partial class SupplierCreditNoteWindow : Window
{
    private readonly int _returnId;
    private SupplierReturn? _return;
    private System.Collections.Generic.List<CreditNoteLineRow> _rows = new();
    /// <summary>
    /// Upper bound on the amount shown as allocated to debts; whatever TTC exceeds it is reported
    /// as unallocated supplier credit.
    /// </summary>
    private decimal _openDebts;
    private bool _isSaving;

    public SupplierCreditNoteWindow() : this(0) { }

    public SupplierCreditNoteWindow(int returnId)
    {
        InitializeComponent();
        _returnId = returnId;
        DpDate.SelectedDate = DateTimeOffset.Now;
        // Loading waits for the Loaded event and runs asynchronously, so the constructor returns
        // before any data is read.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Async void so it can serve as a plain row-change callback.
    /// </summary>
    private async void OnRowChanged()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var totalHT = _rows.Sum(r => r.MontantHT);
        var totalTVA = _rows.Sum(r => r.MontantTVA);
        var totalTTC = totalHT + totalTVA;

        TxtTotalHT.Text = AppConfig.FormatAmount(totalHT);
        TxtTotalTVA.Text = AppConfig.FormatAmount(totalTVA);
        TxtTotalTTC.Text = AppConfig.FormatAmount(totalTTC);

        // With TTC 1200 and open debts 800, 800 is allocated and 400 is reported as unallocated
        // credit.
        var applied = Math.Min(totalTTC, _openDebts);
        TxtImputation.Text = totalTTC <= 0
            ? "Saisissez les montants crédités par le fournisseur."
            : $"Imputation automatique : {AppConfig.FormatAmount(applied)} sur les dettes de ce fournisseur " +
              "(réception d'origine d'abord, puis les plus anciennes)" +
              (totalTTC > applied ? $", et {AppConfig.FormatAmount(totalTTC - applied)} en crédit fournisseur non imputé." : ".");

        try
        {
            // The preview is cleared until a return is loaded and the TTC total is positive.
            if (_return == null || totalTTC <= 0) { IcPreview.ItemsSource = null; return; }
            // A new context is created for each refresh and disposed when the block ends.
            await using var db = new AppDbContext();
            IcPreview.ItemsSource = await SupplierReturnService.PreviewCreditNoteEntryAsync(
                db, totalHT, totalTVA, _return.SupplierName);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "SupplierCreditNoteWindow.RefreshAsync"); }
    }

    private async void OnValidateClick(object? sender, RoutedEventArgs e) => await ValidateAsync();

    /// <summary>
    /// Cancelling closes the dialog with false as its result.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }

    private void HideError() => TxtError.IsVisible = false;
}
