/*
 * Holds one editable line of a manual entry for data binding: an account, a third-party name, a
 * label, and a debit or a credit as text. The setters raise change notifications, and the debit
 * and credit fields clear each other so a line keeps one side. Callbacks let the owner react to
 * amount or account changes, and the Debit and Credit values parse the text leniently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.Views
{
    public class ManualEntryLineItem : ObservableObject
    {
        private string _tiersNom = string.Empty;
        private string _libelle = string.Empty;
        private string _debitText = string.Empty;
        private string _creditText = string.Empty;
        private AccountOption? _selectedAccount;

        // --- Le compte choisi pour cette ligne ---
        public AccountOption? SelectedAccount
        {
            get => _selectedAccount;
            // OnAccountChanged fires only when SetProperty reports a real change, so assigning the
            // same account again does nothing.
            set { if (SetProperty(ref _selectedAccount, value)) OnAccountChanged?.Invoke(); }
        }

        public string TiersNom
        {
            get => _tiersNom;
            set => SetProperty(ref _tiersNom, value);
        }

        public string Libelle
        {
            get => _libelle;
            set => SetProperty(ref _libelle, value);
        }

        public string DebitText
        {
            get => _debitText;
            // A nonblank amount other than "0" empties CreditText; that nested set sees a blank
            // value and does not clear back. When a credit was present, OnAmountChanged fires
            // twice, once from each setter.
            set { if (SetProperty(ref _debitText, value)) { if (!string.IsNullOrWhiteSpace(value) && value != "0") CreditText = string.Empty; OnAmountChanged?.Invoke(); } }
        }

        public string CreditText
        {
            get => _creditText;
            set { if (SetProperty(ref _creditText, value)) { if (!string.IsNullOrWhiteSpace(value) && value != "0") DebitText = string.Empty; OnAmountChanged?.Invoke(); } }
        }

        /// <summary>
        /// Spaces and non-breaking spaces are removed and a comma becomes a dot before an invariant
        /// parse, so "1 234,50" gives 1234.50. Unparsable text yields 0, and negatives are clamped
        /// to 0.
        /// </summary>
        public decimal Debit => decimal.TryParse(DebitText.Replace(" ", "").Replace("\u00A0", "").Replace(",", ".").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? Math.Max(0, v) : 0;
        public decimal Credit => decimal.TryParse(CreditText.Replace(" ", "").Replace("\u00A0", "").Replace(",", ".").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? Math.Max(0, v) : 0;

        public Action? OnAmountChanged { get; set; }
        public Action? OnAccountChanged { get; set; }

        /// <summary>
        /// Starts as an empty list so bindings never see null.
        /// </summary>
        public List<AccountOption> AvailableAccounts { get; set; } = new List<AccountOption>();
    }
}
