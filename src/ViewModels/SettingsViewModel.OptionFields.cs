/*
 * Holds the settings screen's option values as observable fields. The CommunityToolkit source
 * generator turns each underscored field into a public property that raises change notifications.
 * Bound controls therefore refresh only when a value is set through that property, not by writing
 * the field directly.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    [ObservableProperty] private bool _blockCreditWhenOverdue;
    [ObservableProperty] private decimal _overdueToleranceDays;
    [ObservableProperty] private bool _allowSellersToCollectPayments;
    [ObservableProperty] private bool _requireOpenSessionToSell;
    [ObservableProperty] private decimal _defaultCashFloat;
    [ObservableProperty] private bool _autoPrintReceipt;
    [ObservableProperty] private bool _cashModeFullScreen;
    [ObservableProperty] private bool _printPreparationTicket;
    [ObservableProperty] private int _returnDeadlineDays;
    [ObservableProperty] private decimal _maxRefundWithoutAuth;
    [ObservableProperty] private decimal _cashDrawerLimitThreshold;
    [ObservableProperty] private bool _posTouchModeEnabled;
    [ObservableProperty] private bool _loyaltyEnabled;
    [ObservableProperty] private decimal _loyaltyAmountPerPoint;
    [ObservableProperty] private decimal _loyaltyPointValueFcfa;
    [ObservableProperty] private decimal _maxAdjustmentWithoutAuth;
    [ObservableProperty] private decimal _inventoryGapToJustify;
    [ObservableProperty] private decimal _maxEntryPriceGapPercent;
    [ObservableProperty] private int _reportsRetentionDays;
    /// <summary>
    /// Replacing the whole list through the generated property notifies bindings. Adding or
    /// removing users is reported by the collection itself.
    /// </summary>
    [ObservableProperty] private ObservableCollection<User> _users = new();
    [ObservableProperty] private bool _notifyNouvellesVentes;
    [ObservableProperty] private bool _notifyNouveauxAchats;
    [ObservableProperty] private bool _notifyStockFaible;
    [ObservableProperty] private bool _notifyRappelsEcheances;
    [ObservableProperty] private ObservableCollection<string> _autoLogoutOptions = new() { "Jamais", "3 min", "5 min", "10 min" };
    /// <summary>
    /// Starts on the first entry of the logout options above, so the initial selection matches an
    /// item in that list.
    /// </summary>
    [ObservableProperty] private string _selectedAutoLogout = "Jamais";
    /// <summary>
    /// The backup fields hold display text and stay empty until assigned.
    /// </summary>
    [ObservableProperty] private string _lastBackupDate = "";
    [ObservableProperty] private string _lastBackupStatus = "";
    [ObservableProperty] private string _autoBackupFrequency = "Quotidien à 22h00";
}
