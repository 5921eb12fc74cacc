using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Ligne d'une écriture manuelle d'opération diverse : compte, libellé, débit ou crédit, tiers.
/// Prévient le formulaire à chaque changement de montant ou de compte.
/// </summary>
public partial class MiscLineViewModel : ObservableObject
{
    private readonly Action _changed;

    public MiscLineViewModel(Action changed) => _changed = changed;

    [ObservableProperty] private Account? _account;
    [ObservableProperty] private string _libelle = string.Empty;
    [ObservableProperty] private string _debitText = string.Empty;
    [ObservableProperty] private string _creditText = string.Empty;
    [ObservableProperty] private string _tiersNom = string.Empty;

    public decimal Debit => MiscOperationFormViewModel.ParseAmount(DebitText);
    public decimal Credit => MiscOperationFormViewModel.ParseAmount(CreditText);

    partial void OnAccountChanged(Account? value) => _changed();

    partial void OnDebitTextChanged(string value)
    {
        // Une ligne ne porte qu'un côté : un débit saisi efface le crédit.
        if (!string.IsNullOrWhiteSpace(value) && value != "0") CreditText = string.Empty;
        OnPropertyChanged(nameof(Debit));
        _changed();
    }

    partial void OnCreditTextChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value) && value != "0") DebitText = string.Empty;
        OnPropertyChanged(nameof(Credit));
        _changed();
    }
}
