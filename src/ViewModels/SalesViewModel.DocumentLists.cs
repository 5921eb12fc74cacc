/*
 * Builds the paged lists for the sales screen from the database. LoadUnifiedDocuments merges
 * sales, commercial documents and credit notes into one list. It filters that list by period,
 * status and search text, sorts it in memory and keeps one page. LoadCommercialDocuments works on
 * the active document type only: it computes summary figures, then filters, counts and pages in
 * the database. LoadSales runs LoadSalesCore and LoadTabCounts, then reloads whichever of these
 * two lists the current tab shows. Each loader opens its own context from _dbFactory and logs
 * exceptions through LoggerService instead of letting them propagate.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SalesViewModel : ViewModelBase
    {
        /// <summary>
        /// Paging happens only after the three sources are merged, so every matching sale, document
        /// and credit note is loaded on each call.
        /// </summary>
        public void LoadUnifiedDocuments()
        {
            try
            {
                using var db = _dbFactory();
                // The period filters below apply only when both bounds have values, and the end
                // bound is exclusive.
                var (start, end) = ResolvePeriodBounds(SelectedAllPeriod);
                // A null search gives null, and whitespace-only text trims to empty, so in both
                // cases the IsNullOrWhiteSpace checks skip text filtering.
                var q = SearchAllText?.Trim().ToLower();
                // A blank selection or "Tous" means no status filter.
                var statusFilter = string.IsNullOrWhiteSpace(SelectedAllStatus) || SelectedAllStatus == "Tous" ? null : SelectedAllStatus;

                // AsSplitQuery loads each included collection (Lines, CreditNotes) with its own
                // SQL query, so one sale with many lines and credit notes does not multiply rows.
                IQueryable<Sale> salesQuery = db.Sales.AsNoTracking().AsSplitQuery()
                    .Include(s => s.Customer)
                    .Include(s => s.Vendeur)
                    .Include(s => s.Lines)
                    .ThenInclude(l => l.SerialNumber)
                    .Include(s => s.CreditNotes);

                if (start.HasValue && end.HasValue)
                {
                    salesQuery = salesQuery.Where(s => s.DateVente >= start.Value && s.DateVente < end.Value);
                }
                if (statusFilter != null)
                {
                    salesQuery = salesQuery.Where(s => s.Statut == statusFilter);
                }
                if (!string.IsNullOrWhiteSpace(q))
                {
                    // Both sides are lowercased, so the match ignores case. A sale also matches
                    // when any of its lines carries a serial number containing the text.
                    salesQuery = salesQuery.Where(s =>
                        (s.Numero != null && s.Numero.ToLower().Contains(q)) ||
                        (s.NomClient != null && s.NomClient.ToLower().Contains(q)) ||
                        (s.Customer != null && s.Customer.Nom.ToLower().Contains(q)) ||
                        s.Lines.Any(l => l.SerialNumber != null && l.SerialNumber.Numero.ToLower().Contains(q)));
                }

                // Keeps every document that is not a "Facture de vente", plus those invoices that
                // are still drafts.
                var docsQuery = db.SalesDocuments.AsNoTracking()
                    .Include(d => d.Customer)
                    .Include(d => d.Commercial)
                    .Where(d => d.TypeDocument != "Facture de vente" || d.EstBrouillon);

                if (start.HasValue && end.HasValue)
                {
                    docsQuery = docsQuery.Where(d => d.DateEmission >= start.Value && d.DateEmission < end.Value);
                }
                if (statusFilter != null)
                {
                    // Choosing "Converti" also matches the "Convertie" spelling, so both stored
                    // forms count as converted.
                    docsQuery = statusFilter == "Converti"
                        ? docsQuery.Where(d => d.Statut == "Converti" || d.Statut == "Convertie")
                        : docsQuery.Where(d => d.Statut == statusFilter);
                }
                if (!string.IsNullOrWhiteSpace(q))
                {
                    docsQuery = docsQuery.Where(d =>
                        d.Numero.ToLower().Contains(q) ||
                        d.NomClient != null && d.NomClient.ToLower().Contains(q) ||
                        d.Customer != null && d.Customer.Nom.ToLower().Contains(q) ||
                        (d.ReferenceExterne != null && d.ReferenceExterne.ToLower().Contains(q)) ||
                        (d.SourceDocumentNumero != null && d.SourceDocumentNumero.ToLower().Contains(q)));
                }

                // Credit notes have no status clause, so they appear only when no status is
                // selected. Any chosen status hides them completely.
                var includeCredits = statusFilter == null;
                var credits = new List<CreditNote>();
                if (includeCredits)
                {
                    // Include(c => c.Lines) is repeated so that each ThenInclude can load a
                    // different navigation of the same lines.
                    IQueryable<CreditNote> creditQuery = db.CreditNotes.AsNoTracking().AsSplitQuery()
                        .Include(c => c.Customer)
                        .Include(c => c.Sale).ThenInclude(s => s.Customer)
                        .Include(c => c.Refunds)
                        .Include(c => c.Lines)
                        .ThenInclude(l => l.Product)
                        .Include(c => c.Lines)
                        .ThenInclude(l => l.SerialNumber)
                        .Include(c => c.Lines)
                        .ThenInclude(l => l.SaleLine);

                    if (start.HasValue && end.HasValue)
                    {
                        creditQuery = creditQuery.Where(c => c.Date >= start.Value && c.Date < end.Value);
                    }
                    if (!string.IsNullOrWhiteSpace(q))
                    {
                        creditQuery = creditQuery.Where(c =>
                            c.Numero.ToLower().Contains(q) ||
                            (c.Sale != null && c.Sale.Numero != null && c.Sale.Numero.ToLower().Contains(q)) ||
                            (c.Sale != null && c.Sale.NomClient != null && c.Sale.NomClient.ToLower().Contains(q)) ||
                            (c.Customer != null && c.Customer.Nom.ToLower().Contains(q)) ||
                            c.Lines.Any(l => l.SerialNumber != null && l.SerialNumber.Numero.ToLower().Contains(q)));
                    }
                    credits = creditQuery.ToList();
                }

                var combined = new List<SalesUnifiedItem>();
                // Each ToList runs its query, and the SalesUnifiedItem factory methods project the
                // rows into one common row type.
                combined.AddRange(salesQuery.ToList().Select(SalesUnifiedItem.FromSale));
                combined.AddRange(docsQuery.ToList().Select(SalesUnifiedItem.FromCommercialDocument));
                combined.AddRange(credits.Select(SalesUnifiedItem.FromCreditNote));

                // Newest first by SortDate; rows with the same date are ordered by SortId, highest
                // first.
                var filtered = combined.OrderByDescending(i => i.SortDate).ThenByDescending(i => i.SortId).ToList();
                // FilteredAllCount is assigned before the clamp below reads TotalAllPages.
                FilteredAllCount = filtered.Count;

                // The upper clamp runs first. If TotalAllPages is 0, the page drops to 0 here, and
                // the next check raises it back to 1.
                if (CurrentAllPage > TotalAllPages)
                {
                    CurrentAllPage = TotalAllPages;
                }
                if (CurrentAllPage < 1)
                {
                    CurrentAllPage = 1;
                }

                // For example, page 3 with a PageSize of 20 skips 40 items and takes up to the
                // next 20.
                var page = filtered.Skip((CurrentAllPage - 1) * PageSize).Take(PageSize).ToList();

                // A new collection replaces the old one, so the bound view receives the whole page
                // at once.
                UnifiedDocuments = new ObservableCollection<SalesUnifiedItem>(page);
                // These paging properties are raised here so the view re-reads them after the
                // count and current page have changed.
                OnPropertyChanged(nameof(CanGoPreviousAll));
                OnPropertyChanged(nameof(CanGoNextAll));
                OnPropertyChanged(nameof(TotalAllPages));
                OnPropertyChanged(nameof(AllPaginationDisplay));
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so UnifiedDocuments keeps its previous
                // contents.
                LoggerService.LogException(ex, "SalesViewModel.LoadUnifiedDocuments");
            }
        }

        public void LoadCommercialDocuments()
        {
            string docType = ActiveCommercialDocumentType;
            // With no active document type there is nothing to load, and the lists stay as they
            // are.
            if (docType == null) return;
            try
            {
                using var db = _dbFactory();
                var q = db.SalesDocuments.AsNoTracking().Where(d => d.TypeDocument == docType);

                // The summary figures cover every document of this type, ignoring the status,
                // period and search filters. Only three columns are fetched.
                var stats = q.Select(d => new { d.TotalTtc, d.Statut, d.EstBrouillon }).ToList();
                CommercialTotalCount = stats.Count;
                CommercialTotalTtc = stats.Sum(d => d.TotalTtc);
                CommercialConvertedCount = stats.Count(d => d.Statut == "Converti" || d.Statut == "Convertie");
                // Drafts always count as pending. So does any status other than converted,
                // "Refusé" or "Annulée". A draft whose status is "Converti" therefore counts in
                // both the converted and the pending totals.
                CommercialPendingCount = stats.Count(d => d.EstBrouillon || (d.Statut != "Converti" && d.Statut != "Convertie" && d.Statut != "Refusé" && d.Statut != "Annulée"));

                // A second query includes customer, commercial and lines, because it returns the
                // full rows for the page.
                var filteredQuery = db.SalesDocuments.AsNoTracking().AsSplitQuery()
                    .Include(d => d.Customer)
                    .Include(d => d.Commercial)
                    .Include(d => d.Lines)
                    .Where(d => d.TypeDocument == docType);

                if (!string.IsNullOrWhiteSpace(SelectedCommercialStatus) && SelectedCommercialStatus != "Tous")
                {
                    filteredQuery = SelectedCommercialStatus == "Converti"
                        ? filteredQuery.Where(d => d.Statut == "Converti" || d.Statut == "Convertie")
                        : filteredQuery.Where(d => d.Statut == SelectedCommercialStatus);
                }

                var (start, end) = ResolvePeriodBounds(SelectedCommercialPeriod);
                if (start.HasValue && end.HasValue)
                {
                    filteredQuery = filteredQuery.Where(d => d.DateEmission >= start.Value && d.DateEmission < end.Value);
                }

                var query = SearchCommercialText?.Trim().ToLower();
                if (!string.IsNullOrWhiteSpace(query))
                {
                    filteredQuery = filteredQuery.Where(d =>
                        d.Numero.ToLower().Contains(query) ||
                        d.NomClient != null && d.NomClient.ToLower().Contains(query) ||
                        d.Customer != null && d.Customer.Nom.ToLower().Contains(query) ||
                        (d.ReferenceExterne != null && d.ReferenceExterne.ToLower().Contains(query)) ||
                        (d.SourceDocumentNumero != null && d.SourceDocumentNumero.ToLower().Contains(query)));
                }

                // Unlike the unified list, the total is counted in the database before any rows
                // are fetched.
                FilteredCommercialCount = filteredQuery.Count();
                if (CurrentCommercialPage > TotalCommercialPages)
                {
                    CurrentCommercialPage = TotalCommercialPages;
                }
                if (CurrentCommercialPage < 1)
                {
                    CurrentCommercialPage = 1;
                }

                // Sorting by DateEmission and then Id, both descending, gives a stable order. This
                // keeps Skip and Take consistent from one page to the next.
                var page = filteredQuery.OrderByDescending(d => d.DateEmission).ThenByDescending(d => d.Id).Skip((CurrentCommercialPage - 1) * PageSize).Take(PageSize).ToList();
                // The existing collection is cleared and refilled rather than replaced, so
                // bindings to CommercialDocuments keep the same instance.
                CommercialDocuments.Clear();
                foreach (var d in page) CommercialDocuments.Add(d);
                OnPropertyChanged(nameof(CanGoPreviousCommercial));
                OnPropertyChanged(nameof(CanGoNextCommercial));
                OnPropertyChanged(nameof(TotalCommercialPages));
                OnPropertyChanged(nameof(CommercialPaginationDisplay));
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SalesViewModel.LoadCommercialDocuments");
            }
        }

        /// <summary>
        /// LoadSalesCore and LoadTabCounts always run first. After them, at most one list reloads,
        /// and the all-documents tab wins if both tab flags are set.
        /// </summary>
        public void LoadSales()
        {
            LoadSalesCore();
            LoadTabCounts();
            if (IsAllTab)
            {
                LoadUnifiedDocuments();
                return;
            }
            if (IsCommercialDocTab)
            {
                LoadCommercialDocuments();
            }
        }
    }
}
