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
    private decimal _openDebts;
    private bool _isSaving;

    public SupplierCreditNoteWindow() : this(0) { }

    public SupplierCreditNoteWindow(int returnId)
    {
        InitializeComponent();
        _returnId = returnId;
        DpDate.SelectedDate = DateTimeOffset.Now;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            _return = await db.SupplierReturns.FirstOrDefaultAsync(r => r.Id == _returnId);
            // An unknown return id closes the window with no message; this includes the
            // parameterless constructor, which passes 0.
            if (_return == null) { Close(false); return; }
            // A return that already has a credit note is refused, so a second note cannot be
            // created from this window.
            if (_return.SupplierCreditNoteGenerated)
            {
                FluentMessageBox.Show("Un avoir existe déjà pour ce retour.", "Information", FluentMessageBox.MessageType.Warning);
                Close(false);
                return;
            }

            TxtSubtitle.Text = $"Retour {_return.Numero}  •  {_return.SupplierName}";
            _rows = await SupplierReturnService.LoadCreditNoteRowsAsync(db, _returnId);
            _openDebts = await CashRegisterService.GetOpenSupplierDebtBalanceAsync(db, supplierId: _return.SupplierId);

            IcLines.ItemsSource = _rows;
            // Each row edit recalculates the totals and the preview; handlers are only attached
            // here, after the rows are loaded.
            foreach (var row in _rows) row.PropertyChanged += (_, _) => OnRowChanged();
            await RefreshAsync();
        }
        catch (Exception ex) { LoggerService.LogException(ex, "SupplierCreditNoteWindow.LoadAsync"); }
    }

    /// <summary>
    /// This is async void because it is an event handler; RefreshAsync logs its own errors, so
    /// exceptions do not escape it.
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

        // Only the part of the credit note that fits within the supplier's open debts is shown as
        // applied; the rest is reported as unapplied credit. Example: total 1,200 with 800 of open
        // debts gives 800 applied and 400 left as credit.
        var applied = Math.Min(totalTTC, _openDebts);
        TxtImputation.Text = totalTTC <= 0
            ? "Saisissez les montants crédités par le fournisseur."
            : $"Imputation automatique : {AppConfig.FormatAmount(applied)} sur les dettes de ce fournisseur " +
              "(réception d'origine d'abord, puis les plus anciennes)" +
              (totalTTC > applied ? $", et {AppConfig.FormatAmount(totalTTC - applied)} en crédit fournisseur non imputé." : ".");

        try
        {
            // With no loaded return or a total of zero or less, the preview is cleared and no
            // database context is opened.
            if (_return == null || totalTTC <= 0) { IcPreview.ItemsSource = null; return; }
            await using var db = new AppDbContext();
            IcPreview.ItemsSource = await SupplierReturnService.PreviewCreditNoteEntryAsync(
                db, totalHT, totalTVA, _return.SupplierName);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "SupplierCreditNoteWindow.RefreshAsync"); }
    }

    private async void OnValidateClick(object? sender, RoutedEventArgs e) => await ValidateAsync();

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape closes the window without saving, even while a save is in progress.
        if (e.Key == Key.Escape) { Close(false); return; }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.S)
        {
            e.Handled = true;
            await ValidateAsync();
        }
    }

    private async Task ValidateAsync()
    {
        // The flag keeps a second click or Ctrl+S from starting another creation while one is
        // still running; it is only reset in the finally block.
        if (_isSaving || _return == null) return;
        HideError();

        // The check uses the rows' TotalLine, while the displayed totals sum MontantHT and
        // MontantTVA, so both figures should describe the same amount.
        var totalTTC = _rows.Sum(r => r.TotalLine);
        if (totalTTC <= 0)
        {
            ShowError("Saisissez au moins un montant crédité (hors taxes ou TVA).");
            return;
        }

        // Without a selected date, the current time is used for the credit note.
        var date = DpDate.SelectedDate?.DateTime ?? DateTime.Now;
        if (!await ConfirmationDialog.ShowAsync("Créer l'avoir fournisseur",
                $"Créer l'avoir de {AppConfig.FormatAmount(totalTTC)} pour \"{_return.SupplierName}\" ?\n\n" +
                "L'écriture est passée automatiquement (le montant est saisi par l'utilisateur depuis la facture du fournisseur).",
                "Créer l'avoir", "Annuler", "💰"))
            return;

        _isSaving = true;
        BtnValidate.IsEnabled = false;
        // The button's original content is kept so the finally block can restore it after either
        // success or failure.
        var original = BtnValidate.Content;
        BtnValidate.Content = "Création…";
        try
        {
            await using var db = new AppDbContext();
            var result = await SupplierReturnService.GenerateCreditNoteAsync(
                db, _returnId, _rows, date, TxtNumeroFournisseur.Text?.Trim(), TxtNotes.Text?.Trim());
            // The snapshot runs without being awaited and reuses the context of this block, so it
            // can still be running when that context is disposed on exit.
            _ = Mon_Gestionnaire_Pro.Views.LoadingOverlay.RunWithContextAsync(
                () => AccountingProfileService.CaptureAccountingMovementAsync(db, "SupplierReturn", result.Return.Id),
                "Snapshot profil comptable", "Avoir fournisseur");

            var message =
                $"✅ Avoir {result.Return.CreditNoteNumero} d'un montant de {AppConfig.FormatAmount(result.CreditTtc)} créé.\n" +
                $"✅ Écriture passée ({(result.EntryType == "provisional" ? "provisoire" : "active")}) — report de solde fournisseur.";
            if (result.Return.CreditNoteApplied > 0)
                message += $"\n✅ Imputé sur les dettes de {result.Return.SupplierName} : {AppConfig.FormatAmount(result.Return.CreditNoteApplied)}.";
            if (result.ReceptionAnnulee)
                message += "\n✅ Réception (dette) annulée.";
            message += "\n\nPensez à demander une facture d'avoir au fournisseur pour conserver la preuve.";

            FluentMessageBox.Show(message, "Avoir fournisseur créé", FluentMessageBox.MessageType.Info);
            Close(true);
        }
        catch (Exception ex)
        {
            // On failure the window stays open and shows the message so the user can correct and
            // retry.
            ShowError(ex.Message);
        }
        finally
        {
            _isSaving = false;
            BtnValidate.IsEnabled = true;
            BtnValidate.Content = original;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);

    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }

    private void HideError() => TxtError.IsVisible = false;
}
