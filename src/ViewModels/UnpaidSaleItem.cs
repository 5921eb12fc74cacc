/*
 * Holds one unpaid sale's fixed figures together with an observable selection flag and allocated
 * amount, and raises AllocationChanged whenever either changes so a listener can recompute totals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using System;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class UnpaidSaleItem : ObservableObject
    {
        /// <summary>
        /// Rows start selected, so a new item counts toward the allocation until it is unticked.
        /// </summary>
        [ObservableProperty] private bool _isSelected = true;
        [ObservableProperty] private decimal _montantAffecte;
        
        public int SaleId { get; set; }
        public string Numero { get; set; } = string.Empty;
        public int? OpeningItemId { get; set; }
        public DateTime DateVente { get; set; }
        public decimal TotalTTC { get; set; }
        public decimal MontantPaye { get; set; }
        public decimal ResteAPayer { get; set; }

        public string FormattedDate => DateVente.ToString("dd/MM/yyyy HH:mm");
        public string FormattedTotalTTC => AppConfig.FormatAmount(TotalTTC);
        public string FormattedMontantPaye => AppConfig.FormatAmount(MontantPaye);
        public string FormattedResteAPayer => AppConfig.FormatAmount(ResteAPayer);
        public string FormattedMontantAffecte => AppConfig.FormatAmount(MontantAffecte);
        
        public event Action? AllocationChanged;

        partial void OnIsSelectedChanged(bool value)
        {
            if (!value) MontantAffecte = 0;
            AllocationChanged?.Invoke();
        }
        
        /// <summary>
        /// The generated setter calls this hook only when the value actually changes, so setting
        /// the same amount raises nothing.
        /// </summary>
        partial void OnMontantAffecteChanged(decimal value)
        {
            AllocationChanged?.Invoke();
        }
    }
}
