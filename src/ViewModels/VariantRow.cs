/*
 * Holds one row of the variant grid. Identity and stock facts are set once through init
 * properties, while the editable fields are observable. The editability and removal flags are
 * computed from IsUsed, ExistingStock and IsConvertedStock. Edits to reference, barcode, cost,
 * price, initial stock or the active flag raise Changed; edits to InheritedPriceText and
 * CanEditInitialStock do not.
 */
namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Ligne grille des variantes.</summary>
public partial class VariantRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public System.Nullable<int> Id
    {
        get;
        init;
    }

    /// <summary>
    /// Recomputed from ValueIds on every read and never notified, so replacing ValueIds contents
    /// won't refresh bindings.
    /// </summary>
    public string ComboKey =>
        Mon_Gestionnaire_Pro.Services.Catalog.VariantService.ComboKey(ValueIds);

    public bool IsUsed
    {
        get;
        init;
    }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _reference = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _codeBarre = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private decimal _prixAchat;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private decimal _price;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isActive = true;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _inheritedPriceText = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private decimal _initialStock;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _canEditInitialStock;

    public System.Collections.Generic.List<int> ValueIds
    {
        get;
        init;
    } = new System.Collections.Generic.List<int>();

    public string Label
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// A null Id marks a row not yet saved.
    /// </summary>
    public bool IsExisting =>
        Id.HasValue;

    public bool IsNew =>
        !Id.HasValue;

    public decimal ExistingStock
    {
        get;
        init;
    }

    public decimal ExistingCost
    {
        get;
        init;
    }

    public bool IsConvertedStock
    {
        get;
        init;
    }

    public bool IsReferenceEditable =>
        !IsUsed;

    /// <summary>
    /// With ExistingStock 3 the cost stays locked even on an unused row.
    /// </summary>
    public bool IsCostEditable =>
        !IsUsed && ExistingStock == System.Decimal.Zero;

    /// <summary>
    /// Zero or a negative price counts as inherited.
    /// </summary>
    public bool PriceIsInherited =>
        Price <= System.Decimal.Zero;

    public string StockText =>
        IsExisting
            ? Mon_Gestionnaire_Pro.Common.Qty.Format(ExistingStock) + " en stock"
            : string.Empty;

    public bool CanRemove =>
        !IsUsed && ExistingStock == System.Decimal.Zero && !IsConvertedStock;

    public string RowBackground =>
        IsActive ? "#FFFFFF" : "#F8FAFC";

    /// <summary>
    /// Carries no argument, so subscribers re-read the row themselves.
    /// </summary>
    public event System.Action? Changed;

    partial void OnReferenceChanged(string value)
    {
        Changed?.Invoke();
    }

    partial void OnCodeBarreChanged(string value)
    {
        Changed?.Invoke();
    }

    partial void OnPrixAchatChanged(decimal value)
    {
        Changed?.Invoke();
    }

    partial void OnPriceChanged(decimal value)
    {
        // PriceIsInherited is computed, so it is notified here by hand or bindings keep the old
        // value.
        OnPropertyChanged("PriceIsInherited");
        Changed?.Invoke();
    }

    partial void OnInitialStockChanged(decimal value)
    {
        Changed?.Invoke();
    }

    partial void OnIsActiveChanged(bool value)
    {
        // RowBackground is computed from IsActive and needs the same manual notification.
        OnPropertyChanged("RowBackground");
        Changed?.Invoke();
    }
}
