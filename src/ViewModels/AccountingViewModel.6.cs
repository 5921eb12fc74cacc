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
        [ObservableProperty]
        public partial ObservableCollection<VatEntryDetailRow> AllVatEntries { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<VatEntryDetailRow> FilteredVatEntries { get; set; }

        [ObservableProperty]
        public partial string SelectedVatFilter { get; set; }

        [ObservableProperty]
        public partial bool CanLiquidateVat { get; set; }

        [ObservableProperty]
        public partial bool IsVatLiquidationObsolete { get; set; }

        [ObservableProperty]
        public partial decimal VatLiquidationEcart { get; set; }

        [ObservableProperty]
        public partial int SelectedFinancialViewIndex { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<string> FinancialPeriodOptions { get; set; }

        [ObservableProperty]
        public partial string SelectedFinancialPeriodOption { get; set; }

        [ObservableProperty]
        public partial bool IncludeStockEstimation { get; set; }

        [ObservableProperty]
        public partial bool CanEstimateStock { get; set; }

        /// <summary>
        /// HasPartialYearNotice is recomputed whenever the notice text changes, so bindings on it
        /// stay in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPartialYearNotice))]
        public partial string PartialYearNotice { get; set; }

        public bool HasPartialYearNotice =>
            !string.IsNullOrWhiteSpace(PartialYearNotice);

        [ObservableProperty]
        public partial IncomeStatementResult? IncomeStatementResult { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<IncomeStatementItem> IncomeStatementItems { get; set; }

        [ObservableProperty]
        public partial BalanceSheetResult? BalanceSheetResult { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<BalanceSheetLine> ActifLines { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<BalanceSheetLine> PassifLines { get; set; }

        [ObservableProperty]
        public partial bool IsPeriodLocked { get; set; }

        [ObservableProperty]
        public partial string LockedPeriodBadgeText { get; set; }

        [ObservableProperty]
        public partial bool IsFiscalYearClosed { get; set; }

        [ObservableProperty]
        public partial bool IsLoading { get; set; }

        [ObservableProperty]
        public partial bool HasOpenFiscalYear { get; set; }

        [ObservableProperty]
        public partial string CurrentFiscalYearTitle { get; set; }

        /// <summary>
        /// The period dates must be updated before the refresh, since every data load reads
        /// StartDate and EndDate.
        /// </summary>
        partial void OnSelectedPeriodOptionChanged(string value)
        {
            // The returned tasks are discarded, so loads started by quick successive changes can
            // overlap and complete in any order.
            UpdatePeriodDates();
            _ = RefreshAllDataAsync();
        }

        /// <summary>
        /// Date edits only trigger a refresh under the custom period; for preset options the dates
        /// are set by UpdatePeriodDates, and the option change already refreshes.
        /// </summary>
        partial void OnStartDateChanged(DateTimeOffset value)
        {
            if (SelectedPeriodOption == "Personnalisée") _ = RefreshAllDataAsync();
        }

        partial void OnEndDateChanged(DateTimeOffset value)
        {
            if (SelectedPeriodOption == "Personnalisée") _ = RefreshAllDataAsync();
        }

        partial void OnSelectedBottomTabIndexChanged(int value)
        {
            _ = LoadTabSpecificDataAsync(value);
        }

        /// <summary>
        /// Any filter change returns to page 1, since the current page number may exceed the page
        /// count of the new filtered result.
        /// </summary>
        partial void OnSearchFilterChanged(string value)
        {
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

        /// <summary>
        /// The VAT filter is applied in memory to the loaded entries, without a reload.
        /// </summary>
        partial void OnSelectedVatFilterChanged(string value)
        {
            FilterVatEntries();
        }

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

        /// <summary>
        /// Paging is bounded to 1..TotalPages; at either end the command does nothing and starts no
        /// load.
        /// </summary>
        [RelayCommand]
        private void PrevPage() { if (CurrentPage > 1) { CurrentPage--; _ = LoadPagedEntriesAsync(); } }

        [RelayCommand]
        private void NextPage() { if (CurrentPage < TotalPages) { CurrentPage++; _ = LoadPagedEntriesAsync(); } }

        /// <summary>
        /// Each assignment fires its own change handler, so resetting several filters starts
        /// several loads, and the period change also refreshes all data.
        /// </summary>
        [RelayCommand]
        private void ResetFilters()
        {
            SearchFilter = "";
            SelectedPeriodOption = "Exercice en cours";
            SelectedAccountFilter = "Tous les comptes";
            SelectedJournalFilter = "Tous les journaux";
            SelectedSourceFilter = "Toutes les sources";
        }

        [RelayCommand]
        private async Task LiquidateVatAsync()
        {
            try
            {
                var journalService = App.Current?.Services?.GetService(typeof(JournalService)) as JournalService;
                // Without a resolvable JournalService, liquidation returns silently with no
                // notification, unlike the payment command, which warns.
                if (journalService == null) return;

                // The year in the description comes from StartDate only; a period spanning two
                // years is labelled with the first.
                var year = StartDate.Year;
                var vatSummary = await _dataService.GetVatSummaryAsync(StartDate, EndDate, TenantFilter);
                var obligation = vatSummary.VatPaidToState;
                var availableDeduction = vatSummary.VatRecoverable + vatSummary.PriorYearCredit;

                // The liquidation can only offset as much as is available: with an obligation of
                // 1,000 and 700 deductible (recoverable plus prior-year credit), 700 is offset and
                // 300 remains due; with 1,000 deductible, 1,000 is offset and nothing remains.
                decimal crAmount = Math.Min(obligation, availableDeduction);
                decimal dbRestant = obligation - crAmount;

                string description = $"Liquidation TVA – {year}";
                await journalService.LiquidateYearlyVatAsync(
                    crAmount, dbRestant, description, StartDate, TenantFilter);

                AppNotificationService.Current.Success(
                    AppTextService.Get("accounting.vat.liquidationSuccess"),
                    AppTextService.Get("accounting.vat.liquidationSuccessTitle"));
                await RefreshAllDataAsync();
            }
            catch (Exception ex)
            {
                AppNotificationService.Current.Error(
                    ex.Message,
                    AppTextService.Get("accounting.vat.liquidationErrorTitle"));
            }
        }

        [RelayCommand]
        private async Task ReverseAndReliquidateVatAsync()
        {
            try
            {
                var journalService = App.Current?.Services?.GetService(typeof(JournalService)) as JournalService;
                if (journalService == null) return;

                // Reversal always covers the whole calendar year of StartDate, even when the
                // selected period is shorter.
                var yearStart = new DateTime(StartDate.Year, 1, 1);
                var yearEnd = new DateTime(StartDate.Year, 12, 31);

                int reversed = await journalService.ReverseVatLiquidationEntriesAsync(
                    yearStart, yearEnd, TenantFilter,
                    $"Contre-passation obsolète – {StartDate.Year}");

                // When no liquidation entries were reversed, a new liquidation is not posted, so a
                // second liquidation cannot be stacked on top of one that still stands.
                if (reversed == 0)
                {
                    AppNotificationService.Current.Info(
                        AppTextService.Get("accounting.vat.reverseNothingMessage"),
                        AppTextService.Get("accounting.vat.reverseNothingTitle"));
                    return;
                }

                // The new liquidation reuses the same command, which reads the VAT summary again
                // after the reversal and refreshes the screen itself on success.
                await LiquidateVatAsync();
            }
            catch (Exception ex)
            {
                AppNotificationService.Current.Error(
                    ex.Message,
                    AppTextService.Get("accounting.vat.reverseErrorTitle"));
            }
        }

        [RelayCommand]
        private async Task OpenVatPaymentAsync()
        {
            try
            {
                var vatSummary = await _dataService.GetVatSummaryAsync(StartDate, EndDate, TenantFilter);
                var obligation = vatSummary.VatPaidToState;
                var availableDeduction = vatSummary.VatRecoverable + vatSummary.PriorYearCredit;
                // The payable balance is clamped at zero, so a year where deductions exceed the
                // obligation yields 0 rather than a negative amount to pay.
                decimal balanceAmount = Math.Max(0, obligation - availableDeduction);
                int year = StartDate.Year;

                var paymentService = App.Current?.Services?.GetService(typeof(JournalService)) as JournalService;
                if (paymentService == null)
                {
                    AppNotificationService.Current.Warning(
                        AppTextService.Get("accounting.vat.paymentServiceUnavailableMessage"),
                        AppTextService.Get("accounting.vat.paymentServiceUnavailableTitle"));
                    return;
                }

                var settlementCandidate = await paymentService.GetVatYearEndSettlementCandidateAsync(
                    year,
                    balanceAmount,
                    TenantFilter);

                // When the settlement cannot proceed, the message comes from the candidate itself
                // and no dialog is opened.
                if (!settlementCandidate.CanSettle)
                {
                    AppNotificationService.Current.Warning(
                        settlementCandidate.Message,
                        AppTextService.Get("accounting.vat.paymentUnavailableTitle"));
                    return;
                }

                var dialog = new Views.VatPaymentDialog(
                    year,
                    balanceAmount,
                    settlementCandidate.MatchedAmount,
                    settlementCandidate.OutstandingAmount);
                var win = dialog.GetWindow();

                // The dialog is only shown under a classic desktop lifetime; otherwise IsConfirmed
                // is read without the dialog having been shown.
                if (App.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lt)
                {
                    await win.ShowDialog<bool?>(lt.MainWindow!);
                }

                if (dialog.IsConfirmed)
                {
                    var selectedAccount = dialog.SelectedPaymentAccount;
                    // A confirmed dialog without a payment account still aborts, since the payment
                    // needs an account to post against.
                    if (string.IsNullOrEmpty(selectedAccount))
                    {
                        AppNotificationService.Current.Warning(
                            AppTextService.Get("accounting.vat.paymentAccountMissingMessage"),
                            AppTextService.Get("accounting.vat.paymentAccountMissingTitle"));
                        return;
                    }

                    // The amount paid is the outstanding amount from the settlement candidate, not
                    // the dialog's balance amount, so the part already matched is not paid twice.
                    await paymentService.PayVatYearEndAsync(
                        year,
                        selectedAccount,
                        settlementCandidate.OutstandingAmount,
                        dialog.SelectedDate,
                        TenantFilter);

                    AppNotificationService.Current.Success(
                        AppTextService.Get("accounting.vat.paymentSuccess"),
                        AppTextService.Get("accounting.vat.paymentSuccessTitle"));

                    await RefreshAllDataAsync();
                }
            }
            catch (Exception ex)
            {
                AppNotificationService.Current.Error(
                    ex.Message,
                    AppTextService.Get("accounting.vat.paymentErrorTitle"));
            }
        }

        [RelayCommand]
        private async Task ExportVatPdfAsync()
        {
            try
            {
                var (exportData, settlement, balanceAmount) = await PrepareVatExportDataAsync();

                await _exportService.ExportVatReportToPdfAsync(
                    exportData,
                    settlement,
                    CurrentSettings?.FiscalYearClosed == 1,
                    balanceAmount);

                AppNotificationService.Current.Success(
                    AppTextService.Get("accounting.vat.exportSuccess"),
                    AppTextService.Get("accounting.vat.exportSuccessTitle"));
            }
            catch (Exception ex)
            {
                AppNotificationService.Current.Error(
                    ex.Message,
                    AppTextService.Get("accounting.vat.exportErrorTitle"));
            }
        }
    }
}
