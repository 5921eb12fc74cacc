/*
 * Wraps one supplier debt as a selectable row whose amount text is parsed into a decimal, and
 * raises Changed when the selection or the amount text changes.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class DebtAllocationRow : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public SupplierDebtRow Debt { get; }

    public event Action? Changed;

    [ObservableProperty] private string _montantText = string.Empty;

    public DebtAllocationRow(SupplierDebtRow debt) => Debt = debt;

    public string Description => $"{Debt.NatureDisplay} du {Debt.FormattedDate} — {Debt.FormattedMontantTTC}";
    public decimal Montant => AmountParser.Parse(MontantText);

    partial void OnIsSelectedChanged(bool value)
    {
        // Selecting a row whose amount is not positive pre-fills the debt's remaining balance.
        // Setting MontantText here also raises Changed through OnMontantTextChanged, so one toggle
        // can notify twice.
        if (value && Montant <= 0)
            MontantText = Debt.Reste.ToString(CultureInfo.InvariantCulture);
        if (!value)
            MontantText = string.Empty;

        Changed?.Invoke();
    }

    partial void OnMontantTextChanged(string value) => Changed?.Invoke();
}
