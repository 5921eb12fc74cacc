/*
 * Builds the main window's view model and connects every dialog, export, picker and navigation
 * callback it and its sub-view-models need to concrete windows and helpers owned by this window.
 * The constructor first prepares the visual tree, then fills a new MainViewModel through one large
 * object initializer. It then assigns the callbacks that initializer leaves out, hooks
 * user-activity tracking to a periodic inactivity check, and assigns the view model as DataContext
 * last. Many lambdas capture both `this`, as dialog owner, and the local view model, so later
 * callbacks can cross modules, for example a refresh that reloads every area after a data reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // The XAML tree must exist before the article columns are built and before any
            // callback can open a dialog owned by this window.
            InitializeComponent();
            InitArticlesColumns();
            WindowState = WindowState.Maximized;

            // Nested blocks such as `Sales = { ... }` have no `new`, so C# assigns into the
            // sub-view-model instances the MainViewModel getters already return. Those properties
            // must therefore be non-null once the MainViewModel constructor has run, or the
            // initializer throws a NullReferenceException.
            var viewModel = new MainViewModel
            {
                ShowAddProductDialogAsync = ShowAddProductDialogAsync,
                ShowEditProductDialogAsync = ShowEditProductDialogAsync,
                ShowCatalogAsync = async () =>
                {
                    // A fresh catalog view model is created on every opening, so the catalog
                    // window never keeps state from an earlier visit.
                    var cat = new Mon_Gestionnaire_Pro.ViewModels.CatalogViewModel();
                    await new CatalogWindow(cat).ShowDialog(this);
                },
                ConfirmAsync = ConfirmAsync,
                ShowSerialNumbersDialogAsync = ShowSerialNumbersDialogAsync,
                ShowMessageAsync = ShowMessageAsync,
                ExportStockPdfAsync = ExportStockPdfAsync,
                ShowStockEntryDialogAsync = ShowStockEntryDialogAsync,
                ShowStockMovementsDialogAsync = ShowStockMovementsDialogAsync,
                PrintBarcodeLabelsCallbackAsync = PrintBarcodeLabelsAsync,
                BackupDatabaseAsync = BackupDatabaseAsync,
                RestoreDatabaseAsync = RestoreDatabaseAsync,
                OpenDataDirectoryAction = Services.BackupService.OpenDataDirectory,
                OpenAboutAsync = ShowAboutDialogAsync,

                Sales =
                {
                    ShowNewSaleDialogAsync = ShowNewSaleDialogAsync,
                    ShowCreateSalesDocumentDialogAsync = ShowCreateSalesDocumentDialogAsync,
                    ShowEditSalesDocumentDialogAsync = ShowEditSalesDocumentDialogAsync,
                    ShowSaleDetailDialogAsync = ShowSaleDetailDialogAsync,
                    ShowSalesDocumentDetailDialogAsync = ShowSalesDocumentDetailDialogAsync,
                    PrintInvoiceCallbackAsync = ExportSaleInvoicePdfAsync,
                    PrintReceiptCallbackAsync = ExportSaleReceiptPdfAsync,
                    PrintSalesDocumentCallbackAsync = ExportSalesDocumentPdfAsync,
                    ShowReturnCreditNoteDialogAsync = ShowReturnCreditNoteDialogAsync,
                    ShowCreditNoteDetailDialogAsync = ShowCreditNoteDetailDialogAsync,
                    PrintCreditNoteInvoiceCallbackAsync = ExportCreditNotePdfAsync,
                    PrintCreditNoteReceiptCallbackAsync = ExportCreditNoteReceiptPdfAsync,
                    ConfirmAsync = ConfirmAsync,
                    ShowMessageAsync = ShowMessageAsync
                },

                Dashboard =
                {
                    ExportFinancialReportCallbackAsync = ExportFinancialReportAsync,
                    ShowAllTopProductsDialogAsync = ShowAllTopProductsDialogAsync,
                    ShowAlertDetailsDialogAsync = ShowAlertDetailsDialogAsync,
                    ShowMessageAsync = ShowMessageAsync
                },

                Purchases =
                {
                    ShowNewOrderDialogAsync = ShowNewOrEditPurchaseOrderDialogAsync,
                    ShowReceiveOrderDialogAsync = ShowReceivePurchaseOrderDialogAsync,
                    ShowOrderDetailsDialogAsync = ShowPurchaseOrderDetailsDialogAsync,
                    ShowSuppliersDialogAsync = ShowSuppliersManagementDialogAsync,
                    PromptCancelOrderAsync = PromptCancelOrderDialogAsync,
                    ExportPurchasesPdfAsync = ExportPurchasesFilteredPdfAsync,
                    ExportSinglePurchasePdfAsync = ExportSinglePurchaseOrderPdfAsync,
                    ShowMessageAsync = ShowMessageAsync,
                    ShowPaySupplierDialogAsync = ShowPaySupplierDialogAsync,
                    Debts =
                    {
                        ShowPaySupplierDialogAsync = ShowPaySupplierDialogAsync,
                        ExportPdfAsync = ExportSupplierDebtsSchedulePdfAsync,
                        ShowMessageAsync = ShowMessageAsync
                    },

                    // Paiements fournisseurs
                    SupplierPayments =
                    {
                        ShowDetailAsync = payment => ShowSupplierPaymentDetailDialogAsync(payment.Id),
                        ExportBonPdfAsync = ExportSupplierPaymentVoucherPdfAsync,
                        ShowMessageAsync = ShowMessageAsync
                    },

                    // Avoirs fournisseurs
                    ShowNewSupplierReturnDialogAsync =
                        () => ShowSupplierReturnDialogAsync(),
                    SupplierReturns =
                    {
                        ShowDetailAsync = r => ShowSupplierReturnDetailDialogAsync(r.Id),
                        ShowCreditNoteDialogAsync = r => ShowSupplierCreditNoteDialogAsync(r.Id),
                        ShowRefundDialogAsync = supplierId => ShowSupplierRefundDialogAsync(supplierId),
                        ConfirmAsync = ConfirmAsync,
                        ShowMessageAsync = ShowMessageAsync,
                        ExportBonPdfAsync = ExportSupplierReturnVoucherPdfAsync,
                        ExportListPdfAsync = ExportSupplierReturnsListPdfAsync
                    }
                },

                Suppliers =
                {
                    ShowPaySupplierDialogAsync = ShowPaySupplierDialogAsync
                },

                // Produits et stock
                Stock =
                {
                    ShowAddProductDialogAsync = ShowAddProductDialogAsync,
                    OpenWarehousesAsync = () =>
                        new WarehousesWindow(new Mon_Gestionnaire_Pro.ViewModels.WarehousesViewModel())
                            .ShowDialog(this),
                    ShowEditProductDialogAsync = ShowEditProductDialogAsync,
                    ShowSerialNumbersDialogAsync = ShowSerialNumbersDialogAsync,
                    ConfirmAsync = ConfirmAsync,
                    ShowMessageAsync = ShowMessageAsync,
                    ShowSupplierReturnDialogAsync =
                        product => ShowSupplierReturnDialogAsync(product.Id),
                    ShowScrapDialogAsync = product => ShowScrapDialogAsync(product.Id),
                    ExportStockPdfAsync = ExportStockPdfAsync,
                    ShowAdjustmentDialogAsync = ShowStockAdjustmentDialogAsync,
                    ShowStockCardAsync = ShowStockCardDialogAsync,
                    Movements =
                    {
                        ShowSourceAsync = OpenStockMovementSourceAsync,
                        ShowStockCardAsync = ShowStockCardDialogAsync,
                        ShowStockControlAsync = ShowStockControlDialogAsync,
                        ShowMessageAsync = ShowMessageAsync
                    },

                    // Inventaires physiques
                    Inventories =
                    {
                        ShowNewInventoryDialogAsync = ShowNewInventoryDialogAsync,
                        ShowCountDialogAsync = count => ShowInventoryCountDialogAsync(count.Id),
                        ConfirmAsync = ConfirmAsync,
                        ShowMessageAsync = ShowMessageAsync,
                        ExportCountSheetAsync = ExportInventoryCountSheetPdfAsync,
                        ExportGapReportAsync = ExportInventoryGapReportPdfAsync
                    },

                    // Péremptions et lots
                    Expiries =
                    {
                        AskReasonAsync = async question =>
                        {
                            // The question from the view model is wrapped into a fixed title and
                            // prompt. The dialog's string result, or null when the user closes it
                            // without answering, goes back unchanged to the caller, which decides
                            // what an empty reason means.
                            var win = new TextPromptWindow(
                                "Retirer du stock (périmé)",
                                $"{question} Indiquez le motif (obligatoire).",
                                "Ex. : contrôle du rayon frais");
                            // `ShowDialog<string?>` makes the window modal over this one and
                            // completes only when the prompt closes.
                            return await win.ShowDialog<string?>(this);
                        },
                        RequestAdminAuthorizationAsync = async reason =>
                        {
                            // The reason typed earlier is shown in the authorization title so the
                            // approver sees why removal is requested. A null User result means no
                            // authorization was given.
                            var win = new AdminAuthorizationWindow(
                                $"Retrait de produits périmés — {reason}");
                            return await win.ShowDialog<User?>(this);
                        },
                        ShowTraceAsync = async numero =>
                        {
                            // The lot trace window gets the same Excel save picker as the expiry
                            // export, so both ask for a save location in the same way.
                            var win = new LotTraceWindow(numero, PickExcelSavePathAsync);
                            await win.ShowDialog(this);
                        },
                        ExportExcelAsync = async rows =>
                        {
                            // The default file name carries today's date, for example
                            // `peremptions_20250131.xlsx` when the export runs on 31 January 2025.
                            var path = await PickExcelSavePathAsync(
                                $"peremptions_{DateTime.Now:yyyyMMdd}.xlsx");
                            // A null path means the user cancelled the picker, so nothing is
                            // written and no message is shown.
                            if (path == null)
                                return;
                            try
                            {
                                // Any exception from writing the workbook is caught below and
                                // shown as a message, so a locked or unwritable file does not
                                // escape the callback.
                                LotExportService.ExportLotsExcel(rows, path);
                                await ShowMessageAsync($"Export enregistré : {path}");
                            }
                            catch (Exception ex)
                            {
                                await ShowMessageAsync($"Export impossible : {ex.Message}");
                            }
                        },
                        ExportPdfAsync = async rows =>
                            await FileService.SaveAndOpenPdfAsync(
                                this,
                                $"peremptions_{DateTime.Now:yyyyMMdd}.pdf",
                                p => LotExportService.ExportLotsPdf(rows, p),
                                ShowMessageAsync),
                        PrintLabelsAsync = async rows =>
                        {
                            // The context is created outside the try and disposed in the finally,
                            // so it is released even when building labels or saving the PDF
                            // throws.
                            var db = new AppDbContext();
                            List<BarcodeService.LabelItem> labels;
                            try
                            {
                                labels = new List<BarcodeService.LabelItem>();
                                foreach (var r in rows)
                                {
                                    // Rows whose product no longer exists are skipped, so the
                                    // label sheet can hold fewer entries than there were rows.
                                    var p = db.Products.Find(r.ProductId);
                                    if (p == null)
                                        continue;
                                    var v = db.ProductVariants.Find(r.VariantId);
                                    // Label counts must be integers. A whole quantity such as 12.0
                                    // prints 12 labels, while a fractional one such as 2.5 kg
                                    // prints a single label rather than a rounded count.
                                    int qty = r.Quantity == decimal.Truncate(r.Quantity)
                                        ? (int)r.Quantity
                                        : 1;
                                    // A variant label is used only when the variant row was found
                                    // and the product is flagged as having variants; otherwise the
                                    // product-level label applies.
                                    var item = v != null && p.HasVariants
                                        ? BarcodeService.LabelItem.ForVariant(p, v, qty)
                                        : BarcodeService.LabelItem.ForProduct(p, qty);
                                    // The `with` expression produces a copy of the label record
                                    // with only Extra replaced, adding the lot number and expiry
                                    // date under the barcode.
                                    labels.Add(item with
                                    {
                                        Extra = $"Lot {r.Numero} — péremption {r.ExpirationDisplay}"
                                    });
                                }
                                // The PDF is generated from the complete list after the loop,
                                // still inside the try, so the database context stays open until
                                // saving ends.
                                await FileService.SaveAndOpenPdfAsync(
                                    this,
                                    $"etiquettes_lots_{DateTime.Now:yyyyMMdd}.pdf",
                                    path => BarcodeService.GenerateBarcodeLabelsPdf(labels, path),
                                    ShowMessageAsync);
                            }
                            finally
                            {
                                db.Dispose();
                            }
                        }
                    }
                },

                // Paramètres
                Settings =
                {
                    PickLogoFileCallback = PickLogoFileAsync,
                    ShowAddOrEditUserDialogAsync = ShowAddOrEditUserDialogAsync,
                    ShowPosQuickAuthConfigDialogAsync = ShowPosQuickAuthConfigDialogAsync,
                    ShowPricingPromotionsDialogAsync = async () =>
                        await new PosPricingPromotionsWindow().ShowDialog<bool>(this),
                    ShowChangePasswordDialogAsync = ShowChangePasswordDialogAsync,
                    OpenHelpCenterAction = () => ShowHelpCenter(),
                    ShowTermsAsync = () => new TermsWindow().ShowDialog(this)
                },
                ShowMyPreferencesAsync = () =>
                    new MyPreferencesWindow(new Mon_Gestionnaire_Pro.ViewModels.MyPreferencesViewModel())
                        .ShowDialog(this)
            };

            // Liens vers les Paramètres depuis l'aide : ouvre la section
            // Paramètres sur l'onglet demandé.
            MarkdownPresenter.SettingsLinkClicked = tab =>
            {
                // The static presenter hook reads DataContext at click time, not at construction,
                // so links do nothing until the view model is assigned at the end of the
                // constructor, and nothing for users without settings access.
                if (DataContext is not MainViewModel main || !main.CanAccessSettings)
                    return;

                // The "Soutien" tab is reached through its own navigation entry, so it returns
                // early and skips the settings tab selection below.
                if (tab == "Soutien")
                {
                    main.SelectNavCommand.Execute("11");
                    Activate();
                    return;
                }

                // Navigation to the settings section runs first, and the tab change is posted at
                // Background priority, so it runs only after the dispatcher has processed
                // higher-priority pending work such as the navigation.
                main.SelectNavCommand.Execute("3");
                Dispatcher.UIThread.Post(
                    () => main.Settings.SelectTabCommand.Execute(tab),
                    DispatcherPriority.Background);
                Activate();
            };
            // These settings callbacks are set after the initializer, on the same Settings
            // instance the initializer filled.
            viewModel.Settings.ShowAutoBackupConfigDialogAsync = ShowAutoBackupConfigDialogAsync;
            viewModel.Settings.ConfirmAsync = ConfirmAsync;
            viewModel.Settings.ShowMessageAsync = ShowMessageAsync;

            // Callbacks transmises à l'onglet "Sauvegarde"
            viewModel.Settings.RunBackupNowAsync = BackupDatabaseAsync;
            viewModel.Settings.RunRestoreBackupAsync = RestoreDatabaseAsync;
            // Every module is reloaded in sequence after a data reset. The four synchronous loads
            // run first, then each awaited reload finishes before the next begins, with accounting
            // refreshed last as the comment below explains. The commissioning handler further down
            // calls this same delegate.
            viewModel.Settings.RefreshAfterDataResetAsync = async () =>
            {
                viewModel.LoadProducts();
                viewModel.Sales.LoadSales();
                viewModel.Purchases.LoadPurchases();
                viewModel.POS.ReloadProducts();
                await viewModel.Stock.ReloadAllAsync();
                await viewModel.Customers.LoadAllDataAsync();
                await viewModel.Suppliers.LoadSuppliersAsync();
                await viewModel.Cash.LoadDataAsync();
                await viewModel.Dashboard.LoadDashboardAsync();
                // La RAN vient d'être recréée : écritures, lignes et journal de
                // validation n'existent plus, il faut repeindre la comptabilité.
                await viewModel.Accounting.RefreshAllDataAsync();
            };

            // Clients et relances de créances
            viewModel.Customers.ShowAddEditCustomerDialogAsync = ShowAddOrEditCustomerDialogAsync;
            // Customer dialogs and exports go to window methods. The customer screen itself only
            // receives delegates and never opens windows directly.
            viewModel.Customers.ShowCustomerDetailDialogAsync = ShowCustomerDetailDialogAsync;
            viewModel.Customers.ShowCustomerPaymentDialogAsync = ShowCustomerPaymentDialogAsync;
            viewModel.Customers.ShowReceiptSuccessDialogAsync = ShowReceiptSuccessDialogAsync;
            viewModel.Customers.ExportCustomerStatementPdfAsync = ExportCustomerStatementPdfAsync;
            viewModel.Customers.ExportCustomersListPdfAsync = ExportCustomersListPdfAsync;
            viewModel.Customers.ConfirmAsync = ConfirmAsync;
            viewModel.Customers.ShowMessageAsync = ShowMessageAsync;
            // A new reminders view model is created on every opening, so the reminders window
            // always starts from freshly loaded data.
            viewModel.Customers.OpenRemindersAsync = () =>
                new CustomerRemindersWindow(new CustomerRemindersViewModel()).ShowDialog(this);

            // Statistiques vendeur (SEC-1 : scoping par rôle)
            viewModel.Sales.OpenSellerPerformanceAsync = () =>
                new SellerPerformanceWindow(new SellerPerformanceViewModel()).ShowDialog(this);

            // Fournisseurs et liens croisés vers achats/commandes
            viewModel.Suppliers.ShowAddEditSupplierDialogAsync = ShowAddSupplierDialogAsync;
            viewModel.Suppliers.ConfirmAsync = ConfirmAsync;
            viewModel.Suppliers.ShowMessageAsync = ShowMessageAsync;
            viewModel.Suppliers.ShowOrderDetailsAsync = ShowPurchaseOrderDetailsDialogAsync;
            // Creating an order from a supplier screen reuses the purchases dialog through a
            // supplier-specific entry point.
            viewModel.Suppliers.CreatePurchaseOrderAsync = ShowNewOrderForSupplierAsync;
            viewModel.Suppliers.ShowSupplierDetailsAsync = ShowSupplierDetailsDialogAsync;
            // The lambda passes the Suppliers view model so the export can read its current list
            // state at call time.
            viewModel.Suppliers.ExportPdfAsync = () => ExportSuppliersPdfAsync(viewModel.Suppliers);
            viewModel.Suppliers.CopyToClipboardAsync = CopyTextToClipboardAsync;
            viewModel.Suppliers.OpenEmailClientAsync = OpenEmailClientAsync;
            // Both navigation callbacks clear or set the supplier filter and reset status and date
            // filters before switching the tab, so the Purchases screen opens already filtered.
            // The flag is used one way here: true shows late orders only, false shows open orders
            // only.
            viewModel.Suppliers.NavigateToPurchases = late =>
            {
                viewModel.Purchases.SelectedSupplierId = null;
                viewModel.Purchases.SelectedStatusIndex = 0;
                viewModel.Purchases.OpenOrdersOnly = !late;
                viewModel.Purchases.LateOrdersOnly = late;
                viewModel.Purchases.SelectedDateRangeIndex = 4;
                viewModel.SelectedNavIndex = 4; // Achats
            };
            // Unlike the callback above, this one pins a single supplier and turns off both the
            // open-only and the late-only flags, so every order of that supplier is listed.
            viewModel.Suppliers.NavigateToSupplierOrders = supplierId =>
            {
                viewModel.Purchases.SelectedSupplierId = supplierId;
                viewModel.Purchases.SelectedStatusIndex = 0;
                viewModel.Purchases.OpenOrdersOnly = false;
                viewModel.Purchases.LateOrdersOnly = false;
                viewModel.Purchases.SelectedDateRangeIndex = 4;
                viewModel.SelectedNavIndex = 4; // Achats
            };

            // Point de vente : ajout client et confirmations
            viewModel.POS.ShowAddCustomerDialogAsync = async () =>
            {
                // A null Customer result means the dialog was closed without creating a customer.
                var dialog = new AddCustomerWindow(new AddCustomerViewModel());
                return await dialog.ShowDialog<Customer?>(this);
            };
            viewModel.POS.ConfirmAsync = ConfirmAsync;
            viewModel.POS.ShowMessageAsync = ShowMessageAsync;
            // The same POS view model instance is passed to every NewSaleWindow opened from here,
            // so its state carries over from one opening to the next.
            viewModel.ShowPOSAsync = () => new NewSaleWindow(viewModel.POS).ShowDialog(this);

            // Caisse
            viewModel.Cash.ShowOpenSessionDialogAsync = ShowOpenSessionDialogAsync;
            viewModel.Cash.ShowCloseSessionDialogAsync = ShowCloseSessionDialogAsync;
            viewModel.Cash.ShowCashMovementDialogAsync = ShowCashMovementDialogAsync;
            viewModel.Cash.ShowCashMovementForSessionDialogAsync = ShowCashMovementForSessionDialogAsync;
            // The dialog receives the session the drop belongs to and returns the recorded
            // CashMovement, or null when the user cancels.
            viewModel.Cash.ShowCashDropDialogAsync = async session =>
            {
                var dialog = new CashDropWindow(session);
                return await dialog.ShowDialog<CashMovement?>(this);
            };
            viewModel.Cash.ShowSessionDetailDialogAsync = ShowCashSessionDetailDialogAsync;
            // The drawer-opening question from the view model is wrapped with a fixed title and
            // hint. A null result is returned as is when the prompt is dismissed.
            viewModel.Cash.PromptReasonAsync = async question =>
            {
                var win = new TextPromptWindow(
                    "Ouverture tiroir-caisse",
                    question,
                    "Motif (ex. rendu monnaie, contrôle fond)");
                return await win.ShowDialog<string?>(this);
            };
            // Cash mode hands the register over to a window method instead of a dialog that
            // returns a value.
            viewModel.Cash.OpenCashModePOSAction = OpenCashModePOS;
            viewModel.Cash.ShowMessageAsync = ShowMessageAsync;

            // Comptabilité
            viewModel.Accounting.OpenWizardDialogAsync = async () =>
            {
                var dialog = new AccountingWizardWindow();
                await dialog.ShowDialog(this);
            };
            viewModel.Accounting.OpenSettingsDialogAsync = async () =>
            {
                var dialog = new AccountingSettingsWindow();
                await dialog.ShowDialog(this);
            };
            viewModel.Accounting.OpenNewEntryDialogAsync = async () =>
            {
                var dialog = new NewJournalEntryWindow();
                await dialog.ShowDialog(this);
            };
            // Les charges sont embarquées dans le module « Opérations Diverses »
            // (écritures comptables équilibrées) : cette action se contente
            // désormais d'amener l'utilisateur sur l'espace concerné.
            viewModel.Accounting.OpenNewExpenseDialogAsync = () => viewModel.SelectNavCommand.ExecuteAsync("12");
            // Expenses no longer have their own dialog: they navigate to section "12", and the
            // miscellaneous operations area is wired by the helper called next.
            WireMiscOperations(viewModel);
            viewModel.Accounting.OpenAddTreasuryAccountDialogAsync = async () =>
            {
                var dialog = new AddTreasuryAccountWindow();
                await dialog.ShowDialog(this);
            };
            viewModel.Accounting.OpenConsistencyDialogAsync = async () =>
            {
                var dialog = new AccountingConsistencyWindow();
                await dialog.ShowDialog(this);
            };
            // The guide opens synchronously in the embedded help centre, so the delegate returns
            // an already completed task.
            viewModel.Accounting.OpenGuideDialogAsync = () =>
            {
                // Guide comptable embarqué — ne doit jamais dépendre d'un accès Internet.
                ShowHelpCenter("07-comptabilite");
                return Task.CompletedTask;
            };

            // Dossier de contrôle comptable — ouvre la fenêtre de consultation.
            viewModel.Accounting.OpenValidationDossierAsync = ShowValidationDossierAsync;

            // Reclassement d'une ligne — ouvre la fenêtre qui
            // prépare le contre-passage + l'écriture corrigée.
            viewModel.Accounting.OpenReclassifyDialogAsync = async line =>
            {
                var dialog = new ReclassifyLineWindow(line);
                await dialog.ShowDialog(this);
            };

            // Déclaration et paiement de TVA.
            viewModel.Accounting.OpenVatPaymentDialogAsync = async () =>
            {
                // The bool result tells the accounting view whether a VAT declaration or payment
                // was saved, so it can decide whether to refresh.
                var dialog = new VatPaymentWindow();
                return await dialog.ShowDialog<bool>(this);
            };

            // Drill-down du radar TVA — ouvre le document source.
            viewModel.Accounting.OpenVatSourceDocumentDialogAsync = async row =>
            {
                // Any failure while opening a source document, such as a missing record, is turned
                // into a message instead of propagating to the VAT view.
                try
                {
                    // Only the listed source types with a non-null SourceId open anything. An
                    // unknown type or a null id matches no case and the call ends quietly.
                    switch (row.SourceType)
                    {
                        // Each case pattern ends with a `when` guard, so `row.SourceId.Value` in
                        // its body is read only after null has been ruled out.
                        case "Sale" when row.SourceId != null:
                            await ShowSaleDetailDialogAsync(row.SourceId.Value);
                            break;
                        case "CreditNote" when row.SourceId != null:
                            await ShowCreditNoteDetailDialogAsync(row.SourceId.Value);
                            break;
                        case "PurchaseReception" when row.SourceId != null:
                            await ShowPurchaseReceptionDetailsAsync(row.SourceId.Value);
                            break;
                        case "PurchaseOrder" when row.SourceId != null:
                            await ShowPurchaseOrderDetailsByIdAsync(row.SourceId.Value);
                            break;
                        case "Expense" when row.SourceId != null:
                            await ShowExpenseDetailDialogAsync(row.SourceId.Value);
                            break;
                        case "MiscOperation" when row.SourceId != null:
                            await viewModel.SelectNavCommand.ExecuteAsync("12");
                            await viewModel.MiscOperations.OpenOperationByIdAsync(row.SourceId.Value);
                            break;
                        case "SupplierPayment" when row.SourceId != null:
                            await ShowSupplierPaymentDetailDialogAsync(row.SourceId.Value);
                            break;
                        // The `when` guard applies to the whole `or` pattern, so both supplier
                        // credit note and supplier refund require an id. The source type string is
                        // passed along so the helper can tell the two apart.
                        case "SupplierCreditNote" or "SupplierRefund" when row.SourceId != null:
                            await ShowSupplierCreditSourceAsync(row.SourceType, row.SourceId.Value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
                }
            };

            // This mirrors the VAT drill-down above for journal entries and adds a Refund case,
            // which the VAT version does not handle.
            viewModel.Accounting.OpenSourceDocumentDialogAsync = async entry =>
            {
                try
                {
                    switch (entry.SourceType)
                    {
                        case "Sale" when entry.SourceId != null:
                            await ShowSaleDetailDialogAsync(entry.SourceId.Value);
                            break;
                        case "CreditNote" when entry.SourceId != null:
                            await ShowCreditNoteDetailDialogAsync(entry.SourceId.Value);
                            break;
                        // The braces give the case its own scope, so the `using var` context is
                        // disposed when the case block ends, after the dialog has closed.
                        case "Refund" when entry.SourceId != null:
                        {
                            // Le remboursement appartient à un avoir : on
                            // remonte à la fiche de l'avoir concerné.
                            using var db = new Data.AppDbContext();
                            // A refund has no detail screen of its own: its parent credit note is
                            // opened. If the refund is not found, nothing opens and no message is
                            // shown.
                            var refund = await db.Refunds.FindAsync(entry.SourceId.Value);
                            if (refund != null)
                                await ShowCreditNoteDetailDialogAsync(refund.CreditNoteId);
                            break;
                        }
                        case "PurchaseReception" when entry.SourceId != null:
                            await ShowPurchaseReceptionDetailsAsync(entry.SourceId.Value);
                            break;
                        case "PurchaseOrder" when entry.SourceId != null:
                            await ShowPurchaseOrderDetailsByIdAsync(entry.SourceId.Value);
                            break;
                        case "Expense" when entry.SourceId != null:
                            await ShowExpenseDetailDialogAsync(entry.SourceId.Value);
                            break;
                        case "MiscOperation" when entry.SourceId != null:
                            await viewModel.SelectNavCommand.ExecuteAsync("12");
                            await viewModel.MiscOperations.OpenOperationByIdAsync(entry.SourceId.Value);
                            break;
                        case "SupplierPayment" when entry.SourceId != null:
                            await ShowSupplierPaymentDetailDialogAsync(entry.SourceId.Value);
                            break;
                        case "SupplierCreditNote" or "SupplierRefund" when entry.SourceId != null:
                            await ShowSupplierCreditSourceAsync(entry.SourceType, entry.SourceId.Value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    await ShowMessageAsync($"Impossible d'ouvrir le document source : {ex.Message}");
                }
            };
            viewModel.Accounting.ConfirmAsync = ConfirmAsync;
            viewModel.Accounting.ShowMessageAsync = ShowMessageAsync;
            // Errors from the operating system when opening an exported file are shown to the user
            // instead of ending the accounting command.
            viewModel.Accounting.OpenFilePathAsync = async path =>
            {
                try
                {
                    FileService.OpenFile(path);
                }
                catch (Exception ex)
                {
                    await ShowMessageAsync($"Impossible d'ouvrir le fichier : {ex.Message}");
                }
            };
            // ----- États et Rapports -----
            // La Bibliothèque gère elle-même les états sauvegardés — seuls restent
            // les actions plateforme (MessageBox, poste de travail, sélecteur de
            // chemin) injectées côté vue.
            viewModel.Reports.ShowMessageAsync = ShowMessageAsync;
            viewModel.Reports.ConfirmAsync = ConfirmAsync;
            viewModel.Reports.OpenFileAsync = OpenReportFileAsync;
            viewModel.Reports.OpenFolder = RevealReportFile;
            viewModel.Reports.SaveAsAsync = SaveReportAsAsync;
            viewModel.Reports.PrintFileAsync = PrintReportFileAsync;
            viewModel.Reports.CopyTextAsync = CopyTextToClipboardAsync;
            // `UseShellExecute` lets the operating system pick the handler registered for the URI
            // scheme, such as a mail client for mailto links.
            viewModel.Reports.OpenUri = uri =>
            {
                // mailto: via le client de messagerie.
                try
                {
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // A failure here is only logged: the reports view gets no error back and the
                    // user sees no message.
                    LoggerService.LogException(ex, "MainWindow - ouverture de la messagerie");
                }
            };
            // Historique des rapports générés.
            viewModel.Reports.ShowAllGeneratedAsync = async () =>
            {
                // The history opens only when a user is logged in. Without a session user the
                // command does nothing.
                var current = CurrentSession.CurrentUser;
                if (current is not null)
                {
                    // The view model gets a factory rather than a context, so it can open a fresh
                    // database context whenever it needs one.
                    var historiqueVm = new GeneratedReportsViewModel(
                        viewModel.Reports, current, () => new AppDbContext());
                    await new GeneratedReportsWindow(historiqueVm).ShowDialog(this);
                }
            };
            // The generic folder picker is shared, and the archive picker below passes its own
            // dialog title.
            viewModel.Settings.PickFolderCallback = PickFolderAsync;

            // Archivage des documents (dossier + signature)
            viewModel.Settings.Documents.PickArchiveFolderCallback =
                () => PickFolderAsync("Choisir le dossier d'archivage des documents");
            viewModel.Settings.Documents.PickSignatureCallback = PickLogoFileAsync;

            // Imports Excel en masse avec contrôle d'erreurs
            var imports = viewModel.Settings.Imports;
            // The import area gets its wizard, detail window, file opener and save picker from
            // this window, while it manages its import batches itself.
            imports.OpenWizardAsync = ShowImportWizardAsync;
            imports.ShowDetailAsync = async detail =>
            {
                await new ImportBatchDetailWindow(detail).ShowDialog(this);
            };
            imports.OpenFileAsync = OpenReportFileAsync;
            imports.PickSaveFileAsync = PickExcelSavePathAsync;
            imports.ConfirmAsync = ConfirmAsync;
            imports.ShowMessageAsync = ShowMessageAsync;
            // After an import, the stock, customer, supplier and dashboard views reload. The async
            // reloads are started without being awaited, so the handler returns before they
            // finish.
            imports.DataChanged += () =>
            {
                // Products, customers and suppliers are the entity types the business screens
                // below send to this import area.
                viewModel.Stock.ReloadAllAsync();
                viewModel.Customers.LoadAllDataAsync();
                viewModel.Suppliers.LoadSuppliersAsync();
                viewModel.Dashboard.LoadDashboard();
            };

            // Mise en service guidée (assistant Go-Live)
            {
                // The inner braces limit the `commissioning` variable to this wiring block.
                var commissioning = viewModel.Settings.Commissioning;
                commissioning.OpenWizardAsync = ShowGoLiveWizardAsync;
                commissioning.OpenParallelAsync = ShowParallelCheckAsync;
                commissioning.ConfirmAsync = ConfirmAsync;
                commissioning.ShowMessageAsync = ShowMessageAsync;
                commissioning.ConfirmWordAsync = async (title, message, word) =>
                {
                    var dialog = new TypedConfirmDialog(title, message, word);
                    return await dialog.ShowDialog<string?>(this);
                };
                commissioning.OpenFileAsync = OpenReportFileAsync;
                commissioning.RestartApplication = RestartApplication;
                // The handler reuses the full post-reset refresh, then also reloads import history
                // and reports, which that refresh does not cover. Errors are logged rather than
                // shown, since an event handler has no caller to report to.
                commissioning.DataChanged += async () =>
                {
                    try
                    {
                        // The null check keeps the handler working if RefreshAfterDataResetAsync
                        // has not been assigned. In this constructor it is set earlier, so the
                        // full refresh runs.
                        if (viewModel.Settings.RefreshAfterDataResetAsync != null)
                            await viewModel.Settings.RefreshAfterDataResetAsync();
                        await imports.LoadAsync();
                        await viewModel.Reports.LoadAsync();
                    }
                    catch (Exception ex) { LoggerService.LogException(ex, "MainWindow - rafraîchissement après mise en service"); }
                };
                // Commissioning state starts loading in the background. The task is discarded, so
                // the constructor does not wait for it.
                _ = commissioning.LoadAsync();
            }
            // The typed-confirmation dialog returns the word the user typed, or null when
            // cancelled. The caller compares it with the expected word.
            viewModel.Settings.ConfirmWordAsync = async (title, message, word) =>
            {
                var dialog = new TypedConfirmDialog(title, message, word);
                return await dialog.ShowDialog<string?>(this);
            };
            viewModel.Settings.PickExternalFolderCallback = async () =>
                await PickFolderAsync("Sélectionner le dossier de sauvegarde externe");
            viewModel.Settings.PickExternalBackupFileCallback = PickBackupFileAsync;

            // Piste d'audit
            viewModel.Settings.Audit.ShowMessageAsync = ShowMessageAsync;
            viewModel.Settings.Audit.SaveFileDialogAsync = PromptSaveFilePathAsync;

            // Vie et santé du système
            viewModel.Settings.SystemHealth.ShowMessageAsync = ShowMessageAsync;
            viewModel.Settings.SystemHealth.SaveFileDialogAsync = PromptSaveFilePathAsync;

            // Sauvegarde cloud automatique
            viewModel.Settings.Cloud.ConfirmAsync = ConfirmAsync;
            viewModel.Settings.Cloud.ShowMessageAsync = ShowMessageAsync;
            // This copies the delegate value, not a reference to the property, so it only works
            // because Settings.ConfirmWordAsync is assigned above. Moving this line earlier would
            // store null.
            viewModel.Settings.Cloud.ConfirmWordAsync = viewModel.Settings.ConfirmWordAsync;
            viewModel.Settings.Cloud.SaveFileDialogAsync = PromptSaveFilePathAsync;

            // Imports Excel en masse branchés sur leur vue depuis les écrans métier
            viewModel.Stock.RequestImportAsync =
                () => viewModel.Settings.Imports.StartImportCommand.ExecuteAsync("Produits");
            // The business screens do not open an import wizard of their own. They route to the
            // Settings import command with the entity name, so every import follows one path.
            viewModel.Suppliers.RequestImportAsync =
                () => viewModel.Settings.Imports.StartImportCommand.ExecuteAsync("Fournisseurs");
            viewModel.Customers.RequestImportAsync =
                () => viewModel.Settings.Imports.StartImportCommand.ExecuteAsync("Clients");

            // Logout requests from the view model, such as a menu action, are handled by the
            // window.
            viewModel.RequestLogoutAction = HandleLogout;

            // Tracking de l'activité utilisateur
            AddHandler(PointerMovedEvent, (_, _) => CurrentSession.RecordActivity(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            // These handlers pass true for handled events, so pointer and key events that a child
            // control has already handled still count as user activity.
            AddHandler(PointerPressedEvent, (_, _) => CurrentSession.RecordActivity(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            AddHandler(KeyDownEvent, (_, _) => CurrentSession.RecordActivity(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);

            // Timer pour vérifier périodiquement l'inactivité
            _inactivityTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // Inactivity is checked every 15 seconds against the configured minutes.
            // AutoLogoutMinutes is read again on each tick, so a changed setting applies without
            // restarting the timer.
            _inactivityTimer.Tick += (_, _) => CurrentSession.CheckInactivity(AppConfig.AutoLogoutMinutes);
            _inactivityTimer.Start();

            // The session raises this event when inactivity is detected, and the window reacts to
            // it through the handler.
            CurrentSession.AutoLogoutTriggered += OnAutoLogoutTriggered;
            // SaveFailed is a static event, so the handler is removed when the window closes.
            // Otherwise the event would keep a reference to this closed window.
            AppConfig.SaveFailed += OnConfigSaveFailed;
            Closed += (_, _) => AppConfig.SaveFailed -= OnConfigSaveFailed;

            // The distribution and persistent views are wired while the view model is complete but
            // not yet bound.
            WireDistribution(viewModel);
            InitializePersistentView(viewModel);

            // DataContext is assigned last, so bindings and the settings-link hook above only ever
            // see a fully wired view model.
            DataContext = viewModel;
        }
    }
}
