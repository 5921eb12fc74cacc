/*
 * Commands for deleting, cancelling, accepting, opening and printing commercial documents, sales
 * and credit notes, and for starting returns and credit notes. Each command taking an argument
 * falls back to the matching selected item when passed null. UI work goes through nullable dialog
 * and print callbacks, and a command does nothing when its callback is unset. Database changes
 * open a context from _dbFactory, call a service and then RefreshAll. Commands on a unified row
 * dispatch on whichever of Sale, CommercialDocument or CreditNote is set, checked in that order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SalesViewModel : ViewModelBase
{
    #region Relay Commands — Vente

    /// <summary>
    /// Falls back to SelectedCommercialDocument when the argument is null; the null-forgiving
    /// operator only silences the compiler, so DeleteDraftCoreAsync still receives null when
    /// nothing is selected either.
    /// </summary>
    [RelayCommand]
    private Task DeleteDraftAsync(SalesDocument doc) =>
        DeleteDraftCoreAsync(doc ?? SelectedCommercialDocument!);

    /// <summary>
    /// Unlike the non-unified command, there is no fallback to the selected unified row: a null
    /// item, or a row holding a sale or credit note, passes null to DeleteDraftCoreAsync.
    /// </summary>
    [RelayCommand]
    private Task DeleteUnifiedDraftAsync(SalesUnifiedItem item) =>
        DeleteDraftCoreAsync(item?.CommercialDocument!);

    /// <summary>
    /// Shared by both cancel commands. It returns silently unless the document allows cancelling or
    /// refusing, the user may create sales and a session user exists. A failing service call is
    /// logged and its message shown, and RefreshAll is skipped.
    /// </summary>
    private async Task CancelCommercialDocumentCoreAsync(SalesDocument doc)
    {
        if (doc == null || !doc.CanCancelOrRefuse || !CanCreateSales) return;
        var currentUser = CurrentSession.CurrentUser;
        if (currentUser == null) return;
        // A quote ("Devis") is refused rather than cancelled, so the prompt wording changes; the
        // document type, number and displayed client follow the label in the question.
        var actionLabel = doc.TypeDocument == "Devis" ? "Marquer comme refusé" : "Annuler";
        // With no ConfirmAsync hooked up the cancellation goes ahead without asking; with one, a
        // false answer aborts.
        if (ConfirmAsync != null
            && !await ConfirmAsync($"{actionLabel} {doc.TypeDocument} {doc.Numero} ({doc.ClientAffiche}) ?"))
            return;
        try
        {
            // The context lives until the try block exits, so it is disposed only after RefreshAll
            // has run.
            using var db = _dbFactory();
            await Services.SalesDocumentService.CancelCommercialDocumentAsync(
                db, doc.Id, currentUser);
            RefreshAll();
        }
        catch (Exception ex)
        {
            Services.LoggerService.LogException(ex, "SalesViewModel.CancelCommercialDocumentCoreAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
        }
    }

    [RelayCommand]
    private Task CancelCommercialDocumentAsync(SalesDocument doc) =>
        CancelCommercialDocumentCoreAsync(doc ?? SelectedCommercialDocument!);

    /// <summary>
    /// Same guard, service and error pattern as cancellation, but with no confirmation prompt and
    /// only for documents whose CanAccept is true.
    /// </summary>
    [RelayCommand]
    private async Task AcceptCommercialDocumentAsync(SalesDocument doc)
    {
        if (doc == null)
            doc = SelectedCommercialDocument;
        if (doc == null || !doc.CanAccept || !CanCreateSales) return;
        var currentUser = CurrentSession.CurrentUser;
        if (currentUser == null) return;
        try
        {
            using var db = _dbFactory();
            await QuoteTrackingService.AcceptAsync(db, doc.Id, currentUser);
            RefreshAll();
        }
        catch (Exception ex)
        {
            Services.LoggerService.LogException(ex, "SalesViewModel.AcceptCommercialDocumentAsync");
            if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
        }
    }

    [RelayCommand]
    private Task CancelUnifiedCommercialDocumentAsync(SalesUnifiedItem item) =>
        CancelCommercialDocumentCoreAsync(item?.CommercialDocument!);

    /// <summary>
    /// The detail dialog returns a bool; only true triggers RefreshAll and SaleCompleted, so
    /// closing without changes leaves the lists as they are.
    /// </summary>
    [RelayCommand]
    private async Task OpenSalesDocumentDetailAsync(SalesDocument doc)
    {
        if (doc == null)
            doc = SelectedCommercialDocument;
        if (doc != null && ShowSalesDocumentDetailDialogAsync != null)
        {
            var result = await ShowSalesDocumentDetailDialogAsync(doc.Id);
            if (result)
            {
                RefreshAll();
                SaleCompleted?.Invoke();
            }
        }
    }

    [RelayCommand]
    private async Task PrintSalesDocumentAsync(SalesDocument doc)
    {
        if (doc == null)
            doc = SelectedCommercialDocument;
        if (doc != null && PrintSalesDocumentCallbackAsync != null)
            await PrintSalesDocumentCallbackAsync(doc);
    }

    /// <summary>
    /// If a row had more than one reference set, Sale wins, then CommercialDocument, then
    /// CreditNote; a row with none does nothing.
    /// </summary>
    [RelayCommand]
    private async Task OpenUnifiedDetailAsync(SalesUnifiedItem item)
    {
        if (item == null)
            item = SelectedUnifiedDocument;
        if (item == null) return;

        if (item.Sale != null)
            await OpenDetailAsync(item.Sale);
        else if (item.CommercialDocument != null)
            await OpenSalesDocumentDetailAsync(item.CommercialDocument);
        else if (item.CreditNote != null)
            await OpenCreditNoteDetailAsync(item.CreditNote);
    }

    /// <summary>
    /// The same precedence as the detail command, routing each kind of row to its own PDF printer.
    /// </summary>
    [RelayCommand]
    private async Task PrintUnifiedPdfAsync(SalesUnifiedItem item)
    {
        if (item == null)
            item = SelectedUnifiedDocument;
        if (item == null) return;

        if (item.Sale != null)
            await PrintInvoiceAsync(item.Sale);
        else if (item.CommercialDocument != null)
            await PrintSalesDocumentAsync(item.CommercialDocument);
        else if (item.CreditNote != null)
            await PrintCreditNoteInvoiceAsync(item.CreditNote);
    }

    /// <summary>
    /// There is no branch for commercial documents, so on such a row this command does nothing.
    /// </summary>
    [RelayCommand]
    private async Task PrintUnifiedReceiptAsync(SalesUnifiedItem item)
    {
        if (item == null)
            item = SelectedUnifiedDocument;
        if (item == null) return;

        if (item.Sale != null)
            await PrintReceiptAsync(item.Sale);
        else if (item.CreditNote != null)
            await PrintCreditNoteReceiptAsync(item.CreditNote);
    }

    #endregion

    #region Relay Commands — Retour / Avoir

    /// <summary>
    /// Only acts on rows that hold a sale; for any other row it returns an already completed task.
    /// </summary>
    [RelayCommand]
    private Task CreateReturnForUnifiedSaleAsync(SalesUnifiedItem item) =>
        item?.Sale == null ? Task.CompletedTask : CreateReturnForSaleAsync(item.Sale);

    [RelayCommand]
    private Task CancelUnifiedSaleWithCreditNoteAsync(SalesUnifiedItem item) =>
        item?.Sale == null ? Task.CompletedTask : CancelSaleWithCreditNoteAsync(item.Sale);

    /// <summary>
    /// Passing a null sale id opens the return dialog without a source sale. A non-null result
    /// means something was created, which triggers RefreshAll and SaleCompleted.
    /// </summary>
    [RelayCommand]
    private async Task OpenNewReturnCreditNoteAsync()
    {
        if (!CanCreateCreditNotes) return;
        if (ShowReturnCreditNoteDialogAsync != null)
        {
            var result = await ShowReturnCreditNoteDialogAsync(null, false);
            if (result != null)
            {
                RefreshAll();
                SaleCompleted?.Invoke();
            }
        }
    }

    [RelayCommand]
    private async Task CreateReturnForSaleAsync(Sale sale)
    {
        if (sale == null)
            sale = SelectedSale;
        if (sale == null || !CanCreateCreditNotes) return;
        if (ShowReturnCreditNoteDialogAsync != null)
        {
            // Same dialog as CancelSaleWithCreditNoteAsync; the false second argument is the only
            // difference between the two calls.
            var result = await ShowReturnCreditNoteDialogAsync(sale.Id, false);
            if (result != null)
            {
                RefreshAll();
                SaleCompleted?.Invoke();
            }
        }
    }

    [RelayCommand]
    private async Task CancelSaleWithCreditNoteAsync(Sale sale)
    {
        if (sale == null)
            sale = SelectedSale;
        if (sale == null || !CanCreateCreditNotes) return;
        if (ShowReturnCreditNoteDialogAsync != null)
        {
            // Passing true is what separates this from a plain return on the same sale.
            var result = await ShowReturnCreditNoteDialogAsync(sale.Id, true);
            if (result != null)
            {
                RefreshAll();
                SaleCompleted?.Invoke();
            }
        }
    }

    /// <summary>
    /// Unlike the commercial document detail, this dialog reports no result, so no refresh follows.
    /// </summary>
    [RelayCommand]
    private async Task OpenDetailAsync(Sale sale)
    {
        if (sale == null)
            sale = SelectedSale;
        if (sale != null && ShowSaleDetailDialogAsync != null)
            await ShowSaleDetailDialogAsync(sale.Id);
    }

    [RelayCommand]
    private async Task PrintInvoiceAsync(Sale sale)
    {
        if (sale == null)
            sale = SelectedSale;
        if (sale != null && PrintInvoiceCallbackAsync != null)
            await PrintInvoiceCallbackAsync(sale);
    }

    [RelayCommand]
    private async Task PrintReceiptAsync(Sale sale)
    {
        if (sale == null)
            sale = SelectedSale;
        if (sale != null && PrintReceiptCallbackAsync != null)
            await PrintReceiptCallbackAsync(sale);
    }

    #endregion

    #region Relay Commands — Avoirs

    /// <summary>
    /// The three credit note commands below use the same fallback to SelectedCreditNote and skip
    /// silently when their callback is unset.
    /// </summary>
    [RelayCommand]
    private async Task OpenCreditNoteDetailAsync(CreditNote creditNote)
    {
        if (creditNote == null)
            creditNote = SelectedCreditNote;
        if (creditNote != null && ShowCreditNoteDetailDialogAsync != null)
            await ShowCreditNoteDetailDialogAsync(creditNote.Id);
    }

    [RelayCommand]
    private async Task PrintCreditNoteInvoiceAsync(CreditNote creditNote)
    {
        if (creditNote == null)
            creditNote = SelectedCreditNote;
        if (creditNote != null && PrintCreditNoteInvoiceCallbackAsync != null)
            await PrintCreditNoteInvoiceCallbackAsync(creditNote);
    }

    [RelayCommand]
    private async Task PrintCreditNoteReceiptAsync(CreditNote creditNote)
    {
        if (creditNote == null)
            creditNote = SelectedCreditNote;
        if (creditNote != null && PrintCreditNoteReceiptCallbackAsync != null)
            await PrintCreditNoteReceiptCallbackAsync(creditNote);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Changing the tab raises change notifications for each tab flag and each KPI visibility
    /// property listed, so bindings that depend on the index re-read them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllTab))]
    [NotifyPropertyChangedFor(nameof(IsDevisTab))]
    [NotifyPropertyChangedFor(nameof(IsProformasTab))]
    [NotifyPropertyChangedFor(nameof(IsFacturesTab))]
    [NotifyPropertyChangedFor(nameof(IsBonsLivraisonTab))]
    [NotifyPropertyChangedFor(nameof(IsAvoirsTab))]
    [NotifyPropertyChangedFor(nameof(IsCommercialDocTab))]
    [NotifyPropertyChangedFor(nameof(ShowSalesKpis))]
    [NotifyPropertyChangedFor(nameof(ShowCommercialKpis))]
    [NotifyPropertyChangedFor(nameof(ShowAvoirsKpis))]
    private int _selectedTabIndex;







    #region Unified All Documents

    /// <summary>
    /// Backing list for the all-documents tab; each entry wraps one sale, commercial document or
    /// credit note, which the unified commands above dispatch on.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SalesUnifiedItem> _unifiedDocuments = new();






    /// <summary>
    /// Changing the filtered count notifies the page total, the previous and next availability and
    /// the pagination text, since each of them depends on this count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalAllPages))]
    [NotifyPropertyChangedFor(nameof(CanGoPreviousAll))]
    [NotifyPropertyChangedFor(nameof(CanGoNextAll))]
    [NotifyPropertyChangedFor(nameof(AllPaginationDisplay))]
    private int _filteredAllCount;


    #endregion

    #endregion
}
