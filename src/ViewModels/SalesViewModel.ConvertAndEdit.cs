/*
 * Loads filtered, paginated sales, sales-invoice drafts and credit notes for display, and exposes
 * the commands that page through them and create, edit, convert, validate or delete sales
 * documents. Each load opens its own context through _dbFactory and builds a no-tracking query. It
 * narrows the query by status, period and lowercased search text, counts the matches to clamp the
 * current page, then fetches one page, newest first, into a new bound collection. Commands that
 * change data go through dialog delegates that may be unset, and they call RefreshAll, plus
 * SaleCompleted in most of them, only when the dialog or service reports success.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SalesViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds the sales page, the header totals and the draft invoice list from one context.
        /// The totals come from the service before any filter is applied, so they ignore status,
        /// period and search.
        /// </summary>
        private void LoadSalesCore()
        {
            try
            {
                using var db = _dbFactory();

                // Calculer les totaux des ventes validées
                var summary = Task.Run(() => BusinessMetricsService.GetValidatedSalesTotalsAsync(db)).GetAwaiter().GetResult();
                TotalChiffreAffairesTTC = summary.Ttc;
                TotalMontantPaye = summary.Paye;
                // The outstanding amount comes from its own service call rather than being
                // computed as Ttc minus Paye.
                TotalResteAPayer = Task.Run(() => BusinessMetricsService.GetSalesOutstandingAsync(db)).GetAwaiter().GetResult();
                TotalPayeeCount = summary.Nombre;

                // AsSplitQuery sends a separate SQL query for each included collection instead of
                // one joined result that repeats each sale per line. AsNoTracking fits because
                // these rows are only displayed.
                var query = db.Sales
                    .Include(s => s.Customer)
                    .Include(s => s.Vendeur)
                    .Include(s => s.Lines).ThenInclude(l => l.SerialNumber)
                    .Include(s => s.CreditNotes)
                    .AsNoTracking()
                    .AsSplitQuery()
                    .AsQueryable();

                // 1. Filtrage DB
                if (!string.IsNullOrWhiteSpace(SelectedStatus) && SelectedStatus != "Tous")
                {
                    // "Tous" or an empty status means no status filter.
                    query = query.Where(s => s.Statut == SelectedStatus);
                }

                // Appliquer les filtres temporels
                var (start, end) = ResolvePeriodBounds(SelectedPeriod);
                // The period filter applies only when both bounds resolve. The end bound is
                // exclusive, so a range such as [1st of month, 1st of next month) covers every
                // time on the last day.
                if (start.HasValue && end.HasValue)
                {
                    query = query.Where(s => s.DateVente >= start.Value && s.DateVente < end.Value);
                }

                // F.4.2 Apply Global Text Search Filter
                var q = SearchText?.Trim().ToLower();
                if (!string.IsNullOrWhiteSpace(q))
                {
                    // A sale matches on its number, its typed client name, its linked customer's
                    // name, or any line whose serial number contains the text.
                    query = query.Where(s => (s.Numero != null && s.Numero.ToLower().Contains(q)) ||
                                             (s.NomClient != null && s.NomClient.ToLower().Contains(q)) ||
                                             (s.Customer != null && s.Customer.Nom.ToLower().Contains(q)) ||
                                             s.Lines.Any(l => l.SerialNumber != null && l.SerialNumber.Numero.ToLower().Contains(q)));
                }

                // 2. Total Count for Pagination
                TotalSalesCount = query.Count();
                
                // Safety Check for out of bounds page if filtering reduced count
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                // This second check runs after clamping to TotalPages. If the filters leave
                // nothing and TotalPages is 0, the page is reset to 1, so skip stays at 0.
                if (CurrentPage < 1) CurrentPage = 1;

                // 3. Fetch current page data
                int skip = (CurrentPage - 1) * PageSize;
                // Example: with CurrentPage 3 and PageSize 20, skip is 40 and rows 41–60 are
                // returned. Sorting by Id after the date keeps the order stable, so rows with the
                // same date don't repeat or go missing across pages.
                var list = query
                    .OrderByDescending(s => s.DateVente)
                    .ThenByDescending(s => s.Id) // Secondary sort to break ties
                    .Skip(skip)
                    .Take(PageSize)
                    .ToList();

                Sales = new ObservableCollection<Sale>(list);
                // These are computed from the counts and the page, so they must be raised by hand
                // after each reload.
                OnPropertyChanged(nameof(CanGoPrevious));
                OnPropertyChanged(nameof(CanGoNext));
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(PaginationDisplay));

                // Chargement des factures de vente non validées
                var draftQuery = db.SalesDocuments
                    .Include(d => d.Customer)
                    .Include(d => d.Commercial)
                    .AsNoTracking()
                    .Where(d => d.TypeDocument == "Facture de vente" && d.EstBrouillon); // C.2

                // Applique le même filtre de date que pour les ventes
                if (start.HasValue && end.HasValue)
                {
                    // Drafts are filtered on DateEmission over the same exclusive range as the
                    // sales.
                    draftQuery = draftQuery.Where(d => d.DateEmission >= start.Value && d.DateEmission < end.Value);
                }

                // Filtre de statut appliqué aussi aux brouillons
                if (!string.IsNullOrWhiteSpace(SelectedStatus) && SelectedStatus != "Tous" && SelectedStatus != "Brouillon")
                {
                    // Any specific status other than "Brouillon" empties the draft list. Where(_
                    // => false) does this and keeps the query type unchanged.
                    draftQuery = draftQuery.Where(_ => false);
                }

                // Appliquer la Recherche Unifiée aux brouillons également
                if (!string.IsNullOrWhiteSpace(q))
                {
                    // Unlike sales, drafts can also be found by their external reference.
                    draftQuery = draftQuery.Where(d => d.Numero.ToLower().Contains(q) ||
                                                       (d.NomClient != null && d.NomClient.ToLower().Contains(q)) ||
                                                       (d.Customer != null && d.Customer.Nom.ToLower().Contains(q)) ||
                                                       (d.ReferenceExterne != null && d.ReferenceExterne.ToLower().Contains(q)));
                }

                // Drafts are not paginated: every match is loaded.
                var drafts = draftQuery.OrderByDescending(d => d.DateEmission).ThenByDescending(d => d.Id).ToList();
                DraftInvoices = new ObservableCollection<SalesDocument>(drafts);
                OnPropertyChanged(nameof(HasDraftInvoices));
            }
            catch (Exception ex) { LoggerService.LogException(ex, "SalesViewModel.LoadSales"); }
        }

        /// <summary>
        /// Charge les factures d'avoir (CreditNote) avec pagination.
        /// </summary>
        public void LoadCreditNotes()
        {
            // The totals below are taken over every credit note and refund. They are computed
            // before the search filter, so a search never changes them.
            try
            {
                using var db = _dbFactory();
                var query = db.CreditNotes
                    .Include(c => c.Sale).ThenInclude(s => s.Customer)
                    .Include(c => c.Customer)
                    .Include(c => c.Lines).ThenInclude(l => l.Product)
                    .Include(c => c.Lines).ThenInclude(l => l.SerialNumber)
                    .Include(c => c.Lines).ThenInclude(l => l.SaleLine)
                    .Include(c => c.Refunds)
                    .AsNoTracking()
                    .AsSplitQuery()
                    .AsQueryable();

                // Totaux sur l'ensemble (avant filtre de recherche texte)
                TotalAvoirsTTC = db.CreditNotes.Sum(c => c.TotalTTC);
                TotalRemboursementsTTC = db.Refunds.Sum(r => r.Montant);
                TotalAvoirsCount = db.CreditNotes.Count();

                // C.25 Recherche Globale F.4.2
                var q = SearchCreditNoteText?.Trim().ToLower();
                if (!string.IsNullOrWhiteSpace(q))
                {
                    query = query.Where(c => (c.Numero != null && c.Numero.ToLower().Contains(q)) ||
                                             (c.Sale != null && c.Sale.Numero != null && c.Sale.Numero.ToLower().Contains(q)) ||
                                             (c.Sale != null && c.Sale.NomClient != null && c.Sale.NomClient.ToLower().Contains(q)) ||
                                             (c.Customer != null && c.Customer.Nom != null && c.Customer.Nom.ToLower().Contains(q)) ||
                                             c.Lines.Any(l => l.SerialNumber != null && l.SerialNumber.Numero != null && l.SerialNumber.Numero.ToLower().Contains(q)));
                }

                // The count is taken after the search, so the page bounds follow the filtered set.
                TotalCreditNotesCount = query.Count();

                // Clamper la page courante dans cette nouvelle fourchette
                if (CurrentCreditNotePage > TotalCreditNotePages) CurrentCreditNotePage = TotalCreditNotePages;
                // After clamping down, this raises the page back to 1 when there are no matches.
                if (CurrentCreditNotePage < 1) CurrentCreditNotePage = 1;

                // Credit notes use the same PageSize as the sales list.
                var skip = (CurrentCreditNotePage - 1) * PageSize;
                var creditNotes = query
                    .OrderByDescending(c => c.Date)
                    .ThenByDescending(c => c.Id)
                    .Skip(skip)
                    .Take(PageSize)
                    .ToList();

                CreditNotes = new ObservableCollection<CreditNote>(creditNotes);
                OnPropertyChanged(nameof(CanGoPreviousCreditNote));
                OnPropertyChanged(nameof(CanGoNextCreditNote));
                OnPropertyChanged(nameof(TotalCreditNotePages));
                OnPropertyChanged(nameof(CreditNotePaginationDisplay));
            }
            catch (Exception ex) { LoggerService.LogException(ex, "SalesViewModel.LoadCreditNotes"); }
        }


        
        /// <summary>
        /// Each page command moves only when its CanGo flag allows it, then reloads that list.
        /// </summary>
        [RelayCommand] public void PreviousCommercialPage() { if (CanGoPreviousCommercial) { CurrentCommercialPage--; LoadCommercialDocuments(); } }
        [RelayCommand] public void NextCommercialPage() { if (CanGoNextCommercial) { CurrentCommercialPage++; LoadCommercialDocuments(); } }

        [RelayCommand] public void PreviousPage() { if (CanGoPrevious) { CurrentPage--; LoadSalesCore(); } }
        [RelayCommand] public void NextPage() { if (CanGoNext) { CurrentPage++; LoadSalesCore(); } }



        /// <summary>
        /// "Avoir" is sent to the return credit-note flow before the CanCreateSales check. If the
        /// dialog delegate is unset, result is false and nothing happens.
        /// </summary>
        [RelayCommand]
        public async Task CreateSalesDocumentAsync(string? docType = null)
        {
            if (docType == "Avoir")
            {
                await OpenNewReturnCreditNoteAsync();
                return;
            }
            if (!CanCreateSales) return;
            bool result = ShowCreateSalesDocumentDialogAsync != null
                && await ShowCreateSalesDocumentDialogAsync(docType);

            if (result)
            {
                // The view switches to the new document's tab only outside the all-documents tab.
                // Unknown types keep the current tab.
                if (!IsAllTab)
                {
                    SelectedTabIndex = docType switch
                    {
                        "Devis" => 1,
                        "Facture proforma" => 2,
                        "Bon de livraison" => 4,
                        "Facture de vente" => 3,
                        _ => SelectedTabIndex
                    };
                }
                RefreshAll();
                SaleCompleted?.Invoke();
            }
        }

        [RelayCommand]
        private async Task NewSaleAsync()
        {
            if (!CanCreateSales) return;
            if (ShowCreateSalesDocumentDialogAsync != null)
            {
                await CreateSalesDocumentAsync("Facture de vente");
                return;
            }
            bool result = ShowNewSaleDialogAsync != null && await ShowNewSaleDialogAsync();
            if (result) { RefreshAll(); SaleCompleted?.Invoke(); }
        }


        /// <summary>
        /// An explicit document argument wins; otherwise the selected commercial document is used.
        /// </summary>
        [RelayCommand]
        private Task ConvertToInvoiceAsync(SalesDocument? doc)
            => ConvertDocumentCoreAsync(doc ?? SelectedCommercialDocument, "Facture de vente");

        /// <summary>
        /// Unified rows pass their CommercialDocument, which may be null.
        /// </summary>
        [RelayCommand]
        private Task ConvertUnifiedToInvoiceAsync(SalesUnifiedItem? item)
            => ConvertDocumentCoreAsync(item?.CommercialDocument, "Facture de vente");

        [RelayCommand]
        private Task ConvertToProformaAsync(SalesDocument? doc)
            => ConvertDocumentCoreAsync(doc ?? SelectedCommercialDocument, "Facture proforma");

        [RelayCommand]
        private Task ConvertUnifiedToProformaAsync(SalesUnifiedItem? item)
            => ConvertDocumentCoreAsync(item?.CommercialDocument, "Facture proforma");

        [RelayCommand]
        private Task ConvertToDeliveryNoteAsync(SalesDocument? doc)
            => ConvertDocumentCoreAsync(doc ?? SelectedCommercialDocument, "Bon de livraison");

        [RelayCommand]
        private Task ConvertUnifiedToDeliveryNoteAsync(SalesUnifiedItem? item)
            => ConvertDocumentCoreAsync(item?.CommercialDocument, "Bon de livraison");


        [RelayCommand]
        private Task ValidateDraftAsync(SalesDocument? doc)
            => ValidateDraftCoreAsync(doc ?? SelectedCommercialDocument);

        [RelayCommand]
        private Task ValidateUnifiedDraftAsync(SalesUnifiedItem? item)
            => ValidateDraftCoreAsync(item?.CommercialDocument);

        /// <summary>
        /// Returns false without opening the dialog when there is no document, it can't be edited,
        /// creation rights are missing, or no dialog is set. Only the document's Id goes to the
        /// dialog.
        /// </summary>
        public async Task<bool> EditSalesDocumentCoreAsync(SalesDocument? doc)
        {
            if (doc == null || !doc.CanEdit || !CanCreateSales || ShowEditSalesDocumentDialogAsync == null) return false;

            try
            {
                var updated = await ShowEditSalesDocumentDialogAsync(doc.Id);
                if (updated)
                {
                    RefreshAll();
                    SaleCompleted?.Invoke();
                }
                return updated;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SalesViewModel.EditSalesDocumentCoreAsync");
                // Errors are shown to the user only when a message delegate is set; otherwise they
                // are only logged.
                if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
                return false;
            }
        }

        [RelayCommand]
        private Task EditSalesDocumentAsync(SalesDocument? doc)
            => EditSalesDocumentCoreAsync(doc ?? SelectedCommercialDocument);

        [RelayCommand]
        private Task EditUnifiedDocumentAsync(SalesUnifiedItem? item)
            => EditSalesDocumentCoreAsync(item?.CommercialDocument);

        /// <summary>
        /// Only drafts can be deleted, and a signed-in user is required because the service
        /// receives it.
        /// </summary>
        private async Task DeleteDraftCoreAsync(SalesDocument? doc)
        {
            if (doc == null || !doc.EstBrouillon || !CanCreateSales) return;
            var currentUser = CurrentSession.CurrentUser;
            if (currentUser == null) return;

            // When ConfirmAsync is unset, the deletion goes ahead without asking.
            bool confirmed = ConfirmAsync == null || await ConfirmAsync($"Supprimer définitivement le brouillon {doc.Numero} ?");
            if (!confirmed) return;

            try
            {
                using var db = _dbFactory();
                await SalesDocumentService.DeleteDraftAsync(db, doc.Id, currentUser);
                // The lists reload only after the delete succeeds.
                RefreshAll();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SalesViewModel.DeleteDraftCoreAsync");
                if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
            }
        }
    }
}
