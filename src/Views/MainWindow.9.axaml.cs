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
    /// Opens the document behind a VAT detail row, dispatching on the source type text. Each branch
    /// needs an id; the first match returns so only one document opens.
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
                // Switches the main view to the navigation entry "12" before asking its view model
                // to open the operation; the operation is shown inside that view, not as a dialog.
                await viewModel.SelectNavCommand.ExecuteAsync("12");
                await viewModel.MiscOperations.OpenOperationByIdAsync(row.SourceId.Value);
                return;
            }

            if (row.SourceType == "SupplierPayment" && row.SourceId.HasValue)
            {
                await ShowSupplierPaymentDetailDialogAsync(row.SourceId.Value);
                return;
            }

            // Supplier credit notes and supplier refunds share one handler, which receives the
            // source type to tell them apart. Any other type, or a missing id, ends silently
            // without a message.
            if ((row.SourceType == "SupplierCreditNote" || row.SourceType == "SupplierRefund") && row.SourceId.HasValue)
                await ShowSupplierCreditSourceAsync(row.SourceType, row.SourceId.Value);
        }
        catch (Exception ex)
        {
            // Any failure from a dialog or lookup is reported to the user rather than propagated
            // to the caller.
            await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
        }
    }

    /// <summary>
    /// Same dispatch as for VAT rows, plus "Refund", which the VAT path does not handle.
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

            // A journal refund is not shown directly; its credit note is opened instead. An
            // unknown refund id opens nothing and shows no message.
            if (entry.SourceType == "Refund" && entry.SourceId.HasValue)
            {
                using var db = new AppDbContext();
                // The context is disposed at the end of this branch, after the dialog has closed.
                var refund = await db.Refunds.FindAsync(entry.SourceId.Value);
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
            await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
        }
    }
    // ══════════════════════════════════════════════════════════════════════════
    // STOCK — MOUVEMENT VERS PIÈCE SOURCE
    // ══════════════════════════════════════════════════════════════════════════
    private async Task OpenStockMovementSourceAsync(StockMovement movement)
    {
        try
        {
            // Order sets priority: a movement carrying several source keys opens the first one
            // tested here, so reordering changes which document is shown.
            if (movement.MiscOperationId.HasValue)
            {
                await viewModel.SelectNavCommand.ExecuteAsync("12");
                await viewModel.MiscOperations.OpenOperationByIdAsync(movement.MiscOperationId.Value);
                return;
            }

            if (movement.PurchaseReceptionId.HasValue)
            {
                await ShowPurchaseReceptionDetailsAsync(movement.PurchaseReceptionId.Value);
                return;
            }

            if (movement.SupplierCreditNoteId.HasValue)
            {
                var reloadSupplierCn = await ShowSupplierCreditNoteDetailDialogAsync(movement.SupplierCreditNoteId.Value);
                // Lists are reloaded only when the dialog reports a change.
                if (reloadSupplierCn)
                {
                    await viewModel.Suppliers.LoadSuppliersAsync();
                    await viewModel.Suppliers.LoadSupplierCreditNotesAsync();
                }
                return;
            }

            // Sales have no dedicated key on the movement, so the sale is found by reference or by
            // date and content.
            if (movement.SourceType == "Sale")
            {
                using var db = new AppDbContext();
                Sale? sale = null;

                // A null reference becomes empty and is trimmed, so a blank or whitespace
                // reference skips the lookup by sale number.
                var reference = (movement.Reference ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(reference))
                {
                    sale = await db.Sales.FirstOrDefaultAsync(s => s.SaleNumber == reference);
                }

                // Fallback when no sale carries the movement's reference: fetch sales within three
                // days either side, e.g. a movement on the 10th loads sales dated 7th to 13th,
                // then take the nearest date whose lines match the movement.
                if (sale == null)
                {
                    var fromDate = movement.MovementDate.Date.AddDays(-3);
                    var toDate = movement.MovementDate.Date.AddDays(3);

                    var candidates = await db.Sales
                        .Where(s => s.SaleDate >= fromDate && s.SaleDate <= toDate)
                        .ToListAsync();

                    sale = candidates
                        .OrderBy(s => Math.Abs((s.SaleDate.Date - movement.MovementDate.Date).TotalDays))
                        .FirstOrDefault(s => KeepStockMovementSourceMatchingService.IsSaleMovement(movement, s));
                }

                if (sale == null)
                {
                    await ShowMessageAsync("Document vente original introuvable.");
                    return;
                }

                var saleEditViewModel = new SaleEditViewModel(movement.ProductId, movement.MovementDate, sale.Id);
                var saleEditWindow = new SaleEditWindow
                {
                    DataContext = saleEditViewModel
                };

                // The window returns true when the sale was changed; the reloads below then
                // refresh every view that sales touch.
                var reloadSaleReception = await saleEditWindow.ShowDialog<bool>(this);
                if (reloadSaleReception)
                {
                    await LoadSalesAsync();
                    await viewModel.Stock.LoadStockOverviewAsync();
                    await viewModel.Stock.LoadStockMovementsAsync();
                    await viewModel.Suppliers.LoadSuppliersAsync();
                    await viewModel.Suppliers.LoadSupplierCreditNotesAsync();
                    await viewModel.Journal.LoadJournalAsync();
                    await viewModel.Stats.LoadStatsAsync();
                }

                return;
            }

            if (movement.SaleCreditNoteId.HasValue)
            {
                // Views are reloaded after this dialog whatever it returns, unlike the other
                // branches.
                await ShowCreditNoteDetailDialogAsync(movement.SaleCreditNoteId.Value);
                await LoadSalesAsync();
                await LoadCreditNotesAsync();
                await viewModel.Suppliers.LoadSuppliersAsync();
                await viewModel.Suppliers.LoadSupplierCreditNotesAsync();
                await viewModel.Journal.LoadJournalAsync();
                await viewModel.Stats.LoadStatsAsync();
                return;
            }

            // Reached when the movement has none of the known keys and is not a sale.
            await ShowMessageAsync("Impossible d'ouvrir document.");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
        }
    }

}
