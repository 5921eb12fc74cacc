using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Écran caisse tactile dédié aux ventes au comptoir.
/// </summary>
public partial class CashModePOSViewModel : ViewModelBase
{
    partial void OnCategoriesChanged(ObservableCollection<CashCategoryTabItem> value)
    {
        OnPropertyChanged(nameof(HasMultipleCategories));
        // A replaced collection holds new item instances, so the picker selection must be
        // re-pointed at the matching item.
        SyncSelectedCategoryItem(SelectedCategory);
    }
    partial void OnSelectedCategoryItemChanged(CashCategoryTabItem? value)
    {
        // Skips changes the view model makes itself while syncing the picker, null selections, and
        // re-picking the current category, so a sync cannot trigger a second category load.
        if (_syncingCategorySelection || value == null || value.Name == SelectedCategory)
        {
            return;
        }

        // Fire-and-forget: the generated setter cannot await, so the load runs detached.
        _ = SelectCategoryFromPickerAsync(value.Name);
    }

    partial void OnSearchTextChanged(string value)
    {
        RegisterUserActivity();
        // Each keystroke starts a detached search; the same text may also be a scanned barcode. It
        // runs once the box has finished writing its text, so that emptying it after a scan holds.
        Dispatcher.UIThread.Post(() => _ = HandleSearchOrBarcodeAsync(value));
    }

    // ═══════════════════════════════════════════
    //  REMISE GLOBALE
    // ═══════════════════════════════════════════

    partial void OnGlobalDiscountValueChanged(decimal value) => RecalculateTotals();

    partial void OnGlobalDiscountTypeChanged(string value) => RecalculateTotals();

    partial void OnPendingDraftsCountChanged(int value)
        => OnPropertyChanged(nameof(HasPendingDrafts));

    // ═══════════════════════════════════════════
    //  PAIEMENT
    // ═══════════════════════════════════════════

    partial void OnActiveForeignCurrencyNoteChanged(string? value)
        => OnPropertyChanged(nameof(HasForeignCurrencyNote));

    partial void OnSelectedMobileMoneyProviderChanged(string value)
    {
        // Accounts are refreshed only while mobile money is the active mode.
        if (IsMobileMoneyMode)
        {
            RefreshTreasuryAccounts();
        }
    }

    partial void OnMontantRecuChanged(decimal value) => UpdatePaymentState();

    /// <summary>
    /// Holding the cart depends on whether the success overlay is shown.
    /// </summary>
    partial void OnIsSaleSuccessVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(CanHoldCart));
    }

    partial void OnSaleSuccessMonnaieRendueChanged(decimal value)
        => OnPropertyChanged(nameof(FormattedSaleSuccessMonnaieRendue));
}
