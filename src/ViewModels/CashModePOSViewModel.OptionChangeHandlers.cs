/*
 * Generated setters call these partial hooks after a value changes. Each hook re-raises
 * notifications for its dependent display properties, and the hooks for options that affect
 * amounts also recompute the payment state or the totals.
 */
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Views;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CashModePOSViewModel : ViewModelBase
{
    partial void OnPendingExchangeVoucherChanged(CreditNote? value)
    {
        OnPropertyChanged(nameof(HasPendingExchangeVoucher));
        OnPropertyChanged(nameof(PendingExchangeVoucherText));
    }

    /// <summary>
    /// Payment state is refreshed first and the quick-cash suggestions after it, so both follow the
    /// new rounding step.
    /// </summary>
    partial void OnActiveCashRoundingStepChanged(int value)
    {
        OnPropertyChanged(nameof(RoundingPillText));
        UpdatePaymentState();
        GenerateQuickCashSuggestions();
    }

    partial void OnConvertChangeToCustomerCreditChanged(bool value)
    {
        OnPropertyChanged(nameof(ConvertChangeButtonText));
    }

    partial void OnTouchNumpadTargetChanged(string value)
    {
        OnPropertyChanged(nameof(IsTouchTargetCash));
        OnPropertyChanged(nameof(IsTouchTargetQty));
        OnPropertyChanged(nameof(IsTouchTargetDiscount));
        OnPropertyChanged(nameof(TouchNumpadTargetLabel));
        OnPropertyChanged(nameof(TouchNumpadCurrentValueDisplay));
    }

    partial void OnActivePricingTierChanged(string value)
    {
        // Totals are not recalculated while _isRecalculating is set, so a tier change made during
        // a recalculation does not start a nested one.
        if (!_isRecalculating)
        {
            RecalculateTotals();
        }
    }

    /// <summary>
    /// Display properties are notified on every change, but totals are only recalculated when no
    /// recalculation is already running.
    /// </summary>
    partial void OnPendingConsignmentChanged(PosConsignmentSelection? value)
    {
        OnPropertyChanged(nameof(HasPendingConsignment));
        OnPropertyChanged(nameof(PendingConsignmentAmount));
        OnPropertyChanged(nameof(PendingConsignmentText));
        if (!_isRecalculating)
        {
            RecalculateTotals();
        }
    }
}
