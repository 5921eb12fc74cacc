/*
 * Action handlers of the main window for suppliers, purchases, products and sales. Each handler
 * either opens a modal dialog owned by this window or writes a PDF through
 * FileService.SaveAndOpenPdfAsync. For PDFs it passes a suggested file name, a generator lambda
 * that receives the chosen path, and ShowMessageAsync for reporting errors. Handlers that need
 * data open a short-lived AppDbContext and read untracked entities before showing anything.
 * Dialogs that can change data return a bool so the caller can decide whether to refresh. Role
 * checks on CurrentSession.CurrentUser run before a dialog opens, and when no user is logged in
 * the check is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using QuestPDF.Fluent;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Input.Platform;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// The credits flag is true only when a user is logged in and CanViewSupplierCredits is
        /// true, so a missing user exports the list without credit information. The file name
        /// carries the current date in yyyyMMdd form.
        /// </summary>
        private Task ExportSupplierReturnsListPdfAsync(IReadOnlyList<SupplierReturn> returns, string filterName)
        {
            return FileService.SaveAndOpenPdfAsync(this, $"Retours_Fournisseurs_{DateTime.Now:yyyyMMdd}.pdf", path =>
                PdfExportService.GenerateSupplierReturnsListPdf(returns, filterName, CurrentSession.CurrentUser?.CanViewSupplierCredits == true, path), ShowMessageAsync);
        }

        /// <summary>
        /// Resolves the document behind a supplier credit to its supplier return. A credit note
        /// gives its ReturnId directly. Any other sourceType is treated as a received refund and
        /// follows refund, then CreditNote, then ReturnId. If a return is found, its detail dialog
        /// opens; otherwise a text message is shown.
        /// </summary>
        private async Task ShowSupplierCreditSourceAsync(string sourceType, int sourceId)
        {
            // Set only in the refund branch, and only when the refund row exists, so an unknown
            // credit note ends on the generic not-found text.
            string? fallback = null;
            int? returnId;
            await using (var db = new AppDbContext())
            {
                if (sourceType == "SupplierCreditNote")
                {
                    // Projecting to the nullable ReturnId makes FirstOrDefaultAsync yield null
                    // both when no note matches and when the note has no linked return.
                    returnId = await db.SupplierCreditNotes.Where(c => c.Id == sourceId).Select(c => c.ReturnId).FirstOrDefaultAsync();
                }
                else
                {
                    // Supplier and CreditNote are included so that both the ReturnId lookup and
                    // the fallback text are filled from this single untracked query.
                    var refund = await db.SupplierRefundsReceived.AsNoTracking().Include(r => r.Supplier).Include(r => r.CreditNote).FirstOrDefaultAsync(r => r.Id == sourceId);
                    returnId = refund?.CreditNote?.ReturnId;
                    if (refund != null)
                        fallback = $"Remboursement {refund.Numero} du {refund.FormattedDate}\n{refund.Supplier?.Name}\n{refund.FormattedMontant} — {refund.ModeDisplay}, réf. {refund.Reference}";
                }
            }
            // The context has already been disposed here, so the detail dialog and the message run
            // without holding a database connection.
            if (returnId.HasValue)
                await ShowSupplierReturnDetailDialogAsync(returnId.Value);
            else
                await ShowMessageAsync(fallback ?? "Document source introuvable.");
        }

        private Task ExportSupplierPaymentVoucherPdfAsync(SupplierPayment payment)
        {
            return FileService.SaveAndOpenPdfAsync(this, "Bon_Reglement_" + payment.Numero + ".pdf", path =>
                PdfExportService.GenerateSupplierPaymentVoucherPdf(payment, path), ShowMessageAsync);
        }

        private Task ExportExpenseVoucherPdfAsync(Expense expense)
        {
            return FileService.SaveAndOpenPdfAsync(this, "Piece_Depense_" + expense.Numero + ".pdf", path =>
                PdfExportService.GenerateExpenseVoucherPdf(expense, path), ShowMessageAsync);
        }

        private Task ExportSupplierDebtsSchedulePdfAsync(IReadOnlyList<SupplierDebtRow> debts, string? filterName)
        {
            return FileService.SaveAndOpenPdfAsync(this, $"Echeancier_Dettes_{DateTime.Now:yyyyMMdd}.pdf", path =>
                PdfExportService.GenerateSupplierDebtsSchedulePdf(debts, filterName, path), ShowMessageAsync);
        }

        private Task ExportExpensesListPdfAsync(IReadOnlyList<Expense> expenses, string? filterName)
        {
            return FileService.SaveAndOpenPdfAsync(this, $"Liste_Depenses_{DateTime.Now:yyyyMMdd}.pdf", path =>
                PdfExportService.GenerateExpensesListPdf(expenses, filterName, path), ShowMessageAsync);
        }

        /// <summary>
        /// Does nothing when the window has no top level or clipboard, or when the text is null,
        /// empty or whitespace.
        /// </summary>
        private async Task CopyTextToClipboardAsync(string? text)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.Clipboard == null || string.IsNullOrWhiteSpace(text)) return;
            await topLevel.Clipboard.SetTextAsync(text);
        }

        /// <summary>
        /// Shell execution of a mailto URI hands the address to the system's default mail handler.
        /// If the process start throws, the exception message is shown instead of being propagated.
        /// </summary>
        private async Task OpenEmailClientAsync(string email)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:" + email) { UseShellExecute = true }); }
            catch (Exception ex) { await ShowMessageAsync("Impossible d'ouvrir le client de messagerie : " + ex.Message); }
        }

        /// <summary>
        /// The context stays open until the method ends because the view model's export query runs
        /// against it. A using declaration keeps it alive through the save dialog as well.
        /// </summary>
        private async Task ExportSuppliersPdfAsync(SuppliersViewModel vm)
        {
            using var db = new AppDbContext();
            var suppliers = await vm.GetSuppliersForExportAsync(db);
            await FileService.SaveAndOpenPdfAsync(this, $"Fournisseurs_{DateTime.Now:yyyyMMdd_HHmm}.pdf", path =>
                PdfExportService.GenerateSuppliersPdf(suppliers, path), ShowMessageAsync);
        }

        private async Task ExportSupplierProfilePdfAsync(Supplier supplier)
        {
            using var db = new AppDbContext();
            // FirstAsync throws if the supplier was deleted after the caller obtained it. Contacts
            // are included so the profile can list them.
            var entity = await db.Suppliers.AsNoTracking().Include(s => s.Contacts).FirstAsync(s => s.Id == supplier.Id);
            // Only the ten most recent orders by order date are passed to the profile PDF.
            var orders = await db.PurchaseOrders.AsNoTracking()
                .Where(o => o.SupplierId == supplier.Id).OrderByDescending(o => o.DateCommande).Take(10).ToListAsync();
            await FileService.SaveAndOpenPdfAsync(this, $"Fiche_Fournisseur_{entity.Name}_{DateTime.Now:yyyyMMdd}.pdf", path =>
                PdfExportService.GenerateSupplierProfilePdf(entity, orders, path), ShowMessageAsync);
        }

        private async Task<bool> ShowReceivePurchaseOrderDialogAsync(PurchaseOrder order)
        {
            // The view model receives only the order id, so the dialog loads its own copy of the
            // order. The bool it closes with is returned to the caller.
            var dialog = new ReceiveOrderWindow(new ReceiveOrderViewModel(order.Id));
            return await dialog.ShowDialog<bool>(this);
        }

        private async Task ShowPurchaseOrderDetailsDialogAsync(PurchaseOrder order)
        {
            // The detail window's export action is routed back to
            // ExportSinglePurchaseOrderPdfAsync, so the PDF is saved with this window as owner.
            var dialog = new PurchaseDetailsWindow(new PurchaseDetailsViewModel(order.Id)
            {
                ExportPdfCallbackAsync = async ord => await ExportSinglePurchaseOrderPdfAsync(ord)
            });
            await dialog.ShowDialog(this);
        }

        private async Task ShowPurchaseOrderDetailsByIdAsync(int orderId)
        {
            // Same dialog as the order overload, but opened from a bare id, as reception lookups
            // do.
            var dialog = new PurchaseDetailsWindow(new PurchaseDetailsViewModel(orderId)
            {
                ExportPdfCallbackAsync = async ord => await ExportSinglePurchaseOrderPdfAsync(ord)
            });
            await dialog.ShowDialog(this);
        }

        /// <summary>
        /// A reception has no dialog of its own; its parent purchase order is shown instead. A
        /// missing reception shows a message.
        /// </summary>
        private async Task ShowPurchaseReceptionDetailsAsync(int receptionId)
        {
            using var db = new AppDbContext();
            var rec = await db.PurchaseReceptions.AsNoTracking().FirstOrDefaultAsync(r => r.Id == receptionId);
            if (rec != null)
            {
                await ShowPurchaseOrderDetailsByIdAsync(rec.PurchaseOrderId);
                return;
            }
            await ShowMessageAsync("Réception fournisseur introuvable.");
        }

        private async Task ShowSuppliersManagementDialogAsync()
        {
            var dialog = new SuppliersWindow(new SuppliersViewModel());
            await dialog.ShowDialog(this);
        }

        private async Task<string?> PromptCancelOrderDialogAsync(PurchaseOrder order)
        {
            // The dialog is built with the order number only. Its string result is returned, and
            // null comes back when the dialog closes without a result.
            var dialog = new CancelOrderDialog(order.Numero);
            return await dialog.ShowDialog<string?>(this);
        }

        private async Task ExportPurchasesFilteredPdfAsync(IReadOnlyList<PurchaseOrder> orders)
        {
            var fileName = $"Journal_Achats_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
            await FileService.SaveAndOpenPdfAsync(this, fileName, path =>
            {
                // The orders are copied into a List inside the lambda, so the copy is made only
                // once a path has been chosen.
                var list = orders.ToList();
                PdfExportService.GeneratePurchasesPdf(list, path);
            }, ShowMessageAsync);
        }

        private async Task ExportSinglePurchaseOrderPdfAsync(PurchaseOrder order)
        {
            var fileName = $"Bon_Commande_{order.Numero}_{DateTime.Now:yyyyMMdd}.pdf";
            await FileService.SaveAndOpenPdfAsync(this, fileName, path =>
            {
                PdfExportService.GeneratePurchaseOrderPdf(order, path);
            }, ShowMessageAsync);
        }
        /// <summary>
        /// Opens the product form in create mode. Users whose role fails ProductService.CanEdit get
        /// a message and false, which tells the caller nothing changed.
        /// </summary>
        private async Task<bool> ShowAddProductDialogAsync()
        {
            var currentUser = CurrentSession.CurrentUser;
            if (currentUser != null && !ProductService.CanEdit(currentUser))
            {
                await ShowMessageAsync("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
                return false;
            }

            var dialog = new AddProductWindow();
            dialog.DataContext = new AddProductViewModel();
            return await dialog.ShowDialog<bool>(this);
        }

        private async Task<bool> ShowEditProductDialogAsync(Product product)
        {
            var currentUser = CurrentSession.CurrentUser;
            if (currentUser != null && !ProductService.CanEdit(currentUser))
            {
                await ShowMessageAsync("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
                return false;
            }

            var dialog = new AddProductWindow();
            // Passing the product puts the same form into edit mode; the bool result follows the
            // same convention as creation.
            dialog.DataContext = new AddProductViewModel(product);
            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// Shows the serial numbers of a product. The dialog's return, scrap and trace actions call
        /// back into this window.
        /// </summary>
        private async Task ShowSerialNumbersDialogAsync(Product product)
        {
            var dialog = new SerialNumbersWindow();
            dialog.DataContext = new SerialNumbersViewModel(product)
            {
                ReturnToSupplierCallbackAsync = async ids =>
                {
                    using var db = new AppDbContext();
                    // The serial is reloaded from a fresh context, limited to this product and the
                    // selected ids. Only the first match is processed.
                    var fresh = await db.SerialNumbers.FirstOrDefaultAsync(s => s.ProductId == product.Id && ids.Contains(s.Id));
                    // False when no matching serial remains, so the dialog treats the action as
                    // not done.
                    if (fresh == null) return false;
                    // Delegates to the single-serial return, which opens the supplier return
                    // dialog preset to this serial.
                    return await ReturnSingleSerialToSupplierAsync(fresh);
                },
                ScrapCallbackAsync = async ids =>
                {
                    using var db = new AppDbContext();
                    var fresh = await db.SerialNumbers.FirstOrDefaultAsync(s => s.ProductId == product.Id && ids.Contains(s.Id));
                    if (fresh == null) return false;
                    return await ScrapSingleSerialAsync(fresh);
                },
                TraceCallback = async numero =>
                {
                    // The lineage of the number opens as navigation in the main shell: the report
                    // « Traçabilité d'un numéro de série » (S4) on that number.
                    MainViewModel? mainVm = (this as Avalonia.StyledElement)?.DataContext as MainViewModel;
                    // Only navigates when the window's DataContext is the main view model;
                    // otherwise the trace request is ignored.
                    if (mainVm != null)
                        await mainVm.OpenReportAsync("S4", filters: new() { ["serial"] = numero });
                }
            };
            await dialog.ShowDialog(this);
        }

        /// <summary>Retour fournisseur d'un seul article à numéro de série.</summary>
        private Task<bool> ReturnSingleSerialToSupplierAsync(SerialNumber serial)
            => ShowSupplierReturnDialogAsync(serial.ProductId, null, new[] { serial.Id });

        /// <summary>Mise au rebut d'un seul article à numéro de série.</summary>
        private Task<bool> ScrapSingleSerialAsync(SerialNumber serial)
            => ShowScrapDialogAsync(serial.ProductId, new[] { serial.Id });

        /// <summary>
        /// Same guard pattern as the product dialogs, based on CanEnterStock; a refused user gets
        /// false without the dialog opening.
        /// </summary>
        private async Task<bool> ShowStockEntryDialogAsync(Product product)
        {
            // Garde-fou UI : l'action Entrée de stock ne s'ouvre pas pour un profil
            // sans droit d'enregistrement.
            if (CurrentSession.CurrentUser != null && !CurrentSession.CurrentUser.CanEnterStock)
            {
                await ShowMessageAsync("Votre profil ne vous autorise pas à enregistrer une entrée de stock.");
                return false;
            }
            var dialog = new StockEntryWindow();
            dialog.DataContext = new StockEntryViewModel(product);
            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>Ouvre la fiche de stock de l'article.</summary>
        private Task ShowStockMovementsDialogAsync(Product product) => ShowStockCardDialogAsync(product.Id);

        /// <summary>
        /// Builds barcode labels for one product or, when product is null, for every product
        /// currently in the main view model. There are three cases: a selected variant of this
        /// product gives one label, a product with variants asks for quantities, and anything else
        /// uses BarcodeService.LabelsFor.
        /// </summary>
        private async Task PrintBarcodeLabelsAsync(Product? product)
        {
            // Without the main view model there is no product list or variant map, so nothing is
            // printed.
            if (DataContext is not MainViewModel vm) return;
            var list = product == null
                ? vm.Products.ToList()
                : new List<Product> { product };
            if (list.Count == 0)
            {
                await ShowMessageAsync("Aucun article sélectionné ou disponible pour générer des étiquettes.");
                return;
            }

            // Une variante sélectionnée → 1 étiquette propre à la variante. Article à
            // variantes : choix des quantités par déclinaison active, hors variante par
            // défaut sans libellé.
            var selectedVariant = vm.SelectedRow?.Variant;
            List<BarcodeService.LabelItem> labels;
            // The variant must belong to the product being printed; a selection on another row
            // falls through to the other cases.
            if (product != null && selectedVariant != null
                && selectedVariant.ProductId == product.Id)
            {
                labels = new List<BarcodeService.LabelItem>
                {
                    BarcodeService.LabelItem.ForVariant(product, selectedVariant, 1)
                };
            }
            else if (product != null && product.HasVariants
                     && vm.VariantsByProduct.TryGetValue(product.Id, out var allVariants))
            {
                // Archived variants are dropped, and so is the default variant unless it has a
                // label. Example: a default variant with no label, Red, and archived Blue leave
                // only Red.
                var pickable = allVariants.Where(v => !v.IsArchived && (!v.IsDefault || !string.IsNullOrEmpty(v.Libelle))).ToList();
                var labelDialog = new LabelQuantitiesWindow(product, pickable);
                var userLabels = await labelDialog.ShowDialog<List<BarcodeService.LabelItem>?>(this);
                // A null result means the dialog was cancelled, so the method returns without a
                // message; an empty list means nothing was requested.
                if (userLabels == null) return; // annulé
                if (userLabels.Count == 0)
                {
                    await ShowMessageAsync("Aucune étiquette demandée.");
                    return;
                }
                labels = userLabels;
            }
            else
            {
                labels = BarcodeService.LabelsFor(list, vm.VariantsByProduct);
            }

            // An all-stock print gets a generic name. A single product uses the selected variant's
            // reference when one exists, else the product reference.
            var fileName = product == null
                ? $"etiquettes_stock_{DateTime.Now:yyyyMMdd}.pdf"
                : $"etiquettes_{selectedVariant?.Reference ?? product.Reference}_{DateTime.Now:yyyyMMdd}.pdf";

            await FileService.SaveAndOpenPdfAsync(this, fileName, path =>
                BarcodeService.GenerateBarcodeLabelsPdf(labels, path),
                ShowMessageAsync);
        }
        private async Task<bool> ShowCreateSalesDocumentDialogAsync(string? docType = null)
        {
            // When a document is created, the window is given a share action that prepares it and
            // opens sharing on the WhatsApp channel.
            return await CreateSalesDocumentWindow.ShowDialogAsync(this, docType, CurrentSession.CurrentUser,
                doc => ShowDocumentShareAsync(() => Services.Documents.DocumentShareService.PrepareSalesDocument(doc), "WhatsApp"));
        }

        private async Task<bool> ShowEditSalesDocumentDialogAsync(int documentId)
        {
            return await CreateSalesDocumentWindow.ShowEditDialogAsync(this, documentId, CurrentSession.CurrentUser);
        }

        /// <summary>
        /// Opens the sale entry dialog and reports whether sales data changed.
        /// </summary>
        private async Task<bool> ShowNewSaleDialogAsync()
        {
            var vm = new NewSaleViewModel();
            bool changed = false;
            // A sale completed inside the dialog sets changed and notifies the main view model on
            // the UI thread, whichever thread raises the event.
            vm.SaleCompleted += _ =>
            {
                changed = true;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    (DataContext as MainViewModel)?.NotifySaleCompleted();
                });
            };
            vm.SalesDataChanged += () =>
            {
                changed = true;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    (DataContext as MainViewModel)?.NotifySalesDataChanged();
                });
            };
            var dialog = new NewSaleWindow(vm);
            var result = await dialog.ShowDialog<bool>(this);
            // True if the dialog closed with true or if any sale or data change event fired, so a
            // cancel after a completed sale still triggers a refresh.
            return result || changed;
        }

        private async Task ExportSaleInvoicePdfAsync(Sale sale)
        {
            var fileName = $"facture_{sale.NumeroDisplay}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
            await FileService.SaveAndOpenPdfAsync(this, fileName, path =>
            {
                PdfExportService.GenerateSaleInvoicePdf(sale, path);
            }, ShowMessageAsync);
        }

        private async Task ExportSaleReceiptPdfAsync(Sale sale)
        {
            var fileName = $"ticket_{sale.NumeroDisplay}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
            await FileService.SaveAndOpenPdfAsync(this, fileName, path =>
            {
                PdfExportService.GenerateReceiptPdf(sale, path);
            }, ShowMessageAsync);
        }

        private async Task ExportSalesDocumentPdfAsync(SalesDocument doc)
        {
            // Maps the document type to a file prefix; any other type falls back to "document".
            // Example: a "Devis" numbered D12 becomes devis_D12 followed by the date and time.
            var fileNameBase = doc.TypeDocument switch
            {
                "Devis" => "devis",
                "Facture proforma" => "proforma",
                "Bon de livraison" => "bon_livraison",
                _ => "document"
            };
            var fileName = $"{fileNameBase}_{doc.Numero}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
            await FileService.SaveAndOpenPdfAsync(this, fileName, path =>
            {
                PdfExportService.GenerateSalesDocumentPdf(doc, path);
            }, ShowMessageAsync);
        }

        /// <summary>
        /// Wires the detail dialog's actions to this window before showing it. Export and send use
        /// the document entity loaded by the view model, and send also uses the document language.
        /// </summary>
        private async Task<bool> ShowSalesDocumentDetailDialogAsync(int documentId)
        {
            var vm = new SalesDocumentDetailViewModel(documentId);
            var mainVm = (this as Avalonia.StyledElement)?.DataContext as MainViewModel;
            vm.ExportPdfAsync = () => ExportSalesDocumentPdfAsync(vm.DocumentEntity);
            vm.SendAsync = (channel) => mainVm != null ? ShowDocumentShareAsync(() => Services.Documents.DocumentShareService.PrepareSalesDocument(vm.DocumentEntity, vm.DocumentLanguage), channel) : null!;
            // Edit, convert-to-invoice and validate-draft are wired only when the main view model
            // is available, because convert and validate run through its Sales part.
            if (mainVm != null)
            {
                vm.EditDocumentCallbackAsync = doc => CreateSalesDocumentWindow.ShowEditDialogAsync(this, doc.Id, CurrentSession.CurrentUser);
                vm.ConvertToInvoiceCallbackAsync = doc => mainVm.Sales.ConvertDocumentCoreAsync(doc, "Facture de vente");
                vm.ValidateDraftCallbackAsync = doc => mainVm.Sales.ValidateDraftCoreAsync(doc);
            }
            var dialog = new SalesDocumentDetailWindow { DataContext = vm };
            // Closing from the view model passes its result to the dialog, and that bool becomes
            // the method's return value.
            vm.RequestClose = (result) => dialog.Close(result);
            var result = await dialog.ShowDialog<bool>(this);
            return result;
        }
    }
}
