/*
 * Holds one payment mode's total for a cash summary, with flags that classify the mode by exact
 * text match so a view can choose how to show it.
 */
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public class CashPaymentBreakdownItem
    {
        public string Mode { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public decimal Montant { get; set; }
        public string FormattedMontant => AppConfig.FormatAmount(Montant);
        public bool IsCash => Mode == "Espèces";
        public bool IsMobileMoney => Mode == "Mobile Money";
        public bool IsBankTransfer => Mode == "Virement bancaire";
        public bool IsCheque => Mode == "Chèque";
        /// <summary>
        /// Any mode that matches none of the four exact labels, including an empty one, counts as
        /// other.
        /// </summary>
        public bool IsOther => !IsCash && !IsMobileMoney && !IsBankTransfer && !IsCheque;
    }
}
