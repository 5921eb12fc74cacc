/*
 * Holds the observable state of the point-of-sale screen: catalog and cart, selected customer,
 * global discount, totals, payment inputs, the sale-success display, cash session status and
 * several pending options. Each [ObservableProperty] field gets a generated public property whose
 * setter raises change notifications. Fields marked NotifyPropertyChangedFor also notify the
 * computed properties they list. Partial OnXChanged hooks for several fields react to a change by
 * refreshing payment state or recalculating totals.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Views;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CashModePOSViewModel : ViewModelBase
{
    /// <summary>
    /// Collections start as empty instances rather than null, so bindings have something to
    /// enumerate before any data is loaded.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Product> _catalogProducts = new();
    [ObservableProperty] private ObservableCollection<SaleCartLineItem> _cartLines = new();
    [ObservableProperty] private SaleCartLineItem? _selectedCartLine;
    [ObservableProperty] private Customer? _selectedCustomer;
    
    [ObservableProperty] private decimal _globalDiscountValue;
    [ObservableProperty] private string _globalDiscountType = "%";

    /// <summary>
    /// Totals and the VAT summary start at zero and empty, and stay that way until a recalculation
    /// stores values in them.
    /// </summary>
    [ObservableProperty] private decimal _sousTotalHT;
    [ObservableProperty] private decimal _totalTVA;
    [ObservableProperty] private decimal _totalRemise;
    [ObservableProperty] private decimal _totalTTC;
    [ObservableProperty] private ObservableCollection<TvaSummaryItem> _tvaSummaryItems = new();

    [ObservableProperty] private int _pendingDraftsCount;

    /// <summary>
    /// Starts on "Espèces" (as NewSale resets it) so a new sale defaults to the cash payment path.
    /// </summary>
    [ObservableProperty] private string _selectedPaymentMode = "Espèces";
    [ObservableProperty] private string _selectedMobileMoneyProvider = "Manual";
    [ObservableProperty] private Account? _selectedTreasuryAccount;
    [ObservableProperty] private string _transactionReference = "";

    /// <summary>
    /// Cash received and change given back are kept apart from the amount paid and the remaining
    /// balance below, which the split-payment lines also relate to.
    /// </summary>
    [ObservableProperty] private decimal _montantRecu;
    [ObservableProperty] private decimal _monnaieRendue;

    [ObservableProperty] private decimal _montantPaye;
    [ObservableProperty] private decimal _resteAPayer;
    [ObservableProperty] private ObservableCollection<decimal> _quickCashSuggestions = new();
    [ObservableProperty] private bool _isSplitPayment;
    [ObservableProperty] private ObservableCollection<PosPaymentLine> _splitPaymentLines = new();

    /// <summary>
    /// These hold what the success overlay shows after a sale: the invoice number, the change given
    /// and the completed sale itself.
    /// </summary>
    [ObservableProperty] private bool _isSaleSuccessVisible;
    [ObservableProperty] private string _saleSuccessInvoiceNumber = "";
    [ObservableProperty] private decimal _saleSuccessMonnaieRendue;
    [ObservableProperty] private Sale? _lastCompletedSale;

    // Cash Session Management State
    [ObservableProperty] private CashSession? _activeSession;
    [ObservableProperty] private bool _isCashSessionOpen;
    [ObservableProperty] private string _cashSessionStatusText = "Aucune session";
    [ObservableProperty] private string _cashSessionStatusDotColor = "#6E6E66";

    /// <summary>
    /// Setting the voucher also notifies HasPendingExchangeVoucher and PendingExchangeVoucherText,
    /// the properties that are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingExchangeVoucher))]
    [NotifyPropertyChangedFor(nameof(PendingExchangeVoucherText))]
    private CreditNote? _pendingExchangeVoucher;

    /// <summary>
    /// Changing the rounding step updates the pill text, and its change hook also refreshes the
    /// payment state and the quick-cash suggestions.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoundingPillText))]
    private int _activeCashRoundingStep;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertChangeButtonText))]
    private bool _convertChangeToCustomerCredit;

    /// <summary>
    /// The numpad target starts on "Cash". A change notifies five derived properties, so the
    /// highlighted target, its label and the shown value refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTouchTargetCash))]
    [NotifyPropertyChangedFor(nameof(IsTouchTargetQty))]
    [NotifyPropertyChangedFor(nameof(IsTouchTargetDiscount))]
    [NotifyPropertyChangedFor(nameof(TouchNumpadTargetLabel))]
    [NotifyPropertyChangedFor(nameof(TouchNumpadCurrentValueDisplay))]
    private string _touchNumpadTarget = "Cash";

    /// <summary>
    /// The tier starts on "Détail". A change notifies its label and colors, and its hook
    /// recalculates totals.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActivePricingTierLabel))]
    [NotifyPropertyChangedFor(nameof(ActivePricingTierColor))]
    [NotifyPropertyChangedFor(nameof(ActivePricingTierBackgroundColor))]
    private string _activePricingTier = "Détail";

    /// <summary>
    /// A change to the pending consignment notifies its flag, amount and text, and the hook may
    /// also recalculate totals.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingConsignment))]
    [NotifyPropertyChangedFor(nameof(PendingConsignmentAmount))]
    [NotifyPropertyChangedFor(nameof(PendingConsignmentText))]
    private PosConsignmentSelection? _pendingConsignment;
}
