using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Une tranche d'échéancier : rang, date, montant et statut
/// modifiables.</summary>
public partial class InstallmentDraft : ObservableObject
{
    [ObservableProperty] private int _rang;
    /// <summary>
    /// Date and amount are nullable so an instalment can sit half-filled while being edited.
    /// </summary>
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private decimal? _montant;
    [ObservableProperty] private string _statut = string.Empty;
}
