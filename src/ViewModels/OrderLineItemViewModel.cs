/*
 * Holds one order line: the product, its quantity, its unit cost before tax and its VAT rate, plus
 * computed totals and a text showing the purchase-unit conversion. Changing quantity, cost or rate
 * raises notifications for the dependent computed values and fires Changed, so an owner can
 * recompute the order totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class OrderLineItemViewModel : ObservableObject
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string CodeBarre { get; set; } = null!;

        [ObservableProperty]
        private decimal _quantite = 1;

        [ObservableProperty]
        private decimal _coutUnitaireHT;

        [ObservableProperty]
        private decimal _tauxTVA = 18;

        /// <summary>
        /// For example, Quantite 3, CoutUnitaireHT 1000 and TauxTVA 18 give TotalHT 3000, TotalTVA
        /// 540 and TotalTTC 3540; only the VAT is rounded to 2 decimals.
        /// </summary>
        public decimal TotalHT => Quantite * CoutUnitaireHT;
        public decimal TotalTVA => Math.Round(TotalHT * (TauxTVA / 100), 2);
        public decimal TotalTTC => TotalHT + TotalTVA;
        public decimal FacteurConversion { get; set; } = 1;
        public string UniteVente { get; set; } = "Unité";
        /// <summary>Variante optionnelle (RAM/Stockage/Couleur) — null = produit sans variante.</summary>
        public int? VariantId { get; set; }
        public string? UniteAchat { get; set; }

        /// <summary>
        /// The conversion is shown only when a purchase unit is set and the factor is above 1.
        /// </summary>
        public bool HasConversion => !string.IsNullOrWhiteSpace(UniteAchat) && FacteurConversion > 1m;
        /// <summary>
        /// For example, Quantite 24 with FacteurConversion 12 shows 2 purchase units; the quotient
        /// is rounded to 3 decimals.
        /// </summary>
        public string ConversionText => HasConversion
            ? $"{AmountTextBox.Format(Math.Round(Quantite / FacteurConversion, 3), 3)} {UniteAchat} × {FacteurConversion:0.###} = {Qty.Format(Quantite)} {UniteVente}"
            : string.Empty;

        public event Action? Changed;

        /// <summary>
        /// Only quantity feeds ConversionText. FacteurConversion and UniteAchat are plain
        /// properties, so changing them raises no notification.
        /// </summary>
        partial void OnQuantiteChanged(decimal value)
        {
            OnPropertyChanged(nameof(ConversionText));
            OnPropertyChanged(nameof(TotalHT));
            OnPropertyChanged(nameof(TotalTVA));
            OnPropertyChanged(nameof(TotalTTC));
            Changed?.Invoke();
        }
        partial void OnCoutUnitaireHTChanged(decimal value) { OnPropertyChanged(nameof(TotalHT)); OnPropertyChanged(nameof(TotalTVA)); OnPropertyChanged(nameof(TotalTTC)); Changed?.Invoke(); }
        partial void OnTauxTVAChanged(decimal value)        { OnPropertyChanged(nameof(TotalHT)); OnPropertyChanged(nameof(TotalTVA)); OnPropertyChanged(nameof(TotalTTC)); Changed?.Invoke(); }
    }
}
