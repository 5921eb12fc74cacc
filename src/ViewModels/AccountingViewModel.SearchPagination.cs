/*
 * Builds the accounting view's filtered, paged list of journal entries. Each call opens a new
 * database context and builds a date-range query, then narrows it by each active filter. It counts
 * the matches, clamps the current page and loads ten entries, newest first, with their lines and
 * accounts. It then flags entries dated on or before the lock date and publishes the page, a
 * summary text and the previous/next flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Q = QuestPDF.Fluent;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AccountingViewModel : ViewModelBase
    {
        private async Task ExecuteSearchAndPaginationAsync()
        {
            await using var context = new AppDbContext();
            var start = StartDate.DateTime.Date;
            // The end bound is the last tick of EndDate's day, so entries at any time on that day
            // still match.
            var end = EndDate.DateTime.Date.AddDays(1).AddTicks(-1);
            
            var query = context.JournalEntries
                .Include(e => e.Lines)
                .ThenInclude(l => l.Account)
                .AsSplitQuery()
                .Where(e => e.Date >= start && e.Date <= end);

            if (!string.IsNullOrWhiteSpace(SelectedJournalFilter) && SelectedJournalFilter != "Tous les journaux")
            {
                // The journal code is the first space-separated word of the selected label.
                string code = SelectedJournalFilter.Split(' ')[0].Trim();
                query = query.Where(e => e.JournalCode == code);
            }

            if (!string.IsNullOrWhiteSpace(SelectedSourceFilter) && SelectedSourceFilter != "Toutes les sources")
            {
                query = query.Where(e => e.Source == SelectedSourceFilter);
            }

            if (!string.IsNullOrWhiteSpace(SelectedAccountFilter) && SelectedAccountFilter != "Tous les comptes")
            {
                string accNum = SelectedAccountFilter.Split(' ')[0].Trim();
                query = query.Where(e => e.Lines.Any(l => l.Account != null && l.Account.Numero == accNum));
            }

            if (!string.IsNullOrWhiteSpace(TiersFilter))
            {
                string t = TiersFilter.Trim().ToLower();
                query = query.Where(e => e.Lines.Any(l => l.TiersNom != null && l.TiersNom.ToLower().Contains(t)));
            }

            if (MontantMinFilter.HasValue && MontantMinFilter.Value > 0)
            {
                // Both amount bounds compare the entry's total debit, and a bound of zero or less
                // counts as unset.
                query = query.Where(e => e.Lines.Sum(l => l.Debit) >= MontantMinFilter.Value);
            }

            if (MontantMaxFilter.HasValue && MontantMaxFilter.Value > 0)
            {
                query = query.Where(e => e.Lines.Sum(l => l.Debit) <= MontantMaxFilter.Value);
            }

            if (!string.IsNullOrWhiteSpace(SearchFilter))
            {
                string s = SearchFilter.Trim().ToLower();
                query = query.Where(e => e.Libelle.ToLower().Contains(s) || e.Numero.ToLower().Contains(s) || e.Piece.ToLower().Contains(s) ||
                    e.Lines.Any(l => l.Account != null && (l.Account.Numero.Contains(s) || l.Account.Libelle.ToLower().Contains(s))));
            }

            TotalEntriesCount = await query.CountAsync();
            // With 23 matches this gives ceil(2.3) = 3 pages, and with no matches it still gives 1
            // page.
            TotalPages = Math.Max(1, (int)Math.Ceiling((double)TotalEntriesCount / 10));
            // Clamping after the count moves a page number left over from a wider search onto the
            // last existing page.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            int skip = (CurrentPage - 1) * 10;
            var pagedEntries = await query
                .OrderByDescending(e => e.Date)
                .ThenByDescending(e => e.Id)
                .Skip(skip)
                .Take(10)
                .ToListAsync();

            var lockDateCheck = await AccountingService.GetLockDateAsync(context);
            foreach (var e in pagedEntries)
            {
                // Without a lock date no entry is flagged.
                e.IsPeriodLocked = lockDateCheck.HasValue && e.Date.Date <= lockDateCheck.Value.Date;
            }

            PagedEntries = new System.Collections.ObjectModel.ObservableCollection<ExpandableJournalEntryItem>(pagedEntries.Select(e => new ExpandableJournalEntryItem(e)));
            // On page 3 of 23 entries, skip is 20, so the summary shows 21 to min(30, 23) = 23.
            int from = TotalEntriesCount == 0 ? 0 : skip + 1;
            int to = Math.Min(skip + 10, TotalEntriesCount);
            PageSummaryDisplay = $"Affichage de {from} à {to} sur {TotalEntriesCount} écritures";
            CanPrevPage = CurrentPage > 1;
            CanNextPage = CurrentPage < TotalPages;
        }
    }
}
