/*
 * Reloads accounting data whenever one of the view model's bound settings changes. Each hook is a
 * partial method that the toolkit's generated property setters call after the value changes. Most
 * hooks start an async load and discard the task, so the setter returns at once and loads can
 * overlap. Period changes recompute the dates before refreshing everything, and entry filters
 * reset paging first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AccountingViewModel : ViewModelBase
    {
        partial void OnSelectedPeriodOptionChanged(string value)
        {
            // The dates are updated before the refresh starts so that the refresh reads the new
            // range.
            UpdatePeriodDates();
            _ = RefreshAllDataAsync();
        }

        partial void OnStartDateChanged(DateTimeOffset value)
        {
            // Date edits trigger a refresh only when the "Personnalisée" option is selected.
            if (SelectedPeriodOption == "Personnalisée") _ = RefreshAllDataAsync();
        }

        partial void OnEndDateChanged(DateTimeOffset value)
        {
            if (SelectedPeriodOption == "Personnalisée") _ = RefreshAllDataAsync();
        }

        partial void OnSelectedBottomTabIndexChanged(int value)
        {
            // Only the newly selected tab's data is loaded, keyed by its index.
            _ = LoadTabSpecificDataAsync(value);
        }

        partial void OnSearchFilterChanged(string value)
        {
            // Going back to page 1 before loading keeps the request inside the newly filtered
            // results.
            CurrentPage = 1;
            _ = LoadPagedEntriesAsync();
        }

        partial void OnSelectedAccountFilterChanged(string value)
        {
            CurrentPage = 1;
            _ = LoadPagedEntriesAsync();
        }

        partial void OnSelectedJournalFilterChanged(string value)
        {
            CurrentPage = 1;
            _ = LoadPagedEntriesAsync();
        }

        partial void OnSelectedSourceFilterChanged(string value)
        {
            CurrentPage = 1;
            _ = LoadPagedEntriesAsync();
        }

        partial void OnSelectedJournalOptionChanged(string value)
        {
            _ = LoadJournalReportDataAsync();
        }

        partial void OnSelectedGlAccountChanged(string value)
        {
            _ = LoadGeneralLedgerDataAsync();
        }

        partial void OnSelectedClassFilterChanged(string value)
        {
            _ = LoadTrialBalanceDataAsync();
        }

        partial void OnOnlyAccountsWithMovementsChanged(bool value)
        {
            _ = LoadTrialBalanceDataAsync();
        }

        partial void OnSelectedVatFilterChanged(string value)
        {
            // Unlike the other hooks, this one runs synchronously and starts no async load.
            FilterVatEntries();
        }

        /// <summary>
        /// The view, the period and the stock option all reload the same statements data.
        /// </summary>
        partial void OnSelectedFinancialViewIndexChanged(int value)
        {
            _ = LoadFinancialStatementsDataAsync();
        }

        partial void OnSelectedFinancialPeriodOptionChanged(string value)
        {
            _ = LoadFinancialStatementsDataAsync();
        }

        partial void OnIncludeStockEstimationChanged(bool value)
        {
            _ = LoadFinancialStatementsDataAsync();
        }

    }
}
