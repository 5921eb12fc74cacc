/*
 * View models for a return screen: each sold line tracks how much can still be returned and clamps
 * the quantity being returned. Each serial number tracks whether it is selected. Changes are
 * reported to the owner through the OnSelectionChanged and OnLineChanged callbacks, so totals can
 * be recalculated.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class ReturnSerialItemViewModel : ObservableObject
{
    public int SerialNumberId { get; init; }
    public string Numero { get; init; } = string.Empty;
    
    [ObservableProperty]
    private bool _isSelected;

    public System.Action? OnSelectionChanged { get; set; }

    partial void OnIsSelectedChanged(bool value) => OnSelectionChanged?.Invoke();
}

public partial class ReturnLineItemViewModel : ObservableObject
{
    public int SaleLineId { get; init; }
    public int ProductId { get; init; }
    public bool TracksSerialNumbers { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public decimal UnitCost { get; init; }
    
    public decimal QuantiteVendue { get; init; }
    public decimal QuantiteDejaRetournee { get; init; }
    /// <summary>
    /// Floors at zero, so sold 5 with 6 already returned gives 0 rather than -1.
    /// </summary>
    public decimal QuantiteRestante => Math.Max(0, QuantiteVendue - QuantiteDejaRetournee);
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineTotalTTC), nameof(FormattedLineTotalTTC))]
    private decimal _quantiteARetourner;

    partial void OnQuantiteARetournerChanged(decimal value)
    {
        // Each correction sets the property again, which re-runs this handler with the corrected
        // value. OnLineChanged therefore fires twice for a clamped edit: with 3 remaining,
        // entering 4.5 stores 3.
        if (value < 0) QuantiteARetourner = 0;
        else if (value > QuantiteRestante) QuantiteARetourner = QuantiteRestante;
        else if (Qty.ExceedsDecimals(value, QuantityDecimals)) QuantiteARetourner = Qty.Round(value, QuantityDecimals);
        
        // Notify page to recalculate totals
        OnLineChanged?.Invoke();
    }

    [ObservableProperty]
    private string _etatRetour = "Revendable";
    
    partial void OnEtatRetourChanged(string value) => OnLineChanged?.Invoke();

    public int QuantityDecimals { get; init; }
    public decimal PrixUnitaireNet { get; init; }
    public decimal TotalLigneTTC { get; init; }

    /// <summary>
    /// Uses the net unit price, not TotalLigneTTC; returning 2 at 1500 gives 3000.
    /// </summary>
    public decimal LineTotalTTC => QuantiteARetourner * PrixUnitaireNet;
    public string FormattedLineTotalTTC => $"{LineTotalTTC:N0} FCFA";

    public ObservableCollection<ReturnSerialItemViewModel> AvailableSerials { get; } = new();
    
    public System.Action? OnLineChanged { get; set; }

    [RelayCommand]
    public void Increment()
    {
        // The Math.Min cap lets a fractional remainder be reached, so with 2.5 remaining, 2 steps
        // to 2.5.
        if (QuantiteARetourner < QuantiteRestante)
            QuantiteARetourner = Math.Min(QuantiteRestante, QuantiteARetourner + 1m);
    }

    [RelayCommand]
    public void Decrement()
    {
        if (QuantiteARetourner > 0)
            QuantiteARetourner = Math.Max(0, QuantiteARetourner - 1m);
    }
}
