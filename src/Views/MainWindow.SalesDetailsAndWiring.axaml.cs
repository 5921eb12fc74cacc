/*
 * Opens the detail dialogs for sales documents, sales and credit notes, and wires the main view
 * model's cross-section callbacks. Each dialog is built from a view model created with only the
 * record id, after a quick no-tracking query confirms the record exists. Before opening, the code
 * attaches the view model's PDF export, share and edit delegates to the PDF, file and share
 * services. A sale that has a linked "Facture de vente" document opens the document dialog instead
 * of the sale dialog. Initialization hooks help-panel buttons and startup tasks, and sets the
 * delegates other sections call for data refresh, navigation and imports.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Documents;
using System;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Data;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    // --- TOUTES LES LOGIQUES ONGLET PAR ONGLET ---

    private async Task OpenSalesDocumentDetailAsync(int documentId)
    {
        // Errors from loading, view model construction or the dialog are logged and shown to the
        // user as a message instead of propagating.
        try
        {
            using var db = new AppDbContext();
            // The loaded entity only confirms that the id exists; the view model receives just the
            // id.
            var doc = await db.SalesDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == documentId);
            if (doc is null)
            {
                LoggerService.LogWarning($"Document de vente introuvable pour l'ouverture du détail : documentId={documentId}");
                await ShowMessageAsync("Document introuvable.");
                return;
            }

            var vm = new SalesDocumentDetailViewModel(documentId);
            var dialog = new SalesDocumentDetailWindow { DataContext = vm };
            // The callbacks are set only when the window's DataContext is a MainViewModel;
            // otherwise the dialog opens without export, share, edit or RequestClose hooks.
            if (this.DataContext is MainViewModel mainVm)
            {
                vm.ExportPdfAsync = async () =>
                {
                    // Picks the file prefix from the document type. For example, a "Devis"
                    // numbered DV-12 gives "devis_DV-12_yyyyMMdd.pdf". Any other type, including
                    // "Facture de vente", falls back to "document".
                    string prefix = vm.DocumentEntity.TypeDocument switch
                    {
                        "Devis" => "devis",
                        "Facture proforma" => "proforma",
                        "Bon de livraison" => "bon_livraison",
                        _ => "document"
                    };
                    string defaultName = $"{prefix}_{vm.DocumentEntity.Numero}_{DateTime.Now:yyyyMMdd}.pdf";
                    // The lambda reads vm.DocumentEntity and vm.DocumentLanguage when the export
                    // runs, so the PDF reflects the entity and language at the time of the click.
                    await FileService.SaveAndOpenPdfAsync(this, defaultName, path =>
                        PdfExportService.GenerateSalesDocumentPdf(vm.DocumentEntity, path, vm.DocumentLanguage), ShowMessageAsync);
                };

                // Envoi email / WhatsApp du document ouvert.
                vm.SendAsync = channel => ShowDocumentShareAsync(
                    () => DocumentShareService.PrepareSalesDocument(vm.DocumentEntity, vm.DocumentLanguage),
                    channel);

                // Edit, convert and validate delegate to the Sales section's core methods.
                // Conversion always targets "Facture de vente", the same type string
                // ShowSaleDetailDialogAsync searches for.
                vm.EditDocumentCallbackAsync = d => mainVm.Sales.EditSalesDocumentCoreAsync(d);
                vm.ConvertToInvoiceCallbackAsync = d => mainVm.Sales.ConvertDocumentCoreAsync(d, "Facture de vente");
                vm.ValidateDraftCallbackAsync = d => mainVm.Sales.ValidateDraftCoreAsync(d);
                // Closes the dialog with the changed flag as its result; the ShowDialog call below
                // does not read that result.
                vm.RequestClose = changed => dialog.Close(changed);
            }

            await dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, $"OpenSalesDocumentDetailAsync documentId={documentId}");
            await ShowMessageAsync($"Impossible d'ouvrir le document de vente.\n\nDétail : {ex.Message}");
        }
    }

    private async Task ShowSaleDetailDialogAsync(int saleId)
    {
        try
        {
            using var db = new AppDbContext();
            // A validated invoice document carries the number of the sale it created.
            var saleNumero = await db.Sales.AsNoTracking().Where(s => s.Id == saleId).Select(s => s.Numero).FirstOrDefaultAsync();
            // The link is found by equal Numero and the invoice type string; if several documents
            // match, the first one returned is used.
            var documentId = await db.SalesDocuments.AsNoTracking()
                .Where(d => d.Numero == saleNumero && d.TypeDocument == "Facture de vente")
                .Select(d => (int?)d.Id).FirstOrDefaultAsync();
            if (documentId is int linkedDocumentId)
            {
                // The sales document linked to this sale takes over the detail view, so only the
                // document window opens and the plain sale window is skipped.
                await OpenSalesDocumentDetailAsync(linkedDocumentId);
                return;
            }

            // Customer is included, but this load only serves as an existence check before the
            // id-based view model is built.
            var sale = await db.Sales.AsNoTracking().Include(s => s.Customer).FirstOrDefaultAsync(s => s.Id == saleId);
            if (sale is null)
            {
                LoggerService.LogWarning($"Vente introuvable pour l'ouverture du détail : saleId={saleId}");
                await ShowMessageAsync("Vente introuvable.");
                return;
            }

            var vm = new SaleDetailViewModel(saleId);

            // The installments dialog is owned by whichever desktop window is active when invoked,
            // such as the open sale dialog. It falls back to the main window when no window is
            // active or the lifetime is not classic desktop.
            async Task OpenInstallments()
            {
                var owner = Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                    ? d.Windows.LastOrDefault(w => w.IsActive) ?? this
                    : this;
                var win = new SaleInstallmentsWindow(new SaleInstallmentsViewModel(saleId));
                // Sales data is refreshed only when the installments dialog returns true and the
                // main view model is available; a false or null result skips it.
                if (await win.ShowDialog<bool>(owner) is true && this.DataContext is MainViewModel mainVm)
                    mainVm.NotifySalesDataChanged();
            }

            vm.OpenInstallmentsAsync = OpenInstallments;

            vm.ExportPdfAsync = async () =>
            {
                // Sale file names use NumeroDisplay, while document and credit-note names use
                // Numero.
                string defaultName = $"facture_{vm.SaleEntity.NumeroDisplay}_{DateTime.Now:yyyyMMdd}.pdf";
                await FileService.SaveAndOpenPdfAsync(this, defaultName, path =>
                    PdfExportService.GenerateSaleInvoicePdf(vm.SaleEntity, path, vm.DocumentLanguage), ShowMessageAsync);
            };

            vm.SendAsync = channel => ShowDocumentShareAsync(
                () => DocumentShareService.PrepareSale(vm.SaleEntity, vm.DocumentLanguage),
                channel);

            vm.ExportReceiptPdfAsync = async () =>
            {
                string defaultName = $"ticket_{vm.SaleEntity.NumeroDisplay}_{DateTime.Now:yyyyMMdd}.pdf";
                await FileService.SaveAndOpenPdfAsync(this, defaultName, path =>
                    PdfExportService.GenerateReceiptPdf(vm.SaleEntity, path, vm.DocumentLanguage), ShowMessageAsync);
            };

            // The returned task is discarded, so the callback returns at once while the
            // credit-note dialog opens.
            vm.OpenCreditNoteDetailAction = cnId => _ = ShowCreditNoteDetailDialogAsync(cnId);

            var dialog = new SaleDetailWindow { DataContext = vm };

            await dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, $"ShowSaleDetailDialogAsync saleId={saleId}");
            await ShowMessageAsync($"Impossible d'ouvrir le détail de la vente.\n\nDétail : {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the two methods above, this one has no try/catch, so exceptions reach the awaiting
    /// caller, or go unobserved when started from the sale dialog's discarded task.
    /// </summary>
    private async Task ShowCreditNoteDetailDialogAsync(int creditNoteId)
    {
        using var db = new AppDbContext();
        // Customer and lines are included, but the result is used only to check that the credit
        // note exists.
        var cn = await db.CreditNotes.AsNoTracking().Include(c => c.Customer).Include(c => c.Lines)
                                    .FirstOrDefaultAsync(c => c.Id == creditNoteId);
        if (cn is null)
        {
            LoggerService.LogWarning($"Avoir introuvable pour l'ouverture du détail : creditNoteId={creditNoteId}");
            await ShowMessageAsync("Avoir introuvable.");
            return;
        }

        var vm = new CreditNoteDetailViewModel(creditNoteId);
        vm.ExportPdfAsync = async () =>
        {
            string defaultName = $"avoir_{vm.CreditNoteEntity.Numero}_{DateTime.Now:yyyyMMdd}.pdf";
            // Credit-note exports take no language argument, unlike the sale and document exports.
            await FileService.SaveAndOpenPdfAsync(this, defaultName, path =>
                PdfExportService.GenerateCreditNotePdfA4(vm.CreditNoteEntity, path), ShowMessageAsync);
        };
        vm.ExportReceiptPdfAsync = async () =>
        {
            string defaultName = $"ticket_avoir_{vm.CreditNoteEntity.Numero}_{DateTime.Now:yyyyMMdd}.pdf";
            await FileService.SaveAndOpenPdfAsync(this, defaultName, path =>
                PdfExportService.GenerateCreditNoteReceiptPdf(vm.CreditNoteEntity, path), ShowMessageAsync);
        };

        await new CreditNoteDetailWindow(vm) { DataContext = vm }.ShowDialog(this);
    }

    // ==========================================
    // INITIALISATION DE L'INTERFACE
    // ==========================================

    /// <summary>
    /// Le code-behind initialise une fois la vue persistante : actions du modèle de vue,
    /// panneau d'aide et tâches de démarrage.
    /// </summary>
    private void InitializePersistentView(MainViewModel viewModel)
    {
        // Captured so that ActivationChanged can reload support data.
        var support = viewModel.Settings.Support;

        // Returns true, allowing the close, when the app is not a classic desktop lifetime or no
        // POS window is visible. Otherwise the user must confirm.
        viewModel.Settings.ConfirmCloseBeforeUpdateAsync = async () =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                || !desktop.Windows.OfType<CashModePOSWindow>().Any(w => w.IsVisible))
                return true;

            return await ConfirmAsync("La fenêtre Mode Caisse (POS) est actuellement ouverte.\n\nAssurez-vous qu'aucun panier ou encaissement n'est en cours avant de fermer l'application pour installer la mise à jour.\n\nFermer quand même et installer maintenant ?");
        };

        // Reuses the refresh delegate set in WireMainViewModelDelegates; if that has not been
        // assigned, nothing refreshes. Failures are logged and not rethrown.
        viewModel.Settings.DemoDataGenerated = async () =>
        {
            try
            {
                if (viewModel.Settings.RefreshAfterDataResetAsync != null)
                    await viewModel.Settings.RefreshAfterDataResetAsync();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "MainWindow - rafraîchissement après génération de données");
            }
        };

        viewModel.Settings.ActivationChanged = () => support.LoadAsync();

        // Support is reached through the navigation command with the key "11".
        viewModel.OpenSupportRequested = () => viewModel.SelectNavCommand.Execute("11");

        HelpToggleButton.Click += (_, _) => ToggleHelpPanel();
        HelpPanelCloseButton.Click += (_, _) => HelpPanel.IsVisible = false;
        // Opens the help center on the current page's first topic id, or null when the page has no
        // help or no topics.
        HelpCenterButton.Click += (_, _) => ShowHelpCenter(CurrentPageHelp()?.TopicIds.FirstOrDefault());

        viewModel.PropertyChanged += (_, e) =>
        {
            // The help panel is refilled on navigation only while it is visible.
            if (e.PropertyName == nameof(MainViewModel.SelectedNavIndex) && HelpPanel.IsVisible)
                FillHelpPanel();
        };

        // Startup tasks run when the window has opened, not during construction.
        Opened += async (_, _) => await RunStartupTasksAsync();
    }

    private void WireMainViewModelDelegates(MainViewModel viewModel, DataImportViewModel imports)
    {
        // Synchronous loads run first, then each async reload is awaited in turn. A throw stops
        // the remaining reloads and propagates to the caller, where DemoDataGenerated and
        // CommissioningCompleted log it.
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
            await viewModel.Accounting.RefreshAllDataAsync();
        };

        viewModel.Suppliers.ExportPdfAsync = () => ExportSuppliersPdfAsync(viewModel.Suppliers);

        // Ouvre la section Achats filtrée sur les commandes fournisseur en cours ou en retard.
        viewModel.Suppliers.NavigateToPurchases = late =>
        {
            // The supplier filter is cleared, and exactly one of the two order flags is set. With
            // late true, only late orders show; with late false, only open orders show.
            viewModel.Purchases.SelectedSupplierId = null;
            viewModel.Purchases.SelectedStatusIndex = 0;
            viewModel.Purchases.OpenOrdersOnly = !late;
            viewModel.Purchases.LateOrdersOnly = late;
            viewModel.Purchases.SelectedDateRangeIndex = 4;
            // The page switches last, so the Purchases filters are already set when the section
            // appears.
            viewModel.SelectedNavIndex = 4;
        };

        // Ouvre les commandes d'un fournisseur (fiche fournisseur).
        viewModel.Suppliers.NavigateToSupplierOrders = supplierId =>
        {
            // Both order flags are cleared here, so every status of this supplier's orders stays
            // visible under status index 0.
            viewModel.Purchases.SelectedSupplierId = supplierId;
            viewModel.Purchases.SelectedStatusIndex = 0;
            viewModel.Purchases.OpenOrdersOnly = false;
            viewModel.Purchases.LateOrdersOnly = false;
            viewModel.Purchases.SelectedDateRangeIndex = 4;
            viewModel.SelectedNavIndex = 4;
        };

        viewModel.Reports.ShowAllGeneratedAsync = async () =>
        {
            var user = CurrentSession.CurrentUser;
            // The reports window opens only with a logged-in user; it receives a factory so it can
            // create its own contexts.
            if (user != null)
            {
                await new GeneratedReportsWindow(new GeneratedReportsViewModel(viewModel.Reports, user, () => new AppDbContext()))
                    .ShowDialog(this);
            }
        };

        // The async reloads are started without awaiting, so they run concurrently and the handler
        // returns at once. The dashboard uses its synchronous load.
        viewModel.Stock.StockChanged += () =>
        {
            viewModel.Stock.ReloadAllAsync();
            viewModel.Customers.LoadAllDataAsync();
            viewModel.Suppliers.LoadSuppliersAsync();
            viewModel.Dashboard.LoadDashboard();
        };

        viewModel.Settings.CommissioningCompleted = async () =>
        {
            try
            {
                if (viewModel.Settings.RefreshAfterDataResetAsync != null)
                    await viewModel.Settings.RefreshAfterDataResetAsync();
                // After the full refresh, imports and reports are reloaded in sequence; any
                // exception in the chain is logged.
                await imports.LoadAsync();
                await viewModel.Reports.LoadAsync();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "MainWindow - rafraîchissement après mise en service");
            }
        };

        // Each settings request runs the shared import command with the entity-type string that
        // selects the import.
        viewModel.Settings.ImportProductsRequestedAsync = () => imports.StartImportCommand.ExecuteAsync("Produits");
        viewModel.Settings.ImportSuppliersRequestedAsync = () => imports.StartImportCommand.ExecuteAsync("Fournisseurs");
        viewModel.Settings.ImportCustomersRequestedAsync = () => imports.StartImportCommand.ExecuteAsync("Clients");
    }
}
