/*
 * Loads a supplier return with its supplier and lines, sums the supplier's open debts, and wraps
 * each line in an editable row whose Changed event triggers a refresh. On validation it checks the
 * session user, the supplier's credit-note number and the amounts, then sends one request to the
 * return service. After confirmation the window closes with true. The _isSaving flag blocks a
 * second save while one is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Boîte de dialogue d'enregistrement de l'avoir d'un retour fournisseur
/// </summary>
public partial class SupplierCreditNoteWindow : Window
{
    /// <summary>Charge le retour, les dettes à imputer et les lignes à créditer</summary>
    private async Task LoadAsync()
    {
        try
        {
            await using var db = new AppDbContext();

            // Read without tracking because the return is only displayed. Include is repeated for
            // each ThenInclude so every line brings its product, variant and serial number.
            _return = await db.SupplierReturns.AsNoTracking()
                .Include(r => r.Supplier)
                .Include(r => r.Lines)
                    .ThenInclude(l => l.Product)
                .Include(r => r.Lines)
                    .ThenInclude(l => l.Variant)
                .Include(r => r.Lines)
                    .ThenInclude(l => l.SerialNumber)
                .FirstOrDefaultAsync(r => r.Id == _returnId);

            // Validate stays disabled here, and ValidateAsync also returns early while _return is
            // null.
            if (_return == null)
            {
                ShowError("Retour fournisseur introuvable.");
                BtnValidate.IsEnabled = false;
                return;
            }

            TxtSubtitle.Text =
                $"Retour {_return.Numero} du {_return.FormattedDate} — " +
                $"{_return.SupplierName} — {_return.Motif}. Un avoir enregistré est définitif.";

            var openDebts = await SupplierDebtService.GetOpenDebtsAsync(db, _return.SupplierId);
            // Only the remaining amounts count: two open debts with 300 and 200 left give
            // _openDebts = 500.
            _openDebts = openDebts.Sum(d => d.Reste);

            // Sorting by Id keeps the lines in a stable display order.
            _rows = _return.Lines
                .OrderBy(l => l.Id)
                .Select(l => new CreditNoteLineRow(l))
                .ToList();

            // Handlers are attached before the first refresh so later edits call OnRowChanged.
            foreach (var row in _rows)
                row.Changed += OnRowChanged;

            IcLines.ItemsSource = _rows;
            await RefreshAsync();
        }
        catch (System.Exception ex)
        {
            Services.LoggerService.LogException(ex, "SupplierCreditNoteWindow.LoadAsync");
            ShowError($"Chargement impossible : {ex.Message}");
        }
    }

    /// <summary>Action sur l'avoir (asynchrone)</summary>
    private async Task ValidateAsync()
    {
        // Stops a second call, for example a repeated F10, while a save is in progress.
        if (_isSaving || _return == null)
            return;

        HideError();

        var user = Common.CurrentSession.CurrentUser;

        if (user == null)
        {
            ShowError("Aucun utilisateur connecté.");
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtNumeroFournisseur.Text))
        {
            ShowError("Saisissez le numéro de l'avoir du fournisseur.");
            TxtNumeroFournisseur.Focus();
            return;
        }

        // Zero is accepted; only an amount that parses below zero is rejected.
        if (_rows.Any(r => AmountParser.Parse(r.MontantText) < 0))
        {
            ShowError("Un montant crédité ne peut pas être négatif.");
            return;
        }

        var request = new SupplierCreditNoteRequest
        {
            ReturnId         = _return.Id,
            Date             = DpDate.SelectedDate?.DateTime ?? System.DateTime.Today,
            NumeroFournisseur = TxtNumeroFournisseur.Text,
            Notes            = TxtNotes.Text,
            Lines            = _rows.Select(r => new SupplierCreditNoteLineInput
            {
                ReturnLineId = r.Line.Id,
                MontantHT    = r.MontantHT
            }).ToList()
        };

        // Set before the await so a re-entrant call returns at the guard.
        _isSaving             = true;
        BtnValidate.IsEnabled = false;

        try
        {
            var note = await SupplierReturnService.RegisterCreditNoteAsync(request, user);

            var confirm = new ConfirmDialog(
                $"Avoir {note.Numero} de {note.FormattedTotalTTC} enregistré.\n\n" +
                $"Imputé sur les dettes : {note.FormattedMontantImpute}\n" +
                $"Crédit fournisseur non imputé : {note.FormattedCreditNonImpute}",
                true);
            await confirm.ShowDialog<bool>(this);

            Close(true);
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException
            or System.UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
        catch (System.Exception ex)
        {
            Services.LoggerService.LogException(ex, "SupplierCreditNoteWindow.ValidateAsync");
            ShowError($"Erreur lors de l'enregistrement de l'avoir : {ex.Message}");
        }
        finally
        {
            // Runs after every outcome, so the button is re-enabled even when a save fails.
            _isSaving             = false;
            BtnValidate.IsEnabled = true;
        }
    }

    /// <summary>Raccourcis clavier : F10 enregistre l'avoir, Échap ferme la boîte de dialogue</summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key == Key.F10)
        {
            // Marked handled before awaiting so the key does not propagate further.
            e.Handled = true;
            await ValidateAsync();
        }
        else if (e.Key == Key.Escape)
        {
            // False tells the caller of ShowDialog that no credit note was recorded.
            Close(false);
        }
    }
}
