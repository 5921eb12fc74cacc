using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Une ligne de règlement du POS : elle porte son MODE, et pour le Mobile Money le FOURNISSEUR.
    /// </summary>
    public partial class PosPaymentLine : ObservableObject
    {
        [ObservableProperty] private string _mode = "Espèces";
        [ObservableProperty] private string _mobileMoneyProvider = "Orange Money";
        [ObservableProperty] private decimal _montant;
        [ObservableProperty] private string _reference = string.Empty;

        /// <summary>Avoir client encaissé sur cette ligne.</summary>
        public int? CreditNoteId { get; set; }

        public bool IsCash => Mode == "Espèces";
        public bool IsMobileMoney => Mode == "Mobile Money";
        public bool IsCreditNote => Mode == "Avoir client";
        /// <summary>
        /// Every mode other than cash, including credit note and "Autre", asks for a reference.
        /// </summary>
        public bool RequiresRef => Mode != "Espèces";

        /// <summary>Libellé de mode effectif : « Mobile Money (Orange Money) » selon le fournisseur ;
        /// les autres modes gardent leur libellé tel quel.</summary>
        public string EffectiveMode =>
            IsMobileMoney && !string.IsNullOrWhiteSpace(MobileMoneyProvider)
                ? $"{Mode} ({MobileMoneyProvider})"
                : Mode;

        /// <summary>Modes proposés : « Mobile Money » porte le fournisseur.</summary>
        public ObservableCollection<string> AvailableModes { get; } = new()
        {
            "Espèces", "Mobile Money", "Avoir client", "Virement bancaire", "Chèque", "Autre"
        };

        public IReadOnlyList<string> MobileMoneyProviders { get; } =
            new[] { "Orange Money", "MTN MoMo", "Moov Money", "Wave" };

        /// <summary>
        /// Raised after any change to mode, provider, amount or reference, so a listener can
        /// recompute sale totals; CreditNoteId changes do not raise it.
        /// </summary>
        public event System.Action? LineChanged;

        /// <summary>
        /// Derived flags are not observable fields, so each must be raised here when Mode changes
        /// or bindings keep stale values.
        /// </summary>
        partial void OnModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsCash));
            OnPropertyChanged(nameof(IsMobileMoney));
            OnPropertyChanged(nameof(IsCreditNote));
            OnPropertyChanged(nameof(RequiresRef));
            OnPropertyChanged(nameof(EffectiveMode));
            LineChanged?.Invoke();
        }

        /// <summary>
        /// The provider is kept even when the mode is not Mobile Money; it only affects
        /// EffectiveMode while IsMobileMoney is true.
        /// </summary>
        partial void OnMobileMoneyProviderChanged(string value)
        {
            OnPropertyChanged(nameof(EffectiveMode));
            LineChanged?.Invoke();
        }

        partial void OnMontantChanged(decimal value) => LineChanged?.Invoke();
        partial void OnReferenceChanged(string value) => LineChanged?.Invoke();
    }
}
