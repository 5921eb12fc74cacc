/*
 * Opens the main window's secondary dialogs: nearly every method builds a new window, shows it
 * modally with this window as owner, and returns the dialog's result, or completes once the dialog
 * closes. The lot label method is the exception: it reads products and variants through its own
 * short-lived AppDbContext, builds one label per lot, and hands them to the PDF generator. The
 * settings method does not open a dialog; it switches sections through commands on the
 * MainViewModel found in DataContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Event handlers for MainWindow. Navigation logic lives in <see cref="MainViewModel"/>;
/// this code-behind only triggers VM actions and opens Avalonia dialog windows.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Génère les étiquettes (code-barres EAN-13 scannable) des lots actuellement affichés
    /// dans l'onglet Lots & Péremptions, puis ouvre le PDF.
    /// </summary>
    private async Task PrintSelectedLotLabelsAsync(System.Collections.Generic.IReadOnlyList<Mon_Gestionnaire_Pro.Services.Catalog.LotStockRow> rows)
    {
        using AppDbContext db = new();
        System.Collections.Generic.List<Mon_Gestionnaire_Pro.Services.BarcodeService.LabelItem> labels = new();
        foreach (var lot in rows)
        {
            // Find returns null when the product row no longer exists; such lots are skipped and
            // get no label, rather than aborting the whole batch.
            if (db.Products.Find(lot.ProductId) is not { } product) continue;
            Mon_Gestionnaire_Pro.Models.ProductVariant? variant = db.ProductVariants.Find(lot.VariantId);
            // The label count comes from the lot quantity only when it is a whole number: 5.0
            // gives 5, while a weighed 2.5 falls back to a single label.
            int qty = lot.Quantity == decimal.Truncate(lot.Quantity) ? (int)lot.Quantity
                : 1;
            // A variant label is used only when the variant row was found and the product is
            // flagged HasVariants; a leftover variant id on a product without variants still gets
            // a product-level label.
            Mon_Gestionnaire_Pro.Services.BarcodeService.LabelItem baseLabel = variant != null && product.HasVariants
                ? Mon_Gestionnaire_Pro.Services.BarcodeService.LabelItem.ForVariant(product, variant, qty)
                : Mon_Gestionnaire_Pro.Services.BarcodeService.LabelItem.ForProduct(product, qty);
            // The record `with` expression copies the base label and sets only Extra, so the lot
            // number and expiry are printed alongside the regular product data.
            labels.Add(baseLabel with { Extra = "Lot " + lot.Numero + " — péremption " + lot.ExpirationDisplay });
        }
        // The file name carries today's date in yyyyMMdd form, so two prints on the same day share
        // a name. The generator lambda writes the PDF to whatever path the save step supplies, and
        // the last lambda routes its messages to ShowMessageAsync.
        await Mon_Gestionnaire_Pro.Services.FileService.SaveAndOpenPdfAsync(
            this,
            "etiquettes_lots_" + System.DateTime.Now.ToString("yyyyMMdd") + ".pdf",
            path => Mon_Gestionnaire_Pro.Services.BarcodeService.GenerateBarcodeLabelsPdf(labels, path),
            msg => ShowMessageAsync(msg));
    }

    private async Task<bool> OpenPosPricingPromotionsAsync()
    {
        PosPricingPromotionsWindow window = new();
        bool? result = await window.ShowDialog<bool?>(this);
        // A dialog closed without a result yields null, which counts as false here just like an
        // explicit false.
        return result == true;
    }
    private Task OpenPreferencesAsync()
    {
        MyPreferencesWindow window = new(new MyPreferencesViewModel());
        return window.ShowDialog(this);
    }

    /// <summary>
    /// Opens contextual help: the top related topic for the current page.
    /// </summary>
    private void OpenPageHelp()
    {
        Services.Help.PageHelp? page = CurrentPageHelp();
        // With no help entry for the current page, or an empty topic list, a null topic is passed
        // to ShowHelpCenter.
        ShowHelpCenter(page?.TopicIds.FirstOrDefault());
    }

    private Task ShowTermsAsync()
    {
        TermsWindow window = new();
        return window.ShowDialog(this);
    }

    private void OpenSettingsTab(string tab)
    {
        // Both guards return silently, so a user without settings access sees no change and no
        // message.
        if (DataContext is not MainViewModel main) return;
        // Soutien and Réglages are gated.
        if (!main.CanAccessSettings) return;
        if (tab == "Soutien")
        {
            // "Soutien" is a first-class section rather than a Settings sub-tab.
            main.SelectNavCommand.Execute("11");
            Activate();
            return;
        }
        main.SelectNavCommand.Execute("3");
        // Tab selection is queued on the UI thread at Background priority instead of running
        // inline, so it executes only after this handler returns and the switch to section "3" has
        // been applied.
        Dispatcher.UIThread.Post(
            () => main.Settings.SelectTabCommand.Execute(tab),
            DispatcherPriority.Background);
        Activate();
    }

    private Task ShowRemindersAsync()
    {
        CustomerRemindersWindow window = new(new CustomerRemindersViewModel(null));
        return window.ShowDialog(this);
    }

    private Task ShowSellerPerformanceAsync()
    {
        SellerPerformanceWindow window = new(new SellerPerformanceViewModel(null, null, null));
        return window.ShowDialog(this);
    }

    private async Task<Customer?> ShowAddCustomerAsync()
    {
        AddCustomerWindow window = new(new AddCustomerViewModel(null, null));
        return await window.ShowDialog<Customer?>(this);
    }

    private async Task<CashMovement?> ShowCashDropAsync(CashSession session)
    {
        CashDropWindow window = new(session);
        return await window.ShowDialog<CashMovement?>(this);
    }

    private async Task<string?> PromptDrawerOpenReasonAsync(string question)
    {
        TextPromptWindow window = new("Ouverture tiroir-caisse", question, "Motif (ex. rendu monnaie, contrôle fond)");
        return await window.ShowDialog<string?>(this);
    }

    private async Task OpenAccountingWizardAsync()
    {
        await new AccountingWizardWindow().ShowDialog(this);
    }

    private async Task OpenAccountingSettingsAsync()
    {
        await new AccountingSettingsWindow().ShowDialog(this);
    }

    private async Task OpenNewJournalEntryAsync()
    {
        await new NewJournalEntryWindow().ShowDialog(this);
    }

    private async Task OpenAddTreasuryAccountAsync()
    {
        await new AddTreasuryAccountWindow().ShowDialog(this);
    }

    private async Task OpenAccountingConsistencyAsync()
    {
        await new AccountingConsistencyWindow().ShowDialog(this);
    }

    private Task OpenAccountingHelpAsync()
    {
        ShowHelpCenter("07-comptabilite");
        return Task.CompletedTask;
    }

    private async Task ReclassifyLineAsync(JournalLine line)
    {
        await new ReclassifyLineWindow(line).ShowDialog(this);
    }

    private async Task<bool> OpenVatPaymentAsync()
    {
        // ShowDialog<bool> gives default(bool), which is false, when the window closes without
        // setting a result.
        return await new VatPaymentWindow().ShowDialog<bool>(this);
    }

    private async Task OpenDocumentFileAsync(string path)
    {
        // Any exception from opening the file, such as a missing file or no associated
        // application, is shown to the user instead of propagating to the caller.
        try
        {
            FileService.OpenFile(path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Impossible d'ouvrir le fichier : " + ex.Message);
        }
    }

    private Task<string?> PickArchiveFolderAsync()
    {
        return PickFolderAsync("Choisir le dossier d'archivage des documents");
    }

    private async Task ShowImportBatchDetailAsync(ImportBatchDetailViewModel detail)
    {
        await new ImportBatchDetailWindow(detail).ShowDialog(this);
    }

    private async Task<string?> ConfirmTypedWordAsync(string title, string message, string word)
    {
        // Returns the dialog's string result, or null when the dialog closes without one;
        // interpreting the value is left to the caller.
        return await new TypedConfirmDialog(title, message, word).ShowDialog<string?>(this);
    }

    private async Task<string?> ConfirmDangerousActionAsync(string title, string message, string word)
    {
        return await new TypedConfirmDialog(title, message, word).ShowDialog<string?>(this);
    }

    private async Task<string?> PickExternalBackupFolderAsync()
    {
        return await PickFolderAsync("Sélectionner le dossier de sauvegarde externe");
    }

    private void UnsubscribeConfigSaveFailed(object? sender, EventArgs e)
    {
        // AppConfig.SaveFailed is static, so this window's handler stays referenced until it is
        // removed here.
        AppConfig.SaveFailed -= OnConfigSaveFailed;
    }
}
