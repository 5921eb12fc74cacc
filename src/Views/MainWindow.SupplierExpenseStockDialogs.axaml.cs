using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

// Fenêtre principale — ouverture des sous-fenêtres et exports PDF.

public partial class MainWindow
{
    private async Task<bool> ShowNewOrEditPurchaseOrderDialogAsync(PurchaseOrder order)
    {
        var dialog = new NewPurchaseOrderWindow(new NewPurchaseOrderViewModel(existingOrder: order));
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task<bool> ShowNewOrderForSupplierAsync(Supplier supplier)
    {
        var dialog = new NewPurchaseOrderWindow(new NewPurchaseOrderViewModel(preselectedSupplier: supplier));
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task<bool> ShowAddSupplierDialogAsync(Supplier? supplier)
    {
        var dialog = new AddSupplierWindow(supplier is null
            ? new AddSupplierViewModel()
            : new AddSupplierViewModel(supplier));
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Fiche fournisseur : les actions (modifier, commander, exporter, régler)
    /// ouvrent leurs fenêtres existantes. « Nouvelle commande » depuis la fiche
    /// crée la commande pour ce fournisseur.
    /// </summary>
    private async Task ShowSupplierDetailsDialogAsync(Supplier supplier)
    {
        var dialog = new SupplierDetailsWindow(
            supplier.Id,
            ShowAddSupplierDialogAsync,
            ShowNewOrderForSupplierAsync,
            ShowPurchaseOrderDetailsDialogAsync,
            ExportSupplierProfilePdfAsync,
            ConfirmAsync,
            ShowPaySupplierDialogAsync,
            supplierReturn => ShowSupplierReturnDetailDialogAsync(supplierReturn.Id),
            ShowSupplierRefundDialogAsync,
            supplierId => _ = (DataContext as MainViewModel)?.OpenReportAsync("A1",
                filters: new() { ["supplier"] = supplierId.ToString() }),
            ExportSupplierStatementPdfAsync);
        await dialog.ShowDialog(this);
    }

    /// <summary>Export PDF du relevé fournisseur (historique complet).</summary>
    private async Task ExportSupplierStatementPdfAsync(Supplier supplier)
    {
        await using var db = new AppDbContext();
        var statement = await SupplierStatementService.BuildAsync(db, supplier.Id);
        await FileService.SaveAndOpenPdfAsync(this, $"Releve_Fournisseur_{supplier.Name.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd}.pdf", path =>
            PdfExportService.GenerateSupplierStatementPdf(supplier, statement, path), ShowMessageAsync);
    }

    /// <summary>
    /// Règlement d'un fournisseur : les finances sont rechargées s'il a été enregistré.
    /// </summary>
    private async Task<bool> ShowPaySupplierDialogAsync(int? supplierId, string debtKey)
    {
        var saved = await new SupplierPaymentWindow(supplierId, debtKey).ShowDialog<bool>(this);
        if (saved)
            (DataContext as MainViewModel)?.NotifyFinanceChanged();

        return saved;
    }

    /// <summary>Fenêtre d'où part une action : le panneau des opérations diverses s'il est ouvert.</summary>
    private Avalonia.Controls.Window DialogOwner()
    {
        // The last visible misc operation panel wins, so confirmations and pickers stack over it
        // instead of hiding behind it; with none open, the main window owns the dialog.
        var dialogs = OwnedWindows.LastOrDefault(w => w.IsVisible && w is MiscOperationPanelWindow);
        return dialogs ?? this;
    }

    /// <summary>
    /// Brancher le ViewModel des opérations diverses aux boîtes de dialogue.
    /// Toutes les actions passent par DialogOwner.
    /// </summary>
    private void WireMiscOperations(MainViewModel viewModel)
    {
        MiscOperationsViewModel misc = viewModel.MiscOperations;

        // These delegates call DialogOwner at each invocation rather than once at wiring, so the
        // owner follows whichever panel is open at that moment.
        misc.ConfirmAsync = async message =>
            await new ConfirmDialog(message).ShowDialog<bool>(DialogOwner());

        misc.ShowMessageAsync = async message =>
            await new ConfirmDialog(message, true).ShowDialog<bool>(DialogOwner());

        misc.PromptAsync = async (title, hint) =>
        {
            var prompt = new ReasonPromptWindow(title, hint, "Confirmer l'annulation");
            return await prompt.ShowDialog<string?>(DialogOwner());
        };

        misc.PickExcelPathAsync = PickExcelSavePathAsync;
        misc.SavePdfAsync = SaveGeneratedPdfAsync;

        misc.OpenFileAsync = path =>
        {
            // A failure to open the file is only logged, so the caller's flow continues as if the
            // file had opened.
            try { FileService.OpenFile(path); }
            catch (Exception ex) { LoggerService.LogException(ex, "MainWindow.OpenFile"); }
            return Task.CompletedTask;
        };

        misc.PickFilesAsync = async () =>
        {
            var storage = DialogOwner().StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = "Ajouter des pièces jointes",
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("Images et PDF")
                    {
                        Patterns = ["*.pdf", "*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp", "*.gif"]
                    }
                ]
            };

            var files = await storage.OpenFilePickerAsync(options);
            // Entries with no local path are dropped, so the caller may get fewer paths than files
            // picked, or an empty list if the picker is cancelled.
            return files.Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p!)
                .ToList();
        };

        misc.OpenNaturesAsync = () => new OperationNaturesWindow(new OperationNaturesViewModel()).ShowDialog(DialogOwner());
        misc.OpenRecurrencesAsync = () => new RecurringOperationsWindow(new RecurringOperationsViewModel()).ShowDialog(DialogOwner());
        misc.OpenSettingsAsync = () => new MiscOperationSettingsWindow(new MiscOperationSettingsViewModel()).ShowDialog(DialogOwner());
        misc.ShowAddSupplierAsync = () => ShowAddSupplierDialogAsync(null);

        // Redirection vers le module Achats pour un fournisseur, vers les Clients sinon.
        misc.NavigateToModule = module =>
        {
            // Any module value other than "Fournisseur", including null, sends the user to the
            // customers screen.
            if (module == "Fournisseur")
            {
                // The purchases tab is set before navigation so the module appears directly on the
                // suppliers tab.
                viewModel.Purchases.SetTab("1"); // Fournisseurs
                viewModel.SelectNavCommand.Execute("4");
                return;
            }

            // The customer filter is set before navigating, so the list is already filtered when
            // the screen shows.
            viewModel.Customers.SelectedFilterIndex = 1;
            viewModel.SelectNavCommand.Execute("5");
        };
    }

    /// <summary>
    /// Enregistre un PDF généré à l'emplacement choisi, puis l'ouvre dans l'application système.
    /// </summary>
    private async Task SaveGeneratedPdfAsync(string suggestedName, Func<string, Task> generate)
    {
        var storage = DialogOwner().StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = "Enregistrer le document PDF",
            SuggestedFileName = suggestedName,
            DefaultExtension = "pdf",
            FileTypeChoices =
            [
                new FilePickerFileType("Document PDF")
                {
                    Patterns = ["*.pdf"]
                }
            ]
        };

        var file = await storage.SaveFilePickerAsync(options);
        var path = file?.TryGetLocalPath();
        // A cancelled picker or a non-local location yields no path; nothing is generated and no
        // message is shown.
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            await generate(path);
            // The file opens only if generation completed; any exception from either step is
            // logged and shown to the user instead.
            FileService.OpenFile(path);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MainWindow.SaveGeneratedPdfAsync");
            await new ConfirmDialog("Le PDF n'a pas pu être créé : " + ex.Message, true).ShowDialog<bool>(DialogOwner());
        }
    }

    /// <summary>
    /// Saisie d'une note de dépense, éventuellement présélectionnée sur la caisse.
    /// Retourne true si une dépense a été enregistrée.
    /// </summary>
    private async Task<bool> ShowNewExpenseDialogAsync(bool cashPreselected)
    {
        var dialog = new ExpenseWindow(cashPreselected, () => ShowAddSupplierDialogAsync(null));
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            (DataContext as MainViewModel)?.NotifyFinanceChanged();

        return saved;
    }

    /// <summary>
    /// Détail d'une dépense. Retourne true si elle a été modifiée.
    /// </summary>
    private async Task<bool> ShowExpenseDetailDialogAsync(int expenseId)
    {
        var dialog = new ExpenseDetailWindow(expenseId, ExportExpenseVoucherPdfAsync);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            (DataContext as MainViewModel)?.NotifyFinanceChanged();

        return saved;
    }

    /// <summary>Détail d'un paiement fournisseur enregistré.</summary>
    private async Task ShowSupplierPaymentDetailDialogAsync(int paymentId)
    {
        var dialog = new SupplierPaymentDetailWindow(paymentId, ExportSupplierPaymentVoucherPdfAsync);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Retour fournisseur : un produit, ses articles à numéro de série cochés et la
    /// source de sa sortie en stock. Retourne true si un retour a été enregistré.
    /// </summary>
    private async Task<bool> ShowSupplierReturnDialogAsync(int? productId = null, string source = null, IReadOnlyCollection<int> serialIds = null)
    {
        var dialog = new SupplierReturnWindow(productId, source, serialIds);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            NotifyStockAndFinanceChanged();

        return saved;
    }

    /// <summary>Détail d'un retour fournisseur, avec l'export de son bon et de son avoir.</summary>
    private async Task<bool> ShowSupplierReturnDetailDialogAsync(int returnId)
    {
        var dialog = new SupplierReturnDetailWindow(
            returnId,
            ExportSupplierReturnVoucherPdfAsync,
            ExportSupplierCreditNotePdfAsync);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            NotifyStockAndFinanceChanged();

        return saved;
    }

    /// <summary>
    /// Note d'avoir sur un retour fournisseur.
    /// </summary>
    private async Task<bool> ShowSupplierCreditNoteDialogAsync(int returnId)
    {
        var dialog = new SupplierCreditNoteWindow(returnId);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            (DataContext as MainViewModel)?.NotifyFinanceChanged();

        return saved;
    }

    /// <summary>
    /// Remboursement par un fournisseur.
    /// </summary>
    private async Task<bool> ShowSupplierRefundDialogAsync(int? supplierId)
    {
        var dialog = new SupplierRefundWindow(supplierId);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            (DataContext as MainViewModel)?.NotifyFinanceChanged();

        return saved;
    }

    /// <summary>
    /// Rebut sur un produit ou quelques articles à numéro de série cochés.
    /// Retourne true si une sortie a été enregistrée.
    /// </summary>
    private async Task<bool> ShowScrapDialogAsync(int productId, IReadOnlyCollection<int> serialIds = null)
    {
        var dialog = new ScrapWindow(productId, serialIds);
        var saved = await dialog.ShowDialog<bool>(this);
        if (saved)
            NotifyStockAndFinanceChanged();

        return saved;
    }

    /// <summary>
    /// Correction de stock simple. Retourne true si un ajustement a été enregistré.
    /// </summary>
    private async Task<bool> ShowStockAdjustmentDialogAsync(int? productId)
    {
        // Unlike the other stock dialogs, saving an adjustment does not trigger a stock or finance
        // refresh here; the caller gets only the result.
        var creation = new StockAdjustmentViewModel(productId: productId);
        var dialog = new StockAdjustmentWindow(creation);

        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Fiche de stock d'un produit, exportable en PDF.
    /// </summary>
    private async Task ShowStockCardDialogAsync(int productId)
    {
        var viewModel = new StockCardViewModel(productId)
        {
            ExportPdfAsync = ExportStockCardPdfAsync
        };

        var dialog = new StockCardWindow(viewModel);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Ouvre la fenêtre de contrôle du stock. Retourne true si des articles ont été
    /// modifiés.
    /// </summary>
    private async Task<bool> ShowStockControlDialogAsync()
    {
        var viewModel = new StockControlViewModel(currentUser: null);
        var dialog = new StockControlWindow(viewModel);
        await dialog.ShowDialog(this);

        // This dialog returns no result; whether stock changed is read from the view model after
        // it closes.
        return viewModel.HasChanged;
    }

    /// <summary>
    /// Crée un comptage et le retourne, ou null si la saisie est annulée.
    /// </summary>
    private async Task<InventoryCount?> ShowNewInventoryDialogAsync()
    {
        var viewModel = new NewInventoryViewModel();
        var dialog = new NewInventoryWindow(viewModel);

        // The created count is taken only when the dialog returns true; a closed or cancelled
        // dialog yields null even if the view model holds a value.
        return await dialog.ShowDialog<bool>(this) ? viewModel.Created : null;
    }

    /// <summary>
    /// Ouvre un comptage pour saisir les quantités comptées et le valider.
    /// Retourne true si le stock a été modifié.
    /// </summary>
    private async Task<bool> ShowInventoryCountDialogAsync(int countId)
    {
        var viewModel = new InventoryCountViewModel(countId)
        {
            ExportCountSheetAsync = ExportInventoryCountSheetPdfAsync,
            ExportGapReportAsync = ExportInventoryGapReportPdfAsync
        };

        var dialog = new InventoryCountWindow(viewModel);
        await dialog.ShowDialog(this);

        return viewModel.HasChanged;
    }

    /// <summary>
    /// Résumé lisible d'un ajustement, pour l'afficher dans un simple message.
    /// </summary>
    private static async Task<string> DescribeStockAdjustmentAsync(int adjustmentId)
    {
        await using var db = new AppDbContext();

        var adjustment = await db.StockAdjustments
            .AsNoTracking()
            .Include(a => a.Product)
            .Include(a => a.SerialNumber)
            .Include(a => a.User)
            .FirstOrDefaultAsync(a => a.Id == adjustmentId);

        if (adjustment is null)
            return "Ajustement introuvable.";

        // The authorizer name is fetched in a second query because only its id is on the
        // adjustment; an unknown id leaves the name null and its line is skipped.
        string? createur = adjustment.AutorisePar.HasValue
            ? await db.Users.Where(u => u.Id == adjustment.AutorisePar.Value).Select(u => u.Nom).FirstOrDefaultAsync()
            : null;

        var lignes = new List<string>
        {
            "Ajustement " + adjustment.Numero + " du " + adjustment.FormattedDate,
            "Produit : " + adjustment.Product?.Name + " (" + adjustment.Product?.Reference + ")"
        };
        if (adjustment.SerialNumber is not null)
            lignes.Add("Numéro de série : " + adjustment.SerialNumber.Numero);

        lignes.Add("Quantité : " + adjustment.QuantiteDisplay + " — motif : " + adjustment.Motif);
        if (adjustment.User?.Nom is { } saisiPar)
            lignes.Add("Saisi par : " + saisiPar);

        // The value and unit cost lines appear only for users allowed to see purchase costs; a
        // missing session hides them too.
        if (CurrentSession.CurrentUser?.CanViewPurchasesCost == true)
            lignes.Add($"Valeur : {adjustment.FormattedValeur} (PUMP {AppConfig.FormatAmount(Math.Round(adjustment.CoutUnitaire, 0))})");

        if (!string.IsNullOrWhiteSpace(createur))
            lignes.Add("Autorisé par : " + createur);
        if (!string.IsNullOrWhiteSpace(adjustment.Commentaire))
            lignes.Add("Commentaire : " + adjustment.Commentaire);

        return string.Join("\n", lignes);
    }

    /// <summary>Exporte la fiche de stock en PDF, puis l'ouvre dans l'application système.</summary>
    private Task ExportStockCardPdfAsync(StockCard card)
    {
        return FileService.SaveAndOpenPdfAsync(
            this,
            $"Fiche_Stock_{card.Product.Reference}_{DateTime.Now:yyyyMMdd}.pdf",
            path => PdfExportService.GenerateStockCardPdf(card, path),
            ShowMessageAsync);
    }

    /// <summary>
    /// Fiche de comptage à imprimer : toutes les lignes du comptage, reprises en PDF.
    /// </summary>
    private async Task ExportInventoryCountSheetPdfAsync(InventoryCount count)
    {
        await using var db = new AppDbContext();
        // Arguments 1 and 0 are passed as page and size; the sheet is described as carrying every
        // line of the count.
        var (rows, _) = await InventoryService.GetLinesAsync(db, count.Id, null, 1, 0);

        await FileService.SaveAndOpenPdfAsync(
            this,
            "Fiche_Comptage_" + count.Numero + ".pdf",
            path => PdfExportService.GenerateInventoryCountSheetPdf(count, rows, !count.ComptageAveugle, path),
            ShowMessageAsync);
    }

    /// <summary>
    /// Rapport des écarts d'un comptage : lignes comptées, synthèse, compteur et
    /// validateur. Réservé à l'administrateur et au comptable.
    /// </summary>
    private async Task ExportInventoryGapReportPdfAsync(InventoryCount count)
    {
        var session = CurrentSession.CurrentUser;
        // The permission is checked before any database access, so a refused user causes no query
        // and no save dialog.
        if (session is null || !session.CanReviewInventories)
        {
            await ShowMessageAsync("Le rapport d'écarts est réservé à l'administrateur et au comptable.");
            return;
        }

        await using var db = new AppDbContext();

        // The count is reloaded from the database so the report uses the current validator and
        // counter rather than the possibly stale object passed in; FirstAsync throws if the count
        // no longer exists.
        var fresh = await db.InventoryCounts.AsNoTracking().Include(c => c.User)
            .FirstAsync(c => c.Id == count.Id);
        var (rows, _) = await InventoryService.GetLinesAsync(
            db, count.Id, new InventoryLineFilter { Statut = "Compté" }, 1, 0);
        var summary = await InventoryService.GetSummaryAsync(db, count.Id);

        // A count with no recorded user prints a dash as counter name.
        string compteur = fresh.User?.Nom ?? "—";
        // The validator stays null while the count is not validated, and the PDF receives null in
        // that case.
        string? administrateur = fresh.ValidePar is { } idValidateur
            ? await db.Users.Where(u => u.Id == idValidateur).Select(u => u.Nom).FirstOrDefaultAsync()
            : null;

        await FileService.SaveAndOpenPdfAsync(
            this,
            "Rapport_Ecarts_" + fresh.Numero + ".pdf",
            path => PdfExportService.GenerateInventoryGapReportPdf(fresh, rows, summary, compteur, administrateur, path),
            ShowMessageAsync);
    }

    /// <summary>
    /// Un retour, un rebut ou un avoir change le stock et les finances : les deux
    /// doivent se recalculer.
    /// </summary>
    private void NotifyStockAndFinanceChanged()
    {
        // Without a main view model as data context nothing is refreshed, and neither notification
        // is sent.
        if (DataContext is not MainViewModel main)
            return;

        main.NotifyFinanceChanged();
        main.NotifyStockChanged();
    }

    /// <summary>Exporte le bon de retour en PDF, puis l'ouvre dans l'application système.</summary>
    private Task ExportSupplierReturnVoucherPdfAsync(SupplierReturn supplierReturn)
    {
        return FileService.SaveAndOpenPdfAsync(
            this,
            $"Bon_Retour_{supplierReturn.Numero}.pdf",
            path => PdfExportService.GenerateSupplierReturnVoucherPdf(supplierReturn, path),
            ShowMessageAsync);
    }

    /// <summary>Exporte une note d'avoir fournisseur en PDF, puis l'ouvre.</summary>
    private Task ExportSupplierCreditNotePdfAsync(SupplierCreditNote creditNote)
    {
        return FileService.SaveAndOpenPdfAsync(
            this,
            $"Avoir_Fournisseur_{creditNote.Numero}.pdf",
            path => PdfExportService.GenerateSupplierCreditNotePdf(creditNote, path),
            ShowMessageAsync);
    }
}
