/*
 * Collects a customer payment against the customer's open invoices and opening-balance
 * receivables, spreads it across them, and registers it. The constructor loads the eligible
 * treasury accounts and the outstanding items, then sets SoldeDu and Montant to the full balance
 * and allocates it oldest-first. The generated change hooks re-run the allocation or the account
 * filtering whenever Montant, the mode, the provider or the allocation flags change. SavePayment
 * validates the input, passes the allocations to CustomerPaymentService.RegisterAsync, and raises
 * RequestClose with a receipt, while CancelAsync raises it with null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CustomerPaymentViewModel : ViewModelBase
    {
        public Customer Customer { get; }

        /// <summary>
        /// Sum of ResteAPayer over the listed items. It is the upper bound SavePayment enforces on
        /// Montant.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedSoldeDu))]
        [NotifyPropertyChangedFor(nameof(CanSavePayment))]
        private decimal _soldeDu;

        [ObservableProperty]
        private decimal _montant;

        [ObservableProperty]
        private DateTimeOffset? _paymentDate = DateTimeOffset.Now;

        [ObservableProperty]
        private string _selectedMode = "Espèces";

        [ObservableProperty]
        private string _selectedMobileMoneyProvider = "Wave";

        [ObservableProperty]
        private string _reference = string.Empty;

        [ObservableProperty]
        private string _notes = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSavePayment))]
        private bool _isSaving;

        /// <summary>
        /// The change hooks keep this flag and IsManualAllocation exclusive: turning one on turns
        /// the other off. Turning one off does not turn the other on, so both can be false.
        /// </summary>
        [ObservableProperty]
        private bool _isFifoAllocation = true;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private Account? _selectedTreasuryAccount;

        /// <summary>
        /// Loaded once. RefreshTreasuryAccounts filters this list by mode without querying the
        /// database again.
        /// </summary>
        private List<Account> _allTreasuryAccounts = new();

        public ObservableCollection<Account> TreasuryAccounts { get; } = new();

        public ObservableCollection<string> PaymentModes { get; } = new()
        {
            "Espèces", "Mobile Money", "Virement bancaire", "Chèque", "Autre"
        };

        public ObservableCollection<string> MobileMoneyProviders { get; } = new()
        {
            "Wave", "Orange Money", "MTN MoMo", "Moov Money"
        };

        public ObservableCollection<UnpaidSaleItem> UnpaidSales { get; } = new();

        public bool IsMobileMoneyMode => SelectedMode == "Mobile Money";

        public bool IsReferenceMandatory => SelectedMode == "Mobile Money" || SelectedMode == "Virement bancaire" || SelectedMode == "Chèque";

        public bool ShowTreasuryAccountSelector => SelectedMode != "Espèces" && TreasuryAccounts.Count > 0;

        /// <summary>
        /// Does not look at Montant. SavePayment checks the amount itself.
        /// </summary>
        public bool CanSavePayment => !IsSaving && SoldeDu > 0m;

        public string FormattedSoldeDu => AppConfig.FormatAmount(SoldeDu);

        /// <summary>
        /// Carries the receipt after a successful save, or null when the user cancels.
        /// </summary>
        public event Action<PaymentReceiptModel>? RequestClose;
        /// <summary>
        /// Optional. When it is unset, CancelAsync closes without asking.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }

        public CustomerPaymentViewModel(Customer customer)
        {
            Customer = customer;
            LoadTreasuryAccounts();
            LoadUnpaidSales();
        }

        private void LoadTreasuryAccounts()
        {
            try
            {
                using var context = new AppDbContext();
                // If the query fails, the list becomes empty, so the dialog still opens but shows
                // no account selector.
                _allTreasuryAccounts = context.Accounts
                    .AsNoTracking()
                    .Where(a => a.Actif && (a.Type == "MobileMoney" || (a.Type == "Banque" && a.Numero != "521")))
                    .OrderBy(a => a.Numero)
                    .ToList();
            }
            catch
            {
                _allTreasuryAccounts = new List<Account>();
            }
            RefreshTreasuryAccounts();
        }

        private void RefreshTreasuryAccounts()
        {
            // Cleared first so that switching between Mobile Money and bank modes never mixes the
            // two account types.
            TreasuryAccounts.Clear();
            if (SelectedMode == "Espèces")
            {
                // Cash carries no treasury account, and SavePayment also sends a null account id
                // for it.
                SelectedTreasuryAccount = null;
                OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
                return;
            }

            // Every non-cash mode other than Mobile Money (transfer, cheque, Autre) draws from
            // Banque accounts.
            string targetType = IsMobileMoneyMode ? "MobileMoney" : "Banque";
            var matchingAccounts = _allTreasuryAccounts.Where(a => a.Type == targetType).ToList();
            foreach (var account in matchingAccounts)
            {
                TreasuryAccounts.Add(account);
            }

            Account? operatorAccount = IsMobileMoneyMode
                ? AccountingService.MatchTreasuryAccountByOperator(matchingAccounts, SelectedMobileMoneyProvider)
                : null;
            // Prefers the account matched to the chosen operator, then the first account by
            // Numero. The result is null when no account matches.
            SelectedTreasuryAccount = operatorAccount ?? matchingAccounts.FirstOrDefault();
            OnPropertyChanged(nameof(ShowTreasuryAccountSelector));
        }

        private void LoadUnpaidSales()
        {
            // Unlike LoadTreasuryAccounts, this method catches nothing, so database errors
            // propagate to the caller.
            using var context = new AppDbContext();
            var sales = context.Sales
                .AsNoTracking()
                .Include(s => s.Payments)
                .Include(s => s.CreditNotes)
                    .ThenInclude(cn => cn.Refunds)
                .Where(s => s.CustomerId == Customer.Id && s.Statut != "Annulée" && s.Statut != "Brouillon")
                .OrderBy(s => s.DateVente)
                .ToList();

            UnpaidSales.Clear();
            decimal totalUnlaid = 0m;
            var items = new List<UnpaidSaleItem>();

            foreach (var sale in sales)
            {
                // Item2 is the amount already paid and Item3 the amount still due. Payments,
                // credit notes and refunds are eager-loaded above so they are available to this
                // computation.
                var effective = CustomerPaymentService.ComputeEffectiveRemaining(sale);
                decimal alreadyPaid = effective.Item2;
                decimal remaining = effective.Item3;

                // A residue below one cent counts as settled. For example, 0.005 is skipped and
                // 0.01 is listed.
                if (remaining > 0.009m)
                {
                    items.Add(new UnpaidSaleItem
                    {
                        SaleId = sale.Id,
                        Numero = sale.NumeroDisplay,
                        DateVente = sale.DateVente,
                        TotalTTC = sale.NetFactureTTC,
                        MontantPaye = alreadyPaid,
                        ResteAPayer = remaining,
                        IsSelected = true
                    });
                }
            }

            // Opening-balance receivables become items keyed by OpeningItemId instead of SaleId,
            // using the same threshold.
            items.AddRange(OpeningBalanceService.GetReceivables(context, Customer.Id, true)
                .Where(o => o.Reste > 0.009m)
                .Select(o => new UnpaidSaleItem
                {
                    OpeningItemId = o.ItemId,
                    Numero = o.Numero,
                    DateVente = o.DatePiece,
                    TotalTTC = o.Montant,
                    MontantPaye = o.Paye,
                    ResteAPayer = o.Reste,
                    IsSelected = true
                }));

            // Ordering both sources by date defines the FIFO order. OrderBy is stable, so on equal
            // dates the sales stay ahead of the opening items.
            foreach (var item in items.OrderBy(i => i.DateVente))
            {
                totalUnlaid += item.ResteAPayer;
                // Only in manual mode does an item edit set Montant to the sum of allocations.
                // Because FIFO is off then, OnMontantChanged does not redistribute and undo the
                // edit.
                item.AllocationChanged += () =>
                {
                    if (IsManualAllocation)
                    {
                        Montant = UnpaidSales.Sum(u => u.MontantAffecte);
                    }
                };
                UnpaidSales.Add(item);
            }

            // Setting Montant only triggers OnMontantChanged when the value actually changes and
            // FIFO is on. The explicit DistributeFifo call therefore also covers a reload with an
            // unchanged total, and the manual mode.
            SoldeDu = totalUnlaid;
            Montant = totalUnlaid;
            DistributeFifo();
        }

        private void DistributeFifo()
        {
            // Example: with Montant 150 and items due 100, 80 and 40, the items receive 100, 50
            // and 0.
            decimal remainingAmount = Montant;
            foreach (var item in UnpaidSales)
            {
                if (remainingAmount <= 0)
                {
                    item.MontantAffecte = 0;
                }
                else
                {
                    // An item never gets more than it owes. Any surplus above the total stays
                    // unallocated, and SavePayment's mismatch check then rejects it.
                    decimal payment = Math.Min(remainingAmount, item.ResteAPayer);
                    item.MontantAffecte = payment;
                    remainingAmount -= payment;
                }
            }
        }

        /// <summary>
        /// In manual mode, the allocations typed by the user are left untouched.
        /// </summary>
        partial void OnMontantChanged(decimal value)
        {
            if (IsFifoAllocation)
            {
                DistributeFifo();
            }
        }

        /// <summary>
        /// Notifies the derived flags before refreshing the accounts, since the refresh reads
        /// IsMobileMoneyMode.
        /// </summary>
        partial void OnSelectedModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsMobileMoneyMode));
            OnPropertyChanged(nameof(IsReferenceMandatory));
            RefreshTreasuryAccounts();
        }

        /// <summary>
        /// The provider only affects which account is matched in Mobile Money mode.
        /// </summary>
        partial void OnSelectedMobileMoneyProviderChanged(string value)
        {
            if (IsMobileMoneyMode)
            {
                RefreshTreasuryAccounts();
            }
        }

        /// <summary>
        /// Switching back to FIFO discards any manual allocations.
        /// </summary>
        partial void OnIsFifoAllocationChanged(bool value)
        {
            if (value)
            {
                IsManualAllocation = false;
                DistributeFifo();
            }
        }

        partial void OnIsManualAllocationChanged(bool value)
        {
            if (value) IsFifoAllocation = false;
        }

        [ObservableProperty]
        private bool _isManualAllocation;

        [RelayCommand]
        private void PayAll()
        {
            // In FIFO mode the setter has usually redistributed already. The explicit call still
            // covers the case where Montant already equalled SoldeDu.
            Montant = SoldeDu;
            if (IsFifoAllocation)
            {
                DistributeFifo();
            }
            else
            {
                foreach (var item in UnpaidSales)
                {
                    item.IsSelected = true;
                    item.MontantAffecte = item.ResteAPayer;
                }
            }
        }

        [RelayCommand]
        private async Task SavePayment()
        {
            // Blocks a second save while the first one is still awaiting.
            if (IsSaving) return;

            ErrorMessage = string.Empty;

            var currentUser = CurrentSession.CurrentUser;
            // A null user passes this check; only a signed-in user without the permission is
            // blocked.
            if (currentUser != null && !currentUser.CanEncaisserReglements)
            {
                ErrorMessage = "Accès refusé : Votre profil ne vous autorise pas à encaisser des règlements.";
                return;
            }

            if (Montant <= 0)
            {
                ErrorMessage = "Le montant du règlement doit être strictement supérieur à 0 FCFA.";
                return;
            }

            if (Montant > SoldeDu)
            {
                ErrorMessage = $"Le montant ({Montant:N0} FCFA) ne peut pas dépasser le solde dû total ({SoldeDu:N0} FCFA).";
                return;
            }

            if (IsReferenceMandatory && string.IsNullOrWhiteSpace(Reference))
            {
                ErrorMessage = $"La référence de transaction est obligatoire pour le mode {SelectedMode}.";
                return;
            }

            // Recalculer l'affectation FIFO si activée
            if (IsFifoAllocation)
            {
                // Re-run so the allocations match the final Montant before they are summed.
                DistributeFifo();
            }

            decimal totalAllocated = UnpaidSales.Sum(s => s.MontantAffecte);
            if (totalAllocated <= 0)
            {
                ErrorMessage = "Aucun montant n'a été affecté aux factures impayées.";
                return;
            }

            // Vérifier que le montant saisi correspond au montant total affecté
            if (Math.Abs(totalAllocated - Montant) > 0.01m)
            {
                // The tolerance is 0.01, so 1000 against 999.995 passes, but manual allocations of
                // 950 against 1000 fail.
                ErrorMessage = $"Le montant total saisi ({Montant:N0} FCFA) ne correspond pas à la somme des affectations ({totalAllocated:N0} FCFA).";
                return;
            }

            string finalMode = SelectedMode == "Mobile Money" ? $"Mobile Money ({SelectedMobileMoneyProvider})" : SelectedMode;
            List<PaymentAllocatedSaleItem> allocatedSalesList = new();
            // Built from local time to the second, so two saves in the same second get the same
            // number.
            string receiptNumber = $"REG-{DateTime.Now:yyyyMMddHHmmss}";
            string userName = currentUser?.Nom ?? "Administrateur";
            // The picked date is combined with the current time of day. With no date picked, today
            // is used.
            DateTime dateReglement = (PaymentDate?.Date ?? DateTime.Today).Add(DateTime.Now.TimeOfDay);

            // Set only after validation, so the early returns above leave it false. The finally
            // block resets it.
            IsSaving = true;

            try
            {
                // Only positively allocated items are sent. Each one carries either a SaleId or an
                // OpeningItemId.
                var allocations = UnpaidSales
                    .Where(s => s.MontantAffecte > 0)
                    .Select(s => new CustomerPaymentAllocation(s.SaleId, s.OpeningItemId, s.Numero, s.DateVente, s.TotalTTC, s.ResteAPayer, s.MontantAffecte))
                    .ToList();

                // Cash sends a null id even if an account is still selected.
                int? treasuryAccountId = SelectedMode != "Espèces" ? SelectedTreasuryAccount?.Id : null;

                allocatedSalesList = await CustomerPaymentService.RegisterAsync(
                    Customer, allocations, finalMode, Reference, Notes, dateReglement, currentUser, null, treasuryAccountId);

                // Clamped at zero. For example, SoldeDu 500 and Montant 200 give 300.
                decimal newSoldeDu = Math.Max(0, SoldeDu - Montant);

                string allocatedSalesSummary = string.Join(", ", allocatedSalesList.Select(s => $"{s.SaleNumero} ({s.MontantAffecte:N0} FCFA)"));
                LoggerService.Log("REGLEMENTS", $"Encaissement de {Montant:N0} FCFA ({finalMode}, Réf: {Reference}) pour le client #{Customer.Id} ({Customer.Nom}) sur ventes [{allocatedSalesSummary}] par {userName}");

                var receiptModel = new PaymentReceiptModel
                {
                    ReceiptNumber = receiptNumber,
                    Date = dateReglement,
                    Customer = Customer,
                    MontantTotal = Montant,
                    Mode = finalMode,
                    Reference = Reference,
                    Notes = Notes,
                    AncienSolde = SoldeDu,
                    NouveauSolde = newSoldeDu,
                    EncaissPar = userName,
                    SettledSales = allocatedSalesList
                };

                RequestClose?.Invoke(receiptModel);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SaveCustomerPayment");
                ErrorMessage = "Une erreur est survenue lors de l'enregistrement du règlement : " + ex.Message;
                // Reloads the outstanding amounts from the database, which also resets Montant to
                // the full balance and redistributes it.
                LoadUnpaidSales();
            }
            finally
            {
                IsSaving = false;
            }
        }

        [RelayCommand]
        private async Task CancelAsync()
        {
            // Asks only when a partial amount is entered; a zero or full-balance amount closes at
            // once.
            if (Montant > 0 && Montant != SoldeDu && ConfirmAsync != null)
            {
                if (!await ConfirmAsync("Voulez-vous vraiment annuler la saisie de ce règlement ?"))
                    return;
            }
            RequestClose?.Invoke(null!);
        }
    }
}
