/*
 * Opens the source document behind an accounting row, which is either a VAT detail row or a
 * journal entry. Both methods compare the row's SourceType text against fixed names, and when
 * SourceId has a value they pass it to the matching detail dialog. For misc operations, the code
 * instead switches navigation and asks the MiscOperations view model to open the operation. Any
 * exception is caught and shown as a message, and rows with an unknown type or a null id open
 * nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each branch returns after its dialog, so at most one source opens per call. If the
    /// SourceType matches no name, or the SourceId is null, the call falls through every test and
    /// does nothing.
    /// </summary>
    private async Task OpenSelectedVatSourceAsync(VatEntryDetailRow row)
    {
        try
        {
            if (row.SourceType == "Sale" && row.SourceId.HasValue)
            {
                await ShowSaleDetailDialogAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "CreditNote" && row.SourceId.HasValue)
            {
                await ShowCreditNoteDetailDialogAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "PurchaseReception" && row.SourceId.HasValue)
            {
                await ShowPurchaseReceptionDetailsAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "PurchaseOrder" && row.SourceId.HasValue)
            {
                await ShowPurchaseOrderDetailsByIdAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "Expense" && row.SourceId.HasValue)
            {
                await ShowExpenseDetailDialogAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "MiscOperation" && row.SourceId.HasValue)
            {
                // The cast needs DataContext to be a MainViewModel; if it is not, the cast throws
                // and the catch below reports the error.
                var viewModel = (MainViewModel)DataContext!;
                // Navigation is awaited first, so the page selected by "12" is shown before the
                // operation is opened on it.
                await viewModel.SelectNavCommand.ExecuteAsync("12");
                await viewModel.MiscOperations.OpenOperationByIdAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "SupplierPayment" && row.SourceId.HasValue)
            {
                await ShowSupplierPaymentDetailDialogAsync(row.SourceId.Value);
                return;
            }

            // Both supplier credit kinds share one handler, which gets the type string to tell
            // them apart. Being the last test, it needs no return.
            if ((row.SourceType == "SupplierCreditNote" || row.SourceType == "SupplierRefund") && row.SourceId.HasValue)
                await ShowSupplierCreditSourceAsync(row.SourceType, row.SourceId.Value);
        }
        catch (Exception ex)
        {
            // Failures from the dialogs, the navigation or the cast all end here, and the user
            // sees the exception text after the fixed prefix.
            await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
        }
    }

    /// <summary>
    /// Follows the same dispatch as OpenSelectedVatSourceAsync, with one extra source type, Refund,
    /// that is resolved through the database.
    /// </summary>
    private async Task OpenJournalSourceAsync(JournalEntry entry)
    {
        try
        {
            if (entry.SourceType == "Sale" && entry.SourceId.HasValue)
            {
                await ShowSaleDetailDialogAsync(entry.SourceId.Value);
                return;
            }

            if (entry.SourceType == "CreditNote" && entry.SourceId.HasValue)
            {
                await ShowCreditNoteDetailDialogAsync(entry.SourceId.Value);
                return;
            }

            if (entry.SourceType == "Refund" && entry.SourceId.HasValue)
            {
                // A refund has no dialog of its own, so the Refund row is looked up by primary key
                // and its CreditNoteId is shown instead. With using var, the context is disposed
                // only when this block exits, after the dialog closes.
                using var db = new AppDbContext();
                var refund = await db.Refunds.FindAsync(entry.SourceId.Value);
                // If no refund has that id, nothing opens and no message is shown.
                if (refund != null)
                    await ShowCreditNoteDetailDialogAsync(refund.CreditNoteId);
                return;
            }

            if (entry.SourceType == "PurchaseReception" && entry.SourceId.HasValue)
            {
                await ShowPurchaseReceptionDetailsAsync(entry.SourceId.Value);
                return;
            }

            if (entry.SourceType == "PurchaseOrder" && entry.SourceId.HasValue)
            {
                await ShowPurchaseOrderDetailsByIdAsync(entry.SourceId.Value);
                return;
            }

            if (entry.SourceType == "Expense" && entry.SourceId.HasValue)
            {
                await ShowExpenseDetailDialogAsync(entry.SourceId.Value);
                return;
            }

            if (entry.SourceType == "MiscOperation" && entry.SourceId.HasValue)
            {
                var viewModel = (MainViewModel)DataContext!;
                await viewModel.SelectNavCommand.ExecuteAsync("12");
                await viewModel.MiscOperations.OpenOperationByIdAsync(entry.SourceId.Value);
                return;
            }

            if (entry.SourceType == "SupplierPayment" && entry.SourceId.HasValue)
            {
                await ShowSupplierPaymentDetailDialogAsync(entry.SourceId.Value);
                return;
            }

            if ((entry.SourceType == "SupplierCreditNote" || entry.SourceType == "SupplierRefund") && entry.SourceId.HasValue)
                await ShowSupplierCreditSourceAsync(entry.SourceType, entry.SourceId.Value);
        }
        catch (Exception ex)
        {
            // The message is the same as in the VAT version, so users see one wording whichever
            // list they opened the source from.
            await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
        }
    }

}
